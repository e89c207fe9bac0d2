/*
 * Shows the library's saved spells as a grid of icons, filtered by an active group chosen in a
 * dropdown, and lets the player edit, duplicate or delete either the selected spell or, when the
 * title background is selected, the whole active group. The view is rebuilt from SpellLibrary
 * events: OnSortsChanged rebuilds the grid, while OnGroupesChanged rebuilds the dropdown and the
 * title and then the grid. Selection is two mutually exclusive states, a selected icon or the
 * title-background flag, and the footer buttons act on whichever is set while their labels follow
 * it. The active group is held as an index into library.Groupes, with -1 meaning all spells. Its
 * id is saved to PlayerPrefs so that Start can restore it after the first refresh.
 */
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

// Affiche les sorts sauvegardés sous forme d'icônes.
// Le joueur sélectionne un sort et clique [Éditer] pour l'ouvrir dans SpellForgeUI.

public class SpellLibraryUI : MonoBehaviour
{
    [Header("Grille")]
    [SerializeField] private Transform contenuGrille;
    [SerializeField] private SpellIconUI prefabIcone;

    [Header("Boutons footer")]
    [SerializeField] private Button boutonEditer;
    [SerializeField] private Button boutonDupliquer;
    [SerializeField] private Button boutonSupprimer;
    [SerializeField] private Button boutonCreerGroupe;

    [Header("Titre banque actif")]
    [SerializeField] private NeonFrameBuilder titreBanqueSortNfb;
    [SerializeField] private TMP_Text labelGroupeActif;
    [SerializeField] private TMP_Dropdown dropdownGroupes;
    [SerializeField] private FondTitreBanqueSortUI fondTitreBanque;

    [Header("Panel création de groupe (optionnel)")]
    [SerializeField] private GameObject panelNouveauGroupe;
    [SerializeField] private TMP_InputField inputNomGroupe;
    [SerializeField] private Button boutonConfirmerGroupe;
    [SerializeField] private Button boutonAnnulerGroupe;

    [Header("Liaison scène")]
    [SerializeField] private SpellForgeUI panelCreation;
    [SerializeField] private SpellBarUI spellBar;

    private const string ClePrefGroupe = "SpellLibrary_GroupeActif";

    /// <summary>
    /// Index into library.Groupes, where -1 means no filter ("Tous"). SortsFiltres and GroupeActif
    /// treat any value outside 0..Count-1 as no group, and RafraichirGroupes resets values at or
    /// above Count to -1.
    /// </summary>
    private int _groupeActifIndex = -1;
    private SpellIconUI _iconeSelectionnee;
    /// <summary>
    /// Unity runs OnEnable before Start on first activation, so this flag keeps OnEnable from
    /// refreshing before Start has wired the events and cached the button labels.
    /// </summary>
    private bool _started;
    private string _idGroupeEnEdition;              // null = création, sinon = renommage
    private Color _couleurTitreBanqueDefaut;
    /// <summary>
    /// True while the title background is selected, so the footer buttons act on the active group.
    /// It is cleared whenever an icon gets selected, and the reverse also holds.
    /// </summary>
    private bool _fondTitreBanqueSelectionne;
    private TMP_Text _labelEditer, _labelDupliquer, _labelSupprimer;

    /// <summary>
    /// Null when no icon is selected. Editer, Dupliquer and Supprimer check this first, so a
    /// selected spell takes precedence over a selected group.
    /// </summary>
    public SpellSaveData SortSelectionne => _iconeSelectionnee?.Data;

