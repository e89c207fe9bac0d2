/*
 * Keeps a set of InventorySlotUI cells in step with CharacterManager's inventory list while the
 * panel is active. On enable it moves to the front, subscribes to OnInventoryChanged and refreshes
 * at once; on disable it unsubscribes. Each refresh updates the occupied/total counter and grows
 * or shrinks the cells to the list length. It then sets up cell i with inventory[i] and i. One
 * frame later it resizes the panel to the grid height and rebuilds the neon frame. The close
 * button only deactivates the panel, so the next activation refreshes it again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Antigravity.Personnage
{
    public class InventoryUI : MonoBehaviour
    {
        [SerializeField] private Transform slotsContainer;
        [SerializeField] private InventorySlotUI slotPrefab;
        [SerializeField] private Button closeButton;
        /// <summary>Texte de compteur dans Bloc_Entete (occupé/total).</summary>
        [Tooltip("Texte 'occupé/total' dans Bloc_Entete (ex. 12/20).")]
        [SerializeField] private TMP_Text slotCountText;
        /// <summary>Padding vertical autour de la grille, en pixels.</summary>
        [Tooltip("Padding vertical autour de la grille (en pixels).")]
        [SerializeField] private float verticalPadding = 16f;

        /// <summary>
        /// One cell for each list element, including null entries, which are shown as empty cells.
        /// </summary>
        private readonly List<InventorySlotUI> _slots = new List<InventorySlotUI>();
        private NeonFrameBuilder _neon;
        private RectTransform _panelRT;
        private RectTransform _containerRT;

        private void Awake()
        {
            _neon = GetComponent<NeonFrameBuilder>();
            _panelRT = transform as RectTransform;
            _containerRT = slotsContainer as RectTransform;
            closeButton?.onClick.AddListener(() =>
            {
                // Pas de Destroy : le panel est repréparé pour la prochaine invocation (OnEnable → Refresh).
                gameObject.SetActive(false);
            });
        }

        private void OnEnable()
        {
            // Au-dessus des autres panels, sinon ils pourraient apparaître au premier plan.
            transform.SetAsLastSibling();

            // With no CharacterManager at enable time, nothing is subscribed or shown; a later
            // enable tries again.
            if (CharacterManager.Instance == null) return;
            CharacterManager.Instance.OnInventoryChanged += Refresh;
            Refresh(CharacterManager.Instance.CurrentInventory);
        }

        private void OnDisable()
        {
            if (CharacterManager.Instance != null)
                CharacterManager.Instance.OnInventoryChanged -= Refresh;
        }

        public void Refresh(List<ItemData> inventory)
        {
            // Compteur "occupé/total" dans Bloc_Entete (Texte_CompteurSac).
            // Utilise CharacterManager.InventorySize comme total autorisé.
            if (slotCountText != null)
            {
                // Example: a list of 20 with 12 non-null items and InventorySize 20 shows "12/20".
                // Without a CharacterManager the total falls back to the list length.
                int occupied = System.Linq.Enumerable.Count(inventory, x => x != null);
                int total = CharacterManager.Instance != null ? CharacterManager.Instance.InventorySize : inventory.Count;
                slotCountText.text = $"{occupied}/{total}";
            }

            int needed = inventory.Count;
            // Cells are added and removed only at the end, so cell i always matches inventory[i].
            while (_slots.Count < needed)
            {
                var slot = Instantiate(slotPrefab, slotsContainer);
                _slots.Add(slot);
            }
            while (_slots.Count > needed)
            {
                // Destroy takes effect at the end of the frame, but the entry leaves the list at
                // once, so the loop ends.
                Destroy(_slots[_slots.Count - 1].gameObject);
                _slots.RemoveAt(_slots.Count - 1);
            }
            for (int i = 0; i < _slots.Count; i++)
            {
                _slots[i].Setup(inventory[i], i);
            }
            // Any layout pass still pending is stopped, so only the latest refresh resizes the
            // panel.
            StopAllCoroutines();
            StartCoroutine(ApplyLayout());
        }

        private IEnumerator ApplyLayout()
        {
            // Waits one frame so that new cells exist and deferred destroys are done before the
            // grid is measured.
            yield return null;
            LayoutRebuilder.ForceRebuildLayoutImmediate(_containerRT);
            // Only the height changes. Example: a grid 300 high with a padding of 16 gives a panel
            // 332 high.
            _panelRT.sizeDelta = new Vector2(_panelRT.sizeDelta.x, _containerRT.rect.height + verticalPadding * 2f);
            // The frame is rebuilt after the resize so it matches the new panel size. That rebuild
            // also raises AfterBuild on the frame.
            _neon?.BuildFrame();
        }

        public void Toggle()
        {
            gameObject.SetActive(!gameObject.activeSelf);
        }
    }
}
