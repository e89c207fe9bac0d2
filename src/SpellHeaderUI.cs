/*
 * Drives the spell header: title and description fields whose edits raise OnChanged, plus an icon
 * chosen through a native file dialog. The dialog runs on its own thread while a coroutine polls
 * it each frame. The chosen file is then read through UnityWebRequestTexture and turned into a
 * sprite. Setting a sprite also rescales the icon frame's shader to fit the image. Charger fills
 * the header from saved data and Reinitialiser empties it; icon changes alone never raise
 * OnChanged.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;

public class SpellHeaderUI : MonoBehaviour
{
    [Header("Références UI")]
    [SerializeField] private Button boutonIcone;
    [SerializeField] private Image imageIcone;
    [SerializeField] private TMP_InputField inputTitre;
    [SerializeField] private TMP_InputField inputLore;

    public string NomSort => inputTitre.text;
    public string Lore => inputLore.text;
    public Sprite Icone { get; private set; }
    public string CheminIcone { get; private set; }

    public event Action OnChanged;

    private void Awake()
    {
        boutonIcone.onClick.AddListener(OuvrirSelecteurIcone);
        imageIcone.enabled = false;
        inputTitre.onValueChanged.AddListener(_ => OnChanged?.Invoke());
        inputLore.onValueChanged.AddListener(_ => OnChanged?.Invoke());
    }

    private void OuvrirSelecteurIcone()
    {
        StartCoroutine(DialogueFichier());
    }

    private IEnumerator DialogueFichier()
    {
        string cheminChoisi = null;
        bool termine = false;

        // The dialog blocks its thread, so it runs off the main thread and passes its result back
        // through the captured variables.
        System.Threading.Thread threadUI = new System.Threading.Thread(() =>
        {
            using var dialog = new System.Windows.Forms.OpenFileDialog
            {
                Title = "Choisir une icône de sort",
                Filter = "Images|*.png;*.jpg;*.jpeg"
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                cheminChoisi = dialog.FileName;
            termine = true;
        });

        // Windows Forms dialogs require a single-threaded apartment.
        threadUI.SetApartmentState(System.Threading.ApartmentState.STA);
        threadUI.Start();

        while (!termine) yield return null;

        if (cheminChoisi != null)
        {
            // The path is set before loading, so it stays set even if the image fails to load.
            CheminIcone = cheminChoisi;
            yield return ChargerImage(cheminChoisi);
        }
    }

    private IEnumerator ChargerImage(string chemin)
    {
        using var request = UnityWebRequestTexture.GetTexture("file:///" + chemin);
        yield return request.SendWebRequest();

        if (request.result == UnityWebRequest.Result.Success)
        {
            Texture2D tex = DownloadHandlerTexture.GetContent(request);
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            SetIcone(sprite);
        }
        else
        {
            // On failure the current icon stays as it was.
            Debug.LogWarning("[SpellHeader] Impossible de charger l'image : " + request.error);
        }
    }

    public void SetIcone(Sprite sprite)
    {
        Icone = sprite;
        imageIcone.sprite = sprite;
        imageIcone.type = Image.Type.Simple; // le cadre shader gère le fond nickelé
        // A null sprite hides the image and skips resizing.
        imageIcone.enabled = sprite != null;

        if (sprite != null)
            AjusterTaille(sprite.texture.width, sprite.texture.height);
    }

    private void AjusterTaille(int imgW, int imgH)
    {
        RectTransform rt = imageIcone.rectTransform;
        float boxW = rt.rect.width;
        float boxH = rt.rect.height;

        // Met à jour imageSize dans le shader → supprime les barres noires + cadre proportionnel
        var cadre = imageIcone.GetComponent<CadreShaderController>();
        if (cadre != null)
        {
            // Cover scale: for a 64×64 box and a 128×256 image, max(0.5, 0.25) = 0.5.
            cadre.imageSize = Mathf.Max(boxW / imgW, boxH / imgH);
            cadre.Refresh(false);
        }
    }

    // Appelé en mode édition pour pré-remplir le header avec les données existantes
    public void Charger(string nom, string lore, string cheminIcone)
    {
        // Setting the text fires onValueChanged, which Awake forwards to OnChanged.
        inputTitre.text = nom;
        inputLore.text = lore;
        CheminIcone = cheminIcone;
        // Clears the previous icon at once, because the new one only appears after the
        // asynchronous load.
        SetIcone(null);

        if (!string.IsNullOrEmpty(cheminIcone))
            StartCoroutine(ChargerImage(cheminIcone));
    }

    // Remet le header à zéro
    public void Reinitialiser()
    {
        inputTitre.text = "";
        inputLore.text = "";
        // With no path, SpellForgeUI may again fill the icon from the first effect.
        CheminIcone = null;
        SetIcone(null);
    }
}
