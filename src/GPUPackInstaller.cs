/*
 * Detects the graphics adapter from its reported name and shows one of four panels, with a
 * matching mode label; only the panel for which IsIntelArc matches offers a downloadable pack.
 * InstallIntelPack starts a coroutine that downloads a ZIP into the temporary cache, extracts it
 * into a per-user folder, finds ollama.exe and saves its full path in PlayerPrefs under
 * "IpexLlmOllamaPath". That saved path is the only installed flag: RefreshUI treats the pack as
 * installed only while the file it names exists. UninstallIntelPack removes the key and the
 * folder, then redraws.
 */
using System;
using System.IO;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System.IO.Compression;
using TMPro;

/// <summary>
/// GPUPackInstaller - Packs optionnels telechargeables
///
/// Affiche le pack correspondant au GPU detecte :
///   - Intel Arc/Xe  -> IPEX-LLM Ollama (acceleration GPU Intel)
///   - NVIDIA       -> Pas de pack (CUDA deja pris en charge nativement par Ollama)
///   - AMD          -> Panneau AMD
///   - Autre GPU    -> Message informatif
///
/// Le pack IPEX-LLM est telecharge depuis GitHub (releases ipex-llm v2.2.0)
/// et extrait dans %LOCALAPPDATA%/Antigravity/ipex-ollama/.
/// </summary>
public class GPUPackInstaller : MonoBehaviour
{
    // -------------------------------------------------------------------------
    // URL du ZIP IPEX-LLM Ollama pour Windows (version 2.2.0)
    // -------------------------------------------------------------------------
    private const string IpexLlmZipUrl =
        "https://github.com/ipex-llm/ipex-llm/releases/download/v2.2.0/ollama-ipex-llm-2.2.0-win.zip";

