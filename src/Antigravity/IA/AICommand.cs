using System;
using System.Collections.Generic;
using UnityEngine;

namespace Antigravity.IA
{
    /// <summary>
    /// One parsed bracket command; which fields matter depends on Type.
    /// </summary>
    public class AICommand
    {
        public AICommandType Type;
        public string Target;        // nom de stat, de buff, ou type de dé
        /// <summary>
        /// Only ModifyStat honours every operator; HP and Mana treat anything but "-" as addition.
        /// </summary>
        public string Operator;      // "+", "-", "/", "*", "="
        public float Amount;
        /// <summary>
        /// Durée en secondes pour les modifications temporaires (ModifyStat, AddBuff, AddDebuff).
        /// 0 = permanent.
        /// </summary>
        public float Duration;
        public string Raw;           // segment brut pour debug
        /// <summary>
        /// Null for every type except CombatStart.
        /// </summary>
        public Antigravity.Combat.CombatRequest CombatRequest; // Rempli pour AICommandType.CombatStart

        public override string ToString()
        {
            return $"AICommand[{Type} target='{Target}' op='{Operator}' amount={Amount} dur={Duration}s raw='{Raw}']";
        }
    }

    /// <summary>
    /// CleanedText is the reply with all bracket tags removed, ready for display.
    /// </summary>
    public class ParseResult
    {
        public string CleanedText;
        public List<AICommand> Commands;
    }
}
