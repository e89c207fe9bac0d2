using System;
using System.Collections.Generic;

namespace Antigravity.Combat
{
    /// <summary>Un événement de combat, sérialisable par JsonUtility (enums convertis en texte).</summary>
    [Serializable]
    public class CombatEventDto
    {
        public string kind;
        public string sourceName;
        public string targetName;
        public string sourceFaction;
        public string targetFaction;
        public int amount;
        public int targetHpAfter;
        public int targetHpMax;
        public string spellName;
        public float time;

        public static CombatEventDto From(CombatEvent e)
        {
            return new CombatEventDto
            {
                kind = e.Kind.ToString(),
                sourceName = e.SourceName,
                targetName = e.TargetName,
                sourceFaction = e.SourceFaction.ToString(),
                targetFaction = e.TargetFaction.ToString(),
                amount = e.Amount,
                targetHpAfter = e.TargetHpAfter,
                targetHpMax = e.TargetHpMax,
                spellName = e.SpellName,
                time = e.Time
            };
        }
    }

    /// <summary>Composition de l'équipe + sorts équipés au début d'un combat.</summary>
    [Serializable]
    public class BuildSnapshot
    {
        public int hp;
        public int maxHp;
        public int mana;
        public int maxMana;
        /// <summary>
        /// The lists are initialised so that an empty combat serialises as an empty array rather
        /// than null.
        /// </summary>
        public List<string> equippedSpellIds = new List<string>();
    }

    /// <summary>Un log complet d'un combat — sérialisé en JSON par <see cref="CombatLogWriter"/>.</summary>
    [Serializable]
    public class CombatSession
    {
        public string sessionId;
        /// <summary>Horodatage UTC du début du combat (ISO 8601).</summary>
        public string startedAtIso;
        /// <summary>Issue du combat.</summary>
        public string outcome; // CombatOutcome

        /// <summary>Composition au démarrage du combat.</summary>
        public BuildSnapshot playerBuild = new BuildSnapshot();
        public float durationSeconds;
        public int totalDamageDealt;
        public int totalDamageTaken;
        public int totalHealing;
        public int spellsCast;
        public int enemiesKilled;
        public List<CombatEventDto> events = new List<CombatEventDto>();
    }
}
