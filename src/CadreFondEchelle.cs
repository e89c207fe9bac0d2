using UnityEngine;

/// <summary>
/// Monte l'�chelle de l'image 'Centre_Image' sur Play. Permet de jouer sur la
/// "densit�" du grain rosace (plus gros = plus visible sur petit cadre 498x423).
///
/// Mode d'emploi :
/// 1. Drag-and-drop ce script sur le GameObject CadreRoseRN (parent de tout le cadre).
/// 2. Dans l'Inspecteur : drag le 'Centre_Image' (dans Centre -> Centre_Image) sur
///    le champ 'Centre Image'.
/// 3. Ajuster 'echelle' (%) � la main, dans l'Inspecteur, visible M�ME en �diteur
///    (pas seulement Play). Ce script est [ExecuteAlways] : OnValidate d�clenche
///    une application imm�diate en Edit Mode � chaque modif de l'Inspecteur.
///    Valeur native 1940x1940 = 100%. Mettre 50% pour du grain plus gros (visible),
///    200% pour du grain tr�s fin, etc.
/// </summary>
[ExecuteAlways]
public class CadreFondEchelle : MonoBehaviour
{
    [SerializeField]
    [Tooltip("RectTransform de Centre_Image (enfant du masque Centre).")]
    private RectTransform centreImage;

    [Tooltip("Taille de l'image de fond en % de sa taille native (1940x1940).\n"
           + "100% = taille native.\n"
           + "50% = grain plus gros (plus visible sur petit cadre).\n"
           + "200% = grain très fin.")]
    [Range(10f, 300f)]
    public float echelle = 100f;

    private const float TAILLE_NATIVE = 1940f;

    /// <summary>
    /// Because of [ExecuteAlways], every Inspector edit resizes the image immediately, outside Play
    /// as well.
    /// </summary>
    private void OnValidate()
    {
        // D�clench� � chaque modification de l'Inspecteur, y compris en Edit Mode
        // gr�ce � [ExecuteAlways].
        AppliquerEchelle();
    }

    private void Start()
    {
        // Redimensionne aussi au d�marrage.
        AppliquerEchelle();
    }

    private void AppliquerEchelle()
    {
        // OnValidate can run in the editor before the reference is dragged in, so a missing
        // reference is skipped silently.
        if (centreImage == null)
        {
            return;
        }
        // Worked example: echelle 50 gives 1940 * 0.5 = 970, a 970x970 square. The 10–300 range
        // spans 194 to 5820 pixels.
        float taille = TAILLE_NATIVE * (echelle / 100f);
        centreImage.sizeDelta = new Vector2(taille, taille);
    }
}