    private void Start()
    {
        _started = true;

        SpellLibrary library = SpellLibrary.Instance;
        if (library != null)
        {
            // Every spell change rebuilds all icons, which also drops the current icon selection
            // (see Rafraichir).
            library.OnSortsChanged   += Rafraichir;
            library.OnGroupesChanged += RafraichirGroupes;
        }

        if (boutonEditer    != null) boutonEditer.onClick.AddListener(Editer);
        if (boutonDupliquer != null) boutonDupliquer.onClick.AddListener(Dupliquer);
        if (boutonSupprimer != null) boutonSupprimer.onClick.AddListener(Supprimer);
        if (boutonCreerGroupe != null) boutonCreerGroupe.onClick.AddListener(DemanderCreerGroupe);

        if (boutonConfirmerGroupe != null) boutonConfirmerGroupe.onClick.AddListener(ConfirmerNomGroupe);
        if (boutonAnnulerGroupe   != null) boutonAnnulerGroupe.onClick.AddListener(() => panelNouveauGroupe?.SetActive(false));

        if (panelNouveauGroupe != null) panelNouveauGroupe.SetActive(false);

        // Cache les labels de boutons au démarrage
        if (boutonEditer    != null) _labelEditer    = boutonEditer.GetComponentInChildren<TMP_Text>();
        if (boutonDupliquer != null) _labelDupliquer = boutonDupliquer.GetComponentInChildren<TMP_Text>();
        if (boutonSupprimer != null) _labelSupprimer = boutonSupprimer.GetComponentInChildren<TMP_Text>();

        if (titreBanqueSortNfb != null)
            _couleurTitreBanqueDefaut = titreBanqueSortNfb.ContourColor;

        if (dropdownGroupes != null)
            dropdownGroupes.onValueChanged.AddListener(SelectionnerGroupeDropdown);

        if (fondTitreBanque != null)
            fondTitreBanque.OnClique += SelectionnerFondTitreBanque;

        // RafraichirGroupes fills the dropdown and also runs Rafraichir. RestaurerGroupeActif
        // comes last because it sets the dropdown value by index + 1, which needs the options to
        // be present.
        Rafraichir();
        RafraichirGroupes();
        RestaurerGroupeActif();
    }

    private void OnEnable()
    {
        if (!_started) return;
        if (SpellLibrary.Instance != null) Rafraichir();
    }

    private void LateUpdate()
    {
        // Raycasting only happens while something is selected, since there is nothing to clear
        // otherwise.
        if (_iconeSelectionnee == null && !_fondTitreBanqueSelectionne) return;
        if (Mouse.current == null || !Mouse.current.leftButton.wasPressedThisFrame) return;

        var pointerData = new UnityEngine.EventSystems.PointerEventData(
            UnityEngine.EventSystems.EventSystem.current)
        { position = Mouse.current.position.ReadValue() };

        var resultats = new List<UnityEngine.EventSystems.RaycastResult>();
        UnityEngine.EventSystems.EventSystem.current.RaycastAll(pointerData, resultats);

        // A click on an icon, the title background or any button keeps the selection, so the
        // footer buttons can still act on it. A click anywhere else clears it.
        foreach (var r in resultats)
        {
            if (r.gameObject.GetComponentInParent<SpellIconUI>()          != null) return;
            if (r.gameObject.GetComponentInParent<FondTitreBanqueSortUI>() != null) return;
            if (r.gameObject.GetComponentInParent<Button>()               != null) return;
        }

        Deselectionner();
    }

    private void Deselectionner()
    {
        if (_iconeSelectionnee != null)
        {
            _iconeSelectionnee.SetSelected(false);
            _iconeSelectionnee = null;
        }
        DeselectionnerFondTitreBanque();
        MettreAJourBoutons();
    }

    private void OnDestroy()
    {
        SpellLibrary library = SpellLibrary.Instance;
        if (library != null)
        {
            library.OnSortsChanged   -= Rafraichir;
            library.OnGroupesChanged -= RafraichirGroupes;
        }
        if (fondTitreBanque != null)
            fondTitreBanque.OnClique -= SelectionnerFondTitreBanque;
    }

    // --- Affichage ---

    public void Rafraichir()
    {
        if (contenuGrille == null)                { Debug.LogError("[SpellLibraryUI] Contenu Grille non assigné !"); return; }
        if (prefabIcone   == null)                { Debug.LogError("[SpellLibraryUI] Prefab Icone non assigné !"); return; }
        if (SpellLibrary.Instance == null)        { Debug.LogError("[SpellLibraryUI] SpellLibrary introuvable !"); return; }

        // The icons are about to be destroyed, so the reference is dropped here.
        // _fondTitreBanqueSelectionne is left untouched, which means a group selection survives a
        // refresh.
        _iconeSelectionnee = null;
        MettreAJourBoutons();

        while (contenuGrille.childCount > 0)
        {
            Transform enfant = contenuGrille.GetChild(0);
            // Destroy only takes effect at the end of the frame. Detaching first makes childCount
            // drop right away; without it, this loop would never end.
            enfant.SetParent(null);
            Destroy(enfant.gameObject);
        }

        foreach (var sort in SortsFiltres())
        {
            var icone = Instantiate(prefabIcone, contenuGrille);
            icone.Init(sort);
            icone.OnClique += SelectionnerIcone;
        }

    }

