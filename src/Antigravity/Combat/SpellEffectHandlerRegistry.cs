using System.Collections.Generic;
using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Résout l'effet concret d'un sort (effectType de l'asset SpellEffetData) en action in-game,
    /// via le dictionnaire _handlers (Strategy pattern).
    /// Gère Degats (DegatsEffectHandler) et Soins (SoinsEffectHandler) — les autres types
    /// d'effet sont signalés par un avertissement et ignorés ici.
    /// </summary>
    public static class SpellEffectHandlerRegistry
    {
        /// <summary>
        /// A single shared handler instance exists per effect type, so handlers must not keep any
        /// state between calls.
        /// </summary>
        private static readonly Dictionary<EffectType, ISpellEffectHandler> _handlers
            = new Dictionary<EffectType, ISpellEffectHandler>
            {
                { EffectType.Degats, new DegatsEffectHandler() },
                { EffectType.Soins, new SoinsEffectHandler() }
            };

        /// <summary>
        /// Applique l'effet : handler dédié s'il existe, sinon avertissement (effet non encore supporté).
        /// </summary>
        public static void Apply(SpellEffetData effet, GameObject cible, ICombatUnit source)
        {
            // The raw effectType value is cast without validation; a value outside the enum has no
            // handler and only logs a warning.
            var type = (EffectType)effet.effectType;
            if (_handlers.TryGetValue(type, out var handler))
            {
                handler.Apply(effet, cible, source);
            }
            else
            {
                Debug.LogWarning(
                    $"[SpellEffectHandlerRegistry] Aucun handler pour l'effet '{type}' — ignoré.");
            }
        }
    }
}
