/*
 * Shows a context menu for one saved spell at a screen position, and rebuilds its buttons on each
 * Show: one button per library group to move the spell there, a separator when any groups exist,
 * then edit, duplicate and delete. The spell passed to Show stays in _sortCible until Hide clears
 * it. Each button handler reads that spell, acts through SpellLibrary or the forge panel, then
 * hides the menu. While the menu is visible, Update closes it on any left or right click outside
 * its rectangle, and Awake leaves the panel hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

public class ContextMenuGroupeUI : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so with several instances the last one to wake is the one reachable here.
    /// </summary>
    public static ContextMenuGroupeUI Instance { get; private set; }

    [SerializeField] private Transform contenuBoutons;
    [SerializeField] private Button prefabBoutonGroupe;
    [SerializeField] private SpellForgeUI panelForge;

    [SerializeField] private float paddingVertical = 16f;
    /// <summary>
    /// Height in pixels reserved for the empty spacer between the move buttons and the fixed
    /// actions.
    /// </summary>
    private const float HauteurSeparateur = 30f;

    private RectTransform _rt;
    private RectTransform _contenuRt;
    /// <summary>
    /// The spell the menu acts on. It is null while the menu is hidden, which makes the action
    /// handlers return without doing anything.
    /// </summary>
    private SpellSaveData _sortCible;

    private void Awake()
    {
        Instance = this;
        _rt = GetComponent<RectTransform>();
        // The cast requires the button container to be a UI element with a RectTransform. Show
        // uses it to rebuild the layout and read the fitted height.
        _contenuRt = (RectTransform)contenuBoutons;

        // ContentSizeFitter sur le conteneur interne de boutons.
        if (contenuBoutons.GetComponent<ContentSizeFitter>() == null)
        {
            var fitter = contenuBoutons.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        // Le Panel doit avoir un Image pour recevoir les raycasts (transparent).
        var img = GetComponent<Image>();
        // A fully transparent Image that still takes raycasts lets the whole panel, including gaps
        // between buttons, stop clicks from reaching elements behind it.
        if (img == null) img = gameObject.AddComponent<Image>();
        img.color = Color.clear;
        img.raycastTarget = true;

        // The panel starts hidden, and Update only runs while it is active, so the outside-click
        // check is live only between Show and Hide.
        gameObject.SetActive(false);
    }

    private void Update()
    {
        var mouse = Mouse.current;
        if (mouse == null) return;

        if (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame)
        {
            Vector2 pos = mouse.position.ReadValue();
            // Clicks inside the panel are left to the buttons, whose handlers hide the menu
            // themselves.
            if (!RectTransformUtility.RectangleContainsScreenPoint(_rt, pos))
                Hide();
        }
    }

    public void Show(SpellSaveData sort, Vector2 screenPosition)
    {
        _sortCible = sort;

        // Vider les anciens boutons.
        while (contenuBoutons.childCount > 0)
        {
            var child = contenuBoutons.GetChild(0);
            // Destroy is deferred to the end of the frame, so each child is detached first.
            // Otherwise childCount would not drop and this loop would never end.
            child.SetParent(null);
            Destroy(child.gameObject);
        }

        // Boutons de déplacement vers d'autres groupes.
        var library = SpellLibrary.Instance;
        if (library != null)
        {
            foreach (var groupe in library.Groupes)
            {
                // The closure keeps the id read at build time, so each button moves the spell to
                // its own group.
                string capturedGroupeId = groupe.id;
                AjouterBouton("Déplacer vers le groupe " + groupe.nom,
                    () => TransfererVers(capturedGroupeId));
            }
        }

        // Séparateur après les groupes de déplacement.
        if (library != null && library.Groupes.Count > 0)
            AjouterSeparateur();

        // Actions fixes.
        AjouterBouton("Éditer",      EditerSort);
        AjouterBouton("Dupliquer",   DupliquerSort);
        AjouterBouton("Supprimer",   SupprimerSort);

        Antigravity.Personnage.SpellTooltipUI.Instance?.Hide();

        _rt.position = screenPosition;
        gameObject.SetActive(true);

        // Forcer le rebuild du layout et ajuster la hauteur du panel.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_contenuRt);
        // The rebuild runs after activation so the fitted container reports the new buttons'
        // height. For example, content 150 high with paddingVertical 16 gives a 166-pixel panel. A
        // zero height leaves the previous size in place.
        float hauteur = _contenuRt.rect.height;
        if (hauteur > 0f)
        {
            var size = _rt.sizeDelta;
            size.y = hauteur + paddingVertical;
            _rt.sizeDelta = size;
        }
    }

    private void AjouterBouton(string label, UnityEngine.Events.UnityAction action)
    {
        var btn = Instantiate(prefabBoutonGroupe, contenuBoutons);
        btn.GetComponentInChildren<TMPro.TMP_Text>().text = label;
        btn.onClick.AddListener(action);
    }

    private void AjouterSeparateur()
    {
        var separateurGO = new GameObject("Separateur", typeof(RectTransform));
        separateurGO.transform.SetParent(contenuBoutons, false);
        separateurGO.GetComponent<RectTransform>().sizeDelta = new Vector2(0f, HauteurSeparateur);
        // The LayoutElement makes the parent layout reserve HauteurSeparateur pixels for this
        // empty object and stretch it across the width.
        var le = separateurGO.AddComponent<LayoutElement>();
        le.minHeight     = HauteurSeparateur;
        le.preferredHeight = HauteurSeparateur;
        le.flexibleWidth = 1f;
    }

    public void Hide()
    {
        gameObject.SetActive(false);
        // Clearing the target makes any handler that runs after hiding a no-op.
        _sortCible = null;
    }

    private void TransfererVers(string groupeId)
    {
        if (_sortCible != null)
            SpellLibrary.Instance?.AjouterSortAuGroupe(groupeId, _sortCible.id);
        Hide();
    }

    private void EditerSort()
    {
        if (_sortCible == null) return;
        if (panelForge == null)
        {
            Debug.LogWarning("[ContextMenuGroupeUI] panelForge non assigné dans l'Inspector !");
            Hide();
            return;
        }
        panelForge.Charger(_sortCible);
        Hide();
    }

    private void DupliquerSort()
    {
        if (_sortCible == null) return;

        // Each effect goes through a JSON round trip, so the copy gets its own effect objects. The
        // name gets a " (copie)" suffix, the id is not copied, and the new spell is handed to the
        // library.
        var copie = new SpellSaveData
        {
            nom         = _sortCible.nom + " (copie)",
            lore        = _sortCible.lore,
            cheminIcone = _sortCible.cheminIcone,
            effets      = _sortCible.effets.ConvertAll(e => JsonUtility.FromJson<SpellEffetData>(JsonUtility.ToJson(e))),
            effectType  = _sortCible.effectType,
            effectValue = _sortCible.effectValue,
            tickValue   = _sortCible.tickValue,
            duration    = _sortCible.duration,
            castType    = _sortCible.castType,
            castTime    = _sortCible.castTime,
            portee      = _sortCible.portee,
            factionIndex= _sortCible.factionIndex,
            modeIndex   = _sortCible.modeIndex,
            cibleValeur = _sortCible.cibleValeur,
            cooldown    = _sortCible.cooldown,
            manaCost    = _sortCible.manaCost,
        };

        SpellLibrary.Instance?.AjouterSort(copie);
        Hide();
    }

    private void SupprimerSort()
    {
        if (_sortCible == null) return;
        SpellLibrary.Instance?.SupprimerSort(_sortCible.id);
        Hide();
    }
}
