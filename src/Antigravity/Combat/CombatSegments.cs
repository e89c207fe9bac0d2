using System.Collections.Generic;
using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Segments du HUD de meters — historique des affrontements de la partie : chaque engagement
    /// ouvre un nouveau segment (<see cref="BeginSegment"/>), fermé par <see cref="EndSegment"/>,
    /// puis consultable en <c>Combat N</c>. Totalement passif (le HUD lui transmet les events).
    ///
    /// Sources du sélecteur : <see cref="SOURCE_CURRENT"/> (combat en cours — par défaut, suit le
    /// live), <see cref="SOURCE_OVERALL"/> (Ensemble = l'ensemble), indice ≥ 0 (les segments
    /// consultables). Pas de persistance disque.
    /// </summary>
    public class CombatSegments
    {
        public const int SOURCE_CURRENT = -1;
        public const int SOURCE_OVERALL = -2;

        /// <summary>Un engagement : de l'aggro à la fin du combat. EndTime &lt; 0 = encore en cours.</summary>
        public class Segment
        {
            public float StartTime;
            public CombatMeter Meter = new CombatMeter();
            public float EndTime = -1f;
        }

        private readonly List<Segment> _segments = new List<Segment>();
        private readonly CombatMeter _overall = new CombatMeter();
        private Segment _current;

        public int Count => _segments.Count;

        /// <summary>Vrai tant qu'un engagement est en cours.</summary>
        public bool InCombat => _current != null && _current.EndTime < 0;

        /// <summary>Remet tout à zéro pour une nouvelle partie.</summary>
        public void ResetAll()
        {
            _segments.Clear();
            _overall.Reset();
            _current = null;
        }

        /// <summary>Un nouveau segment démarre à l'aggro.</summary>
        public void BeginSegment(float now)
        {
            // Beginning a new segment while one is still open leaves the old one open in the list,
            // and it keeps counting elapsed time.
            _current = new Segment { StartTime = now };
            _segments.Add(_current);
        }

        /// <summary>Ferme le segment courant (sortie de combat, respawn, inactivité…) — idempotent.</summary>
        public void EndSegment(float now)
        {
            // A second call, or a call with no segment, leaves the first end time unchanged.
            if (_current != null && _current.EndTime < 0) _current.EndTime = now;
        }

        /// <summary>Un event va à l'ensemble ET au segment courant s'il est encore en cours.</summary>
        public void Apply(CombatEvent e)
        {
            _overall.Apply(e);
            // Events that arrive after the segment is closed still go to the overall meter but not
            // to the segment.
            if (_current != null && _current.EndTime < 0) _current.Meter.Apply(e);
        }

        /// <summary>Meter de la source, ou null si le segment n'existe pas.</summary>
        public CombatMeter MeterFor(int source)
        {
            if (source == SOURCE_OVERALL) return _overall;
            if (source == SOURCE_CURRENT) return _current != null ? _current.Meter : null;
            // Any other negative value, or an index past the end, returns null instead of
            // throwing.
            if (source < 0 || source >= _segments.Count) return null;
            return _segments[source].Meter;
        }

        /// <summary>Durée (s) de la source — somme des segments pour «Ensemble», live pour le courant.</summary>
        public float ElapsedFor(int source, float now)
        {
            if (source == SOURCE_OVERALL)
            {
                float sum = 0f;
                // The overall duration sums segment durations, so gaps between fights are not
                // counted.
                foreach (var s in _segments) sum += SegElapsed(s, now);
                return sum;
            }
            if (source == SOURCE_CURRENT) return _current != null ? SegElapsed(_current, now) : 0f;
            if (source < 0 || source >= _segments.Count) return 0f;
            return SegElapsed(_segments[source], now);
        }

        private static float SegElapsed(Segment s, float now)
        {
            // A segment still in progress counts up to `now`; a now earlier than StartTime gives
            // 0.
            return Mathf.Max(0f, (s.EndTime >= 0 ? s.EndTime : now) - s.StartTime);
        }

        /// <summary>Libellé de la source sélectionnée (bouton du sélecteur).</summary>
        public static string SourceLabel(int source)
        {
            if (source == SOURCE_OVERALL) return "Ensemble";
            if (source == SOURCE_CURRENT) return "Actuel";
            // Indices are 0-based but labels are 1-based: index 0 shows "Combat 1".
            return "Combat " + (source + 1);
        }
    }
}
