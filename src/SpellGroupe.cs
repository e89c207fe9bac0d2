using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Groupe logique de sorts.
/// </summary>
[System.Serializable]
public class SpellGroupe
{
    public string id;
    public string nom;
    /// <summary>
    /// Ids of the spells in this group.
    /// </summary>
    public List<string> sortIds = new();

    // Barres d'action liées à ce groupe.
    public List<string> barreIds = new();
}
