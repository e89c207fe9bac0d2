using System;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Frame de chaque bandeau titre dans la banque de sorts.
/// Clic → sélectionne le fond et change son ombre externe NeonFrameBuilder en blanc.
/// </summary>
public class FondTitreBanqueSortUI : MonoBehaviour, IPointerClickHandler
{
    public event Action<FondTitreBanqueSortUI> OnClique;

    private NeonFrameBuilder _nfb;
    private Color            _ombreDefaut;

    private void Awake()
    {
        _nfb = GetComponent<NeonFrameBuilder>();
        // Keeps the starting shadow colour so deselecting can restore it; if there is no builder,
        // the default stays unused.
        if (_nfb != null) _ombreDefaut = _nfb.OmbreExterneCouleur;
    }

    public void SetSelected(bool selected)
    {
        // Selection state is visual only; the owner that listens to OnClique decides which frame
        // is selected.
        if (_nfb != null)
            _nfb.SetOmbreExterneCouleur(selected ? Color.white : _ombreDefaut);
    }

    public void OnPointerClick(PointerEventData _) => OnClique?.Invoke(this);
}
