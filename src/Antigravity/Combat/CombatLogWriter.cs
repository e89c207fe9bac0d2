/*
 * Saves one pretty-printed JSON file per combat session, named by its sessionId, under
 * persistentDataPath. It also captures the party's HP/mana and equipped spell ids when a combat
 * begins. If CharacterManager.Instance or a SpellBarUI is absent, the capture keeps zeros or an
 * empty list.
 */
using System.IO;
using Antigravity.Personnage;
using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Un fichier JSON par combat, dans <c>Application.persistentDataPath/CombatLogs/</c>.
    /// </summary>
    public static class CombatLogWriter
    {
        private const string SubDir = "CombatLogs";

        private static string LogDir => Path.Combine(Application.persistentDataPath, SubDir);

        /// <summary>Instantané de la composition de l'équipe + sorts équipés au début d'un combat.</summary>
        public static BuildSnapshot CaptureBuild()
        {
            var build = new BuildSnapshot();

            var cm = CharacterManager.Instance;
            if (cm != null)
            {
                build.hp = cm.HP;
                build.maxHp = cm.MaxHP;
                build.mana = cm.Mana;
                build.maxMana = cm.MaxMana;
            }

            // Sorts équipés, lus depuis la barre de sorts présente dans la scène.
            var spellBar = Object.FindObjectOfType<SpellBarUI>();
            if (spellBar != null) build.equippedSpellIds = spellBar.EquippedSpellIds();

            return build;
        }

        public static string WriteToDisk(CombatSession session)
        {
            if (session == null) return "";
            try
            {
                // This does nothing when the folder already exists, so it is called on every
                // write.
                Directory.CreateDirectory(LogDir);
                string path = Path.Combine(LogDir, $"{session.sessionId}.json");
                // A repeated sessionId overwrites the earlier file.
                File.WriteAllText(path, JsonUtility.ToJson(session, true));
                Debug.Log($"[CombatLogWriter] Log de combat écrit : {path}");
                return path;
            }
            catch (System.Exception e)
            {
                // Any IO or serialization failure is logged as a warning instead of thrown, and
                // the empty return signals it.
                Debug.LogWarning($"[CombatLogWriter] Échec d'écriture du log : {e.Message}");
                return "";
            }
        }
    }
}
