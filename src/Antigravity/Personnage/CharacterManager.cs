/*
 * Keeps one persistent character (HP, mana, stats, buffs, equipment and a bag of slots) and
 * broadcasts every change through C# events, so other code can react without polling. Awake claims
 * the single instance, keeps it across scene loads and calls InitCharacter. InitCharacter pads the
 * bag, overlays the JSON save and then fires each event once. Equipment changes go through
 * AddEquipmentInternal, which keeps stats in step by subtracting a replaced item's modifiers and
 * adding the new item's modifiers via ModifyStat. Each bag or equipment mutation, and quitting,
 * rewrites the save file, where procedural items are embedded and referenced as "proc:N" and other
 * items are referenced by asset id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Antigravity.Personnage
{
    /// <summary>
    /// A negative order makes Unity run this component's Awake before the Awake of scripts in the
    /// same scene that use the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(-10)]
    public class CharacterManager : MonoBehaviour
    {
        private static CharacterManager _instance;

        /// <summary>
        /// When no instance exists, a new GameObject gets this component, and AddComponent runs
        /// Awake right away, which assigns _instance, so the getter returns that new manager.
        /// </summary>
        public static CharacterManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject go = new GameObject("CharacterManager (auto)");
                    go.AddComponent<CharacterManager>();
                }
                return _instance;
            }
        }

        public event Action<int, int> OnHPChanged;
        public event Action<int, int> OnManaChanged;
        public event Action<List<Buff>> OnBuffChanged;
        public event Action<List<Stat>> OnStatsChanged;
        public event Action<List<EquipmentItem>> OnEquipmentChanged;
        public event Action<List<ItemData>> OnInventoryChanged;

        /// <summary>
        /// This is the minimum number of bag slots: EnsureInventorySize pads up to it with nulls,
        /// but AddToInventory and UnequipToInventory can append past it when the bag is full.
        /// </summary>
        [SerializeField] private int inventorySize = 20;

        // The character a new game starts with: full HP and mana, the three main stats at 10, the
        // derived ones holding only what StatDerivation adds. The save keeps bag and equipment only.
        private CharacterData _data = new CharacterData
        {
            HP = 100, MaxHP = 100, Mana = 100, MaxMana = 100,
            Stats = new List<Stat>
            {
                new Stat { Name = StatDerivation.Force, Value = 10 }, new Stat { Name = StatDerivation.Agilite, Value = 10 },
                new Stat { Name = StatDerivation.Intelligence, Value = 10 }, new Stat { Name = "Précision", Value = 10 },
                new Stat { Name = "Dextérité" }, new Stat { Name = "Pénétration" }, new Stat { Name = "Vigueur" },
                new Stat { Name = "Instinct" }, new Stat { Name = "Astral" }, new Stat { Name = "Résistance" },
                new Stat { Name = "Résilience" }, new Stat { Name = "Chance" }, new Stat { Name = "Déplacement" },
            }
        };
        /// <summary>
        /// FindItem fills this on its first call and uses it to map an asset id to its ItemData.
        /// </summary>
        private Dictionary<string, ItemData> _itemCache;

        public int HP => _data.HP;
        public int MaxHP => _data.MaxHP;
        public int Mana => _data.Mana;
        public int MaxMana => _data.MaxMana;
        public List<Stat> CurrentStats => _data.Stats;
        /// <summary>
        /// StatDerivation recomputes this from the base stats on every access.
        /// </summary>
        public List<Stat> EffectiveStats => StatDerivation.ComputeEffectiveStats(_data.Stats);
        public int GetAttackPower(CategorieEffet categorie) => StatDerivation.ComputeAttackPower(_data.Stats, categorie);
        public List<Buff> CurrentBuffs => _data.Buffs;
        public List<EquipmentItem> CurrentEquipment => _data.Equipment;
        public List<ItemData> CurrentInventory => _data.Inventory;
        public int InventorySize => inventorySize;

        /// <summary>
        /// A second manager destroys its own GameObject, so only the first instance survives.
        /// SetParent(null) is needed because DontDestroyOnLoad acts only on root objects.
        /// </summary>
        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            transform.SetParent(null);
            DontDestroyOnLoad(gameObject);
            InitCharacter(_data);
        }

        private void OnApplicationQuit() => SaveState();

        /// <summary>
        /// Replaces all data, then pads the bag and overlays the saved equipment and bag contents.
        /// The six events fire only after that, so listeners see the loaded state. HP, mana and
        /// buffs come from data unchanged, while stats come from data with the saved equipment's
        /// modifiers applied.
        /// </summary>
        public void InitCharacter(CharacterData data)
        {
            _data = data;
            EnsureInventorySize();
            LoadState();
            OnHPChanged?.Invoke(_data.HP, _data.MaxHP);
            OnManaChanged?.Invoke(_data.Mana, _data.MaxMana);
            OnBuffChanged?.Invoke(_data.Buffs);
            OnStatsChanged?.Invoke(_data.Stats);
            OnEquipmentChanged?.Invoke(_data.Equipment);
            OnInventoryChanged?.Invoke(_data.Inventory);
        }

        /// <summary>
        /// Appends null slots until the count reaches inventorySize; a list already that long is
        /// left alone.
        /// </summary>
        private void EnsureInventorySize()
        {
            while (_data.Inventory.Count < inventorySize)
                _data.Inventory.Add(null);
        }

        /// <summary>
        /// On the first call, every ItemData under the Resources "Items" folder goes into
        /// _itemCache. Assets with a null or empty id are skipped, and when two assets share an id
        /// the first one loaded is kept. Later calls only read the cache, and an unknown, null or
        /// empty id gives null.
        /// </summary>
        private ItemData FindItem(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (_itemCache == null)
            {
                _itemCache = new Dictionary<string, ItemData>();
                ItemData[] all = Resources.LoadAll<ItemData>("Items");
                foreach (ItemData asset in all)
                {
                    if (asset != null && !string.IsNullOrEmpty(asset.id) && !_itemCache.ContainsKey(asset.id))
                        _itemCache[asset.id] = asset;
                }
            }
            _itemCache.TryGetValue(id, out ItemData item);
            return item;
        }

        // procedural items get inlined into the save as "proc:N" entries
        private string SaveRef(ItemData item, List<ProceduralItemSave> proceduralItems)
        {
            if (item == null) return "";
            if (!item.isProcedural) return item.id;
            int idx = proceduralItems.Count;
            proceduralItems.Add(new ProceduralItemSave
            {
                id = item.id,
                itemName = item.itemName,
                slot = (int)item.slot,
                rarity = (int)item.rarity,
                description = item.description,
                iconSourceId = item.iconSourceId,
                statModifiers = new List<Stat>(item.statModifiers)
            });
            return "proc:" + idx;
        }

        /// <summary>
        /// Rebuilds the whole save from the current state on every call. Bag slots keep their
        /// order, and empty ones are written as empty strings.
        /// </summary>
        private void SaveState()
        {
            SaveData save = new SaveData();
            List<ProceduralItemSave> proceduralItems = new List<ProceduralItemSave>();
            save.inventory = new string[_data.Inventory.Count];
            for (int i = 0; i < _data.Inventory.Count; i++)
                save.inventory[i] = SaveRef(_data.Inventory[i], proceduralItems);
            List<string> slots = new List<string>();
            List<string> equipped = new List<string>();
            foreach (EquipmentItem e in _data.Equipment)
            {
                // Entries without an item name or a source item are not written. Slot names are
                // stored with the references, but loading uses them only to bound how many
                // equipment entries it reads.
                if (!string.IsNullOrEmpty(e.ItemName) && e.SourceItem != null)
                {
                    slots.Add(e.SlotName);
                    equipped.Add(SaveRef(e.SourceItem, proceduralItems));
                }
            }
            save.equipmentSlots = slots.ToArray();
            save.equipmentItems = equipped.ToArray();
            save.proceduralItems = proceduralItems;
            File.WriteAllText(SavePath, JsonUtility.ToJson(save, true));
        }

        /// <summary>
        /// Creates a new ItemData at runtime from a saved entry, casting the stored ints back to
        /// the slot and rarity enums. The icon is not saved, so it is copied from the asset named
        /// by iconSourceId when that asset is found and is left unset otherwise.
        /// </summary>
        private ItemData RebuildProceduralItem(ProceduralItemSave save)
        {
            ItemData item = ScriptableObject.CreateInstance<ItemData>();
            item.id = save.id;
            item.itemName = save.itemName;
            item.slot = (EquipmentSlot)save.slot;
            item.rarity = (ItemRarity)save.rarity;
            item.description = save.description;
            item.statModifiers = new List<Stat>(save.statModifiers);
            item.isProcedural = true;
            item.iconSourceId = save.iconSourceId;
            if (!string.IsNullOrEmpty(save.iconSourceId))
            {
                ItemData source = FindItem(save.iconSourceId);
                if (source != null)
                    item.icon = source.icon; // new SO reuses the source item's sprite
            }
            return item;
        }

        private ItemData LoadRef(string reference, List<ProceduralItemSave> proceduralItems)
        {
            if (string.IsNullOrEmpty(reference)) return null;
            if (reference.StartsWith("proc:"))
            {
                // Substring(5) drops the "proc:" prefix, so "proc:1" reads index 1. A non-number
                // or an index outside the saved list gives null, which leaves that slot empty.
                if (int.TryParse(reference.Substring(5), out int idx) && idx >= 0 && idx < proceduralItems.Count)
                    return RebuildProceduralItem(proceduralItems[idx]);
                return null;
            }
            // Any other non-empty string is treated as an asset id.
            return FindItem(reference);
        }

        private void LoadState()
        {
            // A missing file or empty text leaves the current data as it is.
            if (!File.Exists(SavePath)) return;
            string json = File.ReadAllText(SavePath);
            if (string.IsNullOrEmpty(json)) return;
            SaveData save = JsonUtility.FromJson<SaveData>(json);
            if (save == null) return;

            List<ProceduralItemSave> procEntries = save.proceduralItems ?? new List<ProceduralItemSave>();

            // remove the stat modifiers of the current equipment, base stats are the clean baseline
            foreach (EquipmentItem e in _data.Equipment)
            {
                // Subtracting directly instead of calling ModifyStat fires no event. For example,
                // Force 15 with a +5 item equipped drops to 10 here, before the saved items add
                // their own modifiers.
                foreach (Stat mod in e.StatModifiers)
                {
                    // A modifier that names a stat absent from Stats is skipped.
                    Stat stat = _data.Stats.Find(s => s.Name == mod.Name);
                    if (stat != null)
                        stat.Value -= mod.Value;
                }
            }

            _data.Equipment.Clear();
            // Equipment is rebuilt through AddEquipmentInternal, so each loaded item adds its
            // modifiers and replaces any earlier entry with the same slot name. References that
            // fail to load are dropped.
            for (int i = 0; i < save.equipmentItems.Length; i++)
            {
                if (i >= save.equipmentSlots.Length) break;
                ItemData item = LoadRef(save.equipmentItems[i], procEntries);
                if (item != null)
                    AddEquipmentInternal(item.ToEquipmentItem());
            }

            // The bag is replaced with exactly the saved slots and then padded, so a save with 12
            // entries and an inventorySize of 20 ends up with 8 extra nulls.
            _data.Inventory = new List<ItemData>();
            foreach (string reference in save.inventory)
                _data.Inventory.Add(LoadRef(reference, procEntries));
            EnsureInventorySize();
        }

        /// <summary>
        /// Both methods clamp to 0..MaxHP through SetHP. With MaxHP 100, HP 90 plus 25 gives 100,
        /// and HP 90 minus 200 gives 0.
        /// </summary>
        public void ModifyHP(int delta) => SetHP(_data.HP + delta);
        public void SetHP(int value)
        {
            _data.HP = Mathf.Clamp(value, 0, _data.MaxHP);
            OnHPChanged?.Invoke(_data.HP, _data.MaxHP);
        }

        public void ModifyMana(int delta)
        {
            // Clamps the same way as HP, and the event fires even when the value does not change.
            _data.Mana = Mathf.Clamp(_data.Mana + delta, 0, _data.MaxMana);
            OnManaChanged?.Invoke(_data.Mana, _data.MaxMana);
        }

        public void AddBuff(Buff buff)
        {
            // Duplicates are allowed, so buffs with the same name stack as separate entries.
            _data.Buffs.Add(buff);
            OnBuffChanged?.Invoke(_data.Buffs);
        }

        public void RemoveBuff(string buffName)
        {
            // Removes every buff with that name and fires the event only if at least one was
            // removed.
            if (_data.Buffs.RemoveAll(b => b.Name == buffName) > 0)
                OnBuffChanged?.Invoke(_data.Buffs);
        }

        /// <summary>
        /// An existing stat is overwritten with value, not incremented.
        /// </summary>
        public void SetStat(string name, int value)
        {
            Stat existing = _data.Stats.Find(s => s.Name == name);
            if (existing != null) existing.Value = value;
            else _data.Stats.Add(new Stat { Name = name, Value = value });
            OnStatsChanged?.Invoke(_data.Stats);
        }

        public void ModifyStat(string name, int delta)
        {
            // Unlike SetStat, this ignores an unknown name instead of adding it, and then no event
            // fires.
            Stat stat = _data.Stats.Find(s => s.Name == name);
            if (stat == null) return;
            stat.Value += delta;
            OnStatsChanged?.Invoke(_data.Stats);
        }

        public void AddEquipment(EquipmentItem item)
        {
            // Unlike the internal path that loading uses, this also notifies equipment listeners
            // and writes the save.
            AddEquipmentInternal(item);
            OnEquipmentChanged?.Invoke(_data.Equipment);
            SaveState();
        }

        /// <summary>
        /// Adding through here never creates a second entry for a slot name. A replaced item's
        /// modifiers are undone first: Force 15 with a +5 item, followed by a +3 item in the same
        /// slot, gives 15 - 5 + 3 = 13. Each ModifyStat call fires OnStatsChanged.
        /// </summary>
        private void AddEquipmentInternal(EquipmentItem item)
        {
            int existingIndex = _data.Equipment.FindIndex(e => e.SlotName == item.SlotName);
            if (existingIndex >= 0)
            {
                // replacing an item in the slot, remove its stat modifiers
                foreach (Stat mod in _data.Equipment[existingIndex].StatModifiers)
                    ModifyStat(mod.Name, -mod.Value);
                _data.Equipment[existingIndex] = item;
            }
            else
            {
                _data.Equipment.Add(item);
            }

            // buffs come directly from equipment, nothing added to CharacterData.Buffs
            foreach (Stat mod in item.StatModifiers)
                ModifyStat(mod.Name, mod.Value);
        }

        public void AddToInventory(ItemData item)
        {
            if (item == null) return;
            // Padding first gives the item an empty slot to fill. The item goes into the first
            // null slot, and only a full bag grows past inventorySize.
            EnsureInventorySize();
            int empty = _data.Inventory.FindIndex(x => x == null);
            if (empty >= 0) _data.Inventory[empty] = item;
            else _data.Inventory.Add(item);
            OnInventoryChanged?.Invoke(_data.Inventory);
            SaveState();
        }

        public void RemoveFromInventory(int index)
        {
            if (index < 0 || index >= _data.Inventory.Count) return;
            // The slot becomes null instead of being removed, so the indices of the other items do
            // not shift.
            _data.Inventory[index] = null;
            OnInventoryChanged?.Invoke(_data.Inventory);
            SaveState();
        }

        public void SwapInventory(int fromIndex, int toIndex)
        {
            // A swap with itself or an out-of-range index changes nothing and skips the save.
            if (fromIndex == toIndex) return;
            if (fromIndex < 0 || fromIndex >= _data.Inventory.Count) return;
            if (toIndex < 0 || toIndex >= _data.Inventory.Count) return;
            (_data.Inventory[fromIndex], _data.Inventory[toIndex]) = (_data.Inventory[toIndex], _data.Inventory[fromIndex]);
            OnInventoryChanged?.Invoke(_data.Inventory);
            SaveState();
        }

        // swap an inventory item against the matching equipment slot
        public void EquipFromInventory(int inventoryIndex)
        {
            // An invalid index or an empty slot does nothing.
            if (inventoryIndex < 0 || inventoryIndex >= _data.Inventory.Count) return;
            ItemData item = _data.Inventory[inventoryIndex];
            if (item == null) return;

            // The target is matched by display name, the same string that EquipmentItem.SlotName
            // is compared with.
            string targetSlotName = ItemData.SlotDisplayName(item.slot);
            EquipmentItem current = _data.Equipment.Find(e => e.SlotName == targetSlotName);
            // The bag slot takes back the previous item's source asset, or becomes empty when
            // nothing usable was equipped. An entry without a source item is overwritten and does
            // not return to the bag.
            _data.Inventory[inventoryIndex] = (current != null && !string.IsNullOrEmpty(current.ItemName) && current.SourceItem != null)
                ? current.SourceItem
                : null;

            // AddEquipmentInternal then swaps the stats by removing the old modifiers and adding
            // the new ones.
            AddEquipmentInternal(item.ToEquipmentItem());
            OnEquipmentChanged?.Invoke(_data.Equipment);
            OnInventoryChanged?.Invoke(_data.Inventory);
            SaveState();
        }

        public void UnequipToInventory(EquipmentSlot slot)
        {
            string slotName = ItemData.SlotDisplayName(slot);
            EquipmentItem equipped = _data.Equipment.Find(e => e.SlotName == slotName);
            // Does nothing when the slot has no entry or the entry has no item name.
            if (equipped == null || string.IsNullOrEmpty(equipped.ItemName)) return;

            // Without a source item, the entry is removed and nothing goes back to the bag.
            if (equipped.SourceItem != null)
            {
                EnsureInventorySize();
                int empty = _data.Inventory.FindIndex(x => x == null);
                if (empty >= 0) _data.Inventory[empty] = equipped.SourceItem;
                else _data.Inventory.Add(equipped.SourceItem);
            }

            // Reverses the modifiers before removal. RemoveAll clears every entry with that slot
            // name.
            foreach (Stat mod in equipped.StatModifiers)
                ModifyStat(mod.Name, -mod.Value);
            _data.Equipment.RemoveAll(e => e.SlotName == slotName);

            OnEquipmentChanged?.Invoke(_data.Equipment);
            OnInventoryChanged?.Invoke(_data.Inventory);
            SaveState();
        }

        /// <summary>
        /// A flat copy of a procedural item for JsonUtility, with slot and rarity stored as ints.
        /// </summary>
        [Serializable]
        private class ProceduralItemSave
        {
            public string id;
            public string itemName;
            public int slot;
            public int rarity;
            public string description;
            public string iconSourceId;
            public List<Stat> statModifiers = new List<Stat>();
        }

        /// <summary>
        /// The root of the JSON file. inventory and equipmentItems hold SaveRef strings, with ""
        /// for an empty slot.
        /// </summary>
        [Serializable]
        private class SaveData
        {
            public string[] inventory = new string[0];
            public string[] equipmentSlots = new string[0];
            public string[] equipmentItems = new string[0];
            public List<ProceduralItemSave> proceduralItems = new List<ProceduralItemSave>();
        }

        /// <summary>
        /// The file lives under Unity's persistentDataPath.
        /// </summary>
        private static string SavePath => Path.Combine(Application.persistentDataPath, "character_save.json");
    }
}
