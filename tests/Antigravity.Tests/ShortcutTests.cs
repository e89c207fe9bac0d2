/*
 * Tests keyboard shortcuts of the menu, Escape and text-field components by sending key commands
 * and recording which buttons fire. Listen attaches to each button a listener that appends that
 * button's path. An assertion on the list therefore checks both which buttons were clicked and in
 * what order. Each test starts only the components its keys act on.
 */
using System.Collections.Generic;
using Antigravity.Social;
using TMPro;
using UnityEngine.UI;
using Xunit;

namespace Antigravity.Tests
{
    public class ShortcutTests : GameTest
    {
        const string Avatar = "UI/SystemeBarreJoueur/FondMenueInfoPlayer/FondMenuePlayer/FondFondAvatarPlayerFond";

        static List<string> Listen(params string[] buttons)
        {
            var clicked = new List<string>();
            // Each foreach iteration gets its own path variable, so each listener records its own
            // button's path.
            foreach (var path in buttons) Find(path).GetComponent<Button>().onClick.AddListener(() => clicked.Add(path));
            return clicked;
        }

        [Fact]
        public void RaccourcisMenuParametre_LettersClickTheirMenuButtons_ButNotWhileTyping()
        {
            Start<RaccourcisMenuParametre>();
            Start<ToggleSearchField>();
            var clicked = Listen("RaccourcisMenuParametre/boutonTalents", "RaccourcisMenuParametre/boutonSac",
                "RaccourcisMenuParametre/boutonContact", "RaccourcisMenuParametre/boutonSorts",
                "RaccourcisMenuParametre/boutonParametre", "RaccourcisMenuParametre/boutonAvatarFiche");

            // Keys are sent in the expected list's order, so a letter mapped to the wrong button
            // breaks the sequence comparison.
            foreach (var key in new[] { "T", "B", "O", "F", "P", "C" }) Run("key " + key);
            Assert.Equal(new[] { "RaccourcisMenuParametre/boutonTalents", "RaccourcisMenuParametre/boutonSac",
                "RaccourcisMenuParametre/boutonContact", "RaccourcisMenuParametre/boutonSorts",
                "RaccourcisMenuParametre/boutonParametre", "RaccourcisMenuParametre/boutonAvatarFiche" }, clicked);

            // While the search field has focus, typed letters must not trigger shortcuts: the
            // count stays at six.
            Run("type ToggleSearchField/field t");
            Run("key T");
            Assert.Equal(6, clicked.Count);
        }

        [Fact]
        public void RaccourcisMenuParametre_C_FindsTheAvatarButtonByItsScenePath()
        {
            // The shortcut component is added under the UI hierarchy, so C can reach the avatar
            // button only through its scene path.
            Run("add UI");
            Run("add RaccourcisMenuParametre UI");
            var clicked = Listen(Avatar);
            Run("key C");
            Assert.Equal(new[] { Avatar }, clicked);
        }

        [Fact]
        public void RaccourcisEchap_EscapeClosesTheOpenPanelWithTheHighestOrderFirst()
        {
            // Orders 1 and 5 belong to panels 0 and 1: the first Escape closes panel 1 (order 5)
            // and leaves panel 0 open, and the second closes panel 0.
            Start<RaccourcisEchap>().sortOrders = new[] { 1, 5 };
            Run("key Escape");
            Assert.True(Find("RaccourcisEchap/objectsToDeactivate0").activeSelf);
            Assert.False(Find("RaccourcisEchap/objectsToDeactivate1").activeSelf);
            Run("key Escape");
            Assert.False(Find("RaccourcisEchap/objectsToDeactivate0").activeSelf);
        }

        [Fact]
        public void GestionTexte_TabAndEnterMoveThroughTheFields_EnterOnTheLastSubmits()
        {
            Start<GestionTexte>();
            var clicked = Listen("GestionTexte/submitButton");
            TMP_InputField Field(int i) => Find("GestionTexte/inputFields" + i).GetComponent<TMP_InputField>();

            // Six frames let the component give focus to the first field.
            Run("frames 6");
            Assert.True(Field(0).isFocused);
            Run("key Tab");
            Assert.True(Field(1).isFocused);
            Run("key Tab");
            // Tab from the last field wraps back to the first.
            Assert.True(Field(0).isFocused);

            Run("type GestionTexte/inputFields0 moi");
            Run("key Enter");
            Assert.True(Field(1).isFocused);
            Assert.Empty(clicked);
            Run("key Enter");
            Assert.Single(clicked);

            // A field clicked with the mouse: Enter moves on from it.
            Run("click GestionTexte/inputFields0");
            Run("key Enter");
            Assert.True(Field(1).isFocused);
            Assert.Single(clicked);
        }
    }
}
