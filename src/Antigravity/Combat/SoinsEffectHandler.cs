/*
 * Heals the ICombatUnit on the target object by effectValue rounded to an int, crediting the
 * caster as source; a target without a combat unit is logged and skipped.
 */
using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>Applique un effet de Soins : soigne l'unité ciblée de `effectValue` PV.</summary>
    public class SoinsEffectHandler : ISpellEffectHandler
    {
        public void Apply(SpellEffetData effet, GameObject cible, ICombatUnit source)
        {
            var unite = cible.GetComponent<ICombatUnit>();
            if (unite == null)
            {
                Debug.LogWarning($"[SoinsEffectHandler] {cible.name} n'est pas une unité de combat — effet ignoré.");
                return;
            }

            // RoundToInt sends halves to the even integer: 12.5 heals 12, 13.5 heals 14.
            int amount = Mathf.RoundToInt(effet.effectValue);
            unite.ApplyHealing(amount, source);
            Debug.Log($"[SoinsEffectHandler] {unite.DisplayName} récupère {amount} PV.");
        }
    }
}
