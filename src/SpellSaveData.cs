/*
 * Serializable data for a saved spell and its effects. [System.Serializable] lets Unity and
 * JsonUtility, which CopierSort uses to clone effects, handle their public fields. A spell holds a
 * list of effects alongside top-level single-effect fields, and enums and choices are stored as
 * ints.
 */
using System.Collections.Generic;

[System.Serializable]
public class SpellEffetData
{
    public int   effectType;
    public float effectValue;
    public float tickValue;
    public float duration;
    // Données de la catégorie choisie (permet de restaurer l'affichage dans SpellForge)
    public int categorieIndex;
    public int sousCategorieIndex;
    public int elementIndex;
    public int alterationTypeIndex;
    public int alterationCategorieIndex;
    public int alterationSousCategorieIndex;
    public int alterationElementIndex;
}

[System.Serializable]
public class SpellSaveData
{
    public string id;
    public string nom;
    public string lore;
    public string cheminIcone;
    /// <summary>
    /// Starts as an empty list, so a spell built in code has a list ready to add effects to.
    /// </summary>
    public List<SpellEffetData> effets = new List<SpellEffetData>();
    public int   effectType;
    public float effectValue;
    public float tickValue;
    public float duration;
    public int   castType;
    public float castTime;
    public float portee;
    public int   factionIndex;
    public int   modeIndex;
    public float cibleValeur;
    public float cooldown;
    public int   manaCost;
}
