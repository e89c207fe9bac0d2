using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Networking;
using UnityEngine.InputSystem;
using Antigravity.Personnage;

/// <summary>
/// Slot unitaire de la barre de sorts en bas à droite de l'écran.
/// Slots 0-8 (touches 1-9), slot 9 (touche 0).
/// Supporte drag & drop : Shift+Glisser pour DÉPLACER un sort.
/// Shift+Clic droit : Libérer le sort du slot.
/// </summary>
public class SpellBarSlotUI : MonoBehaviour,
    IDropHandler,                       // drop Banque → reçoit sort
    IPointerEnterHandler,
    IPointerExitHandler,
    IPointerClickHandler,               // clic droit → retire slot
    IBeginDragHandler, IDragHandler, IEndDragHandler,  // drag drop
    ISpellDragSource                     // réutilisation sort
{
    [SerializeField] private Image imageIcone;
    [SerializeField] private Image overlaySelection;
    [SerializeField] private TMP_Text texteNumero;

    private SpellSaveData _sort;
    SpellSaveData _sortAvantDrag;  // sauvegarde pour GetDraggedSpell
    private Sprite _spriteFondDefault;

    public SpellSaveData Sort => _sort;

    public event Action<SpellBarSlotUI>  OnSortChange;
    public event Action<SpellSaveData>   OnCastRequested;  // Hotbar

    private void Awake()
    {
        if (imageIcone != null)
            _spriteFondDefault = imageIcone.sprite;  // sauvegarder le fond PNG original
    }

    /// <summary>Initialisation : numéro du slot (index 0→8 affiche 1→9, index 9 affiche 0).</summary>
    public void Init(int index)
    {
        if (texteNumero != null)
            texteNumero.text = index < 9 ? (index + 1).ToString() : "0";

        Vider();
    }

    // ═══════════════════════════════════════════════════════════════════════
    // ASSIGNATION
    // ═══════════════════════════════════════════════════════════════════════

    public void AssignerSort(SpellSaveData sort)
    {
        _sort = sort;

        if (imageIcone != null)
        {
            // The icon is cleared until the async load sets it, while an empty slot gets back its
            // default background.
            imageIcone.sprite = sort != null ? null : _spriteFondDefault; 
            imageIcone.color = Color.white;
            if (sort == null) AjusterCadre(_spriteFondDefault);
        }

        // A load that ends after the slot was emptied or given another spell is dropped
        // (ChargerIcone).
        if (sort != null && !string.IsNullOrEmpty(sort.cheminIcone))
            StartCoroutine(ChargerIcone(sort.cheminIcone));

        // Raised on every assignment, including clearing and each half of a swap.
        OnSortChange?.Invoke(this);
    }

    public void Vider() => AssignerSort(null);

    // ═══════════════════════════════════════════════════════════════════════
    // Déplacement + suppression
    // ═══════════════════════════════════════════════════════════════════════

    /// <summary>Début du déplacement (Shift+Glisser). </summary>
    public void OnBeginDrag(PointerEventData e)
    {
        if (_sort == null) return;
        // A drag without Shift never starts, so OnDrag and OnEndDrag still run and call the
        // handler without a drag in progress.
        if (Keyboard.current == null || !Keyboard.current.shiftKey.isPressed) return;
        // Kept separately because Vider clears _sort right after the handler takes the spell.
        _sortAvantDrag = _sort;
        SpellDragDropHandler.Instance?.BeginDrag(_sort, imageIcone.sprite, this);
        // The source slot empties as soon as the drag starts; if the drag is cancelled,
        // OnDragCancelled puts the spell back.
        Vider();
    }

    /// <summary>Mise à jour de la position. </summary>
    public void OnDrag(PointerEventData e) =>
        SpellDragDropHandler.Instance?.UpdatePosition(e.position);

    public void OnEndDrag(PointerEventData _) =>
        SpellDragDropHandler.Instance?.CancelDrag();

    /// <summary>ISpellDragSource — retourne le sort pour réassignation. </summary>
    public SpellSaveData GetDraggedSpell() => _sortAvantDrag;

    /// <summary>Succès. </summary>
    public void OnDragSuccessful()
    {
        _sortAvantDrag = null;
    }

    /// <summary>Annulation. </summary>
    public void OnDragCancelled()
    {
        AssignerSort(_sortAvantDrag);
        _sortAvantDrag = null;
    }

    /// <summary>Drop sur ce slot (Shift+Glisser).</summary>
    public void OnDrop(PointerEventData _)
    {
        var handler = SpellDragDropHandler.Instance;
        if (handler == null || !handler.IsDragging) return;

        var sourceSlot = handler.DragSource as SpellBarSlotUI;

        // A swap needs both a source slot and an occupied target; a drop from elsewhere overwrites
        // the spell in this slot.
        if (sourceSlot != null && _sort != null)
        {
            // Hotbar → Hotbar avec slot occupé : swap complet
            var spellInSlot = _sort;
            // The target takes the dragged spell before the drop is confirmed, and the source slot
            // gets the old spell last.
            AssignerSort(handler.DraggedSpell);
            handler.ConfirmDrop();
            sourceSlot.AssignerSort(spellInSlot);
            return;
        }

        AssignerSort(handler.DraggedSpell);
        handler.ConfirmDrop();
    }

    // ═══════════════════════════════════════════════════════════════════════
    // Tooltip + hover
    // ═══════════════════════════════════════════════════════════════════════

    public void OnPointerEnter(PointerEventData _)
    {
        // Afficher le tooltip
        if (overlaySelection != null) overlaySelection.enabled = true;
        
        // The highlight appears even on an empty slot; only the tooltip needs a spell.
        if (_sort == null) return;
        SpellTooltipUI.Instance?.Show(_sort);
    }

    public void OnPointerExit(PointerEventData _)
    {
        // Masquer le tooltip
        if (overlaySelection != null) overlaySelection.enabled = false;
        
        SpellTooltipUI.Instance?.Hide();
    }

    /// <summary>Shift+RClic = retirer le sort du slot.</summary>
    public void OnPointerClick(PointerEventData e)
    {
        // Shift-right-click clears the slot and returns, so it never casts.
        if (e.button == PointerEventData.InputButton.Right &&
            Keyboard.current != null && Keyboard.current.shiftKey.isPressed)
        { Vider(); return; }

        // Clic gauche sur un slot occupé → cast rapide
        if (e.button == PointerEventData.InputButton.Left && _sort != null)
            OnCastRequested?.Invoke(_sort);
    }

    private IEnumerator ChargerIcone(string chemin)
    {
        // Builds a local file URL from the stored path, so cheminIcone must be an absolute disk
        // path.
        using var req = UnityWebRequestTexture.GetTexture("file:///" + chemin);
        yield return req.SendWebRequest();
        // On failure the icon stays empty; the default background is not restored.
        if (req.result != UnityWebRequest.Result.Success) yield break;
        if (_sort == null || _sort.cheminIcone != chemin) yield break;

        var tex    = DownloadHandlerTexture.GetContent(req);
        // A new texture and sprite are made on each load, and the old ones are not destroyed here.
        var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        imageIcone.sprite = sprite;
        imageIcone.type   = Image.Type.Simple;
        AjusterCadre(sprite);
    }

    private void AjusterCadre(Sprite sprite)
    {
        if (sprite == null || sprite.texture == null) return;
        var rt     = imageIcone.rectTransform;
        var cadre  = imageIcone.GetComponent<CadreShaderController>();
        if (cadre != null)
        {
            // Takes the larger of the width and height ratios, so a 64-unit rect showing a 128×256
            // texture gives max(0.5, 0.25) = 0.5.
            cadre.imageSize = Mathf.Max(rt.rect.width / sprite.texture.width, rt.rect.height / sprite.texture.height);
            cadre.Refresh();
        }
    }
}

[Serializable]
class SpellBarSaveData { public System.Collections.Generic.List<string> ids = new(); }
