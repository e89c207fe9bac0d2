using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Antigravity.Social
{
    /// <summary>
    /// Fenetre modale construite en code sous le parent donne (Canvas ou panneau) : un message et
    /// un ou deux boutons. Chaque bouton ferme la fenetre puis appelle son action. Le fond couvre
    /// tout le parent et prend les clics, pour que rien ne reponde derriere tant qu'elle est ouverte.
    /// </summary>
    public class ConfirmationPopupUI : MonoBehaviour
    {
        private TextMeshProUGUI _message;

        public string Message => _message.text;

        /// <summary>Message avec deux choix : okLabel appelle onOk, cancelLabel appelle onCancel (null : rien).</summary>
        public static ConfirmationPopupUI Show(Transform parent, string message, string okLabel, string cancelLabel,
                                               Action onOk, Action onCancel)
        {
            var popup = Build(parent, message);
            popup.AddButton(okLabel, onOk);
            popup.AddButton(cancelLabel, onCancel);
            return popup;
        }

        /// <summary>Message d'information avec un seul bouton qui ferme la fenetre.</summary>
        public static ConfirmationPopupUI ShowInfo(Transform parent, string message, string closeLabel)
        {
            var popup = Build(parent, message);
            popup.AddButton(closeLabel, null);
            return popup;
        }

        private static ConfirmationPopupUI Build(Transform parent, string message)
        {
            var go = new GameObject("ConfirmationPopupUI", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.transform.SetAsLastSibling();
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var fond = go.GetComponent<Image>();
            fond.color = new Color(0f, 0f, 0f, 0.6f);
            fond.raycastTarget = true;

            var layout = go.AddComponent<VerticalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.spacing = 12f;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            var popup = go.AddComponent<ConfirmationPopupUI>();
            var messageGO = new GameObject("Message", typeof(RectTransform));
            messageGO.transform.SetParent(go.transform, false);
            popup._message = messageGO.AddComponent<TextMeshProUGUI>();
            popup._message.text = message;
            popup._message.fontSize = 20f;
            popup._message.alignment = TextAlignmentOptions.Center;
            popup._message.raycastTarget = false;
            return popup;
        }

        private void AddButton(string label, Action action)
        {
            // Le texte du bouton nomme aussi son GameObject, comme les boutons de FriendsPanelUI.
            var go = new GameObject(label + "Button", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.transform.SetParent(transform, false);
            go.GetComponent<Image>().color = new Color(0.15f, 0.18f, 0.24f, 1f);
            go.GetComponent<LayoutElement>().minWidth = 140f;
            go.GetComponent<LayoutElement>().minHeight = 32f;
            var textGO = new GameObject("Text", typeof(RectTransform));
            textGO.transform.SetParent(go.transform, false);
            var txt = textGO.AddComponent<TextMeshProUGUI>();
            txt.text = label;
            txt.fontSize = 16f;
            txt.alignment = TextAlignmentOptions.Center;
            txt.raycastTarget = false;
            go.GetComponent<Button>().onClick.AddListener(() => Close(action));
        }

        private void Close(Action action)
        {
            Destroy(gameObject);
            action?.Invoke();
        }
    }
}
