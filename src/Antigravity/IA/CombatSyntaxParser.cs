using System.Collections.Generic;
using Antigravity.Combat;
using UnityEngine;

namespace Antigravity.IA
{
    /// <summary>
    /// Parser partagé pour la syntaxe ennemis et objectif utilisée par AICommandParser et RencontreParser.
    /// </summary>
    public static class CombatSyntaxParser
    {
        /// <summary>Parse "cube_rouge*2+cube_noir*1" et peuple la liste. Retourne true si au moins un ennemi est valide.</summary>
        public static bool ParseEnemies(string val, List<EnemyDescriptor> enemies)
        {
            bool success = false;
            foreach (string token in val.Split('+'))
            {
                int starIdx = token.IndexOf('*');
                // Tokens with no star or an empty type name are skipped, so "cube_rouge" alone
                // yields nothing.
                if (starIdx <= 0) continue;
                string type = token.Substring(0, starIdx).Trim();
                // Counts of zero or below are skipped; counts are capped at 20, so "*50" gives 20.
                if (int.TryParse(token.Substring(starIdx + 1).Trim(), out int count) && count > 0)
                {
                    enemies.Add(new EnemyDescriptor { typeId = type, count = Mathf.Clamp(count, 1, 20) });
                    success = true;
                }
            }
            return success;
        }

        /// <summary>Parse "KILL_ALL" ou "OBJECTIF:N" en objectif + paramètre entier optionnel.</summary>
        public static bool ParseObjective(string val, out CombatObjective objective, out int objectiveParam)
        {
            objective = CombatObjective.KILL_ALL;
            objectiveParam = 0;
            int colonIdx = val.IndexOf(':');
            // Only the first colon splits name from parameter, e.g. "SURVIVE_TIMER:30" gives param 30.
            string objName = colonIdx > 0 ? val.Substring(0, colonIdx).Trim() : val.Trim();
            string objParam = colonIdx > 0 ? val.Substring(colonIdx + 1).Trim() : "";
            // Enum names match case-insensitively; on failure the out value is not reliable and
            // the caller should ignore it.
            if (!System.Enum.TryParse(objName, true, out objective))
                return false;
            // A missing or non-numeric parameter becomes 0 rather than failing.
            objectiveParam = int.TryParse(objParam, out int p) ? p : 0;
            return true;
        }
    }
}