    // --- Filtrage ---

    private IEnumerable<SpellSaveData> SortsFiltres()
    {
        SpellLibrary library = SpellLibrary.Instance;
        // With no active group the library's own collection is returned directly, not a copy.
        if (_groupeActifIndex < 0 || _groupeActifIndex >= library.Groupes.Count)
            return library.Sorts;

        // The result keeps the library's order, not the group's. Ids with no matching spell are
        // skipped.
        List<string> ids = library.Groupes[_groupeActifIndex].sortIds;
        var resultat = new List<SpellSaveData>();
        foreach (var sort in library.Sorts)
            if (ids.Contains(sort.id)) resultat.Add(sort);
        return resultat;
    }

    // --- Sélection ---

    private void SelectionnerIcone(SpellIconUI icone)
    {
        if (_iconeSelectionnee != null)
            _iconeSelectionnee.SetSelected(false);

        // Clicking the already selected icon toggles it off: it was unselected just above, and the
        // reference now becomes null.
        _iconeSelectionnee = (_iconeSelectionnee == icone) ? null : icone;

        if (_iconeSelectionnee != null)
            _iconeSelectionnee.SetSelected(true);

        DeselectionnerFondTitreBanque();
        MettreAJourBoutons();
    }

    // --- Actions ---

    private void Editer()
    {

        // A selected spell opens in panelCreation. Otherwise a selected group opens the name panel
        // in rename mode, with its id stored in _idGroupeEnEdition.
        if (SortSelectionne != null)
        { if (panelCreation == null) return; panelCreation.Charger(SortSelectionne); return; }

        if (!_fondTitreBanqueSelectionne) return;
        SpellGroupe groupeActif = GroupeActif();
        if (groupeActif == null) return;
        _idGroupeEnEdition = groupeActif.id;
        OuvrirPanelNom(groupeActif.nom);
    }

    private void Dupliquer()
    {

        // The copy is added as a new spell, and the library event rebuilds the grid.
        if (SortSelectionne != null) { SpellLibrary.Instance.AjouterSort(CopierSort(SortSelectionne, " (copie)")); return; }

        if (!_fondTitreBanqueSelectionne) return;
        SpellGroupe groupeActif = GroupeActif();
        if (groupeActif == null) return;
        SpellLibrary library = SpellLibrary.Instance;

        // Points at the index the new group is shown at, set before AjouterGroupe for the same
        // reason as in AppliquerNomGroupe.
        _groupeActifIndex = library.Groupes.Count;
        SpellGroupe nouveau = library.AjouterGroupe(groupeActif.nom + " (copie)", null);
        // Loops over a copy of the id list, so changes the library makes to group lists cannot
        // disturb the loop. CopierSort leaves id unset, so copie.id is read only after
        // AjouterSort.
        foreach (string id in new List<string>(groupeActif.sortIds))
        {
            SpellSaveData original = TrouverSort(id);
            if (original != null)
            {
                var copie = CopierSort(original, " (copie)");
                library.AjouterSort(copie);
                library.AjouterSortAuGroupe(nouveau.id, copie.id);
            }
        }
    }

    private void Supprimer()
    {

        if (SortSelectionne != null) { SpellLibrary.Instance.SupprimerSort(SortSelectionne.id); return; }

        if (!_fondTitreBanqueSelectionne) return;

        // Supprime le groupe et tous ses sorts
        SpellGroupe groupeActif = GroupeActif();
        if (groupeActif == null) return;

        SpellLibrary library = SpellLibrary.Instance;
        // Loops over a copy, since SupprimerSort may change the group's id list during the loop.
        foreach (string id in new List<string>(groupeActif.sortIds))
            library.SupprimerSort(id);
        // Set before SupprimerGroupe, whose OnGroupesChanged refreshes the view.
        _groupeActifIndex = -1; // revient à "Tous"
        library.SupprimerGroupe(groupeActif.id);

        DeselectionnerFondTitreBanque();
    }

    // --- Utilitaires ---

    private SpellGroupe GroupeActif()
    {
        SpellLibrary library = SpellLibrary.Instance;
        // Same bounds rule as SortsFiltres. A stale or -1 index yields null, and the callers then
        // do nothing.
        if (library == null || _groupeActifIndex < 0 || _groupeActifIndex >= library.Groupes.Count) return null;
        return library.Groupes[_groupeActifIndex];
    }

