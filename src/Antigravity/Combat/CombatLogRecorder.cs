using System;
using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Abonné automatique aux <see cref="CombatEvents"/> : maintient les stats live et écrit un log
    /// JSON par combat. Instancié automatiquement après le chargement de la première scène et
    /// conservé entre les scènes (DontDestroyOnLoad).
    /// </summary>
    [DisallowMultipleComponent]
    public class CombatLogRecorder : MonoBehaviour
    {
        private readonly CombatStats _stats = new CombatStats();
        private CombatSession _session;

        /// <summary>Auto-wiring — voir la classe. Appelé une seule fois au démarrage du jeu.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            var go = new GameObject("CombatLogRecorder");
            go.AddComponent<CombatLogRecorder>();
            DontDestroyOnLoad(go);
        }

        /// <summary>
        /// The subscription follows the component's enabled state; while disabled, no event is
        /// recorded.
        /// </summary>
        private void OnEnable() => CombatEvents.OnEvent += OnCombatEvent;

        private void OnDisable() => CombatEvents.OnEvent -= OnCombatEvent;

        private void OnCombatEvent(CombatEvent e)
        {
            switch (e.Kind)
            {
                case CombatEventKind.CombatStart:
                    // A second start without an end discards the open session without writing it,
                    // and resets the stats.
                    StartSession();
                    break;

                case CombatEventKind.CombatEnd:
                    EndSession((CombatOutcome)e.Amount);
                    break;

                default:
                    // Hors session (ex : entraînement) → rien n'est compté ni enregistré.
                    if (_session == null) return;
                    _stats.Apply(e);
                    _session.events.Add(CombatEventDto.From(e));
                    break;
            }
        }

        private void StartSession()
        {
            _stats.Reset();
            _session = new CombatSession
            {
                sessionId = Guid.NewGuid().ToString("N"),
                startedAtIso = DateTime.UtcNow.ToString("o"),
                // Composition de l'équipe et des sorts au moment exact où le combat démarre.
                playerBuild = CombatLogWriter.CaptureBuild()
            };
        }

        private void EndSession(CombatOutcome outcome)
        {
            if (_session == null) return;
            _session.outcome = outcome.ToString();
            // The duration is the timestamp of the last recorded event, not the time of the end
            // event; with no events it is 0.
            _session.durationSeconds = _session.events.Count > 0 ? _session.events[_session.events.Count - 1].time : 0f;
            _session.totalDamageDealt = _stats.DamageDealt;
            _session.totalDamageTaken = _stats.DamageTaken;
            _session.totalHealing = _stats.Healing;
            _session.spellsCast = _stats.SpellsCast;
            _session.enemiesKilled = _stats.EnemiesKilled;
            CombatLogWriter.WriteToDisk(_session);
            // Clearing the session afterwards makes a repeated end event a no-op.
            _session = null;
        }
    }
}
