/*
 * Drives one editable effect row of the spell editor. Dropdowns choose the effect kind, a category
 * and sub-category and an element, and for Amelioration also the altered effect and three filters.
 * A value slider/field pair and a duration slider/field pair hold the amounts. Awake fills the
 * dropdowns and wires listeners; each listener refreshes icons, labels, visibility and panel
 * height, then raises OnChanged so the owner can read FacteurMana, which combines value, element
 * bonuses, duration and filter specificity into a cost factor. VersData and
 * Charger(SpellEffetData) move the row to and from storage; Charger sets controls silently, then
 * replays the visibility and icon updates.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Ligne de paramétrage d'un effet de sort : type d'effet, valeur, durée,
/// catégorie / sous-catégorie / élément et filtres d'Altération.
///
/// Persistance via EffetParametreUI.Charger(SpellEffetData) / VersData().
///
/// Slider valeur : échelle log 10^1 … 10^4 (10 → 10 000), ou -100 … 100 pour l'Altération.
///
/// Formules (avant multiplicateur durée × multiplicateur spécificité) :
///   Dégâts / DégâtsParSeconde :
///     v / uniteDegats,             × (1 + bonus.degats/100)
///   Soins / SoinsParSeconde :
///     v / uniteSoins,              × (1 + bonus.soins/100)
///   BouclierSoins :
///     v / uniteBouclier,           × (1 + bonus.soins/100)
///   AbsorptionSoins :
///     v / uniteAbsorptionSoins
///   Amelioration (Altération) :
///     |v|
///   Autres : 1
///   Toujours × (1 − bonus.coutMana/100).
/// </summary>
public class EffetParametreUI : MonoBehaviour
{
    [Header("Références UI")]
    [SerializeField] private TMP_Dropdown dropdownEffet;
    /// <summary>
    /// Shows "Effet : " plus the chosen effect label; MajTitreEffet also rebuilds its parent's
    /// layout, so this text must sit under a RectTransform parent.
    /// </summary>
    [SerializeField] private TMP_Text     titreEffet;
    [SerializeField] private TMP_Text     titreValeurEffet; // TitreValeur — titre au-dessus du slider coût mana
    [SerializeField] private Slider       slider;
    [SerializeField] private TMP_InputField inputValeur;
    [SerializeField] private TMP_Text     texteMana;
    [SerializeField] private Button       boutonSupprimer;
    /// <summary>
    /// Hidden in Awake together with the button; SetSupprimable toggles both at once.
    /// </summary>
    [SerializeField] private GameObject   conteneurSupprimer;

    // ── Durée (visible pour les effets sur la durée, Bouclier, Absorption et Altération) ──
    [Header("Durée")]
    [SerializeField] private GameObject   graphiqueDuree;
    /// <summary>
    /// When assigned, MajVisibiliteDuree toggles only this container; otherwise it toggles
    /// sliderDuree and inputDuree one by one.
    /// </summary>
    [SerializeField] private GameObject   conteneurDuree;
    [SerializeField] private Slider       sliderDuree;
    [SerializeField] private TMP_InputField inputDuree;
    [SerializeField] private GameObject   titreValeurDuree;

    // ── Altération ────────────────────────────────────────────────────────────
    [Header("Altération")]
    [SerializeField] private TMP_Dropdown dropdownAlteration;
    /// <summary>
    /// When unassigned, MajVisibiliteAlteration shows or hides the dropdown's own GameObject
    /// instead; the filter containers below use the same fallback.
    /// </summary>
    [SerializeField] private GameObject    conteneurAlteration;
    [SerializeField] private Image         iconAlteration;

    // ── Filtres Altération ────────────────────────────────────────────────────
    [Header("Filtres Altération")]
    [SerializeField] private GameObject    titreAlteration;
    [SerializeField] private TMP_Dropdown dropdownAlterationCategorie;
    [SerializeField] private GameObject    conteneurAlterationCategorie;
    [SerializeField] private Image         iconAlterationCategorie;

    [SerializeField] private TMP_Dropdown dropdownAlterationSousCategorie;
    [SerializeField] private GameObject    conteneurAlterationSousCategorie;
    [SerializeField] private Image         iconAlterationSousCategorie;

    [SerializeField] private TMP_Dropdown dropdownAlterationElement;
    [SerializeField] private GameObject    conteneurAlterationElement;
    [SerializeField] private Image         iconAlterationElement;

    // ── Taille du panneau ─────────────────────────────────────────────────────
    [Header("Taille du panneau")]
    [SerializeField] private float hauteurNormale   = 230f;
    /// <summary>
    /// Heights MajVisibiliteAlteration gives the RectTransform: the larger one while Amelioration
    /// is chosen, to make room for the filter rows.
    /// </summary>
    [SerializeField] private float hauteurAlteration = 410f;

    [Header("Catégorie / Sous-catégorie / Élément")]
    [SerializeField] private TMP_Dropdown dropdownCategorie;
    [SerializeField] private TMP_Dropdown dropdownSousCategorie;
    [SerializeField] private TMP_Dropdown dropdownElement;
    /// <summary>
    /// Option lists read every icon through ?., so they are still built without icons when this is
    /// unassigned, while most Maj* icon updaters simply return early.
    /// </summary>
    [SerializeField] private SpellTypeIconConfig iconConfig;
    [SerializeField] private Image iconEffet;
    [SerializeField] private Image iconCategorie;
    [SerializeField] private Image iconSousCategorie;
    [SerializeField] private Image iconElement;

    /// <summary>
    /// Taken from the parent SpellForgeUI in Awake; while it is null, FacteurMana returns 1
    /// whatever the value.
    /// </summary>
    private SpellForgeConfig config;
    /// <summary>
    /// Resized by MajVisibiliteAlteration; _neon, when present, rebuilds its frame after each
    /// resize.
    /// </summary>
    private RectTransform _rt;
    private NeonFrameBuilder _neon;

    /// <summary>Valeur brute actuelle (10 → 10000 par défaut, -100 → 100 pour Alteration).</summary>
    public float ValeurActuelle { get; private set; } = 10f;

    // Bornes log du slider jeu (10^1 → 10^4).
    private const float LOG_MIN = 1f;
    /// <summary>
    /// Slider position 0…1 maps linearly to exponent 1…4, so the value spans 10…10000 on a log
    /// scale.
    /// </summary>
    private const float LOG_MAX = 4f;

    /// <summary>Élément autorisé : si != -1, seuls Neutre et cet élément sont acceptés.</summary>
    private int _elementRestreint = -1;

    /// <summary>Durée en secondes pour les effets sur la durée (1 à 300).</summary>
    private float _duree = 10f;

    /// <summary>Signal émis quand la valeur, l'effet OU le coût mana change.</summary>
    public event Action OnChanged;

    /// <summary>Signal émis quand l'utilisateur clique sur le bouton de suppression.</summary>
    public event Action OnSupprimer;

    // Table dropdown → EffectType. L'index dropdown reste stable si on ajoute des
    // entrées en fin de liste, sans avoir à réordonner l'enum (rétrocompat saves).
    // Affaiblissement (type legacy) est rabattu sur Amelioration au chargement.
    private static readonly EffectType[] _dropdownVersEffet = new[] {
        EffectType.Degats,
        EffectType.DegatsParSeconde,
        EffectType.Soins,
        EffectType.SoinsParSeconde,
        EffectType.BouclierSoins,
        EffectType.AbsorptionSoins,
        EffectType.Amelioration,
        EffectType.Deplacement,
    };

    /// <summary>
    /// The dropdown position indexes _dropdownVersEffet directly, so dropdownEffet must hold the
    /// same options in the same order as that table (Awake adds eight); without a dropdown the row
    /// reads as Degats.
    /// </summary>
    public EffectType EffetActuel
        => dropdownEffet != null ? _dropdownVersEffet[dropdownEffet.value] : EffectType.Degats;

    /// <summary>Index élément (0 Neutre … 6 Lumière).</summary>
    public int ElementIndex => dropdownElement != null ? dropdownElement.value : 0;

    /// <summary>
    /// Decides three things at once: whether the duration controls are shown, whether FacteurMana
    /// applies a duration factor, and whether VersData stores _duree or 0.
    /// </summary>
    private static bool NecessiteDuree(EffectType t) =>
        t == EffectType.DegatsParSeconde ||
        t == EffectType.SoinsParSeconde ||
        t == EffectType.BouclierSoins ||
        t == EffectType.AbsorptionSoins ||
        t == EffectType.Amelioration;

    /// <summary>
    /// Read from the effect dropdown each time, so choosing another effect immediately switches
    /// slider mode, filters and the specificity multiplier.
    /// </summary>
    private bool EstAlteration => EffetActuel == EffectType.Amelioration;
    /// <summary>
    /// Position in the ten-entry altered-effect dropdown, 0 when that dropdown is missing.
    /// </summary>
    private int AlterationTypeIndex => dropdownAlteration != null ? dropdownAlteration.value : 0;

    // ── FacteurMana ───────────────────────────────────────────────────────────

    public float FacteurMana
    {
        // Result = base value × element multiplier × mana bonus × duration factor × specificity.
        // For example, Degats 1000 with a uniteDegats of 100 and zero element bonuses gives 10 × 1
        // × 1 × 1 × 1 = 10.
        get
        {
            if (config == null) return 1f;

            // Each family divides by its own configured unit; Amelioration uses the magnitude, so
            // −40 and +40 cost the same, and Deplacement falls to 1 whatever its value.
            float valeurBase = EffetActuel switch
            {
                EffectType.Degats           => ValeurActuelle / config.uniteDegats,
                EffectType.DegatsParSeconde => ValeurActuelle / config.uniteDegats,
                EffectType.Soins            => ValeurActuelle / config.uniteSoins,
                EffectType.SoinsParSeconde  => ValeurActuelle / config.uniteSoins,
                EffectType.BouclierSoins    => ValeurActuelle / config.uniteBouclier,
                EffectType.AbsorptionSoins  => ValeurActuelle / config.uniteAbsorptionSoins,
                EffectType.Amelioration     => Mathf.Abs(ValeurActuelle),
                _                           => 1f,
            };

            // ElementIndex is cast directly, so dropdown position n is read as ElementSort value
            // n.
            ElementBonuses bonus = ElementBonusTable.GetBonuses((ElementSort)ElementIndex);
            // Damage types scale with the degats bonus, heal and shield types with the soins
            // bonus; Absorption, Amelioration and Deplacement stay at ×1. A degats bonus of 20
            // gives ×1.2.
            float multiplicateurElement = EffetActuel switch
            {
                EffectType.Degats => 1f + (bonus.degats / 100f),
                EffectType.DegatsParSeconde => 1f + (bonus.degats / 100f),
                EffectType.Soins => 1f + (bonus.soins / 100f),
                EffectType.SoinsParSeconde => 1f + (bonus.soins / 100f),
                EffectType.BouclierSoins => 1f + (bonus.soins / 100f),
                _ => 1f,
            };
            // Applies to every type: a coutMana of 25 gives ×0.75, a negative value raises the
            // cost, and 100 brings it to zero.
            float bonusMana = 1f - (bonus.coutMana / 100f);

            float resultat = valeurBase * multiplicateurElement * bonusMana;

            // ── Multiplicateur durée ─────────────────────────────────────────
            if (NecessiteDuree(EffetActuel))
            {
                // Duration is measured against a 10 s reference. Shield, absorption and Altération
                // grow with it (30 s → ×3); damage and heal over time shrink with it (20 s → ×0.5,
                // 1 s → ×10). At 10 s both give ×1.
                float facteurDuree;
                if (EstAlteration || EffetActuel == EffectType.BouclierSoins || EffetActuel == EffectType.AbsorptionSoins)
                    facteurDuree = _duree / 10f;
                else
                    facteurDuree = 10f / _duree;

                resultat *= facteurDuree;
            }

            // ── Multiplicateur spécificité (Alteration) ──────────────────────
            resultat *= MultiplicateurSpecificite();

            // Amelioration at −40 for 30 s with category and sub-category filters: 40 × 1 ×
            // bonusMana × 3 × 0.5 = 60 × bonusMana.
            return resultat;
        }
    }

    // ── Awake ─────────────────────────────────────────────────────────────────

    private void Awake()
    {
        // Both lookups may yield null; _neon is optional, and a null config only makes FacteurMana
        // return 1.
        config = GetComponentInParent<SpellForgeUI>()?.Config;
        _rt    = GetComponent<RectTransform>();
        _neon  = GetComponent<NeonFrameBuilder>();

        // Dropdown effet — Buff/Debuff retiré : devient un modificateur de Valeur
        // (dropdown Altération) appliqué à un effet Dégâts/Soins/Bouclier/Absorption.
        dropdownEffet.ClearOptions();
        // dropdownEffet, slider and inputValeur are used here without null checks, so they are
        // required. Option order must stay aligned with _dropdownVersEffet.
        dropdownEffet.AddOptions(new System.Collections.Generic.List<TMP_Dropdown.OptionData>
        {
            new TMP_Dropdown.OptionData("Dégâts",                 iconConfig?.iconDegats,               Color.white),
            new TMP_Dropdown.OptionData("Dégâts sur la durée",    iconConfig?.iconDegatsParSeconde,     Color.white),
            new TMP_Dropdown.OptionData("Soins",                  iconConfig?.iconSoins,                Color.white),
            new TMP_Dropdown.OptionData("Soins sur la durée",     iconConfig?.iconSoinsParSeconde,      Color.white),
            new TMP_Dropdown.OptionData("Bouclier de soins",      iconConfig?.iconBouclierSoins,        Color.white),
            new TMP_Dropdown.OptionData("Absorption de soins",    iconConfig?.iconAbsorptionSoins,      Color.white),
            new TMP_Dropdown.OptionData("Amélioration",           iconConfig?.iconAmelioration,         Color.white),
            new TMP_Dropdown.OptionData("Déplacement",            iconConfig?.iconDeplacement,          Color.white),
        });
        // ConfigurerSlider runs first because it resets the value and range that MajNomMalediction
        // later reads for its sign. MajVisibiliteAlteration may force Magique, so RafraichirMana
        // raises OnChanged only after all visibility work.
        dropdownEffet.onValueChanged.AddListener(_ =>
        {
            ConfigurerSlider();
            MajVisibiliteSousCategorie();
            MajVisibiliteDuree();
            MajVisibiliteAlteration();
            RafraichirMana();
            MajIconeEffet();
            MajTitreEffet();
        });
        // The listener is attached after the options are added, so the first icon and title are
        // set here directly.
        MajIconeEffet();
        MajTitreEffet();

        // Slider
        slider.minValue = 0f;
        // The value slider is always normalised; OnSliderChange maps its position to a value, and
        // ConfigurerSlider or Charger widen it to −1…1 for Amelioration.
        slider.maxValue = 1f;
        // The slider reports while dragging and the field only on end of edit; each side updates
        // the other silently, so neither triggers the other back.
        slider.onValueChanged.AddListener(OnSliderChange);
        inputValeur.onEndEdit.AddListener(OnInputChange);

        // Bouton supprimer
        boutonSupprimer?.onClick.AddListener(() => OnSupprimer?.Invoke());
        // Hidden until the owner calls SetSupprimable(true).
        boutonSupprimer?.gameObject.SetActive(false);
        conteneurSupprimer?.SetActive(false);

        // Valeur initiale : 10
        slider.SetValueWithoutNotify(0f);
        // Slider position 0 and the text "10" match the initial ValeurActuelle of 10, which is
        // 10^1.
        inputValeur.SetTextWithoutNotify("10");
        RafraichirMana();

        // Catégorie — Physique(0) / Magique(1)
        if (dropdownCategorie != null)
        {
            // Index 0 is Physique and 1 is Magique, the convention every icon and sub-category
            // method uses. Changing category rebuilds the sub-category list, which also reapplies
            // the Direct lock, and resets it to its first entry.
            dropdownCategorie.ClearOptions();
            dropdownCategorie.AddOptions(new System.Collections.Generic.List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData("Physique", iconConfig?.iconPhysique, Color.white),
                new TMP_Dropdown.OptionData("Magique", iconConfig?.iconMagique, Color.white),
            });
            dropdownCategorie.onValueChanged.AddListener(_ =>
            {
                MajIconeCategorie();
                RepopulerSousCategorie();
                OnChanged?.Invoke();
            });
        }

        // Élément — Neutre/Feu/Eau/Terre/Vent/Ombre/Lumière
        // Valide la restriction d'élément : bascule sur Neutre si l'élément choisi est interdit.
        if (dropdownElement != null)
        {
            // Positions 0 Neutre to 6 Lumière; ElementIndex, restriction values and the saved
            // elementIndex all use these positions.
            dropdownElement.ClearOptions();
            dropdownElement.AddOptions(new System.Collections.Generic.List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData("Neutre", iconConfig?.iconNeutre,  Color.white),
                new TMP_Dropdown.OptionData("Feu",    iconConfig?.iconFeu,     Color.white),
                new TMP_Dropdown.OptionData("Eau",    iconConfig?.iconEau,     Color.white),
                new TMP_Dropdown.OptionData("Terre",  iconConfig?.iconTerre,   Color.white),
                new TMP_Dropdown.OptionData("Vent",   iconConfig?.iconVent,    Color.white),
                new TMP_Dropdown.OptionData("Ombre",  iconConfig?.iconOmbre,   Color.white),
                new TMP_Dropdown.OptionData("Lumière",iconConfig?.iconLumiere, Color.white),
            });
            dropdownElement.onValueChanged.AddListener(val =>
            {
                // While a restriction is active, only Neutre (0) and the allowed element are
                // accepted; any other choice falls back to Neutre, and OnChanged reprices the spell.
                if (_elementRestreint != -1 && val != 0 && val != _elementRestreint)
                {
                    // A refused element always falls back to Neutre.
                    dropdownElement.SetValueWithoutNotify(0);
                }
                // Updated after the possible fallback, so a refused choice shows the Neutre icon.
                MajIconeElement();
                OnChanged?.Invoke();
            });
            MajIconeElement();
        }

        // Durée — slider entier 1..300 + InputField, affiché pour Dégâts/Soins/Alteration
        if (sliderDuree != null)
        {
            // Whole seconds 1…300, starting at 10 to match _duree and the 10 s reference in
            // FacteurMana, so a new row's duration factor is 1.
            sliderDuree.minValue = 1f;
            sliderDuree.maxValue = 300f;
            sliderDuree.wholeNumbers = true;
            sliderDuree.SetValueWithoutNotify(10f);
            sliderDuree.onValueChanged.AddListener(OnDureeSliderChange);
        }
        if (inputDuree != null)
        {
            // Only end of edit is handled, so partial typing never changes _duree.
            inputDuree.SetTextWithoutNotify("10");
            inputDuree.onEndEdit.AddListener(OnDureeInputChange);
        }

        // Altération
        if (dropdownAlteration != null)
        {
            // Ten options, more than the effect dropdown has. Its listener refreshes the icon and
            // raises OnChanged through RafraichirMana, and VersData stores the position as
            // alterationTypeIndex.
            dropdownAlteration.ClearOptions();
            dropdownAlteration.AddOptions(new System.Collections.Generic.List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData("Dégâts",                 iconConfig?.iconDegats,           Color.white),
                new TMP_Dropdown.OptionData("Dégâts sur la durée",    iconConfig?.iconDegatsParSeconde, Color.white),
                new TMP_Dropdown.OptionData("Soins",                  iconConfig?.iconSoins,            Color.white),
                new TMP_Dropdown.OptionData("Soins sur la durée",     iconConfig?.iconSoinsParSeconde,  Color.white),
                new TMP_Dropdown.OptionData("Bouclier de soins",      iconConfig?.iconBouclierSoins,    Color.white),
                new TMP_Dropdown.OptionData("Absorption de soins",    iconConfig?.iconAbsorptionSoins,  Color.white),
                new TMP_Dropdown.OptionData("Altérations",            iconConfig?.iconAmelioration,     Color.white),
                new TMP_Dropdown.OptionData("Déplacement",            iconConfig?.iconDeplacement,      Color.white),
                new TMP_Dropdown.OptionData("Contrôle",               iconConfig?.iconControle,         Color.white),
                new TMP_Dropdown.OptionData("Statistique",            iconConfig?.iconStatistique,      Color.white),
            });
            dropdownAlteration.onValueChanged.AddListener(_ =>
            {
                MajIconeAlteration();
                RafraichirMana();
            });
            MajIconeAlteration();
        }

        // Filtres Altération — Catégorie (Toutes/Physique/Magique)
        if (dropdownAlterationCategorie != null)
        {
            // "Toutes" sits at 0, so Physique and Magique are 1 and 2 here, one higher than in
            // dropdownCategorie; value 0 means no category filter.
            dropdownAlterationCategorie.ClearOptions();
            dropdownAlterationCategorie.AddOptions(new System.Collections.Generic.List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData("Toutes",   iconConfig?.iconToutes,   Color.white),
                new TMP_Dropdown.OptionData("Physique", iconConfig?.iconPhysique, Color.white),
                new TMP_Dropdown.OptionData("Magique",  iconConfig?.iconMagique,  Color.white),
            });
            // Changing the filter category rebuilds the sub-category filter list, which returns
            // the sub-category filter to "Toutes".
            dropdownAlterationCategorie.onValueChanged.AddListener(_ =>
            {
                MajIconeAlterationCategorie();
                RepopulerSousCategorieAlteration();
                MajVisibiliteAlterationFiltres();
                OnChanged?.Invoke();
            });
            MajIconeAlterationCategorie();
        }

        // Filtres Altération — Élément (Tous + 7 éléments)
        if (dropdownAlterationElement != null)
        {
            // "Tous" sits at 0, so element n of the main list is n+1 here;
            // MajIconeAlterationElement subtracts one.
            dropdownAlterationElement.ClearOptions();
            dropdownAlterationElement.AddOptions(new System.Collections.Generic.List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData("Tous",     iconConfig?.iconToutes,  Color.white),
                new TMP_Dropdown.OptionData("Neutre",   iconConfig?.iconNeutre,  Color.white),
                new TMP_Dropdown.OptionData("Feu",      iconConfig?.iconFeu,     Color.white),
                new TMP_Dropdown.OptionData("Eau",      iconConfig?.iconEau,     Color.white),
                new TMP_Dropdown.OptionData("Terre",    iconConfig?.iconTerre,   Color.white),
                new TMP_Dropdown.OptionData("Vent",     iconConfig?.iconVent,    Color.white),
                new TMP_Dropdown.OptionData("Ombre",    iconConfig?.iconOmbre,   Color.white),
                new TMP_Dropdown.OptionData("Lumière",  iconConfig?.iconLumiere, Color.white),
            });
            dropdownAlterationElement.onValueChanged.AddListener(_ =>
            {
                MajIconeAlterationElement();
                OnChanged?.Invoke();
            });
            MajIconeAlterationElement();
        }

        // Initialiser les sous-catégories des Alterations (indépendantes)
        RepopulerSousCategorieAlteration(notify: false);
        // Shows the sub-category filter for now; MajVisibiliteAlteration at the end of Awake hides
        // it again unless Amelioration is selected.
        MajVisibiliteAlterationFiltres();

        // Peuple le 2e dropdown (Sous-catégorie) en fonction de la catégorie initiale.
        MajIconeCategorie();
        // notify is false so setup steps do not raise OnChanged.
        RepopulerSousCategorie(notify: false);
        MajVisibiliteSousCategorie();
        MajVisibiliteDuree();
        MajVisibiliteAlteration();
    }

    /// <summary>
    /// Peuple le 2e dropdown selon la Catégorie choisie :
    ///   Physique (index 0) : Saignement, Poison, Maladie.
    ///   Magique  (index 1) : Magie, Malédictions, Maladie.
    /// Notifie OnChanged pour répercuter immédiatement sur le Sort.
    /// </summary>
    private void RepopulerSousCategorie(bool notify = true)
    {
        // Without a sub-category dropdown there is nothing to fill, and later callers tolerate
        // that.
        if (dropdownSousCategorie == null) return;
        // A missing category dropdown is treated as Physique here.
        dropdownSousCategorie.ClearOptions();

        // Physique (index 0) ou pas de dropdown catégorie
        if (dropdownCategorie == null || dropdownCategorie.value == 0)
        {
            dropdownSousCategorie.AddOptions(new System.Collections.Generic.List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData("Saignement", iconConfig?.iconSaignement,       Color.white),
                new TMP_Dropdown.OptionData("Poison",     iconConfig?.iconPoison,           Color.white),
                new TMP_Dropdown.OptionData("Maladie",    iconConfig?.iconMaladiePhysique,  Color.white),
            });
        }
        else
        {
            dropdownSousCategorie.AddOptions(new System.Collections.Generic.List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData("Magie",        iconConfig?.iconMagie,             Color.white),
                new TMP_Dropdown.OptionData("Malédictions", iconConfig?.iconMaledictions,      Color.white),
                new TMP_Dropdown.OptionData("Maladie",      iconConfig?.iconMaladieMagique,    Color.white),
            });
        }

        // Every rebuild resets the selection to the first entry; Charger(SpellEffetData) applies
        // the stored index only after this call.
        dropdownSousCategorie.SetValueWithoutNotify(0);
        // Listeners are cleared before one is added, so repeated rebuilds leave exactly one
        // handler.
        dropdownSousCategorie.onValueChanged.RemoveAllListeners();
        dropdownSousCategorie.onValueChanged.AddListener(_ =>
        {
            MajIconeSousCategorie();
            OnChanged?.Invoke();
        });
        MajIconeSousCategorie();
        // May at once replace the list with "Direct" for physical Degats; otherwise
        // MajNomMalediction renames the entries for the effect's sense.
        MajVisibiliteSousCategorie();
        MajNomMalediction();
        if (notify) OnChanged?.Invoke();
    }

    /// <summary>
    /// Pour l'effet Dégâts en Physique : force "Direct" dans la sous-catégorie.
    /// Le dropdown sous-catégorie est gelé. Hors de ce cas, il retrouve sa liste normale
    /// et reste interactif.
    /// </summary>
    private void MajVisibiliteSousCategorie()
    {
        if (dropdownSousCategorie == null) return;

        // Requires Physique and Degats; with no category dropdown the nullable comparison is
        // false, so Direct is never forced.
        bool forceDirect = (dropdownCategorie?.value == 0) && EffetActuel == EffectType.Degats;

        if (forceDirect)
        {
            dropdownSousCategorie.ClearOptions();
            dropdownSousCategorie.AddOptions(new System.Collections.Generic.List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData("Direct", iconConfig?.iconDirect, Color.white),
            });
            // Set silently and locked, so the user cannot leave "Direct" while physical Degats is
            // chosen.
            dropdownSousCategorie.SetValueWithoutNotify(0);
            dropdownSousCategorie.interactable = false;
            if (iconSousCategorie != null)
            {
                iconSousCategorie.sprite = iconConfig?.iconDirect;
                // The icon is hidden when no Direct sprite is configured.
                iconSousCategorie.enabled = iconConfig?.iconDirect != null;
            }
        }
        else
        {
            dropdownSousCategorie.interactable = true;
            if (iconSousCategorie != null) iconSousCategorie.enabled = true;
            // A single "Direct" entry marks the locked list, so leaving that case rebuilds the
            // normal list. The rebuilt list has three entries, so the nested call back into this
            // method stops there.
            if (dropdownSousCategorie.options.Count == 1 &&
                dropdownSousCategorie.options[0].text == "Direct")
                RepopulerSousCategorie(notify: false);
        }
    }

    /// <summary>
    /// Renomme les sous-catégories selon le sens de l'effet.
    /// Effets "bénéfiques" : Soins, SoinsParSeconde, BouclierSoins,
    /// Amelioration de valeur positive ou nulle.
    /// Physique : Saignement/Poison/Maladie ⇄ Coagulation/Antidote/Pureté.
    /// Magique  : Malédictions/Maladie ⇄ Bénédiction/Pureté.
    /// </summary>
    private void MajNomMalediction()
    {
        if (dropdownSousCategorie == null) return;

        // Amelioration at exactly 0 counts as beneficial, which is the value ConfigurerSlider
        // gives it. Degats, DegatsParSeconde, AbsorptionSoins and Deplacement always keep the
        // harmful names.
        bool benefique = EffetActuel == EffectType.Soins
                      || EffetActuel == EffectType.SoinsParSeconde
                      || EffetActuel == EffectType.BouclierSoins
                      || (EffetActuel == EffectType.Amelioration && ValeurActuelle >= 0f);

        // Physique : les trois options sont renommées
        if (dropdownCategorie?.value == 0)
        {
            // The "Direct" list has one entry, so renaming is skipped while it is shown.
            if (dropdownSousCategorie.options.Count < 3) return;
            dropdownSousCategorie.options[0].text = benefique ? "Coagulation" : "Saignement";
            dropdownSousCategorie.options[1].text = benefique ? "Antidote" : "Poison";
            dropdownSousCategorie.options[2].text = benefique ? "Pureté" : "Maladie";
        }
        else
        {
            // In Magique only entries 1 and 2 are renamed; "Magie" at 0 keeps its name.
            if (dropdownSousCategorie.options.Count < 3) return;
            // Mise à jour du texte de l'option 1 (Malédictions/Bénédictions)
            dropdownSousCategorie.options[1].text = benefique ? "Bénédiction" : "Malédictions";
            dropdownSousCategorie.options[2].text = benefique ? "Pureté" : "Maladie";
        }
        // Makes the caption show the renamed text of the current selection without changing its
        // value.
        dropdownSousCategorie.RefreshShownValue();
    }

    /// <summary>
    /// Les contrôles et filtres d'Altération ne s'affichent que pour l'effet Amelioration ;
    /// la hauteur du panneau s'adapte en conséquence.
    /// </summary>
    private void MajVisibiliteAlteration()
    {
        // Le conteneur Altération : tombe en fallback sur le dropdown lui-même.
        GameObject conteneurAltGo = conteneurAlteration != null
            ? conteneurAlteration
            : dropdownAlteration?.gameObject;

        // The altered-effect picker is shown only while Amelioration is chosen.
        if (conteneurAltGo != null) conteneurAltGo.SetActive(EstAlteration);

        if (titreAlteration != null)
            titreAlteration.SetActive(EstAlteration);

        // Same fallback to the dropdown's own GameObject for the category and element filters.
        GameObject conteneurCatGo = conteneurAlterationCategorie != null ? conteneurAlterationCategorie : dropdownAlterationCategorie?.gameObject;
        GameObject conteneurElmGo = conteneurAlterationElement != null ? conteneurAlterationElement : dropdownAlterationElement?.gameObject;
        if (conteneurCatGo != null) conteneurCatGo.SetActive(EstAlteration);
        if (conteneurElmGo != null) conteneurElmGo.SetActive(EstAlteration);

        // Le conteneur de filtres (sous-catégorie Alteration) apparaît seulement pour Alteration
        if (EstAlteration)
        {
            // The sub-category filter is shown through MajVisibiliteAlterationFiltres only for
            // Amelioration and hidden directly otherwise.
            MajVisibiliteAlterationFiltres();
        }
        else
        {
            GameObject conteneurSubGo = conteneurAlterationSousCategorie != null ? conteneurAlterationSousCategorie : dropdownAlterationSousCategorie?.gameObject;
            if (conteneurSubGo != null) conteneurSubGo.SetActive(false);
        }

        // ── Catégorie / Sous-catégorie ──────────────────────────────────────
        // Altération → forcer Magique (index 1) et verrouiller ; sinon déverrouiller
        if (dropdownCategorie != null)
        {
            if (EstAlteration)
            {
                // A silent set does not fire the category listener, so the sub-category list is
                // rebuilt here by hand. The step is skipped when Magique is already chosen, which
                // keeps the chosen sub-category.
                if (dropdownCategorie.value != 1)
                {
                    dropdownCategorie.SetValueWithoutNotify(1);
                    RepopulerSousCategorie(notify: false);
                }
                dropdownCategorie.interactable = false;
            }
            else
            {
                // Leaving Amelioration unlocks the dropdown but keeps Magique selected.
                dropdownCategorie.interactable = true;
            }
        }

        // ── Redimensionnement du panneau ─────────────────────────────────────
        if (_rt != null)
        {
            // The height changes by the difference between the two configured heights.
            float ancienneHauteur = _rt.sizeDelta.y;
            float nouvelleHauteur = EstAlteration ? hauteurAlteration : hauteurNormale;
            float delta = nouvelleHauteur - ancienneHauteur;
            _rt.sizeDelta = new Vector2(_rt.sizeDelta.x, nouvelleHauteur);
            // Shifting by −delta × (1 − pivot.y) keeps the top edge fixed. With pivot.y 0.5 and
            // 230 → 410, delta is 180 and the panel moves down 90; with pivot.y 1 it does not
            // move.
            _rt.anchoredPosition += new Vector2(0f, -delta * (1f - _rt.pivot.y));
            // The optional neon frame is rebuilt to match the new size.
            _neon?.BuildFrame();

            // Reconstruit le layout du parent immédiatement pour que la position des panneaux
            // soit mise à jour sans attendre la frame suivante.
            if (_rt.parent is RectTransform parentRt)
                LayoutRebuilder.ForceRebuildLayoutImmediate(parentRt);
        }
    }

    // ── Durée ─────────────────────────────────────────────────────────────────

    private void MajVisibiliteDuree()
    {
        // Same rule as FacteurMana, so the controls show exactly when duration affects the cost.
        bool afficher = NecessiteDuree(EffetActuel);
        if (graphiqueDuree != null) graphiqueDuree.SetActive(afficher);
        if (titreValeurDuree != null) titreValeurDuree.SetActive(afficher);
        if (conteneurDuree != null) conteneurDuree.SetActive(afficher);
        else
        {
            if (sliderDuree != null) sliderDuree.gameObject.SetActive(afficher);
            if (inputDuree != null) inputDuree.gameObject.SetActive(afficher);
        }
    }

    private void OnDureeSliderChange(float val)
    {
        // The slider holds whole numbers, so _duree always stores an integer here.
        _duree = Mathf.RoundToInt(val);
        if (inputDuree != null)
            inputDuree.SetTextWithoutNotify(_duree.ToString());
        RafraichirMana();
    }

    private void OnDureeInputChange(string texte)
    {
        // Unparsable text is ignored and the previous duration stays in effect.
        if (!float.TryParse(texte, out float val)) return;
        // 0.4 rounds to 0 and clamps to 1; 750 clamps to 300.
        _duree = Mathf.Clamp(Mathf.RoundToInt(val), 1, 300);
        if (sliderDuree != null)
            sliderDuree.SetValueWithoutNotify(_duree);
        // The field is rewritten with the clamped value one frame later through the coroutine.
        StartCoroutine(CorrigerTexteDuree(_duree.ToString()));
        RafraichirMana();
    }

    private System.Collections.IEnumerator CorrigerTexteDuree(string texte)
    {
        // Waits one frame before writing the text.
        yield return null;
        if (inputDuree != null) inputDuree.text = texte;
    }

    private void MajIconeCategorie()
    {
        if (iconCategorie == null || iconConfig == null || dropdownCategorie == null) return;
        // Category 0 shows the Physique icon; any other value shows Magique.
        Sprite sprite = dropdownCategorie.value == 0 ? iconConfig.iconPhysique : iconConfig.iconMagique;
        iconCategorie.sprite = sprite;
        iconCategorie.enabled = sprite != null;
    }

    private void MajTitreEffet()
    {
        if (titreEffet == null || dropdownEffet == null) return;
        // The title follows the option at the current dropdown position. The parent cast requires
        // a RectTransform parent, otherwise it throws.
        titreEffet.text = "Effet : " + dropdownEffet.options[dropdownEffet.value].text;
        // Force le recalcul synchrone du layout pour que titreValeurEffet soit correctement
        // repositionné immédiatement (sans attendre la frame suivante).
        LayoutRebuilder.ForceRebuildLayoutImmediate(
            (RectTransform)titreEffet.transform.parent);

        if (titreValeurEffet != null)
        {
            // Drops the " sur la durée" suffix, so "Dégâts sur la durée" reads "Dégâts" above the
            // value slider.
            titreValeurEffet.text = dropdownEffet.options[dropdownEffet.value].text.Replace(" sur la durée", "");
        }
    }

    private void MajIconeEffet()
    {
        if (iconEffet == null || iconConfig == null) return;
        // The icon is hidden when the config has no sprite for this effect.
        Sprite sprite = iconConfig.GetEffetSprite(EffetActuel);
        iconEffet.sprite = sprite;
        iconEffet.enabled = sprite != null;
    }

    private void MajIconeSousCategorie()
    {
        if (iconSousCategorie == null || iconConfig == null || dropdownSousCategorie == null) return;
        // A missing category dropdown counts as Physique (0).
        int cat = dropdownCategorie != null ? dropdownCategorie.value : 0;
        int sousIdx = dropdownSousCategorie.value;
        Sprite sprite = iconConfig.GetSousCategorieSprite(cat, sousIdx);
        iconSousCategorie.sprite = sprite;
        iconSousCategorie.enabled = sprite != null;
    }

    private void MajIconeElement()
    {
        if (iconElement == null || iconConfig == null || dropdownElement == null) return;
        Sprite sprite = iconConfig.GetElementSprite(dropdownElement.value);
        iconElement.sprite = sprite;
        iconElement.enabled = sprite != null;
    }

    private void MajIconeAlteration()
    {
        if (iconAlteration == null || dropdownAlteration == null) return;
        // Uses the option's own image, so this icon follows the dropdown even though it never
        // reads iconConfig.
        Sprite sprite = dropdownAlteration.options[dropdownAlteration.value].image;
        iconAlteration.sprite = sprite;
        iconAlteration.enabled = sprite != null;
    }

    private void MajIconeAlterationCategorie()
    {
        if (iconAlterationCategorie == null || iconConfig == null || dropdownAlterationCategorie == null) return;
        // Filter category 1 is Physique, 2 is Magique, and 0 or anything else is "Toutes".
        Sprite sprite = dropdownAlterationCategorie.value switch
        {
            1 => iconConfig.iconPhysique,
            2 => iconConfig.iconMagique,
            _ => iconConfig.iconToutes,
        };
        iconAlterationCategorie.sprite = sprite;
        iconAlterationCategorie.enabled = sprite != null;
    }

    private void MajIconeAlterationSousCategorie()
    {
        if (iconAlterationSousCategorie == null || iconConfig == null || dropdownAlterationSousCategorie == null) return;
        // A missing filter-category dropdown counts as Physique (1).
        int cat = dropdownAlterationCategorie != null ? dropdownAlterationCategorie.value : 1;
        int subIdx = dropdownAlterationSousCategorie.value;
        Sprite sprite;
        // Index 0 is always "Toutes". In the "Toutes" list the only other entry is Maladie, so it
        // gets the physical disease icon. Otherwise both indices shift down by one onto the main
        // table: filter Physique (1) with Poison (2) reads category 0, entry 1.
        if (subIdx == 0) 
            sprite = iconConfig.iconToutes;
        else if (cat == 0) // Toutes
            sprite = iconConfig.iconMaladiePhysique;
        else // Physique (1) / Magique (2)
            sprite = iconConfig.GetSousCategorieSprite(cat - 1, subIdx - 1);
        iconAlterationSousCategorie.sprite = sprite;
        iconAlterationSousCategorie.enabled = sprite != null;
    }

    private void MajIconeAlterationElement()
    {
        if (iconAlterationElement == null || iconConfig == null || dropdownAlterationElement == null) return;
        // Removes the "Tous" offset: filter 3 (Eau) reads element sprite 2, which is Eau in the
        // main list.
        Sprite sprite = dropdownAlterationElement.value == 0 ? iconConfig.iconToutes : iconConfig.GetElementSprite(dropdownAlterationElement.value - 1);
        iconAlterationElement.sprite = sprite;
        iconAlterationElement.enabled = sprite != null;
    }

    private void RepopulerSousCategorieAlteration(bool notify = true)
    {
        if (dropdownAlterationSousCategorie == null) return;
        dropdownAlterationSousCategorie.ClearOptions();
        // Listeners are cleared so the handler added below is the only one after repeated
        // rebuilds.
        dropdownAlterationSousCategorie.onValueChanged.RemoveAllListeners();

        // A missing filter-category dropdown yields the "Toutes" list.
        int cat = dropdownAlterationCategorie != null ? dropdownAlterationCategorie.value : 0;
        // Every list starts with "Toutes", so value 0 always means no sub-category filter in
        // MultiplicateurSpecificite.
        if (cat == 0) // Toutes (0)
        {
            dropdownAlterationSousCategorie.AddOptions(new System.Collections.Generic.List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData("Toutes",   iconConfig?.iconToutes,          Color.white),
                new TMP_Dropdown.OptionData("Maladie",  iconConfig?.iconMaladiePhysique, Color.white),
            });
            dropdownAlterationSousCategorie.interactable = true;
        }
        else if (cat == 1) // Physique
        {
            dropdownAlterationSousCategorie.AddOptions(new System.Collections.Generic.List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData("Toutes",      iconConfig?.iconToutes,          Color.white),
                new TMP_Dropdown.OptionData("Saignement",  iconConfig?.iconSaignement,      Color.white),
                new TMP_Dropdown.OptionData("Poison",      iconConfig?.iconPoison,          Color.white),
                new TMP_Dropdown.OptionData("Maladie",     iconConfig?.iconMaladiePhysique, Color.white),
            });
            dropdownAlterationSousCategorie.interactable = true;
        }
        else // Magique (2)
        {
            dropdownAlterationSousCategorie.AddOptions(new System.Collections.Generic.List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData("Toutes",       iconConfig?.iconToutes,          Color.white),
                new TMP_Dropdown.OptionData("Magie",        iconConfig?.iconMagie,           Color.white),
                new TMP_Dropdown.OptionData("Malédictions", iconConfig?.iconMaledictions,    Color.white),
                new TMP_Dropdown.OptionData("Maladie",      iconConfig?.iconMaladieMagique,  Color.white),
            });
            dropdownAlterationSousCategorie.interactable = true;
        }

        // Each rebuild returns the filter to "Toutes"; Charger(SpellEffetData) applies the stored
        // index afterwards.
        dropdownAlterationSousCategorie.SetValueWithoutNotify(0);
        dropdownAlterationSousCategorie.onValueChanged.AddListener(_ =>
        {
            MajIconeAlterationSousCategorie();
            OnChanged?.Invoke();
        });
        MajIconeAlterationSousCategorie();
        // notify is false during Awake and loading, so only user category changes raise OnChanged
        // from here.
        if (notify) OnChanged?.Invoke();
    }

    private void MajVisibiliteAlterationFiltres()
    {
        GameObject conteneurSubGo = conteneurAlterationSousCategorie != null ? conteneurAlterationSousCategorie : dropdownAlterationSousCategorie?.gameObject;
        // Only ever shows the container; hiding it is left to MajVisibiliteAlteration.
        if (conteneurSubGo != null) conteneurSubGo.SetActive(true);
    }

    /// <summary>
    /// Multiplicateur de spécificité (Alteration uniquement) :
    /// - Aucun filtre de catégorie : 100% (×1.0)
    /// - Catégorie seule : 70% (×0.7)
    /// - Catégorie + sous-catégorie : 50% (×0.5)
    /// - Les trois filtres actifs (cible isolée) : 30% (×0.3)
    /// </summary>
    private float MultiplicateurSpecificite()
    {
        // Only Amelioration is affected; every other effect keeps ×1.
        if (!EstAlteration) return 1f;

        // Value 0 ("Toutes"/"Tous") counts as no filter.
        bool catActive = dropdownAlterationCategorie != null && dropdownAlterationCategorie.value > 0;
        bool subActive = dropdownAlterationSousCategorie != null && dropdownAlterationSousCategorie.value > 0;
        bool eltActive = dropdownAlterationElement != null && dropdownAlterationElement.value > 0;

        // Sub-category and element filters count only on top of a category. Category plus element
        // without a sub-category gives 0.7; an element or sub-category alone gives 1.
        if (catActive && subActive && eltActive) return 0.30f; // Cible isolée
        if (catActive && subActive) return 0.50f; // Combo catégorie + sous-catégorie
        if (catActive) return 0.70f; // Seule catégorie

        return 1f; // Aucun filtre de catégorie (100%)
    }

    // ── Slider ↔ Input ────────────────────────────────────────────────────────

    private void OnSliderChange(float normalise)
    {
        if (EstAlteration)
        {
            // With the −1…1 range, a position of −0.35 gives −35.
            ValeurActuelle = Mathf.RoundToInt(normalise * 100f);
        }
        else
        {
            // Position 0.5 gives exponent 2.5, so 10^2.5 ≈ 316.23 rounds to 316; positions 0 and 1
            // give 10 and 10000.
            float exponent = Mathf.Lerp(LOG_MIN, LOG_MAX, normalise);
            ValeurActuelle = Mathf.RoundToInt(Mathf.Pow(10f, exponent));
        }

        // Silent update, so the field's end-of-edit handler does not run again.
        inputValeur.SetTextWithoutNotify(ValeurActuelle.ToString());
        RafraichirMana();
    }

    private void OnInputChange(string texte)
    {
        // Unparsable text is ignored, leaving the value unchanged.
        if (!float.TryParse(texte, out float val)) return;

        if (EstAlteration)
        {
            // Altération: 250 clamps to 100 and sets the slider to 1; −37.6 becomes −38 and sets
            // it to −0.38.
            ValeurActuelle = Mathf.Clamp(Mathf.RoundToInt(val), -100, 100);
            slider.SetValueWithoutNotify(ValeurActuelle / 100f);
        }
        else
        {
            // Other effects: 5 becomes 10 and sets the slider to 0; 316 gives log10 ≈ 2.4997, so
            // the slider sits at ≈ 0.4999.
            ValeurActuelle = Mathf.Clamp(Mathf.Round(val), 10f, 10000f);
            float positionSlider = (Mathf.Log10(ValeurActuelle) - LOG_MIN) / (LOG_MAX - LOG_MIN);
            slider.SetValueWithoutNotify(positionSlider);
        }

        // Anti-saisie caractère par caractère : attendre la frame suivante pour corriger
        StartCoroutine(CorrigerTexte(ValeurActuelle.ToString()));
        // Raises OnChanged with the clamped value right away, before the field text is corrected.
        RafraichirMana();
    }

    private System.Collections.IEnumerator CorrigerTexte(string texte)
    {
        // Waits one frame, then writes the corrected text into the field.
        yield return null;
        inputValeur.text = texte;
    }

    /// <summary>
    /// Restaure un (type, valeur) depuis un sort sauvegardé : pose le dropdown et
    /// remappe le slider en cohérence (mapping log inverse de OnSliderChange).
    /// </summary>
    public void Charger(EffectType type, float valeur)
    {
        // Saved Affaiblissement effects load as Amelioration.
        if (type == EffectType.Affaiblissement) type = EffectType.Amelioration;
        // A type absent from the table gives −1, so the dropdown falls back to position 0
        // (Degats).
        int idx = Array.IndexOf(_dropdownVersEffet, type);
        dropdownEffet.SetValueWithoutNotify(idx >= 0 ? idx : 0);
        MajIconeEffet();

        // The slider branch follows the passed type. Amelioration gets the −1…1 range and a
        // rounded value clamped to ±100.
        if (type == EffectType.Amelioration)
        {
            slider.minValue = -1f;
            slider.maxValue = 1f;
            ValeurActuelle = Mathf.Clamp(Mathf.RoundToInt(valeur), -100, 100);
            slider.SetValueWithoutNotify(ValeurActuelle / 100f);
        }
        else
        {
            slider.minValue = 0f;
            slider.maxValue = 1f;
            // Clamped but not rounded here, so 12.5 stays 12.5 with the slider near 0.032.
            ValeurActuelle = Mathf.Clamp(valeur, 10f, 10000f);
            float positionSlider = (Mathf.Log10(ValeurActuelle) - LOG_MIN) / (LOG_MAX - LOG_MIN);
            slider.SetValueWithoutNotify(positionSlider);
        }

        // No OnChanged and no visibility update here; Charger(SpellEffetData) runs those steps
        // itself afterwards.
        inputValeur.SetTextWithoutNotify(ValeurActuelle.ToString());
    }

    private void ConfigurerSlider()
    {
        // Runs on every effect change and discards the previous value: Amelioration restarts at 0
        // on the centred slider, the others at 10 with the slider at 0.
        if (EstAlteration)
        {
            slider.minValue = -1f;
            slider.maxValue = 1f;
            ValeurActuelle  = 0f;
            slider.SetValueWithoutNotify(0f);
            inputValeur.SetTextWithoutNotify("0");
        }
        else
        {
            slider.minValue = 0f;
            slider.maxValue = 1f;
            ValeurActuelle  = 10f;
            slider.SetValueWithoutNotify(0f);
            inputValeur.SetTextWithoutNotify("10");
        }
    }

    // ── Mana ──────────────────────────────────────────────────────────────────

    public void AfficherMana(float mana) => texteMana.text = SpellForgeUI.FormatMana(mana);

    /// <summary>Recalcule l'affichage local et notifie le sort que la valeur a changé.</summary>
    private void RafraichirMana()
    {
        // The rename comes first, because a value crossing 0 flips Amelioration between beneficial
        // and harmful names; then the owner is notified.
        MajNomMalediction();
        OnChanged?.Invoke();
    }

    /// <summary>
    /// Restreint l'élément : seuls Neutre et l'élément autorisé restent sélectionnables.
    /// Si l'élément courant est interdit, bascule sur Neutre.
    /// </summary>
    public void SetRestrictionElement(int elementAutorise)
    {
        // −1 lifts the restriction; the stored value is also checked by the element dropdown's
        // listener on later user choices.
        _elementRestreint = elementAutorise;
        if (dropdownElement == null) return;
        // S'assurer que la valeur courante est dans le filtre
        if (elementAutorise != -1 && dropdownElement.value != 0 && dropdownElement.value != elementAutorise)
        {
            // Set silently, so no OnChanged is raised from here.
            dropdownElement.SetValueWithoutNotify(0);
            MajIconeElement();
        }
    }

    /// <summary>
    /// The button and its container are toggled together.
    /// </summary>
    public void SetSupprimable(bool v)
    {
        boutonSupprimer?.gameObject.SetActive(v);
        conteneurSupprimer?.SetActive(v);
    }

    /// <summary>
    /// Icône effective de la ligne (élément choisi » sous-catégorie » catégorie » type d'effet).
    /// En Altération : élément filtré » sous-catégorie filtrée » catégorie filtrée » icône Altération.
    /// </summary>
    public Sprite IconeFallback()
    {
        // Filter icons count only when the filter is set, in order element, sub-category,
        // category; their sprites are the ones the Maj* methods already placed.
        if (EstAlteration)
        {
            if (dropdownAlterationElement != null && dropdownAlterationElement.value != 0 && iconAlterationElement != null)
                return iconAlterationElement.sprite;
            if (dropdownAlterationSousCategorie != null && dropdownAlterationSousCategorie.value != 0 && iconAlterationSousCategorie != null)
                return iconAlterationSousCategorie.sprite;
            if (dropdownAlterationCategorie != null && dropdownAlterationCategorie.value != 0 && iconAlterationCategorie != null)
                return iconAlterationCategorie.sprite;
            return iconAlteration != null ? iconAlteration.sprite : null;
        }
        // The element counts only when it is not Neutre.
        if (dropdownElement != null && dropdownElement.value != 0 && iconElement != null)
            return iconElement.sprite;
        // Sub-category and category count whenever a sprite is present, so a category icon takes
        // precedence over the effect icon.
        if (iconSousCategorie != null && iconSousCategorie.sprite != null) return iconSousCategorie.sprite;
        if (iconCategorie != null && iconCategorie.sprite != null) return iconCategorie.sprite;
        return iconEffet != null ? iconEffet.sprite : null;
    }

    // ── Persistance ───────────────────────────────────────────────────────────

    /// <summary>Sérialise l'IHM courante en SpellEffetData.</summary>
    public SpellEffetData VersData() => new SpellEffetData
    {
        effectType               = (int)EffetActuel,
        effectValue              = ValeurActuelle,
        duration                 = NecessiteDuree(EffetActuel) ? _duree : 0f,
        categorieIndex           = dropdownCategorie != null ? dropdownCategorie.value : 0,
        sousCategorieIndex       = dropdownSousCategorie != null ? dropdownSousCategorie.value : 0,
        elementIndex             = dropdownElement != null ? dropdownElement.value : 0,
        alterationTypeIndex      = dropdownAlteration != null ? dropdownAlteration.value : 0,
        alterationCategorieIndex = dropdownAlterationCategorie != null ? dropdownAlterationCategorie.value : 0,
        alterationSousCategorieIndex = dropdownAlterationSousCategorie != null ? dropdownAlterationSousCategorie.value : 0,
        alterationElementIndex   = dropdownAlterationElement != null ? dropdownAlterationElement.value : 0,
    };

    /// <summary>Recharge l'IHM depuis un SpellEffetData.</summary>
    public void Charger(SpellEffetData data)
    {
        // The signed Altération value is passed through as is; any other type is raised to the
        // slider floor of 10.
        float valeur = (EffectType)data.effectType == EffectType.Amelioration ? data.effectValue :
                       (data.effectValue >= 10f ? data.effectValue : 10f);
        // The value is then clamped again by Charger(type, valeur): 0 becomes 10, and an
        // Amelioration value of 150 becomes 100.
        Charger((EffectType)data.effectType, valeur);

        // Set silently, then the sub-category list is rebuilt for this category, which resets it
        // to 0; the stored sub-category index is applied only after that.
        if (dropdownCategorie != null)
            dropdownCategorie.SetValueWithoutNotify(data.categorieIndex);
        MajIconeCategorie();
        RepopulerSousCategorie(notify: false);

        if (dropdownSousCategorie != null)
            dropdownSousCategorie.SetValueWithoutNotify(data.sousCategorieIndex);

        if (dropdownElement != null)
            dropdownElement.SetValueWithoutNotify(data.elementIndex);

        // VersData writes 0 for effects without duration; 0 or less loads as the default 10 s.
        _duree = data.duration > 0f ? data.duration : 10f;
        if (sliderDuree != null)
            sliderDuree.SetValueWithoutNotify(Mathf.Clamp(_duree, 1f, 300f));
        if (inputDuree != null)
            inputDuree.SetTextWithoutNotify(_duree.ToString());

        if (dropdownAlteration != null)
            dropdownAlteration.SetValueWithoutNotify(data.alterationTypeIndex);

        if (dropdownAlterationCategorie != null)
            dropdownAlterationCategorie.SetValueWithoutNotify(data.alterationCategorieIndex);
        // Rebuilt for the stored filter category before the stored sub-category filter index is
        // applied.
        RepopulerSousCategorieAlteration(notify: false);

        if (dropdownAlterationSousCategorie != null)
            dropdownAlterationSousCategorie.SetValueWithoutNotify(data.alterationSousCategorieIndex);

        if (dropdownAlterationElement != null)
            dropdownAlterationElement.SetValueWithoutNotify(data.alterationElementIndex);

        // The visibility updates come after every dropdown has been set.
        // MajVisibiliteSousCategorie may replace the list with "Direct" and its icon, so the
        // sub-category icon is set before it; MajVisibiliteAlteration may force Magique and
        // rebuild the sub-categories.
        MajIconeSousCategorie();
        MajVisibiliteSousCategorie();
        MajVisibiliteDuree();
        MajVisibiliteAlteration();
        MajVisibiliteAlterationFiltres();
        MajNomMalediction();
        MajIconeElement();
        MajIconeEffet();
        // Title and the remaining icons are refreshed last, once every dropdown holds its final
        // value.
        MajTitreEffet();
        MajIconeAlteration();
        MajIconeAlterationCategorie();
        MajIconeAlterationSousCategorie();
        MajIconeAlterationElement();
    }
}
