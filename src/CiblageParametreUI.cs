/*
 * Edits a spell's targeting through a faction dropdown, a mode dropdown (target count or area) and
 * one slider and text field that share Valeur. Faction and mode changes set three private flags,
 * which decide the visible rows and how FacteurMana is computed. Slider and field edits update
 * each other without notifying, and each user change raises OnChanged. Charger restores a saved
 * state without raising it.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Controle pour le parametre de ciblage.
/// Gere le dropdown de faction, le mode (nombre de cibles ou effet de zone) et la valeur.
/// </summary>
public class CiblageParametreUI : MonoBehaviour
{
    [Header("Références UI")]
    [SerializeField] TMP_Dropdown dropdownFaction;
    [SerializeField] TMP_Dropdown dropdownMode;
    [SerializeField] Slider slider;            // commun aux deux modes, borne change selon le mode
    [SerializeField] TMP_InputField inputValeur;     // commun aux deux modes
    [SerializeField] TMP_Text texteMana;
    [SerializeField] TMP_Text titreValeur;

    SpellForgeConfig config;

    /// <summary>
    /// Target count runs from 1 to 5 and area from 1 to 80. OnModeChange, OnInputChange and Charger
    /// all pick the pair from _estAOE.
    /// </summary>
    const float CIBLES_MIN = 1f;
    const float CIBLES_MAX = 5f;
    const float ZONE_MIN   = 1f;
    const float ZONE_MAX   = 80f;

    public event Action OnChanged;

    public int FactionIndex => dropdownFaction.value;
    public int  ModeIndex    => dropdownMode.value;
    public float Valeur      { get; private set; } = 1f;
    /// <summary>
    /// Worked example: with baseCiblage 2 and Valeur 4, log2(8) is 3, so the factor is 8, while
    /// Valeur 1 gives just baseCiblage. Everyone in area mode halves the distance to 1, here (8 +
    /// 1) / 2 = 4.5. Self always costs 1.
    /// </summary>
    public float FacteurMana
    {
        get
        {
            if (config == null || _estSelf) return 1f;
            float facteur = Mathf.Pow(config.baseCiblage, Mathf.Log(2f * Mathf.Max(1f, Valeur), 2f));
            return _estToutLeMonde && _estAOE ? (facteur + 1f) / 2f : facteur;
        }
    }

    bool _estToutLeMonde = false;
    bool _estAOE         = false;
    bool _estSelf        = true;

    // --- Cycle de vie --------------------------------------------------------

    void Awake()
    {
        config = GetComponentInParent<SpellForgeUI>()?.Config;

        dropdownFaction.ClearOptions();
        dropdownFaction.AddOptions(new System.Collections.Generic.List<string> { "Moi", "Allié", "Ennemi", "Tout le monde" });

        dropdownMode.ClearOptions();
        dropdownMode.AddOptions(new System.Collections.Generic.List<string> { "Nombre de cibles", "Effet de zone" });

        // Whole numbers hold in both modes, since OnModeChange only swaps the bounds.
        slider.wholeNumbers = true;
        slider.minValue     = CIBLES_MIN;
        slider.maxValue     = CIBLES_MAX;
        slider.SetValueWithoutNotify(1f);
        inputValeur.SetTextWithoutNotify("1");

        dropdownFaction.onValueChanged.AddListener(OnFactionChange);
        dropdownMode.onValueChanged.AddListener(OnModeChange);
        slider.onValueChanged.AddListener(OnSliderChange);
        inputValeur.onEndEdit.AddListener(OnInputChange);

        // Applies the initial self state, which hides the mode and value rows, and raises
        // OnChanged once.
        OnFactionChange(0);
    }

    // --- Gestion des evenements ----------------------------------------------

    void MajVisibilite()
    {
        // Mode / valeur visibles sauf pour self (index 0)
        bool cibleAutre = !_estSelf;
        // Hides each control's parent object rather than the control itself.
        dropdownMode.transform.parent.gameObject.SetActive(cibleAutre);
        slider.transform.parent.gameObject.SetActive(cibleAutre);
        inputValeur.transform.parent.gameObject.SetActive(cibleAutre);
        MajTitreValeur(cibleAutre);
    }

    void MajTitreValeur(bool visible)
    {
        if (titreValeur == null) return;
        titreValeur.gameObject.SetActive(visible);
        // The title reuses the label of the selected mode option.
        if (visible) titreValeur.text = dropdownMode.options[dropdownMode.value].text;
    }

    void OnFactionChange(int index)
    {
        // Indices 1 and 2 just clear both flags. Mode and Valeur are kept, so leaving self brings
        // back the last value.
        _estSelf        = index == 0;
        _estToutLeMonde = index == 3;
        MajVisibilite();
        RafraichirMana();
    }

    void OnModeChange(int index)
    {
        _estAOE = index == 1;
        // On change la borne du slider et on force la valeur min
        if (_estAOE)
        {
            slider.minValue = ZONE_MIN;
            slider.maxValue = ZONE_MAX;
        }
        else
        {
            slider.minValue = CIBLES_MIN;
            slider.maxValue = CIBLES_MAX;
        }
        // Switching mode always resets to the new minimum, so 4 targets becomes an area of 1 and
        // an old value never carries across ranges.
        Valeur = slider.minValue;
        slider.SetValueWithoutNotify(Valeur);
        inputValeur.SetTextWithoutNotify(((int)Valeur).ToString());
        MajVisibilite();
        RafraichirMana();
    }

    void OnSliderChange(float val)
    {
        Valeur = val;
        inputValeur.SetTextWithoutNotify(((int)Valeur).ToString());
        RafraichirMana();
    }

    void OnInputChange(string texte)
    {
        // Unparsable text returns early and leaves Valeur, the slider and the typed text as they
        // are.
        if (!float.TryParse(texte, out float val)) return;
        float min = _estAOE ? ZONE_MIN : CIBLES_MIN;
        float max = _estAOE ? ZONE_MAX : CIBLES_MAX;
        // Rounds before clamping: 7.6 in target mode rounds to 8 and clamps to 5.
        Valeur = Mathf.Clamp(Mathf.Round(val), min, max);
        slider.SetValueWithoutNotify(Valeur);
        // The corrected text is written one frame later. Setting text raises no onEndEdit, so
        // OnInputChange does not run again.
        StartCoroutine(CorrigerTexte(((int)Valeur).ToString()));
        RafraichirMana();
    }

    IEnumerator CorrigerTexte(string texte)
    {
        yield return null;
        inputValeur.text = texte;
    }

    // --- API publique --------------------------------------------------------

    public void Charger(int factionIndex, int modeIndex, float valeur)
    {
        // Sets both dropdowns without notifying and mirrors the flags by hand, so no handler runs
        // and OnChanged is not raised. The caller must refresh the mana itself.
        dropdownFaction.SetValueWithoutNotify(factionIndex);
        _estSelf        = factionIndex == 0;
        _estToutLeMonde = factionIndex == 3;
        dropdownMode.SetValueWithoutNotify(modeIndex);
        _estAOE = modeIndex == 1;

        // Self too: its hidden mode and value come back when the faction changes.
        float min = _estAOE ? ZONE_MIN : CIBLES_MIN;
        float max = _estAOE ? ZONE_MAX : CIBLES_MAX;
        slider.minValue = min;
        slider.maxValue = max;
        // Clamps without rounding: a saved area of 100 becomes 80, and 0 becomes 1.
        Valeur = Mathf.Clamp(valeur, min, max);
        slider.SetValueWithoutNotify(Valeur);
        inputValeur.SetTextWithoutNotify(((int)Valeur).ToString());

        MajVisibilite();
    }

    /// <summary>
    /// Affiche le cout en mana de ce parametre a cote du dropdown.
    /// </summary>
    public void AfficherMana(float mana) => texteMana.text = SpellForgeUI.FormatMana(mana);

    // --- Helpers -------------------------------------------------------------

    void RafraichirMana() => OnChanged?.Invoke();
}
