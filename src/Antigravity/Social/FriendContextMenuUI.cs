using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Antigravity.Social
{
    /// <summary>
    /// Menu clic droit d'une ligne d'ami (FriendsPanelUI) : Inviter, favori (ajouter / retirer) et
    /// Supprimer, chacun renvoye au panneau (InviteFromContextMenu, ToggleFavoriteFromContextMenu,
    /// RemoveFromContextMenu). Construit sous le Canvas de la ligne, car la ligne est reconstruite a
    /// chaque sync ; un fond transparent couvre le Canvas et ferme le menu sur un clic a cote.
    /// Un seul menu ouvert a la fois.
    /// </summary>
    public class FriendContextMenuUI : MonoBehaviour
    {
        private static FriendContextMenuUI _current;

        public static FriendContextMenuUI Show(Transform row, Vector2 position, int friendId, string friendName, bool isFavorite)
        {
            if (_current != null) Destroy(_current.gameObject);

            var canvas = row.GetComponentInParent<Canvas>();
            Transform parent = canvas != null ? canvas.transform : row.root;

            var go = new GameObject("FriendContextMenuUI", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            go.transform.SetAsLastSibling();
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            var menu = go.AddComponent<FriendContextMenuUI>();
            go.GetComponent<Button>().onClick.AddListener(menu.Close);
            _current = menu;

            var panel = new GameObject("Menu", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            panel.transform.SetParent(go.transform, false);
            panel.GetComponent<Image>().color = new Color(0.08f, 0.09f, 0.12f, 0.95f);
            panel.GetComponent<VerticalLayoutGroup>().spacing = 4f;
            var prt = (RectTransform)panel.transform;
            prt.pivot = new Vector2(0f, 1f);
            prt.position = position;

            var titleGO = new GameObject("Titre", typeof(RectTransform));
            titleGO.transform.SetParent(panel.transform, false);
            var title = titleGO.AddComponent<TextMeshProUGUI>();
            title.text = friendName;
            title.fontSize = 16f;
            title.raycastTarget = false;

            menu.AddItem(panel.transform, "InviterButton", "Inviter",
                amis => amis.InviteFromContextMenu(friendId, friendName));
            menu.AddItem(panel.transform, "FavoriButton", isFavorite ? "Retirer des favoris" : "Ajouter aux favoris",
                amis => amis.ToggleFavoriteFromContextMenu(friendId, !isFavorite));
            menu.AddItem(panel.transform, "SupprimerButton", "Supprimer",
                amis => amis.RemoveFromContextMenu(friendId));
            return menu;
        }

        /// <summary>Chaque choix ferme le menu puis agit sur le panneau Amis courant (s'il existe encore).</summary>
        private void AddItem(Transform panel, string name, string label, Action<FriendsPanelUI> action)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.transform.SetParent(panel, false);
            go.GetComponent<Image>().color = new Color(0.15f, 0.18f, 0.24f, 1f);
            go.GetComponent<LayoutElement>().minWidth = 160f;
            go.GetComponent<LayoutElement>().minHeight = 26f;
            var textGO = new GameObject("Text", typeof(RectTransform));
            textGO.transform.SetParent(go.transform, false);
            var txt = textGO.AddComponent<TextMeshProUGUI>();
            txt.text = label;
            txt.fontSize = 14f;
            txt.raycastTarget = false;
            go.GetComponent<Button>().onClick.AddListener(() =>
            {
                Close();
                var friendsPanel = FriendsPanelUI.Instance;
                if (friendsPanel != null) action(friendsPanel);
            });
        }

        private void Close()
        {
            if (_current == this) _current = null;
            Destroy(gameObject);
        }
    }
}
