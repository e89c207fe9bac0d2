using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>Camp d'une unité de combat.</summary>
    public enum UnitFaction
    {
        Joueur,
        Allie,
        Ennemi,
        Neutre,
    }

    /// <summary>
    /// Unité qui prend part au combat (joueur, ennemi) : ciblage, sorts et combat log passent par
    /// cette interface.
    /// </summary>
    public interface ICombatUnit
    {
        UnitFaction Faction { get; }
        bool IsDead { get; }
        Transform Transform { get; }
        string DisplayName { get; }
        void ApplyDamage(int amount, ICombatUnit source = null);
        void ApplyHealing(int amount, ICombatUnit source = null);
    }
}
