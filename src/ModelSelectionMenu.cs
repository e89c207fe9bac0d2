using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Antigravity.Combat;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Menu de choix du modèle MJ : liste les modèles créés pour les histoires (sortie de "ollama list",
/// sans les modèles de base) et donne le modèle choisi au chat, avec son journal de conversation, ses
/// rencontres et son historique. Quand le journal contient déjà une partie (la mémoire), le modèle
/// est d'abord reconstruit à partir du journal, pendant l'écran de chargement (LoadingScreenManager).
/// </summary>
public class ModelSelectionMenu : MonoBehaviour
{
    /// <summary>Le modèle choisi, avec son étiquette (ex : "Ma_Quete:latest").</summary>
    public static string CurrentModelName { get; private set; }

    [Header("Liste des modèles")]
    public Ollama_Handler ollamaHandler;
    public Transform modelListContainer;
    public GameObject modelButtonPrefab;
    [Tooltip("Préfixes des modèles de base, qui ne sont pas des modèles MJ.")]
    public string[] baseModelPrefixes = { "llama", "gemma", "mistral", "phi", "qwen" };

    [Header("Partie")]
    public OllamaChat ollamaChat;
    public RencontreManager rencontreManager;

    // Marqueur du journal de conversation écrit par OllamaManager : la partie jouée vient après.
    private const string MarqueurMemoire = "[Ce qui a deja ete fait]";

    void Start()
    {
        RefreshList();
    }

    public void RefreshList()
    {
        StartCoroutine(RefreshListCoroutine());
    }

    private IEnumerator RefreshListCoroutine()
    {
        Task<List<string>> task = ollamaHandler.GetCustomModelsAsync();
        while (!task.IsCompleted) yield return null;

        foreach (Transform child in modelListContainer)
            Destroy(child.gameObject);

        // La première ligne de "ollama list" est l'en-tête ; le nom est la première colonne.
        foreach (string line in task.Result.Skip(1))
        {
            string modelName = line.Split(' ')[0];
            // Les modèles de base et les classificateurs d'OllamaChat ne sont pas des MJ.
            if (baseModelPrefixes.Any(prefix => modelName.ToLower().StartsWith(prefix.ToLower())) || modelName.StartsWith("classificateur_"))
                continue;

            GameObject item = Instantiate(modelButtonPrefab, modelListContainer);
            item.SetActive(true);
            TMP_Text txt = item.GetComponentInChildren<TMP_Text>();
            if (txt != null) txt.text = modelName;
            Button btn = item.GetComponentInChildren<Button>();
            if (btn != null) btn.onClick.AddListener(() => SelectModel(modelName));
        }
    }

    /// <summary>Donne le modèle au chat ; appelé par les lignes de la liste et après la création d'un modèle.</summary>
    public void SelectModel(string modelName)
    {
        if (string.IsNullOrEmpty(modelName)) return;
        // Comme pour Ollama, un nom sans étiquette désigne l'étiquette "latest".
        if (!modelName.Contains(":")) modelName += ":latest";
        CurrentModelName = modelName;

        // Les fichiers du modèle (journal, rencontres) portent son nom sans étiquette.
        string nomFichiers = modelName.Substring(0, modelName.LastIndexOf(':'));
        ConversationLogger.SetLogFile($"logsConversation_{nomFichiers}.txt");
        if (rencontreManager != null) rencontreManager.LoadForModel(nomFichiers);
        ollamaChat.SetModel(modelName);

        StartCoroutine(OnModelSelected(modelName, nomFichiers));
    }

    private IEnumerator OnModelSelected(string modelName, string nomFichiers)
    {
        string memoire = LireMemoire(nomFichiers);
        bool reprise = !string.IsNullOrEmpty(memoire);
        if (reprise)
        {
            // Ce message ouvre l'écran de chargement (LoadingScreenManager).
            Debug.Log($"[OnModelSelected] Mémoire détectée pour '{modelName}' ({memoire.Length} caractères).");
            yield return null;
            yield return StartCoroutine(RebuildOllamaModel(nomFichiers));
        }

        // L'historique du chat est rendu au MJ avant son premier message.
        List<OllamaMessage> historique = OllamaChat.LireHistoriqueJson(modelName);
        if (historique != null) ollamaChat.ChargerHistorique(historique);

        // Le MJ ouvre la partie ; sa première réponse ferme l'écran de chargement.
        string debut = reprise
            ? "Le joueur reprend sa partie : rappelle-lui en quelques phrases où il en est, puis continue l'histoire."
            : "Le joueur commence la partie : présente-lui le début de l'histoire.";
        ollamaChat.AddMessage(OllamaChat.ChatActor.System, debut, true, false);
    }

    private IEnumerator RebuildOllamaModel(string nomFichiers)
    {
        Debug.Log($"[RebuildOllamaModel] Création du modèle Ollama '{nomFichiers}' à partir du journal...");
        // Laisse l'écran de chargement afficher son message avant la reconstruction.
        yield return null;
        OllamaMemoryUpdater.RebuildModelFromConversation(nomFichiers);
    }

    /// <summary>Ce qui suit le marqueur du journal de conversation, ou "" sans journal ni partie jouée.</summary>
    private static string LireMemoire(string nomFichiers)
    {
        string chemin = Path.Combine(Application.persistentDataPath, "Logs", $"logsConversation_{nomFichiers}.txt");
        if (!File.Exists(chemin)) return "";
        string contenu = File.ReadAllText(chemin);
        int idx = contenu.IndexOf(MarqueurMemoire);
        return idx < 0 ? "" : contenu.Substring(idx + MarqueurMemoire.Length).Trim();
    }
}
