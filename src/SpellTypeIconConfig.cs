/*
 * The asset holds one sprite per effect, category, sub-category and element. Enabling an instance
 * stores it in the static Instance. The lookup methods turn enum values or raw indices into a
 * field through switch expressions, each with a fallback arm.
 */
using UnityEngine;

/// <summary>
/// Ressource globale listant les icônes associées à chaque type/catégorie de sort.
/// Créer une instance via Assets > Create > Antigravity > Spell Type Icon Config.
/// </summary>
[CreateAssetMenu(fileName = "SpellTypeIconConfig", menuName = "Antigravity/Spell Type Icon Config")]
public class SpellTypeIconConfig : ScriptableObject
{
    [Header("Effets (index = EffectType)")]
    public Sprite iconDegats;
    public Sprite iconDegatsParSeconde;
    public Sprite iconSoins;
    public Sprite iconSoinsParSeconde;
    public Sprite iconBouclierSoins;
    public Sprite iconAbsorptionSoins;
    public Sprite iconAmelioration;
    public Sprite iconDeplacement;

    [Header("Filtres — génériques")]
    public Sprite iconToutes;

    [Header("Altération — types ciblés")]
    public Sprite iconControle;
    public Sprite iconStatistique;

    [Header("Catégories")]
    public Sprite iconPhysique;
    public Sprite iconMagique;

    [Header("Sous-catégories — Direct (Physique Dégâts)")]
    public Sprite iconDirect;

    [Header("Sous-catégories Physique (0=Saignement, 1=Poison, 2=Maladie)")]
    public Sprite iconSaignement;
    public Sprite iconPoison;
    public Sprite iconMaladiePhysique;
    [Header("Sous-catégories Magique (0=Magie, 1=Malédictions, 2=Maladie)")]
    public Sprite iconMagie;
    public Sprite iconMaledictions;
    public Sprite iconMaladieMagique;

    [Header("Éléments (index = ElementSort)")]
    public Sprite iconNeutre;
    public Sprite iconFeu;
    public Sprite iconEau;
    public Sprite iconTerre;
    public Sprite iconVent;
    public Sprite iconOmbre;
    public Sprite iconLumiere;

    // ─── Singleton ────────────────────────────────────────────────────────────

    public static SpellTypeIconConfig Instance { get; private set; }

    /// <summary>
    /// Each enable overwrites Instance, so with several assets the last one enabled wins; Instance
    /// stays null until an asset is loaded.
    /// </summary>
    void OnEnable()
    {
        Instance = this;
    }

    // ─── API ──────────────────────────────────────────────────────────────────

    public Sprite GetSousCategorieSprite(int categorieIndex, int sousCategorieIndex)
    {
        // Any categorieIndex other than 0, e.g. 1 or 7, takes the Magique branch.
        if (categorieIndex == 0) // Physique
        {
            // Only 0 and 1 are matched; 2 and any other value, negative included, give the Maladie
            // icon of the chosen category.
            return sousCategorieIndex switch
            {
                0 => iconSaignement,
                1 => iconPoison,
                _ => iconMaladiePhysique,
            };
        }
        else // Magique
        {
            return sousCategorieIndex switch
            {
                0 => iconMagie,
                1 => iconMaledictions,
                _ => iconMaladieMagique,
            };
        }
    }

    public Sprite GetElementSprite(ElementSort element)
    {
        // Neutre and any value outside the listed members fall to iconNeutre.
        return element switch
        {
            ElementSort.Feu    => iconFeu,
            ElementSort.Eau    => iconEau,
            ElementSort.Terre  => iconTerre,
            ElementSort.Vent   => iconVent,
            ElementSort.Ombre  => iconOmbre,
            ElementSort.Lumiere => iconLumiere,
            _ => iconNeutre,
        };
    }

    // Surcharge acceptant un index entier
    public Sprite GetElementSprite(int elementIndex)
    {
        // The cast does not check the range, so e.g. 99 reaches the default arm and returns
        // iconNeutre.
        return GetElementSprite((ElementSort)elementIndex);
    }

    public Sprite GetEffetSprite(EffectType effet)
    {
        // Affaiblissement reuses the Amelioration icon; any unlisted effect returns null, which
        // callers must handle.
        return effet switch
        {
            EffectType.Degats               => iconDegats,
            EffectType.DegatsParSeconde     => iconDegatsParSeconde,
            EffectType.Soins                => iconSoins,
            EffectType.SoinsParSeconde      => iconSoinsParSeconde,
            EffectType.BouclierSoins        => iconBouclierSoins,
            EffectType.AbsorptionSoins      => iconAbsorptionSoins,
            EffectType.Amelioration         => iconAmelioration,
            EffectType.Affaiblissement      => iconAmelioration,
            EffectType.Deplacement          => iconDeplacement,
            _ => null,
        };
    }
}
