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
    /// Les aides internes (BuildModal, AddLabel, AddButton) servent aussi aux autres fenetres
    /// construites en code : AddFriendPopupUI, FriendRequestsPopupUI, FriendContextMenuUI.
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
            AddButton(popup.transform, okLabel, onOk);
            AddButton(popup.transform, cancelLabel, onCancel);
            return popup;
        }

        /// <summary>Message d'information avec un seul bouton qui ferme la fenetre.</summary>
        public static ConfirmationPopupUI ShowInfo(Transform parent, string message, string closeLabel)
        {
            var popup = Build(parent, message);
            AddButton(popup.transform, closeLabel, null);
            return popup;
        }

        private static ConfirmationPopupUI Build(Transform parent, string message)
        {
            var go = BuildModal(parent, "ConfirmationPopupUI");
            var popup = go.AddComponent<ConfirmationPopupUI>();
            popup._message = AddLabel(go.transform, "Message", message, 20f, TextAlignmentOptions.Center);
            return popup;
        }

        /// <summary>
        /// Fond plein ecran nomme name, dernier enfant de parent, de la couleur donnee ; il prend les
        /// clics (raycastTarget) pour que rien ne reponde derriere.
        /// </summary>
        internal static GameObject BuildBackground(Transform parent, string name, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.transform.SetAsLastSibling();
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var fond = go.GetComponent<Image>();
            fond.color = color;
            fond.raycastTarget = true;
            return go;
        }

        /// <summary>Fond assombri plein ecran dont les enfants s'empilent au centre (VerticalLayoutGroup).</summary>
        internal static GameObject BuildModal(Transform parent, string name, float spacing = 12f)
        {
            var go = BuildBackground(parent, name, new Color(0f, 0f, 0f, 0.6f));
            var layout = go.AddComponent<VerticalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.spacing = spacing;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            return go;
        }

        /// <summary>Texte nomme name sous parent, sans clics ; l'alignement n'est change que s'il est donne.</summary>
        internal static TextMeshProUGUI AddLabel(Transform parent, string name, string text, float size,
                                                 TextAlignmentOptions? alignment = null)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var txt = go.AddComponent<TextMeshProUGUI>();
            txt.text = text;
            txt.fontSize = size;
            if (alignment.HasValue) txt.alignment = alignment.Value;
            txt.raycastTarget = false;
            return txt;
        }

        /// <summary>Bouton nomme name sous parent, avec son texte dans un enfant "Text" ; sans action.</summary>
        internal static Button AddButton(Transform parent, string name, string label, float minWidth, float minHeight,
                                         float fontSize, TextAlignmentOptions? alignment = TextAlignmentOptions.Center)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = new Color(0.15f, 0.18f, 0.24f, 1f);
            go.GetComponent<LayoutElement>().minWidth = minWidth;
            go.GetComponent<LayoutElement>().minHeight = minHeight;
            AddLabel(go.transform, "Text", label, fontSize, alignment);
            return go.GetComponent<Button>();
        }

        /// <summary>
        /// Bouton de fenetre modale sous panel : le texte nomme aussi son GameObject (label + "Button"),
        /// comme les boutons de FriendsPanelUI. Un clic detruit panel puis appelle onClick (null : rien).
        /// </summary>
        internal static Button AddButton(Transform panel, string label, Action onClick)
        {
            var button = AddButton(panel, label + "Button", label, 140f, 32f, 16f);
            button.onClick.AddListener(() =>
            {
                Destroy(panel.gameObject);
                onClick?.Invoke();
            });
            return button;
        }
    }
}
