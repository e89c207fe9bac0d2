using System;
using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// États de la partie (exploration, combat, résolution) : RequestCombat lance le combat décrit
    /// par CombatBridge dans l'arène (ArenaSetup), EndCombat passe en résolution. Les abonnés
    /// (OllamaChat...) suivent OnStateChanged. Singleton conservé entre les scènes ([Managers]).
    /// </summary>
    public class GameStateManager : MonoBehaviour
    {
        public static GameStateManager Instance { get; private set; }

        public GameState CurrentState { get; private set; } = GameState.Exploration;

        public event Action<GameState> OnStateChanged;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            transform.SetParent(null);
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>Passe en Combat et démarre l'arène avec la demande remise à CombatBridge.</summary>
        public void RequestCombat()
        {
            if (CurrentState == GameState.Combat)
            {
                Debug.LogWarning("[GameStateManager] Combat déjà en cours — demande ignorée.");
                return;
            }
            CombatRequest request = CombatBridge.Instance != null ? CombatBridge.Instance.CurrentRequest : null;
            if (request == null)
            {
                Debug.LogWarning("[GameStateManager] Aucune demande de combat (CombatBridge.SetRequest) — ignoré.");
                return;
            }
            SetState(GameState.Combat);

            ArenaSetup arena = FindObjectOfType<ArenaSetup>();
            if (arena == null) arena = new GameObject("ArenaSetup").AddComponent<ArenaSetup>();
            arena.StartCombat(request);
        }

        /// <summary>Appelé par ArenaSetup à la fin du combat.</summary>
        public void EndCombat(CombatOutcome outcome)
        {
            Debug.Log($"[GameStateManager] Fin du combat : {outcome}.");
            SetState(GameState.Resolution);
        }

        private void SetState(GameState state)
        {
            CurrentState = state;
            Debug.Log($"[GameStateManager] État : {state}");
            OnStateChanged?.Invoke(state);
        }
    }
}
