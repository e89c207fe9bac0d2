/*
 * Keeps a spell cooldown in whole seconds between a minimum and 120, synchronized between a slider
 * and a text field. When the user edits either control it raises OnChanged, so a listener can
 * recompute mana and show it through AfficherMana. FacteurMana turns the cooldown into a mana
 * multiplier capped by the forge config, while Charger and AjusterMinCD set the value from code
 * without raising OnChanged.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System;
using System.Collections;

public class CooldownParametreUI : MonoBehaviour
{
    [Header("Références UI")]
    [SerializeField] private Slider slider;
    [SerializeField] private TMP_InputField inputValeur;
    [SerializeField] private TMP_Text texteMana;

    public float Cooldown { get; private set; }

    private const float CD_MAX = 120f;
    private SpellForgeConfig config;

    public event Action OnChanged;

    public float FacteurMana(float castRef)
    {
        if (config == null) return 1f;
        if (Cooldown <= 0f) return config.maxCooldownMultiplier;
        // Shorter cooldowns raise the factor up to the cap. With castRef 10, a 5 s cooldown gives
        // 2 and a 20 s cooldown gives 0.5. A zero cooldown returns the cap, and without a config
        // the factor is 1.
        return Mathf.Min(castRef / Cooldown, config.maxCooldownMultiplier);
    }

    private void Awake()
    {
        config = GetComponentInParent<SpellForgeUI>()?.Config;

        slider.wholeNumbers  = true;
        slider.minValue      = 0f;
        slider.maxValue      = CD_MAX;
        slider.SetValueWithoutNotify(0f);
        inputValeur.SetTextWithoutNotify("0");

        slider.onValueChanged.AddListener(OnSliderChange);
        inputValeur.onEndEdit.AddListener(OnInputChange);
    }

    private void OnSliderChange(float val)
    {
        Cooldown = val;
        inputValeur.SetTextWithoutNotify(((int)Cooldown).ToString());
        RafraichirMana();
    }

    /// <summary>Passe le minimum à 1 si la mécanique est instantanée, à 0 sinon.</summary>
    public void AjusterMinCD(bool estInstant)
    {
        // Instant mechanics get a 1-second floor. A value already under it is raised silently.
        float min            = estInstant ? 1f : 0f;
        slider.minValue      = min;
        if (Cooldown < min)
        {
            Cooldown = min;
            slider.SetValueWithoutNotify(Cooldown);
            inputValeur.SetTextWithoutNotify(((int)Cooldown).ToString());
        }
    }

    private void OnInputChange(string texte)
    {
        // Text that does not parse is ignored, and the previous cooldown is kept.
        if (!float.TryParse(texte, out float parsed)) return;
        Cooldown = Mathf.Clamp(Mathf.Round(parsed), slider.minValue, CD_MAX);
        slider.SetValueWithoutNotify(Cooldown);
        // The value is rounded and clamped, so typing 7.6 stores 8 and typing 500 stores 120. The
        // field text is rewritten one frame later instead of immediately.
        StartCoroutine(CorrigerTexte(((int)Cooldown).ToString()));
        RafraichirMana();
    }

    private IEnumerator CorrigerTexte(string texte)
    {
        yield return null;
        inputValeur.text = texte;
    }

    public void Charger(float cooldown, bool estInstant)
    {
        float min            = estInstant ? 1f : 0f;
        slider.minValue      = min;
        Cooldown             = Mathf.Clamp(cooldown, min, CD_MAX);
        slider.SetValueWithoutNotify(Cooldown);
        inputValeur.SetTextWithoutNotify(((int)Cooldown).ToString());
    }

    public void AfficherMana(float mana)
    {
        texteMana.text = SpellForgeUI.FormatMana(mana);
    }

    private void RafraichirMana()
    {
        OnChanged?.Invoke();
    }
}
