using System;
using System.Collections.Generic;
using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Cibles des sorts offensifs : Tab fait défiler les ennemis vivants (du plus proche au
    /// plus lointain) ; un clic gauche tap sur un ennemi (collider sur le cube) le sélectionne.
    /// Échap vide la cible. Les autres scripts lisent CurrentTarget ou s'abonnent à OnTargetChanged.
    /// Attendu sur le GameObject du joueur (à côté de PlayerCubeController).
    /// </summary>
    public class TargetSelector : MonoBehaviour
    {
        [Header("Ciblage")]
        public LayerMask enemyLayer;
        public float clickMaxDistance = 100f;

        public EnemyCube CurrentTarget { get; private set; }

        /// <summary>Tous les abonnés reçoivent la nouvelle cible (ou null). Appelé au changement uniquement, pas chaque frame.</summary>
        public event Action<EnemyCube> OnTargetChanged;

        private Camera _cam;
        private RpgOrbitCamera _orbitCamera;

        private void Awake()
        {
            _cam = Camera.main;
            // The camera is looked up in Awake so that the OnEnable subscription already has it on
            // the first enable.
            _orbitCamera = FindObjectOfType<RpgOrbitCamera>();
        }

        private void OnEnable()
        {
            if (_orbitCamera != null) _orbitCamera.OnLeftClickTap += HandleLeftClickTap;
        }

        private void OnDisable()
        {
            if (_orbitCamera != null) _orbitCamera.OnLeftClickTap -= HandleLeftClickTap;
            // Clearing the target on disable releases the OnDeath subscription and notifies
            // listeners with null.
            SetTarget(null);
        }

        private void Update()
        {
            // Pendant le mode ciblage gameplay (AllyTargetingController), Tab et Échap appartiennent
            // a ce mode (revalider/annuler) — c'est son propre script qui les lit.
            if (AllyTargetingController.IsTargeting) return;

            if (Input.GetKeyDown(KeyCode.Tab))
            {
                CycleTarget();
            }

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                SetTarget(null);
            }
        }

        // Relaye par la camera : bouton gauche relache sans drag.
        private void HandleLeftClickTap(Vector2 screenPos)
        {
            if (AllyTargetingController.IsTargeting) return;
            TrySelectUnderScreenPos(screenPos);
        }

        private void TrySelectUnderScreenPos(Vector2 screenPos)
        {
            if (_cam == null) return;

            Ray ray = _cam.ScreenPointToRay(screenPos);
            // Only colliders on enemyLayer within clickMaxDistance are tested; a tap that hits
            // nothing keeps the current target.
            if (Physics.Raycast(ray, out RaycastHit hit, clickMaxDistance, enemyLayer))
            {
                EnemyCube enemy = hit.collider.GetComponent<EnemyCube>();
                if (enemy != null && !enemy.IsDead)
                {
                    SetTarget(enemy);
                }
            }
        }

        private void CycleTarget()
        {
            List<EnemyCube> alive = FindAliveEnemiesSortedByDistance();
            if (alive.Count == 0) return;

            if (CurrentTarget == null)
            {
                SetTarget(alive[0]);
                return;
            }

            // If the current target is no longer in the list, IndexOf returns -1, so the cycle
            // restarts at the nearest enemy.
            int index = alive.IndexOf(CurrentTarget);
            // The index wraps around: with 3 enemies, after the farthest (index 2) comes index 0.
            SetTarget(alive[(index + 1) % alive.Count]);
        }

        /// <summary>
        /// Fallback du mode ciblage gameplay : aucun ennemi survole a la validation du ciblage —
        /// on prend le plus proche du lanceur (meme ordre que Tab, ennemi vivant OU en CC).
        /// </summary>
        public EnemyCube AutoAcquireNearest()
        {
            List<EnemyCube> alive = FindAliveEnemiesSortedByDistance();
            EnemyCube nearest = alive.Count > 0 ? alive[0] : null;
            SetTarget(nearest);
            return nearest;
        }

        /// <summary>Cible un ennemi precis (ciblage gameplay : cible survolee a la validation).</summary>
        public void SelectTargetExternally(EnemyCube enemy)
        {
            SetTarget(enemy);
        }

        private List<EnemyCube> FindAliveEnemiesSortedByDistance()
        {
            var list = new List<EnemyCube>();
            // All enemies in the scene are scanned on every call; this runs only on Tab, on death
            // or on fallback, never every frame.
            foreach (var enemy in FindObjectsOfType<EnemyCube>())
            {
                // En CC = encore en vie : ciblable malgre le drapeau — on verifie donc IsDead
                // exclusivement.
                if (!enemy.IsDead) list.Add(enemy);
            }

            // Distances are measured from this object's position, and squared distances are
            // compared to avoid square roots.
            Vector3 origin = transform.position;
            list.Sort((a, b) =>
                (a.transform.position - origin).sqrMagnitude.CompareTo((b.transform.position - origin).sqrMagnitude));
            return list;
        }

        private void SetTarget(EnemyCube enemy)
        {
            // Reassigning the same target does nothing: no resubscription and no event.
            if (CurrentTarget == enemy) return;

            // Moving the OnDeath subscription from the old target to the new one keeps one
            // subscription at most.
            if (CurrentTarget != null) CurrentTarget.OnDeath -= HandleTargetDeath;

            CurrentTarget = enemy;

            if (CurrentTarget != null) CurrentTarget.OnDeath += HandleTargetDeath;

            OnTargetChanged?.Invoke(CurrentTarget);
        }

        private void HandleTargetDeath(EnemyCube dead)
        {
            // When the target dies, selection falls to the nearest living enemy, or to null if
            // none is left.
            List<EnemyCube> alive = FindAliveEnemiesSortedByDistance();
            SetTarget(alive.Count > 0 ? alive[0] : null);
        }
    }
}
