using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Antigravity.IA
{
    /// <summary>
    /// Bouton UI qui lance un jet de dé et envoie le résultat dans le chat.
    ///
    /// Format d'expression accepté : [N]dX[±M] — N dés ("X faces") plus modificateur optionnel.
    /// Standard : d20, d6, 2d6+3, 1d100, 4d10-2. N borné à 20, X entre 2 et 1000.
    /// "d20" équivaut à "1d20".
    ///
    /// Le message ajouté au chat suit le format attendu par OllamaChat :
    ///   [JET DE DÉ expression : résultat]
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class DiceRollButton : MonoBehaviour
    {
        [Header("Référence chat")]
        public OllamaChat ollamaChat;

        [Header("Configuration du dé")]
        [Tooltip("Notation standard : d20, d6, 2d6+3, d100…")]
        public string diceNotation = "d20";

        [Header("UI (optionnel)")]
        [Tooltip("Label affiché sur le bouton (auto-rempli avec la notation si laissé vide).")]
        public TMP_Text labelText;

        private Button _button;

        /// <summary>
        /// A label that already has text keeps it; only an empty label gets the notation.
        /// </summary>
        private void Awake()
        {
            _button = GetComponent<Button>();
            // The listener is added in code, so wiring OnClickRoll again in the inspector would
            // roll twice per click.
            _button.onClick.AddListener(OnClickRoll);

            if (labelText != null && string.IsNullOrEmpty(labelText.text))
                labelText.text = diceNotation;
        }

        public void OnClickRoll()
        {
            // Without a chat reference nothing is rolled.
            if (ollamaChat == null)
            {
                Debug.LogWarning("[DiceRollButton] ollamaChat non assigné.");
                return;
            }

            int result = DiceRoller.Roll(diceNotation, out string normalized);
            // The result is posted as a player message in the same format as automatic rolls, so
            // the master reads both alike.
            string message = $"[JET DE DÉ {normalized} : {result}]";
            ollamaChat.AddMessage(OllamaChat.ChatActor.Player, message, true, true);
            Debug.Log($"[DiceRollButton] Jet '{diceNotation}' → {result}");
        }

        /// <summary>Permet de changer la notation à la volée (ex: depuis un sélecteur UI).</summary>
        public void SetDiceNotation(string notation)
        {
            // Updates the label even when it was hand-set, unlike Awake.
            diceNotation = notation;
            if (labelText != null) labelText.text = notation;
        }
    }
}
