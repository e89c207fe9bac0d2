using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>Sortie de l'arène (objectif FLEE_REACHED), posée par ArenaSetup : le joueur qui y entre fuit le combat.</summary>
    public class SortieArene : MonoBehaviour
    {
        public ArenaSetup arene;

        private void OnTriggerEnter(Collider other)
        {
            PlayerCubeController joueur = other.GetComponent<PlayerCubeController>();
            if (joueur != null && arene != null) arene.Fuir(joueur);
        }
    }
}
