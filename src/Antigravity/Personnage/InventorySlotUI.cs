/*
 * Shows one inventory cell, which holds an ItemData or null at the index InventoryUI assigns
 * through Setup. The cell shows the item's icon or a placeholder, with a rarity-colored contour,
 * and manages the shared tooltip on hover. A right click equips the item. As a drop target the
 * cell swaps with another inventory cell or receives an item unequipped from an equipment slot.
 * Every change goes through CharacterManager, using the stored index.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Antigravity.UI;

namespace Antigravity.Personnage
{
    public class InventorySlotUI : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IDropHandler, IDragSource
    {
        [SerializeField] private Sprite emptySlotIcon;

        private ItemData _item;
        /// <summary>
        /// Position in CharacterManager's inventory list. EquipFromInventory and SwapInventory
        /// receive it, and another cell reads it in OnDrop as the source of a swap.
        /// </summary>
        private int _slotIndex;
        private bool _isHovered;

        private Image _iconImage;
        private NeonFrameBuilder _neonFrame;
        private IconInteractionFX _iconFX;
        private Color _defaultContourColor;

        private void CacheIconRefs()
        {
            // Same lazy lookup as in the equipment slot: it completes once, and retries on each
            // Setup while IconMask/IconItem is missing.
            if (_iconImage != null) return;
            var iconItem = transform.Find("IconMask/IconItem");
            if (iconItem == null) return;
            _iconImage = iconItem.GetComponent<Image>();
            _neonFrame = GetComponent<NeonFrameBuilder>();
            _iconFX = GetComponent<IconInteractionFX>();
            if (_iconFX != null) _defaultContourColor = _iconFX.restContourColor;
            else if (_neonFrame != null) _defaultContourColor = _neonFrame.ContourColor;
            if (_neonFrame != null) _neonFrame.AfterBuild += FixIconOrder;
            FixIconOrder();
        }

        /// <summary>IconMask doit être APRÈS IconPlaceLibre dans la hiérarchie pour que le clip s'applique (Unity ne supporte pas ShowMaskGraphic sur RectMask2D).</summary>
        private void FixIconOrder()
        {
            var iconMask = transform.Find("IconMask");
            if (iconMask != null) iconMask.SetSiblingIndex(1);
        }

        private void OnDestroy()
        {
            if (_neonFrame != null) _neonFrame.AfterBuild -= FixIconOrder;
        }

        public void Setup(ItemData item, int index)
        {
            _item = item;
            _slotIndex = index;
            CacheIconRefs();
            // Without the icon child, Setup stores the item and index but updates no visuals and
            // does not refresh the tooltip.
            if (_iconImage == null) return;
            var icon = item != null ? item.icon : null;
            _iconImage.sprite = icon != null ? icon : emptySlotIcon;
            // IconItem reste visible même avec le placeholder, pour que IconPlaceLibre soit masquée par RectMask2D
            var iconColor = _iconImage.color; iconColor.a = 1f; _iconImage.color = iconColor;

            // The rarity color is used only when the item has an icon; an item with no icon keeps
            // the default contour.
            Color c = icon != null ? item.GetRarityColor() : _defaultContourColor;
            if (_iconFX != null) _iconFX.restContourColor = c;
            else _neonFrame?.SetContourColor(c);

            // A hovered cell that becomes empty hides the tooltip rather than keeping the old
            // item's text.
            if (_isHovered)
            {
                if (_item != null) ShowTooltip();
                else TooltipUI.Instance?.Hide();
            }
        }

        private void ShowTooltip()
        {
            // Example: itemName "Talisman de Force +42" in slot Pied gives "Talisman de Force +42
            // (Botte)".
            string header = _item.itemName + " (" + ItemData.SlotDisplayName(_item.slot) + ")";
            TooltipUI.Instance?.Show(header, _item.statModifiers, _item.description, _item.GetRarityColor());
        }

        public ItemData GetDraggedItem()
        {
            // Return only ItemData, not EquipmentItem
            return _item;
        }

        public void OnDragSuccessful()
        {
        }

        public void OnDragCancelled()
        {
            // Drag ended without drop, no item change
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Empty cells cannot start a drag.
            if (_item == null) return;
            
            DragDropHandler.Instance?.BeginDrag(_item, this);
        }

        public void OnDrag(PointerEventData eventData)
        {
            DragDropHandler.Instance?.UpdatePosition(eventData.position);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            // Drag cancelled if not dropped
            if (DragDropHandler.Instance != null && DragDropHandler.Instance.IsDragging)
            {
                DragDropHandler.Instance.CancelDrag();
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only the right button acts, and only on a filled cell; left clicks do nothing here.
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                if (_item != null)
                {
                    CharacterManager.Instance?.EquipFromInventory(_slotIndex);
                }
            }
        }

        public void OnDrop(PointerEventData eventData)
        {
            var handler = DragDropHandler.Instance;
            if (handler == null || !handler.IsDragging) return;

            var charManager = CharacterManager.Instance;
            if (charManager == null) return;

            // Two sources are handled: another inventory cell leads to a swap by index, and an
            // equipment slot leads to an unequip of that slot. Any other source leaves the drop
            // unconfirmed.
            if (handler.DragSource is InventorySlotUI fromInv)
            {
                charManager.SwapInventory(fromInv._slotIndex, _slotIndex);
                handler.ConfirmDrop();
            }
            else if (handler.DragSource is EquipmentSlotUI fromEquip)
            {
                // Only the equipment slot is passed, not this cell's index, so CharacterManager
                // chooses where the unequipped item lands.
                charManager.UnequipToInventory(fromEquip.Slot);
                handler.ConfirmDrop();
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _isHovered = true;
            if (_item == null) return;
            ShowTooltip();
        }
        
        public void OnPointerExit(PointerEventData eventData)
        {
            _isHovered = false;
            TooltipUI.Instance?.Hide();
        }
    }
}
