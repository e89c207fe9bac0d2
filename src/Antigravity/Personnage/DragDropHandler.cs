using Antigravity.Personnage;
using UnityEngine;
using UnityEngine.UI;

namespace Antigravity.UI
{
    /// <summary>
    /// Glisser-déposer des objets entre le sac et l'équipement : garde l'objet et sa source
    /// pendant le glisser, et montre son icône sous le pointeur.
    /// </summary>
    public class DragDropHandler : MonoBehaviour
    {
        public static DragDropHandler Instance { get; private set; }

        [SerializeField] private Image ghostImage;
        [SerializeField] private Canvas rootCanvas;

        public bool IsDragging { get; private set; }
        public ItemData DraggedItem { get; private set; }
        public IDragSource DragSource { get; private set; }

        private void Awake()
        {
            if (Instance != null) { Destroy(gameObject); return; }
            Instance = this;

            // Le fantôme passe sous le canvas racine, au-dessus des cases, et ne capte pas le
            // pointeur, pour que la case survolée reçoive le dépôt.
            ghostImage.transform.SetParent(rootCanvas.transform, false);
            ghostImage.transform.SetAsLastSibling();
            ghostImage.raycastTarget = false;
            ghostImage.gameObject.SetActive(false);
        }

        public void BeginDrag(ItemData item, IDragSource source)
        {
            if (item == null) return;
            IsDragging  = true;
            DraggedItem = item;
            DragSource  = source;

            ghostImage.sprite = item.icon;
            ghostImage.color  = new Color(1, 1, 1, 0.7f);
            ghostImage.gameObject.SetActive(true);
        }

        public void UpdatePosition(Vector2 screenPos)
        {
            if (!IsDragging) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)rootCanvas.transform, screenPos, rootCanvas.worldCamera, out Vector2 local);
            ((RectTransform)ghostImage.transform).anchoredPosition = local;
        }

        public void ConfirmDrop()
        {
            DragSource?.OnDragSuccessful();
            ResetState();
        }

        public void CancelDrag()
        {
            DragSource?.OnDragCancelled();
            ResetState();
        }

        private void ResetState()
        {
            IsDragging  = false;
            DraggedItem = null;
            DragSource  = null;
            ghostImage.sprite = null;
            ghostImage.gameObject.SetActive(false);
        }
    }
}
