/*
 * Shows a full-screen loading bar driven by real time against an estimated duration, with a
 * rotating message line. Show resets the bar and starts the progress and message coroutines, and
 * FinishAndHide animates the bar to 100 %, stores the measured characters per second in
 * PlayerPrefs and hides the canvas. That stored speed feeds later estimates, and the character
 * count comes from a conversation log file for the current model. The component also watches
 * Unity's log output, opening itself or changing the message when particular log lines appear.
 */
using System;
using System.IO;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class LoadingScreenManager : MonoBehaviour
{
    public static LoadingScreenManager Instance;

    [Header("UI")]
    public Canvas loadingCanvas;
    public Slider slider;
    public TMP_Text estimatedTimeText;
    public TMP_Text percentText;
    public TMP_Text messageText;
    [Header("Messages RP")]
    [TextArea]
    public string[] funnyMessages;

    Coroutine progressRoutine, messageRoutine;
    float estimatedDuration;
    float startTime;
    float currentProgress;

    const string AVG_SPEED_KEY = "AVG_SUMMARY_SPEED";
    const float DEFAULT_SPEED = 35f; // char/sec fallback first launch

    void Awake()
    {
        // A second copy destroys its own GameObject, so the first instance stays the one reached
        // through Instance.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;

        loadingCanvas.gameObject.SetActive(false);
        // Lets the player keep running when the window loses focus, so the coroutines keep moving
        // the bar.
        Application.runInBackground = true;
    }

    void OnEnable()
    {
        Application.logMessageReceived += HandleLogMessage;
    }

    void OnDisable()
    {
        Application.logMessageReceived -= HandleLogMessage;
    }

    // ================= SHOW / HIDE =================

    public void Show(string firstMessage, int charCount, bool hasMemory = false)
    {
        loadingCanvas.gameObject.SetActive(true);

        currentProgress = 0f;
        slider.value = 0f;
        percentText.text = "0 %";
        messageText.text = firstMessage;

        estimatedDuration = EstimateDuration(charCount, hasMemory);
        startTime = Time.realtimeSinceStartup;

        // Stopping the old coroutines first matters when Show is called while already visible, for
        // example from the log listener; otherwise two loops would write to the same UI.
        if (progressRoutine != null) StopCoroutine(progressRoutine);
        if (messageRoutine != null) StopCoroutine(messageRoutine);

        progressRoutine = StartCoroutine(ProgressRoutine());
        messageRoutine = StartCoroutine(FunnyMessagesRoutine());
    }

    IEnumerator ProgressRoutine()
    {
        while (true)
        {
            float elapsed = Time.realtimeSinceStartup - startTime;
            // The value stays at 1 once elapsed passes the estimate; 45 s into a 90 s estimate
            // gives 0.5 and "50 %".
            currentProgress = Mathf.Clamp01(elapsed / estimatedDuration);
            slider.value = currentProgress;
            percentText.text = Mathf.RoundToInt(currentProgress * 100f).ToString() + " %";

            float remaining = estimatedDuration - elapsed;
            if (remaining <= 0f)
                estimatedTimeText.text = "Le jeu va bientôt débuter…";
            else
            {
                // Rounding up before splitting: 61.2 s remaining gives 62, shown as 01:02.
                int min = Mathf.CeilToInt(remaining) / 60;
                int sec = Mathf.CeilToInt(remaining) % 60;
                estimatedTimeText.text = $"{min:00}:{sec:00}";
            }

            yield return null;
        }
    }

    public bool IsVisible => loadingCanvas != null && loadingCanvas.gameObject.activeSelf;

    public void FinishAndHide()
    {
        // Only the progress loop is stopped; the message coroutine keeps rotating messages.
        if (progressRoutine != null) StopCoroutine(progressRoutine);
        StartCoroutine(FinishTo100AndHide());
    }

    IEnumerator FinishTo100AndHide()
    {
        float start = currentProgress;
        float t = 0f;

        // The two-second ramp uses Time.deltaTime, which follows Time.timeScale, unlike the
        // realtime clock used elsewhere.
        while (t < 2f)
        {
            t += Time.deltaTime;
            currentProgress = Mathf.Lerp(start, 1f, t / 2f);
            slider.value = currentProgress;
            percentText.text = Mathf.RoundToInt(currentProgress * 100f).ToString() + " %";
            estimatedTimeText.text = "00:00";
            yield return null;
        }

        slider.value = 1f;
        percentText.text = "100 %";
        estimatedTimeText.text = "00:00";

        // startTime was set in Show, so the measured run includes this two-second ramp.
        SaveRunDuration();

        yield return new WaitForSecondsRealtime(0.3f);
        loadingCanvas.gameObject.SetActive(false);
    }

    // ================= LOG LISTENER =================

    void HandleLogMessage(string condition, string stackTrace, LogType type)
    {
        // Opens with hasMemory false, so the estimate is the fixed 90 s.
        if (condition.Contains("[OnModelSelected] Mémoire détectée"))
        {
            int charCount = GetCharCountForCurrentModel();
            Show("Analyse de la mémoire…", charCount, false);
        }
        else if (condition.Contains("[RebuildOllamaModel] Création du modèle Ollama"))
        {
            messageText.text = "Création du modèle Ollama…";
        }
    }

    // ================= TIMING =================

    void SaveRunDuration()
    {
        float elapsed = Time.realtimeSinceStartup - startTime;

        int charCount = GetCharCountForCurrentModel();
        if (charCount <= 0) return;

        // For example, 3000 characters in 60 s gives 50 chars/sec; with the default 35 stored, the
        // new average is 35 × 0.7 + 50 × 0.3 = 39.5.
        float speed = charCount / elapsed;
        speed = Mathf.Clamp(speed, 10f, 100f);

        float avg = PlayerPrefs
            .GetFloat(AVG_SPEED_KEY, DEFAULT_SPEED);

        avg = avg * 0.7f + speed * 0.3f;

        PlayerPrefs.SetFloat(AVG_SPEED_KEY, avg);
        PlayerPrefs.Save();

        Debug.Log($"[LoadingScreen] Nouvelle vitesse moyenne: {avg:F2} chars/sec");
    }

    float EstimateDuration(int charCount, bool hasMemory)
    {
        // Sans mémoire : durée estimée fixe.
        if (!hasMemory)
        {
            return 90f;
        }

        float fixedOverhead = 15f; // load + context init

        float speed = PlayerPrefs
            .GetFloat(AVG_SPEED_KEY, DEFAULT_SPEED);

        // Log-scale penalty based on the character count
        float lengthFactor = 1f
            + 0.3f * Mathf.Log10(charCount / 1000f + 1f);

        float aiTime = (charCount / speed) * lengthFactor;

        return (fixedOverhead + aiTime) * 1.1f + 300f;

    }
    public static int GetCharCount(string modelName)
    {
        // Spaces and colons become underscores to build the log file name; the count runs from the
        // marker to the end of the file, and a missing file or marker yields 2000.
        string safe     = modelName.Replace(" ", "_").Replace(":", "_");
        string file     = "logsConversation_" + safe + ".txt";
        string path     = Path.Combine(Application.persistentDataPath, "Logs", file);
        if (!File.Exists(path)) return 2000;
        string content  = File.ReadAllText(path);
        int idx = content.IndexOf("[Ce qui a deja ete fait]");
        if (idx < 0) return 2000;
        return content.Substring(idx).Length;
    }

    int GetCharCountForCurrentModel()
    {
        var model = ModelSelectionMenu.CurrentModelName ?? "";
        // Text from the last colon on is dropped, so "name:tag" looks up "name".
        int colon = model.LastIndexOf(':');
        if (colon >= 0) model = model.Substring(0, colon);
        if (string.IsNullOrEmpty(model)) return 2000;
        return GetCharCount(model);
    }

    IEnumerator FunnyMessagesRoutine()
    {
        // Without configured messages, the coroutine ends and the first message passed to Show
        // stays on screen.
        if (funnyMessages == null || funnyMessages.Length == 0)
            yield break;

        while (true)
        {
            // Each pick is independent, so the same message can appear twice in a row.
            messageText.text = funnyMessages[UnityEngine.Random.Range(0, funnyMessages.Length)];
            yield return new WaitForSecondsRealtime(2.5f);
        }
    }
}
