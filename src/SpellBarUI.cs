using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class SpellBarUI : MonoBehaviour
{
    [SerializeField] private SpellBarSlotUI prefabSlot;
    [SerializeField] private Transform      contenuBarre;

    [SerializeField] private int nombreSlots = 10;

    [SerializeField] private float espacement = 4f;

    [Tooltip("Taille (largeur = hauteur) d'un slot en pixels — le panneau se redimensionne automatiquement autour de nombreSlots slots de cette taille, toujours sur une seule ligne (voir AdapterLayout).")]
    [SerializeField] private float tailleSlot = 89f;

    [Tooltip("Marge fixe (en pixels) entre le cadre extérieur (FondMenueBarresort) et le contenu de la barre, de chaque côté — le cadre est toujours exactement contenu + 2×cette marge.")]
    [SerializeField] private float margeContour = 10f;

    private readonly List<SpellBarSlotUI> _slots = new();

    // Quel groupe est actuellement lié à cette barre
    private string         _groupeActifId;
    private static string  CheminGlobal => Path.Combine(Application.persistentDataPath, "spellbar.json");
    private bool           _initialized;
    private SpellGroupe    _pendingGroupe;
    private bool           _pendingTous;

    private void Start() => StartCoroutine(Init());

    private IEnumerator Init()
    {
        // Attend la fin du frame pour que SpellLibrary soit prêt
        yield return null;
        // Force la mise à jour des Canvas avant que les slots soient créés
        Canvas.ForceUpdateCanvases();
        ConstruireBarre();
        _initialized = true;

        // Applique l'état demandé avant l'init (ex: appel de ChargerGroupe pendant Awake)
        if (_pendingGroupe != null) ChargerGroupe(_pendingGroupe);
        else if (_pendingTous)      ChargerTous();
        else                        ChargerDepuisFichier();
    }

    // ── API publique ─────────────────────────────────────────────

    public void ChargerGroupe(SpellGroupe groupe)
    {
        // Before init, only the last request is kept, and each request cancels the other kind.
        if (!_initialized) { _pendingGroupe = groupe; _pendingTous = false; return; }
        // After init, groupe must not be null.
        _groupeActifId = groupe.id;
        ChargerDepuisListe(groupe.barreIds);
    }

    public void ChargerTous()
    {
        if (!_initialized) { _pendingTous = true; _pendingGroupe = null; return; }
        // A null group id sends saves to the shared file instead of a group.
        _groupeActifId = null;
        ChargerDepuisFichier();
    }

    // ─────────────────────────────────────────────────────────────

    public List<string> EquippedSpellIds()
    {
        // Unlike the saved list, empty slots are skipped here, so indices do not match slot
        // positions.
        var ids = new List<string>();
        foreach (SpellBarSlotUI slot in _slots)
            if (slot != null && slot.Sort != null) ids.Add(slot.Sort.id);
        return ids;
    }

    // ── Construction ─────────────────────────────────────────────

    private void ConstruireBarre()
    {
        if (contenuBarre == null)
        {
            Debug.LogError("[SpellBarUI] contenuBarre non assigné — réassigne-le dans l'Inspector.", this);
            return;
        }

        // Destroy is deferred, so the old children stay in the hierarchy until the end of the
        // frame while the new slots are added.
        foreach (Transform child in contenuBarre)
            Destroy(child.gameObject);
        _slots.Clear();

        AdapterLayout();

        for (int i = 0; i < nombreSlots; i++)
        {
            SpellBarSlotUI slot = Instantiate(prefabSlot, contenuBarre);
            slot.Init(i);
            // Every slot change saves immediately, to whichever target is active at that moment.
            slot.OnSortChange    += _ => Sauvegarder();
            slot.OnCastRequested += sort => OnSpellCastRequested?.Invoke(sort);
            _slots.Add(slot);
        }
    }

    /// <summary>
    /// Dimensionne la barre depuis nombreSlots/tailleSlot/espacement : redimensionne
    /// <b>contenuBarre</b> à la taille exacte de la grille et le <b>cadre parent</b>
    /// (FondMenueBarresort) à "contenu + 2×margeContour". Supprime tout autre
    /// <see cref="LayoutGroup"/> de contenuBarre et configure un GridLayoutGroup unique,
    /// <b>toujours sur une seule ligne</b> de nombreSlots colonnes, alignée à gauche au milieu.
    /// </summary>
    private void AdapterLayout()
    {
        RectTransform contenuRect = contenuBarre.GetComponent<RectTransform>();
        // With zero or negative nombreSlots, nothing is resized and no slots are created.
        if (contenuRect == null || nombreSlots <= 0) return;

        // With the defaults of 10 slots of 89 px and 4 px spacing, this gives 10×89 + 9×4 = 926
        // px, so the frame becomes 946 × 109 with the 10 px margin.
        float largeurGrille = nombreSlots * tailleSlot + Mathf.Max(0, nombreSlots - 1) * espacement;

        // Cadre extérieur (parent de cette barre) : cadre exactement la grille (plus 2 marges) de chaque côté
        RectTransform parentRect = transform.parent != null ? transform.parent.GetComponent<RectTransform>() : null;
        if (parentRect != null)
            parentRect.sizeDelta = new Vector2(largeurGrille + margeContour * 2f, tailleSlot + margeContour * 2f);

        contenuRect.sizeDelta = new Vector2(largeurGrille, tailleSlot);

        // Remplace tout LayoutGroup existant (ex: un <see cref="HorizontalLayoutGroup"/> posé dans
        // l'éditeur par erreur) par un GridLayoutGroup unique — plusieurs LayoutGroup sur le même
        // contenu se battraient sinon pour positionner les mêmes slots.
        foreach (LayoutGroup existing in contenuBarre.GetComponents<LayoutGroup>())
        {
            if (existing is GridLayoutGroup) continue;
            // DestroyImmediate is used because Destroy is deferred to the end of the frame, so the
            // old group would still be present when the grid is fetched or added below.
            DestroyImmediate(existing);
        }

        GridLayoutGroup grid = contenuBarre.GetComponent<GridLayoutGroup>();
        if (grid == null) grid = contenuBarre.gameObject.AddComponent<GridLayoutGroup>();

        if (grid == null)
        {
            Debug.LogError("[SpellBarUI] Impossible de créer le GridLayoutGroup.", this);
            return;
        }

        grid.constraint      = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = nombreSlots;
        grid.cellSize        = new Vector2(tailleSlot, tailleSlot);
        grid.spacing         = new Vector2(espacement, espacement);
        grid.childAlignment  = TextAnchor.MiddleLeft;
        grid.padding         = new RectOffset(0, 0, 0, 0);
    }

    // ── Save / Load ──────────────────────────────────────────────

    private void Sauvegarder()
    {
        // Empty slots are written as "" so that each list index still matches its slot position;
        // ChargerDepuisListe reads "" back as an empty slot.
        var ids = _slots.Select(s => s.Sort?.id ?? "").ToList();

        if (_groupeActifId != null)
        {
            SpellLibrary.Instance?.MettreAJourBarreGroupe(_groupeActifId, ids);
        }
        else
        {
            // Fallback : groupe "Tous" — sauvegarde dans le fichier direct
            string json = JsonUtility.ToJson(new SpellBarSaveData { ids = ids }, prettyPrint: true);
            File.WriteAllText(CheminGlobal, json);
        }
    }

    private void ChargerDepuisListe(List<string> ids)
    {
        if (SpellLibrary.Instance == null) return;

        for (int i = 0; i < _slots.Count; i++)
        {
            // If the list is null or shorter than the bar, the remaining slots are cleared; extra
            // ids are ignored, and an id unknown to the library also clears its slot.
            string id = ids != null && i < ids.Count ? ids[i] : "";
            SpellSaveData sort = string.IsNullOrEmpty(id)
                ? null
                : SpellLibrary.Instance.Sorts.FirstOrDefault(s => s.id == id);
            _slots[i].AssignerSort(sort);
        }
    }

    private void ChargerDepuisFichier()
    {
        // With no file or no library, the slots keep their current contents.
        if (!File.Exists(CheminGlobal) || SpellLibrary.Instance == null) return;
        SpellBarSaveData data = JsonUtility.FromJson<SpellBarSaveData>(File.ReadAllText(CheminGlobal));
        ChargerDepuisListe(data?.ids);
    }

    public event System.Action<SpellSaveData> OnSpellCastRequested;
}
