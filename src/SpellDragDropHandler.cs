/*
 * A singleton that tracks one spell being dragged and shows a translucent ghost icon at the
 * pointer. A source starts the drag with BeginDrag and feeds pointer positions to UpdatePosition.
 * ConfirmDrop or CancelDrag then tells the source the outcome before clearing the drag state and
 * hiding the ghost.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class SpellDragDropHandler : MonoBehaviour
{
    public static SpellDragDropHandler Instance { get; private set; }

    [SerializeField] private Image ghostImage;
    [SerializeField] private Canvas rootCanvas;

    public bool IsDragging { get; private set; }
    public SpellSaveData DraggedSpell { get; private set; }
    public ISpellDragSource DragSource { get; private set; }

    private void Awake()
    {
        // A second instance destroys its own GameObject, so the first one stays as Instance.
        if (Instance != null) { Destroy(gameObject); return; }
        Instance = this;

        // Moved onto the root canvas and placed last, so the ghost draws above the other UI.
        ghostImage.transform.SetParent(rootCanvas.transform, false);
        ghostImage.transform.SetAsLastSibling();
        // Keeps the ghost out of pointer raycasts, so the drop target underneath still receives
        // the events.
        ghostImage.raycastTarget = false;
        ghostImage.gameObject.SetActive(false);
    }

    public void BeginDrag(SpellSaveData spell, Sprite icone, ISpellDragSource source)
    {
        if (spell == null) return;
        IsDragging   = true;
        DraggedSpell = spell;
        DragSource   = source;

        ghostImage.sprite = icone;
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
        IsDragging   = false;
        DraggedSpell = null;
        DragSource   = null;
        ghostImage.sprite = null;
        ghostImage.gameObject.SetActive(false);
    }
}
