/*
 * Describes an item as a ScriptableObject: name, target slot, stat modifiers, rarity, description
 * and icon. The asset maps its rarity to a display color and a slot value to a French label. It
 * converts itself into an EquipmentItem that keeps a reference back to this ItemData. The
 * equipment slot UI uses that reference to hand the original item back to drag-and-drop.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Antigravity.Personnage
{
    [CreateAssetMenu(fileName = "NouvelItem", menuName = "Antigravity/Item")]
    public class ItemData : ScriptableObject
    {
        /// <summary>
        /// Hidden in the inspector. Randomly generated items get an 8-character id, and donor items
        /// lend theirs as iconSourceId.
        /// </summary>
        [HideInInspector] public string id;
        public string itemName;
        public EquipmentSlot slot;
        public List<Stat> statModifiers = new List<Stat>();
        /// <summary>
        /// These runtime fields are NonSerialized, so Unity does not save them with the asset.
        /// </summary>
        [System.NonSerialized] public bool isProcedural;
        [System.NonSerialized] public string iconSourceId;
        public ItemRarity rarity;
        [TextArea(2, 5)]
        public string description;
        public Sprite icon;

        public Color GetRarityColor()
        {
            // Rarity values without a case fall back to white, the same as Blanc.
            switch (rarity)
            {
                case ItemRarity.Rouge:  return new Color(1f, 0.13f, 0.13f);
                case ItemRarity.Orange: return new Color(1f, 0.5f, 0f);
                case ItemRarity.Violet: return new Color(0.63f, 0.13f, 0.94f);
                case ItemRarity.Bleu:   return new Color(0f, 0.44f, 0.87f);
                case ItemRarity.Vert:   return new Color(0.12f, 0.9f, 0.12f);
                case ItemRarity.Blanc:  return Color.white;
                case ItemRarity.Gris:   return new Color(0.6f, 0.6f, 0.6f);
                default:                return Color.white;
            }
        }

        public EquipmentItem ToEquipmentItem()
        {
            // The modifier list is copied, so adding or removing entries on the equipment item
            // leaves this asset's list unchanged.
            return new EquipmentItem
            {
                SlotName = SlotDisplayName(slot),
                ItemName = itemName,
                Description = description,
                IconSprite = icon,
                RarityColor = GetRarityColor(),
                StatModifiers = new List<Stat>(statModifiers),
                SourceItem = this
            };
        }

        /// <summary>
        /// Slot labels used in tooltips and slot names. Pied shows as "Botte", and Bijou as "Bijou
        /// 1". Values without a case fall back to the enum name.
        /// </summary>
        public static string SlotDisplayName(EquipmentSlot s)
        {
            switch (s)
            {
                case EquipmentSlot.Tete: return "Tête";
                case EquipmentSlot.Epaule: return "Épaule";
                case EquipmentSlot.Cape: return "Cape";
                case EquipmentSlot.Torse: return "Torse";
                case EquipmentSlot.Poignet: return "Poignet";
                case EquipmentSlot.Gant: return "Gant";
                case EquipmentSlot.Ceinture: return "Ceinture";
                case EquipmentSlot.Jambe: return "Jambe";
                case EquipmentSlot.Pied: return "Botte";
                case EquipmentSlot.Bijou: return "Bijou 1";
                case EquipmentSlot.ArmeMain: return "Arme principale";
                case EquipmentSlot.ArmeSec: return "Arme secondaire";
                case EquipmentSlot.Coup: return "Coup";
                case EquipmentSlot.Doigt1: return "Doigt 1";
                case EquipmentSlot.Doigt2: return "Doigt 2";
                case EquipmentSlot.Bijou2: return "Bijou 2";
                case EquipmentSlot.Autre: return "Autre";
                default: return s.ToString();
            }
        }
    }
}
