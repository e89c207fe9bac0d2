using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Antigravity.Social
{
    /// <summary>
    /// Fenetre "Ajouter un ami" construite en code sous le parent donne (meme forme que
    /// ConfirmationPopupUI, dont elle reprend les aides) : un champ pseudo (PseudoField) et deux
    /// boutons. Envoyer ferme la fenetre et passe le pseudo tape a onSubmit ; Annuler la ferme seulement.
    /// </summary>
    public class AddFriendPopupUI : MonoBehaviour
    {
        private TMP_InputField _pseudoField;

        public static AddFriendPopupUI Show(Transform parent, Action<string> onSubmit)
        {
            var go = ConfirmationPopupUI.BuildModal(parent, "AddFriendPopupUI");
            var popup = go.AddComponent<AddFriendPopupUI>();
            ConfirmationPopupUI.AddLabel(go.transform, "Titre", "Ajouter un ami", 20f, TextAlignmentOptions.Center);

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

            ConfirmationPopupUI.AddButton(go.transform, "Envoyer", () => onSubmit?.Invoke(popup._pseudoField.text));
            ConfirmationPopupUI.AddButton(go.transform, "Annuler", null);
            return popup;
        }
    }
}
