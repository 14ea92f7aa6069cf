/*
 * Gives every test a fresh plugin session. Start switches to a new temp folder and loads once so
 * the default config file is written, then rewrites the requested lines, then loads again and
 * starts the game. Load removes earlier Harmony patches and sends console output into a new writer
 * read through Log, so log assertions see only the current session. The remaining members find the
 * live AI, its body and active model, and build a ready bonus spawn for the tests.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Faussaire;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The stand-in engine is one static world: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Faussaire.Tests;

/// <summary>Starts the host as the example does, in an empty folder, with the config edited as a user would.</summary>
internal static class Host
{
    private static StringWriter log;

    public static string Log => log.ToString();

    public static void Start(params string[] settings)
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("faussaire").FullName);
        if (settings.Length > 0)
        {
            Load();
            string path = "BepInEx/config/" + Plugin.GUID + ".cfg", text = File.ReadAllText(path);
            foreach (string s in settings)
                text = Regex.Replace(text, "^" + s.Split(' ')[0] + " = .*$", s, RegexOptions.Multiline);
            File.WriteAllText(path, text);
        }
        Load();
        StandInHost.StartGame();
    }

    public static void Load(bool withGnome = true)
    {
        // Unpatching under the plugin GUID keeps patches from stacking when a test loads the
        // plugin again.
        new Harmony(Plugin.GUID).UnpatchAll(Plugin.GUID);
        Plugin.Setup = null;
        log = new StringWriter();
        System.Console.SetOut(log);
        StandInHost.Boot();
        // Dropping this resource makes the prefab build fail, which LoadTests uses to check the
        // idle path.
        if (!withGnome) Resources.assets.Remove("Enemies/Enemy - Gnome");
        StandInHost.LoadPlugin(typeof(Plugin));
    }

    public static FaussaireAI Ai => FaussaireAI.Existing();
    public static Enemy Enemy => Ai.GetComponent<Enemy>();
    public static Vector3 Body => Enemy.Rigidbody.transform.position;

    /// <summary>The active disguise model.</summary>
    public static Transform Model
    {
        get
        {
            // Returns the first active model under FaussaireModels, or null when none is active.
            foreach (Transform m in Ai.transform.parent.Find("[VISUALS]/FaussaireModels"))
                if (m.gameObject.activeSelf) return m;
            return null;
        }
    }

    /// <summary>
    /// Bite is true while the active model's Hurt Collider object is enabled.
    /// </summary>
    public static bool Bite => Model.Find("Hurt Collider").gameObject.activeSelf;
    public static bool EyeDrawn => Model.Find("LidPivot/Eye").GetComponent<Renderer>().enabled;

    /// <summary>A bonus Faussaire next to loot, disguised as the vase, with the body and player placed.</summary>
    public static void Spawned(Vector3 body, Vector3 player, params string[] settings)
    {
        // Passed settings replace the bonus-only defaults but not the appended zero weights, so
        // the vase is always the disguise.
        Start((settings.Length > 0 ? settings : new[] { "PoolWeight = 0", "BonusChance = 100" })
            .Concat(new[] { "ChestWeight = 0", "ClockWeight = 0", "PiggyBankWeight = 0" }).ToArray());
        StandInHost.GenerateLevel();
        StandInHost.Wait(6f);
        StandInHost.MoveBody(Enemy, body);
        StandInHost.MovePlayer(player);
        StandInHost.Wait(0.5f);
    }

    /// <summary>
    /// The text is escaped so it is counted literally, even when it holds brackets or dots.
    /// </summary>
    public static int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;

    /// <summary>
    /// Distance to the nearer of two fixed points that the level tests use as loot spots.
    /// </summary>
    public static float DistanceToLoot(Vector3 p) =>
        Mathf.Min(Vector3.Distance(p, new Vector3(16f, 0f, 4f)), Vector3.Distance(p, new Vector3(4f, 0f, 16f)));
}
