using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Antigravity.IA
{
    /// <summary>
    /// Parseur et lanceur de dés au format standard JDR : "[N]dX[±M]".
    /// Exemples : d20, d6, 2d6+3, 1d100, 4d10-2.
    ///
    /// Bornes : 1 ≤ N ≤ 20, 2 ≤ X ≤ 1000, M ∈ ℤ. En cas de notation invalide,
    /// retourne un d20 par défaut (cohérent avec la majorité des jets de skill).
    /// </summary>
    public static class DiceRoller
    {
        /// <summary>
        /// N may be empty meaning 1; the modifier must be a single sign and integer, e.g. "2d6+3".
        /// </summary>
        private static readonly Regex _pattern = new Regex(
            @"^\s*(\d*)d(\d+)\s*(?:([+\-])\s*(\d+))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Roll(spec, out normalized) : retourne le résultat. `normalized` reçoit la notation normalisée (ex: "2d6+3")
        public static int Roll(string spec, out string normalized)
        {
            normalized = spec;
            // Null or empty spec rolls d20 and is reported as "d20".
            if (string.IsNullOrEmpty(spec)) spec = "d20";
            Match m = _pattern.Match(spec);
            if (!m.Success)
            {
                // Unparsable notation still yields a roll, reported as "d20".
                normalized = "d20";
                return UnityEngine.Random.Range(1, 21);
            }

            // Very long digit strings overflow int.Parse and throw, unlike the bounded fallback
            // above.
            int count = string.IsNullOrEmpty(m.Groups[1].Value) ? 1 : int.Parse(m.Groups[1].Value);
            int faces = int.Parse(m.Groups[2].Value);
            int modifier = 0;
            if (m.Groups[3].Success)
            {
                int magnitude = int.Parse(m.Groups[4].Value);
                modifier = m.Groups[3].Value == "-" ? -magnitude : magnitude;
            }

            // Clamps after parsing, so "0d1" rolls d2 and reports "d2".
            count = Mathf.Clamp(count, 1, 20);
            faces = Mathf.Clamp(faces, 2, 1000);

            int sum = modifier;
            // Random.Range with int is max-exclusive, hence faces + 1; 2d6+3 gives 5 to 15.
            for (int i = 0; i < count; i++)
                sum += UnityEngine.Random.Range(1, faces + 1);

            // A single die is shown without its count: "1d20" is reported as "d20".
            normalized = (count > 1 ? $"{count}d{faces}" : $"d{faces}")
                       + (modifier > 0 ? $"+{modifier}" : modifier < 0 ? $"{modifier}" : "");

            return sum;
        }
    }
}
