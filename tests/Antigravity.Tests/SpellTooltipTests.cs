/*
 * Checks the spell tooltip, the element and icon dropdowns of the effect parameter panel, and the
 * mana-cost formula of SpellData. Each case starts components through the GameTest helpers and
 * drives them with text commands passed to Run, such as hover, click and frames. It then reads the
 * resulting UI back through scene paths under the started object. The tooltip cases give a
 * SpellSaveData either to a hovered SpellIconUI or straight to Show, and compare every text the
 * tooltip fills.
 */
using System.Collections.Generic;
using Antigravity.Personnage;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Antigravity.Tests
{
    public class SpellTooltipTests : GameTest
    {
        /// <summary>
        /// Reads the TMP_Text of the object at a scene path, so it fails if the path finds no
        /// object or the object has no text component.
        /// </summary>
        static string Text(string path) => Find(path).GetComponent<TMP_Text>().text;

        [Fact]
        public void HoveringASpellIcon_ShowsItsTooltip_AndLeavingItHidesIt()
        {
            // The tooltip is started before the icon so that the hover below has a tooltip in the
            // scene to fill.
            Start<SpellTooltipUI>();
            // Kept so the sprites shown later can be checked by reference against this shared
            // config.
            var config = SpellTypeIconConfig.Instance;
            Start<SpellIconUI>().Init(new SpellSaveData
            {
                nom = "Boule de feu", lore = "Brûle tout", manaCost = 42, castType = (int)CastType.Incantation,
                castTime = 1.5f, cooldown = 8f, portee = 30f, factionIndex = 2, cibleValeur = 3f,
                effets = new List<SpellEffetData> { new SpellEffetData
                    { effectType = (int)EffectType.Degats, effectValue = 30f, categorieIndex = 1, elementIndex = (int)ElementSort.Feu } }
            });

            // The hover opens the panel and fills each field from the SpellSaveData given to Init
            // above.
            Run("hover SpellIconUI");
            Assert.True(Find("SpellTooltipUI/panel").activeSelf);
            Assert.Equal("Boule de feu", Text("SpellTooltipUI/titreText"));
            Assert.Equal("42 Mana", Text("SpellTooltipUI/manaText"));
            // The cast line joins the cast type name with castTime and an "s", so 1.5f prints as
            // "1.5s".
            Assert.Equal("Incantation 1.5s", Text("SpellTooltipUI/castText"));
            Assert.Equal("CD : 8s", Text("SpellTooltipUI/cooldownText"));
            Assert.Equal("30 m", Text("SpellTooltipUI/porteeText"));
            // Fire adds 20 % to damage: 30 shows as 36.
            Assert.Equal("Inflige 36 points de dégâts de feu à 3 cibles (Ennemi)", Text("SpellTooltipUI/effetText"));
            // The lore is shown wrapped in double quotes.
            Assert.Equal("\"Brûle tout\"", Text("SpellTooltipUI/loreText"));
            // Here categorieIndex 1 on the first effect goes with the "Magique" tag, while the
            // next case keeps index 0 on its first effect and expects "Physique".
            Assert.Equal("Magique", Text("SpellTooltipUI/elementTagText"));
            // Assert.Same requires the very sprite instances held by the config, not merely equal
            // images.
            Assert.Same(config.iconFeu, Find("SpellTooltipUI/elementIconImage").GetComponent<Image>().sprite);
            Assert.Same(config.iconMagie, Find("SpellTooltipUI/sousCategorieIconImage").GetComponent<Image>().sprite);

            // Moving the pointer onto the tooltip's own title counts as leaving the icon, and the
            // panel must close.
            Run("hover SpellTooltipUI/titreText");
            Assert.False(Find("SpellTooltipUI/panel").activeSelf);
        }

        [Fact]
        public void EffectLines_FollowCategoryBenefitAndTarget_AndEmptyCooldownAndLoreAreLeftOut()
        {
            // Show is called directly here, with no icon or hover involved.
            var tooltip = Start<SpellTooltipUI>();
            // A lore of blanks only and a zero cooldown are the two empty cases checked below.
            tooltip.Show(new SpellSaveData
            {
                nom = "Mélange", lore = "  ", castType = (int)CastType.Instant, factionIndex = 0, cooldown = 0f,
                effets = new List<SpellEffetData>
                {
                    new SpellEffetData { effectType = (int)EffectType.Soins, effectValue = 40f, elementIndex = (int)ElementSort.Eau },
                    new SpellEffetData { effectType = (int)EffectType.Amelioration, effectValue = -10f, duration = 5f,
                                         categorieIndex = 1, sousCategorieIndex = 1, alterationTypeIndex = 1 },
                    new SpellEffetData { effectType = (int)EffectType.DegatsParSeconde, effectValue = 5f, duration = 4f, sousCategorieIndex = 1 },
                    new SpellEffetData { effectType = (int)EffectType.Degats, effectValue = 20f },
                }
            });

            // Effects give one line each, in list order, joined by newlines. The water heal of 40
            // shows as 50, which matches the +25% Soins listed for Eau in the dropdown case below.
            // The improvement with a negative value reads as a curse that reduces, and damage per
            // second reads as a poison.
            Assert.Equal("Une coagulation qui restaure 50 points de vie aqueux\n" +
                         "Une malédiction qui réduit la Vitesse de 10% pendant 5s\n" +
                         "Un poison qui inflige 5 pts de dégâts physique/s pendant 4s\n" +
                         "Inflige 21 points de dégâts physique", Text("SpellTooltipUI/effetText"));
            Assert.Equal("Instantané", Text("SpellTooltipUI/castText"));
            // A zero cooldown leaves the text empty instead of printing "CD : 0s".
            Assert.Equal("", Text("SpellTooltipUI/cooldownText"));
            // A lore of blanks only hides the lore object instead of showing empty quotes.
            Assert.False(Find("SpellTooltipUI/loreText").activeSelf);
            Assert.Equal("Physique", Text("SpellTooltipUI/elementTagText"));
        }

        [Fact]
        public void HoveringAnElementInTheOpenDropdown_ShowsItsBonuses_AgainAfterAChoice()
        {
            Start<EffetParametreUI>();
            // The content path is where TMP_Dropdown builds its list clone each time it opens.
            const string dropdown = "EffetParametreUI/dropdownElement", content = dropdown + "/Dropdown List/Viewport/Content";
            // ElementDropdownHelper is added at runtime to the dropdown that is already in the
            // scene.
            Run("add ElementDropdownHelper " + dropdown);
            var panel = Find("EffetParametreUI/tooltipPanel");
            Run("click " + dropdown);
            // TMP_Dropdown names each item clone "Item index: text", so "Item 2: Eau" is the third
            // option.
            Run("hover " + content + "/Item 2: Eau");
            Assert.True(panel.activeSelf);
            // The tooltip text is a bold element name followed by one bonus per line.
            Assert.Equal("<b>Eau</b>\n+25% Soins\n+10% Réduction dégâts\n-5% Coût mana\n+10% Durée des effets",
                Text(dropdown + "/tooltipText"));

            // Choosing the hovered element closes the list; the tooltip hides and serves the next opening.
            Run("click " + content + "/Item 2: Eau");
            // One frame lets the dropdown finish closing its list before the value and panel are
            // read.
            Run("frames 1");
            Assert.Equal(2, Find(dropdown).GetComponent<TMP_Dropdown>().value);
            Assert.False(panel.activeSelf);
            Run("click " + dropdown);
            Run("hover " + content + "/Item 1: Feu");
            // The null check shows the panel was not destroyed along with the closed list, so it
            // can serve a second opening.
            Assert.True(panel != null && panel.activeSelf);
            Assert.Equal("<b>Feu</b>\n+20% Dégâts\n+10% Dégâts subis\n+20% Durée des effets", Text(dropdown + "/tooltipText"));
        }

        [Fact]
        public void IconDropdown_ShowsOnlyTheOptionIcons_SizesItsListToThem_AndNamesTheHoveredOne()
        {
            Start<EffetParametreUI>();
            const string dropdown = "EffetParametreUI/dropdownCategorie";
            // The template item holds an icon image beside the label, as the game's icon dropdowns do.
            var icone = new GameObject("Icone", typeof(RectTransform));
            icone.AddComponent<Image>();
            // Putting the icon in the template item makes every item clone carry one. Passing
            // false keeps its local layout values.
            icone.transform.SetParent(Find(dropdown + "/Template/Viewport/Content/Item").transform, false);
            // The injector is added only after the template icon exists.
            Run("add DropdownIconInjector " + dropdown);
            var options = Find(dropdown).GetComponent<TMP_Dropdown>().options;
            // Each option must have received its own sprite.
            Assert.NotSame(options[0].image, options[1].image);

            Run("click " + dropdown);
            // Three frames give the list time to be built and the injector time to fill the
            // clones.
            Run("frames 3");
            const string content = dropdown + "/Dropdown List/Viewport/Content";
            foreach (var (item, option) in new[] { ("Item 0: Physique", options[0]), ("Item 1: Magique", options[1]) })
            {
                Assert.Same(option.image, Find(content + "/" + item + "/Icone").GetComponent<Image>().sprite);
                // The label is disabled, so only the icon is visible in each item.
                Assert.False(Find(content + "/" + item + "/Item Label").GetComponent<TMP_Text>().enabled);
            }
            float itemH = ((RectTransform)Find(content + "/Item 0: Physique").transform).rect.height;
            // The list height must equal one item height per option: two options give twice the
            // height.
            Assert.Equal(2 * itemH, ((RectTransform)Find(dropdown + "/Dropdown List").transform).sizeDelta.y);

            Run("hover " + content + "/Item 1: Magique");
            // Even with the labels hidden, the hover still names the option in the tooltip.
            Assert.Equal("Magique", Text(dropdown + "/tooltipText"));
        }

        [Fact]
        public void SpellDataCost_MultipliesCastEffectRangeTargetingAndCooldown_FlooredAtManaMin()
        {
            // A fresh config is used, so every pricing value is left at its default.
            var config = ScriptableObject.CreateInstance<SpellForgeConfig>();
            // Cost attaches the config, recalculates and returns the same instance, so manaCost
            // and level can be read from the result.
            SpellData Cost(SpellData d) { d.config = config; d.Recalculate(); return d; }
            SpellData New() => ScriptableObject.CreateInstance<SpellData>();

            // 100 damage x10, 1 s cast x2, 40 m x2, one target x1.5, 4 s cooldown for a 1 s cast x0.25.
            var sort = New();
            (sort.effectType, sort.effectValue, sort.castType, sort.castTime, sort.portee, sort.cooldown) =
                (EffectType.Degats, 100f, CastType.Incantation, 1f, 40f, 4f);
            // Traced: 10 × 2 × 2 × 1.5 × 0.25 = 15.
            Assert.Equal(15, Cost(sort).manaCost);

            // Instant x4, 60 heal x10, 20 m x1, 2 m AoE on a target 1.5^2 x 3, no cooldown x4.
            sort = New();
            (sort.effectType, sort.effectValue, sort.portee, sort.targetType, sort.aoeRadius, sort.aoePlacement) =
                (EffectType.Soins, 60f, 20f, TargetType.AOE, 2f, AOEPlacement.CibleOuPosition);
            // Traced: 4 × 10 × 1 × (2.25 × 3 = 6.75) × 4 = 1080.
            Assert.Equal(1080, Cost(sort).manaCost);

            // Channel 2 s x1, ticks every 0.5 s x2, +5 % buff (5 x 2) x10 over 5 s x5, 20 m, one target x1.5, 10 s cooldown x0.2.
            sort = New();
            (sort.castType, sort.castTime, sort.tickInterval, sort.effectType, sort.bonusValue, sort.duration, sort.portee, sort.cooldown) =
                (CastType.Canalisation, 2f, 0.5f, EffectType.Amelioration, 5f, 5f, 20f, 10f);
            // Traced: 1 × 2 × 10 × 5 × 1 × 1.5 × 0.2 = 30.
            Assert.Equal(30, Cost(sort).manaCost);

            // Moving oneself adds nothing; a 4 s cast, 5 m and a long cooldown fall under manaMin.
            sort = New();
            (sort.effectType, sort.deplacementType, sort.castType, sort.castTime, sort.portee, sort.cooldown) =
                (EffectType.Deplacement, DeplacementType.Soi, CastType.Incantation, 4f, 5f, 60f);
            // The level is read along with the cost, and both are expected to be 5.
            Assert.Equal((5, 5), (Cost(sort).manaCost, sort.level));

            // 2 m is melee, priced as 5 m: 100 damage x10, 1 s cast x2, x0.25, one target x1.5, no cooldown x4.
            sort = New();
            (sort.effectType, sort.effectValue, sort.castType, sort.castTime, sort.portee) = (EffectType.Degats, 100f, CastType.Incantation, 1f, 2f);
            // Traced: 10 × 2 × 0.25 × 1.5 × 4 = 30.
            Assert.Equal(30, Cost(sort).manaCost);
        }
    }
}
