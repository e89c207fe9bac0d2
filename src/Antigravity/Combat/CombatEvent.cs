using UnityEngine;

namespace Antigravity.Combat
{
    public enum CombatEventKind
    {
        CombatStart,
        CombatEnd,
        Damage,
        Heal,
        SpellCast,
        Death,
        Flee,
        Absorb,
        Interrupt,
        Buff,
    }

    /// <summary>Issue d'un combat, transmise dans Amount de l'événement CombatEnd.</summary>
    public enum CombatOutcome
    {
        Victoire,
        Defaite,
        Fuite,
    }

    /// <summary>Un événement du bus CombatEvents ; Time est en secondes depuis le début du combat.</summary>
    public struct CombatEvent
    {
        public CombatEventKind Kind;
        public string SourceName;
        public string TargetName;
        public int Amount;
        public int TargetHpAfter;
        public int TargetHpMax;
        public string SpellName;
        public float Time;
        public UnitFaction SourceFaction;
        public UnitFaction TargetFaction;
        public Transform TargetTransform;
    }
}
