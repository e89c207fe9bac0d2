using System;
using System.Collections.Generic;

namespace Antigravity.Combat
{
    /// <summary>Objectif d'un combat ; objectiveParam en précise la valeur (secondes, distance...).</summary>
    public enum CombatObjective
    {
        KILL_ALL = 0,
        SURVIVE_TIMER,
        FLEE_REACHED,
    }

    /// <summary>Un type d'ennemi et son nombre, dans une demande de combat.</summary>
    [Serializable]
    public class EnemyDescriptor
    {
        public string typeId;
        public int count;

        public override string ToString() => $"{typeId}*{count}";
    }

    /// <summary>Demande de combat (IA, rencontre) remise au CombatBridge avant le passage en état Combat.</summary>
    [Serializable]
    public class CombatRequest
    {
        public CombatObjective objective;
        public int objectiveParam;
        public List<EnemyDescriptor> enemies = new List<EnemyDescriptor>();
        public string arenaTheme;
    }

    /// <summary>États de la partie pilotés par GameStateManager.</summary>
    public enum GameState
    {
        Exploration,
        Combat,
        Resolution,
    }
}
