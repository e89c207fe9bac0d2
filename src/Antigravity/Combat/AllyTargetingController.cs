using System;
using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Ciblage d'un allié pour un sort de faction Allié : BeginTargeting ouvre le mode, puis un clic
    /// gauche sur un allié (ou sur l'avatar du HUD, via Confirm) le désigne, Tab valide sur le joueur
    /// lui-même, Échap annule. Pendant le mode, clic gauche, Tab et Échap lui appartiennent
    /// (TargetSelector et PlayerCubeController les ignorent via IsTargeting).
    /// </summary>
    public class AllyTargetingController : MonoBehaviour
    {
        public static AllyTargetingController Instance { get; private set; }

        /// <summary>Vrai entre BeginTargeting et la confirmation ou l'annulation.</summary>
        public static bool IsTargeting => Instance != null && Instance._onConfirm != null;

        public float clickMaxDistance = 100f;

        private Action<ICombatUnit> _onConfirm;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void BeginTargeting(Action<ICombatUnit> onConfirm)
        {
            _onConfirm = onConfirm;
            Debug.Log("[AllyTargetingController] Choisis un allié (clic gauche), Tab = soi-même, Échap = annuler.");
        }

        public void Confirm(ICombatUnit unit)
        {
            if (_onConfirm == null || unit == null) return;
            Action<ICombatUnit> onConfirm = _onConfirm;
            _onConfirm = null;
            onConfirm(unit);
        }

        public void Cancel()
        {
            if (_onConfirm == null) return;
            _onConfirm = null;
            Debug.Log("[AllyTargetingController] Ciblage annulé.");
        }

        // Keys are read in LateUpdate, so the other scripts' Update of the same frame still sees
        // IsTargeting and leaves Tab, Escape and the click to this mode.
        private void LateUpdate()
        {
            if (!IsTargeting) return;

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Cancel();
            }
            else if (Input.GetKeyDown(KeyCode.Tab))
            {
                Confirm(LocalPlayer());
            }
            else if (Input.GetMouseButtonDown(0))
            {
                ICombatUnit ally = AllyUnder(Input.mousePosition);
                if (ally != null) Confirm(ally);
            }
        }

        private ICombatUnit AllyUnder(Vector2 screenPos)
        {
            Camera cam = Camera.main;
            if (cam == null) return null;
            if (!Physics.Raycast(cam.ScreenPointToRay(screenPos), out RaycastHit hit, clickMaxDistance)) return null;
            ICombatUnit unit = hit.collider.GetComponent<ICombatUnit>();
            return unit != null && unit.Faction != UnitFaction.Ennemi ? unit : null;
        }

        private static ICombatUnit LocalPlayer()
        {
            foreach (PlayerCubeController player in FindObjectsOfType<PlayerCubeController>())
                if (!player.IsSpawned || player.IsOwner) return player;
            return null;
        }
    }
}
