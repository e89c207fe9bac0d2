/*
 * Starts each layout widget the way the Player does and checks the geometry or material it
 * produces: a frame shader fed its corner radius, a centre image sized from its scale, a tiled
 * image rescaled to its height, separator bars kept between menu entries, a scroll view that grows
 * and follows new text, and terrain trees hidden while a toggle is enabled.
 */
using System.Linq;
using Antigravity.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Antigravity.Tests
{
    public class LayoutWidgetTests : GameTest
    {
        [Fact]
        public void CadreShaderController_OnAFrameImage_SendsItsRadiusToTheFrameAndSetsTheShaderMaterial()
        {
            var frame = Start<NeonFrameBuilder>();
            Run("add CadreShaderController NeonFrameBuilder/Layer_Base");
            Assert.Equal(25f, frame.CornerRadius);

            var image = Find("NeonFrameBuilder/Layer_Base").GetComponent<Image>();
            Material mat = image.material;
            Assert.Equal("Custom/TransparentDarkShader", mat.shader.name);
            float w = image.rectTransform.rect.width, h = image.rectTransform.rect.height;
            // The corner size goes to the shader as a fraction of the rect, radius over width and
            // radius over height, so a 25 px radius on a 250 px wide rect gives 0.1.
            Assert.Equal(25f / w, mat.GetFloat("_CoinTailleX"), 4);
            Assert.Equal(25f / h, mat.GetFloat("_CoinTailleY"), 4);
            Assert.Equal(w / image.sprite.texture.width, mat.GetFloat("_CropScaleX"), 4);

            // Refresh with true keeps the same material instance and resets the crop scale to 1.
            Run("call NeonFrameBuilder/Layer_Base.Refresh true");
            Assert.Same(mat, image.material);
            Assert.Equal(1f, mat.GetFloat("_CropScaleX"));
        }

        [Fact]
        public void CadreFondEchelle_SizesTheCentreImageFromItsScaleAtStart()
        {
            Start<CadreFondEchelle>();
            Assert.Equal(new Vector2(1940f, 1940f), ((RectTransform)Find("CadreFondEchelle/centreImage").transform).sizeDelta);
        }

        [Fact]
        public void TiledImageHeightFit_ScalesTheTileToTheImageHeight()
        {
            var fit = Start<TiledImageHeightFit>();
            var image = fit.GetComponent<Image>();
            var tex = new Texture2D(16, 32, TextureFormat.RGBA32, false);
            image.sprite = Sprite.Create(tex, new Rect(0, 0, 16, 32), new Vector2(0.5f, 0.5f));

            Run("call TiledImageHeightFit.SetSizeWithCurrentAnchors Vertical 64");
            // The sprite is 32 px high: a 64 px tall image gives 32 / 64 = 0.5, a 16 px one gives
            // 32 / 16 = 2, so one tile spans the image height.
            Assert.Equal(0.5f, image.pixelsPerUnitMultiplier);
            Run("call TiledImageHeightFit.SetSizeWithCurrentAnchors Vertical 16");
            Assert.Equal(2f, image.pixelsPerUnitMultiplier);
        }

        [Fact]
        public void SeparateurOptions_KeepsOneBarBetweenEachPairOfEntries()
        {
            Start<SeparateurOptions>();
            Run("add QuiiterJeu SeparateurOptions/Quitter");
            Run("add LoadSceneOnClick SeparateurOptions/Retour");
            Run("add ShowMenuOnClickFlexible SeparateurOptions/Options");
            Assert.Equal(new[] { "Quitter", "bar", "Retour", "bar", "Options" }, Layout());

            Object.Destroy(Find("SeparateurOptions/Retour"));
            // Destroy takes effect at the end of the frame, so one frame must pass before the bars
            // are rebuilt with one bar fewer.
            Run("frames 1");
            Assert.Equal(new[] { "Quitter", "bar", "Options" }, Layout());
        }

        /// <summary>
        /// Lists the children in order, naming a child that carries MarqueurSeparateur bar and any
        /// other by its name.
        /// </summary>
        static string[] Layout() =>
            Find("SeparateurOptions").transform.Cast<Transform>()
                .Select(t => t.GetComponent<MarqueurSeparateur>() != null ? "bar" : t.name).ToArray();

        [Fact]
        public void ScrollViewDynamicContentResize_AddText_GrowsTheContentAndScrollsToTheBottom()
        {
            Start<ScrollViewDynamicContentResize>();
            var scroll = Find("ScrollViewDynamicContentResize/scrollView").GetComponent<ScrollRect>();
            var content = (RectTransform)Find("ScrollViewDynamicContentResize/content").transform;
            var text = Find("ScrollViewDynamicContentResize/contentText").GetComponent<TMP_Text>();
            Assert.True(scroll.vertical);
            Assert.False(scroll.horizontal);
            Assert.Equal(1f, scroll.verticalNormalizedPosition);

            Run("call ScrollViewDynamicContentResize.AddText Bonjour");
            float twoLines = content.sizeDelta.y; // the first line starts with the separator
            Assert.Equal(text.preferredHeight, twoLines);
            // 1 is the top of a vertical scroll rect, where it starts, and 0 the bottom, where it
            // goes after new text.
            Assert.Equal(0f, scroll.verticalNormalizedPosition);

            Run("call ScrollViewDynamicContentResize.AddText Salut");
            // The second line grows the content by half again, as two lines become three.
            Assert.Equal(twoLines * 1.5f, content.sizeDelta.y, 3);
        }

        [Fact]
        public void TerrainTreeToggle_HidesTheTreesWhileEnabled()
        {
            var terrain = Terrain.CreateTerrainGameObject(new TerrainData()).GetComponent<Terrain>();
            Start<TerrainTreeToggle>();
            Assert.False(terrain.drawTreesAndFoliage);

            Run("call TerrainTreeToggle.set_enabled false");
            Assert.True(terrain.drawTreesAndFoliage);
        }
    }
}
