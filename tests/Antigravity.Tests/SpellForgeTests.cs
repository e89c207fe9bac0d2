/*
 * Checks the spell forge's live mana cost and its save-and-edit cycle. Each control change
 * recomputes the cost shown in SpellPreviewUI, and the comments trace the multipliers behind each
 * expected value. Saving writes sorts.json in DataDir through SpellLibrary. Charger loads a spell
 * back into the forge, so a second save modifies it in place. The last test ties the add-effect
 * button and the error text to the character's MaxMana.
 */
using System.IO;
using Antigravity.Personnage;
using TMPro;
using UnityEngine.UI;
using Xunit;

namespace Antigravity.Tests
{
    public class SpellForgeTests : GameTest
    {
        const string Ligne = "SpellForgeUI/contenuEffets/prefabRowEffet(Clone)";

        static string Texte(string path) => Find(path).GetComponent<TMP_Text>().text;

        [Fact]
        public void ForgingASpell_ShowsItsCost_SavesIt_AndChargerEditsItBack()
        {
            Start<SpellForgeUI>();
            // 10 dégâts Neutre (×1.05 ×0.95), incantation 2 s (×1), CD 0 (×4): 3.99, floored to manaMin.
            Assert.Equal("5 Mana", Texte("SpellPreviewUI/manaText"));
            Run("click SpellForgeUI/boutonSauvegarder");
            // A save with no name shows this error and writes no file.
            Assert.Equal("Le sort doit avoir un nom.", Texte("SpellForgeUI/texteErreur"));
            string fichier = Path.Combine(DataDir, "sorts.json");
            Assert.False(File.Exists(fichier));

            Run("type SpellHeaderUI/inputTitre Boule de feu");
            Assert.Equal("Boule de feu", Texte("SpellPreviewUI/titreText"));
            Run($"select {Ligne}/slider 0.5");                  // 10^2.5 = 316 dégâts
            Run($"select {Ligne}/dropdownElement Feu");          // +20 % dégâts, 0 % coût: 37.92
            // CD is still 0 (×4): 37.92 × 4 = 151.68, shown as 152.
            Assert.Equal("152 Mana", Texte("SpellPreviewUI/manaText"));
            Run("select SpellForgeUI/rowCast/dropdownCast Instantané"); // ×4, CD at least 1 s over 2 s: ×2
            // 37.92 × 4 × 2 = 303.36 is shown as 303, so the display rounds to the nearest value,
            // not up.
            Assert.Equal("303 Mana", Texte("SpellPreviewUI/manaText"));
            Run("select SpellForgeUI/rowPortee/slider 40");     // ×2
            Run("select SpellForgeUI/rowCiblage/dropdownFaction Ennemi"); // 1 cible: ×1.5
            Run("select SpellForgeUI/rowCooldown/slider 8");    // 2 s / 8 s: ×0.25
            // 37.92 × 4 (instant) × 0.25 (CD) × 2 (range) × 1.5 (one target) = 113.76, shown as
            // 114.
            Assert.Equal("114 Mana", Texte("SpellPreviewUI/manaText"));

            Run("click SpellForgeUI/boutonSauvegarder");
            Assert.Equal("Sort \"Boule de feu\" sauvegardé (114 mana) !", Texte("SpellForgeUI/texteErreur"));
            string json = File.ReadAllText(fichier);
            Assert.Contains("\"nom\": \"Boule de feu\"", json);
            Assert.Contains("\"manaCost\": 114", json);

            Restart();
            var forge = Start<SpellForgeUI>();
            forge.Charger(SpellLibrary.Instance.Sorts[0]);      // as the library's Edit button does
            Assert.Equal("Boule de feu", Find("SpellHeaderUI/inputTitre").GetComponent<TMP_InputField>().text);
            Assert.Equal("Instantané", Texte("SpellPreviewUI/castText"));
            Assert.Equal("114 Mana", Texte("SpellPreviewUI/manaText"));
            // Range 20 drops the ×2 range factor: 113.76 / 2 = 56.88, shown as 57.
            Run("select SpellForgeUI/rowPortee/slider 20");
            Run("click SpellForgeUI/boutonSauvegarder");
            Assert.Equal("Sort \"Boule de feu\" modifié (57 mana) !", Texte("SpellForgeUI/texteErreur"));
            // Still one spell: the edit replaced the loaded spell instead of adding a copy.
            Assert.Single(SpellLibrary.Instance.Sorts);
            Assert.Contains("\"manaCost\": 57", File.ReadAllText(fichier));

            // An area spell, then a self one: turned on an enemy, the self spell counts its targets again, 1 to 5.
            forge.Charger(new SpellSaveData { nom = "Zone", factionIndex = 2, modeIndex = 1, cibleValeur = 40f });
            // The area spell had cibleValeur 40; after the switch to Ennemi the slider must show
            // max 5 and value 1, not carry over 40.
            forge.Charger(new SpellSaveData { nom = "Soi", factionIndex = 0, modeIndex = 0, cibleValeur = 1f });
            Run("select SpellForgeUI/rowCiblage/dropdownFaction Ennemi");
            Assert.Equal((5f, 1f), (Find("SpellForgeUI/rowCiblage/slider").GetComponent<Slider>().maxValue,
                Find("SpellForgeUI/rowCiblage/slider").GetComponent<Slider>().value));
        }

