/*
 * Checks where and when the monster enters a level, which disguise it takes and which name it
 * shows. Each test restarts with edited config, then generates a level and advances time, or calls
 * DisguiseLayout.Pick and Lang.Normalize directly. Spawn choice is read back from log lines, body
 * position, the active model and AI state.
 */
using System;
using Faussaire;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

namespace Faussaire.Tests;

public class LevelTests
{
    /// <summary>
    /// PoolWeight 0 keeps it out of the regular draw, and BonusChance 100 makes the bonus roll
    /// always succeed.
    /// </summary>
    private static readonly string[] Bonus = { "PoolWeight = 0", "BonusChance = 100" };

    [Fact]
    public void J4_BonusSpawnPutsOneNextToLootFarFromPlayers()
    {
        Host.Start(Bonus);
        StandInHost.GenerateLevel();
        StandInHost.Wait(6f);
        Assert.Contains("(next to loot).", Host.Log);
        // The bonus spawn lands 0.6 to 0.96 m from the nearer loot point, and a further 40 s
        // produces no second spawn.
        Assert.InRange(Host.DistanceToLoot(Host.Body), 0.6f, 0.96f);
        StandInHost.Wait(40f);
        Assert.Equal(1, Host.Count("Level Faussaire spawned at"));
    }

    [Fact]
    public void J4_WithoutLootSpotItWaits29SecondsForAFarPathPoint()
    {
        Host.Start(Bonus);
        StandInHost.GenerateLevel();
        StandInHost.MovePlayer(new Vector3(10f, 0f, 10f));
        // With the player at the centre and no loot spot, nothing spawns by 28 s. By 30 s it
        // appears at the far level point.
        StandInHost.Wait(28f);
        Assert.Null(Host.Ai);
        StandInHost.Wait(2f);
        Assert.Contains("Level Faussaire spawned at (27.00, 0.10, 10.00) (level point).", Host.Log);
    }

    [Fact]
    public void J4_RollAndNoSpotSkipTheLevel()
    {
        Host.Start("PoolWeight = 0", "BonusChance = 0");
        StandInHost.GenerateLevel();
        StandInHost.Wait(6f);
        // With BonusChance 0 every roll fails, and a second level logs the skip again.
        Assert.Matches(@"No Faussaire in this level \(roll \d+ >= 0\)\.", Host.Log);
        StandInHost.GenerateLevel();
        StandInHost.Wait(6f);
        Assert.Equal(2, Host.Count("No Faussaire in this level"));
        Assert.Null(Host.Ai);

        Host.Start(Bonus);
        StandInHost.GenerateLevel();
        // With the player at x 14, no level point is far enough, so after the wait the level is
        // skipped with no AI.
        StandInHost.MovePlayer(new Vector3(14f, 0f, 10f));
        StandInHost.Wait(31f);
        Assert.Contains("No spawn spot found, skipped this level.", Host.Log);
        Assert.Null(Host.Ai);
    }

    [Fact]
    public void J5_DebugKeySpawnsThenBringsWithACooldown()
    {
        Host.Start("PoolWeight = 0", "EnableSpawnKey = true", "VaseWeight = 0", "ChestWeight = 0", "ClockWeight = 0");
        StandInHost.Key(KeyCode.F10);
        // Outside a level the key only logs, and inside it spawns 2.5 m ahead of the player in z,
        // 0.2 m up.
        Assert.Contains("Spawn key only works inside a level.", Host.Log);
        StandInHost.GenerateLevel();
        StandInHost.MovePlayer(new Vector3(10f, 0f, 10f));
        StandInHost.Wait(1f);
        StandInHost.Key(KeyCode.F10);
        Assert.Contains("[Debug] Faussaire spawned at (10.00, 0.20, 12.50).", Host.Log);
        StandInHost.Wait(1f);
        Assert.Equal(new Vector3(10f, 0.2f, 12.5f), Host.Body);
        Assert.Equal("FaussaireModel_pig", Host.Model.name);
        Plugin.CfgChestWeight.Value = 25;
        StandInHost.Key(KeyCode.F10);
        StandInHost.Wait(0.5f);
        // The second press 0.5 s after the first falls inside the cooldown, so only one "brought
        // to" line appears.
        StandInHost.Key(KeyCode.F10);
        Assert.Equal(1, Host.Count("brought to"));
        Assert.Equal("FaussaireModel_chest", Host.Model.name);
    }

