using UnityEngine;
using UnityEngine.EventSystems;

namespace Antigravity.Social
{
    /// <summary>
    /// Composant generique universel pour les interactions clic droit en interface (UI Canvas).
    /// A attacher directement sur n'importe quelle ligne d'element interactif (Item, Ami, Membre...).
    /// </summary>
    public class RightClickHandler : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Evenement declenche lorsqu'un clic droit est detecte sur cet element graphique.
        /// Permet de connecter dynamiquement un ContextMenuController et de lui passer l'ID cible.
        /// </summary>
        public System.Action<PointerEventData> OnRightClick;

        /// <summary>
        /// Only the right button raises the event; left and middle clicks are ignored here.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                OnRightClick?.Invoke(eventData);
            }
        }
    }
}
