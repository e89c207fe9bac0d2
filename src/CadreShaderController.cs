using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Contr�leur du cadre : seuil _Threshold, coins _CoinTailleX/_CoinTailleY,
/// recadrage _CropScaleX/_CropScaleY, et synchronisation du borderRadius vers NeonFrameBuilder
/// (le NeonFrameBuilder dessine ses 4 cercles d'angle au rayon borderRadius).
/// Tu modifies CadreShaderController.borderRadius et le NeonFrameBuilder se met � jour automatiquement.
/// </summary>
[ExecuteAlways]
public class CadreShaderController : MonoBehaviour
{
    private static readonly int PropThreshold    = Shader.PropertyToID("_Threshold");
    private static readonly int PropCoinTailleX  = Shader.PropertyToID("_CoinTailleX");
    private static readonly int PropCoinTailleY  = Shader.PropertyToID("_CoinTailleY");
    private static readonly int PropCropScaleX   = Shader.PropertyToID("_CropScaleX");
    private static readonly int PropCropScaleY   = Shader.PropertyToID("_CropScaleY");

    [Header("Fond")]
    [Range(0f, 1f)]
    public float threshold = 0f;

    [Tooltip("Rayon des coins arrondis en pixels. Synchronisé vers NeonFrameBuilder sur le parent.")]
    [Range(0, 300)]
    public float borderRadius = 25;

    [Tooltip("Taille d'affichage de l'image en facteur des pixels natifs du sprite. 1 = pixel-pour-pixel. 0.5 = image réduite de moitié. Le cadre découpe ce qui dépasse.")]
    [Range(0.1f, 4f)]
    public float imageSize = 1f;

    // Cache de l'Image et de son instance de mat�riau
    private Image       _image;
    private Material    _mat;
    private bool        _stretchToFill;

    private void Start()
    {
        Apply();
    }

    private void OnValidate()
    {
        Apply();
    }

    private void OnRectTransformDimensionsChange()
    {
        Apply();
    }

    private void OnEnable()
    {
        Apply();
    }

    /// <summary>
    /// The stretch flag is stored, so later automatic Apply calls keep it until Refresh is called
    /// again.
    /// </summary>
    public void Refresh(bool stretchToFill = false)
    {
        _stretchToFill = stretchToFill;
        Apply();
    }

    // Nettoyage : d�truit l'instance de mat�riau cr��e par Apply().
    private void OnDestroy()
    {
        DestroyMat();
    }

    private void OnDisable()
    {
    }

    private void Apply()
    {
        // Sync vers le parent NeonFrameBuilder (seule chose que ce script modifie ailleurs)
        if (transform.parent != null)
        {
            NeonFrameBuilder nfb = transform.parent.GetComponent<NeonFrameBuilder>();
            if (nfb != null)
            {
                // The radius goes to the parent on every Apply, before any Image check, so the
                // neon frame stays in sync even without an Image here.
                nfb.CornerRadius = borderRadius;
            }
        }

        if (_image == null)
        {
            _image = GetComponent<Image>();
        }
        if (_image == null)
        {
            return;
        }

        RectTransform rt = GetComponent<RectTransform>();
        // Without a RectTransform, 800x600 is assumed. The Max(1) clamp below keeps the divisions
        // by width and height away from zero.
        Vector2 sz = rt != null ? rt.rect.size : new Vector2(800, 600);
        float wPx = Mathf.Max(1f, sz.x);
        float hPx = Mathf.Max(1f, sz.y);

        // Cr�ation d'une instance de mat�riau d�di�e � cette Image (anti dirty-propagation
        // sur les 3 Graphic partageant le m�me mat�riau via Prefab). On instancie UNE fois
        // puis on mute cette instance � chaque Apply.
        if (_mat == null)
        {
            Material srcMat = _image.material;
            // A custom material on the Image is copied. The default UI material does not have the
            // frame shader, so the named shader is used instead.
            if (srcMat != null && srcMat != _image.defaultMaterial)
            {
                _mat = new Material(srcMat);
            }
            else
            {
                Shader sh = Shader.Find("Custom/TransparentDarkShader");
                if (sh == null)
                {
                    Debug.LogWarning("[CadreShaderController] Shader 'Custom/TransparentDarkShader' introuvable.", this);
                    // _mat stays null, so every later Apply searches for the shader again and logs
                    // the warning again.
                    return;
                }
                _mat = new Material(sh);
            }
            _mat.name = "Fond_Instance";
        }

        // Recadrage de l'image (uv crop) selon la taille native du sprite et imageSize.
        float cropScaleX = 1f;
        float cropScaleY = 1f;
        if (!_stretchToFill && _image.sprite != null)
        {
            Rect src = _image.sprite.rect;
            float effW = src.width  * imageSize;
            float effH = src.height * imageSize;
            // Worked example: a 400-pixel-wide rect and an 800-pixel sprite at imageSize 1 give
            // cropScaleX 0.5. The same sprite at imageSize 0.5 gives 1.
            cropScaleX = wPx / effW;
            cropScaleY = hPx / effH;
        }

        _mat.SetFloat(PropThreshold,   threshold);
        // Corner size is a fraction of the rect. For example, radius 25 on a 500-pixel width gives
        // 0.05, and Clamp01 caps it at 1 when the radius exceeds the side.
        _mat.SetFloat(PropCoinTailleX, Mathf.Clamp01(borderRadius / wPx));
        _mat.SetFloat(PropCoinTailleY, Mathf.Clamp01(borderRadius / hPx));
        _mat.SetFloat(PropCropScaleX,  cropScaleX);
        _mat.SetFloat(PropCropScaleY,  cropScaleY);

        _image.material = _mat;
    }

    private void DestroyMat()
    {
        if (_mat == null)
        {
            return;
        }
        // Destroy cannot be used outside Play mode, hence DestroyImmediate there.
        if (Application.isPlaying)
        {
            Destroy(_mat);
        }
        else
        {
            DestroyImmediate(_mat);
        }
        _mat   = null;
        // Clearing _image forces GetComponent to run again on the next Apply.
        _image = null;
    }
}
