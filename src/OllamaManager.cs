/*
 * Drives the local Ollama command-line tool from the main menu. It lists the installed models
 * whose names start with a configured prefix and shows them as deletable rows. It can open a
 * PowerShell window to pull a default model, and it builds a customised model from a template plus
 * two instruction files. Process calls run on a pool-thread task while a coroutine polls a
 * completion flag each frame, so results are handled on the main thread. Generation writes a .mdl
 * file and a conversation log under persistentDataPath, makes sure two classifier models exist,
 * then runs create. OllamaMemoryUpdater later reads that log back to rebuild the same model
 * synchronously.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using System;
using Antigravity.IA;

/// <summary>
/// Start must run before generation, since basePath is set there and the template paths are built
/// from it.
/// </summary>
public class OllamaManager : MonoBehaviour
{
    [Header("Choix du mod�le")]
    public TMP_Dropdown modelDropdown;
    /// <summary>
    /// Set from the dropdown's shown option at start and on each change. GetModelInfo matches its
    /// prefix, and its text, with ':' and spaces turned to '_', names the generated .mdl file.
    /// </summary>
    public string selectedModel;

    [Header("Fichiers d'instructions")]
    public string instructionFileName = "Instructions.txt";
    public string mjInstructionFileName = "Instruction-mj.txt";

    [Header("UI Gestion des Mod�les")]
    [Tooltip("Conteneur (Content d'un ScrollView) pour lister les mod�les.")]
    public Transform modelListContainer;
    [Tooltip("Prefab d'une ligne de mod�le (doit avoir un script ou des boutons configur�s).")]
    public GameObject modelItemPrefab;
    [Tooltip("Panel de confirmation de suppression.")]
    public GameObject deleteConfirmPanel;
    [Tooltip("Texte de confirmation (ex: 'Supprimer llama3.2 ?').")]
    public TMP_Text confirmText;

    [Header("D�tection des mod�les de base")]
    [Tooltip("Liste des pr�fixes pour identifier les mod�les originaux (base models).")]
    public string[] baseModelPrefixes = { "llama", "gemma", "mistral", "phi", "qwen" };

    [Header("Recommandation de mod�le")]
    [Tooltip("07/09/2026 : texte affich� sous le bouton de validation, colonne gauche de l'onglet Mod�le - indique quel mod�le est le plus adapt� � la machine du joueur (RAM + GPU detect�s).")]
    public TMP_Text recommendedModelText;

    /// <summary>
    /// Folder under Application.dataPath that holds the Templates subfolder; it stays null until
    /// Start runs.
    /// </summary>
    private string basePath;
    private bool ignoreNextDropdownEvent = false;
    /// <summary>
    /// Holds one pending name between RequestDeleteModel and ConfirmDelete or CancelDelete; a newer
    /// request replaces it.
    /// </summary>
    private string modelToDelete;

    // === HELPER : exécutable Ollama actif (portable IPEX-LLM si préférence matérielle et GPU Intel sans NVIDIA, sinon Ollama officiel) ===
    private static string GetActiveOllamaExecutable() {
        // Only a non-zero hardware preference enables the portable build; with preference 0 the
        // official tool is used whatever the GPU.
        int hw = SettingsManager.GetHardwarePreference();
        string graphics = SystemInfo.graphicsDeviceName ?? "";
        // This is a case-insensitive substring test on the device name, so any name containing
        // "Arc" also counts as Intel.
        bool isIntelGpu = graphics.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0
            || graphics.IndexOf("Arc", StringComparison.OrdinalIgnoreCase) >= 0;
        bool isNvidiaGpu = graphics.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0;

        // A device name containing both Intel and NVIDIA text falls back to the official tool.
        if (hw != 0 && isIntelGpu && !isNvidiaGpu) {
            string portablePath = PlayerPrefs.GetString("IpexLlmOllamaPath", "");
            // A stored path that no longer exists also falls back, so the process start does not
            // fail on a stale path.
            if (!string.IsNullOrEmpty(portablePath) && File.Exists(portablePath)) {
                return portablePath;
            }
        }

        // A bare name, so starting the process relies on the system PATH lookup.
        return "ollama";
    }

    void Start()
    {
        // Set before anything else, because every template path combines it.
        basePath = Path.Combine(Application.dataPath, "Scenes/MainMenue/IA/");
        InitDropdown();

        UpdateModelRecommendation();

        // On attend un peu que le serveur Ollama soit lanc�
        StartCoroutine(DelayedCheckForModels(2.0f));
    }

    // === RECOMMANDATION DE MODELE (onglet Modele, colonne gauche) ===
    private void UpdateModelRecommendation() {
        // With no target text there is nothing to show, so detection is skipped.
        if (recommendedModelText == null) return;

        // systemMemorySize is in megabytes, so 16384 MB gives 16 GB, which meets the threshold
        // below.
        float ramGB = SystemInfo.systemMemorySize / 1024f;
        string graphics = SystemInfo.graphicsDeviceName ?? "";
        bool isIntelGpu = graphics.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0
            || graphics.IndexOf("Arc", StringComparison.OrdinalIgnoreCase) >= 0;
        bool isNvidiaGpu = graphics.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0;
        // An Intel GPU counts only when the stored portable executable exists. Unlike
        // GetActiveOllamaExecutable, this check ignores the hardware preference.
        bool hasCapableGpu = isNvidiaGpu || (isIntelGpu && File.Exists(PlayerPrefs.GetString("IpexLlmOllamaPath", "")));
        // 1. Gestion dynamique du libellé CPU/GPU
        string cpu = SystemInfo.processorType ?? "inconnu";
        
        // Either 16 GB of RAM or a capable GPU is enough for the 8B model. For example, 8 GB with
        // no NVIDIA card and no portable build gives the 3B model.
        string suggestedModel = (ramGB >= 16f || hasCapableGpu) ? "llama3.1:8b" : "llama3.2:3b";

        // 2. Construction du texte sans balises complexes (seul le mot du modèle est en gras)
        string techInfo = $"RAM : {ramGB:F0} Go\nCPU : {cpu}\nGPU : {(string.IsNullOrEmpty(graphics) ? "inconnu" : graphics)}";
        string suggestionText = $"D'après cette configuration, le modèle <b>{suggestedModel}</b> est recommandé pour ce PC.";
        
        // The F0 format rounds RAM to whole gigabytes, for example 15.9 shows as 16.
        recommendedModelText.text = $"{techInfo}\n\n{suggestionText}";
    }

    private IEnumerator DelayedCheckForModels(float delay)
    {
        yield return new WaitForSeconds(delay);
        // Only this startup check passes true, so a missing base model triggers a download at most
        // once per Start; manual refreshes never do.
        StartCoroutine(CheckForModelsCoroutine(true));
    }

    public void RefreshList()
    {
        // Also called after a deletion and after a model is created; it never starts a download.
        StartCoroutine(CheckForModelsCoroutine(false));
    }

    private IEnumerator CheckForModelsCoroutine(bool autoDownloadIfEmpty)
    {
        Debug.Log("[OllamaManager] R�cup�ration de la liste des mod�les...");

        string output = "";
        // The worker raises this flag even when starting the process throws, so the polling loop
        // below always ends once the task finishes.
        bool isDone = false;

        string ollamaExe = GetActiveOllamaExecutable();
        // The process start and the blocking read run on a pool thread while the coroutine waits a
        // frame at a time, so the game keeps rendering.
        _ = Task.Run(() => {
            try {
                ProcessStartInfo psi = new ProcessStartInfo {
                    FileName = ollamaExe,
                    Arguments = "list",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (Process p = Process.Start(psi)) {
                    // Reading all output before WaitForExit keeps the child from blocking on a
                    // full stdout pipe.
                    output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                }
            } catch (Exception e) { Debug.LogError("[OllamaManager] Erreur list : " + e.Message); }
            isDone = true;
        });

        while (!isDone) yield return null;

        // If the call failed, output stays empty, which gives no lines and so an empty list.
        string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        List<string> localModels = new List<string>();

        // Starts at 1 to skip the first line, the column header of the list output.
        for (int i = 1; i < lines.Length; i++)
        {
            // The name is the text before the first space, so a row beginning "llama3.2:3b    "
            // gives "llama3.2:3b".
            string modelName = lines[i].Split(' ')[0];
            // On affiche SEULEMENT les mod�les de base (listés)
            if (baseModelPrefixes.Any(prefix => modelName.ToLower().StartsWith(prefix.ToLower())))
            {
                localModels.Add(modelName);
            }
        }

        // The UI is rebuilt even for an empty list, which clears any old rows.
        UpdateModelListUI(localModels);

        if (localModels.Count == 0 && autoDownloadIfEmpty)
        {
            Debug.LogWarning("[OllamaManager] Aucun mod�le de base d�tect�.");
            DownloadBaseModel();
        }
    }

    private void UpdateModelListUI(List<string> models)
    {
        // Without a container or prefab nothing is drawn, but the caller still runs its empty
        // check.
        if (modelListContainer == null || modelItemPrefab == null) return;

        // Nettoyage
        foreach (Transform child in modelListContainer)
        {
            // Destroy takes effect at the end of the frame, so the old rows stay under the
            // container until then.
            Destroy(child.gameObject);
        }

        foreach (string model in models)
        {
            GameObject item = Instantiate(modelItemPrefab, modelListContainer);
            
            // On cherche le texte pour l'afficher
            TMP_Text txt = item.GetComponentInChildren<TMP_Text>();
            // The first TMP_Text found on the row or its children receives the name.
            if (txt != null) txt.text = model;

            // On cherche le bouton pour l'action de suppression
            Button btn = item.GetComponentInChildren<Button>();
            if (btn != null)
            {
                // Each row's lambda captures that iteration's model, so every button requests
                // deletion of its own name.
                btn.onClick.AddListener(() => RequestDeleteModel(model));
            }
        }
    }

    public void RequestDeleteModel(string modelName)
    {
        // Overwrites any earlier pending name, so ConfirmDelete acts only on the latest request.
        modelToDelete = modelName;
        if (confirmText != null)
        {
            confirmText.text = $"Voulez-vous vraiment supprimer le modèle de base {modelName} ?";
        }
        if (deleteConfirmPanel != null)
        {
            deleteConfirmPanel.SetActive(true);
        }
    }

    public void CancelDelete()
    {
        if (deleteConfirmPanel != null) deleteConfirmPanel.SetActive(false);
        modelToDelete = null;
    }

    public void ConfirmDelete()
    {
        // A confirm with no pending request does nothing, for example after CancelDelete.
        if (string.IsNullOrEmpty(modelToDelete)) return;

        StartCoroutine(DeleteModelCoroutine(modelToDelete));

        if (deleteConfirmPanel != null) deleteConfirmPanel.SetActive(false);
    }

    private IEnumerator DeleteModelCoroutine(string modelName)
    {
        Debug.Log($"[OllamaManager] Suppression du mod�le : {modelName}");
        
        bool isDone = false;

        string ollamaExe = GetActiveOllamaExecutable();
        // Same pattern as the list call: the process runs on a pool thread, and isDone is raised
        // even if starting it throws.
        _ = Task.Run(() => {
            try {
                ProcessStartInfo psi = new ProcessStartInfo {
                    FileName = ollamaExe,
                    Arguments = $"rm {modelName}",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (Process p = Process.Start(psi)) {
                    // No stream is redirected here, so waiting for exit alone cannot block on a
                    // pipe.
                    p.WaitForExit();
                }
            } catch (Exception e) { Debug.LogError("[OllamaManager] Erreur suppression : " + e.Message); }
            isDone = true;
        });

        while (!isDone) yield return null;
        
        // Logged after the wait without reading the exit status.
        Debug.Log($"[OllamaManager] Mod�le {modelName} supprim�.");
        RefreshList();
    }

    public void DownloadBaseModel()
    {
        Debug.Log("[OllamaManager] T�l�chargement du mod�le llama3.2:3b...");
        try
        {
            string ollamaExe = GetActiveOllamaExecutable();
            // Doubling single quotes escapes them inside the PowerShell single-quoted string run
            // by the & operator, so a path containing an apostrophe stays one token.
            string escapedExe = ollamaExe.Replace("'", "''");
            // UseShellExecute opens a visible console that stays open after the pull because of
            // -NoExit and pause. The method returns at once and neither waits for nor observes the
            // download.
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoExit -Command \"& '{escapedExe}' pull llama3.2:3b; echo 'T�l�chargement termin� ! Vous pouvez fermer cette fen�tre.'; pause\"",
                UseShellExecute = true
            });
        }
        catch (Exception e)
        {
            Debug.LogError("[OllamaManager] Impossible de lancer le t�l�chargement : " + e.Message);
        }
    }

    // =====================================================================
    // GENERATION ET TELECHARGEMENT
    // =====================================================================

    public void GenerateAIModel()
    {
        // Starts generation without a completion callback.
        GenerateAIModel(null);
    }

    public void GenerateAIModel(Action onComplete = null)
    {
        // Returns as soon as the coroutine starts; completion is reported only through onComplete.
        StartCoroutine(GenerateAIModelCoroutine(onComplete));
    }

    private IEnumerator GenerateAIModelCoroutine(Action onComplete = null)
    {
        Debug.Log("=== G�N�RATION DU MOD�LE IA ===");

        // The prefix of selectedModel picks both the template file and the base-model name
        // recorded in the log.
        var (templateFile, realOllamaModel) = GetModelInfo();

        string instructionPath = Path.Combine(Application.persistentDataPath, instructionFileName);
        string mjInstructionPath = Path.Combine(Application.persistentDataPath, mjInstructionFileName);
        string templatePath = Path.Combine(basePath, "Templates", templateFile);

        // All three files must exist; otherwise generation stops and onComplete is never called.
        if (!File.Exists(templatePath) || !File.Exists(instructionPath) || !File.Exists(mjInstructionPath))
        {
            Debug.LogError("Fichiers requis manquants.");
            yield break;
        }

        string defaultContent = File.ReadAllText(instructionPath);
        string mjContent = File.ReadAllText(mjInstructionPath);
        string templateContent = File.ReadAllText(templatePath);

        string defaultModelId = File.ReadLines(instructionPath).FirstOrDefault()?.Trim() ?? "DefaultModel";
        // The name is the text between the first and any second colon of the instruction file's
        // first line. For example, "Nom : Ma Partie" gives "Ma Partie", and the next step gives
        // "Ma_Partie". A line without a colon is used whole, and an empty file gives
        // "DefaultModel".
        string outputModelName = defaultModelId.Contains(":") ? defaultModelId.Split(':')[1].Trim() : defaultModelId;
        outputModelName = outputModelName.Replace(" ", "_");

        // The cleaned name is used for the Ollama model, the conversation log and RencontreParser,
        // so all three match.
        outputModelName = SanitizeModelName(outputModelName);
        RencontreParser.ExtractAndSave(defaultContent, outputModelName);

        // The MJ instructions come first, then the game instructions; OllamaMemoryUpdater joins
        // the two sections in the same order when rebuilding.
        string fullSystemPrompt = mjContent + "\n" + defaultContent;

        // ===================================================================
        // DETECTION AUTOMATIQUE DE LA TAILLE DE LA FENETRE DE CONTEXTE (num_ctx)
        // ===================================================================
        int numCtx = ComputeNumCtx(fullSystemPrompt);
        Debug.Log($"[OllamaManager] num_ctx calcule : {numCtx} (base systeme : {fullSystemPrompt.Length} caracteres)");

        // Only these two placeholders are replaced; the rest of the template is copied unchanged.
        string modelContent = templateContent
            .Replace("{{SYSTEM_INSTRUCTIONS}}", fullSystemPrompt)
            .Replace("{{NUM_CTX}}", numCtx.ToString());

        string outputPath = Path.Combine(Application.persistentDataPath, "Generated");
        if (!Directory.Exists(outputPath)) Directory.CreateDirectory(outputPath);

        // The .mdl file is named after the selected base model, not the generated model, so a
        // second generation with the same base overwrites the first file.
        string safeModelName = selectedModel.Replace(":", "_").Replace(" ", "_");
        string newModelFile = Path.Combine(outputPath, $"playerAI_{safeModelName}.mdl");
        File.WriteAllText(newModelFile, modelContent);

        // The header lines of the log record the .mdl file name and the base model, which
        // OllamaMemoryUpdater reads back.
        CreateMemoryFile(outputModelName, Path.GetFileName(newModelFile), realOllamaModel, mjContent, defaultContent);

        // The classifiers are made sure of before the player model is created, and each create
        // waits for the previous process to finish.
        yield return StartCoroutine(CreateClassifierModelsCoroutine());

        yield return StartCoroutine(CreateOllamaModelCoroutine(outputModelName, newModelFile));
        Debug.Log("=== FIN G�N�RATION ===");
        // This runs even if creating the player model failed, since that coroutine only logs the
        // failure and returns.
        onComplete?.Invoke();
    }

    /// <summary>
    /// Les classificateurs d'OllamaChat (intention d'attaque, narration d'attaque) : créés depuis
    /// leur fichier modèle (Templates/NOM.mdl) quand le serveur ne les a pas encore.
    /// </summary>
    private IEnumerator CreateClassifierModelsCoroutine()
    {
        string listed = "";
        // Asks the running server for its model list over HTTP on its default port; the other
        // calls here go through the executable instead.
        using (var req = UnityEngine.Networking.UnityWebRequest.Get("http://localhost:11434/api/tags"))
        {
            yield return req.SendWebRequest();
            if (req.result == UnityEngine.Networking.UnityWebRequest.Result.Success) listed = req.downloadHandler.text;
        }
        // A plain substring test on the JSON: a classifier counts as present only under its
        // :latest tag. If the request failed, listed is empty and both classifiers are created
        // again.
        foreach (string classifier in new[] { "classificateur_attaque", "classificateur_narration_attaque" })
            if (!listed.Contains("\"" + classifier + ":latest\""))
                yield return StartCoroutine(CreateOllamaModelCoroutine(classifier, Path.Combine(basePath, "Templates", classifier + ".mdl"), false));
    }

    /// <summary>
    /// Passing false for modeleMJ keeps the classifiers out of the MJ model menu and stops them
    /// from being selected.
    /// </summary>
    private IEnumerator CreateOllamaModelCoroutine(string modelName, string mdlPath, bool modeleMJ = true)
    {
        Debug.Log($"[OllamaManager] Cr�ation du mod�le '{modelName}'...");

        bool isDone = false;
        // Stays -1 if the process never started, so a launch failure is reported as a failed
        // creation.
        int exitCode = -1;
        string stdErr = "";

        string ollamaExe = GetActiveOllamaExecutable();
        _ = Task.Run(() => {
            try {
                ProcessStartInfo psi = new ProcessStartInfo {
                    FileName = ollamaExe,
                    Arguments = $"create \"{modelName}\" -f \"{mdlPath}\"",
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (Process p = Process.Start(psi)) {
                    // Lecture de stderr avant WaitForExit pour ne pas saturer le tampon
                    stdErr = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    // ExitCode is read only after WaitForExit, when it is available.
                    exitCode = p.ExitCode;
                }
            } catch (Exception e) { Debug.LogError("[OllamaManager] Erreur cr�ation : " + e.Message); }
            isDone = true;
        });

        while (!isDone) yield return null;

        if (exitCode != 0)
        {
            // ollama create a �chou� : on signale l'erreur
            Debug.LogError($"[OllamaManager] �chec cr�ation du mod�le '{modelName}' (code {exitCode}) : {stdErr}");
            yield break;
        }

        Debug.Log("Mod�le Ollama cr�� : " + modelName);

        // Rafraichir la liste automatiquement pour faire appara�tre le nouveau mod�le
        RefreshList();

        // Le modèle créé rejoint la liste des modèles MJ et passe au chat.
        ModelSelectionMenu menu = FindFirstObjectByType<ModelSelectionMenu>();
        if (menu != null && modeleMJ) { menu.RefreshList(); menu.SelectModel(modelName); }
    }

    /// <summary>
    /// Calcule la taille de la fen�tre de contexte (num_ctx) � passer � Ollama.
    /// - Estimation approximative : 3.5 caract�res par token
    /// - Mesure le prompt syst�me (MJ + jeu)
    /// - Ajoute des marges fixes pour l'historique, le protocole et la g�n�ration
    /// - Prend la plus petite puissance de 2 (� partir de 2048) couvrant ce total
    /// - Plafonn� � 32768
    /// </summary>
    internal static int ComputeNumCtx(string systemPromptCombined)
    {
        const double CharsPerTokenEstimate = 3.5;
        const int HistoryMarginTokens = 3000;
        const int ProtocolMarginTokens = 700;
        const int GenerationMarginTokens = 1500;
        const int MaxNumCtx = 32768;
        // Example: a 7,000-character prompt needs 2,000 tokens, plus 5,200 of margins, which makes
        // 7,200. The loop then goes 2048, 4096, 8192 and stops at 8192.
        int needed = (int)Math.Ceiling(systemPromptCombined.Length / CharsPerTokenEstimate)
            + HistoryMarginTokens + ProtocolMarginTokens + GenerationMarginTokens;
        // Even an empty prompt needs 5,200 tokens of margin, so the result is never below 8192.
        int value = 2048;
        while (value < needed && value < MaxNumCtx) value *= 2;
        return value;
    }

    private static string SanitizeModelName(string raw)
    {
        // FormD splits accented letters into a base letter plus combining marks, and the loop
        // drops those marks, so "Épée" becomes "Epee".
        string normalized = raw.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder();
        foreach (char c in normalized)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        // Any other character outside ASCII letters, digits, '_', '.' and '-' becomes '_', so
        // "Tour/Nord!" becomes "Tour_Nord_".
        return System.Text.RegularExpressions.Regex.Replace(
            sb.ToString().Normalize(System.Text.NormalizationForm.FormC),
            @"[^a-zA-Z0-9_.-]", "_");
    }

    /// <summary>
    /// Overwrites any earlier log of the same name, which resets its final history section to
    /// empty.
    /// </summary>
    private void CreateMemoryFile(string name, string mdl, string baseModel, string mj, string gameInstructions)
    {
        string logsPath = Path.Combine(Application.persistentDataPath, "Logs");
        if (!Directory.Exists(logsPath)) Directory.CreateDirectory(logsPath);
        string file = Path.Combine(logsPath, $"logsConversation_{name}.txt");
        // The section headers and the line carrying baseModel must stay as written, because
        // OllamaMemoryUpdater finds them by their line starts.
        string content = $"Mod�le : {name}\nFichierMDL : {mdl}\nMod�le de base : {baseModel}\n\n[Instructions MJ]\n{mj}\n\n[Instructions du Jeu]\n{gameInstructions}\n\n[Ce qui a deja ete fait]\n";
        File.WriteAllText(file, content);
    }

    void InitDropdown()
    {
        if (modelDropdown == null) return;
        // Reads the option shown at start, since onValueChanged fires only on later changes.
        selectedModel = modelDropdown.options[modelDropdown.value].text;
        modelDropdown.onValueChanged.AddListener(OnDropdownChanged);
    }

    void OnDropdownChanged(int index)
    {
        // One change event is dropped only while the flag is set; it starts unset, so the
        // player's first choice counts.
        if (ignoreNextDropdownEvent) { ignoreNextDropdownEvent = false; return; }
        selectedModel = modelDropdown.options[index].text;
    }

    /// <summary>
    /// selectedModel must be non-null here, because StartsWith is called on it.
    /// </summary>
    private (string, string) GetModelInfo()
    {
        if (selectedModel.StartsWith("llama3.2")) return ("llama3.2_template.mdl", "llama3.2:3b");
        if (selectedModel.StartsWith("llama3.1")) return ("llama3.1_template.mdl", "llama3.1:latest");
        // Any other selection gets the default template and the base name "unknown", which is then
        // written into the conversation log.
        return ("default_template.mdl", "unknown");
    }
}
/// <summary>
/// Rebuilds a generated model from its conversation log synchronously, so the calling thread is
/// blocked while each ollama process runs.
/// </summary>
public static class OllamaMemoryUpdater
{
    /// <summary>
    /// Same folder as OllamaManager's basePath; it is built when the class is first used.
    /// </summary>
    private static string basePath = Path.Combine(Application.dataPath, "Scenes/MainMenue/IA/");

    /// <summary>
    /// Met � jour le fichier .mdl et reconstruit le mod�le Ollama
    /// </summary>
    public static void RebuildModelFromConversation(string modelName)
    {
        if (string.IsNullOrEmpty(modelName))
        {
            Debug.LogError("[OllamaMemoryUpdater] Nom du mod�le vide !");
            return;
        }

        // Colons and spaces become '_', as SanitizeModelName also does, so a sanitized name passes
        // through unchanged and matches the log file name.
        string safeModelName = modelName.Replace(":", "_").Replace(" ", "_");

        // 1. Lire la conversation (source de v�rit�)
        string convPath = Path.Combine(Application.persistentDataPath, "Logs", $"logsConversation_{safeModelName}.txt");
        // Without a log there is nothing to rebuild from, so the existing model is left as it is.
        if (!File.Exists(convPath))
        {
            Debug.LogWarning("[OllamaMemoryUpdater] Fichier de conversation introuvable : " + convPath);
            return;
        }

        string[] conversationLines = File.ReadAllLines(convPath);

        // 2. Extraire le mod�le de base
        string templateFile = "default_template.mdl";
        // The first matching line wins; if no line matches, default_template.mdl stays.
        foreach (string line in conversationLines)
        {
            if (line.StartsWith("Mod�le de base"))
            {
                // The base model's name before its tag gives the template written by GenerateAIModel,
                // e.g. "llama3.2:3b" gives "llama3.2_template.mdl".
                templateFile = line.Split(':')[1].Trim() + "_template.mdl";
                break;
            }
        }

        string templatePath = Path.Combine(basePath, "Templates", templateFile);
        if (!File.Exists(templatePath))
        {
            Debug.LogError("[OllamaMemoryUpdater] Template introuvable : " + templatePath);
            return;
        }

        // 3. Cr�er d�abord le dossier Generated s'il n'existe pas
        string generatedFolder = Path.Combine(Application.persistentDataPath, "Generated");
        if (!Directory.Exists(generatedFolder))
        {
            Directory.CreateDirectory(generatedFolder);
        }

        // 4. Construire le fichier .mdl
        string mdlPath = Path.Combine(generatedFolder, $"playerAI_{safeModelName}.mdl");

        // Extraire mj et jeu de la conversation
        string mjSection = string.Join("\n", conversationLines
            .SkipWhile(l => !l.StartsWith("[Instructions MJ]")).Skip(1)
            .TakeWhile(l => !l.StartsWith("[Instructions du Jeu]")));

        // Each section is the lines after its header up to the next header, so history entries
        // written after the last header never enter the prompt. A missing header leaves its
        // section empty.
        string gameSection = string.Join("\n", conversationLines
            .SkipWhile(l => !l.StartsWith("[Instructions du Jeu]")).Skip(1)
            .TakeWhile(l => !l.StartsWith("[Ce qui a deja ete fait]")));

        // num_ctx is computed again from the rebuilt instructions, as GenerateAIModel does.
        string modelContent = File.ReadAllText(templatePath)
            .Replace("{{SYSTEM_INSTRUCTIONS}}", mjSection + "\n" + gameSection)
            .Replace("{{NUM_CTX}}", OllamaManager.ComputeNumCtx(mjSection + "\n" + gameSection).ToString());

        File.WriteAllText(mdlPath, modelContent);
        Debug.Log("[OllamaMemoryUpdater] Fichier mod�le cr�� : " + mdlPath);

        // 5. Cr�er le mod�le Ollama
        DeleteOllamaModel(safeModelName);
        // create runs only after rm has exited, so the new model takes the old name cleanly.
        CreateOllamaModel(safeModelName, mdlPath);

        Debug.Log("[OllamaMemoryUpdater] Mod�le Ollama cr��/reconstruit : " + safeModelName);
    }

    /// <summary>
    /// Failures only log a warning, so the rebuild still goes on to CreateOllamaModel.
    /// </summary>
    private static void DeleteOllamaModel(string safeModelName)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "ollama",
                Arguments = $"rm \"{safeModelName}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using (Process process = Process.Start(psi)) process.WaitForExit();
            Debug.Log("[OllamaMemoryUpdater] Ancien mod�le supprim� (s'il existait) : " + safeModelName);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[OllamaMemoryUpdater] Erreur suppression mod�le : " + e.Message);
        }
    }

    /// <summary>
    /// Unlike deletion, an exception here is not caught and reaches the caller of
    /// RebuildModelFromConversation; the exit code is not read.
    /// </summary>
    private static void CreateOllamaModel(string safeModelName, string mdlPath)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "ollama",
            Arguments = $"create \"{safeModelName}\" -f \"{mdlPath}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        using (Process process = Process.Start(psi)) process.WaitForExit();
    }
}
