using System;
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

            var go = ConfirmationPopupUI.BuildBackground(parent, "FriendContextMenuUI", new Color(0f, 0f, 0f, 0f));
            var closeButton = go.AddComponent<Button>();
            var menu = go.AddComponent<FriendContextMenuUI>();
            closeButton.onClick.AddListener(menu.Close);
            _current = menu;

            var panel = new GameObject("Menu", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            panel.transform.SetParent(go.transform, false);
            panel.GetComponent<Image>().color = new Color(0.08f, 0.09f, 0.12f, 0.95f);
            panel.GetComponent<VerticalLayoutGroup>().spacing = 4f;
            var prt = (RectTransform)panel.transform;
            prt.pivot = new Vector2(0f, 1f);
            prt.position = position;

            ConfirmationPopupUI.AddLabel(panel.transform, "Titre", friendName, 16f);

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
            // Texte laisse a l'alignement par defaut (non centre), au contraire des boutons de fenetre.
            var button = ConfirmationPopupUI.AddButton(panel, name, label, 160f, 26f, 14f, null);
            button.onClick.AddListener(() =>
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
