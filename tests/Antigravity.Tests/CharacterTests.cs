/*
 * Checks the character held by CharacterManager.Instance: its bag, equipment, stats, sheet, 3D
 * preview and save file. Tests drive the UI through Run commands such as rightclick, drag, hover
 * and scroll, or call the manager directly, and then read its state or the UI's texts. Objet
 * builds one-stat procedural items, Stat reads a current stat value, and Noms flattens item lists
 * so that states from before and after a Restart can be compared as strings. Save tests edit
 * character_save.json between runs to see how loading handles its item references.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Antigravity.Personnage;
using Antigravity.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace Antigravity.Tests
{
    public class CharacterTests : GameTest
    {
        /// <summary>
        /// Sac[i] is the i-th cloned bag slot in the inventory UI.
        /// </summary>
        const string Sac = "InventoryUI/slotsContainer/InventorySlot(Clone)";

        static string Texte(string path) => Find(path).GetComponent<TMP_Text>().text;

        /// <summary>
        /// Builds a procedural item with a single stat modifier; Noms and the tooltip read only
        /// that first modifier.
        /// </summary>
        static ItemData Objet(string nom, EquipmentSlot slot, string stat, int valeur)
        {
            var item = ScriptableObject.CreateInstance<ItemData>();
            item.id = nom;
            item.itemName = nom;
            item.slot = slot;
            item.statModifiers = new List<Stat> { new Stat { Name = stat, Value = valeur } };
            item.isProcedural = true;
            return item;
        }

        /// <summary>
        /// Reads a stat with equipment bonuses included. For example, Force 10 with a +5 helmet and
        /// a +3 ring reads 18.
        /// </summary>
        static int Stat(string nom) => CharacterManager.Instance.CurrentStats.Find(s => s.Name == nom).Value;

        /// <summary>
        /// An empty slot becomes an empty string, so slot positions still show in the joined
        /// result.
        /// </summary>
        static string Noms(IEnumerable<ItemData> items) => string.Join("|", items.Select(i => i == null ? "" : i.itemName + "/" + i.slot + "/" + i.statModifiers[0].Name + i.statModifiers[0].Value));

        [Fact]
        public void SavedCharacter_WithItsProceduralItems_ComesBackAfterARestart()
        {
            Start<InventoryUI>();
            Start<RandomStatItemButton>();
            for (int i = 0; i < 3; i++) Run("call RandomStatItemButton.GenerateAndAddRandomItem");
            // Right-clicking equips the item in bag slot 1, which leaves 2 of the 3 generated
            // items in the bag.
            Run($"rightclick {Sac}[1]");
            Assert.Equal("2/20", Texte("InventoryUI/slotCountText"));
            string sac = Noms(CharacterManager.Instance.CurrentInventory);
            string equipe = Noms(new[] { CharacterManager.Instance.CurrentEquipment.Single().SourceItem });

            Restart();
            Start<InventoryUI>();
            Assert.Equal("2/20", Texte("InventoryUI/slotCountText"));
            Assert.Equal(sac, Noms(CharacterManager.Instance.CurrentInventory));
            EquipmentItem revenu = CharacterManager.Instance.CurrentEquipment.Single();
            Assert.Equal(equipe, Noms(new[] { revenu.SourceItem }));
            // The equipped item comes back marked procedural, not just with the same name and
            // stat.
            Assert.True(revenu.SourceItem.isProcedural);
        }

        [Fact]
        public void Bag_SwapsByDrag_EquipsByRightClickOrDrop_UnequipsByDragBack_AndStatsFollow()
        {
            Start<TooltipUI>();
            Start<DragDropHandler>();
            Start<InventoryUI>();
            Start<CharacterSheetUI>();
            Run("add EquipmentSlotUI CharacterSheetUI/Tete");
            CharacterManager.Instance.SetStat("Force", 10);
            CharacterManager.Instance.AddToInventory(Objet("Casque", EquipmentSlot.Tete, "Force", 5));
            CharacterManager.Instance.AddToInventory(Objet("Anneau", EquipmentSlot.Doigt1, "Force", 3));

            // Dragging onto an empty slot moves the item and leaves its old slot null.
            Run($"drag {Sac}[0] {Sac}[4]");
            Assert.Null(CharacterManager.Instance.CurrentInventory[0]);
            Assert.Equal("Casque", CharacterManager.Instance.CurrentInventory[4].itemName);

            // A Doigt1 ring dropped on the head slot is refused: nothing gets equipped.
            Run($"drag {Sac}[1] CharacterSheetUI/Tete");
            Assert.Empty(CharacterManager.Instance.CurrentEquipment);
            Run($"drag {Sac}[4] CharacterSheetUI/Tete");
            // Helmet (+5) and ring (+3) are both equipped on base Force 10, which gives 18, and
            // the bag is empty.
            Run($"rightclick {Sac}[1]");
            Assert.Equal(18, Stat("Force"));
            Assert.Equal("0/20", Texte("InventoryUI/slotCountText"));

            Run("hover CharacterSheetUI/Tete");
            // The tooltip title adds the item's slot name in brackets.
            Assert.Equal("Casque (Tête)", Texte("TooltipUI/titleText"));
            Assert.Contains("+5 Force", Texte("TooltipUI/bodyText"));

            // The helmet is dropped on bag slot 7 but lands in slot 0, the first free one; Force
            // falls back to 13 (18 − 5).
            Run($"drag CharacterSheetUI/Tete {Sac}[7]");
            Assert.Equal(13, Stat("Force"));
            Assert.Equal("Casque", CharacterManager.Instance.CurrentInventory[0].itemName);
            Assert.Equal("1/20", Texte("InventoryUI/slotCountText"));
            Assert.False(DragDropHandler.Instance.IsDragging);
        }

        [Fact]
        public void ANewGame_StartsWithALivingCharacter_TheSheetShowsItsStatsDerived_AnEquippedItemRaisesThem_AndTheSheetTogglesShut()
        {
            var fiche = Start<CharacterSheetUI>();
            Start<InventoryUI>();
            var perso = CharacterManager.Instance;
            // A new character starts with HP and mana at their maximum of 100.
            Assert.Equal((100, 100, 100, 100), (perso.HP, perso.MaxHP, perso.Mana, perso.MaxMana));
            const string Stats = "CharacterSheetUI/statsContainer/statSlotPrefab(Clone)";
            Assert.Equal(13, Find("CharacterSheetUI/statsContainer").transform.childCount);
            Assert.Equal("Dextérité", Texte(Stats + "[4]/statNameText"));
            Assert.Equal("20", Texte(Stats + "[4]/statValueText"));              // Force 10 + Agilité 10
            // Row 0, whose value goes from 10 to 26 with +16 Force, is bold; the derived row 4 is
            // in normal type.
            Assert.Equal(FontStyles.Bold, Find(Stats + "[0]/statNameText").GetComponent<TMP_Text>().fontStyle);
            Assert.Equal(FontStyles.Normal, Find(Stats + "[4]/statNameText").GetComponent<TMP_Text>().fontStyle);

            perso.AddToInventory(Objet("Talisman de Force +16", EquipmentSlot.Bijou, "Force", 16));
            Run($"rightclick {Sac}[0]");
            Assert.Equal("26", Texte(Stats + "[0]/statValueText"));
            Assert.Equal("36", Texte(Stats + "[4]/statValueText"));

            Run("call CharacterSheetUI.ToggleFiche");
            Assert.False(fiche.gameObject.activeSelf);
            // The stat is changed while the sheet is hidden. Reopening it shows 14 (4 + 10), so
            // the sheet reads the stats again when shown.
            perso.SetStat("Force", 4);
            Run("call CharacterSheetUI.ToggleFiche");
            Assert.True(fiche.gameObject.activeSelf);
            Assert.Equal("14", Texte(Stats + "[4]/statValueText"));
        }

        [Fact]
        public void Preview3D_DragRotatesTheSubject_RightDragPans_ScrollZoomsWithinItsLimits()
        {
            Start<CharacterPreview3DInteraction>();
            var camera = Find("CharacterPreview3DInteraction/preview3DCamera").GetComponent<Camera>();
            Vector3 depart = camera.transform.position;

            // A 100-pixel horizontal drag turns the subject to 330°, which is −30°, or −0.3° per
            // pixel.
            Run("drag CharacterPreview3DInteraction 100 0");
            Assert.Equal(330f, Find("CharacterPreview3DInteraction/previewSubject").transform.localEulerAngles.y, 2);

            Run("hold Mouse1");
            Run("drag CharacterPreview3DInteraction 50 20");
            Run("release Mouse1");
            // The right-button drag pans the camera: x moves by −50 × 0.003 × 5 = −0.75 and y by
            // −0.3.
            Assert.Equal(depart.x - 50 * 0.003f * 5f, camera.transform.position.x, 3);
            Assert.Equal(depart.y - 20 * 0.003f * 5f, camera.transform.position.y, 3);

            // Successive scrolls shrink the orthographic size to 3, then 1.5, then 0.5.
            Run("scroll CharacterPreview3DInteraction 4");
            Assert.Equal(3f, camera.orthographicSize, 3);
            Run("scroll CharacterPreview3DInteraction 10");
            Assert.Equal(1.5f, camera.orthographicSize, 3);
            Run("scroll CharacterPreview3DInteraction 20");
            Assert.Equal(0.5f, camera.orthographicSize, 3);
            Assert.False(Find("CharacterPreview3DInteraction/preview3DRig").activeSelf);
        }

        [Fact]
        public void EquippingOverAnItem_ReplacesItsBonus_AndPutsItInTheFreedBagSlot()
        {
            Start<InventoryUI>();
            CharacterManager.Instance.SetStat("Force", 10);
            CharacterManager.Instance.AddToInventory(Objet("Casque +5", EquipmentSlot.Tete, "Force", 5));
            CharacterManager.Instance.AddToInventory(Objet("Casque +3", EquipmentSlot.Tete, "Force", 3));

            Run($"rightclick {Sac}[0]");
            // Equipping the +3 helmet over the +5 one gives Force 13 and puts the +5 helmet back
            // into bag slot 1, which the +3 helmet has just left.
            Run($"rightclick {Sac}[1]");
            Assert.Equal(13, Stat("Force"));
            Assert.Equal("Casque +5", CharacterManager.Instance.CurrentInventory[1].itemName);
            Assert.Equal("Casque +3", CharacterManager.Instance.CurrentEquipment.Single().ItemName);
        }

        [Fact]
        public void Save_ProcReferences_ShareOneNumbering_AndBadOnesLeaveEmptySlots()
        {
            Start<InventoryUI>();
            CharacterManager.Instance.AddToInventory(Objet("Bottes", EquipmentSlot.Pied, "Agilité", 4));
            CharacterManager.Instance.AddToInventory(Objet("Cape", EquipmentSlot.Cape, "Force", 2));
            Run($"rightclick {Sac}[0]");
            string path = Path.Combine(DataDir, "character_save.json");
            string json = File.ReadAllText(path);
            // The bag holds the cape at index 1, and the boots sit equipped; the right-click
            // emptied their bag slot.
            Assert.Contains("\"proc:1\"", json); // the equipped boots come after the cape of the bag
            foreach (string mauvaise in new[] { "proc:9", "proc:x", "inconnu" })
            {
                // Each pass replaces the next empty-string entry with a bad reference. The 3
                // characters skipped are the quotes and the comma of "",.
                int vide = json.IndexOf("\"\",");
                json = json.Substring(0, vide) + "\"" + mauvaise + "\"," + json.Substring(vide + 3);
            }
            File.WriteAllText(path, json);

            Restart();
            Start<InventoryUI>();
            var sac = CharacterManager.Instance.CurrentInventory;
            Assert.Equal("Cape", sac[1].itemName);
            // The three bad references load as empty slots, so the cape is the only item left in
            // the bag.
            Assert.Equal(1, sac.Count(i => i != null));
            Assert.Equal("Bottes", CharacterManager.Instance.CurrentEquipment.Single().ItemName);
        }

        [Fact]
        public void InitCharacter_TakesTheSavedEquipmentOverTheGivenOne_OnTheGivenBaseStats()
        {
            Start<InventoryUI>();
            CharacterManager.Instance.AddToInventory(Objet("Heaume", EquipmentSlot.Tete, "Force", 20));
            Run($"rightclick {Sac}[0]");

            Restart();
            Start<InventoryUI>();
            // The data passed in carries HP 80 of 100, base Force 15 and a Casque; the saved
            // Heaume is expected to win over that Casque.
            var donnees = new CharacterData { HP = 80, MaxHP = 100, Mana = 50, MaxMana = 60 };
            donnees.Stats.Add(new Stat { Name = "Force", Value = 15 });
            donnees.Equipment.Add(Objet("Casque", EquipmentSlot.Tete, "Force", 5).ToEquipmentItem());
            int hp = 0;
            // The handler records the HP value from each change event.
            CharacterManager.Instance.OnHPChanged += (v, max) => hp = v;
            CharacterManager.Instance.InitCharacter(donnees);

            Assert.Equal(30, Stat("Force"));
            Assert.Equal("Heaume", CharacterManager.Instance.CurrentEquipment.Single().ItemName);
            Assert.Equal(80, hp);
            // Adding 50 to 80 HP gives 100, not 130: HP is held at MaxHP.
            CharacterManager.Instance.ModifyHP(50);
            Assert.Equal(100, hp);
        }
    }
}
