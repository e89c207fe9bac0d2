using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ChatUI : MonoBehaviour
{
    // R�f�rences � initialiser dans l'Inspector Unity.
    [Header("Message Template & Parent")]
    public GameObject messagePrefab;
    public Transform contentParent;

    [Header("Icons")]
    public Sprite mjIcon;
    public Sprite playerIcon;
    public Sprite systemIcon;

    [Header("Optional Scroll")]
    public ScrollRect scrollRect;

    // Variables internes pour g�rer la structure du chat.
    private string lastRole = "";
    private TextMeshProUGUI lastBodyText;

    /// <summary>
    /// Ajoute un nouveau message dans le chat.
    /// Si le r�le correspond au dernier message, fusionne le contenu.
    /// </summary>
    public void AddMessage(string role, string name, string text, bool log = true)
    {
        // Fusion si r�le identique � la dernier bulle
        if (role == lastRole && lastBodyText != null)
        {
            AppendToLastMessage(text);
        }
        else
        {
            // Nouvelle bulle
            GameObject messageObj = Instantiate(messagePrefab, contentParent);
            messageObj.SetActive(true);

            TextMeshProUGUI nameTxt = null;
            TextMeshProUGUI bodyTxt = null;
            Image icon = null;

            foreach (var t in messageObj.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                // Children are classified by name: "name" is checked before "body", and the last
                // "icon" image wins.
                if (t.name.ToLower().Contains("name")) nameTxt = t;
                else if (t.name.ToLower().Contains("body")) bodyTxt = t;
            }

            foreach (var img in messageObj.GetComponentsInChildren<Image>(true))
            {
                if (img.name.ToLower().Contains("icon"))
                    icon = img;
            }

            if (nameTxt == null || bodyTxt == null || icon == null)
            {
                // Returning here leaves lastRole and lastBodyText unchanged, and the failed
                // instance stays under contentParent.
                Debug.LogError("[ChatUI] Structure MessageTemplate invalide");
                return;
            }

            nameTxt.text = name;
            bodyTxt.text = text;
            lastBodyText = bodyTxt;

            // An unknown role, or a role whose icon is unset, keeps the prefab's own sprite.
            switch (role.ToLower())
            {
                case "mj":
                    if (mjIcon != null) icon.sprite = mjIcon; break;
                case "player":
                    if (playerIcon != null) icon.sprite = playerIcon; break;
                case "system":
                    if (systemIcon != null) icon.sprite = systemIcon; break;
            }
        }

        // A text is logged whether it opens a bubble or joins the last one. AppendToLastMessage
        // never logs.
        if (log) ConversationLogger.Log(name, text);
        lastRole = role;
        ScrollToBottomSmooth();
    }

    public void AppendToLastMessage(string text)
    {
        if (lastBodyText != null)
        {
            lastBodyText.text += text;
            ScrollToBottomSmooth();
        }
    }

    public void ResetLastRole()
    {
        lastRole = "";
        lastBodyText = null;
    }

    private void ScrollToBottomSmooth()
    {
        // Scrolling is skipped while inactive. The forced rebuild is needed because the content's
        // size has not been recalculated yet.
        if (scrollRect != null && gameObject.activeInHierarchy)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentParent.GetComponent<RectTransform>());
            scrollRect.verticalNormalizedPosition = 0f;
        }
    }

    public void EndParagraph()
    {
        if (lastBodyText != null)
        {
            // Adds a tiny-size line with a fixed line height, producing a paragraph gap inside the
            // same bubble.
            lastBodyText.text += "\n<size=1><line-height=22>\n</line-height></size>";
            LayoutRebuilder.ForceRebuildLayoutImmediate(lastBodyText.rectTransform);
        }
    }

    /// <summary>
    /// Retourne le texte complet du dernier message MJ (ou null).
    /// </summary>
    public string GetLastMJMessage()
    {
        // The comparison is case-sensitive: a role of "MJ" returns null, even though the icon
        // switch above accepts it.
        if (lastRole != "mj" || lastBodyText == null)
            return null;

        return lastBodyText.text;
    }
}
