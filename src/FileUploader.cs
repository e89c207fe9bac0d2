using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using UnityEngine.UI;
using System.IO;

public class FileUploader : MonoBehaviour
{
    [Header("Champs texte")]
    public TMP_InputField titleInput;
    public TMP_InputField summaryInput;

    [Header("Dropdowns")]
    public TMP_Dropdown styleDropdown;
    public TMP_Dropdown combatDropdown;
    public TMP_Dropdown reflectionDropdown;
    public TMP_Dropdown durationDropdown;
    public TMP_Dropdown magicDropdown;

    [Header("Fichier")]
    public TMP_Text filePathText;
    public TMP_InputField filePreview;

    [Header("Panneau d'edition du fichier")]
    public GameObject editPanel;
    public TMP_InputField editPanelTextField;
    public TMP_Text editPanelTitleText;
    public Button modifierFichierButton;
    public Button closeEditPanelButton;

    private string selectedFilePath;
    private string editPanelFirstLine = "";

    [Header("Boutons")]
    public Button selectFileButton;
    public Button uploadButton;

    void Start()
    {
        selectFileButton.onClick.AddListener(SelectFile);
        uploadButton.onClick.AddListener(Upload);

        if (modifierFichierButton != null)
        {
            modifierFichierButton.onClick.AddListener(OpenEditPanel);
        }

        if (closeEditPanelButton != null)
        {
            closeEditPanelButton.onClick.AddListener(CloseEditPanel);
        }

        if (editPanelTextField != null)
        {
            editPanelTextField.onValueChanged.AddListener(OnEditedFileTextChanged);
        }
    }

    public void OpenEditPanel()
    {
        if (string.IsNullOrEmpty(selectedFilePath))
        {
            Debug.LogWarning("Aucun fichier selectionne a modifier.");
            return;
        }

        if (editPanel != null)
        {
            editPanel.SetActive(true);
        }

        string currentText = filePreview != null ? filePreview.text : "";
        int newlineIndex = currentText.IndexOf('\n');
        editPanelFirstLine = newlineIndex >= 0 ? currentText.Substring(0, newlineIndex).TrimEnd('\r') : currentText;
        string body = newlineIndex >= 0 ? currentText.Substring(newlineIndex + 1) : "";

        if (editPanelTitleText != null)
        {
            editPanelTitleText.text = "Modifier : " + editPanelFirstLine;
        }

        if (editPanelTextField != null)
        {
            // Reset du texte ET de la position du curseur/scroll a zero,
            // sinon l'apercu du fichier au precedent prend le dessus quand
            // le panel est reaffiche.
            editPanelTextField.SetTextWithoutNotify(body);
            editPanelTextField.caretPosition = 0;
            editPanelTextField.selectionAnchorPosition = 0;
            editPanelTextField.selectionFocusPosition = 0;

            // Forcer la mise a jour du canvas avant de remettre le scroll a zero.
            Canvas.ForceUpdateCanvases();

            if (editPanelTextField.verticalScrollbar != null)
            {
                editPanelTextField.verticalScrollbar.value = 0f;
            }
        }
    }

    public void CloseEditPanel()
    {
        if (editPanel != null)
        {
            editPanel.SetActive(false);
        }
    }

    private void OnEditedFileTextChanged(string newText)
    {
        if (filePreview != null)
        {
            filePreview.text = editPanelFirstLine + "\n" + newText;
        }
    }

    public void SelectFile()
    {
#if UNITY_EDITOR
        selectedFilePath = UnityEditor.EditorUtility.OpenFilePanel(
            "Choisir un fichier texte", "", "txt"
        );

        if (!string.IsNullOrEmpty(selectedFilePath))
        {
            // Affiche le nom du fichier
            filePathText.text = Path.GetFileName(selectedFilePath);

            // Affiche le contenu dans l'aperçu
            if (filePreview != null)
            {
                // Lire tout le contenu du fichier
                filePreview.text = File.ReadAllText(selectedFilePath);
            }
        }
#else
        Debug.LogError("Sélection de fichier uniquement supportée dans l'éditeur pour le moment.");
#endif
    }

    public void Upload()
    {
        if (string.IsNullOrEmpty(selectedFilePath))
        {
            Debug.LogError("Aucun fichier sélectionné !");
            return;
        }

        StartCoroutine(UploadCoroutine());
    }

    private System.Collections.IEnumerator UploadCoroutine()
    {
        WWWForm form = new WWWForm();
        form.AddField("title", titleInput.text.Trim());
        form.AddField("summary", summaryInput.text.Trim());
        form.AddField("style", styleDropdown.options[styleDropdown.value].text.Trim());
        form.AddField("combat", combatDropdown.options[combatDropdown.value].text.Trim());
        form.AddField("reflection", reflectionDropdown.options[reflectionDropdown.value].text.Trim());
        form.AddField("duration", durationDropdown.options[durationDropdown.value].text.Trim());
        form.AddField("magic", magicDropdown.options[magicDropdown.value].text.Trim());

        string fileContent = filePreview != null
            ? filePreview.text
            : File.ReadAllText(selectedFilePath);

        byte[] fileData = System.Text.Encoding.UTF8.GetBytes(fileContent);
        form.AddBinaryData("file", fileData, Path.GetFileName(selectedFilePath), "text/plain");

        using UnityWebRequest www = UnityWebRequest.Post(
            "https://stories.example/unity/export-txt.php",
            form
        );

        yield return www.SendWebRequest();

        if (www.result == UnityWebRequest.Result.Success)
        {
            Debug.Log("Upload réussi : " + www.downloadHandler.text);

            // Reset le chemin en mémoire
            selectedFilePath = null;

            // Reset l'affichage du nom du fichier
            filePathText.text = "Aucun fichier sélectionné";

            // Vide et reset l'aperçu du texte
            if (filePreview != null)
            {
                filePreview.text = "";
            }
        }
        else
        {
            Debug.LogError("Erreur upload : " + www.error);
        }
    }
}
