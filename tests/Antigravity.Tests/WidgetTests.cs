/*
 * Checks the neon UI widgets: hover animation, toggle buttons, group and title icons, right
 * clicks, tab styling and the saved theme skin. Most cases build a NeonFrameBuilder, add the
 * widget under test with the "add" command, then drive it with Run and read colors, sprites and
 * texts back. Colors are compared as printed strings, and Times gives the expected hover
 * brightening.
 */
using Antigravity.Social;
using Antigravity.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Antigravity.Tests
{
    public class WidgetTests : GameTest
    {
        /// <summary>
        /// Comparing the ToString forms makes two colors equal when they print the same, so float
        /// noise below the printed precision does not fail the check.
        /// </summary>
        static void Same(Color expected, Color actual) => Assert.Equal(expected.ToString(), actual.ToString());

        /// <summary>
        /// Scales only the RGB channels and keeps alpha, so Times(c, 1.3f) models a brightening
        /// that leaves transparency unchanged.
        /// </summary>
        static Color Times(Color c, float k) => new Color(c.r * k, c.g * k, c.b * k, c.a);

        static Image Layer(string path) => Find(path).GetComponent<Image>();

        [Fact]
        public void ButtonHoverClickAnimator_HoverBrightensFillAndContour_ThenRestores()
        {
            var frame = Start<NeonFrameBuilder>();
            Run("add ButtonHoverClickAnimator NeonFrameBuilder");
            Color fill = Layer("NeonFrameBuilder/Layer_Base").color, contour = frame.ContourColor;

            Run("hover NeonFrameBuilder");
            // Thirty frames let the hover animation settle before its end values are read.
            Run("frames 30");
            // When hovered, the fill and contour brighten by 1.3, the highlight reaches alpha 0.1
            // and the scale reaches 1.035.
            Same(Times(fill, 1.3f), Layer("NeonFrameBuilder/Layer_Base").color);
            Same(Times(contour, 1.3f), frame.ContourColor);
            Assert.Equal(0.1f, Layer("NeonFrameBuilder/Highlight").color.a, 3);
            Assert.Equal(1.035f, frame.transform.localScale.x, 3);

            // Hovering the EventSystem moves the pointer off the frame.
            Run("hover EventSystem");
            Run("frames 30");
            Same(fill, Layer("NeonFrameBuilder/Layer_Base").color);
            Same(contour, frame.ContourColor);
            Assert.Equal(0f, Layer("NeonFrameBuilder/Highlight").color.a);
            Assert.Equal(1f, frame.transform.localScale.x, 3);

            // Hidden while pressed (its click opens another panel), it comes back at rest.
            Run("hover NeonFrameBuilder");
            // OnPointerDown is given a null event, so the animator is expected not to read it.
            frame.GetComponent<ButtonHoverClickAnimator>().OnPointerDown(null);
            frame.gameObject.SetActive(false);
            // Disabling and enabling with no frames in between must put the widget back at rest at
            // once.
            frame.gameObject.SetActive(true);
            Same(fill, Layer("NeonFrameBuilder/Layer_Base").color);
            Same(contour, frame.ContourColor);
            Assert.Equal(0f, Layer("NeonFrameBuilder/Highlight").color.a);
        }

        [Fact]
        public void ToggleAccentButton_ClickSwapsContourAndIcon_OnAClickableFill()
        {
            var toggle = Start<ToggleAccentButton>();
            var frame = toggle.GetComponent<NeonFrameBuilder>();
            var fill = Layer("ToggleAccentButton/Layer_Base");
            // The fill is the raycast target and the button's target graphic, so clicks on it
            // reach the button.
            Assert.True(fill.raycastTarget);
            Assert.Same(fill, toggle.GetComponent<Button>().targetGraphic);
            Same(toggle.offContour, frame.ContourColor);

            Run("click ToggleAccentButton");
            Assert.True(toggle.IsOn);
            Same(toggle.onContour, frame.ContourColor);
            Assert.Same(toggle.onIcon, toggle.iconImage.sprite);

            Run("click ToggleAccentButton");
            Same(toggle.offContour, frame.ContourColor);
            Assert.Same(toggle.offIcon, toggle.iconImage.sprite);
        }

        [Fact]
        public void ToggleIconSwap_ShowsTheSpriteOfTheToggleState()
        {
            var swap = Start<ToggleIconSwap>();
            Assert.Same(swap.uncheckedSprite, swap.iconImage.sprite);
            Run("click ToggleIconSwap");
            Assert.Same(swap.checkedSprite, swap.iconImage.sprite);
            Run("click ToggleIconSwap");
            Assert.Same(swap.uncheckedSprite, swap.iconImage.sprite);
        }

        [Fact]
        public void ToggleTextButton_ToggleSwapsTheLabel()
        {
            var button = Start<ToggleTextButton>();
            Assert.Equal("Public", button.label.text);
            // Toggle is called directly rather than through a click.
            Run("call ToggleTextButton.Toggle");
            Assert.Equal("Privé", button.label.text);
            Run("call ToggleTextButton.Toggle");
            Assert.Equal("Public", button.label.text);
        }

        [Fact]
        public void GroupeIconUI_ShowsItsGroup_LightsWhenSelected_AndReportsClicks()
        {
            var frame = Start<NeonFrameBuilder>();
            Run("add GroupeIconUI NeonFrameBuilder");
            var icon = frame.GetComponent<GroupeIconUI>();
            Color contour = frame.ContourColor;
            GroupeIconUI clicked = null;
            // OnClique passes the icon itself, which is checked by reference at the end.
            icon.OnClique += g => clicked = g;

            icon.Init(new SpellGroupe { nom = "Feu" });
            Assert.Equal("Feu", Find("NeonFrameBuilder/labelNom").GetComponent<TMP_Text>().text);
            Run("call NeonFrameBuilder.SetSelected true");
            // Selection turns the contour white, and deselection restores the color it had before.
            Same(Color.white, frame.ContourColor);
            Run("call NeonFrameBuilder.SetSelected false");
            Same(contour, frame.ContourColor);

            Run("click NeonFrameBuilder");
            Assert.Same(icon, clicked);
        }

        [Fact]
        public void FondTitreBanqueSortUI_WhitensItsOuterShadowWhenSelected_AndReportsClicks()
        {
            var frame = Start<NeonFrameBuilder>();
            Run("add FondTitreBanqueSortUI NeonFrameBuilder");
            var fond = frame.GetComponent<FondTitreBanqueSortUI>();
            Color ombre = frame.OmbreExterneCouleur;
            FondTitreBanqueSortUI clicked = null;
            fond.OnClique += f => clicked = f;

            Run("call NeonFrameBuilder.SetSelected true");
            // Here selection whitens the outer shadow layer instead of the contour.
            Same(Color.white, Layer("NeonFrameBuilder/Layer_OmbreExterne").color);
            Run("call NeonFrameBuilder.SetSelected false");
            Same(ombre, Layer("NeonFrameBuilder/Layer_OmbreExterne").color);

            Run("click NeonFrameBuilder");
            Assert.Same(fond, clicked);
        }

        [Fact]
        public void RightClickHandler_RaisesOnlyOnARightClick()
        {
            var handler = Start<RightClickHandler>();
            int count = 0;
            // The callback also checks that it only ever receives the right button.
            handler.OnRightClick = e => { count++; Assert.Equal(PointerEventData.InputButton.Right, e.button); };
            Run("click RightClickHandler");
            Assert.Equal(0, count);
            // A left click raises nothing; only the right click counts.
            Run("rightclick RightClickHandler");
            Assert.Equal(1, count);
        }

        [Fact]
        public void TitreCarteTabGroup_ClickedTabTakesTheH4Style_OthersGoBackToH1()
        {
            Start<TitreCarteTabGroup>();
            // Each tab is given a gradient frame and a neon frame at runtime, the parts that the
            // group restyles.
            foreach (var b in new[] { "boutonCadre", "boutonQuete", "boutonNote" })
            {
                Run($"add GradientRoundedFrame TitreCarteTabGroup/{b}");
                Run($"add NeonFrameBuilder TitreCarteTabGroup/{b}");
            }
            // Only the quest tab gets a hover animator, for the final check.
            Run("add ButtonHoverClickAnimator TitreCarteTabGroup/boutonQuete");
            var h1Contour = new Color(0.596f, 0.42f, 0.953f, 1f);
            var h4Contour = new Color(0.992f, 0.729f, 0.455f, 1f);

            Run("click TitreCarteTabGroup/boutonQuete");
            var quete = Find("TitreCarteTabGroup/boutonQuete");
            var cadre = Find("TitreCarteTabGroup/boutonCadre");
            // The clicked tab takes the H4 fill, contour and shadow colors and keeps a clickable
            // background.
            Same(new Color(0.807f, 0.614f, 0.116f, 1f), quete.GetComponent<GradientRoundedFrame>().fillLeft);
            Same(h4Contour, quete.GetComponent<NeonFrameBuilder>().ContourColor);
            Same(new Color(0.486f, 0.176f, 0.071f, 0.55f), Layer("TitreCarteTabGroup/boutonQuete/Layer_OmbreExterne").color);
            Assert.True(Layer("TitreCarteTabGroup/boutonQuete/Fond").raycastTarget);
            // An unclicked tab keeps the H1 colors.
            Same(new Color(0.486f, 0.228f, 0.929f, 1f), cadre.GetComponent<GradientRoundedFrame>().fillLeft);
            Same(h1Contour, cadre.GetComponent<NeonFrameBuilder>().ContourColor);

            // The hover animator brightens the new H4 contour, not the H1 one it started with.
            Run("hover TitreCarteTabGroup/boutonQuete");
            Same(Times(h4Contour, 1.3f), quete.GetComponent<NeonFrameBuilder>().ContourColor);
        }

        [Fact]
        public void UIThemeManager_ChosenSkinIsSavedAndComesBack()
        {
            var manager = Start<UIThemeManager>();
            int changes = 0;
            manager.OnSkinChanged += () => changes++;
            // Choosing skin 2 must raise OnSkinChanged exactly once.
            Run("call UIThemeManager.SetSkin 2");
            Assert.Equal("Cyan Ethere", manager.CurrentSkin.name);
            Assert.Equal(1, changes);

            Restart();
            // After Restart the saved skin index comes back.
            Assert.Equal(2, Start<UIThemeManager>().SkinIndex);
        }
    }
}
