/*
 * Carries out parsed AICommands. HP, mana, stat and buff changes go to CharacterManager, dice
 * requests are rolled and posted back into the chat, and combat requests go to CombatBridge before
 * GameStateManager is asked for combat. One instance persists across scene loads. Timed stat
 * changes and buffs are undone by coroutines running on this object, so their reversal depends on
 * this object remaining alive and active until the timers end. Each command runs in its own
 * try/catch, so a failing command does not stop the ones after it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Antigravity.Personnage;
using Antigravity.Combat;

namespace Antigravity.IA
{
    /// <summary>
    /// Applique les AICommand extraits de la réponse d'Ollama au CharacterManager.
    /// Singleton.
    /// </summary>
    public class GameActionExecutor : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake. Later duplicates destroy themselves in Awake.
        /// </summary>
        public static GameActionExecutor Instance { get; private set; }

        public OllamaChat ollamaChat;   // pour l'envoi auto des jets de dé

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // The whole GameObject of the duplicate is destroyed, not just this component.
                Destroy(gameObject);
                return;
            }
            Instance = this;
            // Sortir du Canvas parent (racine du hiérarchie) avant DontDestroyOnLoad
            // sinon Unity refuse le changement de scène (erreur : root GameObject requis).
            transform.SetParent(null);
            // Keeping the object across scene loads also keeps its pending restore, expiry and
            // dice coroutines running.
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// Inspector context-menu test that bypasses the parser with a fixed request and no arena
        /// theme. It first logs which singletons exist, because StartCombat needs CombatBridge and
        /// GameStateManager.
        /// </summary>
        [ContextMenu("Tester combat (cube_rouge×2 + cube_noir×1, KILL_ALL)")]
        private void TesterCombat()
        {
            Debug.Log($"[Test] GAE.Instance={Instance != null} | CB.Instance={CombatBridge.Instance != null} | GSM.Instance={GameStateManager.Instance != null}");
            var req = new CombatRequest
            {
                objective = CombatObjective.KILL_ALL,
                enemies = new List<EnemyDescriptor>
                {
                    new EnemyDescriptor { typeId = "cube_rouge", count = 2 },
                    new EnemyDescriptor { typeId = "cube_noir",  count = 1 }
                }
            };
            StartCombat(req);
        }

        /// <summary>Applique une liste de commandes. Robuste aux valeurs invalides.</summary>
        public void Execute(IEnumerable<AICommand> commands)
        {
            // A null list is ignored. An empty list does nothing.
            if (commands == null) return;
            foreach (AICommand cmd in commands)
            {
                // Exceptions are logged with the command's ToString and the loop continues with
                // the next command.
                try { ExecuteOne(cmd); }
                catch (Exception e) { Debug.LogError($"[GameActionExecutor] Échec exécution {cmd}: {e.Message}"); }
            }
        }

        private void ExecuteOne(AICommand cmd)
        {
            var manager = CharacterManager.Instance;
            // Only DiceRequest is exempt because it never touches CharacterManager. Every other
            // type, including CombatStart, is skipped when there is no manager.
            if (manager == null && cmd.Type != AICommandType.DiceRequest)
            {
                Debug.LogWarning($"[GameActionExecutor] CharacterManager.Instance null — action ignorée : {cmd}");
                return;
            }

            switch (cmd.Type)
            {
                case AICommandType.ModifyHP:
                {
                    // The amount is rounded to an int, e.g. "-" with 5.6 gives -6.
                    int delta = SignedDelta(cmd.Operator, cmd.Amount);
                    manager.ModifyHP(delta);
                    Debug.Log($"[GameActionExecutor] HP {cmd.Operator}{cmd.Amount} → {manager.HP}/{manager.MaxHP}");
                    break;
                }
                case AICommandType.ModifyMana:
                {
                    int delta = SignedDelta(cmd.Operator, cmd.Amount);
                    manager.ModifyMana(delta);
                    Debug.Log($"[GameActionExecutor] Mana {cmd.Operator}{cmd.Amount} → {manager.Mana}/{manager.MaxMana}");
                    break;
                }
                case AICommandType.ModifyStat:
                {
                    ApplyStat(cmd);
                    break;
                }
                case AICommandType.AddBuff:
                case AICommandType.AddDebuff:
                {
                    ApplyBuff(cmd);
                    break;
                }
                case AICommandType.RemoveBuff:
                {
                    manager.RemoveBuff(cmd.Target);
                    Debug.Log($"[GameActionExecutor] RemoveBuff '{cmd.Target}'");
                    break;
                }
                case AICommandType.DiceRequest:
                {
                    // The roll is deferred to a coroutine, so it happens after every command in
                    // this batch has been applied.
                    StartCoroutine(AutoRollAndSend(cmd.Target));
                    break;
                }
                case AICommandType.CombatStart:
                {
                    StartCombat(cmd.CombatRequest);
                    break;
                }
            }
        }

        private void StartCombat(CombatRequest req)
        {
            // The request is given to CombatBridge before RequestCombat is called. The chat notice
            // is optional, and combat still starts without ollamaChat.
            if (req == null) { Debug.LogWarning("[GameActionExecutor] CombatStart sans CombatRequest, ignoré."); return; }
            if (CombatBridge.Instance == null || GameStateManager.Instance == null)
            {
                Debug.LogError("[GameActionExecutor] CombatBridge ou GameStateManager absent — assure-toi que [Managers] est dans la scène chat.");
                return;
            }
            CombatBridge.Instance.SetRequest(req);
            if (ollamaChat != null)
                ollamaChat.AddMessage(OllamaChat.ChatActor.System, "[ Combat ] Le combat commence...", false, false);
            GameStateManager.Instance.RequestCombat();
        }

        /// <summary>
        /// Mathf.RoundToInt rounds halves to the even integer, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        private static int SignedDelta(string op, float amount)
        {
            // seul '-' inverse le signe, tout autre opérateur est additif
            int magnitude = Mathf.RoundToInt(amount);
            return op == "-" ? -magnitude : magnitude;
        }

        private void ApplyStat(AICommand cmd)
        {
            var manager = CharacterManager.Instance;
            // Trouver la stat actuelle pour calculer la nouvelle valeur
            var stat = manager.CurrentStats.Find(s => s.Name == cmd.Target);
            if (stat == null)
            {
                Debug.LogWarning($"[GameActionExecutor] Stat '{cmd.Target}' introuvable.");
                return;
            }

            int before = stat.Value;
            // The target value is turned into a delta because ModifyStat applies changes
            // relatively. For example, Force 10 with "*" 1.5 gives 15 and a delta of +5.
            int newValue = ComputeNewValue(before, cmd.Operator, cmd.Amount);
            int delta = newValue - before;

            manager.ModifyStat(cmd.Target, delta);
            Debug.Log($"[GameActionExecutor] Stat '{cmd.Target}' {before} → {newValue} (durée {cmd.Duration}s)");

            if (cmd.Duration > 0f)
            {
                // The reversal subtracts the same delta instead of restoring the old value, so
                // changes made in between are kept. A +5 change is later undone with -5.
                StartCoroutine(RestoreStatAfter(cmd.Target, -delta, cmd.Duration));
            }
        }

        /// <summary>
        /// Examples: 7 with "/" 2 gives 3.5, which rounds to 4. "=" 12 sets 12 whatever the current
        /// value, and an unknown operator adds.
        /// </summary>
        private static int ComputeNewValue(int current, string op, float amount)
        {
            switch (op)
            {
                case "+": return current + Mathf.RoundToInt(amount);
                case "-": return current - Mathf.RoundToInt(amount);
                case "*": return Mathf.RoundToInt(current * amount);
                // Amounts from the parser are never negative, so this guard only stops division by
                // zero, which leaves the value unchanged.
                case "/": return amount > 0 ? Mathf.RoundToInt(current / amount) : current;
                case "=": return Mathf.RoundToInt(amount);
                default:  return current + Mathf.RoundToInt(amount);
            }
        }

        private IEnumerator RestoreStatAfter(string statName, int restoreDelta, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            // If CharacterManager no longer exists when the timer ends, the restore is skipped but
            // still logged.
            CharacterManager.Instance?.ModifyStat(statName, restoreDelta);
            Debug.Log($"[GameActionExecutor] Restauration stat '{statName}' ({restoreDelta:+#;-#;0}) après {seconds}s");
        }

        private void ApplyBuff(AICommand cmd)
        {
            // Duration 0 is passed through as-is for permanent buffs. The description prefix
            // follows the command type.
            var buff = new Buff
            {
                Name = cmd.Target,
                IsDebuff = cmd.Type == AICommandType.AddDebuff,
                Duration = cmd.Duration,
                Description = (cmd.Type == AICommandType.AddDebuff ? "Malus : " : "Bonus : ") + cmd.Target,
                IconPath = ""
            };
            // No null check is needed because ExecuteOne returned early when the instance was
            // null.
            CharacterManager.Instance.AddBuff(buff);
            Debug.Log($"[GameActionExecutor] {(cmd.Type == AICommandType.AddDebuff ? "Debuff" : "Buff")} '{cmd.Target}' durée {cmd.Duration}s");

            if (cmd.Duration > 0f)
            {
                // Removal goes by name, so it affects whichever buff carries that name when the
                // timer ends.
                StartCoroutine(RemoveBuffAfter(cmd.Target, cmd.Duration));
            }
        }

        private IEnumerator RemoveBuffAfter(string buffName, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            CharacterManager.Instance?.RemoveBuff(buffName);
            Debug.Log($"[GameActionExecutor] Buff '{buffName}' expiré après {seconds}s");
        }

        /// <summary>
        /// Lance le jet demandé après un court délai et ajoute le résultat au chat.
        /// </summary>
        private IEnumerator AutoRollAndSend(string diceSpec)
        {
            // The delay follows scaled time and runs only while this object is active.
            yield return new WaitForSeconds(0.4f);  // laisse respirer la lecture

            string normalized;
            // An empty or invalid notation rolls d20. The normalised notation, such as "2d6+3", is
            // what appears in the message, in the same format DiceRollButton posts.
            int result = DiceRoller.Roll(diceSpec, out normalized);
            string message = $"[JET DE DÉ {normalized} : {result}]";
            if (ollamaChat != null)
                ollamaChat.AddMessage(OllamaChat.ChatActor.Player, message, true, true);
            else
                Debug.LogWarning($"[GameActionExecutor] ollamaChat non assigné, jet auto non envoyé : {message}");
        }
    }
}
