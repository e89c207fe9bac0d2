using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Ajouté sur le composant Dropdown.
/// Affiche un tooltip au survol de chaque entrée de la liste.
/// La liste est enfant du dropdown en local space : on utilise RectTransformUtility.RectangleContainsScreenPoint
/// pour hit-tester chaque item par rapport à sa position visuelle réelle.
/// </summary>
public class ElementDropdownHelper : MonoBehaviour
{
    [SerializeField] private RectTransform tooltipPanel;
    [SerializeField] private TMP_Text tooltipText;

    private TMP_Dropdown _dropdown;
    private Canvas       _canvas;
    private int          _enumCount;

    private void Awake()
    {
        _dropdown  = GetComponent<TMP_Dropdown>();
        // Hit-testing stops at this count, so extra list items beyond the enum values never show a
        // tooltip.
        _enumCount = Enum.GetValues(typeof(ElementSort)).Length;

        // Remonter jusqu'au Canvas racine
        _canvas = GetComponentInParent<Canvas>();
        // Climbs while the direct parent holds a Canvas, stopping at the first parent without one.
        while (_canvas != null && _canvas.transform.parent?.GetComponent<Canvas>() != null)
            _canvas = _canvas.transform.parent.GetComponent<Canvas>();

        if (tooltipPanel != null)
        {
            // Pivot coin haut-gauche : (0,1) → ScreenPointToWorldPointInRectangle retourne le coin haut-gauche
            tooltipPanel.pivot = new Vector2(0f, 1f);

            if (_canvas != null)
                tooltipPanel.SetParent(_canvas.transform, worldPositionStays: true);

            tooltipPanel.gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        if (_dropdown == null) return;

        var list = FindOpenList();
        if (list == null) { HideTooltip(); return; }

        var content = list.Find("Viewport/Content");
        if (content == null) { HideTooltip(); return; }

        var mouse = Mouse.current;
        if (mouse == null) { HideTooltip(); return; }

        Vector2 pointer = mouse.position.ReadValue();

        // En mode Overlay, la caméra doit être null pour le hit-test.
        Camera cam = (_canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            ? _canvas.worldCamera : null;

        // idx counts only active items, so it matches the option index as long as the template
        // child is inactive and options follow enum order.
        int idx    = 0;
        bool found = false;

        for (int i = 0; i < content.childCount; i++)
        {
            // Ne conserver que les éléments RectTransform actifs
            if (!(content.GetChild(i) is RectTransform itemRect) || !itemRect.gameObject.activeSelf) continue;

            // The first matching item wins; overlapping items never show two tooltips.
            if (idx < _enumCount && RectTransformUtility.RectangleContainsScreenPoint(itemRect, pointer, cam))
            {
                ShowTooltip((ElementSort)idx, list, pointer);
                found = true;
                break;
            }
            idx++;
        }

        if (!found) HideTooltip();
    }

    /// <summary>Retourne le Transform de la liste ouverte (enfant du Dropdown avec ScrollRect actif).</summary>
    private Transform FindOpenList()
    {
        // Only an active child with a ScrollRect counts as the open list, which skips the inactive
        // template.
        foreach (Transform child in _dropdown.transform)
            if (child.gameObject.activeSelf && child.GetComponent<ScrollRect>() != null)
                return child;
        return null;
    }

    private void ShowTooltip(ElementSort element, Transform list, Vector2 pointer)
    {
        if (tooltipPanel == null || tooltipText == null) return;

        // Trouver le canvas avec overrideSorting
        Canvas bestCanvas = null;
        // Returns the nearest canvas with overrideSorting, so the tooltip is drawn at the open
        // list's sorting level rather than behind it.
        foreach (var c in list.GetComponentsInParent<Canvas>(includeInactive: true))
        {
            if (c.overrideSorting) { bestCanvas = c; break; }
        }

        // The tooltip sorts just above it through a canvas of its own instead of being parented under
        // the list, which is destroyed when it closes (with the tooltip, if the pointer was on an item).
        if (bestCanvas != null)
        {
            var propre = tooltipPanel.GetComponent<Canvas>();
            if (propre == null) propre = tooltipPanel.gameObject.AddComponent<Canvas>();
            propre.overrideSorting = true;
            propre.sortingOrder    = bestCanvas.sortingOrder + 1;
        }

        tooltipPanel.SetAsLastSibling();
        tooltipPanel.gameObject.SetActive(true);

        tooltipText.text = ElementBonusTable.FormatTooltip(element);
        // Forces a layout pass so preferredWidth and preferredHeight reflect the new text in this
        // same frame.
        tooltipText.ForceMeshUpdate();
        // Adds 12 units of padding left and right and 8 top and bottom around the text.
        tooltipPanel.sizeDelta = new Vector2(tooltipText.preferredWidth + 24f, tooltipText.preferredHeight + 16f);

        // Position pivot (0,1) → coin haut-gauche du panel placé sous le curseur
        if (tooltipPanel.parent is RectTransform parentRt)
        {
            var pCanvas = tooltipPanel.GetComponentInParent<Canvas>();
            Camera pCam = pCanvas != null && pCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? pCanvas.worldCamera : null;

            // The offset is taken on screen, in pixels, whatever the canvas's scale.
            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(parentRt, pointer + new Vector2(12f, -12f), pCam, out Vector3 worldPos))
                tooltipPanel.position = worldPos;
        }
    }

    private void HideTooltip()
    {
        if (tooltipPanel == null) return;
        tooltipPanel.gameObject.SetActive(false);
        // Returns the panel to the root canvas so it doesn't stay under a list canvas that is
        // closing.
        if (_canvas != null && tooltipPanel.parent != _canvas.transform)
            tooltipPanel.SetParent(_canvas.transform, worldPositionStays: false);
    }
}
