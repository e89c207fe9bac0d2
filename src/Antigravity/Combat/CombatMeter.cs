/*
 * Per-unit totals for each MeterMetric, held in a dictionary of dictionaries keyed by unit display
 * name. Apply maps event kinds onto metrics, and GetRows, Max and Total read the totals back.
 * Units are told apart only by name, so two units sharing a DisplayName share one bar, and events
 * with empty names are dropped.
 */
using System;
using System.Collections.Generic;

namespace Antigravity.Combat
{
    /// <summary>
    /// Métrique affichée par le HUD de meters : une barre par unité, triée par valeur décroissante.
    /// Les métriques dérivent des mêmes <see cref="CombatEvents"/> que le combat log.
    /// </summary>
    public enum MeterMetric
    {
        DamageDone = 0,
        Healing = 1,
        Absorbed = 2,
        Interrupts = 3,
        SpellsCast = 4,
        Buffs = 5,
        DamageTaken = 6
    }

    /// <summary>
    /// Accumulateur par combat : par métrique, «unité → total». Totalement passif (alimenté par le
    /// HUD, pas de MonoBehaviour ni d'Update).
    /// </summary>
    public class CombatMeter
    {
        /// <summary>
        /// Lists every metric in declaration order, 0 through 6.
        /// </summary>
        public static readonly MeterMetric[] AllMetrics =
        {
            MeterMetric.DamageDone, MeterMetric.Healing, MeterMetric.Absorbed,
            MeterMetric.Interrupts, MeterMetric.SpellsCast, MeterMetric.Buffs,
            MeterMetric.DamageTaken
        };

        /// <summary>Libellés des colonnes du HUD.</summary>
        public static string Title(MeterMetric m)
        {
            switch (m)
            {
                case MeterMetric.DamageDone: return "Dégâts";
                case MeterMetric.Healing: return "Soins";
                case MeterMetric.DamageTaken: return "Dégâts subis";
                case MeterMetric.SpellsCast: return "Sorts incantés";
                case MeterMetric.Absorbed: return "Absorbé";
                case MeterMetric.Interrupts: return "Interruptions";
                case MeterMetric.Buffs: return "Buff";
                // Reached only for a value outside the named members, for example an int cast to
                // MeterMetric; it shows the number.
                default: return m.ToString();
            }
        }

        private readonly Dictionary<MeterMetric, Dictionary<string, long>> _data =
            new Dictionary<MeterMetric, Dictionary<string, long>>();

        public CombatMeter()
        {
            // Every enum value gets its inner dictionary up front, so _data[metric] never throws a
            // missing-key error in Add, GetRows, Max or Total.
            foreach (MeterMetric m in Enum.GetValues(typeof(MeterMetric)))
                _data[m] = new Dictionary<string, long>();
        }

        public void Reset()
        {
            // Clears the totals but keeps the inner dictionaries, preserving the invariant above.
            foreach (var kv in _data) kv.Value.Clear();
        }

        /// <summary>Comptabilise un événement dans la métrique correspondante, par nom d'unité.</summary>
        public void Apply(CombatEvent e)
        {
            // Death, Flee and the combat start/end kinds fall through without counting.
            switch (e.Kind)
            {
                case CombatEventKind.Damage:
                    Add(MeterMetric.DamageDone, e.SourceName, e.Amount);
                    // One Damage event feeds two metrics, with no faction filter, unlike
                    // CombatStats: A hitting B for 30 adds 30 to DamageDone[A] and 30 to
                    // DamageTaken[B].
                    Add(MeterMetric.DamageTaken, e.TargetName, e.Amount);
                    break;
                case CombatEventKind.Heal:
                    Add(MeterMetric.Healing, e.SourceName, e.Amount);
                    break;
                case CombatEventKind.SpellCast:
                    // SpellsCast, Interrupts and Buffs count occurrences, not Amount.
                    Add(MeterMetric.SpellsCast, e.SourceName, 1);
                    break;
                case CombatEventKind.Absorb:
                    // Absorbed is credited to the target, the unit whose damage was soaked.
                    Add(MeterMetric.Absorbed, e.TargetName, e.Amount);
                    break;
                case CombatEventKind.Interrupt:
                    Add(MeterMetric.Interrupts, e.SourceName, 1);
                    break;
                case CombatEventKind.Buff:
                    Add(MeterMetric.Buffs, e.SourceName, 1);
                    break;
            }
        }

        private void Add(MeterMetric metric, string unit, long amount)
        {
            if (string.IsNullOrEmpty(unit)) return;
            var dict = _data[metric];
            // When the unit is absent, cur stays 0, so the first Add starts from zero.
            dict.TryGetValue(unit, out long cur);
            dict[unit] = cur + amount;
        }

        /// <summary>Une ligne de barre — valeur décroissante, unités nulles écartées.</summary>
        public struct Row
        {
            public string Name;
            public long Value;
        }

        public List<Row> GetRows(MeterMetric metric)
        {
            var rows = new List<Row>();
            foreach (var kv in _data[metric])
                if (kv.Value != 0) rows.Add(new Row { Name = kv.Key, Value = kv.Value });
            // Sorts descending: {A:30, B:0, C:50} gives [C 50, A 30]. Equal values have no
            // guaranteed order.
            rows.Sort((a, b) => b.Value.CompareTo(a.Value));
            return rows;
        }

        public long Max(MeterMetric metric)
        {
            // Starting from 0 makes the result 0 for an empty metric or all-negative totals.
            long m = 0;
            foreach (var kv in _data[metric])
                if (kv.Value > m) m = kv.Value;
            return m;
        }

        public long Total(MeterMetric metric)
        {
            long sum = 0;
            // Includes every entry, zero and negative ones too.
            foreach (var kv in _data[metric]) sum += kv.Value;
            return sum;
        }
    }
}
