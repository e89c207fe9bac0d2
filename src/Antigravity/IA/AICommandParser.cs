/*
 * Turns bracketed tags in a model reply into AICommand objects and returns the reply text with
 * every tag removed. Parse finds each [TAG: args] match, upper-cases the tag and passes it to
 * BuildCommand, which hands the arguments to a helper for that tag. A helper returns null for
 * arguments it rejects, and Parse drops null results without logging. HP/MANA and STAT share the
 * operand regex, STAT and BUFF/DEBUFF share ParseDuration, and COMBAT/RENCONTRE both yield
 * CombatStart commands. Durations come back in seconds, with 0 meaning permanent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Antigravity.Combat;
using UnityEngine;

namespace Antigravity.IA
{
    /// <summary>
    /// Parse les lignes du type [STAT: Force, +2, 5m] / [BUFF: Bouclier, 30s] dans la
    /// réponse d'Ollama et retourne les commandes structurées pour application au personnage.
    ///
    /// L'IA doit inclure ces lignes au format indiqué par le system prompt. Format unifié :
    ///   [TYPE: target, op valeur, durée]
    /// - op : '+', '-', '/', '*', '='. Absent = modification additive.
    /// - valeur : nombre, peut être préfixé d'un opérateur.
    /// - durée : optionnelle, "30s", "5m", "permanent". Absent = permanent.
    /// </summary>
    public static class AICommandParser
    {
        // Syntaxe : [TAG: arg1, arg2, ...]. Tolère espaces et casse mixte sur le tag.
        // Pas d'imbrication de crochets; les valeurs ne contiennent pas de crochet.
        private static readonly Regex _bracketRegex = new Regex(
            @"\[([A-Za-z_]+)\s*:\s*([^\]]*)\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Opérande d'une stat ou HP/Mana : opérateur optionnel, puis nombre.
        private static readonly Regex _operandRegex = new Regex(
            @"^\s*([+\-/*=])?\s*(\d+(?:\.\d+)?)\s*$",
            RegexOptions.Compiled);

        // Durée : "30s", "5m", "120sec", "5min", ou keyword permanent.
        private static readonly Regex _durationRegex = new Regex(
            @"^\s*(?:(\d+(?:\.\d+)?)\s*(s|sec|second(?:e|es)?|m|min|minute(?:s)?)|(permanent|perm|infini))\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Commands are returned in the order their tags appear in the text.
        /// </summary>
        public static ParseResult Parse(string text)
        {
            // Null or empty input returns an empty CleanedText and an empty list, not null fields.
            ParseResult result = new ParseResult { CleanedText = "", Commands = new List<AICommand>() };
            if (string.IsNullOrEmpty(text)) return result;

            foreach (Match m in _bracketRegex.Matches(text))
            {
                // The regex already matches the tag in any case, so upper-casing is what lets
                // "[stat: ...]" reach the same switch case as "[STAT: ...]".
                string tag = m.Groups[1].Value.ToUpperInvariant();
                string args = m.Groups[2].Value.Trim();

                AICommand cmd = BuildCommand(tag, args);
                if (cmd != null)
                {
                    // Raw is set here instead of in each builder, so every command records its
                    // full bracket text, e.g. "[HP: -5]".
                    cmd.Raw = m.Value;
                    result.Commands.Add(cmd);
                }
            }

            // The removal covers every bracket match, including unknown tags and tags whose
            // arguments were rejected, so those never reach the displayed text either.
            result.CleanedText = _bracketRegex.Replace(text, "").Trim();
            // Only spaces and tabs are collapsed, e.g. "Tu  perds" becomes "Tu perds". Newlines
            // left where a tag sat on its own line stay in place.
            result.CleanedText = Regex.Replace(result.CleanedText, @"[ \t]{2,}", " ");
            return result;
        }

        /// <summary>
        /// The name arrives upper-cased, and each pair of aliases maps to one command type. An
        /// unknown tag returns null, so it is removed from the text but yields no command.
        /// </summary>
        private static AICommand BuildCommand(string name, string args)
        {
            switch (name)
            {
                case "HP":
                case "PV":
                    return ParseSimpleModify(args, AICommandType.ModifyHP);
                case "MANA":
                case "MP":
                    return ParseSimpleModify(args, AICommandType.ModifyMana);
                case "STAT":
                    return ParseStat(args);
                case "BUFF":
                    return ParseBuff(args, isDebuff: false);
                case "DEBUFF":
                    return ParseBuff(args, isDebuff: true);
                case "REMOVE_BUFF":
                case "DISPEL":
                    return new AICommand { Type = AICommandType.RemoveBuff, Target = args.Trim() };
                case "DICE_REQUEST":
                case "JET":
                    // The dice notation is kept as raw text without being checked, e.g. "[JET:
                    // 2d6+3]" gives Target "2d6+3". DiceRoller interprets it later and falls back
                    // to d20 if the notation is invalid.
                    return new AICommand { Type = AICommandType.DiceRequest, Target = args.Trim() };
                case "COMBAT":
                    return ParseCombat(args);
                case "RENCONTRE":
                    return ParseRencontre(args);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Parse [COMBAT: ennemis=cube_rouge*2+cube_noir*1, objectif=KILL_ALL, theme=Arène]
        /// Format des paires ennemis : type*N séparés par '+'.
        /// </summary>
        private static AICommand ParseCombat(string args)
        {
            // Arguments are comma-separated key=value pairs, so a theme value is cut at its first
            // comma. Enemies use '+' and objectives use ':', so neither needs a comma.
            CombatRequest req = new CombatRequest();
            string[] pairs = args.Split(',');
            bool hasObjective = false;
            bool hasEnemies = false;

            foreach (string pair in pairs)
            {
                string p = pair.Trim();
                int sep = p.IndexOf('=');
                // Pieces with no '=' or with '=' as their first character are skipped. They do not
                // cancel the whole tag.
                if (sep <= 0) continue;

                // Only the key is lower-cased, so "Ennemis=" matches while the theme keeps its
                // case. Objective names are matched without regard to case by CombatSyntaxParser.
                string key = p.Substring(0, sep).Trim().ToLowerInvariant();
                string val = p.Substring(sep + 1).Trim();

                switch (key)
                {
                    case "ennemis":
                    case "enemies":
                        // A repeated enemies key appends to the same list, but the flag reflects
                        // only the last occurrence.
                        hasEnemies = CombatSyntaxParser.ParseEnemies(val, req.enemies);
                        break;
                    case "objectif":
                    case "objective":
                        hasObjective = CombatSyntaxParser.ParseObjective(val, out req.objective, out req.objectiveParam);
                        break;
                    case "theme":
                    case "thème":
                        req.arenaTheme = val;
                        break;
                }
            }

            // Both an objective and at least one valid enemy are required. The theme is optional
            // and is otherwise left as CombatRequest initialises it.
            if (!hasObjective || !hasEnemies) return null;
            return new AICommand { Type = AICommandType.CombatStart, CombatRequest = req };
        }

        /// <summary>
        /// Résout un nom de rencontre et renvoie un AICommand CombatStart.
        /// La résolution est déléguée à RencontreManager.
        /// </summary>
        private static AICommand ParseRencontre(string args)
        {
            string id = args.Trim();
            if (string.IsNullOrEmpty(id)) return null;

            // The tag is dropped if RencontreManager has no instance or Resolve returns null.
            CombatRequest req = RencontreManager.Instance?.Resolve(id);
            if (req == null) return null;
            return new AICommand { Type = AICommandType.CombatStart, CombatRequest = req };
        }

        /// <summary>
        /// The whole argument must be an optional operator followed by a non-negative number. "-5"
        /// gives op "-" and amount 5, and "5" gives op "+" and 5. "5, 30s" fails the anchored
        /// regex, so HP and mana changes cannot carry a duration.
        /// </summary>
        private static AICommand ParseSimpleModify(string args, AICommandType type)
        {
            Match m = _operandRegex.Match(args);
            if (!m.Success) return null;
            string op = m.Groups[1].Success ? m.Groups[1].Value : "+";
            // InvariantCulture makes "1.5" parse with a dot on any system locale, matching the dot
            // the regex allows.
            if (!float.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float amount))
                return null;
            return new AICommand { Type = type, Operator = op, Amount = amount };
        }

        /// <summary>
        /// Example: "Force, +2, 5m" yields Target "Force", op "+", amount 2 and Duration 300.
        /// </summary>
        private static AICommand ParseStat(string args)
        {
            string[] parts = args.Split(',');
            if (parts.Length < 2) return null;   // au minimum name + op_value

            string name = parts[0].Trim();
            Match opMatch = _operandRegex.Match(parts[1]);
            if (!opMatch.Success) return null;

            string op = opMatch.Groups[1].Success ? opMatch.Groups[1].Value : "+";
            if (!float.TryParse(opMatch.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float amount)) return null;

            float duration = 0f;
            // A third argument that is not a recognised duration gives 0, which makes the change
            // permanent instead of rejecting the command.
            if (parts.Length >= 3)
                duration = ParseDuration(parts[2]);

            return new AICommand
            {
                Type = AICommandType.ModifyStat,
                Target = name,
                Operator = op,
                Amount = amount,
                Duration = duration
            };
        }

        /// <summary>
        /// Example: "Bouclier, 30s" yields an AddBuff named "Bouclier" lasting 30 seconds.
        /// </summary>
        private static AICommand ParseBuff(string args, bool isDebuff)
        {
            // A third or later argument is ignored.
            string[] parts = args.Split(',');
            string name = parts[0].Trim();
            // Split always returns at least one element, so parts[0] exists. An empty name such as
            // "[BUFF: , 30s]" is rejected here.
            if (string.IsNullOrEmpty(name)) return null;

            float duration = 0f;
            if (parts.Length >= 2)
                duration = ParseDuration(parts[1]);

            return new AICommand
            {
                Type = isDebuff ? AICommandType.AddDebuff : AICommandType.AddBuff,
                Target = name,
                Duration = duration
            };
        }

        /// <summary>
        /// Any unit beginning with "m" counts as minutes and is multiplied by 60, while the others
        /// count as seconds. For example, "5min" gives 300, "1.5m" gives 90 and "120sec" gives 120.
        /// Unrecognised text gives 0.
        /// </summary>
        private static float ParseDuration(string raw)
        {
            Match m = _durationRegex.Match(raw);
            if (!m.Success) return 0f;

            // Group 3 holds the permanent keywords. They map to 0, the same value as no duration
            // or an unreadable one.
            if (m.Groups[3].Success) return 0f;   // "permanent"

            if (!float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float val))
                return 0f;
            string unit = m.Groups[2].Value.ToLowerInvariant();
            return unit.StartsWith("m") ? val * 60f : val;
        }
    }
}
