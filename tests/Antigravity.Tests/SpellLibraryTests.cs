/*
 * Tests the spell library panel against a sorts.json seeded in DataDir. It covers listing,
 * duplicating and deleting spells, the group actions (create, rename, select, duplicate, delete)
 * and the right-click context menu. Each test writes Sauvegarde before starting SpellLibraryUI.
 * Restart followed by StartLibrary checks that each change was saved and reloads. Grille reads the
 * grid's icons in child order, so assertions check display order too. Options and Dropdown read
 * the group dropdown, whose option 0 is Tous.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

namespace Antigravity.Tests
{
    public class SpellLibraryTests : GameTest
    {
        /// <summary>
        /// Icons and menu buttons are instantiated prefabs, so their paths end in (Clone) and an
        /// index picks one.
        /// </summary>
        const string Icone = "SpellLibraryUI/contenuGrille/prefabIcone(Clone)";
        const string Bouton = "ContextMenuGroupeUI/contenuBoutons/BoutonGroupe(Clone)";

        // sorts.json as the game writes it; "Eclair" is an old save with no effets list.
        const string Sauvegarde = @"{""sorts"":[
            {""id"":""s-feu"",""nom"":""Boule de feu"",""effets"":[{""effectType"":0,""effectValue"":30.0,""elementIndex"":1}],""castType"":1,""manaCost"":25},
            {""id"":""s-soin"",""nom"":""Soin"",""effets"":[{""effectType"":2,""effectValue"":40.0}]},
            {""id"":""s-eclair"",""nom"":""Eclair"",""effectType"":0,""effectValue"":0.0}],
          ""groupes"":[
            {""id"":""g-attaque"",""nom"":""Attaque"",""sortIds"":[""s-feu""],""barreIds"":[]},
            {""id"":""g-soutien"",""nom"":""Soutien"",""sortIds"":[""s-soin""],""barreIds"":[]}]}";

        /// <summary>
        /// avecMenu also starts the context menu, which only the right-click test needs.
        /// </summary>
        void StartLibrary(bool avecMenu = false)
        {
            Start<SpellLibraryUI>();
            if (avecMenu) Start<ContextMenuGroupeUI>();
        }

        static string[] Grille() => Find("SpellLibraryUI/contenuGrille").transform.Cast<Transform>()
            .Select(t => t.GetComponent<SpellIconUI>().Data.nom).ToArray();

        static string Texte(string path) => Find(path).GetComponent<TMP_Text>().text;
        static TMP_Dropdown Dropdown => Find("SpellLibraryUI/dropdownGroupes").GetComponent<TMP_Dropdown>();
        static string[] Options => Dropdown.options.Select(o => o.text).ToArray();

        [Fact]
        public void Library_ListsTheSavedSpells_AndSavesEachChangeForTheNextRun()
        {
            File.WriteAllText(Path.Combine(DataDir, "sorts.json"), Sauvegarde);
            StartLibrary();
            Assert.Equal(new[] { "Boule de feu", "Soin", "Eclair" }, Grille());
            var eclair = SpellLibrary.Instance.Sorts[2].effets.Single();   // old save: one effect, 0 becomes 10
            Assert.Equal(10f, eclair.effectValue);

            // Selecting an icon makes the side buttons act on that spell, as the duplicate
            // button's label shows.
            Run($"click {Icone}[0]");
            Assert.Equal("Dupliquer le sort", Texte("SpellLibraryUI/boutonDupliquer/Text (TMP)"));
            // The copy goes to the end of the grid with " (copie)" after its name.
            Run("click SpellLibraryUI/boutonDupliquer");
            // Index 1 is still Soin, the spell deleted next.
            Run($"click {Icone}[1]");
            Run("click SpellLibraryUI/boutonSupprimer");
            Assert.Equal(new[] { "Boule de feu", "Eclair", "Boule de feu (copie)" }, Grille());

            Restart();
            StartLibrary();
            Assert.Equal(new[] { "Boule de feu", "Eclair", "Boule de feu (copie)" }, Grille());
            // After reload the copy keeps Boule de feu's manaCost of 25.
            Assert.Equal(25, SpellLibrary.Instance.Sorts[2].manaCost);
            Assert.Equal(1, SpellLibrary.Instance.Sorts[2].effets.Single().elementIndex);   // the copy keeps its element
            Assert.Empty(SpellLibrary.Instance.Groupes[1].sortIds);             // the deleted spell left its group
        }

        [Fact]
        public void Groups_CreateRenameSelectDelete_AndTheChoiceSurvivesARestart()
        {
            File.WriteAllText(Path.Combine(DataDir, "sorts.json"), Sauvegarde);
            StartLibrary();
            // Option 0 is the Tous view; saved groups follow in file order.
            Assert.Equal(new[] { "Tous", "Attaque", "Soutien" }, Options);
            Assert.Equal("Tous les sorts", Texte("SpellLibraryUI/labelGroupeActif"));

            // A new group takes the selected spell and is shown at once.
            Run($"click {Icone}[2]");
            Run("click SpellLibraryUI/boutonCreerGroupe");
            Run("type SpellLibraryUI/inputNomGroupe Foudre");
            Run("click SpellLibraryUI/boutonConfirmerGroupe");
            Assert.Equal("Foudre", Texte("SpellLibraryUI/labelGroupeActif"));
            // The new group is option 3 and becomes the active one at once.
            Assert.Equal(3, Dropdown.value);
            Assert.Equal(new[] { "Eclair" }, Grille());

            // Title + Edit renames the active group.
            Run("click FondTitreBanqueSortUI");
            Assert.Equal("Éditer le groupe", Texte("SpellLibraryUI/boutonEditer/Text (TMP)"));
            Run("click SpellLibraryUI/boutonEditer");
            Run("select SpellLibraryUI/inputNomGroupe Orage");
            Run("click SpellLibraryUI/boutonConfirmerGroupe");
            // The renamed group keeps its place in the dropdown.
            Assert.Equal(new[] { "Tous", "Attaque", "Soutien", "Orage" }, Options);

            Run("select SpellLibraryUI/dropdownGroupes Attaque");
            Assert.Equal(new[] { "Boule de feu" }, Grille());
            Restart();
            StartLibrary();
            // Option 1, Attaque, was saved as the active choice and restored.
            Assert.Equal(1, Dropdown.value);
            Assert.Equal("Attaque", Texte("SpellLibraryUI/labelGroupeActif"));
            Assert.Equal(new[] { "Boule de feu" }, Grille());

            // Title + Delete removes the group and its spells, and the view goes back to "Tous".
            Run("click FondTitreBanqueSortUI");
            // Deleting Attaque also deletes Boule de feu, its only spell, from the library.
            Run("click SpellLibraryUI/boutonSupprimer");
            Assert.Equal(new[] { "Tous", "Soutien", "Orage" }, Options);
            Assert.Equal(0, Dropdown.value);
            Assert.Equal("Tous les sorts", Texte("SpellLibraryUI/labelGroupeActif"));
            Assert.Equal(new[] { "Soin", "Eclair" }, Grille());
            Run("click FondTitreBanqueSortUI");                         // with "Tous" shown, there is no group to delete
            Run("click SpellLibraryUI/boutonSupprimer");
            Assert.Equal(new[] { "Tous", "Soutien", "Orage" }, Options);

            Restart();                                                  // the saved group is gone: "Tous"
            StartLibrary();
            Assert.Equal(0, Dropdown.value);
            Assert.Equal(new[] { "Soin", "Eclair" }, Grille());
        }

        [Fact]
        public void Groups_DuplicatingTheActiveGroupCopiesItsSpellsIntoTheCopy()
        {
            File.WriteAllText(Path.Combine(DataDir, "sorts.json"), Sauvegarde);
            StartLibrary();
            // Soutien holds only Soin.
            Run("select SpellLibraryUI/dropdownGroupes Soutien");
            Run("click FondTitreBanqueSortUI");
            // Duplicating a group copies each of its spells too: the library grows from 3 to 4
            // spells and the copied group shows Soin (copie).
            Run("click SpellLibraryUI/boutonDupliquer");
            Assert.Equal("Soutien (copie)", Texte("SpellLibraryUI/labelGroupeActif"));
            Assert.Equal(new[] { "Soin (copie)" }, Grille());
            Assert.Equal(4, SpellLibrary.Instance.Sorts.Count);
        }

        [Fact]
        public void ContextMenu_MovesToAGroup_EditsInTheForge_DuplicatesAndDeletes()
        {
            File.WriteAllText(Path.Combine(DataDir, "sorts.json"), Sauvegarde);
            StartLibrary(avecMenu: true);
            var menu = Find("ContextMenuGroupeUI");
            Assert.False(menu.activeSelf);

            // Right-click on Eclair opens the menu with one move button per group first, then
            // Éditer, Dupliquer and Supprimer at indexes 2 to 4.
            Run($"rightclick {Icone}[2]");
            Assert.True(menu.activeSelf);
            Assert.Equal("Déplacer vers le groupe Attaque", Texte($"{Bouton}[0]"));
            Assert.Equal("Déplacer vers le groupe Soutien", Texte($"{Bouton}[1]"));
            Assert.Equal(new[] { "Éditer", "Dupliquer", "Supprimer" },
                new[] { 2, 3, 4 }.Select(i => Texte($"{Bouton}[{i}]")));
            // Moving Eclair into Soutien closes the menu.
            Run($"click {Bouton}[1]");
            Assert.False(menu.activeSelf);
            Run("select SpellLibraryUI/dropdownGroupes Soutien");
            Assert.Equal(new[] { "Soin", "Eclair" }, Grille());

            Run($"rightclick {Icone}[1]");                               // Eclair: edit hands it to the forge
            Run($"click {Bouton}[2]");
            Assert.Equal("Eclair", Find("SpellHeaderUI/inputTitre").GetComponent<TMP_InputField>().text);

            // Icon 0 in the Soutien view is Soin; Dupliquer adds its copy at the end of the
            // library.
            Run($"rightclick {Icone}[0]");
            Run($"click {Bouton}[3]");
            Run("select SpellLibraryUI/dropdownGroupes Tous");
            Assert.Equal(new[] { "Boule de feu", "Soin", "Eclair", "Soin (copie)" }, Grille());
            Assert.Equal(40f, SpellLibrary.Instance.Sorts[3].effets.Single().effectValue);    // and its effects
            // In Tous, index 3 is the copy, and Supprimer removes it.
            Run($"rightclick {Icone}[3]");
            Run($"click {Bouton}[4]");
            Assert.Equal(new[] { "Boule de feu", "Soin", "Eclair" }, Grille());

            Run($"rightclick {Icone}[0]");                                // a click outside closes it
            // The pointer is moved far from any UI, so the left-button press lands outside the
            // menu.
            InputState.SetMousePosition(new Vector2(5000f, 5000f));
            Run("key Mouse0");
            Assert.False(menu.activeSelf);
        }
    }
}
