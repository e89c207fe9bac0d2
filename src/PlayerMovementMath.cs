using UnityEngine;

/// <summary>
/// Logique pure de PlayerCubeController, extraite pour être testée hors ligne de jeu
/// sans dépendre de PlayerPrefs / FindObjectOfType / UnityEngine.Input.
/// </summary>
public static class PlayerMovementMath
{
    /// <summary>
    /// Direction locale de déplacement demandée par le joueur, normalisée si diagonale.
    /// Combine avancer/reculer et strafe gauche/droite (additifs entre eux).
    /// Le pivot (voir ComputeTurnInput) ne fait volontairement PAS partie de ce calcul :
    /// le pivot seul ne déplace pas le corps.
    /// </summary>
    public static Vector3 ComputeLocalMoveInput(bool avancer, bool reculer, bool strafeGauche, bool strafeDroite)
    {
        float moveZ = 0f;
        if (avancer) moveZ += 1f;
        if (reculer) moveZ -= 1f;

        float moveX = 0f;
        if (strafeDroite) moveX += 1f;
        if (strafeGauche) moveX -= 1f;

        Vector3 dir = new Vector3(moveX, 0f, moveZ);
        // Only diagonals are normalized: forward plus strafe (1, 0, 1) becomes about (0.707, 0,
        // 0.707), while opposite keys cancel to zero.
        return dir.sqrMagnitude > 1f ? dir.normalized : dir;
    }

    /// <summary>
    /// Sens de pivot du personnage sur lui-même ; l'application du Rotate reste dans HandleMovement.
    /// Renvoie -1 (gauche), +1 (droite) ou 0 (aucun pivot demandé).
    /// </summary>
    public static float ComputeTurnInput(bool pivoterGauche, bool pivoterDroite)
    {
        // Pressing both pivot keys cancels to 0, so no turn happens.
        float turnDir = 0f;
        if (pivoterDroite) turnDir += 1f;
        if (pivoterGauche) turnDir -= 1f;
        return turnDir;
    }

    /// <summary>
    /// Auto-attaque : attaque possible seulement si on a une cible valide, vivante,
    /// à portée et si le cooldown est écoulé.
    /// </summary>
    public static bool ShouldAutoAttack(bool hasTarget, bool targetIsDead, bool inRange, float time, float nextAttackTime)
    {
        return hasTarget && !targetIsDead && inRange && time >= nextAttackTime;
    }
}
