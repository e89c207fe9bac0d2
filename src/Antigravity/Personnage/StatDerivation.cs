/*
 * Derives effective stats and attack power from a list of named base stats. ComputeEffectiveStats
 * copies the base list, then adds each rule's bonus, taken from a base source value, to the
 * matching derived stat in the copy. ComputeAttackPower reads Force, Agilité and Intelligence and
 * counts a missing one as zero. Both match stats by exact, accent-sensitive name, and Find uses
 * only the first stat with a given name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Antigravity.Personnage
{
    /// <summary>
    /// Conversion statistiques <-> puissances d'attaque.
    /// </summary>
    public static class StatDerivation
    {
        public const string Force = "Force";
        public const string Agilite = "Agilité";
        public const string Intelligence = "Intelligence";

        public const int PhysicalForcePerPoint = 10;
        public const int PhysicalAgilitePerPoint = 5;
        public const int MagicalIntelligencePerPoint = 10;

        // Bonus ajoutés aux stats dérivées : valeur de la stat source × bonus par point.
        public static readonly Rule[] Rules = new Rule[]
        {
            new Rule("Dextérité", Force, 1), new Rule("Dextérité", Agilite, 1),
            new Rule("Pénétration", Force, 1), new Rule("Pénétration", Intelligence, 1),
            new Rule("Vigueur", Force, 2), new Rule("Instinct", Agilite, 2), new Rule("Astral", Intelligence, 2),
            new Rule("Résistance", Force, 1), new Rule("Résistance", Agilite, 1),
            new Rule("Résilience", Force, 1), new Rule("Résilience", Intelligence, 1),
            new Rule("Chance", Agilite, 1), new Rule("Chance", Intelligence, 1),
            new Rule("Déplacement", Agilite, 1), new Rule("Déplacement", Intelligence, 1),
        };

        /// <summary>Retourne une copie des stats auquelles les bonus de derivation ont ete appliques.
        /// Les valeurs de base ne sont pas modifiees.</summary>
        public static List<Stat> ComputeEffectiveStats(List<Stat> baseStats)
        {
            // New Stat instances are created so that adding bonuses never alters the caller's
            // list.
            var result = new List<Stat>(baseStats.Count);
            foreach (var s in baseStats)
                result.Add(new Stat { Name = s.Name, Value = s.Value });

            foreach (var rule in Rules)
            {
                // The source is read from baseStats, not result, so bonuses never stack on one
                // another and rule order does not change the outcome.
                var source = baseStats.Find(s => s.Name == rule.SourceStat);
                if (source == null) continue;
                var derived = result.Find(s => s.Name == rule.DerivedStat);
                if (derived == null) continue; // derivee manquante → ignore
                // For example, Force 3, Agilité 2 and a base Dextérité of 1 give Dextérité 1 + 3×1
                // + 2×1 = 6.
                derived.Value += source.Value * rule.BonusPerPoint;
            }
            return result;
        }

        public static int ComputeAttackPower(List<Stat> baseStats, CategorieEffet categorie)
        {
            int GetValue(string name)
            {
                var s = baseStats.Find(x => x.Name == name);
                return s != null ? s.Value : 0;
            }

            // For example, Physique with Force 3 and Agilité 2 gives 3×10 + 2×5 = 40, and Magique
            // with Intelligence 4 gives 40. Any other category gives 0.
            return categorie switch
            {
                CategorieEffet.Physique => GetValue(Force) * PhysicalForcePerPoint + GetValue(Agilite) * PhysicalAgilitePerPoint,
                CategorieEffet.Magique => GetValue(Intelligence) * MagicalIntelligencePerPoint,
                _ => 0
            };
        }

        public struct Rule
        {
            public string DerivedStat;
            public string SourceStat;
            public int BonusPerPoint;
            public Rule(string derived, string source, int bonus)
            {
                DerivedStat = derived;
                SourceStat = source;
                BonusPerPoint = bonus;
            }
        }
    }
}
