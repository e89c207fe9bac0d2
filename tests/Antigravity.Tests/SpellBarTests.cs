/*
 * Exercises the spell bar together with the drag-drop handler and the library. Spells added to
 * SpellLibrary appear as library icons, and dragging an icon onto a bar slot assigns it. With
 * Shift held, slots can be moved, swapped or cleared by right-click. Assignments survive Restart,
 * stored in spellbar.json for the Tous view and in the active group's barreIds otherwise. A click
 * on a slot raises OnSpellCastRequested with that slot's spell.
 */
using UnityEngine;
using Xunit;

namespace Antigravity.Tests
{
    public class SpellBarTests : GameTest
    {
        const string Slot = "SpellBarUI/contenuBarre/SpellBarSlot(Clone)";

        static void StartBar()
        {
            Start<SpellBarUI>();
            Start<SpellDragDropHandler>();
            Start<SpellLibraryUI>();
            // Two frames let the bar and the library build their slot and icon children before
            // tests look them up.
            Run("frames 2");
        }

        // The library's icon i, named as its view names it.
        static string Icone(int i) => $"SpellLibraryUI/contenuGrille/{Find("SpellLibraryUI/contenuGrille").transform.GetChild(i).name}[{i}]";

        /// <summary>
        /// The null-conditional gives null for an empty slot.
        /// </summary>
        static string SortDuSlot(int i) => Find($"{Slot}[{i}]").GetComponent<SpellBarSlotUI>().Sort?.nom;

        static SpellSaveData NouveauSort(string nom)
        {
            // Spells added before StartBar show as icons in adding order: Icone(0) is the first
            // spell added.
            var sort = new SpellSaveData { nom = nom };
            SpellLibrary.Instance.AjouterSort(sort);
            return sort;
        }

        [Fact]
        public void Bar_TakesSpellsFromTheLibrary_ShiftMovesAndClears_ClickCasts_AndSurvivesARestart()
        {
            NouveauSort("Boule de feu");
            var soin = NouveauSort("Soin");
            StartBar();

            Run($"drag {Icone(1)} {Slot}[0]");
            Assert.Equal("Soin", SortDuSlot(0));
            Run($"drag {Slot}[0] {Slot}[3]");                  // without Shift a slot does not move
            Assert.Equal("Soin", SortDuSlot(0));
            // Slot 3 now holds Boule de feu, ready for the Shift swap.
            Run($"drag {Icone(0)} {Slot}[3]");

            Run("hold LeftShift");
            Run($"drag {Slot}[0] {Slot}[3]");                  // onto an occupied slot: swap
            Assert.Equal("Boule de feu", SortDuSlot(0));
            Assert.Equal("Soin", SortDuSlot(3));
            // Right-click with Shift held clears slot 0.
            Run($"rightclick {Slot}[0]");
            Run("release LeftShift");
            Run($"rightclick {Slot}[3]");                      // without Shift the spell stays
            Assert.Null(SortDuSlot(0));
            Assert.Equal("Soin", SortDuSlot(3));

            SpellSaveData lance = null;
            Object.FindObjectOfType<SpellBarUI>().OnSpellCastRequested += s => lance = s;
            Run($"click {Slot}[0]");
            // An empty slot raises no cast.
            Assert.Null(lance);
            Run($"click {Slot}[3]");
            // Assert.Same: the event hands back the very SpellSaveData instance added to the
            // library.
            Assert.Same(soin, lance);

            Restart();
            StartBar();
            Assert.Null(SortDuSlot(0));
            Assert.Equal("Soin", SortDuSlot(3));
        }

        [Fact]
        public void ShiftDragDroppedOffTheBar_PutsTheSpellBack()
        {
            NouveauSort("Soin");
            StartBar();
            Run($"drag {Icone(0)} {Slot}[2]");

            Run("hold LeftShift");
            // Dropped on the bar's content and not on a slot, the Shift drag leaves the spell
            // where it was, in the saved bar too.
            Run($"drag {Slot}[2] SpellBarUI/contenuBarre");
            Assert.Equal("Soin", SortDuSlot(2));

            Restart();
            StartBar();
            Assert.Equal("Soin", SortDuSlot(2));
        }

        [Fact]
        public void ActiveGroup_KeepsItsOwnBar_InTheLibrary_AndTous_KeepsSpellbarJson()
        {
            var feu = NouveauSort("Boule de feu");
            // The Mage group is created holding feu, so the library still shows it as icon 0 once
            // that group is selected.
            var groupe = SpellLibrary.Instance.AjouterGroupe("Mage", feu.id);
            StartBar();
            Run($"drag {Icone(0)} {Slot}[0]");                 // "Tous": spellbar.json

            Run("select SpellLibraryUI/dropdownGroupes Mage");
            Assert.Null(SortDuSlot(0));
            Run($"drag {Icone(0)} {Slot}[4]");
            // barreIds is indexed by slot, so slot 4 holds the spell's id.
            Assert.Equal(feu.id, groupe.barreIds[4]);

            Restart();                                          // the chosen group comes back with its bar
            StartBar();
            Assert.Null(SortDuSlot(0));
            Assert.Equal("Boule de feu", SortDuSlot(4));

            Run("select SpellLibraryUI/dropdownGroupes Tous");   // back to spellbar.json
            Assert.Equal("Boule de feu", SortDuSlot(0));
            Assert.Null(SortDuSlot(4));
        }
    }
}
