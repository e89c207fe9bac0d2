using System.Collections.Generic;
using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Arène de combat (PoC) : un sol, et les ennemis de la CombatRequest alignés face au joueur.
    /// Publie le début du combat sur CombatEvents quand les ennemis sont posés, et sa fin (victoire)
    /// quand le dernier meurt. SpawnedEnemies garde l'ordre d'apparition : CombatSpellCaster y
    /// désigne les ennemis par indice.
    /// </summary>
    public class ArenaSetup : MonoBehaviour
    {
        [Header("Arène")]
        public float tailleSol = 40f;
        [Tooltip("Distance (m) entre le centre de l'arène et la ligne des ennemis.")]
        public float distanceEnnemis = 8f;
        public float ecartEnnemis = 2.5f;

        public List<EnemyCube> SpawnedEnemies { get; } = new List<EnemyCube>();

        public bool CombatEnCours { get; private set; }

        private void Awake()
        {
            // Sol : un pavé dont le dessus est à la hauteur de l'arène.
            var sol = GameObject.CreatePrimitive(PrimitiveType.Cube);
            sol.name = "Sol";
            sol.transform.SetParent(transform, false);
            sol.transform.localScale = new Vector3(tailleSol, 1f, tailleSol);
            sol.transform.localPosition = new Vector3(0f, -0.5f, 0f);
        }

        /// <summary>Pose les ennemis de la demande et ouvre le combat.</summary>
        public void StartCombat(CombatRequest request)
        {
            if (request == null || request.enemies == null || request.enemies.Count == 0)
            {
                Debug.LogWarning("[ArenaSetup] Demande de combat vide — aucun ennemi à placer.");
                return;
            }

            foreach (EnemyCube old in SpawnedEnemies)
                if (old != null) Destroy(old.gameObject);
            SpawnedEnemies.Clear();

            int total = 0;
            foreach (EnemyDescriptor d in request.enemies) total += Mathf.Max(0, d.count);

            foreach (EnemyDescriptor d in request.enemies)
            {
                for (int n = 1; n <= d.count; n++)
                {
                    // Une ligne centrée face au joueur : 3 ennemis espacés de 2,5 m sont en x = -2,5 / 0 / 2,5.
                    float x = (SpawnedEnemies.Count - (total - 1) * 0.5f) * ecartEnnemis;
                    SpawnedEnemies.Add(Spawn($"{d.typeId}_{n}", new Vector3(x, 0.5f, distanceEnnemis)));
                }
            }

            CombatEnCours = true;
            CombatEvents.RaiseCombatStart();
            Debug.Log($"[ArenaSetup] Combat lancé : {SpawnedEnemies.Count} ennemi(s), objectif {request.objective}.");
        }

        private EnemyCube Spawn(string nom, Vector3 localPosition)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = nom;
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPosition;
            var enemy = go.AddComponent<EnemyCube>();
            enemy.OnDeath += HandleEnemyDeath;
            return enemy;
        }

        private void HandleEnemyDeath(EnemyCube dead)
        {
            if (!CombatEnCours) return;
            foreach (EnemyCube e in SpawnedEnemies)
                if (e != null && !e.IsDead) return;

            CombatEnCours = false;
            CombatEvents.RaiseCombatEnd(CombatOutcome.Victoire);
            if (GameStateManager.Instance != null) GameStateManager.Instance.EndCombat(CombatOutcome.Victoire);
        }
    }
}
