/*
 * Runs the local player's input each frame: it moves the Rigidbody by setting its velocity
 * directly, slides that velocity along walls, runs jumps as a coroutine that hands timing to
 * PlayerAnimatorBridge, auto-attacks an enemy chosen by right-click, and teleports the body back
 * after a long fall. Health lives in CharacterManager.Instance, so damage, healing, attack power
 * and IsDead all read or write that shared singleton and raise CombatEvents with the HP that
 * results. _isJumping is shared by the jump coroutine and the fall rescue, which both clear it.
 */
using Antigravity.Personnage;
using System.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Antigravity.Combat
{
[RequireComponent(typeof(Rigidbody))]
public class PlayerCubeController : NetworkBehaviour, ICombatUnit, IStatBonusSource
{
    [Header("Déplacement")]
    public float moveSpeed = 5f;
    public float turnSpeed = 120f;
    /// <summary>
    /// Multiplies moveSpeed while Shift is held, so with the defaults a sprint runs at 5 × 10 = 50
    /// units per second.
    /// </summary>
    public float sprintMultiplier = 10f;
    public LayerMask enemyLayer;

    [Header("Attaque")]
    public float attackDamage = 15f;
    public float attackRange = 2f;
    public float attackCooldown = 0.5f;

    [Header("S\u00e9curit\u00e9 anti-chute")]
    public float fallSafetyThreshold = 20f;
    /// <summary>
    /// The downward ray length used to decide that the body is standing over ground.
    /// </summary>
    public float groundCheckDistance = 3f;
    public LayerMask groundCheckMask = ~0;

    private Rigidbody _rb;
    private float _nextAttackTime;
    private TargetSelector _targetSelector;
    private RpgOrbitCamera _orbitCamera;
    private PlayerAnimatorBridge _animatorBridge;
    private EnemyCube _autoAttackTarget;
    /// <summary>
    /// Holds last frame's state of both mouse buttons, so the camera snap runs only on the frame
    /// both buttons go down.
    /// </summary>
    private bool _bothMouseWasHeld;

    #region ICombatUnit

    public UnitFaction Faction => UnitFaction.Joueur;
    public Transform Transform => transform;
    public string DisplayName => "Joueur";
    public bool IsDead => CharacterManager.Instance != null && CharacterManager.Instance.HP <= 0;

    public void ApplyDamage(int amount, ICombatUnit source = null)
    {
        TakeDamage(amount, source);
    }

    public void ApplyHealing(int amount, ICombatUnit source = null)
    {
        // Zero or negative amounts are ignored, so no heal event is raised for them.
        if (CharacterManager.Instance == null || amount <= 0) return;
        CharacterManager.Instance.ModifyHP(amount);
        CombatEvents.RaiseHeal(source, this, amount, CharacterManager.Instance.HP, CharacterManager.Instance.MaxHP);
    }

    public int GetAttackPower(CategorieEffet categorie)
    {
        if (CharacterManager.Instance == null) return 0;
        return CharacterManager.Instance.GetAttackPower(categorie);
    }

    #endregion

    private void Awake()
    {
        _rb = GetComponent<Rigidbody>();
        _rb.freezeRotation = true;
        _targetSelector = GetComponent<TargetSelector>();
        _orbitCamera = FindObjectOfType<RpgOrbitCamera>();
        _animatorBridge = GetComponent<PlayerAnimatorBridge>();
    }

    private void OnEnable()
    {
        if (_orbitCamera != null) _orbitCamera.OnRightClickTap += HandleRightClickTap;
    }

    private void OnDisable()
    {
        if (_orbitCamera != null) _orbitCamera.OnRightClickTap -= HandleRightClickTap;
    }

    private void Update()
    {
        // When the object is not network-spawned, Update still runs, so the controller also works
        // offline.
        if (IsSpawned && !IsOwner) return;

        HandleMovement();
        HandleJump();
        HandleAutoAttack();
        HandleFallSafety();

        if (_animatorBridge != null)
        {
            // The combat pose follows whether an auto-attack target is set, not whether damage was
            // recently dealt.
            _animatorBridge.InCombat = _autoAttackTarget != null;
        }
    }

    /// <summary>Saut — à l'arrêt, Jump_Prep puis Jump_Action ; en déplacement, Jump_Action
    /// directement après JumpLiftoffDelay. Aucun nouveau saut tant que le précédent n'est pas fini.</summary>
    private void HandleJump()
    {
        // _isJumping stays true until the coroutine ends or the fall rescue clears it, so pressing
        // Space again during a jump does nothing.
        if (!_isJumping && Input.GetKeyDown(KeyCode.Space))
        {
            _isJumping = true;
            Vector3 horizontalVelocity = new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z);
            // The squared speed is compared with 0.1² = 0.01, so a horizontal speed of 0.05 counts
            // as standing and 0.2 counts as moving.
            bool wasMoving = horizontalVelocity.sqrMagnitude > JUMP_MOVING_THRESHOLD * JUMP_MOVING_THRESHOLD;
            StartCoroutine(JumpRoutine(wasMoving));
        }
    }

    private const float JUMP_MOVING_THRESHOLD = 0.1f;

    private bool _isJumping;

    private IEnumerator JumpRoutine(bool wasMoving)
    {
        if (_animatorBridge == null)
        {
            // Without an animator bridge there is no jump state to wait on, so the flag is cleared
            // and no jump happens.
            _isJumping = false;
            yield break;
        }

        if (!wasMoving)
        {
            _animatorBridge.TriggerJumpFromIdle();
        }
        else
        {
            // Pas d'image de marche dans JumpPrep (cycle "s'accroupit") : si on entrait direct en
            // JumpPrep depuis Locomotion, les jambes se figeraient en position de saut dès
            // l'appui sur Espace, même en pleine course — on reste donc sur vraie locomotion
            // pendant que _isJumping bloque tout re-déclenchement, puis on bascule d'un coup.
            yield return new WaitForSeconds(_animatorBridge.JumpLiftoffDelay);
        }

        if (wasMoving)
        {
            _animatorBridge.TriggerJump();
        }

        // Gravity is switched off and vertical speed set to zero for the whole jump.
        // HandleMovement keeps the current y velocity, so it does not undo this.
        _rb.useGravity = false;
        _rb.linearVelocity = new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z);
        // Gives the Animator one update to act on the trigger before the jump state is polled, so
        // WaitUntil does not see the state from before the jump.
        yield return null;

        yield return new WaitUntil(() => !_animatorBridge.IsInJumpState());

        // Gravity comes back only once the Animator has left every jump state.
        _rb.useGravity = true;
        _isJumping = false;
    }

    private Vector3 _lastSafeGroundPosition;
    private bool _hasSafeGroundPosition;

    private void HandleFallSafety()
    {
        if (Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit, groundCheckDistance, groundCheckMask, QueryTriggerInteraction.Ignore))
        {
            // Each frame with ground under the body within groundCheckDistance records a new
            // rescue point.
            _lastSafeGroundPosition = transform.position;
            _hasSafeGroundPosition = true;
        }

        if (!_hasSafeGroundPosition) return;
        // With a last safe y of 2 and a threshold of 20, the rescue fires once y drops below -18.
        if (transform.position.y >= _lastSafeGroundPosition.y - fallSafetyThreshold) return;

        Debug.LogWarning($"[PlayerCubeController] Chute sous la carte d\u00e9tect\u00e9e (y={transform.position.y:F1}) — t\u00e9l\u00e9portation de secours vers {_lastSafeGroundPosition}.");
        Vector3 respawn = _lastSafeGroundPosition + Vector3.up * 0.5f;
        _rb.linearVelocity = Vector3.zero;
        _rb.angularVelocity = Vector3.zero;
        // Both the Rigidbody and the Transform are moved, so the Transform matches the new
        // position in the same frame.
        _rb.position = respawn;
        transform.position = respawn;
        _rb.useGravity = true;
        // Gravity is restored and the jump flag cleared here because a fall can happen while
        // JumpRoutine has gravity switched off.
        _isJumping = false;
    }
    private void HandleMovement()
    {
        bool bothMouseButtons = Input.GetMouseButton(0) && Input.GetMouseButton(1);
        if (bothMouseButtons && !_bothMouseWasHeld && _orbitCamera != null)
        {
            Vector3 camFlatForward = _orbitCamera.transform.forward;
            camFlatForward.y = 0f;
            if (camFlatForward.sqrMagnitude > 0.0001f)
            {
                // Turns the body to face the camera's flat forward direction and resets the
                // camera's yaw offset.
                transform.rotation = Quaternion.LookRotation(camFlatForward.normalized, Vector3.up);
            }
            _orbitCamera.ResetYawOffset();
        }
        _bothMouseWasHeld = bothMouseButtons;

        // While both mouse buttons are held, the body moves forward and S is ignored.
        Vector3 localMoveDir = PlayerMovementMath.ComputeLocalMoveInput(
            Input.GetKey(KeyCode.W) || bothMouseButtons,
            Input.GetKey(KeyCode.S) && !bothMouseButtons,
            Input.GetKey(KeyCode.Q),
            Input.GetKey(KeyCode.E));

        float currentSpeed = (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            ? moveSpeed * sprintMultiplier
            : moveSpeed;
        Vector3 worldDir = transform.right * localMoveDir.x + transform.forward * localMoveDir.z;
        worldDir = DeflectAroundObstacle(worldDir);
        // Velocity is replaced every frame, with no acceleration, while the vertical part is kept
        // so that gravity and jumps still act.
        _rb.linearVelocity = new Vector3(worldDir.x * currentSpeed, _rb.linearVelocity.y, worldDir.z * currentSpeed);

        float turnDir = PlayerMovementMath.ComputeTurnInput(Input.GetKey(KeyCode.A), Input.GetKey(KeyCode.D));
        if (turnDir != 0f)
        {
            transform.Rotate(Vector3.up, turnDir * turnSpeed * Time.deltaTime);
        }
    }

    private const float ObstacleProbeRadius = 0.4f;
    private const float ObstacleProbeDistance = 0.7f;

    private Vector3 DeflectAroundObstacle(Vector3 worldDir)
    {
        // A direction near zero skips the probe, so standing still costs no sphere cast.
        if (worldDir.sqrMagnitude < 0.0001f) return worldDir;

        // The probe starts one unit above the pivot and sweeps a 0.4-radius sphere up to 0.7 units
        // along the move direction.
        Vector3 rayOrigin = transform.position + Vector3.up;
        if (Physics.SphereCast(rayOrigin, ObstacleProbeRadius, worldDir.normalized, out RaycastHit hit,
                               ObstacleProbeDistance, ~0, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.gameObject == gameObject) return worldDir;

            Vector3 normal = new Vector3(hit.normal.x, 0f, hit.normal.z);
            // Floors, ceilings and gentle slopes (|normal.y| > 0.5) are not treated as walls.
            if (Mathf.Abs(hit.normal.y) > 0.5f || normal.sqrMagnitude < 0.0001f) return worldDir;

            normal.Normalize();
            float intoWall = Vector3.Dot(worldDir, normal);
            // Removes the part of the motion that points into the wall. Moving at 45° into a wall
            // facing -z keeps only the sideways part.
            Vector3 deflected = worldDir - intoWall * normal;
            // When moving head-on into a wall, almost nothing is left after the removal, so the
            // body slides along the wall instead. Facing +z toward a wall with normal (0,0,-1),
            // the tangent is (-1,0,0), its dot product with right (1,0,0) is negative, and the
            // body slides right.
            if (deflected.sqrMagnitude < 0.05f)
            {
                Vector3 tangent = Vector3.Cross(Vector3.up, normal).normalized;
                float sign = Vector3.Dot(transform.right, tangent) >= 0f ? 1f : -1f;
                deflected = tangent * sign;
            }
            // Speed is kept: the new direction is scaled back to the length of the input.
            return deflected.normalized * worldDir.magnitude;
        }
        return worldDir;
    }

    private void HandleRightClickTap(Vector2 screenPos)
    {
        // Right-clicks are ignored while ally targeting is active. Clicks that hit nothing, or hit
        // a dead enemy, keep the current target.
        if (AllyTargetingController.IsTargeting) return;
        Camera cam = Camera.main;
        if (cam == null) return;
        // Falls back to a 100-unit ray when no TargetSelector is on the object.
        float maxDistance = _targetSelector != null ? _targetSelector.clickMaxDistance : 100f;
        Ray ray = cam.ScreenPointToRay(screenPos);
        if (Physics.Raycast(ray, out RaycastHit hit, maxDistance, enemyLayer))
        {
            EnemyCube enemy = hit.collider.GetComponent<EnemyCube>();
            if (enemy != null && !enemy.IsDead)
            {
                _autoAttackTarget = enemy;
                _targetSelector?.SelectTargetExternally(enemy);
            }
        }
    }

    private void HandleAutoAttack()
    {
        // Escape is left to ally targeting while that mode is active. Otherwise it drops the
        // auto-attack target.
        if (Input.GetKeyDown(KeyCode.Escape) && !AllyTargetingController.IsTargeting)
        {
            _autoAttackTarget = null;
            return;
        }
        if (_autoAttackTarget == null) return;
        if (_autoAttackTarget.IsDead) { _autoAttackTarget = null; return; }

        float distance = Vector3.Distance(transform.position, _autoAttackTarget.transform.position);
        // The target is already known to be set and alive here, so only range and cooldown decide
        // whether to attack.
        if (PlayerMovementMath.ShouldAutoAttack(true, _autoAttackTarget.IsDead,
                                                distance <= attackRange, Time.time, _nextAttackTime))
        {
            AttackTarget(_autoAttackTarget);
        }
    }

    private void AttackTarget(EnemyCube enemy)
    {
        // The cooldown starts before the hit, so the next swing comes attackCooldown seconds after
        // this one.
        _nextAttackTime = Time.time + attackCooldown;
        // The float damage is rounded to an integer, so the default 15 deals 15.
        enemy.TakeDamage(Mathf.RoundToInt(attackDamage), this);
        _animatorBridge?.TriggerAttack();
        Debug.Log($"[PlayerCubeController] Hit {enemy.name} pour {attackDamage} dmg");
    }

    public void TakeDamage(int dmg)
    {
        TakeDamage(dmg, null);
    }

    public void TakeDamage(int dmg, ICombatUnit source)
    {
        if (CharacterManager.Instance == null) return;
        // HP is changed first, so the damage event carries the HP after the hit.
        CharacterManager.Instance.ModifyHP(-dmg);
        CombatEvents.RaiseDamage(source, this, dmg, CharacterManager.Instance.HP, CharacterManager.Instance.MaxHP);
        Debug.Log($"[PlayerCubeController] Joueur subit {dmg} dmg → HP {CharacterManager.Instance.HP}/{CharacterManager.Instance.MaxHP}");
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        // Draws the auto-attack range in the editor so it can be checked against the enemies.
        Gizmos.DrawWireSphere(transform.position, attackRange);
    }
}
}