    /// <summary>
    /// Recomputed on each access. UninstallIntelPack, the extraction step and the ollama.exe search
    /// all use it, so all three always point at the same folder.
    /// </summary>
    private string InstallPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "Antigravity", "ipex-ollama");

    [Header("Affichage GPU")]
    public TMP_Text gpuNameText;          // Affiche "GPU : NVIDIA GeForce RTX 3060"
    public TMP_Text gpuStatusText;        // Affiche "Mode : GPU" ou "Mode : CPU"

    [Header("Panneaux par GPU")]
    public GameObject intelInstallPanel;  // Affiche pour Intel Arc/Xe
    /// <summary>
    /// RefreshUI shows at most one of these two buttons, chosen by whether the file saved in
    /// PlayerPrefs exists.
    /// </summary>
    public GameObject boutonInstaller;    // Bouton "Telecharger" (panneau Intel)
    public GameObject boutonDesinstaller; // Bouton "Supprimer" (panneau Intel, si installe)
    public GameObject nvidiaPanel;        // Affiche pour NVIDIA
    public GameObject amdPanel;          // Affiche pour AMD
    public GameObject unknownPanel;      // Affiche pour GPU inconnu

    /// <summary>
    /// Shown only while the install coroutine runs; every call to RefreshUI hides it again.
    /// </summary>
    [Header("Progression téléchargement")]
    public GameObject progressPanel;     // Barre de progression Intel
    public Slider progressBar;
    public TMP_Text progressText;
    public TMP_Text statusText;
    public TMP_Text descriptionText;     // Description du pack selon le GPU

    /// <summary>
    /// Runs every time the object is enabled, so reopening the panel reads the installed state
    /// again from PlayerPrefs and disk.
    /// </summary>
    void OnEnable()
    {
        RefreshUI();
    }

    // ---------------------------------------------------------------------------
    // Detecter le GPU et mettre a jour l'UI
    // ---------------------------------------------------------------------------
    public void RefreshUI()
    {
        // The ?? "" keeps the string non-null, because the Is* helpers call IndexOf on it.
        string gpuName = SystemInfo.graphicsDeviceName ?? "";

        // Afficher le nom du GPU detecté
        if (gpuNameText != null)
            gpuNameText.text = "GPU : " + (string.IsNullOrEmpty(gpuName) ? "inconnu" : gpuName);

        bool isIntel  = IsIntelArc(gpuName);
        bool isNvidia = IsNvidia(gpuName);
        // The AMD flag is set only when neither other check matches, so the panels shown further
        // down stay mutually exclusive.
        bool isAmd    = IsAmd(gpuName) && !isIntel && !isNvidia;

        // Le pack Intel est "installe" si le chemin IPEX-LLM est connu dans les PlayerPrefs
        bool packIntelInstalle = File.Exists(PlayerPrefs.GetString("IpexLlmOllamaPath", ""));

        // Panneaux
        SetActive(intelInstallPanel, isIntel);
        // On a matching adapter, exactly one of the install and remove buttons is visible.
        SetActive(boutonInstaller,    isIntel && !packIntelInstalle);
        SetActive(boutonDesinstaller, isIntel &&  packIntelInstalle);
        SetActive(nvidiaPanel,  isNvidia);
        SetActive(amdPanel,     isAmd);
        // The fallback panel also covers an empty device name, because none of the three checks
        // matches "".
        SetActive(unknownPanel, !isIntel && !isNvidia && !isAmd);
        SetActive(progressPanel, false);

        // Description selon le GPU
        if (descriptionText != null)
        {
            // The explanatory text appears only while the pack is still missing; every other case
            // clears it.
            if (isIntel && !packIntelInstalle)
                descriptionText.text =
                    "Telechargement : IPEX-LLM Ollama (Intel Arc)\n\n" +
                    "Ce pack permet a Antigravity d'utiliser ton GPU Intel Arc pour faire tourner l'IA. " +
                    "Sans lui, l'IA tourne sur le CPU - beaucoup plus lentement. " +
                    "Une fois installe, les reponses seront significativement plus rapides.";
            else
                descriptionText.text = "";
        }

        // Statut mode
        if (gpuStatusText != null)
        {
            // The order of the checks matters: a name that passes IsNvidia gets the CUDA label
            // before the pack state is even checked.
            if (isNvidia)
                gpuStatusText.text = "Mode : GPU (CUDA)";
            else if (isIntel && packIntelInstalle)
                gpuStatusText.text = "Mode : GPU (IPEX-LLM)";
            else if (isIntel && !packIntelInstalle)
                gpuStatusText.text = "Mode : CPU  [!] pack non installe";
            else
                gpuStatusText.text = "Mode : CPU";
        }
    }

    // ---------------------------------------------------------------------------
    // Lance le téléchargement et l'extraction du pack IPEX-LLM Intel
    // ---------------------------------------------------------------------------
    public void InstallIntelPack()
    {
        // The coroutine runs on this MonoBehaviour, so deactivating its GameObject stops the
        // install partway through.
        StartCoroutine(DownloadAndExtractIntelPack());
    }

    // ---------------------------------------------------------------------------
    // Désinstalle le pack Intel
    // ---------------------------------------------------------------------------
    public void UninstallIntelPack()
    {
        // RefreshUI reads this key to decide whether the pack is installed, so deleting it alone
        // is enough to show the install button again.
        PlayerPrefs.DeleteKey("IpexLlmOllamaPath");
        PlayerPrefs.Save();

        if (Directory.Exists(InstallPath))
            Directory.Delete(InstallPath, recursive: true);

        RefreshUI();
    }

    // ---------------------------------------------------------------------------
    // Coroutine : download + extract
    // ---------------------------------------------------------------------------
    IEnumerator DownloadAndExtractIntelPack()
    {
        // The install button is hidden while the download runs, so it cannot be pressed a second
        // time mid-install.
        SetActive(progressPanel, true);
        SetActive(boutonInstaller, false);

        // The archive goes into the temporary cache and is deleted there only after a successful
        // extraction.
        string zipPath = Path.Combine(Application.temporaryCachePath, "ipex-ollama.zip");
        SetStatus("Téléchargement en cours...", 0f);

        // --- Téléchargement ---
        using (UnityWebRequest req = UnityWebRequest.Get(IpexLlmZipUrl))
        {
            // DownloadHandlerFile writes the response straight to zipPath instead of keeping the
            // whole archive in memory.
            req.downloadHandler = new DownloadHandlerFile(zipPath);
            var op = req.SendWebRequest();

            while (!op.isDone)
            {
                // The download fills only the first 80% of the bar. For example, at 50% downloaded
                // the status reads "50%" while the bar and progressText show 0.4 and "40%".
                SetStatus($"Téléchargement... {req.downloadProgress * 100f:F0}%", req.downloadProgress * 0.8f);
                yield return null;
            }

            // Reached once the request has finished, whether it succeeded or failed.
            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("[GPUPackInstaller] Erreur téléchargement : " + req.error);
                SetStatus("Erreur de téléchargement !", 0f);
                // This pause gives the user time to read the error before the install button comes
                // back.
                yield return new WaitForSeconds(2f);
                SetActive(progressPanel, false);
                SetActive(boutonInstaller, true);
                yield break;
            }
        }

        // --- Extraction ---
        SetStatus("Extraction...", 0.85f);
        // Yields one frame so "Extraction..." is drawn before the extraction blocks the main
        // thread.
        yield return null; // laisser l'UI se rafraichir

        // C# does not allow yield inside a try block that has a catch, so the error is stored here
        // and handled after the block.
        string extractError = null;
        try
        {
            // ZipFile.ExtractToDirectory throws if a file it would write already exists, so any
            // earlier install is removed first.
            if (Directory.Exists(InstallPath))
                Directory.Delete(InstallPath, recursive: true);

            ZipFile.ExtractToDirectory(zipPath, InstallPath);
            File.Delete(zipPath);
        }
        catch (Exception e)
        {
            extractError = e.Message;
        }

        if (extractError != null)
        {
            Debug.LogError("[GPUPackInstaller] Erreur extraction : " + extractError);
            SetStatus("Erreur d'extraction !", 0f);
            yield return new WaitForSeconds(2f);
            SetActive(progressPanel, false);
            // The Intel panel and the install button are shown again, so the user can retry after
            // the failure.
            SetActive(intelInstallPanel, true);
            SetActive(boutonInstaller, true);
            yield break;
        }

        // --- Trouver ollama.exe dans le dossier extrait ---
        SetStatus("Finalisation...", 0.95f);
        yield return null;

        // Searches every subfolder, because the executable may sit inside a nested folder of the
        // archive; the first match is kept.
        string[] found = Directory.GetFiles(InstallPath, "ollama.exe", SearchOption.AllDirectories);
        if (found.Length == 0)
        {
            Debug.LogError("[GPUPackInstaller] ollama.exe introuvable dans " + InstallPath);
            SetStatus("ollama.exe introuvable dans le ZIP !", 0f);
            yield return new WaitForSeconds(2f);
            // No key has been saved, so RefreshUI hides the progress panel and shows the install
            // button again. The extracted folder stays on disk.
            RefreshUI();
            yield break;
        }

        // Saving this path is what marks the pack as installed.
        PlayerPrefs.SetString("IpexLlmOllamaPath", found[0]);
        PlayerPrefs.Save();
        Debug.Log("[GPUPackInstaller] IPEX-LLM installé : " + found[0]);

        SetStatus("Pack installe avec succes !", 1f);
        yield return new WaitForSeconds(1.5f);
        RefreshUI();
    }

    // ---------------------------------------------------------------------------
    // Helpers utilitaires
    // ---------------------------------------------------------------------------
    void SetStatus(string message, float progress)
    {
        if (statusText  != null) statusText.text     = message;
        // Shows the overall bar position, not the raw download percentage.
        if (progressText != null) progressText.text  = $"{progress * 100f:F0}%";
        if (progressBar  != null) progressBar.value  = progress;
    }

    /// <summary>
    /// Does nothing for unassigned inspector references, so any panel or button may be left empty.
    /// </summary>
    static void SetActive(GameObject go, bool active)
    {
        if (go != null) go.SetActive(active);
    }

    /// <summary>
    /// Case-insensitive substring match on either word, then rejected if the name also contains the
    /// NVIDIA string.
    /// </summary>
    static bool IsIntelArc(string gpu)
    {
        // Intel Arc / Xe / Iris
        bool hasIntel = gpu.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        gpu.IndexOf("Arc",   StringComparison.OrdinalIgnoreCase) >= 0;
        // Exclure NVIDIA qui n'a pas de pack IPEX-LLM
        bool isNvidia  = gpu.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0;
        return hasIntel && !isNvidia;
    }

    /// <summary>
    /// Matches any of four case-insensitive substrings. For example, "GeForce RTX 3060" matches,
    /// and IsIntelArc rejects that same name.
    /// </summary>
    static bool IsNvidia(string gpu)
    {
        return gpu.IndexOf("NVIDIA",  StringComparison.OrdinalIgnoreCase) >= 0 ||
               gpu.IndexOf("GeForce", StringComparison.OrdinalIgnoreCase) >= 0 ||
               gpu.IndexOf("RTX",     StringComparison.OrdinalIgnoreCase) >= 0 ||
               gpu.IndexOf("GTX",     StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// "RX " keeps its trailing space, so it only matches that token when a space follows it.
    /// </summary>
    static bool IsAmd(string gpu)
    {
        return gpu.IndexOf("AMD",    StringComparison.OrdinalIgnoreCase) >= 0 ||
               gpu.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0 ||
               gpu.IndexOf("RX ",    StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
