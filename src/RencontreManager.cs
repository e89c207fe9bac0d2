/*
 * Loads, for each map model, a JSON table of encounters from the persistent data folder and turns
 * each entry into a CombatRequest stored by id. Other code then asks for a request by id through
 * Resolve, which returns null when the id is unknown. A single instance survives scene loads, and
 * later copies are destroyed.
 */
using Antigravity.IA;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Antigravity.Combat
{
/// <summary>
/// Serializable so that JsonUtility can fill its public fields from the JSON file.
/// </summary>
[Serializable]
public class RencontreDefinition
{
    public string id;
    public string lieu;
    public CombatObjective objectif;
    public int objectifParam;
    public List<EnemyDescriptor> ennemis = new List<EnemyDescriptor>();

    public override string ToString()
    {
        // A null enemy list prints as empty instead of throwing.
        return $"RencontreDefinition[id={id} lieu={lieu} objectif={objectif}({objectifParam}) ennemis={string.Join(",", ennemis ?? new List<EnemyDescriptor>())}]";
    }
}

[Serializable]
public class RencontreTable
{
    public List<RencontreDefinition> rencontres = new List<RencontreDefinition>();
}

/// <summary>
/// Source de vérité des rencontres/ennemis au runtime : table JSON persistante par modèle de carte
/// (Rencontres_[modèle].json dans Application.persistentDataPath), chargée par LoadForModel
/// et interrogée par identifiant de rencontre via Resolve.
/// </summary>
public class RencontreManager : MonoBehaviour
{
    public static RencontreManager Instance { get; private set; }

    /// <summary>
    /// Lookups ignore case, so "Grotte" and "grotte" find the same encounter.
    /// </summary>
    private readonly Dictionary<string, CombatRequest> _table = new Dictionary<string, CombatRequest>(StringComparer.OrdinalIgnoreCase);

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        // The object is moved to the scene root first, because DontDestroyOnLoad only keeps root
        // objects.
        transform.SetParent(null);
        DontDestroyOnLoad(gameObject);
    }

    public void LoadForModel(string modelNameFormatted)
    {
        // Cleared first, so a missing or unreadable file leaves an empty table instead of the
        // previous map's encounters.
        _table.Clear();

        string filePath = Path.Combine(Application.persistentDataPath, $"Rencontres_{modelNameFormatted}.json");
        if (!File.Exists(filePath))
        {
            Debug.Log($"[RencontreManager] Aucun fichier de rencontres pour '{modelNameFormatted}'.");
            return;
        }

        RencontreTable data;
        try
        {
            data = JsonUtility.FromJson<RencontreTable>(File.ReadAllText(filePath));
        }
        catch (Exception e)
        {
            Debug.LogError($"[RencontreManager] Fichier de rencontres illisible pour '{modelNameFormatted}' : {e.Message}");
            return;
        }

        if (data?.rencontres == null) return;
        foreach (RencontreDefinition r in data.rencontres)
        {
            // Entries without an id are skipped. For duplicate ids, the last entry in the file
            // wins.
            if (string.IsNullOrEmpty(r.id)) continue;
            _table[r.id] = new CombatRequest
            {
                objective = r.objectif,
                objectiveParam = r.objectifParam,
                enemies = r.ennemis
            };
        }
        Debug.Log($"[RencontreManager] {_table.Count} rencontre(s) chargée(s) pour '{modelNameFormatted}'.");
    }

    public CombatRequest Resolve(string id)
    {
        if (_table.TryGetValue(id, out CombatRequest req)) return req;
        Debug.LogWarning($"[RencontreManager] ID de rencontre inconnu : '{id}'.");
        return null;
    }

    [ContextMenu("Tester la premiere rencontre chargee")]
    private void TesterPremiereRencontre()
    {
        // The loop reads only the first entry and then returns, or warns when the table is empty.
        foreach (var kv in _table)
        {
            Debug.Log($"[RencontreManager] Test déclenchement rencontre '{kv.Key}'");
            GameActionExecutor executor = GameActionExecutor.Instance;
            if (executor == null) return;
            List<AICommand> commandes = new List<AICommand>
            {
                new AICommand
                {
                    Type = AICommandType.CombatStart,
                    CombatRequest = kv.Value
                }
            };
            executor.Execute(commandes);
            return;
        }
        Debug.LogWarning("[RencontreManager] Aucune rencontre chargée à tester.");
    }
}
}
