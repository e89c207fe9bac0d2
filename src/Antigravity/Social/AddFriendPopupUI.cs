using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Antigravity.Social
{
    /// <summary>
    /// Fenetre "Ajouter un ami" construite en code sous le parent donne (meme forme que
    /// ConfirmationPopupUI) : un champ pseudo (PseudoField) et deux boutons. Envoyer ferme la fenetre
    /// et passe le pseudo tape a onSubmit ; Annuler la ferme seulement.
    /// </summary>
    public class AddFriendPopupUI : MonoBehaviour
    {
        private TMP_InputField _pseudoField;

        public static AddFriendPopupUI Show(Transform parent, Action<string> onSubmit)
        {
            var go = new GameObject("AddFriendPopupUI", typeof(RectTransform), typeof(Image));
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

            var popup = go.AddComponent<AddFriendPopupUI>();
            popup.AddLabel("Titre", "Ajouter un ami", 20f);

            var fieldGO = new GameObject("PseudoField", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            fieldGO.transform.SetParent(go.transform, false);
            fieldGO.GetComponent<Image>().color = new Color(0.08f, 0.09f, 0.12f, 1f);
            fieldGO.GetComponent<LayoutElement>().minWidth = 260f;
            fieldGO.GetComponent<LayoutElement>().minHeight = 34f;
            var textGO = new GameObject("Text", typeof(RectTransform));
            textGO.transform.SetParent(fieldGO.transform, false);
            var text = textGO.AddComponent<TextMeshProUGUI>();
            text.fontSize = 16f;
            popup._pseudoField = fieldGO.AddComponent<TMP_InputField>();
            popup._pseudoField.textComponent = text;

            popup.AddButton("Envoyer", () => onSubmit?.Invoke(popup._pseudoField.text));
            popup.AddButton("Annuler", null);
            return popup;
        }

        private void AddLabel(string name, string label, float size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var txt = go.AddComponent<TextMeshProUGUI>();
            txt.text = label;
            txt.fontSize = size;
            txt.alignment = TextAlignmentOptions.Center;
            txt.raycastTarget = false;
        }

        private void AddButton(string label, Action action)
        {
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
            go.GetComponent<Button>().onClick.AddListener(() =>
            {
                Destroy(gameObject);
                action?.Invoke();
            });
        }
    }
}
