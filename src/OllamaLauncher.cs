/*
 * Starts a local Ollama server at startup and makes sure that it and the default model are
 * installed. StartupFlow launches the server and polls it until it answers or the counted waits
 * run out. If it never answers, the user confirms, and the installer is downloaded and run, after
 * which the game quits. Otherwise the installed model list is checked, and defaultModel is pulled
 * while progress streams into the panels. DemanderConfirmation waits on _userConfirmed, which only
 * OnConfirmerTelechargement sets, and PullModel leaves its outcome in _pullEchoue for its callers.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;

public class OllamaLauncher : MonoBehaviour
{
    [Header("Configuration")]
    public string arguments      = "serve";
    /// <summary>
    /// When false, GetOllamaPath looks only in the per-user install folder.
    /// </summary>
    public bool   searchSystemPath = true;

    [Header("Panneaux")]
    public GameObject fondOllamaSetup;

    [Header("Panel confirmation (avant telechargement)")]
    public GameObject panelConfirmation;
    public TMP_Text   confirmText;

    [Header("Panel progression (pendant telechargement)")]
    public GameObject panelProgression;
    public Slider     progressBar;
    public TMP_Text   progressText;
    public TMP_Text   statusText;

    [Header("Intel Arc GPU (IPEX-LLM)")]
    public string ipexLlmOllamaPath = "";

    [Header("Modele de base")]
    public string defaultModel = "llama3.2:3b";

    /// <summary>
    /// Reset by each DemanderConfirmation call, so an earlier click cannot skip a later prompt.
    /// </summary>
    private bool _userConfirmed = false;
    private const string OllamaDownloadUrl  = "https://ollama.com/download/windows";
    private const string OllamaDirectExeUrl = "https://ollama.com/download/OllamaSetup.exe";

    /// <summary>
    /// One JSON line of the pull stream. Lines that carry no size leave total at 0.
    /// </summary>
    [Serializable] private class PullProgress { public string status; public long total; public long completed; }

    // Vrai quand le dernier PullModel a echoue : le panneau reste ouvert sur son erreur.
    private bool _pullEchoue;

    // -------------------------------------------------------------------------

    void Awake()
    {
        // Keeps the polling and download coroutines running while the window is unfocused.
        Application.runInBackground = true;
        if (fondOllamaSetup != null) fondOllamaSetup.SetActive(false);
        StartCoroutine(StartupFlow());
    }

    IEnumerator StartupFlow()
    {
        yield return new WaitForSeconds(0.5f);
        // LaunchOllama first kills every running ollama process, so a server started elsewhere is
        // replaced.
        LaunchOllama();

        bool ollamaReady = false;
        // The coroutine reports through a callback because it cannot return a value.
        yield return StartCoroutine(WaitForOllamaReady(r => ollamaReady = r));

        if (!ollamaReady)
        {
            yield return StartCoroutine(DemanderConfirmation(
                "Pour que le jeu fonctionne, Ollama doit etre installe.\n\n" +
                "Ollama est une application gratuite qui permet de faire tourner " +
                "un assistant IA directement sur votre machine, sans connexion internet.\n\n" +
                "Taille : environ 100 Mo."));

            // The flow ends here whether or not the download succeeds. On success the game quits
            // after starting the installer, so the model check never runs.
            yield return StartCoroutine(DownloadOllamaInstaller());
            yield break;
        }

        yield return StartCoroutine(EnsureModelInstalled());
    }

    // -------------------------------------------------------------------------

    public void LaunchOllama()
    {
        KillExistingOllama();

        // A preference of 0 skips the IsIntelArcGpu branch and sets OLLAMA_NUM_GPU to 0.
        int    hw        = SettingsManager.GetHardwarePreference();
        string gpu       = SystemInfo.graphicsDeviceName ?? "";

        if (hw != 0 && IsIntelArcGpu(gpu))
        {
            // The PlayerPrefs path takes precedence over the inspector field.
            string ipexPath = PlayerPrefs.GetString("IpexLlmOllamaPath", "");
            if (string.IsNullOrEmpty(ipexPath))
                ipexPath = ipexLlmOllamaPath;

            // A missing executable only logs a warning and falls through to the regular
            // executable.
            if (!string.IsNullOrEmpty(ipexPath) && File.Exists(ipexPath))
            {
                var intelEnv = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "OLLAMA_INTEL_GPU",  "1"           },
                    { "ZES_ENABLE_SYSMAN", "1"           },
                    { "OLLAMA_NUM_GPU",    "999"         },
                    { "no_proxy",          "localhost,127.0.0.1" },
                    { "ONEAPI_DEVICE_SELECTOR", "level_zero:0" },
                };
                UnityEngine.Debug.Log($"[OllamaLauncher] Intel Arc detecte ({gpu}) — IPEX-LLM lance");
                LaunchProcess(ipexPath, intelEnv);
                // Returning here skips the regular executable, so only one server is started.
                return;
            }
            else
            {
                UnityEngine.Debug.LogWarning("[OllamaLauncher] Intel Arc detecte mais IPEX-LLM non installe — fallback CPU.");
            }
        }

        string exePath = GetOllamaPath();
        if (string.IsNullOrEmpty(exePath)) { UnityEngine.Debug.LogError("[OllamaLauncher] Executable Ollama introuvable."); return; }

        var env = new System.Collections.Generic.Dictionary<string, string>();
        // A non-zero preference on a GPU that IsNvidiaGpu does not match adds no variable, which
        // leaves the server's defaults.
        if (hw == 0)
            env["OLLAMA_NUM_GPU"] = "0";
        else if (IsNvidiaGpu(gpu))
            env["OLLAMA_NUM_GPU"] = "999";

        LaunchProcess(exePath, env);
    }

    // -------------------------------------------------------------------------

    IEnumerator WaitForOllamaReady(Action<bool> callback)
    {
        float elapsed = 0f;
        // Only the 2-second waits are counted, so at most 15 requests are made, however long each
        // one takes.
        while (elapsed < 30f)
        {
            using var req = UnityWebRequest.Get("http://localhost:11434/");
            yield return req.SendWebRequest();
            // Any successful response counts as ready; the body is not checked.
            if (req.result == UnityWebRequest.Result.Success) { callback(true); yield break; }
            elapsed += 2f;
            yield return new WaitForSeconds(2f);
        }
        callback(false);
    }

    IEnumerator DownloadOllamaInstaller()
    {
        ShowProgression("Telechargement d'Ollama...", 0f);

        string savePath = Path.Combine(Application.temporaryCachePath, "OllamaSetup.exe");
        using var req   = UnityWebRequest.Get(OllamaDirectExeUrl);
        // DownloadHandlerFile writes straight to the file in the temporary cache.
        req.downloadHandler = new DownloadHandlerFile(savePath);
        var op = req.SendWebRequest();

        while (!op.isDone)
        {
            ShowProgression("Telechargement d'Ollama...", req.downloadProgress);
            yield return null;
        }

        // On failure the panel keeps the error message, and nothing retries.
        if (req.result != UnityWebRequest.Result.Success)
        {
            ShowProgression("Erreur de telechargement. Verifiez votre connexion.", 0f);
            UnityEngine.Debug.LogError($"[OllamaLauncher] Erreur download Ollama : {req.error}");
            yield break;
        }

        ShowProgression("Installation en cours...", 1f);
        yield return new WaitForSeconds(0.5f);

        try
        {
            // Shell execution hands the installer to the OS. The game then quits one second later
            // through Invoke.
            Process.Start(new ProcessStartInfo { FileName = savePath, UseShellExecute = true });
            Invoke(nameof(QuitApplication), 1f);
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError($"[OllamaLauncher] Erreur lancement installateur : {ex.Message}");
            ShowProgression("Erreur au lancement de l'installateur.", 0f);
        }
    }

    IEnumerator EnsureModelInstalled()
    {
        using (var req = UnityWebRequest.Get("http://localhost:11434/api/tags"))
        {
            yield return req.SendWebRequest();
            // A failed request and a missing model both lead to the confirmation prompt.
            if (req.result == UnityWebRequest.Result.Success
                && req.downloadHandler.text.Contains("\"" + defaultModel + "\""))
                yield break;
        }

        yield return StartCoroutine(DemanderConfirmation(
            $"Mise en place du modele IA\n\n" +
            $"Modele : {defaultModel}\n\n" +
            $"Ce modele est necessaire pour que l'assistant fonctionne. " +
            $"Le telechargement se fait une seule fois.\n\n" +
            $"Taille : environ 2 Go."));

        ShowProgression($"Telechargement du modele {defaultModel}...", 0f);
        yield return StartCoroutine(PullModel(defaultModel));

        // The background closes only on success. After a failed pull it stays open on the error.
        if (fondOllamaSetup != null && !_pullEchoue) fondOllamaSetup.SetActive(false);
    }

    // -------------------------------------------------------------------------

    IEnumerator DemanderConfirmation(string message)
    {
        _userConfirmed = false;

        UnityEngine.Debug.Log($"[OllamaLauncher] fondOllamaSetup   : {(fondOllamaSetup   != null ? fondOllamaSetup.name   : "NULL")}");
        UnityEngine.Debug.Log($"[OllamaLauncher] panelConfirmation : {(panelConfirmation != null ? panelConfirmation.name : "NULL")}");
        UnityEngine.Debug.Log($"[OllamaLauncher] confirmText       : {(confirmText       != null ? "OK" : "NULL")}");

        if (fondOllamaSetup   != null) fondOllamaSetup.SetActive(true);
        if (panelConfirmation != null) panelConfirmation.SetActive(true);
        if (panelProgression  != null) panelProgression.SetActive(false);
        if (confirmText       != null) confirmText.text = message;

        // Only OnConfirmerTelechargement ends this wait.
        yield return new WaitUntil(() => _userConfirmed);

        if (panelConfirmation != null) panelConfirmation.SetActive(false);
    }

    public void OnConfirmerTelechargement()
    {
        _userConfirmed = true;
    }

    IEnumerator PullModel(string modelName)
    {
        string body    = $"{{\"name\":\"{modelName}\"}}";
        byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(body);

        using var req = new UnityWebRequest("http://localhost:11434/api/pull", "POST");
        req.uploadHandler   = new UploadHandlerRaw(bodyRaw);
        req.downloadHandler = new DownloadHandlerBuffer();
        req.SetRequestHeader("Content-Type", "application/json");
        // Not yielded: the loop below polls isDone and reads the growing buffer in the meantime.
        req.SendWebRequest();

        // Lines can arrive split across polls. Example: the buffer holds "A\nB", so A is parsed
        // and B is kept. Next it holds "A\nBC\n", the new "C\n" joins B, BC is parsed, and the
        // remainder becomes empty.
        int    lastLength = 0;
        string remainder  = "";

        while (!req.isDone)
        {
            string all = req.downloadHandler.text;
            if (all.Length > lastLength)
            {
                remainder  += all.Substring(lastLength);
                lastLength  = all.Length;
                string[] lines = remainder.Split('\n');
                remainder = lines[lines.Length - 1];

                // The last element is skipped because it may be an incomplete line.
                for (int i = 0; i < lines.Length - 1; i++)
                {
                    if (string.IsNullOrEmpty(lines[i])) continue;
                    try
                    {
                        // Malformed lines are dropped by the empty catch.
                        var p = JsonUtility.FromJson<PullProgress>(lines[i]);
                        // With completed 500 and total 2000, the bar shows 25%. Status-only lines
                        // pass -1, so only the message changes.
                        if (p.total > 0)
                            ShowProgression($"Telechargement {modelName}...", (float)p.completed / p.total);
                        else if (!string.IsNullOrEmpty(p.status))
                            ShowProgression(p.status, -1f);
                    }
                    catch { }
                }
            }
            yield return new WaitForSeconds(0.2f);
        }

        // Requete refusee ou coupee, ou erreur annoncee dans le flux : le modele n'est pas installe.
        _pullEchoue = req.result != UnityWebRequest.Result.Success || req.downloadHandler.text.Contains("\"error\"");
        if (_pullEchoue) ShowProgression($"Erreur de telechargement du modele {modelName}. Verifiez votre connexion.", 0f);
    }

    /// <summary>
    /// Each call shows the background and the progression panel. A negative progress updates the
    /// message but leaves the bar and the percentage as they were.
    /// </summary>
    void ShowProgression(string message, float progress)
    {
        if (fondOllamaSetup  != null) fondOllamaSetup.SetActive(true);
        if (panelProgression != null) panelProgression.SetActive(true);
        if (statusText       != null) statusText.text = message;

        if (progress >= 0f)
        {
            if (progressBar  != null) progressBar.value  = progress;
            // F0 rounds the percentage, so 0.256 shows as 26%.
            if (progressText != null) progressText.text = string.Format("{0:F0}%", progress * 100f);
        }
    }

    // -------------------------------------------------------------------------

    void KillExistingOllama()
    {
        // Matches every process of that name. Each one gets up to three seconds to exit, and a
        // failure is logged without stopping the loop.
        var procs = Process.GetProcessesByName("ollama");
        if (procs.Length == 0) return;
        foreach (var p in procs)
        {
            try { p.Kill(); p.WaitForExit(3000); }
            catch (Exception ex) { UnityEngine.Debug.LogWarning($"[OllamaLauncher] Kill: {ex.Message}"); }
        }
    }

    void LaunchProcess(string exePath, System.Collections.Generic.Dictionary<string, string> envVars)
    {
        try
        {
            // UseShellExecute must be false for the Environment overrides to apply. The child gets
            // this process's environment plus envVars and runs from the executable's folder.
            var psi = new ProcessStartInfo
            {
                FileName              = exePath,
                Arguments             = arguments,
                CreateNoWindow        = true,
                UseShellExecute       = false,
                WindowStyle           = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = false,
                RedirectStandardError  = false,
                WorkingDirectory      = Path.GetDirectoryName(exePath),
            };
            foreach (var kv in envVars)
                psi.Environment[kv.Key] = kv.Value;

            Process.Start(psi);
        }
        catch (Exception ex) { UnityEngine.Debug.LogError($"[OllamaLauncher] Erreur lancement : {ex.Message}"); }
    }

    bool IsOllamaRunning() => Process.GetProcessesByName("ollama").Length > 0;

    static bool IsIntelArcGpu(string gpu)
    {
        // Case-insensitive substring match: either of the first two tokens counts, unless the
        // third one also appears.
        bool isIntel = gpu.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0
                    || gpu.IndexOf("Arc",   StringComparison.OrdinalIgnoreCase) >= 0;
        // Exclure les cartes NVIDIA
        bool isNvidia = gpu.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0;
        return isIntel && !isNvidia;
    }

    /// <summary>
    /// True when any of the four tokens appears anywhere in the name, ignoring case.
    /// </summary>
    static bool IsNvidiaGpu(string gpu) =>
        gpu.IndexOf("NVIDIA",  StringComparison.OrdinalIgnoreCase) >= 0
     || gpu.IndexOf("GeForce", StringComparison.OrdinalIgnoreCase) >= 0
     || gpu.IndexOf("RTX",     StringComparison.OrdinalIgnoreCase) >= 0
     || gpu.IndexOf("GTX",     StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Checks the per-user Programs\Ollama folder under LocalApplicationData first, then PATH if
    /// allowed. Null means neither has the file.
    /// </summary>
    string GetOllamaPath()
    {
        string defaultPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "Ollama", "ollama.exe");
        if (File.Exists(defaultPath)) return defaultPath;
        if (!searchSystemPath) return null;
        return FindInPath("ollama.exe");
    }

    string FindInPath(string fileName)
    {
        string envPath = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(envPath)) return null;
        // The first PATH folder that holds the file wins. Entries that make Path.Combine or
        // File.Exists throw are skipped.
        foreach (string folder in envPath.Split(Path.PathSeparator))
        {
            try { string full = Path.Combine(folder, fileName); if (File.Exists(full)) return full; }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Called by name through Invoke after the installer starts.
    /// </summary>
    void QuitApplication() => Application.Quit();

    // -------------------------------------------------------------------------
    // API publique — boutons, etc.

    public void OpenDownloadPage() => Application.OpenURL(OllamaDownloadUrl);

    // -------------------------------------------------------------------------
    // Outils de test editeur (clic droit > ...)

    /// <summary>
    /// Telecharge le modele reel depuis Ollama en passant par les panels UI.
    /// Necessite Ollama installe et lance.
    /// </summary>
    [ContextMenu("Tester telechargement modele (reel)")]
    public void TesterTelechargementModele()
    {
        StartCoroutine(ForcePullModel());
    }

    /// <summary>
    /// Same steps as the second half of EnsureModelInstalled, but without checking whether the
    /// model is already installed.
    /// </summary>
    IEnumerator ForcePullModel()
    {
        yield return StartCoroutine(DemanderConfirmation(
            $"Mise en place du modele IA\n\n" +
            $"Modele : {defaultModel}\n\n" +
            $"Ce modele est necessaire pour que l'assistant fonctionne. " +
            $"Le telechargement se fait une seule fois.\n\n" +
            $"Taille : environ 2 Go."));

        ShowProgression($"Telechargement du modele {defaultModel}...", 0f);
        yield return StartCoroutine(PullModel(defaultModel));

        if (fondOllamaSetup != null && !_pullEchoue) fondOllamaSetup.SetActive(false);
    }

    /// <summary>
    /// Telecharge l'installateur Ollama (OllamaSetup.exe) et le lance,
    /// puis ferme l'application. Comportement reel de la prod.
    /// </summary>
    [ContextMenu("Tester flux installation Ollama (reel)")]
    public void TesterInstallationReelle()
    {
        // On success this calls Application.Quit, which the editor ignores, so the installer opens
        // while play continues.
        StartCoroutine(DownloadOllamaInstaller());
    }

    /// <summary>
    /// Anime la barre et le pourcentage sur 5 secondes sans rien telecharger.
    /// Utile pour verifier l'affichage du panel progression.
    /// </summary>
    [ContextMenu("Simuler telechargement Ollama")]
    public void SimulerTelechargement()
    {
        StartCoroutine(SimulationCoroutine());
    }

    IEnumerator SimulationCoroutine()
    {
        float duration = 5f;
        float elapsed  = 0f;

        while (elapsed < duration)
        {
            // Advances by frame time, so the bar fills over about five seconds at any frame rate.
            elapsed += Time.deltaTime;
            ShowProgression("Telechargement d'Ollama...", elapsed / duration);
            yield return null;
        }

        ShowProgression("Installation en cours...", 1f);
        yield return new WaitForSeconds(1f);
        ShowProgression("Ollama installe !", 1f);
        yield return new WaitForSeconds(1f);

        // Hides the background once the final message has been shown for a second.
        if (fondOllamaSetup != null) fondOllamaSetup.SetActive(false);
    }
}
