using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Controle pour le parametre de cast (Incantation, Canalisation, Instantane).
/// Gere le dropdown de type de cast et le slider de temps si applicable.
/// </summary>
public class CastParametreUI : MonoBehaviour
{
    [Header("Références UI")]
    [SerializeField] TMP_Dropdown dropdownCast;
    [SerializeField] Slider slider;
    [SerializeField] TMP_InputField inputValeur;
    [SerializeField] TMP_Text texteMana;
    [SerializeField] TMP_Text titreValeur;

    SpellForgeConfig config;

    const float CAST_MIN = 1f;
    const float CAST_MAX = 10f;

    public event Action OnChanged;
    /// <summary>
    /// Item order depends on the list built in Awake: 0 Incantation, 1 Canalisation, anything else
    /// Instant.
    /// </summary>
    public CastType CastActuel => dropdownCast.value switch
    {
        0 => CastType.Incantation,
        1 => CastType.Canalisation,
        _ => CastType.Instant,
    };
    /// <summary>
    /// An instant cast always costs the maximum multiplier. Other types scale inversely with cast time
    /// and are capped, for example base 4 and time 2 give 2 unless the cap is lower. Without a
    /// config the factor is 1.
    /// </summary>
    public float FacteurMana => config == null ? 1f
        : CastActuel == CastType.Instant ? config.maxCastMultiplier
        : Mathf.Min(config.castTimeBase / CastTime, config.maxCastMultiplier);
    public float CastTime { get; private set; } = 2f;

    // --- Cycle de vie --------------------------------------------------------

    void Awake()
    {
        // Config comes from the parent SpellForgeUI. If there is none, FacteurMana stays at 1.
        config = GetComponentInParent<SpellForgeUI>()?.Config;

        dropdownCast.ClearOptions();
        dropdownCast.AddOptions(new System.Collections.Generic.List<string> { "Incantation", "Canalisation", "Instantané" });

        slider.wholeNumbers = false;
        slider.minValue = CAST_MIN;
        slider.maxValue = CAST_MAX;
        // Matches the CastTime default of 2 so the slider, the text and the property agree at
        // start.
        slider.SetValueWithoutNotify(2f);
        inputValeur.SetTextWithoutNotify("2.0");

        dropdownCast.onValueChanged.AddListener(OnDropdownChange);
        slider.onValueChanged.AddListener(OnSliderChange);
        inputValeur.onEndEdit.AddListener(OnInputChange);
        // Called once by hand to apply visibility and notify the first mana value.
        OnDropdownChange(0);
    }

    // --- Gestion des evenements ----------------------------------------------

    void OnDropdownChange(int _)
    {
        bool actif = CastActuel != CastType.Instant;
        slider.gameObject.SetActive(actif);
        inputValeur.gameObject.SetActive(actif);
        MajTitreValeur(actif);
        RafraichirMana();
    }

    void MajTitreValeur(bool visible)
    {
        if (titreValeur == null) return;
        titreValeur.gameObject.SetActive(visible);
        // Only reached when visible, that is for Incantation and Canalisation.
        if (visible) titreValeur.text = CastActuel == CastType.Incantation ? "Temps d'Incantation" : "Temps de Canalisation";
    }

    void OnSliderChange(float val)
    {
        // Rounds to tenths, so 3.14 becomes 3.1. The slider's own range already keeps the value
        // within 1 to 10.
        CastTime = Mathf.Round(val * 10f) / 10f;
        inputValeur.SetTextWithoutNotify(CastTime.ToString("F1"));
        RafraichirMana();
    }

    void OnInputChange(string texte)
    {
        // Parses with the current culture, so "2,5" or "2.5" is accepted depending on the system
        // locale. Unparseable text keeps the previous value.
        if (!float.TryParse(texte, out float val)) return;
        CastTime = Mathf.Clamp(Mathf.Round(val * 10f) / 10f, CAST_MIN, CAST_MAX);
        slider.SetValueWithoutNotify(CastTime);
        // Deferred one frame because rewriting the text inside onEndEdit can be overwritten by the
        // field's own end-of-edit handling.
        StartCoroutine(CorrigerTexte(CastTime.ToString("F1")));
        RafraichirMana();
    }

    IEnumerator CorrigerTexte(string texte)
    {
        yield return null;
        inputValeur.text = texte;
    }

    // --- API publique --------------------------------------------------------

    public void Charger(CastType type, float castTime)
    {
        int index = type switch
        {
            CastType.Incantation => 0,
            CastType.Canalisation => 1,
            _ => 2,
        };
        dropdownCast.SetValueWithoutNotify(index);

        bool actif = type != CastType.Instant;
        slider.gameObject.SetActive(actif);
        inputValeur.gameObject.SetActive(actif);
        MajTitreValeur(actif);

        if (actif)
        {
            // For Instant CastTime is left unchanged, since the factor ignores it.
            CastTime = Mathf.Clamp(castTime, CAST_MIN, CAST_MAX);
            slider.SetValueWithoutNotify(CastTime);
            inputValeur.SetTextWithoutNotify(CastTime.ToString("F1"));
        }
    }

    /// <summary>
    /// Affiche le cout en mana de ce parametre a cote du dropdown.
    /// </summary>
    public void AfficherMana(float mana) => texteMana.text = SpellForgeUI.FormatMana(mana);

    // --- Helpers -------------------------------------------------------------

    void RafraichirMana() => OnChanged?.Invoke();
}
