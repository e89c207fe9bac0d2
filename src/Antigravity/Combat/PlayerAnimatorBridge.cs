using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Fait le lien entre le jeu (CombatEvents, déplacement du Rigidbody) et l'Animator Controller :
    /// pose les paramètres (Speed, InCombat, IsChanneling) et déclenche les triggers (Attack).
    ///
    /// Si le champ animator est vide, l'Animator est cherché parmi les enfants du personnage.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class PlayerAnimatorBridge : MonoBehaviour
    {
        public Animator animator;

        public float maxSpeed = 5f;

        [Tooltip("Vitesse de rattrapage du paramètre \"Speed\" envoyé à l'Animator vers la vraie vitesse du Rigidbody (plus haut = plus réactif, plus bas = plus lissé). Sans ça, la Blend Tree Idle/Marche/Course reçoit la vitesse brute et saute instantanément d'une extrémité à l'autre à chaque appui/relâchement de touche (le déplacement n'a lui-même aucune accélération, voir PlayerCubeController.HandleMovement) — le lissage se fait uniquement ici, côté animation, pour ne pas toucher à la réactivité du déplacement/combat. Même principe que _animationBlend dans le ThirdPersonController des Starter Assets Unity (Mathf.Lerp vers la vitesse cible à chaque frame).")]
        public float speedBlendRate = 8f;
        private float _speedBlend;

        [Tooltip("Fraction (0-1) de la durée du cast à laquelle le geste de \"lancer\" a lieu visuellement dans castSpellClip (ex. 0.75 = le personnage relâche le sort aux 3/4 de l'animation). CombatSpellCaster applique l'effet du sort à ce moment-là plutôt qu'à la toute fin, pour que dégâts/soins tombent pile quand le geste se voit. À ajuster si le clip de cast change.")]
        [Range(0f, 1f)]
        public float castReleaseFraction = 0.75f;

        [Tooltip("Clip actuellement câblé sur l'état \"CastSpell\" de l'Animator Controller — sert uniquement à lire sa durée pour calculer le multiplicateur de vitesse dans TriggerCastSpell. À remettre à jour si le clip de cast change (voir aussi le chantier en cours : nouvelle animation dédiée à la Canalisation).")]
        public AnimationClip castSpellClip;

        [Tooltip("Délai (secondes) avant le décollage, pour un saut EN DÉPLACEMENT uniquement (voir TriggerJump) : le personnage reste sur Locomotion (vraie marche/course) pendant ce délai avant de basculer direct sur Jump_Action, car Jump_Prep n'a pas d'image de marche (les pieds se figeraient en position de saut dès l'appui sur Espace, même en pleine foulée). Pour un saut à l'arrêt (TriggerJumpFromIdle), Jump_Prep joue directement, pas besoin de ce délai côté script.")]
        public float jumpPrepDelay = 0.4f;

        private static readonly int SpeedParam = Animator.StringToHash("Speed");
        private static readonly int AttackTrigger = Animator.StringToHash("Attack");
        private static readonly int CastSpellTrigger = Animator.StringToHash("CastSpell");
        private static readonly int InCombatParam = Animator.StringToHash("InCombat");
        private static readonly int IsChannelingParam = Animator.StringToHash("IsChanneling");
        private static readonly int CastSpeedMultiplierParam = Animator.StringToHash("CastSpeedMultiplier");
        private static readonly int JumpTrigger = Animator.StringToHash("Jump");
        private static readonly int JumpPrepTrigger = Animator.StringToHash("JumpPrep");
        private static readonly int DeathTrigger = Animator.StringToHash("Death");

        public bool InCombat;
        public bool IsChanneling;

        private Rigidbody _rb;

        /// <summary>Délai d'attente avant le décollage d'un saut en déplacement
        /// (voir jumpPrepDelay), utilisé par PlayerCubeController.JumpRoutine.</summary>
        public float JumpLiftoffDelay => jumpPrepDelay;

        /// <summary>True tant que l'Animator est dans un état de saut
        /// (voir AnimatorRootMotionRelay.IsInAnyJumpState).</summary>
        public bool IsInJumpState()
        {
            if (animator == null) return false;
            return AnimatorRootMotionRelay.IsInAnyJumpState(animator);
        }

        private void Awake()
        {
            _rb = GetComponent<Rigidbody>();
            if (animator == null)
            {
                animator = GetComponentInChildren<Animator>();
            }
        }

        private void Update()
        {
            if (animator == null || _rb == null) return;
            // Only the horizontal part of the Rigidbody velocity drives Speed, so rising or
            // falling during a jump never pushes the blend toward walk or run.
            Vector3 horizontalVelocity = new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z);
            float targetSpeed = ComputeSpeedParam(horizontalVelocity.magnitude, maxSpeed);
            // Frame-rate dependent smoothing: at 60 fps with speedBlendRate 8, each frame closes
            // about 13% of the remaining gap (8 / 60).
            _speedBlend = Mathf.Lerp(_speedBlend, targetSpeed, Time.deltaTime * speedBlendRate);
            // En dessous de cette marge, on verrouille exactement sur la cible : Lerp ne l'atteint
            // jamais tout seul et laisserait un reliquat infime.
            if (Mathf.Abs(_speedBlend - targetSpeed) < 0.001f)
            {
                _speedBlend = targetSpeed;
            }
            // Speed, InCombat and IsChanneling are written every frame, so setting the public
            // InCombat or IsChanneling fields is enough for the Animator to follow them on the
            // next Update.
            animator.SetFloat(SpeedParam, _speedBlend);
            animator.SetBool(InCombatParam, InCombat);
            animator.SetBool(IsChannelingParam, IsChanneling);
        }

        public void TriggerAttack()
        {
            if (animator != null) animator.SetTrigger(AttackTrigger);
        }

        /// <summary>Saut en déplacement — déclenche le trigger "Jump" (Jump_Action directement).
        /// PlayerCubeController.HandleJump choisit entre ce saut et TriggerJumpFromIdle.</summary>
        public void TriggerJump()
        {
            if (animator != null) animator.SetTrigger(JumpTrigger);
        }

        /// <summary>Saut depuis l'arrêt — Jump_Prep (cycle "s'accroupit") avant Jump_Action.</summary>
        public void TriggerJumpFromIdle()
        {
            if (animator != null) animator.SetTrigger(JumpPrepTrigger);
        }

        public void TriggerDeath()
        {
            if (animator != null) animator.SetTrigger(DeathTrigger);
        }

        /// <summary>Cast d'un sort. La durée du cast varie par sort mais le geste reste le même
        /// clip — on accélère ou ralentit l'ANIMATION (CastSpeedMultiplier) pour qu'elle se termine
        /// pile quand le cast finit, plutôt que de changer de clip de sort en sort.</summary>
        public void TriggerCastSpell(float castDuration)
        {
            if (animator == null) return;
            // A multiplier of 1 plays the clip at normal speed when the duration is zero or
            // negative, or when the clip is missing or empty, which avoids a division by zero.
            float speedMultiplier = 1f;
            if (castDuration > 0f && castSpellClip != null && castSpellClip.length > 0f)
            {
                // Example: a 2 s clip and a 1 s cast give 2, so the clip plays twice as fast; a 4
                // s cast gives 0.5.
                speedMultiplier = castSpellClip.length / castDuration;
            }
            // The multiplier is set before the trigger so the CastSpell state starts with the
            // right speed.
            animator.SetFloat(CastSpeedMultiplierParam, speedMultiplier);
            animator.SetTrigger(CastSpellTrigger);
        }

        /// <summary>
        /// Maps a speed onto 0..1 for the blend tree; a maxSpeed of zero or less returns 0 instead
        /// of dividing by it. Example: 2.5 at maxSpeed 5 gives 0.5, and 12 gives 1.
        /// </summary>
        public static float ComputeSpeedParam(float currentSpeed, float maxSpeed)
        {
            if (maxSpeed <= 0f) return 0f;
            return Mathf.Clamp01(currentSpeed / maxSpeed);
        }

        /// <summary>
        /// True only for damage dealt by the player faction; damage from other factions does not
        /// match.
        /// </summary>
        public static bool IsPlayerDamageEvent(CombatEvent e)
        {
            return e.Kind == CombatEventKind.Damage && e.SourceFaction == UnitFaction.Joueur;
        }

        public static bool IsPlayerSpellCastEvent(CombatEvent e)
        {
            return e.Kind == CombatEventKind.SpellCast && e.SourceFaction == UnitFaction.Joueur;
        }
    }
}
