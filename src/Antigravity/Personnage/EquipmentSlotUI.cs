/*
 * Shows one equipment slot of the character and links it to the shared tooltip and drag-and-drop
 * system. Setup takes an EquipmentItem or null. It shows the item's icon or a placeholder, hides
 * or shows the free-slot image, and tints the contour with the item's rarity color. Pointer events
 * show and hide the tooltip, and Setup refreshes it while the pointer stays on the slot. As a drag
 * source the slot hands its item's source ItemData to DragDropHandler. As a drop target it accepts
 * only an item dragged from an inventory cell whose slot type matches, and equips it through
 * CharacterManager by its inventory index.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Antigravity.UI;

namespace Antigravity.Personnage
{
    public class EquipmentSlotUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IDragHandler, IBeginDragHandler, IEndDragHandler, IDropHandler, IDragSource
    {
        /// <summary>
        /// The slot type this UI stands for. OnDrop compares it with the dragged item's slot and
        /// rejects any mismatch.
        /// </summary>
        [SerializeField] private EquipmentSlot slot;
        [SerializeField] private Sprite emptySlotIcon;

        /// <summary>
        /// Last item passed to Setup. Both null and an item with an empty name count as an empty
        /// slot throughout this class.
        /// </summary>
        private EquipmentItem _item;
        /// <summary>
        /// Kept so Setup can refresh or hide the tooltip when the contents change under a pointer
        /// that has not moved.
        /// </summary>
        private bool _isHovered;

        private Image _iconImage;
        private NeonFrameBuilder _neonFrame;
        private IconInteractionFX _iconFX;
        private GameObject _iconLibre;
        /// <summary>
        /// Contour color read once, when the references are first cached, and written back when the
        /// slot becomes empty.
        /// </summary>
        private Color _defaultContourColor;

        public EquipmentSlot Slot => slot;
        public string SlotName => ItemData.SlotDisplayName(slot);

        private void CacheIconRefs()
        {
            // Once the icon image is found, the lookup and the AfterBuild subscription are
            // skipped, so FixIconOrder is subscribed at most once. If IconMask/IconItem is
            // missing, nothing is cached and the next Setup tries again.
            if (_iconImage != null) return;
            var iconItem = transform.Find("IconMask/IconItem");
            if (iconItem == null) return;
            _iconImage = iconItem.GetComponent<Image>();
            _neonFrame = GetComponent<NeonFrameBuilder>();
            _iconFX = GetComponent<IconInteractionFX>();
            var libre = transform.Find("IconPlaceLibre");
            _iconLibre = libre != null ? libre.gameObject : null;
            // The default color is read from the same component that Setup later writes to:
            // IconInteractionFX if present, otherwise the neon frame.
            if (_iconFX != null) _defaultContourColor = _iconFX.restContourColor;
            else if (_neonFrame != null) _defaultContourColor = _neonFrame.ContourColor;
            // FixIconOrder runs again after every frame build, so the icon mask returns to its
            // sibling position after each rebuild.
            if (_neonFrame != null) _neonFrame.AfterBuild += FixIconOrder;
            FixIconOrder();
        }

        /// <summary>IconMask doit être APRÈS IconPlaceLibre dans la hiérarchie pour que le clip s'applique (Unity ne supporte pas ShowMaskGraphic sur RectMask2D).</summary>
        private void FixIconOrder()
        {
            var iconMask = transform.Find("IconMask");
            // Makes IconMask the second child of the slot.
            if (iconMask != null) iconMask.SetSiblingIndex(1);
        }

        private void OnDestroy()
        {
            // Drops the subscription made in CacheIconRefs so the frame no longer calls into this
            // destroyed slot.
            if (_neonFrame != null) _neonFrame.AfterBuild -= FixIconOrder;
        }

        public void Setup(EquipmentItem item)
        {
            _item = item;
            CacheIconRefs();

            // IconPlaceLibre masquée si un objet est équipé, visible sinon.
            bool hasItem = item != null && !string.IsNullOrEmpty(item.ItemName);
            // The free-slot image is shown for null items and for items with an empty name,
            // because hasItem requires both a non-null item and a name.
            if (_iconLibre != null) _iconLibre.SetActive(!hasItem);

            if (_iconImage != null)
            {
                Sprite sprite = null;
                // The item's own sprite comes first, then a Resources load of IconPath. If neither
                // yields a sprite, the placeholder below is used.
                if (item != null)
                    sprite = (item.IconSprite != null) ? item.IconSprite :
                             (string.IsNullOrEmpty(item.IconPath) ? null : Resources.Load<Sprite>(item.IconPath));
                // Alpha is forced to 1 even for the placeholder, so the icon stays visible over
                // the free-slot image.
                _iconImage.sprite = sprite != null ? sprite : emptySlotIcon;
                // IconItem reste visible même avec le placeholder, pour que IconPlaceLibre soit masquée par RectMask2D
                var iconColor = _iconImage.color; iconColor.a = 1f; _iconImage.color = iconColor;

                // Symétrique de l'inventaire : couleur semi-transparente au repos si un objet est équipé
                Color c = sprite != null ? item.RarityColor : _defaultContourColor;
                // The rarity color is used only when a sprite was resolved, so an item without an
                // icon keeps the default contour. When IconInteractionFX exists it owns the rest
                // color; otherwise the frame is recolored directly.
                if (_iconFX != null) _iconFX.restContourColor = c;
                else _neonFrame?.SetContourColor(c);
            }

            if (_isHovered)
            {
                if (hasItem) ShowTooltip();
                else TooltipUI.Instance?.Hide();
            }
        }

        private void ShowTooltip()
        {
            // Example: ItemName "Talisman" with SlotName "Cape" gives the header "Talisman
            // (Cape)".
            string header = _item.ItemName + " (" + _item.SlotName + ")";
            TooltipUI.Instance?.Show(header, _item.StatModifiers, _item.Description, _item.RarityColor);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _isHovered = true;
            if (_item == null || string.IsNullOrEmpty(_item.ItemName)) return;
            ShowTooltip();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _isHovered = false;
            TooltipUI.Instance?.Hide();
        }

        /// <summary>
        /// Null when the slot is empty. DragDropHandler receives this ItemData, not the
        /// EquipmentItem.
        /// </summary>
        public ItemData GetDraggedItem()
        {
            // Return ItemData from source item
            return _item?.SourceItem;
        }

        public void OnDragSuccessful()
        {
        }

        public void OnDragCancelled()
        {
            // Drag cancelled, no change
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // A drag starts only from a named item that still has its source ItemData.
            if (_item == null || string.IsNullOrEmpty(_item.ItemName) || _item.SourceItem == null)
                return;

            DragDropHandler.Instance?.BeginDrag(_item.SourceItem, this);
        }

        public void OnDrag(PointerEventData eventData)
        {
            DragDropHandler.Instance?.UpdatePosition(eventData.position);
        }

        /// <summary>
        /// Unity's event system calls OnDrop on the target before OnEndDrag on the source. A drag
        /// that is still active here was therefore not confirmed by any target, and it is
        /// cancelled.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            // Drag cancelled if not dropped elsewhere
            if (DragDropHandler.Instance != null && DragDropHandler.Instance.IsDragging)
            {
                DragDropHandler.Instance.CancelDrag();
            }
        }

        public void OnDrop(PointerEventData eventData)
        {
            if (DragDropHandler.Instance == null || !DragDropHandler.Instance.IsDragging)
                return;

            var draggedItem = DragDropHandler.Instance.DraggedItem;
            // Only the item's own slot type is accepted. For example, a Cape item dropped on the
            // Torse slot is ignored, and OnEndDrag then cancels it.
            if (draggedItem == null || draggedItem.slot != slot)
                return; // Can't drop if slot doesn't match

            // Dragging from inventory to this equipment slot
            if (DragDropHandler.Instance.DragSource is InventorySlotUI)
            {
                // Only drags coming from an inventory cell are handled. IndexOf returns -1 if the
                // item is no longer in the inventory; the drop then stays unconfirmed and is
                // cancelled.
                int invIndex = CharacterManager.Instance.CurrentInventory.IndexOf(draggedItem);
                if (invIndex >= 0)
                {
                    CharacterManager.Instance.EquipFromInventory(invIndex);
                    DragDropHandler.Instance.ConfirmDrop();
                }
            }
        }
    }
}
