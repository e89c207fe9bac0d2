/*
 * Serializable data holders for a character: name, HP and mana with their maxima, named base
 * stats, equipped items carrying their own stat modifiers, an inventory of ItemData and active
 * buffs. Every list field starts empty rather than null when an instance is constructed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Antigravity.Personnage
{
    [Serializable]
    public class Stat
    {
        public string Name;
        public int Value;
    }

    [Serializable]
    public class EquipmentItem
    {
        public string SlotName;
        public string ItemName;
        public string Description;
        public string IconPath;
        public Sprite IconSprite;
        /// <summary>
        /// Skipped by Unity serialization, so it is null after deserialization until runtime code
        /// assigns it again.
        /// </summary>
        [NonSerialized] public ItemData SourceItem;
        public Color RarityColor = Color.white;
        public List<Stat> StatModifiers = new List<Stat>();
    }

    [Serializable]
    public class Buff
    {
        public string Name;
        public string IconPath;
        public bool IsDebuff;
        /// <summary>
        /// BuffIconUI shows this as "{Duration}t" only when it is above zero; zero or negative
        /// shows no text.
        /// </summary>
        public float Duration;
        public string Description;
    }

    [Serializable]
    public class CharacterData
    {
        public string CharacterName;
        public int HP;
        public int MaxHP;
        public int Mana;
        public int MaxMana;
        public List<Stat> Stats = new List<Stat>();
        public List<EquipmentItem> Equipment = new List<EquipmentItem>();
        public List<ItemData> Inventory = new List<ItemData>();
        public List<Buff> Buffs = new List<Buff>();
    }
}
