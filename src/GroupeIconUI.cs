using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Icône d'un groupe dans la liste gauche de la SpellForge.
/// Affiche le nom du groupe, s'illumine en blanc quand sélectionnée,
/// et signale son clic via l'événement OnClique.
/// Utilise NeonFrameBuilder.SetContourColor pour le changement visuel.
/// </summary>
public class GroupeIconUI : MonoBehaviour, IPointerClickHandler
{
    [SerializeField] private TMP_Text labelNom;

    public SpellGroupe Data { get; private set; }
    public event Action<GroupeIconUI> OnClique;

    private NeonFrameBuilder _nfb;
    private Color _couleurContourDefaut;

    private void Awake()
    {
        _nfb = GetComponent<NeonFrameBuilder>();
        // The original outline colour is captured here, so it must be set before Awake and not
        // after.
        if (_nfb != null)
            _couleurContourDefaut = _nfb.ContourColor;
    }

    public void Init(SpellGroupe groupe)
    {
        Data = groupe;
        // A null group throws on groupe.nom before the label check matters.
        if (labelNom != null)
            labelNom.text = groupe.nom;
        // Every Init starts unselected, so reused icons lose their previous highlight.
        SetSelected(false);
    }

    public void SetSelected(bool selected)
    {
        if (_nfb != null)
            _nfb.SetContourColor(selected ? Color.white : _couleurContourDefaut);
    }

    public void OnPointerClick(PointerEventData _) => OnClique?.Invoke(this);
}
