/*
 * Provides a spell-editing form: a header, a variable list of effect rows, and cast, range,
 * targeting and cooldown rows, each of which raises OnChanged into Recalculate. Recalculate sums
 * the effect costs and multiplies the total by each parameter row's factor in a fixed order, then
 * stores the rounded cost. That stored cost drives the add-effect button, the preview and the
 * saved data. Effect rows, their spacers and the add button's container share contenuEffets, and
 * insertion keeps the order spacer, row, button. Charger replaces the whole form from saved data,
 * and Sauvegarder adds it to SpellLibrary or updates it there.
 */
using Antigravity.Personnage;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SpellForgeUI : MonoBehaviour
{
    [SerializeField] private SpellForgeConfig config;
    public SpellForgeConfig Config => config;

    /// <summary>
    /// Fewer decimals as the amount grows, e.g. 42.5 gives "Mana : 42.50", 250 gives "Mana : 250.0"
    /// and 1234.6 gives "Mana : 1235".
    /// </summary>
    public static string FormatMana(float mana)
    {
        if (mana < 100f) return $"Mana : {mana:F2}";
        if (mana < 1000f) return $"Mana : {mana:F1}";
        return $"Mana : {mana:F0}";
    }

    [Header("Header")]
    [SerializeField] private SpellHeaderUI header;

    [Header("Lignes effet (dynamique)")]
    [SerializeField] private EffetParametreUI prefabRowEffet;
    [SerializeField] private Transform contenuEffets;
    [SerializeField] private float espacementEffets = 10f;
    [SerializeField] private Button boutonAjouterEffet;

    [Header("Lignes paramètres")]
    [SerializeField] private CastParametreUI rowCast;
    [SerializeField] private PorteeParametreUI rowPortee;
    [SerializeField] private CiblageParametreUI rowCiblage;
    [SerializeField] private CooldownParametreUI rowCooldown;

    [Header("Aperçu overlay")]
    [SerializeField] private SpellPreviewUI apercu;

    [Header("Footer")]
    [SerializeField] private Button boutonSauvegarder;
    [SerializeField] private TMP_Text texteErreur;

    /// <summary>
    /// Rounded cost from the last Recalculate, clamped up to config.manaMin; read by the add-button
    /// check and by BuildSortData.
    /// </summary>
    private int _manaCostFinal;

    private readonly System.Collections.Generic.List<EffetParametreUI> _rowsEffet
        = new System.Collections.Generic.List<EffetParametreUI>();

    // Un spacer par ligne d'effet, directement au-dessus d'elle
    private readonly System.Collections.Generic.Dictionary<EffetParametreUI, GameObject> _spacers
        = new System.Collections.Generic.Dictionary<EffetParametreUI, GameObject>();

    /// <summary>
    /// Spell being edited; null means the next save creates a new spell rather than updating one.
    /// </summary>
    private SpellSaveData _sortEnEdition;

    void Start()
    {
        header.OnChanged += Recalculate;
        rowCast.OnChanged += Recalculate;
        rowPortee.OnChanged += Recalculate;
        rowCiblage.OnChanged += Recalculate;
        rowCooldown.OnChanged += Recalculate;

        if (boutonSauvegarder != null)
            boutonSauvegarder.onClick.AddListener(Sauvegarder);

        if (boutonAjouterEffet != null)
            boutonAjouterEffet.onClick.AddListener(() => { AjouterLigneEffet(); Recalculate(); });

        if (texteErreur != null)
            texteErreur.text = "";

        // The button container is moved first so the initial effect row is inserted above it.
        PlacerBoutonDansEffets();
        AjouterLigneEffet();
        Recalculate();
    }

    /// <summary>
    /// The add button's parent, which is moved among the effect rows so the button stays below the
    /// last row.
    /// </summary>
    private Transform ContainerBouton => boutonAjouterEffet != null ? boutonAjouterEffet.transform.parent : null;

    // Place le conteneur du bouton en dernier enfant de contenuEffets
    private void PlacerBoutonDansEffets()
    {
        if (boutonAjouterEffet == null || contenuEffets == null) return;

        Transform cont = ContainerBouton;
        // A null parent leaves nothing to move, and if the button sits directly in contenuEffets
        // there is no separate container.
        if (cont == null || cont == contenuEffets) return;

        if (cont.parent != contenuEffets)
            cont.SetParent(contenuEffets, worldPositionStays: false);

        cont.SetAsLastSibling();
    }

    private void MettreAJourRestrictionsElement()
    {
        foreach (var row in _rowsEffet)
        {
            // Calcul par rapport aux AUTRES rows : on exclut le row lui-même
            int restriction = -1;
            foreach (var autre in _rowsEffet)
            {
                if (autre == row) continue;
                if (autre.ElementIndex != 0)
                {
                    // Only the first other row with a non-zero element counts; -1 is passed when
                    // every other row is at 0.
                    restriction = autre.ElementIndex;
                    break;
                }
            }
            row.SetRestrictionElement(restriction);
        }
    }

    private void Recalculate()
    {
        // Restrictions are updated before any factor is read, so each row's mana reflects the
        // current restrictions.
        MettreAJourRestrictionsElement();

        float runningMana = 0f;

        foreach (var rowEffet in _rowsEffet)
        {
            // Each parameter row displays the running total after its own factor. For example,
            // effects 10 + 5 = 15, cast ×1.2 = 18, range ×1.5 = 27, targeting ×1 = 27 and cooldown
            // ×0.8 = 21.6, which rounds to 22.
            rowEffet.AfficherMana(rowEffet.FacteurMana);
            runningMana += rowEffet.FacteurMana;
        }

        runningMana *= rowCast.FacteurMana;
        rowCast.AfficherMana(runningMana);

        runningMana *= rowPortee.FacteurMana;
        rowPortee.AfficherMana(runningMana);

        runningMana *= rowCiblage.FacteurMana;
        rowCiblage.AfficherMana(runningMana);

        bool instant = rowCast.CastActuel == CastType.Instant;
        // An instant spell has no cast time of its own, so the cooldown factor uses
        // config.castTimeBase instead.
        float castTimeForCD = instant ? config.castTimeBase : rowCast.CastTime;

        rowCooldown.AjusterMinCD(instant);
        runningMana *= rowCooldown.FacteurMana(castTimeForCD);
        rowCooldown.AfficherMana(runningMana);

        // Runs before the button check and the preview, which both read _manaCostFinal.
        _manaCostFinal = Mathf.Max(config.manaMin, Mathf.RoundToInt(runningMana));

        MettreAJourBoutonAjouter();
        RafraichirIconeAuto();
        apercu?.Rafraichir(BuildSortData());
    }

    // ── Icône auto depuis le premier effet ────────────────────────────────────
    private void RafraichirIconeAuto()
    {
        // Ne pas écraser si l'utilisateur a déjà sélectionné une icône manuellement
        if (!string.IsNullOrEmpty(header.CheminIcone)) return;
        // SetIcone leaves CheminIcone empty, so an automatic icon is replaced on every
        // recalculation and a spell saved with it stores an empty path.
        if (_rowsEffet.Count == 0) return;
        header.SetIcone(_rowsEffet[0].IconeFallback());
    }

    private void MettreAJourBoutonAjouter()
    {
        if (boutonAjouterEffet == null) return;

        int maxMana = CharacterManager.Instance != null ? CharacterManager.Instance.MaxMana : int.MaxValue;
        // Without a CharacterManager, or with a non-positive MaxMana, the limit is treated as
        // unlimited.
        if (maxMana <= 0) maxMana = int.MaxValue;

        // Strict comparison: a cost of 100 against a maximum of 100 already disables adding.
        bool estPossible = _manaCostFinal < maxMana;

        boutonAjouterEffet.interactable = estPossible;

        if (texteErreur == null) return;

        if (!estPossible)
        {
            texteErreur.text = $"Coût maximum atteint ({_manaCostFinal} / {maxMana} mana)";
        }
        else if (texteErreur.text.StartsWith("Coût maximum"))
        {
            texteErreur.text = "";
        }
    }

    public void Charger(SpellSaveData sort)
    {
        // Kept until the next save so that save reuses this spell's id.
        _sortEnEdition = sort;

        // Désabonner
        header.OnChanged -= Recalculate;
        // Unsubscribed while loading, so filling fields and rows doesn't trigger a recalculation
        // for each field; a single Recalculate runs at the end.
        rowCast.OnChanged -= Recalculate;
        rowPortee.OnChanged -= Recalculate;
        rowCiblage.OnChanged -= Recalculate;
        rowCooldown.OnChanged -= Recalculate;

        // Supprimer toutes les lignes d'effet existantes
        foreach (var row in _rowsEffet)
        {
            row.OnChanged -= Recalculate;
            // Destroy takes effect at frame end, but the list is cleared now, so only the new rows
            // are used from here on.
            Destroy(row.gameObject);
        }
        _rowsEffet.Clear();

        // Détruire les spacers orphelins
        foreach (var s in _spacers.Values) Destroy(s);
        _spacers.Clear();

        // Header
        header.Charger(sort.nom, sort.lore, sort.cheminIcone);

        // Lignes d'effet
        var effets = sort.effets != null && sort.effets.Count > 0
            ? sort.effets
            : new System.Collections.Generic.List<SpellEffetData>
              { new SpellEffetData { effectType = 0, effectValue = 10f } };

        // An empty or null effect list still yields one default row (type 0, value 10), matching
        // the form's rule of at least one row.
        foreach (var effetData in effets)
            AjouterLigneEffet(effetData);

        // Paramètres
        rowCast.Charger((CastType)sort.castType, sort.castTime);
        rowPortee.Charger(sort.portee);
        rowCiblage.Charger(sort.factionIndex, sort.modeIndex, sort.cibleValeur);
        rowCooldown.Charger(sort.cooldown, sort.castType == 0);

        // Réabonner
        header.OnChanged += Recalculate;
        rowCast.OnChanged += Recalculate;
        rowPortee.OnChanged += Recalculate;
        rowCiblage.OnChanged += Recalculate;
        rowCooldown.OnChanged += Recalculate;

        // Runs after resubscribing, with every row loaded, so the cost and preview reflect the
        // loaded spell.
        Recalculate();
        if (texteErreur != null) texteErreur.text = "";
    }

    private void Sauvegarder()
    {
        if (string.IsNullOrWhiteSpace(header.NomSort))
        {
            if (texteErreur != null)
                texteErreur.text = "Le sort doit avoir un nom.";
            return;
        }

        var data = BuildSortData();

        if (_sortEnEdition != null)
        {
            data.id = _sortEnEdition.id;
            SpellLibrary.Instance.ModifierSort(data);
            // Cleared so a second save of the same form adds a new spell instead of updating this
            // one again.
            _sortEnEdition = null;
            if (texteErreur != null)
                texteErreur.text = $"Sort \"{data.nom}\" modifié ({data.manaCost} mana) !";
        }
        else
        {
            SpellLibrary.Instance.AjouterSort(data);
            if (texteErreur != null)
                texteErreur.text = $"Sort \"{data.nom}\" sauvegardé ({data.manaCost} mana) !";
        }
    }

    private SpellSaveData BuildSortData()
    {
        var effetsData = new System.Collections.Generic.List<SpellEffetData>();
        foreach (var row in _rowsEffet)
            effetsData.Add(row.VersData());

        // Effects follow _rowsEffet order, which matches their on-screen order because rows are
        // appended to the list and placed just above the button.
        return new SpellSaveData
        {
            nom = header.NomSort,
            lore = header.Lore,
            cheminIcone = header.CheminIcone ?? "",
            effets = effetsData,
            castType = (int)rowCast.CastActuel,
            castTime = rowCast.CastTime,
            portee = rowPortee.Portee,
            factionIndex = rowCiblage.FactionIndex,
            modeIndex = rowCiblage.ModeIndex,
            cibleValeur = rowCiblage.Valeur,
            cooldown = rowCooldown.Cooldown,
            manaCost = _manaCostFinal
        };
    }

    private void AjouterLigneEffet(SpellEffetData data = null)
    {
        // Position d'insertion = juste avant le conteneur du bouton
        int insertIndex = ContainerBouton != null && ContainerBouton.parent == contenuEffets
            ? ContainerBouton.GetSiblingIndex()
            : contenuEffets.childCount;

        // ── Spacer (espacement vertical fixe entre les effets) ──
        GameObject spacer = new GameObject("SpacerEffet", typeof(RectTransform), typeof(LayoutElement));
        spacer.transform.SetParent(contenuEffets, false);
        spacer.transform.SetSiblingIndex(insertIndex);
        LayoutElement le = spacer.GetComponent<LayoutElement>();
        le.minHeight = espacementEffets;
        le.preferredHeight = espacementEffets;
        spacer.GetComponent<RectTransform>().sizeDelta = new Vector2(0, espacementEffets);

        // ── Ligne d'effet ──
        EffetParametreUI row = Instantiate(prefabRowEffet, contenuEffets);
        // Instantiate adds the row as the last child, so it is moved back above the button, right
        // after its spacer.
        row.transform.SetSiblingIndex(insertIndex + 1);

        if (data != null) row.Charger(data);

        // Subscribed after loading, so the caller chooses when to recalculate.
        row.OnChanged += Recalculate;
        row.OnSupprimer += () => SupprimerLigneEffet(row);

        _rowsEffet.Add(row);
        _spacers[row] = spacer;

        MettreAJourBoutonsSuppression();

        // Rebuilds the content and its parent immediately, so heights are correct in the same
        // frame.
        LayoutRebuilder.ForceRebuildLayoutImmediate(contenuEffets as RectTransform);
        LayoutRebuilder.ForceRebuildLayoutImmediate(contenuEffets.parent as RectTransform);
    }

    private void SupprimerLigneEffet(EffetParametreUI row)
    {
        row.OnChanged -= Recalculate;
        // Removed from the list before Destroy, so the Recalculate below ignores this row even
        // though its object survives until frame end.
        _rowsEffet.Remove(row);

        // Détruire l'espacer associé
        if (_spacers.TryGetValue(row, out GameObject sp))
        {
            Destroy(sp);
            _spacers.Remove(row);
        }

        Destroy(row.gameObject);
        MettreAJourBoutonsSuppression();
        Recalculate();

        // Attendre une frame pour que Destroy() soit effectif avant de reconstruire
        StartCoroutine(RebuildApresDestruction());
    }

    private System.Collections.IEnumerator RebuildApresDestruction()
    {
        // Rebuilding earlier would still measure the destroyed row and spacer.
        yield return null; // Attend la fin de la frame → Destroy() aura été traité
        LayoutRebuilder.ForceRebuildLayoutImmediate(contenuEffets as RectTransform);
        LayoutRebuilder.ForceRebuildLayoutImmediate(contenuEffets.parent as RectTransform);
    }

    private void MettreAJourBoutonsSuppression()
    {
        // The last remaining row can never be deleted.
        bool estSupprimable = _rowsEffet.Count > 1;
        // With two rows both become removable, and once one is removed the survivor is locked.
        foreach (var row in _rowsEffet)
            row.SetSupprimable(estSupprimable);
    }
}
