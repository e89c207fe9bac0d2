using System.Collections.Generic;
using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Pont entre la scène de chat (IA, rencontres) et le combat : garde la CombatRequest remise par
    /// GameActionExecutor jusqu'à ce qu'ArenaSetup la lise au démarrage du combat. Singleton conservé
    /// entre les scènes ([Managers]).
    /// </summary>
    public class CombatBridge : MonoBehaviour
    {
        public static CombatBridge Instance { get; private set; }

        /// <summary>Demande du combat à venir ou en cours (null tant qu'aucune n'a été remise).</summary>
        public CombatRequest CurrentRequest { get; private set; }

        private void Awake()
        {
            // Keeps only the first instance, like the other managers.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            transform.SetParent(null);
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>À appeler avant GameStateManager.RequestCombat : le combat lit cette demande.</summary>
        public void SetRequest(CombatRequest request)
        {
            CurrentRequest = request;
            Debug.Log($"[CombatBridge] Demande de combat : {request?.objective} ennemis={string.Join(",", request?.enemies ?? new List<EnemyDescriptor>())}");
        }
    }
}
