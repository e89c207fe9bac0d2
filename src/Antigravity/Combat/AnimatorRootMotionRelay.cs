using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Lecture de l'état de l'Animator du joueur pour le saut : tant qu'un état de saut est courant,
    /// le mouvement vertical vient de l'animation (PlayerCubeController coupe la gravité).
    /// </summary>
    public static class AnimatorRootMotionRelay
    {
        /// <summary>États de saut du contrôleur (Jump_Prep puis Jump_Action), sous leur nom d'état
        /// ou sous le nom du trigger qui y mène (JumpPrep, Jump).</summary>
        private static readonly string[] JumpStates = { "Jump_Prep", "Jump_Action", "JumpPrep", "Jump" };

        public static bool IsInAnyJumpState(Animator animator)
        {
            if (animator == null) return false;
            AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
            foreach (string name in JumpStates)
                if (state.IsName(name)) return true;
            return false;
        }
    }
}
