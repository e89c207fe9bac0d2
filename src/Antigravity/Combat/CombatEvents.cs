/*
 * Static publish/subscribe hub for combat events. Game systems call the Raise methods, and each
 * one builds a CombatEvent and passes it to every OnEvent subscriber; when no one is subscribed,
 * the null-conditional invoke does nothing. Timestamps come from Now(), which gives seconds since
 * the last ResetClock, and RaiseCombatStart resets that clock. A null unit becomes an empty name
 * with a fallback faction: Neutre for damage, and Allie for heal, spell cast and flee. RaiseDeath
 * drops a null unit entirely.
 */
using System;

namespace Antigravity.Combat
{
    /// <summary>
    /// Bus d'événements de combat — même pattern que les callbacks HUD (cf.
    /// CharacterManager.OnHPChanged / EnemyCube.OnDeath) : les systèmes de jeu publient,
    /// les consommateurs (combat log, meters) s'abonnent. Totalement inerte sans abonné.
    /// </summary>
    public static class CombatEvents
    {
        /// <summary>Chaque événement porte un horodatage : secondes écoulées depuis le début du combat.</summary>
        private static float _combatStartTime;

        /// <summary>
        /// Handlers run synchronously inside each Raise call, in subscription order; an exception
        /// in one handler skips the later ones and propagates back to the raising code.
        /// </summary>
        public static event Action<CombatEvent> OnEvent;

        public static void ResetClock() => _combatStartTime = UnityEngine.Time.time;

        /// <summary>
        /// Before any ResetClock, _combatStartTime is 0, so this returns plain Time.time.
        /// </summary>
        private static float Now() => UnityEngine.Time.time - _combatStartTime;

        private static void Raise(CombatEvent e) => OnEvent?.Invoke(e);

        public static void RaiseCombatStart()
        {
            ResetClock();
            // Time is written as 0 rather than read through Now(), because the clock was reset on
            // the line above.
            Raise(new CombatEvent { Kind = CombatEventKind.CombatStart, Time = 0f });
        }

        /// <summary>Clôture la session courante — l'issue est transmise via <see cref="CombatOutcome"/>.</summary>
        public static void RaiseCombatEnd(CombatOutcome outcome)
        {
            // The outcome travels as its integer value in Amount, so consumers must cast it back,
            // as CombatLogRecorder does with (CombatOutcome)e.Amount.
            Raise(new CombatEvent { Kind = CombatEventKind.CombatEnd, Amount = (int)outcome, Time = Now() });
        }

        /// <summary>
        /// Amount and the HP values are passed through unchecked; a null target also leaves
        /// TargetTransform null.
        /// </summary>
        public static void RaiseDamage(ICombatUnit source, ICombatUnit target, int amount, int targetHpAfter, int targetHpMax, string spellName = "")
        {
            Raise(new CombatEvent
            {
                Kind = CombatEventKind.Damage,
                SourceName = source?.DisplayName ?? "",
                TargetName = target?.DisplayName ?? "",
                Amount = amount,
                TargetHpAfter = targetHpAfter,
                TargetHpMax = targetHpMax,
                SpellName = spellName,
                Time = Now(),
                SourceFaction = source != null ? source.Faction : UnitFaction.Neutre,
                TargetFaction = target != null ? target.Faction : UnitFaction.Neutre,
                TargetTransform = target?.Transform
            });
        }

        /// <summary>
        /// The fallback faction here is Allie, unlike RaiseDamage, which uses Neutre.
        /// </summary>
        public static void RaiseHeal(ICombatUnit source, ICombatUnit target, int amount, int targetHpAfter, int targetHpMax, string spellName = "")
        {
            Raise(new CombatEvent
            {
                Kind = CombatEventKind.Heal,
                SourceName = source?.DisplayName ?? "",
                TargetName = target?.DisplayName ?? "",
                Amount = amount,
                TargetHpAfter = targetHpAfter,
                TargetHpMax = targetHpMax,
                SpellName = spellName,
                Time = Now(),
                SourceFaction = source != null ? source.Faction : UnitFaction.Allie,
                TargetFaction = target != null ? target.Faction : UnitFaction.Allie,
                TargetTransform = target?.Transform
            });
        }

        public static void RaiseDeath(ICombatUnit unit)
        {
            // A death with no unit raises nothing.
            if (unit == null) return;
            Raise(new CombatEvent { Kind = CombatEventKind.Death, TargetName = unit.DisplayName, Time = Now(), TargetFaction = unit.Faction, TargetTransform = unit.Transform });
        }

        public static void RaiseSpellCast(ICombatUnit caster, string spellName)
        {
            Raise(new CombatEvent { Kind = CombatEventKind.SpellCast, SourceName = caster?.DisplayName ?? "", SpellName = spellName ?? "", Time = Now(), SourceFaction = caster != null ? caster.Faction : UnitFaction.Allie });
        }

        public static void RaiseFlee(ICombatUnit unit)
        {
            Raise(new CombatEvent { Kind = CombatEventKind.Flee, SourceName = unit?.DisplayName ?? "", Time = Now(), SourceFaction = unit != null ? unit.Faction : UnitFaction.Allie });
        }
    }
}
