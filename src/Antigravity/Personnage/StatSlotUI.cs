/*
 * Shows one stat's name and value in a slot and, on hover, asks the shared TooltipUI to display a
 * description for it. Setup stores the name. OnPointerEnter later uses that name as the key into a
 * static French description table. Leaving the slot hides the tooltip.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

namespace Antigravity.Personnage
{
    /// <summary>
    /// Affiche le nom et la valeur d'une stat dans le panneau de personnage.
    /// Attacher à un prefab StatSlot avec 2 TextMeshProUGUI enfants.
    /// Le tooltip s'affiche au survol (IPointerEnterHandler).
    /// </summary>
    public class StatSlotUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private TMP_Text statNameText;
        [SerializeField] private TMP_Text statValueText;

        /// <summary>
        /// Main stats use the larger size and bold names; others use 18 and normal weight.
        /// </summary>
        private const float NormalFontSize    = 18f;
        private const float PrincipaleFontSize = 20f;

        /// <summary>
        /// Stays null until Setup runs, so hovering an unset slot shows nothing.
        /// </summary>
        private string _statName;

        /// <summary>
        /// Keys must match the names passed to Setup exactly, accents and case included, since the
        /// dictionary uses the default string comparer; an unknown name still opens the tooltip,
        /// with an empty description.
        /// </summary>
        private static readonly Dictionary<string, string> Descriptions = new()
        {
            { "Force",           "Stat principale physique. Alimente Dextérité, Pénétration, Vigueur, Résistance et Résilience. Augmente aussi directement les dégâts physiques (+10 par point)." },
            { "Agilité",         "Stat principale de mobilité. Alimente Dextérité, Instinct, Résistance, Chance et Déplacement. Augmente aussi les dégâts physiques (+5 par point)." },
            { "Intelligence",    "Stat principale magique. Alimente Pénétration, Astral, Résilience et Chance. Augmente aussi directement les dégâts magiques (+10 par point)." },
            { "Précision",       "Influence la chance de toucher en combat physique." },
            { "Dextérité",       "Dérivée de Force et Agilité (+1 par point de chacune)." },
            { "Pénétration",     "Dérivée de Force et Intelligence (+1 par point de chacune). Ignore une partie de la résistance de la cible." },
            { "Chance",          "Dérivée d'Agilité et Intelligence (+1 par point de chacune)." },
            { "Résistance",      "Dérivée de Force et Agilité (+1 par point de chacune). Réduit les dégâts physiques subis." },
            { "Résilience",      "Dérivée de Force et Intelligence (+1 par point de chacune). Réduit les dégâts magiques subis." },
            { "Instinct",        "Dérivée d'Agilité seule (+2 par point). Influence l'esquive." },
            { "Vigueur",         "Dérivée de Force seule (+2 par point)." },
            { "Astral",          "Dérivée d'Intelligence seule (+2 par point)." },
            { "Santé",           "Points de vie maximum du personnage." },
            { "Régénération PV", "Points de vie récupérés automatiquement au fil du temps." },
            { "Régénération Mana","Points de mana récupérés automatiquement au fil du temps." },
            { "Armure",          "Réduit les dégâts physiques subis." },
            { "Critique",        "Chance d'infliger un coup critique (dégâts amplifiés)." },
            { "Hâte",            "Réduit les temps d'incantation/canalisation et les cooldowns." },
            { "Déplacement",     "Dérivée d'Agilité et Intelligence (+1 par point de chacune). Influence la vitesse de déplacement." },
        };

        /// <summary>
        /// Can be called again to reuse the slot; the bold style applies to the name text only, and
        /// the value keeps its existing style.
        /// </summary>
        public void Setup(string name, int value, bool isPrincipale = false)
        {
            _statName = name;
            statNameText.text = name;
            statValueText.text = value.ToString();

            float size = isPrincipale ? PrincipaleFontSize : NormalFontSize;
            statNameText.fontSize  = size;
            statValueText.fontSize = size;
            statNameText.fontStyle = isPrincipale ? FontStyles.Bold : FontStyles.Normal;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (string.IsNullOrEmpty(_statName)) return;
            string desc = Descriptions.TryGetValue(_statName, out string d) ? d : "";
            // Does nothing when no TooltipUI instance is registered.
            TooltipUI.Instance?.Show(_statName, desc);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Hides the tooltip even if this slot never showed it, since it calls the shared
            // instance.
            TooltipUI.Instance?.Hide();
        }
    }
}
