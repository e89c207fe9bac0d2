/*
 * A shared tuning asset that holds every constant SpellData.Recalculate reads to price a spell.
 * Fields are grouped by the cost factor they feed. Most of them pair a neutral base, which yields
 * ×1, with a cap on how large that factor may grow.
 */
using UnityEngine;

// ──────────────────────────────────────────────────────────────────────────────
// SpellForgeConfig
// La plupart des multiplicateurs sont calculés selon la formule :
//   multiplicateur = min(baseNeutre / effectif, plafond)
//
// → La valeur NEUTRE = ×1
// ──────────────────────────────────────────────────────────────────────────────
[CreateAssetMenu(fileName = "SpellForgeConfig", menuName = "Antigravity/Spell Forge Config")]
public class SpellForgeConfig : ScriptableObject
{
    // ── Cast ─────────────────────────────────────────────────
    [Header("Cast — formule : min(base / castTime, max)")]
    [Tooltip("Temps neutre (×1). Ex : base=2 → 1s=×2, 4s=÷2")]
    public float castTimeBase = 2f;
    /// <summary>
    /// Also the factor given to Instant spells and to spells with a castTime of 0 or less.
    /// </summary>
    [Tooltip("Plafond multiplicateur (Instant ou castTime ≤ base/max)")]
    public float maxCastMultiplier = 4f;

    // ── Tick interval (canalisation) ─────────────────────────
    [Header("Tick canalisation — formule : min(base / tickInterval, max)")]
    public float tickIntervalBase = 1f;
    /// <summary>
    /// Caps the channel tick factor: with base 1, any interval of 0.25 s or shorter gives ×4.
    /// </summary>
    public float maxTickMultiplier = 4f;

    // ── Portée ───────────────────────────────────────────────
    [Header("Portée — formule : portee / base")]
    [Tooltip("Portée neutre (×1). Ex : base=20 → 10m=÷2, 40m=×2")]
    public float porteeBase = 20f;

    // ── Ciblage ──────────────────────────────────────────────
    [Header("Ciblage — base géométrique")]
    [Tooltip("Soi=×1 | 1 cible=×1 | 2=×base | 3=×base² ...")]
    public float baseCiblage = 1.5f;

    // ── AOE placement ────────────────────────────────────────
    [Header("Placement AoE")]
    [Tooltip("CibleOuPosition → ×(1 + cette valeur)")]
    public float pointsAoEPlacement = 2f;

    // ── Cooldown ─────────────────────────────────────────────
    [Header("Cooldown — formule : min(castTime / CD, max)")]
    [Tooltip("CD=0s ou très court → plafond multiplicateur")]
    public float maxCooldownMultiplier = 4f;

    // ── Unités effet ─────────────────────────────────────────
    [Header("Unités effet — diviseur du montant brut")]
    [Tooltip("100 dégâts / 10 = ×10")]
    public float uniteDegats = 10f;
    /// <summary>
    /// Also divides SoinsParSeconde tick values, not only instant healing.
    /// </summary>
    [Tooltip("60 soins / 6 = ×10")]
    public float uniteSoins = 6f;
    [Tooltip("30 bouclier / 3 = ×10")]
    public float uniteBouclier = 3f;
    [Tooltip("200 absorptionSoins / 20 = ×10")]
    public float uniteAbsorptionSoins = 20f;
    [Tooltip("100 stat / 10 = ×10")]
    public float uniteBonus = 10f;

    /// <summary>
    /// A negative percentage divides the cost, and the duration still multiplies it afterwards, so
    /// -5 % for 5 s gives (1/10) × 5 = ×0.5.
    /// </summary>
    [Header("Amélioration / Affaiblissement % — formule : (% × base) × durée")]
    [Tooltip("Symétrique buff/debuff — 1%×2×1s=×2 | 5%×2×5s=×50")]
    public float basePourcentage = 2f;

    // ── Mana ─────────────────────────────────────────────────
    [Header("Mana")]
    [Tooltip("Coût mana minimum (plancher)")]
    public int manaMin = 5;
}
