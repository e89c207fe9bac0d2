using UnityEngine;

/// <summary>
/// Has no fields or methods; only its presence matters.
/// </summary>
public class MarqueurSeparateur : MonoBehaviour
{
    // Script vide, juste pour visualiser la position du séparateur dans la hierarchie
}