    private SpellSaveData TrouverSort(string id)
    {
        foreach (var s in SpellLibrary.Instance.Sorts)
            if (s.id == id) return s;
        return null;
    }

    /// <summary>Copie les champs principaux sans l'id.</summary>
    private static SpellSaveData CopierSort(SpellSaveData src, string suffixe = "")
    {
        // Effects are cloned whole, as ContextMenuGroupeUI's duplicate does, so the duplicate
        // does not share effect objects with the source.
        var effets = new List<SpellEffetData>();
        // A null effects list gives the copy an empty list.
        if (src.effets != null)
            foreach (var e in src.effets)
                effets.Add(JsonUtility.FromJson<SpellEffetData>(JsonUtility.ToJson(e)));

        // Besides id, the top-level effectType, effectValue, tickValue and duration are not
        // copied, so a copy keeps their default values.
        return new SpellSaveData
        {
            nom        = src.nom + suffixe,
            lore       = src.lore,
            cheminIcone = src.cheminIcone,
            effets     = effets,
            castType   = src.castType,
            castTime   = src.castTime,
            portee     = src.portee,
            factionIndex = src.factionIndex,
            modeIndex  = src.modeIndex,
            cibleValeur = src.cibleValeur,
            cooldown   = src.cooldown,
            manaCost   = src.manaCost,
        };
    }

    // --- Groupes ---

    private void RafraichirGroupes()
    {
        SpellLibrary library = SpellLibrary.Instance;
        int nbGroupes = library != null ? library.Groupes.Count : 0;

        // For example, with 3 groups and index 2, deleting one group leaves Count at 2, so the
        // index falls back to -1 ("Tous").
        if (_groupeActifIndex >= nbGroupes)
            _groupeActifIndex = -1;

        if (dropdownGroupes != null)
        {
            var options = new List<TMP_Dropdown.OptionData> { new TMP_Dropdown.OptionData("Tous") };
            if (library != null)
                foreach (var g in library.Groupes)
                    options.Add(new TMP_Dropdown.OptionData(g.nom));

            // SetValueWithoutNotify below keeps this rebuild from firing
            // SelectionnerGroupeDropdown again.
            dropdownGroupes.ClearOptions();
            dropdownGroupes.AddOptions(options);
            // index 0 = "Tous", index N+1 = groupe N (décalage de 1 dans le dropdown)
            dropdownGroupes.SetValueWithoutNotify(_groupeActifIndex >= 0 ? _groupeActifIndex + 1 : 0);
        }

        MettreAJourTitreBanque();
        // Rebuilds the grid under the possibly changed filter.
        Rafraichir();
    }

    private void SelectionnerGroupeDropdown(int index)
    {
        // index 0 = "Tous" → -1, index N+1 = groupe N → N
        _groupeActifIndex = index - 1;
        // Saves the group's id rather than its index, so restoring still works if the group's
        // position changes.
        SauvegarderGroupeActif();
        ActualiserBarre();
        DeselectionnerFondTitreBanque();
        // Rebuilds the dropdown, title and grid. For example, choosing option 2 sets the index to
        // 1, and the dropdown is set back to 2.
        RafraichirGroupes();
    }

    private void ActualiserBarre()
    {
        if (spellBar == null) return;
        var groupe = GroupeActif();
        if (groupe != null) spellBar.ChargerGroupe(groupe);
        else                spellBar.ChargerTous();
    }

    private void SauvegarderGroupeActif()
    {
        SpellLibrary library = SpellLibrary.Instance;
        string id = _groupeActifIndex >= 0 && library != null && _groupeActifIndex < library.Groupes.Count
            ? library.Groupes[_groupeActifIndex].id
            : "";
        // "Tous" is saved as an empty string, which RestaurerGroupeActif treats as nothing to
        // restore.
        PlayerPrefs.SetString(ClePrefGroupe, id);
        PlayerPrefs.Save();
    }

    private void RestaurerGroupeActif()
    {
        string idSauvegarde = PlayerPrefs.GetString(ClePrefGroupe, "");
        if (string.IsNullOrEmpty(idSauvegarde)) return;

        SpellLibrary library = SpellLibrary.Instance;
        if (library == null) return;

        int index = -1;
        for (int i = 0; i < library.Groupes.Count; i++)
            if (library.Groupes[i].id == idSauvegarde) { index = i; break; }

        // If the saved group no longer exists, the view stays on "Tous".
        if (index < 0) return;

        _groupeActifIndex = index;
        // For example, a group found at index 1 becomes dropdown value 2, because option 0 is
        // "Tous".
        if (dropdownGroupes != null)
            dropdownGroupes.SetValueWithoutNotify(index + 1);
        MettreAJourTitreBanque();
        Rafraichir();
        ActualiserBarre();
    }

