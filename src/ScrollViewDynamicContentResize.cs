using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ScrollViewDynamicContentResize : MonoBehaviour
{
    // --- R…fÕrences publiques (…ditables depuis l'inspecteur)
    public ScrollRect scrollView;
    public RectTransform content;
    public TMP_Text contentText;

    /// <summary>
    /// The setup runs only when all three references are set; otherwise it logs and leaves the
    /// ScrollRect untouched.
    /// </summary>
    void Start()
    {
        // V…rifiez que les r…fÕrences sont assignÕes
        if (scrollView != null && content != null && contentText != null)
        {
            // Configurez le ScrollRect pour le scroll vertical uniquement
            scrollView.horizontal = false;
            scrollView.vertical = true;

            // Initialisation de la taille du contenu
            UpdateContentSize();
        }
        else
        {
            Debug.LogError("Les références ne sont pas correctement assignées dans l'inspecteur.");
        }
    }

    // MÕthode pour ajouter du texte et redimensionner le contenu
    public void AddText(string newText)
    {
        // Each call appends to the existing text; the full text is kept and re-measured every
        // time, so cost grows with log length.
        if (contentText != null)
        {
            // Ajouter le nouveau texte
            contentText.text += "\\n" + newText;

            // Mettre Ó jour la taille du contenu
            UpdateContentSize();

            // Faire dÕfiler vers le bas
            ScrollToBottom();
        }
        else
        {
            Debug.LogError("Le composant TextMeshProUGUI n'est pas assigné dans l'inspecteur.");
        }
    }

    // MÕthode pour mettre Ó jour la taille du contenu en fonction du texte
    private void UpdateContentSize()
    {
        // Only the height follows the text; the width set in the layout is kept.
        if (contentText != null && content != null)
        {
            // Calculer la taille nÕcessaire pour le texte
            float preferredHeight = contentText.preferredHeight;

            // Mettre Ó jour la hauteur du conteneur
            content.sizeDelta = new Vector2(content.sizeDelta.x, preferredHeight);
        }
    }

    // MÕthode pour faire dÕfiler la ScrollView vers le bas
    private void ScrollToBottom()
    {
        // Forcing the canvas update first lets the ScrollRect see the new content height. Without
        // it, position 0 would refer to the old size and the newest line could stay hidden.
        if (scrollView != null && scrollView.content != null)
        {
            // Forcer une mise Ó jour pour calculer correctement les dimensions
            Canvas.ForceUpdateCanvases();

            // RÕgler la position verticale Ó 0 (bas du contenu)
            scrollView.verticalNormalizedPosition = 0f;
        }
        else
        {
            Debug.LogError("Scroll View ou son contenu n'est pas assigné.");
        }
    }
}
