using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Logique pure (sans MonoBehaviour/Input) de <see cref="RpgOrbitCamera"/>, exposee separement pour
    /// pouvoir etre testee en EditMode sans container de scene (zoom borne 0-50 m).
    /// </summary>
    public static class RpgOrbitCameraMath
    {
        public const float MinZoomDistance = 0f;
        /// <summary>
        /// Zoom is bounded to 0–50 m; at 0 the camera sits on the focus point.
        /// </summary>
        public const float MaxZoomDistance = 50f;

        public static float ClampZoom(float distance)
        {
            return Mathf.Clamp(distance, MinZoomDistance, MaxZoomDistance);
        }

        /// <summary>
        /// Taux de re-alignement (en degres rattrapes par metre parcouru) — "le confort supprime la
        /// deconnexion camera-personnage" : quelques metres de course recentrent la vue, sans
        /// interaction de l'utilisateur.
        /// </summary>
        public const float RealignDegreesPerMeter = 10f;

        /// <summary>
        /// Re-aligne progressivement le decalage de vue (clic gauche maintenu) vers 0, proportionnellement
        /// a la distance parcourue. Appele depuis Update a chaque frame ou le joueur se deplace
        /// ET que le clic gauche est relache — le re-alignement ne se bat donc jamais avec une
        /// orbite en cours.
        /// </summary>
        public static float StepRealign(float currentYawOffsetDegrees, float distanceMovedMeters)
        {
            // The absolute distance is used so that the step size is never negative; moving 0.5 m
            // allows at most 5° of correction.
            float maxRotate = RealignDegreesPerMeter * Mathf.Abs(distanceMovedMeters);
            // MoveTowards never overshoots zero: an offset of 30° becomes 25° after 0.5 m and 0°
            // after 3 m.
            return Mathf.MoveTowards(currentYawOffsetDegrees, 0f, maxRotate);
        }

        /// <summary>Vrai si la souris s'est suffisamment deplacee pour etre un drag et non un simple clic.</summary>
        public static bool IsDrag(Vector2 downPos, Vector2 currentPos, float thresholdPixels)
        {
            // The test is a strict comparison: with a threshold of 5 px, a movement of exactly 5
            // px still counts as a click.
            return (currentPos - downPos).magnitude > thresholdPixels;
        }
    }
}