    private void SelectionnerFondTitreBanque(FondTitreBanqueSortUI _)
    {
        if (_iconeSelectionnee != null)
        {
            _iconeSelectionnee.SetSelected(false);
            _iconeSelectionnee = null;
        }
        // Toggles, so a second click on the background unselects it.
        _fondTitreBanqueSelectionne = !_fondTitreBanqueSelectionne;
        // No null check is needed here, because Start subscribes this handler only when
        // fondTitreBanque is assigned.
        fondTitreBanque.SetSelected(_fondTitreBanqueSelectionne);
        MettreAJourBoutons();
    }

    private void DeselectionnerFondTitreBanque()
    {
        if (!_fondTitreBanqueSelectionne) return;
        _fondTitreBanqueSelectionne = false;
        fondTitreBanque?.SetSelected(false);
        MettreAJourBoutons();
    }

    private void MettreAJourBoutons()
    {
        // Change le texte des boutons selon le type d'élément sélectionné
        string suffixe = SortSelectionne != null ? " le sort"
                       : _fondTitreBanqueSelectionne ? " le groupe"
                       : "";

        if (_labelEditer    != null) _labelEditer.text    = $"Éditer{suffixe}";
        if (_labelDupliquer != null) _labelDupliquer.text = $"Dupliquer{suffixe}";
        if (_labelSupprimer != null) _labelSupprimer.text = $"Supprimer{suffixe}";
    }

    private void MettreAJourTitreBanque()
    {
        SpellLibrary library = SpellLibrary.Instance;
        bool actif = _groupeActifIndex >= 0 && library != null && _groupeActifIndex < library.Groupes.Count;
        if (labelGroupeActif != null)
            labelGroupeActif.text = actif ? library.Groupes[_groupeActifIndex].nom : "Tous les sorts";
        if (titreBanqueSortNfb != null)
            titreBanqueSortNfb.SetContourColor(actif ? Color.white : _couleurTitreBanqueDefaut);
    }

    // --- Création de groupe ---

    private void DemanderCreerGroupe()
    {
        // Null switches AppliquerNomGroupe to creation instead of renaming.
        _idGroupeEnEdition = null;
        OuvrirPanelNom("");
    }

    private void OuvrirPanelNom(string nomInitial)
    {
        if (panelNouveauGroupe != null)
        {
            if (inputNomGroupe != null) inputNomGroupe.text = nomInitial;
            panelNouveauGroupe.SetActive(true);
        }
        else
        {
            // With no panel the name is applied at once, and an empty name becomes "Groupe N+1"
            // (for example, 3 groups gives "Groupe 4").
            AppliquerNomGroupe(string.IsNullOrEmpty(nomInitial)
                ? $"Groupe {SpellLibrary.Instance.Groupes.Count + 1}"
                : nomInitial);
        }
    }

    private void ConfirmerNomGroupe()
    {
        // Trimmed, so a whitespace-only entry also falls back to the default name.
        string nom = inputNomGroupe != null ? inputNomGroupe.text.Trim() : "";
        if (string.IsNullOrEmpty(nom))
            nom = $"Groupe {SpellLibrary.Instance.Groupes.Count + 1}";
        panelNouveauGroupe?.SetActive(false);
        AppliquerNomGroupe(nom);
    }

    private void AppliquerNomGroupe(string nom)
    {
        SpellLibrary library = SpellLibrary.Instance;
        if (_idGroupeEnEdition != null)
        {
            library.RenommerGroupe(_idGroupeEnEdition, nom);
            // Cleared so that the next confirmation creates a group instead of renaming this one
            // again.
            _idGroupeEnEdition = null;
        }
        else
        {
            // The selected spell, if any, becomes the first member of the new group. Set before
            // AjouterGroupe, like Dupliquer, so its OnGroupesChanged shows the group appended at Count.
            _groupeActifIndex = library.Groupes.Count;
            // When no spell is selected the id passed is null.
            library.AjouterGroupe(nom, SortSelectionne?.id);
        }
    }
}
