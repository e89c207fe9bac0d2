using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Paramètre Portée de la SpellForge.
/// Slider + champ de saisie.
/// Fait aussi office d'affichage du mana.
/// </summary>
public class PorteeParametreUI : MonoBehaviour
{
    [Header("Références UI")]
    [SerializeField] private Slider        slider;
    [SerializeField] private TMP_InputField inputValeur;
    [SerializeField] private TMP_Text      texteMana;

    /// <summary>
    /// Starts at 20, matching the slider and text that Awake sets without notifying.
    /// </summary>
    public float Portee { get; private set; } = 20f;
    public event Action OnChanged;

    private SpellForgeConfig config;
    private const float PORTEE_MIN = 5f;
    private const float PORTEE_MAX = 80f;

    /// <summary>
    /// Facteur multiplicatif appliqué sur le mana en fonction de la portée.
    /// Portée de base = 1 (coût normal). Portée doublée = 2 (coût double, etc.)
    /// </summary>
    public float FacteurMana => config != null ? Portee / config.porteeBase : 1f;

    private void Awake()
    {
        // Needs SpellForgeUI above this object in the hierarchy when Awake runs; otherwise config
        // stays null.
        config  = GetComponentInParent<SpellForgeUI>()?.Config;

        // Configuration du slider avec les limites 5..80
        slider.wholeNumbers = true;
        slider.minValue     = PORTEE_MIN;
        slider.maxValue     = PORTEE_MAX;
        slider.SetValueWithoutNotify(20f);

        inputValeur.SetTextWithoutNotify("20");

        slider.onValueChanged.AddListener(OnSliderChange);
        inputValeur.onEndEdit.AddListener(OnInputChange);
    }

    private void OnSliderChange(float val)
    {
        Portee = val;
        inputValeur.SetTextWithoutNotify(((int)Portee).ToString());
        RafraichirMana();
    }

    private void OnInputChange(string texte)
    {
        if (!float.TryParse(texte, out float val)) return;
        // Rounds before clamping, so "3.6" becomes 5 and "80.4" becomes 80; text that fails to
        // parse leaves the previous range.
        Portee = Mathf.Clamp(Mathf.Round(val), PORTEE_MIN, PORTEE_MAX);
        slider.SetValueWithoutNotify(Portee);
        // Deferred one frame because the field applies its own text after onEndEdit and would
        // overwrite an immediate correction.
        StartCoroutine(CorrigerTexte(((int)Portee).ToString()));
        RafraichirMana();
    }

    private IEnumerator CorrigerTexte(string texte)
    {
        yield return null;
        inputValeur.text = texte;
    }

    /// <summary>Appelé par SpellForgeUI lors du chargement d'un sort existant.</summary>
    public void Charger(float portee)
    {
        // Loading does not raise OnChanged, so the caller must refresh the mana itself.
        Portee = Mathf.Clamp(portee, PORTEE_MIN, PORTEE_MAX);
        slider.SetValueWithoutNotify(Portee);
        inputValeur.SetTextWithoutNotify(((int)Portee).ToString());
    }

    public void AfficherMana(float mana) => texteMana.text = SpellForgeUI.FormatMana(mana);
    private void RafraichirMana() => OnChanged?.Invoke();
}
