/*
 * Posts the text of five filter dropdowns to a server and rebuilds a list of story panels from the
 * JSON it returns. Each panel has two buttons: one shows the full story text in an overlay, the
 * other downloads the story and a second text file into persistentDataPath. The second button then
 * asks OllamaManager to build the model and loads the next scene. Dropdown listeners are attached
 * in OnEnable and removed in OnDisable. A search counter makes sure that only the most recent
 * request updates the list.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using System.IO;
using System;

public class import_txt_dans_Unity : MonoBehaviour
{
    /// <summary>
    /// Receives the POST built in GetFiles.
    /// </summary>
    [Header("Settings")]
    public string serverUrl = "https://stories.example/unity/import-txt-dans-unity.php";
    public string sceneToLoad = "PageIndex";

    [Header("UI Dropdowns")]
    public TMP_Dropdown styleDropdown;
    public TMP_Dropdown combatDropdown;
    public TMP_Dropdown reflectionDropdown;
    public TMP_Dropdown durationDropdown;
    public TMP_Dropdown magicDropdown;

    [Header("UI File List")]
    public Transform fileListContainer;
    /// <summary>
    /// Must contain children at the paths DisplayFileList looks up; any child that is missing just
    /// leaves that part unset.
    /// </summary>
    public GameObject filePanelPrefab;   // tu peux garder ton prefab simple

    [Header("Histoire Panel")]
    public GameObject histoirePanel;            // le panel à afficher
    public TextMeshProUGUI fullTextTMP;
    public TextMeshProUGUI histoireTitreTMP;
    public ScrollRect histoireScrollRect;
    [Header("Summary Settings")]
    public int maxSummaryLength = 150;

    // Numero de la derniere recherche lancee : la reponse d'une recherche plus ancienne est ignoree.
    private int derniereRecherche;

    // Classes JSON
    [Serializable]
    public class FileData
    {
        /// <summary>
        /// JsonUtility fills these fields by exact key name, so they must match the server's JSON
        /// keys.
        /// </summary>
        public string title;
        public string summary;
        public string filePath;
    }

    [Serializable]
    public class FileList
    {
        /// <summary>
        /// Wraps the list because JsonUtility cannot parse a bare top-level JSON array; the
        /// response must be an object with a "files" key.
        /// </summary>
        public List<FileData> files;
    }

    /// <summary>
    /// Listeners are attached before the first fetch, so later dropdown changes trigger new
    /// fetches.
    /// </summary>
    void OnEnable()
    {
        SubscribeDropdowns();
        FetchFiles();
    }

    /// <summary>
    /// Matched with OnEnable, so disabling and re-enabling leaves one listener per dropdown, not
    /// two.
    /// </summary>
    void OnDisable()
    {
        // Nettoyage pour éviter doublons + appels prématurés
        UnsubscribeDropdowns();
    }

    void SubscribeDropdowns()
    {
        if (styleDropdown != null) styleDropdown.onValueChanged.AddListener(OnFilterChanged);
        if (combatDropdown != null) combatDropdown.onValueChanged.AddListener(OnFilterChanged);
        if (reflectionDropdown != null) reflectionDropdown.onValueChanged.AddListener(OnFilterChanged);
        if (durationDropdown != null) durationDropdown.onValueChanged.AddListener(OnFilterChanged);
        if (magicDropdown != null) magicDropdown.onValueChanged.AddListener(OnFilterChanged);
    }

    void UnsubscribeDropdowns()
    {
        if (styleDropdown != null) styleDropdown.onValueChanged.RemoveListener(OnFilterChanged);
        if (combatDropdown != null) combatDropdown.onValueChanged.RemoveListener(OnFilterChanged);
        if (reflectionDropdown != null) reflectionDropdown.onValueChanged.RemoveListener(OnFilterChanged);
        if (durationDropdown != null) durationDropdown.onValueChanged.RemoveListener(OnFilterChanged);
        if (magicDropdown != null) magicDropdown.onValueChanged.RemoveListener(OnFilterChanged);
    }

    /// <summary>
    /// The new index is ignored: FetchFiles reads all five dropdowns again.
    /// </summary>
    void OnFilterChanged(int _)
    {
        FetchFiles();
    }


    // =========================================================
    // RESET UI + RELOAD LIST
    // =========================================================
    public void ResetFilters()
    {
        // On désabonne pour éviter FetchFiles() pendant le reset
        UnsubscribeDropdowns();

        // Setting value fires onValueChanged whenever it changes, which is why the listeners were
        // removed just above.
        if (styleDropdown != null) styleDropdown.value = 0;
        if (combatDropdown != null) combatDropdown.value = 0;
        if (reflectionDropdown != null) reflectionDropdown.value = 0;
        if (durationDropdown != null) durationDropdown.value = 0;
        if (magicDropdown != null) magicDropdown.value = 0;

        // On réabonne et on recharge proprement
        SubscribeDropdowns();

        // A single fetch replaces the up to five that the resets would otherwise have triggered.
        FetchFiles();
    }


    public void FetchFiles()
    {
        // Each call starts its own coroutine. Older ones keep running, but GetFiles drops their
        // results.
        StartCoroutine(GetFiles(
            GetDropdownValue(styleDropdown),
            GetDropdownValue(combatDropdown),
            GetDropdownValue(reflectionDropdown),
            GetDropdownValue(durationDropdown),
            GetDropdownValue(magicDropdown)
        ));
    }

    string GetDropdownValue(TMP_Dropdown dropdown)
    {
        // A missing dropdown or one with no options sends an empty string for that field.
        if (dropdown == null || dropdown.options.Count <= 0) return "";
        return dropdown.options[dropdown.value].text.Trim();
    }

    IEnumerator GetFiles(string style, string combat, string reflection, string duration, string magic)
    {
        WWWForm form = new WWWForm();
        form.AddField("style", style);
        form.AddField("combat", combat);
        form.AddField("reflection", reflection);
        form.AddField("duration", duration);
        form.AddField("magic", magic);

        // Numbers this request. If, for example, request 1 is still waiting when request 2 starts,
        // the counter becomes 2 and request 1's response is discarded on arrival.
        int recherche = ++derniereRecherche;
        using UnityWebRequest www = UnityWebRequest.Post(serverUrl, form);
        yield return www.SendWebRequest();
        if (recherche != derniereRecherche) yield break;

        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("Erreur serveur : " + www.error);
            yield break;
        }

        // Returns null or leaves files null when the body does not match FileList, which leads to
        // the warning below.
        FileList fileList = JsonUtility.FromJson<FileList>(www.downloadHandler.text);
        if (fileList != null && fileList.files != null)
            DisplayFileList(fileList.files);
        else
            Debug.LogWarning("Aucun fichier ou JSON invalide.");
    }

    void DisplayFileList(List<FileData> files)
    {
        // Destroy takes effect at the end of the frame, so the old panels disappear only after the
        // new ones have been added.
        foreach (Transform child in fileListContainer)
            Destroy(child.gameObject);

        foreach (FileData file in files)
        {
            GameObject panel = Instantiate(filePanelPrefab, fileListContainer);

            TextMeshProUGUI TextTitle = panel.transform.Find("BoutonTitreChoixHistoire/Text (TMP)")?.GetComponent<TextMeshProUGUI>();
            if (TextTitle != null) TextTitle.text = file.title;

            TextMeshProUGUI TextSummary = panel.transform.Find("TextSummary")?.GetComponent<TextMeshProUGUI>();
            if (TextSummary != null) TextSummary.text = TruncateSummary(file.summary);

            // Bouton + : afficher l'histoire complete dans le panel
            Button storyBtn = panel.transform.Find("Bouton+")?.GetComponent<Button>();
            if (storyBtn != null)
            {
                storyBtn.onClick.RemoveAllListeners();
                // Each loop iteration captures its own file, so every button opens the story from
                // its own panel.
                storyBtn.onClick.AddListener(() => StartCoroutine(ShowFullStory(file)));
            }

            // Bouton Titre : télécharger histoire + MJ + charger PageIndex
            Button titleBtn = panel.transform.Find("BoutonTitreChoixHistoire")?.GetComponent<Button>();
            if (titleBtn != null)
            {
                titleBtn.onClick.RemoveAllListeners();
                // Listeners are cleared first, so a click starts exactly one download.
                titleBtn.onClick.AddListener(() => StartCoroutine(DownloadAndSaveFile(file)));
            }
        }
    }

    string TruncateSummary(string summary)
    {
        if (string.IsNullOrEmpty(summary)) return "";
        if (summary.Length <= maxSummaryLength) return summary;
        // With the default 150, a 200-character summary becomes its first 150 characters plus
        // "...", 153 in all.
        return summary.Substring(0, maxSummaryLength) + "...";
    }

    IEnumerator DownloadAndSaveFile(FileData file)
    {
        using UnityWebRequest www = UnityWebRequest.Get(file.filePath);
        yield return www.SendWebRequest();

        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("Erreur téléchargement histoire : " + www.error);
            yield break;
        }

        string fileText = www.downloadHandler.text;
        // The same file name is used every time, so choosing a story overwrites the previous one.
        string persistentPath = Path.Combine(Application.persistentDataPath, "Instructions.txt");
        File.WriteAllText(persistentPath, fileText);
        Debug.Log("Instructions sauvegardées : " + persistentPath);

        // Télécharger le fichier MJ depuis le serveur
        string mjUrl = "https://stories.example/unity/FichierTXT/MJ/Shadow.txt";
        using UnityWebRequest wwwMJ = UnityWebRequest.Get(mjUrl);
        yield return wwwMJ.SendWebRequest();

        // A failure here is only logged; the flow still goes on to the model step and the scene
        // load.
        if (wwwMJ.result == UnityWebRequest.Result.Success)
        {
            string mjPath = Path.Combine(Application.persistentDataPath, "Instruction-mj.txt");
            File.WriteAllText(mjPath, wwwMJ.downloadHandler.text);
            Debug.Log("MJ Shadow sauvegardé dans : " + mjPath);
        }
        else
        {
            Debug.LogError("Erreur téléchargement MJ Shadow : " + wwwMJ.error);
        }

        // Avant de charger PageIndex, appeler OllamaManager pour créer le modèle
        OllamaManager ollama = FindFirstObjectByType<OllamaManager>();
        // If OllamaManager is missing, the scene loads right away without the model step.
        if (ollama != null)
        {
            Debug.Log("Appel de OllamaManager pour générer le modèle IA...");
            // The scene change happens only when GenerateAIModel calls this callback.
            ollama.GenerateAIModel(() =>
            {
                SceneManager.LoadScene(sceneToLoad);
            });
        }
        else
        {
            Debug.LogError("OllamaManager introuvable dans la scène !");
            SceneManager.LoadScene(sceneToLoad);
        }
    }

    IEnumerator ShowFullStory(FileData file)
    {
        using UnityWebRequest www = UnityWebRequest.Get(file.filePath);
        // The same URL used for saving is fetched here, but only to display its text.
        yield return www.SendWebRequest();

        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("Erreur téléchargement fichier : " + www.error);
            yield break;
        }

        if (fullTextTMP != null)
            fullTextTMP.text = www.downloadHandler.text;
        
        // The overlay is filled before it is shown, so old text never flashes.
        // verticalNormalizedPosition 1 then scrolls the view back to the top.
        if (histoireTitreTMP != null)
         histoireTitreTMP.text = file.title;

        // Active le panel si tu veux un panel séparé
        if (histoirePanel != null)
            histoirePanel.SetActive(true);

        // scroll en haut
        if (histoireScrollRect != null)
            histoireScrollRect.verticalNormalizedPosition = 1f;
    }

    // Optionnel : bouton pour fermer le panel
    public void CloseHistoirePanel()
    {
        // Only hides the overlay; its text stays until the next story is shown.
        if (histoirePanel != null)
            histoirePanel.SetActive(false);
    }
}
