using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Zone de jeu nommée dans l'arène — ajouter ce script + un BoxCollider (Is Trigger coché)
    /// à un GameObject, placer et redimensionner ce collider pour couvrir la zone voulue.
    ///
    /// Quand le joueur entre dans la zone, une bannière affiche son nom et sa description
    /// (via ArenaZoneBanner).
    /// </summary>
    [RequireComponent(typeof(BoxCollider))]
    public class ArenaZoneMarker : MonoBehaviour
    {
        public string displayName = "Zone";
        [TextArea] public string description = "";

        /// <summary>
        /// Fires for every collider entering the trigger, so anything that is not the player must
        /// be filtered out before the banner is shown.
        /// </summary>
        void OnTriggerEnter(Collider other)
        {
            // Searches parents because the entering collider may sit on a child object of the
            // player rather than on its root.
            if (other.GetComponentInParent<PlayerCubeController>() == null)
            {
                return;
            }
            ArenaZoneBanner.ShowZone(displayName, description);
        }
    }
}
