/*
 * Checks the small navigation widgets one by one, each started as the Player starts it: a button
 * that toggles a panel, a quit button that hides a menu, a deactivator, a sliding panel, a search
 * field toggle, a tab switcher that restyles its tabs, a scene loader and the game's quit button.
 * Each test calls a method or clicks through Player commands, then reads active flags, positions,
 * colours or the active scene.
 */
using Antigravity.Social;
using Antigravity.UI;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Antigravity.Tests
{
    public class NavigationTests : GameTest
    {
        [Fact]
        public void ShowMenuOnClickFlexible_OneButtonClosesAndReopensThePanel()
        {
            Start<ShowMenuOnClickFlexible>();
            // The panel starts active, so the first call hides it and the second shows it again.
            Run("call ShowMenuOnClickFlexible.ShowMenu");
            Assert.False(Find("ShowMenuOnClickFlexible/targetPanel").activeSelf);
            Run("call ShowMenuOnClickFlexible.ShowMenu");
            Assert.True(Find("ShowMenuOnClickFlexible/targetPanel").activeSelf);
        }

        [Fact]
        public void CloseMenuOnButtonClick_TheQuitButtonHidesTheMenu()
        {
            Start<CloseMenuOnButtonClick>();
            Run("click CloseMenuOnButtonClick/boutonQuitter");
            Assert.False(Find("CloseMenuOnButtonClick/menueOptions").activeSelf);
        }

        [Fact]
        public void DeactivationCreationUI_HidesItsTarget()
        {
            Start<DeactivationCreationUI>();
            Run("call DeactivationCreationUI.DeactivateTarget");
            Assert.False(Find("DeactivationCreationUI/targetGameObject").activeSelf);
        }

        [Fact]
        public void SlidePanelToggle_SlidesOutThenBackIn_In02Seconds()
        {
            Start<SlidePanelToggle>();
            var panel = (RectTransform)Find("SlidePanelToggle/targetPanel").transform;

            // Left active by the scene, the panel counts as open: the first toggle slides it out.
            Run("call SlidePanelToggle.Toggle");
            // After 4 frames the panel is partway between its open x of 0 and its closed x of 460,
            // and still active.
            Run("frames 4");
            Assert.InRange(panel.anchoredPosition.x, 1f, 459f);
            Assert.True(panel.gameObject.activeSelf);
            // Ten more frames end the slide: the panel rests at x 460 and is deactivated.
            Run("frames 10");
            Assert.False(panel.gameObject.activeSelf);
            Assert.Equal(460f, panel.anchoredPosition.x);

            // Opening reactivates the panel at once, before it slides back to 0.
            Run("call SlidePanelToggle.Toggle");
            Assert.True(panel.gameObject.activeSelf);
            Run("frames 10");
            Assert.Equal(Vector2.zero, panel.anchoredPosition);
        }

        [Fact]
        public void ToggleSearchField_OpensTheFieldFocused_AndHidesTheOtherObject()
        {
            Start<ToggleSearchField>();
            // The field starts open, so the first toggle closes it and shows the other object; the
            // second reopens it focused and hides that object again.
            Run("call ToggleSearchField.Toggle");
            Assert.False(Find("ToggleSearchField/field").activeSelf);
            Assert.True(Find("ToggleSearchField/hideWhileOpen").activeSelf);

            Run("call ToggleSearchField.Toggle");
            Assert.True(Find("ToggleSearchField/field").GetComponent<TMP_InputField>().isFocused);
            Assert.False(Find("ToggleSearchField/hideWhileOpen").activeSelf);
        }

        [Fact]
        public void TabPageSwitcher_ShowsOnePage_AndStylesTheSelectedTabH4()
        {
            var tabs = Start<TabPageSwitcher>();
            Assert.True(Find("TabPageSwitcher/pages0").activeSelf);
            Assert.False(Find("TabPageSwitcher/pages1").activeSelf);
            // Tab 0 gets a neon frame only; tab 1 also gets a gradient frame and a TMP label, so
            // every style ShowPage gives a selected tab can be checked.
            Run("add NeonFrameBuilder TabPageSwitcher/tabButtons0");
            Run("add NeonFrameBuilder TabPageSwitcher/tabButtons1");
            Run("add GradientRoundedFrame TabPageSwitcher/tabButtons1");
            var label = new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            label.transform.SetParent(Find("TabPageSwitcher/tabButtons1").transform, false);

            Run("call TabPageSwitcher.ShowPage 1");

            Assert.False(Find("TabPageSwitcher/pages0").activeSelf);
            Assert.True(Find("TabPageSwitcher/pages1").activeSelf);
            // The tab left unselected takes the h1 base colour.
            Assert.Equal(tabs.h1BaseColor, Find("TabPageSwitcher/tabButtons0/Layer_Base").GetComponent<Image>().color);
            Assert.Equal(tabs.h4BaseColor, Find("TabPageSwitcher/tabButtons1/Layer_Base").GetComponent<Image>().color);
            Assert.Equal(tabs.h4ContourColor, Find("TabPageSwitcher/tabButtons1").GetComponent<NeonFrameBuilder>().ContourColor);
            Assert.Equal(tabs.h4FillRight, Find("TabPageSwitcher/tabButtons1").GetComponent<GradientRoundedFrame>().fillRight);
            Assert.Equal(tabs.h4LabelColor, label.color);
        }

        [Fact]
        public void LoadSceneOnClick_HidesItsPanelFirst_ElseLoadsTheTargetScene()
        {
            var button = Start<LoadSceneOnClick>();
            button.targetSceneName = "PageIndex";
            string scene = SceneManager.GetActiveScene().name;
            // With a panel to close, the first call only hides it and the active scene stays the
            // same.
            Run("call LoadSceneOnClick.LoadScene");
            Assert.False(Find("LoadSceneOnClick/panelAFermer").activeSelf);
            Assert.Equal(scene, SceneManager.GetActiveScene().name);

            // Without a panel, the call goes on to load targetSceneName.
            button.panelAFermer = null;
            Run("call LoadSceneOnClick.LoadScene");
            Assert.Equal("PageIndex", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void QuiiterJeu_TheQuitButtonQuitsTheGame()
        {
            Start<QuiiterJeu>();
            Run("click QuiiterJeu/boutonQuitter");
            // QuitRequested is set once the quit button has asked the application to quit.
            Assert.True(Application.QuitRequested);
        }
    }
}
