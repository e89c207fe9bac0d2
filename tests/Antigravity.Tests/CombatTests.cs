/*
 * Exercises the combat arena in the Player view. StartArena adds the orbit camera, the arena, the
 * state managers and a character at 50/100 HP and 30/100 mana. When spells are given, it adds them
 * to the library and drags each one to its bar slot, then adds the player, whom the camera
 * follows. Combat builds the JSON request for CombatBridge and asks GameStateManager for combat,
 * which spawns the enemies. Tests hold keys, click, drag and run frame counts, then check
 * positions, angles, HP, mana, targets, HUD texts, combat logs and meter windows. The asserts
 * trace fixed speeds, costs and timings.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Antigravity.Combat;
using Antigravity.Personnage;
using TMPro;
using UnityEngine;
using Xunit;

namespace Antigravity.Tests
{
    public class CombatTests : GameTest
    {
        /// <summary>
        /// Path of the spell bar's slot clones; an index [i] picks the i-th slot.
        /// </summary>
        const string Slot = "SpellBarUI/contenuBarre/SpellBarSlot(Clone)";

        // The arena, the state managers and the orbit camera on the main camera, then the player (the Player
        // view), whom the camera follows; a spell bar first when spells are given, each dragged from the
        // library to its slot.
        static PlayerCubeController StartArena(params SpellSaveData[] sorts)
        {
            Run("add RpgOrbitCamera \"Main Camera\"");
            Start<ArenaSetup>();
            Start<GameStateManager>();
            Start<CombatBridge>();
            // Later asserts start from these values: a heal of 20 gives 70 HP, each 6-mana spell
            // takes mana from 30 to 24 and then 18, and a 40-mana spell cannot be paid.
            CharacterManager.Instance.InitCharacter(new CharacterData { HP = 50, MaxHP = 100, Mana = 30, MaxMana = 100 });
            if (sorts.Length > 0)
            {
                foreach (var sort in sorts) SpellLibrary.Instance.AjouterSort(sort);
                Start<SpellBarUI>();
                Start<SpellDragDropHandler>();
                Start<SpellLibraryUI>();
                // Two frames let the bar and the library build their slot and icon clones before
                // anything is dragged.
                Run("frames 2");
                // Library icon i goes to slot i, so slot order follows the order in which the
                // spells are given.
                for (int i = 0; i < sorts.Length; i++)
                    Run($"drag SpellLibraryUI/contenuGrille/prefabIcone(Clone)[{i}] {Slot}[{i}]");
            }
            Run("add Player");
            // The camera's target is set only after the Player object exists, since the command
            // names it.
            Run("set \"Main Camera.target\" Player");
            return Object.FindObjectOfType<PlayerCubeController>();
        }

        // As the AI's GameActionExecutor does: the request to the bridge, then the state change.
        static void Combat(string enemies)
        {
            // Parses '+'-joined "type*count" pairs: "cube_rouge*2+cube_noir*1" becomes
            // {"typeId":"cube_rouge","count":2},{"typeId":"cube_noir","count":1}.
            string json = string.Join(",", enemies.Split('+').Select(e => e.Split('*'))
                .Select(p => $"{{\"typeId\":\"{p[0]}\",\"count\":{p[1]}}}"));
            // Objective 0 is the one that ends when the last enemy dies, as the last test checks.
            Run($"call CombatBridge.SetRequest {{\"objective\":0,\"enemies\":[{json}]}}");
            Run("call GameStateManager.RequestCombat");
        }

        static EnemyCube Ennemi(string name) => Find("ArenaSetup/" + name).GetComponent<EnemyCube>();

        static string Texte(string path) => Find(path).GetComponent<TMP_Text>().text;

        /// <summary>
        /// Builds a spell with one effect. Damage spells in these tests keep the default faction 2,
        /// and the heal that goes through ally targeting uses faction 1; the defaults are 6 mana
        /// and no cooldown.
        /// </summary>
        static SpellSaveData Sort(string nom, EffectType effet, float valeur, CastType cast, float castTime,
            int faction = 2, int mana = 6, float cooldown = 0f) => new SpellSaveData
        {
            nom = nom, castType = (int)cast, castTime = castTime, factionIndex = faction, manaCost = mana, cooldown = cooldown,
            effets = new List<SpellEffetData> { new SpellEffetData { effectType = (int)effet, effectValue = valeur } },
        };

        [Fact]
        public void HeldKeysMoveAndTurn_ARightClickTapTargetsAnEnemy_AndTheAutoAttackKillsIt()
        {
            var joueur = StartArena();
            Combat("cube_rouge*1");
            var cube = Ennemi("cube_rouge_1");                   // 8 m ahead on the arena floor

            Run("hold W");
            Run("frames 60");                                   // 5 m/s for 1.22 s
            Run("release W");
            // At 5 m/s the 60 frames carry the player 6.1 m forward along z.
            Assert.Equal(6.1f, joueur.transform.position.z, 2);
            Assert.Equal(0.5f, joueur.transform.position.y, 3); // the cube stands on the floor
            // The camera sits 6 m back along its 15° pitch: 6.1 − 6·cos 15° ≈ 6.1 − 5.80 = 0.30.
            Assert.Equal(6.1f - 6f * Mathf.Cos(15f * Mathf.Deg2Rad), Camera.main.transform.position.z, 2);   // the camera follows

            Run("rightclick ArenaSetup/cube_rouge_1");
            Assert.Same(cube, joueur.GetComponent<TargetSelector>().CurrentTarget);
            // The right click starts the auto-attack, and its first hit lands at once: 100 − 15 =
            // 85.
            Assert.Equal(85, cube.CurrentHP);
            Run("frames 20");                                   // 0.4 s: still in the 0.5 s cooldown
            Assert.Equal(85, cube.CurrentHP);
            // 200 more frames allow enough 0.5 s cycles for the 7 hits of 15 needed to pass 100
            // HP, after which the dead enemy is no longer the target.
            Run("frames 200");
            Assert.True(cube.IsDead);
            Assert.Null(joueur.GetComponent<TargetSelector>().CurrentTarget);

            Run("hold D");
            Run("frames 24");                                   // 120°/s for 0.5 s
            Run("release D");
            // Turning at 120°/s for 0.5 s gives a heading of 60°.
            Assert.Equal(60f, joueur.transform.eulerAngles.y, 0);
            Run("hold Mouse1");
            Run("drag Player 100 0");                           // a right-drag turns the player
            Run("release Mouse1");
            // Only checks that the heading changed, not by how much.
            Assert.NotEqual(60f, joueur.transform.eulerAngles.y, 0);
        }

        [Fact]
        public void EachRightDragTurnsThePlayerByItsOwnMotion_ALeftDragTurnsTheCameraAlone_AndThePitchStopsAt60()
        {
            var joueur = StartArena();
            var camera = Camera.main.transform;
            void Drag(string bouton, int dx, int dy)
            {
                Run("hold " + bouton);
                Run($"drag Player {dx} {dy}");
                Run("release " + bouton);
            }
            // The player's heading, the camera's heading and its pitch, in whole degrees.
            (float, float, float) Angles() => (Mathf.Round(joueur.transform.eulerAngles.y), Mathf.Round(camera.eulerAngles.y), Mathf.Round(camera.eulerAngles.x));

            Drag("Mouse1", 100, 0);                             // 100 px at a sensitivity of 5: 50°
            // A right drag turns the player and the camera heading alike, while the pitch stays at
            // its starting 15°.
            Assert.Equal((50f, 50f, 15f), Angles());
            Drag("Mouse1", 100, 0);
            Assert.Equal((100f, 100f, 15f), Angles());
            // A left drag of −60 px turns the camera alone by −30°, to 70°, and the player stays
            // at 100°.
            Drag("Mouse0", -60, 0);
            Assert.Equal((100f, 70f, 15f), Angles());
            Drag("Mouse1", 0, -40);                             // downward: the camera tilts, back behind the player
            // −40 px of vertical motion adds 20° of pitch, and the right drag brings the camera
            // heading back to the player's.
            Assert.Equal((100f, 100f, 35f), Angles());
            Drag("Mouse1", 0, -200);
            // −200 px would add 100° to the 35°, but the pitch is clamped at 60°.
            Assert.Equal(60f, camera.eulerAngles.x, 2);
        }

        [Fact]
        public void Tab_PicksTheNearestLivingEnemy_TheHudShowsItsHp_EscapeClears_AndADeadTargetIsReplaced()
        {
            var joueur = StartArena();
            Start<TargetHUD>();
            Combat("cube_rouge*2+cube_noir*1");                 // at x = -2.5, 0, 2.5
            var selecteur = joueur.GetComponent<TargetSelector>();

            Run("key Tab");
            // Spawn order gives cube_rouge_1, cube_rouge_2 and cube_noir_1 at x = −2.5, 0 and 2.5,
            // so cube_rouge_2 in the middle is nearest.
            Assert.Same(Ennemi("cube_rouge_2"), selecteur.CurrentTarget);
            Assert.Equal("cube_rouge_2", Texte("TargetHUD/nameText"));
            Assert.Equal("100 / 100", Texte("TargetHUD/hpText"));
            // The HUD follows the target's HP change with no frame run in between: 100 − 30 = 70.
            Ennemi("cube_rouge_2").TakeDamage(30);
            Assert.Equal("70 / 100", Texte("TargetHUD/hpText"));

            Run("key Escape");
            Assert.Null(selecteur.CurrentTarget);
            // Clearing the target hides the panel by setting its CanvasGroup alpha to 0.
            Assert.Equal(0f, Find("TargetHUD/panelGroup").GetComponent<CanvasGroup>().alpha);

            Run("key Tab");
            Ennemi("cube_rouge_2").TakeDamage(70);               // dies: the nearest living one follows
            // Either remaining enemy may come next; the test only requires a living one at full
            // HP.
            Assert.Contains(selecteur.CurrentTarget, new[] { Ennemi("cube_rouge_1"), Ennemi("cube_noir_1") });
            Assert.Equal("100 / 100", Texte("TargetHUD/hpText"));
            Run("key Tab");
            // Two more Tab presses cycle the targets but must not land on the dead one.
            Run("key Tab");
            Assert.False(selecteur.CurrentTarget.IsDead);        // Tab skips the dead one
        }

        [Fact]
        public void ASpellFromTheBar_CostsMana_WaitsItsCastTime_DamagesTheTarget_AndAnAllySpellHealsThroughTheAllyTargeting_WithFloatingText()
        {
            Start<FloatingCombatText>();
            StartArena(Sort("Trait", EffectType.Degats, 10f, CastType.Incantation, 2f),
                       Sort("Soin", EffectType.Soins, 20f, CastType.Instant, 0f, faction: 1));
            Combat("cube_rouge*1");
            var cube = Ennemi("cube_rouge_1");

            Run($"click {Slot}[0]");                            // no target yet: the nearest enemy
            // An incantation spends its mana as the cast starts: 30 − 6 = 24.
            Assert.Equal(24, CharacterManager.Instance.Mana);
            Run("frames 70");
            // After 70 frames the release has not come yet, so the cube has taken no damage.
            Assert.Equal(100, cube.CurrentHP);
            Run("frames 5");                                    // released at 3/4 of the 2 s
            // The 10 damage lands at the release: 100 − 10 = 90.
            Assert.Equal(90, cube.CurrentHP);

            Run("frames 30");
            Run($"click {Slot}[1]");
            // An ally spell enters targeting mode instead of casting, and spends no mana until a
            // target is picked.
            Assert.True(AllyTargetingController.IsTargeting);
            Assert.Equal(24, CharacterManager.Instance.Mana);
            Run("key Tab");                                     // Tab: the player himself
            Assert.False(AllyTargetingController.IsTargeting);
            // Tab picks the player himself: the heal of 20 takes HP from 50 to 70, shows "+20" as
            // floating text and costs 6 mana, 24 − 6 = 18.
            Assert.Equal(70, CharacterManager.Instance.HP);
            Assert.Contains(Object.FindObjectsOfType<TextMeshPro>(), t => t.text == "+20");
            Assert.Equal(18, CharacterManager.Instance.Mana);

            Run("rightclick ArenaSetup/cube_rouge_1");          // auto-attack target, out of reach
            Run($"click {Slot}[1]");
            Run("key Escape");                                  // cancels the targeting alone: nothing spent
            Assert.False(AllyTargetingController.IsTargeting);
            Assert.Equal(18, CharacterManager.Instance.Mana);
            // Escape cancelled only the ally targeting: the player stays in combat and keeps the
            // red cube as target.
            Assert.True(Object.FindObjectOfType<PlayerAnimatorBridge>().InCombat);
            Assert.Same(cube, Object.FindObjectOfType<TargetSelector>().CurrentTarget);
        }

        [Fact]
        public void TooLittleMana_CastsNothing_AndTheCooldownBlocksARecastUntilItEnds()
        {
            StartArena(Sort("Choc", EffectType.Degats, 10f, CastType.Instant, 0f, cooldown: 3f),
                       Sort("Cher", EffectType.Degats, 10f, CastType.Instant, 0f, mana: 40));
            Combat("cube_rouge*1");
            var cube = Ennemi("cube_rouge_1");

            // With 30 mana the 40-mana spell does not cast: no damage and no cost.
            Run($"click {Slot}[1]");
            Assert.Equal((100, 30), (cube.CurrentHP, CharacterManager.Instance.Mana));
            Run($"click {Slot}[0]");
            Run($"click {Slot}[0]");                            // in cooldown: nothing
            // Of the two clicks on the 3 s cooldown spell only the first lands: 100 − 10 = 90 HP
            // and 30 − 6 = 24 mana.
            Assert.Equal((90, 24), (cube.CurrentHP, CharacterManager.Instance.Mana));
            // 150 frames outlast the cooldown, so the next click casts again: 80 HP and 18 mana.
            Run("frames 150");
            Run($"click {Slot}[0]");
            Assert.Equal((80, 18), (cube.CurrentHP, CharacterManager.Instance.Mana));
        }

        [Fact]
        public void MovingCancelsAnIncantationBeforeItsRelease_AndStopsAChannelAfterItsTicksSoFar()
        {
            StartArena(Sort("Trait", EffectType.Degats, 10f, CastType.Incantation, 2f),
                       Sort("Rayon", EffectType.Degats, 50f, CastType.Canalisation, 2f));
            Combat("cube_rouge*1");
            var cube = Ennemi("cube_rouge_1");

            Run($"click {Slot}[0]");
            Run("frames 20");
            // A tap of W 20 frames into the 2 s incantation cancels it; 100 frames later no damage
            // has come, and the 6 mana stays spent.
            Run("hold W");
            Run("release W");
            Run("frames 100");
            Assert.Equal((100, 24), (cube.CurrentHP, CharacterManager.Instance.Mana)); // mana lost, no damage

            Run($"click {Slot}[1]");                            // 5 ticks of 10, one each 0.4 s
            Run("frames 40");
            Run("hold S");
            Run("release S");
            Run("frames 100");
            // The tap of S after 40 frames stops the channel after two ticks: 100 − 2·10 = 80.
            Assert.Equal(80, cube.CurrentHP);
            Run($"click {Slot}[1]");                            // no cooldown after an interruption
            Run("frames 110");
            // Recasting at once runs all 5 ticks, 80 − 50 = 30, which shows the interruption left
            // no cooldown.
            Assert.Equal(30, cube.CurrentHP);
        }

        [Fact]
        public void AFoughtCombat_WritesItsLog_WithThePlayersDamage_AndDamageShowsAsFloatingText()
        {
            // The recorder is started before the arena, so it sees the whole combat.
            Start<CombatLogRecorder>();
            Start<FloatingCombatText>();
            StartArena();
            Combat("cube_rouge*1");
            Run("hold W");
            // Walking 6.1 m forward brings the cube within reach of the auto-attack.
            Run("frames 60");
            Run("release W");
            Run("rightclick ArenaSetup/cube_rouge_1");
            // The first hit shows −15 as floating text.
            Assert.Contains(Object.FindObjectsOfType<TextMeshPro>(), t => t.text == "-15");

            Run("frames 200");
            string dossier = Path.Combine(DataDir, "CombatLogs");
            // Exactly one log file is expected for the single combat fought.
            var log = JsonUtility.FromJson<CombatSession>(File.ReadAllText(Directory.GetFiles(dossier).Single()));
            Assert.Equal("Victoire", log.outcome);
            Assert.Equal(105, log.totalDamageDealt);             // 7 hits of 15
            Assert.Equal(1, log.enemiesKilled);
            // The recorded build holds the 50 HP set in StartArena.
            Assert.Equal(50, log.playerBuild.hp);
        }

        [Fact]
        public void SurviveTimer_IsWonAfterItsSeconds_AndFleeReached_EndsInFleeAtTheWayOut_EachLogged()
        {
            Start<CombatLogRecorder>();
            var joueur = StartArena();
            // Objective 1 with objectiveParam 2 is the survive timer: the state is still Combat
            // after 95 frames and Resolution after 105.
            Run("call CombatBridge.SetRequest {\"objective\":1,\"objectiveParam\":2,\"enemies\":[{\"typeId\":\"cube_rouge\",\"count\":1}]}");
            Run("call GameStateManager.RequestCombat");
            Run("frames 95");
            Assert.Equal(GameState.Combat, GameStateManager.Instance.CurrentState);
            Run("frames 10");                                   // 2 s survived
            Assert.Equal(GameState.Resolution, GameStateManager.Instance.CurrentState);

            // Objective 2 ends in flight once the player reaches the way out behind him, by
            // holding S.
            Run("call CombatBridge.SetRequest {\"objective\":2,\"enemies\":[{\"typeId\":\"cube_rouge\",\"count\":1}]}");
            Run("call GameStateManager.RequestCombat");
            Run("hold S");                                      // backwards, away from the enemy
            Run("frames 150");
            Assert.Equal(GameState.Combat, GameStateManager.Instance.CurrentState);
            Run("frames 100");                                  // the way out, 18 m behind
            Run("release S");
            Assert.Equal(GameState.Resolution, GameStateManager.Instance.CurrentState);
            var logs = Directory.GetFiles(Path.Combine(DataDir, "CombatLogs"))
                .Select(f => JsonUtility.FromJson<CombatSession>(File.ReadAllText(f))).ToList();
            // The outcomes are sorted, so the order of the files in the folder does not matter.
            Assert.Equal(new[] { "Fuite", "Victoire" }, logs.Select(l => l.outcome).OrderBy(o => o));
            Assert.Contains(logs.Single(l => l.outcome == "Fuite").events, e => e.kind == "Flee");
        }

        [Fact]
        public void MeterWindows_ShowDamagePerUnit_ForTheCurrentCombatAndTheSession_AndCloseMinimizeAndNewWork()
        {
            Start<MeterWindowManager>();
            StartArena();
            const string Fenetre = "MeterWindowManager/MeterWindow";
            Combat("cube_rouge*1");
            Run("hold W");
            Run("frames 60");
            Run("release W");
            Run("rightclick ArenaSetup/cube_rouge_1");
            Run("frames 200");                                  // killed: 7 hits of 15
            Combat("cube_noir*1");
            Run("rightclick ArenaSetup/cube_noir_1");
            // One frame lets the window refresh after the first hit of the second combat.
            Run("frames 1");
            Assert.Equal("Joueur", Texte(Fenetre + "/Body/Viewport/Content/Row/Name/Text"));
            // The current combat so far holds one hit of 15.
            Assert.Equal("15", Texte(Fenetre + "/Body/Viewport/Content/Row/Value/Text"));

            Run($"click {Fenetre}/Header/SourceButton");
            Run($"click {Fenetre}/SourceMenu/Item[1]");
            Assert.Equal("Ensemble", Texte(Fenetre + "/Header/SourceButton/Text"));
            // The session source, "Ensemble", adds up both combats: 105 + 15 = 120.
            Assert.Equal("120", Texte(Fenetre + "/Body/Viewport/Content/Row/Value/Text"));

            // + adds a second window; _ on the first one shrinks it to its 26-unit header, and ×
            // on the second closes it, leaving one.
            Run($"click {Fenetre}/Header/Btn_+");
            Run($"click {Fenetre}[0]/Header/Btn__");
            Assert.False(Find(Fenetre + "[0]/Body").activeSelf);
            Assert.Equal(26f, Find(Fenetre + "[0]").GetComponent<RectTransform>().sizeDelta.y);
            Run($"click {Fenetre}[1]/Header/Btn_×");
            Assert.Single(Object.FindObjectsOfType<MeterWindow>());
        }

        [Fact]
        public void ACombatRequest_SpawnsItsEnemies_EndsWhenTheLastOneDies_AndRaisesTheStateChanges()
        {
            StartArena();
            var etats = new List<GameState>();
            // Records each state change raised, so that repeated or missing events show in the
            // array.
            GameStateManager.Instance.OnStateChanged += etats.Add;

            Combat("cube_rouge*2+cube_noir*1");
            var arene = Object.FindObjectOfType<ArenaSetup>();
            // Enemies are named by type plus a per-type index from 1, in the order of the request.
            Assert.Equal(new[] { "cube_rouge_1", "cube_rouge_2", "cube_noir_1" }, arene.SpawnedEnemies.Select(e => e.name));
            Assert.Equal(new[] { GameState.Combat }, etats.ToArray());

            arene.SpawnedEnemies[0].TakeDamage(100);
            arene.SpawnedEnemies[2].TakeDamage(100);
            // With two of the three dead the state stays Combat; only the last death ends it.
            Assert.Equal(GameState.Combat, GameStateManager.Instance.CurrentState);
            arene.SpawnedEnemies[1].TakeDamage(100);
            Assert.Equal(new[] { GameState.Combat, GameState.Resolution }, etats.ToArray());
        }
    }
}
