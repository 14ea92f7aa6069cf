/*
 * Boots the mod: Awake binds every config entry, applies all Harmony patches in the assembly, then
 * builds the enemy prefab and registers it with REPOLib, logging rather than throwing if that
 * fails. Each frame, Update runs the host's bonus spawn check, the debug spawn key and Lang's
 * language poll. The bonus spawn waits for a generated level, rolls CfgSpawnChance once, then
 * retries placement near loot before falling back to a level path point far from players.
 * handledLevel marks a level as done, so neither spawn path doubles it. Two patches pull the
 * monster from the regular draw when PoolWeight is 0 and suppress the enemy name label while
 * FaussaireAI.HideEnemyNameNow is set.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Faussaire;

[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency("REPOLib")]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "zenmelia.repo.faussaire";
    public const string NAME = "Faussaire";
    public const string VERSION = "1.1.1";

    internal static Plugin Instance;
    internal static ManualLogSource Log;

    // Config
    internal static ConfigEntry<int>   CfgPoolWeight;
    internal static ConfigEntry<int>   CfgSpawnChance;
    internal static ConfigEntry<int>   CfgDifficulty;
    internal static ConfigEntry<int>   CfgHealth;
    internal static ConfigEntry<int>   CfgBiteDamage;
    internal static ConfigEntry<float> CfgPullForce;
    internal static ConfigEntry<float> CfgHuntDuration;
    internal static ConfigEntry<float> CfgHuntSpeed;
    internal static ConfigEntry<float> CfgLoseSight;
    internal static ConfigEntry<float> CfgRevealGrabTime;
    internal static ConfigEntry<int>   CfgFakeValueMin;
    internal static ConfigEntry<int>   CfgFakeValueMax;
    internal static ConfigEntry<int>   CfgVaseWeight;
    internal static ConfigEntry<int>   CfgChestWeight;
    internal static ConfigEntry<int>   CfgClockWeight;
    internal static ConfigEntry<int>   CfgPigWeight;
    internal static ConfigEntry<bool>  CfgDebugSpawn;
    internal static ConfigEntry<KeyCode> CfgDebugSpawnKey;

    /// <summary>
    /// Minimum distance in metres between a spawn point and any player, used by the bonus spawn's
    /// path point fallback and passed to the loot spot search.
    /// </summary>
    internal const float MinPlayerDistance = 15f;

    /// <summary>
    /// Null until Register succeeds; BonusSpawnTick, DebugKeyTick and DirectorExcludePatch all do
    /// nothing while it is null.
    /// </summary>
    internal static EnemySetup Setup;
    internal static GameObject Prefab;                  // template
    private static GameObject holder;
    /// <summary>
    /// Created lazily as an inactive, hidden object kept across scene loads, so children parented
    /// to it stay inactive. The null test also recreates it if Unity has destroyed it.
    /// </summary>
    internal static GameObject Holder
    {
        get
        {
            if (holder == null)
            {
                holder = new GameObject("FaussairePrefabHolder");
                holder.SetActive(false);
                holder.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            return holder;
        }
    }

    private Harmony harmony;

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        // Config must be bound before the prefab is built and Register reads PoolWeight.
        BindConfig();

        harmony = new Harmony(GUID);
        // Patches are applied even if the build below fails; DirectorExcludePatch then sees a null
        // Setup and does nothing.
        harmony.PatchAll(typeof(Plugin).Assembly);

        try
        {
            // If Build throws, Register never runs and Setup stays null, which keeps the spawn
            // features idle.
            Prefab = PrefabBuilder.Build();
            Register();
            Log.LogInfo($"{NAME} v{VERSION} loaded: enemy prefab built and registered with REPOLib.");
        }
        catch (Exception e)
        {
            Log.LogError($"Failed to build/register the {NAME}: {e}");
        }
    }

    private void BindConfig()
    {
        // Compared against a roll from 0 to 99 in BonusSpawnTick, so 0 never spawns and 100 always
        // does.
        CfgSpawnChance = Config.Bind("Spawn", "BonusChance", 0,
            new ConfigDescription(
                "Optional extra copy ON TOP of the level's monsters: chance (%) per level, " +
                "only if the normal draw did not pick it. 0 = off.",
                new AcceptableValueRange<int>(0, 100)));
        // Read once, at registration, as the rarity chance; a value of 0 is handled by
        // DirectorExcludePatch.
        CfgPoolWeight = Config.Bind("Spawn", "PoolWeight", 100,
            new ConfigDescription(
                "Weight in the game's normal monster draw: it takes the place of a vanilla " +
                "pick, never adds one. 100 = as likely as a standard vanilla monster, " +
                "0 = never drawn. Needs a restart.",
                new AcceptableValueRange<int>(0, 300)));
        CfgDifficulty = Config.Bind("Spawn", "DifficultyTier", 2,
            new ConfigDescription("Enemy tier (1 = easy, 2 = medium, 3 = hard): size of the orb it drops. " +
                                  "Needs a restart.", new AcceptableValueRange<int>(1, 3)));

        CfgHealth = Config.Bind("Combat", "Health", 80,
            new ConfigDescription("Hit points (a Gnome has 20, a Hidden 200).", new AcceptableValueRange<int>(10, 500)));
        CfgBiteDamage = Config.Bind("Combat", "BiteDamage", 20,
            new ConfigDescription("Damage per bite (players have 100 HP).", new AcceptableValueRange<int>(0, 100)));
        CfgPullForce = Config.Bind("Combat", "PullForce", 7f,
            new ConfigDescription("How hard the grabbing player is yanked toward the Faussaire when it reveals itself.",
                                  new AcceptableValueRange<float>(0f, 40f)));
        CfgHuntDuration = Config.Bind("Combat", "HuntDuration", 9f,
            new ConfigDescription("Seconds it chases after revealing itself before disguising again.",
                                  new AcceptableValueRange<float>(2f, 30f)));
        CfgHuntSpeed = Config.Bind("Combat", "HuntSpeed", 4.2f,
            new ConfigDescription("Chase speed in m/s (players walk ~2.5, sprint ~5).",
                                  new AcceptableValueRange<float>(1f, 8f)));
        CfgLoseSight = Config.Bind("Combat", "LoseSightTime", 3f,
            new ConfigDescription("Like the vanilla monsters, it does not know where a hidden player is: " +
                                  "out of its sight this long (s) during a hunt, it gives up and pretends to be loot again.",
                                  new AcceptableValueRange<float>(0.5f, 30f)));
        CfgRevealGrabTime = Config.Bind("Disguise", "RevealGrabTime", 0.35f,
            new ConfigDescription("Seconds a player must hold it before the trap springs.",
                                  new AcceptableValueRange<float>(0f, 3f)));
        CfgFakeValueMin = Config.Bind("Disguise", "FakeValueMin", 4000,
            new ConfigDescription("Minimum fake price shown when grabbed.", new AcceptableValueRange<int>(0, 50000)));
        CfgFakeValueMax = Config.Bind("Disguise", "FakeValueMax", 9000,
            new ConfigDescription("Maximum fake price shown when grabbed.", new AcceptableValueRange<int>(0, 50000)));
        CfgVaseWeight = Config.Bind("Disguise", "VaseWeight", 25,
            new ConfigDescription("Chance weight of the blue-and-white vase disguise at each spawn " +
                                  "(0 = never). Fake price x1.",
                new AcceptableValueRange<int>(0, 100)));
        CfgChestWeight = Config.Bind("Disguise", "ChestWeight", 25,
            new ConfigDescription("Chance weight of the treasure chest disguise (oak and iron, the " +
                                  "lid bites). Fake price x1.3.",
                new AcceptableValueRange<int>(0, 100)));
        CfgClockWeight = Config.Bind("Disguise", "ClockWeight", 25,
            new ConfigDescription("Chance weight of the mantel clock disguise (the dial splits in two). " +
                                  "Fake price x1.",
                new AcceptableValueRange<int>(0, 100)));
        CfgPigWeight = Config.Bind("Disguise", "PiggyBankWeight", 25,
            new ConfigDescription("Chance weight of the piggy bank disguise (its back opens up). " +
                                  "Fake price x0.6.",
                new AcceptableValueRange<int>(0, 100)));
        // Adds the Language section to the same config file.
        Lang.Bind(Config);
        
        CfgDebugSpawn = Config.Bind("Debug", "EnableSpawnKey", false,
            "Host only: press the key below during a level to bring the level's Faussaire 2.5 m " +
            "in front of you (spawns it if the level has none).");
        CfgDebugSpawnKey = Config.Bind("Debug", "SpawnKey", KeyCode.F10, "Debug spawn key.");
    }

    private static void Register()
    {
        Setup = ScriptableObject.CreateInstance<EnemySetup>();
        Setup.name = "Enemy - Faussaire";
        Setup.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Setup.status = EnemySetup.Status.Enabled;     // always eligible
        Setup.spawnObjects = new List<PrefabRef>();
        Setup.levelsCompletedCondition = false;
        Setup.levelsCompletedMin = 0;
        Setup.levelsCompletedMax = 10;

        // PoolWeight is the weight in the game's normal monster draw; at 0 the
        // DirectorExcludePatch below takes it out of the draw.
        var rarity = ScriptableObject.CreateInstance<RarityPreset>();
        rarity.name = "Faussaire Rarity";
        // Never below 1, so a PoolWeight of 0 still yields a valid rarity. Example: 150 gives a
        // chance of 150, and 0 gives 1.
        rarity.chance = Mathf.Max(1f, CfgPoolWeight.Value);
        rarity.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Setup.rarityPreset = rarity;

        var content = ScriptableObject.CreateInstance<REPOLib.Objects.Sdk.EnemyContent>();
        content.name = NAME;
        content.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // The content's private fields are filled by reflection.
        AccessTools.Field(typeof(REPOLib.Objects.Sdk.EnemyContent), "_setup").SetValue(content, Setup);
        AccessTools.Field(typeof(REPOLib.Objects.Sdk.EnemyContent), "_spawnObjects").SetValue(content, new List<GameObject> { Prefab });
        REPOLib.Modules.Enemies.RegisterEnemy(content);
    }

    /// <summary>
    /// Starts at -10 so the first key press always passes the 0.75 s cooldown.
    /// </summary>
    private float lastDebugSpawn = -10f;
    /// <summary>
    /// -1 means the current generated level has not been seen ready yet; it is reset whenever no
    /// generated level exists or the current one is handled.
    /// </summary>
    private float levelReadyTime = -1f;
    /// <summary>
    /// Compared by reference, so each new generation gets exactly one spawn decision.
    /// </summary>
    private LevelGenerator handledLevel;
    private float nextSpawnTry;
    /// <summary>
    /// Set once the level's chance roll has happened, so retries after a missing spot do not roll
    /// again.
    /// </summary>
    private bool rolled;

    private void Update()
    {
        BonusSpawnTick();
        DebugKeyTick();
        Lang.Tick();
    }

    // Bonus spawn: at some point after the level generated (monster spawn points are
    // placed during generation), roll CfgSpawnChance. Host only.
    private void BonusSpawnTick()
    {
        if (Setup == null) return;
        var gen = LevelGenerator.Instance;
        // Resetting the ready time between levels, and once a level is handled, gives the next
        // generation its own timer and roll.
        if (gen == null || !gen.Generated || gen == handledLevel) { levelReadyTime = -1f; return; }

        try
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
            {
                handledLevel = gen; // not our call to make (client / shop / lobby)
                return;
            }
            // The first tick after generation only records the time and resets the roll and retry
            // state.
            if (levelReadyTime < 0f) { levelReadyTime = Time.time; rolled = false; nextSpawnTry = 0f; return; }
            // Waits 4 s after generation, then tries at most once a second. Example: ready at
            // t=100, the first attempt comes at 104, then 105, 106 and so on.
            if (Time.time - levelReadyTime < 4f || Time.time < nextSpawnTry) return;
            nextSpawnTry = Time.time + 1f;   // retry: valuable spawning can still be placing props

            // When FaussaireAI.Existing returns an instance, the level is marked handled without
            // rolling.
            if (FaussaireAI.Existing() != null) { handledLevel = gen; Log.LogInfo("[Faussaire] Level already has its Faussaire."); return; }

            // Spawn next to a valuable, never within MinPlayerDistance of a player;
            // the chance is rolled once per level.
            if (!rolled)
            {
                rolled = true;
                int roll = UnityEngine.Random.Range(0, 100);
                // Example: with BonusChance 30, rolls 0 to 29 spawn and rolls 30 to 99 skip the
                // level.
                if (roll >= CfgSpawnChance.Value)
                {
                    handledLevel = gen;
                    Log.LogInfo($"[Faussaire] No Faussaire in this level (roll {roll} >= {CfgSpawnChance.Value}).");
                    return;
                }
            }

            Vector3 spot; Quaternion rot; string where = "next to loot";
            if (!FaussaireAI.TryFindLootSpot(MinPlayerDistance, out spot, out rot))
            {
                // Loot spots are retried until 29 s after the ready time; only then is a path
                // point tried, and if that fails too the level is skipped.
                if (Time.time - levelReadyTime < 29f) return;          // keep retrying for a while
                if (!TryFarLevelPoint(out spot)) { handledLevel = gen; Log.LogWarning("[Faussaire] No spawn spot found, skipped this level."); return; }
                rot = Quaternion.identity; where = "level point";
            }

            // Marked handled before the spawn call, so a spawn that throws is not retried.
            handledLevel = gen;
            FaussaireAI.SkipTeleportUntil = Time.time + 5f;   // keep the chosen spot
            REPOLib.Modules.Enemies.SpawnEnemy(Setup, spot, rot, false);
            Log.LogInfo($"[Faussaire] Level Faussaire spawned at {spot} ({where}).");
        }
        catch (Exception e) { handledLevel = gen; Log.LogError($"[Faussaire] Level spawn failed: {e}"); }
    }

    /// <summary>
    /// Picks up to 40 random path points, repeats allowed, and returns the first that exists and
    /// lies at least MinPlayerDistance from every player, lifted 0.1 m. Returns false with pos at
    /// zero when the list is empty or every try fails.
    /// </summary>
    private static bool TryFarLevelPoint(out Vector3 pos)
    {
        pos = Vector3.zero;
        var pts = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
        if (pts == null || pts.Count == 0) return false;
        var players = SemiFunc.PlayerGetList();
        for (int tries = 0; tries < 40; tries++)
        {
            var p = pts[UnityEngine.Random.Range(0, pts.Count)];
            if (!p) continue;
            bool clear = true;
            if (players != null)
                foreach (var pl in players)
                    if (pl && Vector3.Distance(pl.transform.position, p.transform.position) < MinPlayerDistance) { clear = false; break; }
            if (!clear) continue;
            pos = p.transform.position + Vector3.up * 0.1f;
            return true;
        }
        return false;
    }

    // Dev tool: bring the level's Faussaire in front of the host player.
    // Debug spawn: host, inside a level, key press.
    private void DebugKeyTick()
    {
        // The key stays idle when the option is off or registration failed.
        if (!CfgDebugSpawn.Value || Setup == null) return;
        if (!Input.GetKeyDown(CfgDebugSpawnKey.Value)) return;
        // Unscaled time keeps the 0.75 s cooldown working even with the time scale at zero; a
        // second press within it is ignored.
        if (Time.unscaledTime - lastDebugSpawn < 0.75f) return;
        lastDebugSpawn = Time.unscaledTime;
        try
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { Log.LogInfo("[Debug] Only the host can spawn the Faussaire."); return; }
            if (!SemiFunc.RunIsLevel() || PlayerAvatar.instance == null) { Log.LogInfo("[Debug] Spawn key only works inside a level."); return; }

            var avatar = PlayerAvatar.instance.transform;
            // Flattening the facing keeps the spot 2.5 m ahead horizontally and 0.2 m up, even
            // when the avatar is pitched. A facing straight up or down flattens to a zero vector,
            // placing the spot at the avatar's position plus 0.2 m.
            Vector3 fwd = Vector3.ProjectOnPlane(avatar.forward, Vector3.up).normalized;
            Vector3 pos = avatar.position + fwd * 2.5f + Vector3.up * 0.2f;

            var existing = FaussaireAI.Existing();
            if (existing != null)
            {
                // An existing instance is moved rather than a second one spawned.
                existing.DebugBring(pos);
                Log.LogInfo($"[Debug] Faussaire brought to {pos}.");
                return;
            }
            FaussaireAI.SkipTeleportUntil = Time.time + 5f;   // do not let a loot spot override this spot
            // LookRotation(-fwd) turns the spawned monster to face the player.
            REPOLib.Modules.Enemies.SpawnEnemy(Setup, pos, Quaternion.LookRotation(-fwd), false);
            handledLevel = LevelGenerator.Instance;   // so the bonus spawn will not double it
            Log.LogInfo($"[Debug] Faussaire spawned at {pos}.");
        }
        catch (Exception e) { Log.LogError($"[Debug] Spawn failed: {e}"); }
    }
}

// With PoolWeight at 0, takes this monster out of the game's regular difficulty lists
// before the level's monsters are picked.
[HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
internal static class DirectorExcludePatch
{
    private static void Prefix(EnemyDirector __instance)
    {
        // Any positive weight leaves the difficulty lists untouched.
        if (Plugin.CfgPoolWeight.Value > 0) return;
        if (Plugin.Setup == null) return;   // before Register: do not strip stale refs
        // Runs before AmountSetup and removes the setup from all three difficulty lists.
        int removed = Strip(__instance.enemiesDifficulty1)
                    + Strip(__instance.enemiesDifficulty2)
                    + Strip(__instance.enemiesDifficulty3);
        if (removed > 0) Plugin.Log.LogInfo("[Faussaire] Removed from the regular monster picks (spawns as one extra per level).");
    }

    private static int Strip(List<EnemySetup> list)
    {
        if (list == null) return 0;
        // Matches by reference or by the name given in Register, so a separate setup with that
        // name is removed too; null entries are kept.
        return list.RemoveAll(s => s == Plugin.Setup || (s != null && s.name == "Enemy - Faussaire"));
    }
}

// While the disguise runs, the enemy name label is not drawn, so the grabbed monster
// shows the neutral look of a vanilla pickup.
[HarmonyPatch(typeof(ItemInfoUI), "ItemInfoText")]
internal static class ItemInfoTextPatch
{
    /// <summary>
    /// Returning false makes Harmony skip the original ItemInfoText. That happens only when the
    /// enemy argument is true and HideEnemyNameNow is set, so item labels are never suppressed.
    /// </summary>
    private static bool Prefix(bool enemy)
    {
        return !enemy || !FaussaireAI.HideEnemyNameNow;
    }
}
