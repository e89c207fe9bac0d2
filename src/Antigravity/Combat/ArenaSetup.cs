using System.Collections.Generic;
using System.Linq;
using Antigravity.Personnage;
using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Arène de combat : un sol, et les ennemis de la CombatRequest alignés face au joueur.
    /// Publie le début du combat sur CombatEvents quand les ennemis sont posés, et sa fin : victoire
    /// quand le dernier meurt ou, pour SURVIVE_TIMER:N, après N secondes tenues ; fuite quand le joueur
    /// atteint la sortie (FLEE_REACHED). L'issue est envoyée au MJ ([COMBAT_RESULT]).
    /// SpawnedEnemies garde l'ordre d'apparition : CombatSpellCaster y désigne les ennemis par indice.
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

        private CombatRequest _request;
        private float _debutCombat;
        private GameObject _sortie;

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

            _request = request;
            _debutCombat = Time.time;
            if (_sortie != null) Destroy(_sortie);
            if (request.objective == CombatObjective.FLEE_REACHED) _sortie = PlacerSortie();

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

            FinirCombat(CombatOutcome.Victoire);
        }

        private void Update()
        {
            // SURVIVE_TIMER:N : victoire une fois N secondes passées, le joueur en vie.
            if (!CombatEnCours || _request.objective != CombatObjective.SURVIVE_TIMER) return;
            if (Time.time - _debutCombat >= _request.objectiveParam && CharacterManager.Instance.HP > 0)
                FinirCombat(CombatOutcome.Victoire);
        }

        /// <summary>FLEE_REACHED : une sortie au bord de l'arène, à l'opposé des ennemis.</summary>
        private GameObject PlacerSortie()
        {
            var sortie = new GameObject("Sortie");
            sortie.transform.SetParent(transform, false);
            sortie.transform.localPosition = new Vector3(0f, 1f, 2f - tailleSol * 0.5f);
            var zone = sortie.AddComponent<BoxCollider>();
            zone.isTrigger = true;
            zone.size = new Vector3(4f, 2f, 4f);
            sortie.AddComponent<SortieArene>().arene = this;
            return sortie;
        }

        /// <summary>Appelé par la sortie quand le joueur l'atteint.</summary>
        public void Fuir(ICombatUnit joueur)
        {
            if (!CombatEnCours) return;
            CombatEvents.RaiseFlee(joueur);
            FinirCombat(CombatOutcome.Fuite);
        }

        private void FinirCombat(CombatOutcome issue)
        {
            CombatEnCours = false;
            if (_sortie != null) Destroy(_sortie);
            CombatEvents.RaiseCombatEnd(issue);
            if (GameStateManager.Instance != null) GameStateManager.Instance.EndCombat(issue);

            // Le MJ reprend la narration à partir de l'issue (protocole de OllamaChat).
            OllamaChat chat = FindObjectOfType<OllamaChat>();
            if (chat == null) return;
            int vaincus = SpawnedEnemies.Count(e => e != null && e.IsDead);
            chat.AddMessage(OllamaChat.ChatActor.System, $"[COMBAT_RESULT] Issue : {issue}. Ennemis vaincus : {vaincus}/{SpawnedEnemies.Count}. " +
                $"Durée : {Mathf.RoundToInt(Time.time - _debutCombat)} s.", sendToAI: true);
        }
    }
}