    [Fact]
    public void J6_DrawnItTakesAWeightedDisguiseBesideFarLoot()
    {
        Host.Start("DifficultyTier = 3", "VaseWeight = 0", "ChestWeight = 0", "ClockWeight = 0");
        // With tier 3, GenerateLevel's result includes the monster, and with only the pig weight
        // left it disguises as the pig.
        Assert.Contains(StandInHost.GenerateLevel(), s => s.name == "Enemy - Faussaire");
        Assert.InRange(Host.DistanceToLoot(Host.Body), 0.6f, 0.96f);
        Assert.Equal("FaussaireModel_pig", Host.Model.name);
        StandInHost.Wait(0.5f);
        Assert.Equal(FaussaireAI.State.Spawn, Host.Ai.state);
        StandInHost.Wait(0.6f);
        Assert.Equal(FaussaireAI.State.Disguised, Host.Ai.state);
    }

    private class FixedRoll : System.Random
    {
        private readonly int r;
        public FixedRoll(int r) { this.r = r; }
        /// <summary>
        /// Ignores maxValue and always returns r, so a test can choose the exact roll.
        /// </summary>
        public override int Next(int maxValue) => r;
    }

    [Fact]
    public void WeightedPickSkipsZeroWeightsAndFallsBackToTheVase()
    {
        Host.Start("VaseWeight = 3", "ChestWeight = 1", "ClockWeight = 0", "PiggyBankWeight = 2");
        // Weights 3, 1, 0 and 2 give a total of 6. Rolls 0 to 2 pick the vase, roll 3 picks the
        // chest, and rolls 4 and 5 pick the pig, so clock index 2 is never chosen.
        Assert.Equal(0, DisguiseLayout.Pick(new FixedRoll(2)));
        Assert.Equal(1, DisguiseLayout.Pick(new FixedRoll(3)));
        Assert.Equal(3, DisguiseLayout.Pick(new FixedRoll(4)));
        Plugin.CfgVaseWeight.Value = Plugin.CfgChestWeight.Value = Plugin.CfgPigWeight.Value = 0;
        // With every weight zero, Pick falls back to index 0, the vase.
        Assert.Equal(0, DisguiseLayout.Pick(new FixedRoll(0)));
    }

    [Fact]
    public void J13_NameFollowsTheLanguageEntryOrTheGame()
    {
        Host.Start("DifficultyTier = 3", "Language = fr");
        StandInHost.GenerateLevel();
        StandInHost.Wait(1.5f);
        // A Language setting fixes the name. Without one, the name follows the game's selected
        // locale and falls back to English for a locale it lacks, such as nb.
        Assert.Equal("Faussaire", Host.Enemy.EnemyParent.enemyName);

        Host.Start("DifficultyTier = 3");
        StandInHost.GenerateLevel();
        LocalizationSettings.SelectedLocale = Locale.CreateLocale("de");
        StandInHost.Wait(1.5f);
        Assert.Equal("Fälscher", Host.Enemy.EnemyParent.enemyName);
        LocalizationSettings.SelectedLocale = Locale.CreateLocale("nb");
        StandInHost.Wait(1.5f);
        Assert.Equal("Forger", Host.Enemy.EnemyParent.enemyName);
    }

    [Theory]
    [InlineData("zh_TW", "zh-Hant"), InlineData("ZH-cn", "zh-Hans"), InlineData("es-MX", "es-419"), InlineData("es-ES", "es")]
    [InlineData("pt-br", "pt-BR"), InlineData("pt-PT", "pt"), InlineData("de-AT", "de"), InlineData("nb", "en"), InlineData(null, "en")]
    public void NormalizeMapsLocalesToSupportedCodes(string code, string expected) => Assert.Equal(expected, Lang.Normalize(code));
}
