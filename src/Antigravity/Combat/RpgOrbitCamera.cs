using System;
using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Camera orbitale type WoW/TERA/FF14 :
    ///   - Clic gauche maintenu + deplacer : orbite la camera autour du joueur. Relacher : le joueur
    ///     NE tourne pas sur lui-meme — la vue reste decalee jusqu'a ce que le joueur se deplace.
    ///   - Clic droit maintenu + tourner la souris : fait tourner le joueur lui-meme, la camera
    ///     restant alignee derriere son dos.
    ///   - Molette : zoom avant/arriere.
    ///
    /// Architecture :
    ///   - `_yawOffsetDegrees` : decalage de vue par rapport a l'avant du joueur. Vaut 0 par defaut
    ///     (vue alignee derriere le dos du perso). Le clic gauche le fait varier librement (aucun
    ///     effet sur la rotation du joueur). Le clic droit fait tourner le joueur via
    ///     Transform.Rotate et remet le decalage a zero. Hors drag gauche, tout decalage restant
    ///     s'efface progressivement lorsque le joueur se deplace (`StepRealign`).
    ///   - `ResetYawOffset()` est fourni pour un futur bouton "Recentrer la camera" : appelle-le
    ///     depuis d'autres scripts ou directement par un bouton UI.
    ///
    /// Attendu sur le GameObject camera ; cible definie manuellement.
    /// Les seuils/sensibilites sont exposes dans l'Inspector pour tuner au "TERA feeling".
    /// </summary>
    public class RpgOrbitCamera : MonoBehaviour
    {
        [Header("Cible")]
        public Transform target;
        public float heightOffset = 1.6f;
        [Tooltip("Décalage gauche/droite de la caméra par rapport à l'axe du perso. Champ exposé pour un futur réglage utilisateur, non câblé à une UI ici.")]
        public float sideOffset;

        [Header("Orbite")]
        public float orbitSensitivity = 5f;
        public float minPitch = -20f;
        public float maxPitch = 60f;
        public float dragThresholdPixels = 5f;

        [Header("Zoom")]
        public float distance = 6f;
        public float zoomSensitivity = 2f;

        private float _yawOffsetDegrees;
        // Inclinaison verticale (haut/bas) — démarre légèrement penchée vers le bas.
        private float _pitchDegrees = 15f;

        private Vector2 _leftDownPos;
        private Vector2 _rightDownPos;
        private bool _leftDragging;
        private bool _rightDragging;

        /// <summary>
        /// Tap (clic relâché sans drag) — position d'écran au relâchement. Un événement par
        /// bouton (gauche/droit). Utilisé notamment par TargetSelector (ciblage au clic).
        /// </summary>
        public event Action<Vector2> OnLeftClickTap;
        public event Action<Vector2> OnRightClickTap;

        /// <summary>
        /// Remet le décalage de vue à zéro — hookable depuis un futur bouton "Recentrer la camera"
        /// sans avoir à retoucher ce script. Ne touche pas à la rotation actuelle du joueur.
        /// </summary>
        public void ResetYawOffset()
        {
            _yawOffsetDegrees = 0f;
        }

        private void Update()
        {
            // Tap and drag state are updated before the orbit logic, so a drag detected this frame
            // already rotates the view on this same frame.
            UpdateButtonState(0, ref _leftDownPos, ref _leftDragging, OnLeftClickTap);
            UpdateButtonState(1, ref _rightDownPos, ref _rightDragging, OnRightClickTap);

            if (_leftDragging || _rightDragging)
            {
                float deltaX = Input.GetAxis("Mouse X") * orbitSensitivity;
                float deltaY = Input.GetAxis("Mouse Y") * orbitSensitivity;
                // Pitch is clamped on both left and right drags; moving the mouse upward lowers
                // the pitch value, which tilts the view upward.
                _pitchDegrees = Mathf.Clamp(_pitchDegrees - deltaY, minPitch, maxPitch);

                // A right drag takes priority when both buttons are held: the player turns and any
                // left-drag offset is discarded.
                if (_rightDragging && target != null)
                {
                    // Clic droit : le joueur tourne avec la souris, la vue reste alignee derriere lui.
                    target.Rotate(Vector3.up, deltaX, Space.World);
                    // The offset is reset so that the view stays exactly behind the player's back
                    // while the player is being turned.
                    _yawOffsetDegrees = 0f;
                }
                else if (_leftDragging)
                {
                    _yawOffsetDegrees += deltaX;
                }
            }

            // Scrolling up shrinks the distance; with a sensitivity of 2, one notch of +1 moves
            // the camera 2 m closer, and the result is clamped to 0–50 m.
            distance = RpgOrbitCameraMath.ClampZoom(distance - Input.mouseScrollDelta.y * zoomSensitivity);

            if (target != null)
            {
                // The first frame with a target only records its position; there is no previous
                // position yet to measure movement from.
                if (_hasLastTargetPos)
                {
                    // Le joueur s'est déplacé cette frame : on re-aligne progressivement le
                    // décalage de vue vers l'avant du joueur. Pas de realign tant que le drag
                    // gauche est actif.
                    float distanceMoved = Vector3.Distance(target.position, _lastTargetPos);
                    // Rotating in place moves the player by zero metres, so it never triggers
                    // realignment.
                    if (!_leftDragging && distanceMoved > 0f)
                    {
                        _yawOffsetDegrees = RpgOrbitCameraMath.StepRealign(_yawOffsetDegrees, distanceMoved);
                    }
                }

                // The position is recorded even during a left drag, so movement made while
                // dragging is not caught up on afterwards.
                _lastTargetPos = target.position;
                _hasLastTargetPos = true;
            }
        }

        /// <summary>
        /// The down, held and up checks are exclusive and run in that order; a press and release
        /// within the same frame only counts as a press.
        /// </summary>
        private void UpdateButtonState(int button, ref Vector2 downPos, ref bool dragging, Action<Vector2> tapEvent)
        {
            if (Input.GetMouseButtonDown(button))
            {
                downPos = Input.mousePosition;
                dragging = false;
            }
            else if (Input.GetMouseButton(button))
            {
                // Once a press becomes a drag it stays a drag until release, even if the mouse
                // comes back inside the threshold.
                if (!dragging && RpgOrbitCameraMath.IsDrag(downPos, Input.mousePosition, dragThresholdPixels))
                {
                    dragging = true;
                }
            }
            else if (Input.GetMouseButtonUp(button))
            {
                // A release is reported as a tap only if the mouse never went past the threshold;
                // the position passed is the one at release.
                if (!dragging && tapEvent != null)
                {
                    tapEvent(Input.mousePosition);
                }
                dragging = false;
            }
        }

        // Derniere position de la cible — sert a detecter un deplacement du joueur entre deux
        // frames (pour declencher le realignement).
        private Vector3 _lastTargetPos;
        private bool _hasLastTargetPos;

        /// <summary>
        /// Placement runs in LateUpdate so that it uses the target's position after this frame's
        /// movement.
        /// </summary>
        private void LateUpdate()
        {
            if (target == null)
            {
                return;
            }

            // Yaw = avant du joueur + decalage de vue (clic gauche maintenu)
            // Pitch = inclinaison verticale reglée par le drag souris (voir Update)
            Quaternion rotation = Quaternion.AngleAxis(target.eulerAngles.y + _yawOffsetDegrees, Vector3.up)
                                  * Quaternion.Euler(_pitchDegrees, 0f, 0f);
            Vector3 focus = target.position + Vector3.up * heightOffset + target.right * sideOffset;
            // The camera is placed `distance` metres behind the focus along the rotated forward
            // axis; at a distance of 0 it sits on the focus point.
            transform.position = focus - rotation * Vector3.forward * distance;
            transform.LookAt(focus);
        }
    }
}
