/*
 * Holds the Inspector-edited parameters of one spell as a Unity asset and derives its mana cost
 * from them. Recalculate starts a product at 1 and multiplies in one factor per aspect, in this
 * order: cast time, channel tick interval, effect strength, range, targeting and cooldown. It
 * reads every constant from the shared SpellForgeConfig asset. Range counts anything under 5 m as
 * 5 m and divides by porteeBase, so with base 20 a melee spell gets ×0.25. Any Inspector edit
 * reruns the calculation through OnValidate, and the rounded product, floored at the config
 * minimum, is stored in both manaCost and level.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewSort", menuName = "Antigravity/Sort")]
public class SpellData : ScriptableObject
{
    // ══════════════════════════════════════════════════════════════════════════
    // INFOS
    // ══════════════════════════════════════════════════════════════════════════

    [Header("Infos")]
    public string spellName;
    public Sprite icon;
    [TextArea(2, 4)]
    public string description;
    
    // ══════════════════════════════════════════════════════════════════════════
    // CONFIG (partagée entre sorts)
    // ══════════════════════════════════════════════════════════════════════════
    
    [Header("Config forge")]
    public SpellForgeConfig config;

    // ══════════════════════════════════════════════════════════════════════════
    // CAST
    // ══════════════════════════════════════════════════════════════════════════

    [Header("1 — Type de cast")]
    public CastType castType;

    /// <summary>
    /// Also replaces castTimeBase in the cooldown ratio, but only when the spell is not Instant and
    /// castTime is positive.
    /// </summary>
    [Tooltip("Durée incantation en secondes (ignoré si Instant)")]
    public float castTime;

    [Tooltip("Intervalle entre chaque tick en secondes (Canalisation uniquement)")]
    public float tickInterval = 1f;

    // ══════════════════════════════════════════════════════════════════════════
    // EFFET
    // ══════════════════════════════════════════════════════════════════════════

    [Header("2 — Effet principal")]
    public EffectType effectType;

    /// <summary>
    /// Divided by the config unit that matches effectType (damage, heal, shield or heal
    /// absorption); the other effect types never read it.
    /// </summary>
    [Tooltip("Montant dégâts / soins / valeur défensive")]
    public float effectValue;

    [Header("   → Si Amelioration")]
    public AmeliorationSousType ameliorationSousType;

    [Tooltip("Stat ciblée (si sous-type Stat)")]
    public StatCible targetStat;
    public BonusType bonusType;
    /// <summary>
    /// Multiplied by basePourcentage for Amelioration and Affaiblissement; a negative value makes
    /// the factor divide the cost instead of multiplying it.
    /// </summary>
    [Tooltip("Valeur : montant fixe de stat, ou % pour Reduction/Augmentation")]
    public float bonusValue;

    [Header("   → Si Deplacement")]
    public DeplacementType deplacementType;

    [Tooltip("Allié / Ennemi / Tous — choix gratuit (0 pt)")]
    public DeplacementGroupe deplacementGroupe;

    // ══════════════════════════════════════════════════════════════════════════
    // DoT / HoT
    // ══════════════════════════════════════════════════════════════════════════

    [Header("3 — Effet sur la durée (DoT / HoT / Buff)")]
    [Tooltip("Valeur appliquée par seconde (DegatsParSeconde / SoinsParSeconde)")]
    public float tickValue;

    /// <summary>
    /// Zero or negative counts as 1 second in both duration-based branches of Recalculate.
    /// </summary>
    [Tooltip("Durée totale en secondes (DoT, HoT, Amelioration, Affaiblissement)")]
    public float duration;

    // ══════════════════════════════════════════════════════════════════════════
    // PORTÉE & CIBLAGE
    // ══════════════════════════════════════════════════════════════════════════

    [Header("4 — Portée")]
    [Tooltip("Portée en mètres (≤ 5m = mêlée = neutre)")]
    public float portee = 5f;

    [Header("5 — Ciblage")]
    public TargetType targetType;

    /// <summary>
    /// Zero or less makes targeting neutral (×1) instead of producing an error.
    /// </summary>
    [Tooltip("Nombre de cibles (MultiTarget) — 1 = neutre")]
    public int targetCount = 1;

    [Tooltip("Rayon en mètres (AOE) — 1m = neutre")]
    public float aoeRadius = 1f;

    [Tooltip("Placement AoE — autour du joueur = neutre | sur cible/position = ×(1+config)")]
    public AOEPlacement aoePlacement;

    // ══════════════════════════════════════════════════════════════════════════
    // COOLDOWN
    // ══════════════════════════════════════════════════════════════════════════

    [Header("Cooldown")]
    [Tooltip("Temps de recharge en secondes — plus long = moins cher (÷ ratio)")]
    public float cooldown;

    // ══════════════════════════════════════════════════════════════════════════
    // RÉSULTAT
    // ══════════════════════════════════════════════════════════════════════════

    [Header("Résultat (calculé automatiquement)")]
    public int level;
    /// <summary>
    /// Written by Recalculate; level always receives the same value.
    /// </summary>
    public int manaCost;

    // ══════════════════════════════════════════════════════════════════════════
    // CALCUL (appelé par l'Inspector via OnValidate)
    // ══════════════════════════════════════════════════════════════════════════

    private void OnValidate() => Recalculate();

    public void Recalculate()
    {
        // Without a config nothing is recomputed, so level and manaCost keep whatever values they
        // had before.
        if (config == null) return;

        float result = 1f;

        // ── Cast : min(castTimeBase / castTime, maxCastMultiplier) ──
        float castMult = castType == CastType.Instant || castTime <= 0f
            ? config.maxCastMultiplier
            : Mathf.Min(config.castTimeBase / castTime, config.maxCastMultiplier);
        // Instant spells and a castTime of 0 or less get the full cap. Otherwise, with base 2 and
        // cap 4, castTime 1 gives ×2, castTime 4 gives ×0.5, and 0.25 would give ×8 but is capped
        // at ×4. The channel tick factor that follows works the same way, e.g. tickInterval 0.5
        // with base 1 gives ×2.
        result *= castMult;

        // ── Tick interval (Canalisation uniquement) : min(tickIntervalBase / tickInterval, maxTickMultiplier) ──
        if (castType == CastType.Canalisation && tickInterval > 0f)
            result *= Mathf.Min(config.tickIntervalBase / tickInterval, config.maxTickMultiplier);

        // ── Effet ──
        // Durée (secondes) : multiplier DIRECT (non divisé par unité) pour Amélio/Affaiblissement et DPS/HPS
        if (effectType == EffectType.Amelioration || effectType == EffectType.Affaiblissement)
        {
            // Symétrique amélioration/affaiblissement : ratio = (% × basePourcentage) × durée
            float dur = duration > 0f ? duration : 1f;
            // With basePourcentage 2, bonusValue 5 gives a factor of 10, and a duration of 5 then
            // raises it to ×50; a bonusValue of 0 leaves only the duration factor.
            Appliquer(ref result, bonusValue * config.basePourcentage);
            result *= dur;
        }
        else if (effectType == EffectType.DegatsParSeconde || effectType == EffectType.SoinsParSeconde)
        {
            // Symétrique DPS/HPS : ratio = (tickValue/unité) × durée
            float dpsUnit = effectType == EffectType.SoinsParSeconde ? config.uniteSoins : config.uniteDegats;
            float dur = duration > 0f ? duration : 1f;
            // Example: tickValue 20 with uniteDegats 10 gives ×2, and a duration of 4 raises it to
            // ×8; the duration multiplies directly and is not divided by any unit.
            Appliquer(ref result, tickValue / dpsUnit);
            result *= dur;
        }
        else
        {
            // Only instant effect types reach this branch; a type that returns 0 is treated as
            // neutral by Appliquer.
            Appliquer(ref result, EffetPrincipalFactor());
        }

        // ── Portée : portee / porteeBase ──
        // Jusqu'à 5 m, la mêlée, comptée 5 m comme le minimum de la forge.
        result *= Mathf.Max(portee, 5f) / config.porteeBase;

        // ── Ciblage ──
        result *= CiblageMultiplier();

        // ── Cooldown : min(castTime / CD, maxCooldownMultiplier) ──
        float effectiveCastTime = castType == CastType.Instant || castTime <= 0f
            ? config.castTimeBase
            : castTime;
        // Instant spells use castTimeBase as their reference time: with base 2 and cooldown 8 the
        // factor is ×0.25, and a cooldown of 0 or less gets the full cap.
        float cdMult = cooldown <= 0f
            ? config.maxCooldownMultiplier
            : Mathf.Min(effectiveCastTime / cooldown, config.maxCooldownMultiplier);
        result *= cdMult;

        // Rounds to the nearest integer, then floors at manaMin: a product of 3.4 becomes 3, and
        // then 5 with the default minimum.
        manaCost = Mathf.Max(config.manaMin, Mathf.RoundToInt(result));
        level    = manaCost;
    }

    /// <summary>
    /// Positive factors multiply the product, negative ones divide it by their magnitude, and zero
    /// leaves it unchanged, so -2 halves the cost instead of doubling it.
    /// </summary>
    private static void Appliquer(ref float result, float facteur)
    {
        if (facteur == 0f) return;
        if (facteur > 0f) result *= facteur;
        else              result /= Mathf.Abs(facteur);
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    // Retourne le multiplicateur selon effectType, ou 0 si l'effet a du tick/durée propre
    private float EffetPrincipalFactor()
    {
        if (config == null) return 0f;

        switch (effectType)
        {
            // Example: 100 damage with uniteDegats 10 returns 10.
            case EffectType.Degats:           return effectValue / config.uniteDegats;
            case EffectType.Soins:            return effectValue / config.uniteSoins;
            case EffectType.BouclierSoins:    return effectValue / config.uniteBouclier;
            case EffectType.AbsorptionSoins:  return effectValue / config.uniteAbsorptionSoins;
            case EffectType.Deplacement:      return DeplacementFactor();
            default:                          return 0f; // DoT, HoT, Amelioration, Affaiblissement
        }
    }

    // Déplacements : Soi = 0pt | CibleUnique = facteur | Soi+cible = facteur² | Groupe = facteur³
    private float DeplacementFactor()
    {
        if (config == null) return 0f;
        // With baseCiblage 1.5, CibleUnique gives ×1.5, SoiEtUneCible ×2.25 and Groupe ×3.375; Soi
        // and any other value return 0, which Appliquer treats as neutral.
        float f = config.baseCiblage;
        switch (deplacementType)
        {
            case DeplacementType.Soi:          return 0f;
            case DeplacementType.CibleUnique:  return f;
            case DeplacementType.SoiEtUneCible:return f * f;
            case DeplacementType.Groupe:       return f * f * f;
            default:                           return 0f;
        }
    }

    // ── Ciblage : math globale ────────────────────────────────────────────────
    //
    //  SingleTarget / MultiTarget
    //    → baseCiblage ^ log₂(2 × count)
    //    → 1 = ×base | 2 = ×base² | 4 = ×base³ ...
    //
    //  AOE (autour du joueur) → baseCiblage ^ log₂(2 × radius)   (neutre)
    //  AOE (sur cible/position) → baseCiblage ^ log₂(2 × radius) × (1 + config)
    //
    //  Autres types → 1
    //
    //  Exemples base = 1.5 :
    //    multi/single x1  → ×1.5^1  = ×1.5
    //    multi/single x2  → ×1.5^2   = ×2.25
    //    AOE placement cible, radius 2 → 1.5² × 3 = ×6.8

    private float CiblageMultiplier()
    {
        if (config == null) return 1f;

        switch (targetType)
        {
            case TargetType.SingleTarget:
            case TargetType.MultiTarget:
            {
                // A count of zero or less returns neutral, so the code never takes the log of a
                // non-positive number.
                if (targetCount <= 0) return 1f;
                // A count that is not a power of two gives a fractional exponent: 3 targets means
                // log₂ 6 ≈ 2.585, so 1.5 raised to that power is about ×2.85.
                return Mathf.Pow(config.baseCiblage, Mathf.Log(2f * targetCount, 2f));
            }

            case TargetType.AOE:
            {
                // A radius below 1 m is raised to 1 m, so the smallest AOE costs ×baseCiblage,
                // e.g. ×1.5.
                float aoeRad = Mathf.Max(1f, aoeRadius);
                float aoeBase = Mathf.Pow(config.baseCiblage, Mathf.Log(2f * aoeRad, 2f));
                // With the default pointsAoEPlacement of 2, an AOE placed on a target or position
                // costs three times as much.
                if (aoePlacement == AOEPlacement.CibleOuPosition)
                    aoeBase *= (1f + config.pointsAoEPlacement);
                return aoeBase;
            }

            default:
                return 1f;
        }
    }
}
