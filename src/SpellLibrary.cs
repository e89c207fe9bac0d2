/*
 * Holds the player's spells and spell groups in memory and mirrors them to sorts.json under the
 * persistent data path. Awake keeps the first instance alive across scene loads, destroys
 * duplicates, and loads the file. Each mutating method rewrites the whole file. All of them except
 * MettreAJourBarreGroupe then raise OnSortsChanged or OnGroupesChanged. Groups refer to spells
 * only by id strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// Stockage local des sorts du joueur (JSON sur le disque)
public class SpellLibrary : MonoBehaviour
{
    private static SpellLibrary _instance;
    public  static SpellLibrary Instance
    {
        get
        {
            // AddComponent runs Awake at once, and Awake assigns _instance, so the getter returns
            // the new component on the same call.
            if (_instance == null)
            {
                var go = new GameObject("SpellLibrary (auto)");
                go.AddComponent<SpellLibrary>();
            }
            return _instance;
        }
    }

    // ── Événements ────────────────────────────────────────────────────────────
    public event Action OnSortsChanged;    // sort ajouté/modifié/supprimé
    public event Action OnGroupesChanged;  // groupe ajouté/modifié/supprimé

    // ── Lecture ───────────────────────────────────────────────────────────────
    public IReadOnlyList<SpellSaveData> Sorts   => _sorts;
    public IReadOnlyList<SpellGroupe>   Groupes => _groupes;

    // ── Persistance ───────────────────────────────────────────────────────────
    private readonly List<SpellSaveData> _sorts   = new();
    private readonly List<SpellGroupe>   _groupes = new();

    private string Chemin => Path.Combine(Application.persistentDataPath, "sorts.json");

    private void Awake()
    {
        if (_instance != null && _instance != this) { Destroy(gameObject); return; }
        _instance = this;
        DontDestroyOnLoad(gameObject);
        Charger();
    }

    // ── CRUD Sorts ────────────────────────────────────────────────────────────

    public void AjouterSort(SpellSaveData sort)
    {
        // Any id the caller already set is replaced with a fresh GUID.
        sort.id = Guid.NewGuid().ToString();
        _sorts.Add(sort);
        Sauvegarder();
        OnSortsChanged?.Invoke();
    }

    public void ModifierSort(SpellSaveData sort)
    {
        int idx = _sorts.FindIndex(s => s.id == sort.id);
        // An unknown id is ignored silently, with no save and no event. Otherwise the stored
        // object is replaced by the one passed in.
        if (idx < 0) return;
        _sorts[idx] = sort;
        Sauvegarder();
        OnSortsChanged?.Invoke();
    }

    public void SupprimerSort(string id)
    {
        // Saves and notifies even when no spell matched the id.
        _sorts.RemoveAll(s => s.id == id);
        // Supprimer de tous les groupes
        foreach (var g in _groupes) g.sortIds.Remove(id);
        Sauvegarder();
        OnSortsChanged?.Invoke();
    }

    // ── CRUD Groupes ──────────────────────────────────────────────────────────

    public SpellGroupe AjouterGroupe(string nom, string premierSortId = null)
    {
        var g = new SpellGroupe { id = Guid.NewGuid().ToString(), nom = nom };
        // The id is added as given, with no check that such a spell exists.
        if (!string.IsNullOrEmpty(premierSortId)) g.sortIds.Add(premierSortId);
        _groupes.Add(g);
        Sauvegarder();
        OnGroupesChanged?.Invoke();
        return g;
    }

    public void RenommerGroupe(string id, string nouveauNom)
    {
        var g = _groupes.Find(x => x.id == id);
        if (g == null) return;
        g.nom = nouveauNom;
        Sauvegarder();
        OnGroupesChanged?.Invoke();
    }

    public void SupprimerGroupe(string id)
    {
        _groupes.RemoveAll(g => g.id == id);
        Sauvegarder();
        OnGroupesChanged?.Invoke();
    }

    public void MettreAJourBarreGroupe(string groupeId, List<string> ids)
    {
        var g = _groupes.Find(x => x.id == groupeId);
        if (g == null) return;
        // Copies the list, so later changes by the caller do not alter the stored bar. No event is
        // raised here.
        g.barreIds = new List<string>(ids);
        Sauvegarder();
    }

    // Ajoute atomiquement un sort à un groupe (déclenche 1 seul événement OnGroupesChanged)
    public void AjouterSortAuGroupe(string groupeId, string sortId)
    {
        var g = _groupes.Find(x => x.id == groupeId);
        // A duplicate id returns early, before any save or event.
        if (g == null || g.sortIds.Contains(sortId)) return;
        g.sortIds.Add(sortId);
        Sauvegarder();
        OnGroupesChanged?.Invoke();
    }

    // Retire un sort d'un groupe (ne supprime pas le sort de la bibliothèque)
    public void RetirerSortDuGroupe(string groupeId, string sortId)
    {
        var g = _groupes.Find(x => x.id == groupeId);
        if (g == null) return;
        g.sortIds.Remove(sortId);
        Sauvegarder();
        OnGroupesChanged?.Invoke();
    }

    // ── JSON ──────────────────────────────────────────────────────────────────
    [Serializable]
    private class Container
    {
        public List<SpellSaveData> sorts;
        public List<SpellGroupe>   groupes;
    }

    private void Sauvegarder()
    {
        // JsonUtility cannot serialise a bare list at the top level, so both lists are wrapped in
        // one object and pretty-printed.
        var c = new Container { sorts = _sorts, groupes = _groupes };
        File.WriteAllText(Chemin, JsonUtility.ToJson(c, true));
    }

    private void Charger()
    {
        if (!File.Exists(Chemin)) return;
        var c = JsonUtility.FromJson<Container>(File.ReadAllText(Chemin));
        // Charger appends to the lists. It is only called from Awake, so the lists start empty.
        if (c?.sorts   != null) _sorts.AddRange(c.sorts);
        if (c?.groupes != null) _groupes.AddRange(c.groupes);

        // Migration : sorts anciens (stockés sans effets[])
        foreach (var s in _sorts)
        {
            // Older entries with no effects get one effect built from their flat fields, and an
            // effectValue of 0 or less becomes 10. For example, effectValue 0 with tickValue 3
            // gives an effect of 10 with tick 3. The migrated data reaches disk only on the next
            // save.
            if (s.effets == null || s.effets.Count == 0)
                s.effets = new List<SpellEffetData>
                {
                    new SpellEffetData
                    {
                        effectType  = s.effectType,
                        effectValue = s.effectValue > 0 ? s.effectValue : 10f,
                        tickValue   = s.tickValue,
                        duration    = s.duration,
                    }
                };
        }
    }
}
