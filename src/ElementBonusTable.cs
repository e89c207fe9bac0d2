using System.Text;

/// <summary>Données pures : tableau des bonus et helpers de nommage pour l'UI. Aucune dépendance Unity.</summary>
public static class ElementBonusTable
{
    // Ordre correspond à l'enum ElementSort : Neutre, Feu, Eau, Terre, Vent, Ombre, Lumiere
    private static readonly ElementBonuses[] _table = new ElementBonuses[]
    {
        new ElementBonuses { degats =  5, soins =  5, reductionDegats =  5, vitesse =  5, coutMana =  5, degatsSubis =  5, dureeEffets =  5 }, // Neutre
        new ElementBonuses { degats = 20, soins =  0, reductionDegats =  0, vitesse =  0, coutMana =  0, degatsSubis = 10, dureeEffets = 20 }, // Feu
        new ElementBonuses { degats =  0, soins = 25, reductionDegats = 10, vitesse =  0, coutMana =  5, degatsSubis =  0, dureeEffets = 10 }, // Eau
        new ElementBonuses { degats =  5, soins =  5, reductionDegats = 25, vitesse =  0, coutMana =  5, degatsSubis =  0, dureeEffets = 10 }, // Terre
        new ElementBonuses { degats = 10, soins =  0, reductionDegats =  0, vitesse = 25, coutMana =  5, degatsSubis = 10, dureeEffets =  0 }, // Vent
        new ElementBonuses { degats = 30, soins =  0, reductionDegats =  0, vitesse =  0, coutMana =  0, degatsSubis =  5, dureeEffets = 15 }, // Ombre
        new ElementBonuses { degats =  0, soins = 30, reductionDegats =  5, vitesse =  0, coutMana =  0, degatsSubis =  0, dureeEffets = 15 }, // Lumiere
    };

    /// <summary>
    /// Indexes the table by the enum's integer value, so the rows must stay in enum order; an enum
    /// value beyond the seventh row throws IndexOutOfRangeException.
    /// </summary>
    public static ElementBonuses GetBonuses(ElementSort e) => _table[(int)e];

    /// <summary>Construit le texte de tooltip affiché au survol d'une entrée du dropdown.</summary>
    public static string FormatTooltip(ElementSort e)
    {
        var b = GetBonuses(e);
        var sb = new StringBuilder();

        sb.Append($"<b>{NomElement(e)}</b>");
        // Only positive bonuses get a line, so an element whose values are all zero yields just
        // the bold name.
        if (b.degats              > 0) sb.Append($"\n+{b.degats}% Dégâts");
        if (b.soins               > 0) sb.Append($"\n+{b.soins}% Soins");
        if (b.reductionDegats     > 0) sb.Append($"\n+{b.reductionDegats}% Réduction dégâts");
        if (b.vitesse             > 0) sb.Append($"\n+{b.vitesse}% Vitesse déplacement");
        // Mana cost is shown with a minus sign because the bonus lowers the cost; Neutre's 5 shows
        // as "-5% Coût mana".
        if (b.coutMana            > 0) sb.Append($"\n-{b.coutMana}% Coût mana");
        if (b.degatsSubis         > 0) sb.Append($"\n+{b.degatsSubis}% Dégâts subis");
        if (b.dureeEffets         > 0) sb.Append($"\n+{b.dureeEffets}% Durée des effets");

        return sb.ToString();
    }

    /// <summary>
    /// Any enum value outside the listed cases falls back to "?" rather than throwing.
    /// </summary>
    public static string NomElement(ElementSort e) => e switch
    {
        ElementSort.Neutre  => "Neutre",
        ElementSort.Feu     => "Feu",
        ElementSort.Eau     => "Eau",
        ElementSort.Terre   => "Terre",
        ElementSort.Vent    => "Vent",
        ElementSort.Ombre   => "Ombre",
        ElementSort.Lumiere => "Lumière",
        _                   => "?"
    };

    /// <summary>0=Physique, 1=Magique → retourne le nom lisible.</summary>
    public static string NomCategorie(int categorieIndex) => categorieIndex == 0 ? "Physique" : "Magique";

    /// <summary>Retourne le label de sous-catégorie selon catégorie et index.</summary>
    public static string NomSousCategorie(int categorieIndex, int sousCategorieIndex)
    {
        string[] physique = { "Saignement", "Poison", "Maladie" };
        string[] magique  = { "Magie", "Malédictions", "Maladie" };
        var tableau = categorieIndex == 0 ? physique : magique;
        // A negative sub-category index is not guarded and throws; an index past the end returns
        // an empty string.
        return sousCategorieIndex < tableau.Length ? tableau[sousCategorieIndex] : "";
    }

    /// <summary>Construit un tag d'élément depuis le premier effet d'une SpellSaveData.</summary>
    public static string BuildElementTag(SpellSaveData d)
    {
        // An empty string means the spell has no effects, so callers must accept an empty tag.
        if (d.effets == null || d.effets.Count == 0) return "";
        // Only the first effect counts: any categorieIndex other than 0 is reported as "Magique".
        return NomCategorie(d.effets[0].categorieIndex);
    }
}
