/*
 * Extracts encounter definitions from scenario text and can save them as JSON. Parse looks for a
 * line containing only a [RENCONTRE:id] header. It then reads the lines directly after it as
 * lieu/ennemis/objectif fields until the first line that is not one. ExtractAndSave parses the
 * text and writes the table to persistentDataPath under a filename built from the model name.
 * Enemy and objective syntax is shared with the COMBAT tag through CombatSyntaxParser.
 */
using System.IO;
using System.Text.RegularExpressions;
using Antigravity.Combat;
using UnityEngine;

namespace Antigravity.IA
{
    /// <summary>
    /// Parse les blocs [RENCONTRE:id] suivis de lignes clé : valeur dans un texte de scénario généré
    /// par l'IA, et persiste le résultat en JSON dans persistentDataPath.
    /// </summary>
    public static class RencontreParser
    {
        /// <summary>
        /// The header must be alone on its trimmed line and is case-sensitive. The id allows only
        /// letters, digits and underscores.
        /// </summary>
        private static readonly Regex _headerRegex = new Regex(
            @"^\[RENCONTRE:([a-zA-Z0-9_]+)\]\s*$");

        /// <summary>
        /// Keys match in any case, and a key with an empty value does not match.
        /// </summary>
        private static readonly Regex _kvRegex = new Regex(
            @"^(lieu|ennemis|objectif)\s*:\s*(.+)$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Parse et sauvegarde les rencontres dans persistentDataPath.
        /// Format du nom : "Rencontres_{modelName}.json"
        /// </summary>
        public static void ExtractAndSave(string scenarioText, string modelName)
        {
            RencontreTable table = Parse(scenarioText);
            string json     = JsonUtility.ToJson(table);
            string filename = "Rencontres_" + modelName + ".json";
            string path     = Path.Combine(Application.persistentDataPath, filename);
            // An existing file for the same model is overwritten. IO exceptions are not caught
            // here and reach the caller.
            File.WriteAllText(path, json);
            Debug.Log($"[RencontreParser] {table.rencontres.Count} rencontre(s) extraite(s) -> {path}");
        }

        /// <summary>Parse la table des rencontres sans sauvegarder.</summary>
        public static RencontreTable Parse(string scenarioText)
        {
            RencontreTable table = new RencontreTable();
            if (string.IsNullOrEmpty(scenarioText)) return table;

            // Windows line endings are normalised before splitting, so each line is split only on
            // "\n".
            string normalized = scenarioText.Replace("\r\n", "\n");
            string[] lines    = normalized.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                Match headerMatch = _headerRegex.Match(lines[i].Trim());
                if (!headerMatch.Success) continue;

                string id    = headerMatch.Groups[1].Value;
                var    def   = new RencontreDefinition { id = id };
                bool   hasEnemies = false;
                bool   hasObjective = false;

                int j = i + 1;
                for (; j < lines.Length; j++)
                {
                    string content = lines[j].Trim();
                    Match kv = _kvRegex.Match(content);
                    // A blank line or any other text ends the block, so fields must follow the
                    // header without gaps.
                    if (!kv.Success) break;

                    var key = kv.Groups[1].Value.ToLowerInvariant();
                    var val = kv.Groups[2].Value.Trim();

                    switch (key)
                    {
                        case "lieu":
                            def.lieu = val;
                            break;
                        case "ennemis":
                            // A repeated ennemis line appends to the list, and the flag keeps only
                            // the last result.
                            hasEnemies = CombatSyntaxParser.ParseEnemies(val, def.ennemis);
                            break;
                        case "objectif":
                            hasObjective = CombatSyntaxParser.ParseObjective(val, out def.objectif, out def.objectifParam);
                            break;
                    }
                }

                // Blocks missing either field are logged and skipped. Duplicate ids are each
                // added.
                if (hasEnemies && hasObjective)
                    table.rencontres.Add(def);
                else
                {
                    if (!hasEnemies)    Debug.LogError($"[RencontreParser] Bloc [RENCONTRE:{id}] — champ 'ennemis' manquant ou invalide, bloc ignoré.");
                    if (!hasObjective)  Debug.LogError($"[RencontreParser] Bloc [RENCONTRE:{id}] — champ 'objectif' manquant ou invalide, bloc ignoré.");
                }
                i = j - 1;
            }

            return table;
        }

    }
}
