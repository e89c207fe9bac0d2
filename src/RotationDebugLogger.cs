using UnityEngine;

/// <summary>
/// Outil de diagnostic : logue périodiquement et côte à côte l'orientation de la racine du joueur
/// (Rigidbody), celle du mesh visible (enfant YBot, réellement animé) et celle de la caméra,
/// ainsi que la direction de la vitesse horizontale.
///
/// Attacher ce script sur l'objet racine du joueur (celui qui porte PlayerCubeController) :
/// l'écart entre la valeur de la racine et celle du mesh indique la rotation que l'animation
/// applique par-dessus le corps logique.
/// </summary>
public class RotationDebugLogger : MonoBehaviour
{
    [Tooltip("Racine du joueur (celle que pilote PlayerCubeController). Auto-détectée si vide.")]
    public Transform playerRoot;

    [Tooltip("Mesh visible du personnage (enfant YBot, porteur de l'Animator). Auto-détecté si vide.")]
    public Transform visibleMesh;

    [Tooltip("Caméra à surveiller. Utilise Camera.main si vide.")]
    public Transform cameraTransform;

    [Tooltip("Intervalle entre deux logs, en secondes.")]
    public float logInterval = 0.3f;

    private float _nextLogTime;
    private Rigidbody _rb;

    private void Awake()
    {
        if (playerRoot == null)
        {
            playerRoot = transform;
        }
        if (visibleMesh == null && playerRoot != null)
        {
            visibleMesh = playerRoot.GetComponentInChildren<Animator>()?.transform;
        }
        if (cameraTransform == null && Camera.main != null)
        {
            cameraTransform = Camera.main.transform;
        }
        _rb = playerRoot != null ? playerRoot.GetComponent<Rigidbody>() : null;
    }

    private void Update()
    {
        // Logs at most once per logInterval: 0.3 s gives about three lines per second.
        if (Time.time < _nextLogTime) return;
        _nextLogTime = Time.time + logInterval;

        // NaN marks a missing reference, and it also makes the matching difference print NaN
        // instead of a misleading zero.
        float chassisAngle = playerRoot != null ? playerRoot.eulerAngles.y : float.NaN;
        float meshAngle = visibleMesh != null ? visibleMesh.eulerAngles.y : float.NaN;
        float camAngle = cameraTransform != null ? cameraTransform.eulerAngles.y : float.NaN;

        Vector3 horizontalVelocity = _rb != null ? new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z) : Vector3.zero;
        // Below 0.1 units per second the heading is meaningless, so a dash is printed instead.
        string velocityAngle = horizontalVelocity.sqrMagnitude > 0.01f
            ? (Mathf.Atan2(horizontalVelocity.x, horizontalVelocity.z) * Mathf.Rad2Deg).ToString("F1")
            : "—";

        // DeltaAngle wraps into -180..180, so 350° against 10° shows an offset of 20°, not 340°.
        float meshVsChassisDelta = Mathf.DeltaAngle(chassisAngle, meshAngle);
        float camVsChassisDelta = Mathf.DeltaAngle(chassisAngle, camAngle);

        Debug.Log($"[AngleDebug] Racine={chassisAngle:F1}°  Mesh(YBot)={meshAngle:F1}° (écart {meshVsChassisDelta:F1}°)  " +
                  $"Caméra={camAngle:F1}° (écart {camVsChassisDelta:F1}°)  Vitesse={velocityAngle}°");
    }
}
