using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Cadre néon arrondi dessiné en Images enfants, de l'arrière vers l'avant :
/// ombre externe ("Layer_OmbreExterne"), fond ("Layer_Base", ou le "Fond" existant quand
/// useExistingBase), ombre interne ("Layer_OmbreInterne") et contour ("Layer_Contour").
/// Les textures des calques sont générées par code à partir de la distance au bord du
/// rectangle arrondi (rayon cornerRadius). Les setters de couleur s'appliquent tout de suite
/// aux calques existants ; BuildFrame reconstruit les formes.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class NeonFrameBuilder : MonoBehaviour
{
    const string BaseName = "Layer_Base";
    const string ContourName = "Layer_Contour";
    const string InnerShadowName = "Layer_OmbreInterne";
    const string OuterShadowName = "Layer_OmbreExterne";
    // Les textures sont limitées à cette taille ; les distances sont mises à l'échelle.
    const int MaxTextureSize = 128;

    [Header("Forme")]
    [SerializeField] private float cornerRadius = 12f;
    [Tooltip("Utilise l'enfant \"Fond\" existant comme fond au lieu de créer Layer_Base.")]
    [SerializeField] private bool useExistingBase = false;
    [SerializeField] private Color baseColor = new Color(0.078f, 0.071f, 0.141f, 1f);

    [Header("Contour")]
    [SerializeField] private Color contourColor = new Color(0.596f, 0.420f, 0.953f, 1f);
    [SerializeField] private float contourOpacity = 1f;
    [Tooltip("Opacité du dégradé extérieur du contour (0-1).")]
    [SerializeField] private float contourOuterGrad = 0.5f;
    [Tooltip("Multiplicateur de luminosité du trait.")]
    [SerializeField] private float contourBright = 1f;
    [Tooltip("Opacité du dégradé intérieur du contour (0-1).")]
    [SerializeField] private float contourInnerGrad = 0.5f;
    [SerializeField] private float contourOuterWidth = 2f;
    [SerializeField] private float contourCoreWidth = 1.5f;
    [SerializeField] private float contourInnerWidth = 3f;
    [Tooltip("Amplitude du scintillement du contour (0 = fixe).")]
    [SerializeField] private float contourShimmerIntensity = 0.15f;
    [SerializeField] private float contourShimmerSpeed = 2f;

    [Header("Ombre interne")]
    [SerializeField] private Color innerShadowColor = new Color(0f, 0f, 0f, 0.5f);
    [SerializeField] private float innerShadowSize = 8f;
    [Tooltip("Profondeur (px) sur laquelle l'ombre interne reste pleine avant de s'estomper.")]
    [SerializeField] private float innerShadowFadeIn = 0f;

    [Header("Ombre externe")]
    [SerializeField] private bool disableOuterShadow = false;
    [SerializeField] private Color ombreExterneCouleur = new Color(0.298f, 0.114f, 0.584f, 0.55f);
    [SerializeField] private float ombreExterneTaille = 8f;
    [Tooltip("Taille ajoutée à l'ombre externe par LiftOuterShadow.")]
    [SerializeField] private float ombreExterneSoulevement = 6f;

    /// <summary>Levé à la fin de chaque BuildFrame, une fois les calques en place.</summary>
    public event Action AfterBuild;

    private Image _base, _contour, _innerShadow, _outerShadow;
    private bool _built;
    private bool _lifted;

    public Color ContourColor => contourColor;
    public Color OmbreExterneCouleur => ombreExterneCouleur;
    public Color InnerShadowColor => innerShadowColor;

    public float CornerRadius
    {
        get => cornerRadius;
        set { if (Mathf.Approximately(cornerRadius, value)) return; cornerRadius = value; if (_built) BuildFrame(); }
    }

    public float InnerShadowSize
    {
        get => innerShadowSize;
        set { if (Mathf.Approximately(innerShadowSize, value)) return; innerShadowSize = value; if (_built) BuildFrame(); }
    }

    public float OmbreExterneTaille
    {
        get => ombreExterneTaille;
        set { if (Mathf.Approximately(ombreExterneTaille, value)) return; ombreExterneTaille = value; if (_built) BuildFrame(); }
    }

    // Les calques existent dès l'activation, comme enregistrés avec la scène (ToggleAccentButton
    // rend Layer_Base cliquable dans son OnEnable) ; Start reconstruit avec les réglages posés
    // juste après AddComponent.
    private void OnEnable()
    {
        if (!_built) BuildFrame();
    }

    private void Start()
    {
        BuildFrame();
    }

    private void Update()
    {
        if (_contour == null || contourShimmerIntensity <= 0f) return;
        float k = 1f + contourShimmerIntensity * Mathf.Sin(Time.unscaledTime * contourShimmerSpeed);
        _contour.color = ContourTint(k);
    }

    // ── Construction ───────────────────────────────────────────────────────────
    public void BuildFrame()
    {
        Vector2 size = ((RectTransform)transform).rect.size;
        float w = Mathf.Max(4f, size.x), h = Mathf.Max(4f, size.y);

        // Ombre externe : derrière tout le reste, déborde de sa taille autour du cadre.
        float ext = ombreExterneTaille + (_lifted ? ombreExterneSoulevement : 0f);
        if (!disableOuterShadow && ext > 0f && ombreExterneCouleur.a > 0f)
        {
            _outerShadow = EnsureLayer(OuterShadowName, ext);
            _outerShadow.sprite = MakeSprite(w + 2f * ext, h + 2f * ext, cornerRadius + ext, d => OuterShadowAlpha(d, ext), ext);
            _outerShadow.color = ombreExterneCouleur;
            _outerShadow.transform.SetAsFirstSibling();
        }
        else RemoveLayer(ref _outerShadow, OuterShadowName);

        // Fond
        if (useExistingBase)
        {
            RemoveLayer(ref _base, BaseName);
            var fond = transform.Find("Fond");
            _base = fond != null ? fond.GetComponent<Image>() : null;
        }
        else
        {
            _base = EnsureLayer(BaseName, 0f);
            _base.sprite = MakeSprite(w, h, cornerRadius, d => Mathf.Clamp01(0.5f - d), 0f);
            _base.color = baseColor;
            _base.transform.SetSiblingIndex(_outerShadow != null ? 1 : 0);
        }

        // Ombre interne
        if (innerShadowSize > 0f && innerShadowColor.a > 0f)
        {
            _innerShadow = EnsureLayer(InnerShadowName, 0f);
            _innerShadow.sprite = MakeSprite(w, h, cornerRadius, InnerShadowAlpha, 0f);
            _innerShadow.color = innerShadowColor;
            _innerShadow.transform.SetAsLastSibling();
        }
        else RemoveLayer(ref _innerShadow, InnerShadowName);

        // Contour : trait central, dégradés extérieur et intérieur.
        if (contourOuterWidth + contourCoreWidth + contourInnerWidth > 0f)
        {
            _contour = EnsureLayer(ContourName, contourOuterWidth);
            float o = contourOuterWidth;
            _contour.sprite = MakeSprite(w + 2f * o, h + 2f * o, cornerRadius + o, ContourAlpha, o);
            _contour.color = ContourTint(1f);
            _contour.transform.SetAsLastSibling();
        }
        else RemoveLayer(ref _contour, ContourName);

        _built = true;
        AfterBuild?.Invoke();
    }

    /// <summary>Remet l'ombre externe en place (active, derrière le fond, à sa couleur), sauf si elle est désactivée.</summary>
    public void EnsureOuterShadow()
    {
        if (disableOuterShadow) return;
        if (_outerShadow == null || !_built) { BuildFrame(); return; }
        _outerShadow.gameObject.SetActive(true);
        _outerShadow.color = ombreExterneCouleur;
        _outerShadow.transform.SetAsFirstSibling();
    }

    public void DisableOuterShadow()
    {
        disableOuterShadow = true;
        RemoveLayer(ref _outerShadow, OuterShadowName);
    }

    /// <summary>Élargit l'ombre externe (élément soulevé, ex. icône sélectionnée).</summary>
    public void LiftOuterShadow()
    {
        if (_lifted) return;
        _lifted = true;
        if (_built) BuildFrame();
    }

    public void RestoreOuterShadow()
    {
        if (!_lifted) return;
        _lifted = false;
        if (_built) BuildFrame();
    }

    // ── Couleurs ───────────────────────────────────────────────────────────────
    public void SetBaseColor(Color c)
    {
        baseColor = c;
        if (_base != null && !useExistingBase) _base.color = c;
    }

    public void SetContourColor(Color c)
    {
        contourColor = c;
        if (_contour != null) _contour.color = ContourTint(1f);
    }

    public void SetOmbreExterneCouleur(Color c)
    {
        ombreExterneCouleur = c;
        if (_outerShadow != null) _outerShadow.color = c;
    }

    public void SetInnerShadowColor(Color c)
    {
        innerShadowColor = c;
        if (_innerShadow != null) _innerShadow.color = c;
    }

    /// <summary>Largeurs (px) du dégradé extérieur, du trait et du dégradé intérieur ; tout à 0 retire le contour.</summary>
    public void SetContourWidth(float outer, float core, float inner)
    {
        contourOuterWidth = Mathf.Max(0f, outer);
        contourCoreWidth = Mathf.Max(0f, core);
        contourInnerWidth = Mathf.Max(0f, inner);
        if (_built) BuildFrame();
    }

    private Color ContourTint(float shimmer)
    {
        float k = contourBright * shimmer;
        return new Color(Mathf.Clamp01(contourColor.r * k), Mathf.Clamp01(contourColor.g * k),
            Mathf.Clamp01(contourColor.b * k), Mathf.Clamp01(contourColor.a * contourOpacity));
    }

    // ── Profils d'alpha selon la distance signée au bord (négative à l'intérieur) ─
    private float OuterShadowAlpha(float d, float ext)
    {
        if (d <= 0f) return 1f;
        float t = 1f - d / ext;
        return t <= 0f ? 0f : t * t;
    }

    private float InnerShadowAlpha(float d)
    {
        float depth = -d;
        if (depth < 0f || depth > innerShadowSize) return 0f;
        if (depth <= innerShadowFadeIn) return 1f;
        return 1f - (depth - innerShadowFadeIn) / Mathf.Max(0.001f, innerShadowSize - innerShadowFadeIn);
    }

    private float ContourAlpha(float d)
    {
        if (d > 0f) return contourOuterWidth > 0f ? contourOuterGrad * Mathf.Clamp01(1f - d / contourOuterWidth) : 0f;
        if (-d <= contourCoreWidth) return 1f;
        float inner = -d - contourCoreWidth;
        return contourInnerWidth > 0f ? contourInnerGrad * Mathf.Clamp01(1f - inner / contourInnerWidth) : 0f;
    }

    // ── Calques et textures ─────────────────────────────────────────────────────
    private Image EnsureLayer(string layerName, float extent)
    {
        Transform t = transform.Find(layerName);
        GameObject go;
        if (t == null)
        {
            go = new GameObject(layerName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(LayoutElement));
            go.transform.SetParent(transform, false);
            go.GetComponent<LayoutElement>().ignoreLayout = true;
            // Non cliquable à la création ; un appelant peut le rendre cliquable (ToggleAccentButton).
            go.GetComponent<Image>().raycastTarget = false;
        }
        else go = t.gameObject;
        go.SetActive(true);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(-extent, -extent);
        rt.offsetMax = new Vector2(extent, extent);
        var img = go.GetComponent<Image>();
        img.type = Image.Type.Simple;
        return img;
    }

    private void RemoveLayer(ref Image layer, string layerName)
    {
        Transform t = layer != null ? layer.transform : transform.Find(layerName);
        if (t != null && t.name == layerName) t.gameObject.SetActive(false);
        layer = null;
    }

    /// <summary>
    /// Sprite w x h (px) dont l'alpha suit <paramref name="alphaOfDistance"/>, la distance signée au bord
    /// d'un rectangle arrondi de rayon <paramref name="radius"/> rétréci de <paramref name="inset"/> de chaque côté ;
    /// <paramref name="colorAt"/> donne la couleur selon la position horizontale (0-1) et cette distance.
    /// </summary>
    internal static Sprite MakeSprite(float w, float h, float radius, Func<float, float> alphaOfDistance, float inset,
        Func<float, float, Color> colorAt = null)
    {
        float scale = Mathf.Min(1f, MaxTextureSize / Mathf.Max(w, h));
        int tw = Mathf.Max(2, Mathf.CeilToInt(w * scale)), th = Mathf.Max(2, Mathf.CeilToInt(h * scale));
        var tex = new Texture2D(tw, th, TextureFormat.RGBA32, false);
        var pixels = new Color32[tw * th];
        float hw = w * 0.5f - inset, hh = h * 0.5f - inset;
        float r = Mathf.Clamp(radius - inset, 0f, Mathf.Min(hw, hh));
        for (int y = 0; y < th; y++)
        {
            for (int x = 0; x < tw; x++)
            {
                // Centre du pixel en px du rectangle, relatif au centre.
                float px = (x + 0.5f) / scale - w * 0.5f, py = (y + 0.5f) / scale - h * 0.5f;
                float d = RoundedRectDistance(px, py, hw, hh, r);
                Color c = colorAt != null ? colorAt((x + 0.5f) / tw, d) : Color.white;
                c.a *= Mathf.Clamp01(alphaOfDistance(d));
                pixels[y * tw + x] = c;
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0f, 0f, tw, th), new Vector2(0.5f, 0.5f));
    }

    internal static float RoundedRectDistance(float px, float py, float hw, float hh, float r)
    {
        float qx = Mathf.Abs(px) - hw + r, qy = Mathf.Abs(py) - hh + r;
        float ox = Mathf.Max(qx, 0f), oy = Mathf.Max(qy, 0f);
        return Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(qx, qy), 0f) - r;
    }
}
