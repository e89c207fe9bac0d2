/*
 * Drives the player HUD through Player commands and checks what it shows: the HP and mana bars
 * after damage, the buff and debuff grids after AddBuff calls, and the three things one click on
 * the avatar button can do, tried in order: pick the player while an ally is being chosen,
 * dissolve a group the local player leads, else toggle the character sheet.
 */
using System.Linq;
using Antigravity.Combat;
using Antigravity.Personnage;
using Antigravity.Social;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Antigravity.Tests
{
    public class HudTests : GameTest
    {
        static string Texte(string path) => Find(path).GetComponent<TMP_Text>().text;

        [Fact]
        public void TheBarsShowHpAndMana_EffectsFillTheirGrids_AndTheAvatarConfirmsAnAllyTarget_ElseDissolvesTheGroup_ElseTogglesTheSheet()
        {
            Start<CharacterManager>();
            Start<PlayerHUD>();
            // From 100 maximum HP, -55 leaves 45, so the text reads 45 / 100 and the slider 45 /
            // 100 = 0.45.
            Run("call CharacterManager.ModifyHP -55");
            Assert.Equal("45 / 100", Texte("PlayerHUD/hpText"));
            Assert.Equal(0.45f, Find("PlayerHUD/hpBar").GetComponent<Slider>().value, 3);
            Assert.Equal("100 / 100", Texte("PlayerHUD/manaText"));

            // Four buffs go compact (4 columns of 32 px), the lone debuff keeps 3 columns of 45 px.
            var buffGrid = Find("PlayerHUD/buffContainer").AddComponent<GridLayoutGroup>();
            // Both grids exist before the effects are added, so the cell sizes and column counts
            // checked below are the ones the HUD set as the icons arrived.
            var debuffGrid = Find("PlayerHUD/debuffContainer").AddComponent<GridLayoutGroup>();
            foreach (var nom in new[] { "Force", "Vitesse", "Bouclier", "Regen" })
                Run($"call CharacterManager.AddBuff {{\"Name\":\"{nom}\",\"IsDebuff\":false,\"Duration\":3}}");
            Run("call CharacterManager.AddBuff {\"Name\":\"Poison\",\"IsDebuff\":true,\"Duration\":5}");
            Assert.Equal(4, Find("PlayerHUD/buffContainer").transform.childCount);
            Assert.Equal((new Vector2(32f, 32f), 4), (buffGrid.cellSize, buffGrid.constraintCount));
            Assert.Equal((new Vector2(45f, 45f), 3), (debuffGrid.cellSize, debuffGrid.constraintCount));
            Assert.Equal("5t", Texte("PlayerHUD/debuffContainer/buffIconPrefab(Clone)/durationText"));

            var fiche = Find("PlayerHUD/panelFichePersonnage");
            Run("add CharacterSheetUI PlayerHUD/panelFichePersonnage");
            Run("click PlayerHUD/avatarButton");
            // With no group and no ally targeting, this click leaves the sheet hidden; the last
            // click of the test shows it.
            Assert.False(fiche.activeSelf);

            // Leader of a group (the friends panel's demo invite): the avatar dissolves it, the sheet stays.
            Start<GroupPanelUI>();
            GroupPanelUI.Instance.BecomeLeaderOnInvite();
            // With a member in a group he leads, the next avatar click dissolves the group instead
            // of touching the sheet.
            GroupPanelUI.Instance.AddSimulatedMember(-11, "Lyanna_Sorcia");
            Run("click PlayerHUD/avatarButton");
            Assert.False(GroupPanelUI.Instance.IsLocalLeaderInGroup());
            Assert.Equal("Pas de groupe", Texte("GroupPanelUI/titleText"));
            Assert.False(fiche.activeSelf);

            // While an ally is being chosen, the avatar picks the player himself.
            Run("add Player");
            ICombatUnit choisi = null;
            // The callback keeps the unit the click chooses, so it can be compared with the
            // scene's PlayerCubeController.
            AllyTargetingController.Instance.BeginTargeting(u => choisi = u);
            Run("click PlayerHUD/avatarButton");
            Assert.Same(Object.FindObjectOfType<PlayerCubeController>(), choisi);
            Assert.False(AllyTargetingController.IsTargeting);
            Assert.False(fiche.activeSelf);

            Run("click PlayerHUD/avatarButton");
            Assert.True(fiche.activeSelf);
        }
    }
}
