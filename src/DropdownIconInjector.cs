/*
 * Extends a TMP dropdown. When its popup list opens, each option's sprite is put into the item's
 * image, the item's label is hidden, and the list is resized and restacked from the top with
 * optional padding and a maximum height. Update detects the open list each frame by looking for an
 * active ScrollRect under the dropdown, and compares with the previous frame so the opening work
 * runs once per opening. A tooltip panel, moved under the root canvas with its own high sort
 * order, shows the hovered option's text while the list is open, or the selected option's text
 * when the cursor is over the caption while the list is closed.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.InputSystem;

[RequireComponent(typeof(TMP_Dropdown))]
public class DropdownIconInjector : MonoBehaviour
{
    [Tooltip("Hauteur max du popup en pixels. 0 = pas de limite.")]
    [SerializeField] private float hauteurMax    = 0f;
    [Tooltip("Décalage vers le bas avant le premier item (padding top du contenu).")]
    [SerializeField] private float paddingHaut   = 0f;

    [Header("Tooltip au survol")]
    [SerializeField] private GameObject tooltipPrefab;
    [SerializeField] private RectTransform tooltipPanel;
    [SerializeField] private TMP_Text tooltipText;

    // Caption statique — tooltip quand le dropdown n'est pas ouvert.
    [SerializeField] private RectTransform captionRect;

    private TMP_Dropdown dropdown;
    private bool wasOpen;
    private ScrollRect _scroll;
    private Canvas     _canvas;
    private RectTransform _canvasRect;
    private Transform  _tooltipOriginalParent;
    private NeonFrameBuilder _tooltipNeon;
    /// <summary>
    /// Starts at negative infinity so the first real size always differs and builds the neon frame
    /// once.
    /// </summary>
    private Vector2    _lastTooltipSize = Vector2.negativeInfinity;
    private Canvas     _tooltipCanvas;

    private void EnsureTooltipCanvas()
    {
        if (tooltipPanel == null) return;
        if (_tooltipCanvas == null)
        {
            _tooltipCanvas = tooltipPanel.GetComponent<Canvas>();
            if (_tooltipCanvas == null)
                _tooltipCanvas = tooltipPanel.gameObject.AddComponent<Canvas>();
        }
        _tooltipCanvas.overrideSorting = true;
        // A nested Canvas with overridden sorting draws the tooltip above other canvases. It is
        // reapplied each time the tooltip is shown.
        _tooltipCanvas.sortingOrder    = 30100;
    }

    private void Awake()
    {
        dropdown = GetComponent<TMP_Dropdown>();

        _canvas = GetComponentInParent<Canvas>();
        // Climbs to the outermost Canvas. GetComponentInParent also matches the object itself, so
        // each step searches again from the current canvas's parent until no canvas is above it.
        while (_canvas != null && _canvas.transform.parent?.GetComponentInParent<Canvas>() != null)
            _canvas = _canvas.transform.parent.GetComponentInParent<Canvas>();
        if (_canvas != null)
            _canvasRect = _canvas.GetComponent<RectTransform>();

        // Instancier le prefab de tooltip sous le canvas racine.
        if (tooltipPanel == null && tooltipPrefab != null)
        {
            // A tooltip built from the prefab goes under the root canvas, or under this object
            // when there is no canvas.
            var tooltipGO = Instantiate(tooltipPrefab, _canvas != null ? _canvas.transform : transform);
            tooltipPanel = tooltipGO.GetComponent<RectTransform>();
            if (tooltipText == null)
                tooltipText = tooltipGO.GetComponentInChildren<TMP_Text>(true);
        }

        if (tooltipPanel != null)
        {
            // A top-left pivot makes the position set on hover the tooltip's top-left corner, so
            // the panel hangs down and to the right from that point.
            tooltipPanel.pivot = new Vector2(0f, 1f);
            _tooltipOriginalParent = tooltipPanel.parent;
            if (_canvas != null)
                tooltipPanel.SetParent(_canvas.transform, true);
            EnsureTooltipCanvas();
            tooltipPanel.gameObject.SetActive(false);

            _tooltipNeon = tooltipPanel.GetComponentInChildren<NeonFrameBuilder>(true);
            if (_tooltipNeon != null)
            {
                // Stretches the child named Fond over the neon frame object so it follows the
                // tooltip size set later.
                var fond = _tooltipNeon.transform.Find("Fond") as RectTransform;
                if (fond != null)
                {
                    fond.anchorMin = Vector2.zero;
                    fond.anchorMax = Vector2.one;
                    fond.offsetMin = Vector2.zero;
                    fond.offsetMax = Vector2.zero;
                }
            }
        }
    }

    private void Update()
    {
        _scroll = FindOpenScrollRect();
        bool isOpen = _scroll != null;

        // Icons and sizing run only on the frame the list goes from closed to open.
        if (isOpen && !wasOpen)
        {
            InjectIcons(_scroll);
            AutoSize(_scroll);
        }

        if (isOpen)
            MajTooltip(_scroll);
        else if (!MajTooltipCaption())
            CacherTooltip();

        wasOpen = isOpen;
    }

    private void MajTooltip(ScrollRect scroll)
    {
        if (tooltipPanel == null || tooltipText == null) return;

        var uiCam = _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? _canvas.worldCamera : null;
        var mousePos = Mouse.current != null
            ? Mouse.current.position.ReadValue() : Vector2.zero;

        // itemIndex counts only active children not named Layer_, so the nth visible item maps to
        // the nth option. Items beyond the option count are ignored.
        int itemIndex = 0;
        bool foundHover = false;
        foreach (Transform child in scroll.content)
        {
            if (!child.gameObject.activeSelf || child.name.StartsWith("Layer_")) continue;
            if (itemIndex >= dropdown.options.Count) break;

            var rect = child as RectTransform;
            if (rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, mousePos, uiCam))
            {
                // Remonter le tooltip au-dessus des autres éléments du canvas.
                tooltipPanel.SetAsLastSibling();
                tooltipPanel.gameObject.SetActive(true);
                EnsureTooltipCanvas();
                tooltipText.text = dropdown.options[itemIndex].text;
                tooltipText.ForceMeshUpdate(false, false);
                // The panel size is the text's preferred size plus 24 pixels of width and 16 of
                // height, so 100x20 text gives a 124x36 panel.
                AppliquerTailleTooltip(new Vector2(tooltipText.preferredWidth + 24f, tooltipText.preferredHeight + 16f));

                var parent = tooltipPanel.parent as RectTransform;
                if (parent != null)
                {
                    var tooltipCanvas = tooltipPanel.GetComponentInParent<Canvas>();
                    var cam = tooltipCanvas != null && tooltipCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                        ? tooltipCanvas.worldCamera : null;
                    // The 20-pixel offset is taken on screen, so it stays 20 pixels on a camera canvas.
                    if (RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, mousePos + new Vector2(20f, 20f), cam, out var worldPos))
                        tooltipPanel.position = worldPos;
                }
                foundHover = true;
                break;
            }
            itemIndex++;
        }

        // No item under the cursor, or the list has no items, so the tooltip is hidden.
        if (!foundHover) CacherTooltip();
    }

    private void CacherTooltip()
    {
        if (tooltipPanel == null) return;
        tooltipPanel.gameObject.SetActive(false);
        // Hiding also moves the panel back under the root canvas if it was put elsewhere.
        if (_canvas != null && tooltipPanel.parent != _canvas.transform)
            tooltipPanel.SetParent(_canvas.transform, false);
    }

    private bool MajTooltipCaption()
    {
        if (captionRect == null || tooltipPanel == null || tooltipText == null) return false;
        if (dropdown.options.Count == 0) return false;

        var uiCam = _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? _canvas.worldCamera : null;
        var mousePos = Mouse.current != null
            ? Mouse.current.position.ReadValue() : Vector2.zero;

        if (!RectTransformUtility.RectangleContainsScreenPoint(captionRect, mousePos, uiCam)) return false;

        // Remonter au-dessus des autres éléments du canvas.
        if (_canvas != null && tooltipPanel.parent != _canvas.transform)
            tooltipPanel.SetParent(_canvas.transform, false);
        tooltipPanel.SetAsLastSibling();
        tooltipPanel.gameObject.SetActive(true);
        EnsureTooltipCanvas();
        // dropdown.value is the selected option, so the caption tooltip shows the current choice.
        tooltipText.text = dropdown.options[dropdown.value].text;
        tooltipText.ForceMeshUpdate(false, false);
        AppliquerTailleTooltip(new Vector2(tooltipText.preferredWidth + 24f, tooltipText.preferredHeight + 16f));

        var parent = tooltipPanel.parent as RectTransform;
        if (parent != null)
        {
            var tc = tooltipPanel.GetComponentInParent<Canvas>();
            var cam = tc != null && tc.renderMode != RenderMode.ScreenSpaceOverlay
                ? tc.worldCamera : null;
            // Here the 20-unit offset is added after conversion to world space, so on a
            // camera-rendered canvas it is 20 world units rather than 20 screen pixels.
            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, mousePos, cam, out var worldPos))
                tooltipPanel.position = worldPos + new Vector3(20f, 20f, 0f);
        }
        return true;
    }

    private void AppliquerTailleTooltip(Vector2 taille)
    {
        tooltipPanel.sizeDelta = taille;
        // The neon frame is rebuilt only when the size changes, not on every frame while hovering.
        if (_tooltipNeon != null && taille != _lastTooltipSize)
        {
            _lastTooltipSize = taille;
            _tooltipNeon.BuildFrame();
        }
    }

    private ScrollRect FindOpenScrollRect()
    {
        // Only direct children that are active themselves are scanned, and the first active
        // ScrollRect found under one of them is taken as the open list.
        foreach (Transform child in dropdown.transform)
        {
            if (!child.gameObject.activeSelf) continue;
            var sr = child.GetComponentInChildren<ScrollRect>(includeInactive: false);
            if (sr != null) return sr;
        }
        return null;
    }

    /// <summary>Recalcule la hauteur et repositionne les items — toujours ancré en haut.</summary>
    private void AutoSize(ScrollRect scroll)
    {
        // On attend 2 frames : une pour que Unity ait créé le popup,
        // une seconde pour que les layouts soient calculés.
        StartCoroutine(AutoSizeCoroutine(scroll));
    }

    private System.Collections.IEnumerator AutoSizeCoroutine(ScrollRect scroll)
    {
        yield return null; // frame 1
        yield return null; // frame 2 : layouts calculés

        // On compte simplement les enfants actifs du scroll content.
        int itemCount = 0;
        float itemH = 0f;
        foreach (Transform child in scroll.content)
        {
            // Ignorer les éléments internes d'unity (Layer_*)
            if (!child.gameObject.activeSelf || child.name.StartsWith("Layer_")) continue;
            itemCount++;
            // The item height comes from the first counted item: its rect height, or sizeDelta.y
            // when the rect is still zero.
            if (itemH == 0f)
            {
                var rt = child.GetComponent<RectTransform>();
                if (rt != null)
                    itemH = rt.rect.height > 0f ? rt.rect.height : rt.sizeDelta.y;
            }
        }

        // Capped to the option count, so extra children never add height.
        itemCount = Mathf.Min(itemCount, dropdown.options.Count);

        if (itemCount == 0 || itemH <= 0f) yield break;

        var layout = scroll.content.GetComponent<VerticalLayoutGroup>();
        float spacing = layout != null ? layout.spacing : 0f;
        // For example, 5 items of 30 with spacing 2 give 5*30 + 4*2 = 158.
        float totalH = (itemCount * itemH) + (Mathf.Max(0, itemCount - 1) * spacing);

        if (totalH <= 0f) yield break;

        // Repositionner les items en ancrant chacun en haut dans l'ordre.
        int childIndex = 0;
        foreach (Transform child in scroll.content)
        {
            if (!child.gameObject.activeSelf || child.name.StartsWith("Layer_")) continue;
            if (childIndex >= itemCount) break;

            var rt = child as RectTransform;
            // A child without a RectTransform still takes a slot in the stacking order.
            if (rt == null) { childIndex++; continue; }

            // Top-edge anchors make each anchoredPosition.y an offset down from the content's top.
            rt.anchorMin = new Vector2(rt.anchorMin.x, 1f);
            rt.anchorMax = new Vector2(rt.anchorMax.x, 1f);
            // Item i is centred at -(paddingHaut + i*(itemH + spacing) + itemH/2). With padding 4,
            // height 30 and spacing 2, item 2 sits at -(4 + 64 + 15) = -83.
            rt.anchoredPosition = new Vector2(
                rt.anchoredPosition.x,
                -(paddingHaut + (childIndex * (itemH + spacing)) + (itemH * 0.5f)));

            childIndex++;
        }

        // Hauteur du content = total des items.
        scroll.content.sizeDelta = new Vector2(scroll.content.sizeDelta.x, totalH + paddingHaut);

        // Chercher le Viewport : soit une propriété du ScrollRect,
        // soit un composant Mask ou RectMask2D enfant.
        var popupRect = scroll.GetComponent<RectTransform>();
        if (popupRect == null) yield break;

        // The viewport is taken from the ScrollRect, otherwise from a child Mask, otherwise from a
        // child RectMask2D.
        RectTransform viewport = scroll.viewport;
        if (viewport == null)
        {
            var mask = scroll.GetComponentInChildren<Mask>(includeInactive: true);
            if (mask != null) viewport = mask.GetComponent<RectTransform>();
        }
        if (viewport == null)
        {
            var rectMask = scroll.GetComponentInChildren<RectMask2D>(includeInactive: true);
            if (rectMask != null) viewport = rectMask.GetComponent<RectTransform>();
        }

        // Hauteur finale — optionnellement clampée.
        float hauteurFinale = hauteurMax > 0f
            ? Mathf.Min(totalH + paddingHaut, hauteurMax)
            : totalH + paddingHaut;

        // Sauvegarder la hauteur AVANT modification pour recalcul du pivot.
        float hauteurOriginale = popupRect.sizeDelta.y;
        // The old height and pivot are read before resizing so the shift below can keep the top
        // edge still. hauteurFinale is content plus padding, capped by hauteurMax when that is
        // positive, so 158 + 4 = 162 becomes 120 with a cap of 120.
        float pivotY = popupRect.pivot.y;

        // Ancrer le panel en top-left pour qu'il grandisse vers le bas.
        var dropdownRect = dropdown.GetComponent<RectTransform>();
        // The popup takes the dropdown's width, or keeps its own width when the dropdown has no
        // RectTransform.
        float largeur = dropdownRect != null ? dropdownRect.rect.width : popupRect.rect.width;

        var anchorMax = popupRect.anchorMax;
        anchorMax.x = 0f;
        popupRect.anchorMax = anchorMax;
        popupRect.sizeDelta = new Vector2(largeur, hauteurFinale);

        // Recalcul du positionnement pour qu'il pointe toujours vers le bas,
        // quel que soit son pivot d'origine (y=0 pour le popup standard de Unity,
        // y=1 pour notre mod de haut en bas).
        if (pivotY < 0.99f)
        {
            float differenceHauteur = (hauteurFinale - hauteurOriginale);
            // With the pivot below the top, growth would move the top edge up. Shifting down by
            // the height change times (1 - pivot) keeps it fixed: with pivot 0 and height going
            // from 100 to 162, the popup moves down 62.
            popupRect.anchoredPosition += new Vector2(0f, -differenceHauteur * (1f - pivotY));
        }

        if (viewport != null)
        {
            // The viewport is stretched to fill the resized popup so its mask clips to the new
            // height.
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = Vector2.zero;
            viewport.offsetMax = Vector2.zero;
        }

        scroll.vertical = true;

        yield return null; // Laisser un frame à Unity pour recalculer les colliders UI
        scroll.verticalNormalizedPosition = 1f;
        // After one more frame the list is reset to its top. Scrolling stays enabled only when the
        // content is taller than the capped height.
        scroll.vertical = (totalH + paddingHaut) > hauteurFinale;
    }

    private void InjectIcons(ScrollRect scroll)
    {
        int idx = 0;
        foreach (Transform child in scroll.content)
        {
            if (!child.gameObject.activeSelf || child.name.StartsWith("Layer_")) continue;
            if (idx >= dropdown.options.Count) return;

            // A null option sprite disables the found image instead of showing an empty one.
            TrouverEtAssignerImage(child, dropdown.options[idx].image);
            CacherLabel(child);
            idx++;
        }
    }

    private void CacherLabel(Transform item)
    {
        foreach (Transform child in item)
        {
            var txt = child.GetComponent<TMP_Text>();
            // Only the first direct child carrying TMP text is disabled.
            if (txt != null) { txt.enabled = false; break; }
        }
    }

    /// <summary>
    /// Depth-first search that stops at the first image assigned. Background, checkmark and Layer_
    /// children are skipped along with their subtrees, while an object named Fond is skipped but
    /// its children are still searched.
    /// </summary>
    private bool TrouverEtAssignerImage(Transform parent, Sprite sprite)
    {
        foreach (Transform child in parent)
        {
            string childName = child.name.Trim();

            if (childName == "Item Background" || childName == "Item Checkmark" || childName.StartsWith("Layer_")) continue;

            if (childName != "Fond")
            {
                var img = child.GetComponent<Image>();
                if (img != null)
                {
                    img.sprite  = sprite;
                    img.enabled = sprite != null;
                    return true;
                }
            }

            if (TrouverEtAssignerImage(child, sprite))
                return true;
        }
        return false;
    }
}
