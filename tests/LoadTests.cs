/*
 * Checks that loading the plugin writes its config, applies Harmony patches, builds the prefab and
 * registers it with the enemy director. Each test restarts through Host and then inspects the
 * config file, the prefab hierarchy, Harmony patch info and EnemyDirector's difficulty lists. One
 * test removes a needed asset to check that loading fails quietly and leaves the plugin idle.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Faussaire.Tests;

public class LoadTests
{
    [Fact]
    public void J1_LoadWritesEveryEntryPatchesAndRegisters()
    {
        Host.Start("Health = 1000");
        Assert.Contains("Faussaire v1.1.1 loaded: enemy prefab built and registered with REPOLib.", Host.Log);
        string cfg = File.ReadAllText("BepInEx/config/zenmelia.repo.faussaire.cfg");
        // Config lines that are not comments and contain " = " are counted as entries, so 19
        // matches the number of settings.
        Assert.Equal(19, cfg.Split('\n').Count(l => !l.StartsWith('#') && l.Contains(" = ")));
        foreach (string section in new[] { "[Spawn]", "[Combat]", "[Disguise]", "[Language]", "[Debug]" })
            Assert.Contains(section, cfg);
        Assert.Contains("# Default value: 0.35", cfg);
        // The Health of 1000 written above reads back as 500.
        Assert.Equal(500, Plugin.CfgHealth.Value);
        foreach (var m in new[] { AccessTools.Method(typeof(EnemyDirector), "AmountSetup"), AccessTools.Method(typeof(ItemInfoUI), "ItemInfoText") })
            Assert.Contains(Harmony.GetPatchInfo(m).Prefixes, p => p.owner == Plugin.GUID);
    }

    [Fact]
    public void J1_WithoutTheGnomeItLogsAndStaysIdle()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("faussaire").FullName);
        Host.Load(withGnome: false);
        StandInHost.StartGame();
        Assert.Contains("Failed to build/register the Faussaire", Host.Log);
        Assert.Null(Plugin.Setup);
        // With Setup null, neither a certain bonus roll nor the debug key may produce a monster.
        Plugin.CfgSpawnChance.Value = 100;
        Plugin.CfgDebugSpawn.Value = true;
        StandInHost.GenerateLevel();
        StandInHost.Wait(6f);
        StandInHost.Key(KeyCode.F10);
        Assert.Null(Host.Ai);
    }

    [Fact]
    public void J2_BuildMakesEveryDisguiseFromTheConfig()
    {
        Host.Start("Health = 120", "BiteDamage = 35");
        Transform models = Plugin.Prefab.transform.Find("Enable/[VISUALS]/FaussaireModels");
        string[] names = { "FaussaireModel", "FaussaireModel_chest", "FaussaireModel_clock", "FaussaireModel_pig" };
        for (int i = 0; i < names.Length; i++)
        {
            Transform m = models.Find(names[i]);
            // Only the first model, the vase, starts active, and each model must carry every part
            // the animation and bite rely on.
            Assert.Equal(i == 0, m.gameObject.activeSelf);
            foreach (string part in new[] { "Lower", "TeethLower", "Tongue", "LidPivot/Upper", "LidPivot/TeethUpper", "LidPivot/Eye/EyeLight" })
                Assert.NotNull(m.Find(part));
            Assert.All(m.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials),
                mat => Assert.StartsWith("Faussaire ", mat.name));
        }
        Transform controller = Plugin.Prefab.transform.Find("Enable/Controller");
        Assert.NotNull(controller.GetComponent<FaussaireAI>());
        Assert.Equal(120, controller.GetComponent<EnemyHealth>().health);
        Assert.Equal(35, models.GetComponentInChildren<HurtCollider>(true).playerDamage);
        Assert.Equal(EnemyParent.Difficulty.Difficulty2, Plugin.Prefab.GetComponent<EnemyParent>().difficulty);
        Assert.Null(Plugin.Prefab.GetComponent<EnemyChecklist>());

        // Sounds are taken from the game's own assets: the reveal from the Duck's transform sound,
        // and each clink from its layout's sound preset.
        Assert.Same(Resources.Load<GameObject>("Enemies/Enemy - Duck").GetComponentInChildren<EnemyDuckAnim>(true).transformSound, Sounds.Reveal);
        foreach (DisguiseLayout l in DisguiseLayout.All)
            Assert.Same(Resources.Load<GameObject>(l.SoundPreset).GetComponent<ValuableObject>().audioPreset.impactLight, l.Clink);
    }

    [Fact]
    public void J3_RegularDrawHoldsItAtItsTierUnlessPoolWeightIsZero()
    {
        Host.Start();
        Assert.Contains(Plugin.Setup, EnemyDirector.instance.enemiesDifficulty2);
        // By default the setup sits in the difficulty-2 list at chance 100. PoolWeight 0 lowers
        // the chance to 1 and removes it from all three lists, so levels never draw it.
        Assert.Equal(100f, Plugin.Setup.rarityPreset.chance);

        Host.Start("PoolWeight = 0");
        Assert.Equal(1f, Plugin.Setup.rarityPreset.chance);
        Assert.DoesNotContain(StandInHost.GenerateLevel(), s => s.name == "Enemy - Faussaire");
        EnemyDirector d = EnemyDirector.instance;
        Assert.DoesNotContain(Plugin.Setup, d.enemiesDifficulty1.Concat(d.enemiesDifficulty2).Concat(d.enemiesDifficulty3));
        Assert.Contains("Removed from the regular monster picks", Host.Log);
    }
}