        [Fact]
        public void AnIncantationIsPricedByItsCastTime_AndAnInstantCastCostsTheMaximum()
        {
            Start<SpellForgeUI>();
            Run($"type {Ligne}/inputValeur 2000");
            Run("key Enter");                                   // 2000 dégâts Neutre: 199.5
            Run("select SpellForgeUI/rowCast/slider 4");        // incantation 4 s: 2/4 = ×0.5, CD 0: ×4
            // 199.5 × 0.5 × 4 = 399.
            Assert.Equal("399 Mana", Texte("SpellPreviewUI/manaText"));
            Assert.Equal("Temps d'Incantation", Texte("SpellForgeUI/rowCast/titreValeur"));

            Run("select SpellForgeUI/rowCast/dropdownCast Instantané"); // ×4, CD raised to 1 s over 2 s: ×2
            // 199.5 × 4 × 2 = 1596, and the cast-time slider is hidden for an instant cast.
            Assert.Equal("1596 Mana", Texte("SpellPreviewUI/manaText"));
            Assert.False(Find("SpellForgeUI/rowCast/slider").activeSelf);
        }

        [Fact]
        public void AddingEffects_StopsWhenTheCostReachesMaxMana_AndOnlyThatMessageIsClearedAfter()
        {
            Start<SpellForgeUI>();
            // MaxMana 8 is the cap that the add-effect button is checked against.
            CharacterManager.Instance.InitCharacter(new CharacterData { MaxMana = 8 });
            var ajouter = Find("SpellForgeUI/boutonAjouterEffet").GetComponent<Button>();
            // A save with no name first puts the name error in texteErreur.
            Run("click SpellForgeUI/boutonSauvegarder");
            Run("select SpellForgeUI/rowPortee/slider 10");     // 1.995, floored to 5: under the cap
            Assert.True(ajouter.interactable);
            // The cost change under the cap leaves that name error in place.
            Assert.Equal("Le sort doit avoir un nom.", Texte("SpellForgeUI/texteErreur"));

            Run("select SpellForgeUI/rowPortee/slider 20");
            Run("click SpellForgeUI/boutonAjouterEffet");       // 2 × 0.9975 × 4 = 7.98: 8 reaches the cap
            // At the cap the add button is disabled and the cap message replaces the earlier
            // error.
            Assert.False(ajouter.interactable);
            Assert.Equal("Coût maximum atteint (8 / 8 mana)", Texte("SpellForgeUI/texteErreur"));

            Run("select SpellForgeUI/rowPortee/slider 10");     // 3.99, floored to 5
            Assert.True(ajouter.interactable);
            // Back under the cap, the button is enabled again and the cap message is cleared.
            Assert.Equal("", Texte("SpellForgeUI/texteErreur"));
        }
    }
}
