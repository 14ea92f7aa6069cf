// The example: plays the host's part. It loads the plug-in as the loader would, then reads host
// events from standard input, one a line, and runs them through the stand-in engine and game.
using System;
using System.Globalization;
using Faussaire;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

internal static class Program
{
    /// <summary>
    /// The plug-in is loaded after Boot and before StartGame. Input is then handled one line at a
    /// time until standard input ends. Only FormatException is caught, so any other exception ends
    /// the run.
    /// </summary>
    private static void Main()
    {
        StandInHost.Boot();
        StandInHost.LoadPlugin(typeof(Plugin));
        StandInHost.StartGame();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // The line is trimmed, then split on spaces with empty entries dropped, so "  wait   2
            // " gives the words wait and 2. A tab inside the line stays part of a word.
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines, and lines whose first word begins with #, are skipped as comments.
            if (w.Length == 0 || w[0].StartsWith('#')) continue;
            try
            {
                if (!Run(w)) Console.WriteLine("Unknown or malformed line: " + line);
            }
            catch (FormatException)
            {
                Console.WriteLine("Unknown or malformed line: " + line);
            }
        }
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// Commands are matched on their first word together with the word count, so "wait" alone or
    /// "wait 1 2" returns false and is reported as malformed. The Faussaire is looked up again for
    /// every line, so each command sees whatever has spawned so far.
    /// </summary>
    private static bool Run(string[] w)
    {
        FaussaireAI ai = Faussaire();
        // Unity's object-to-bool test treats a destroyed component as missing, which gives a null
        // enemy.
        Enemy enemy = ai ? ai.GetComponent<Enemy>() : null;
        switch (w[0], w.Length)
        {
            case ("level", 1):
                Console.WriteLine("Drawn: " + string.Join(", ", StandInHost.GenerateLevel().ConvertAll(s => s.name)));
                return true;
            case ("wait", 2):
                StandInHost.Wait(F(w[1]));
                return true;
            case ("key", 2):
                // Case is ignored, so "key f10" works. A number is also accepted and becomes the
                // KeyCode with that value.
                if (!Enum.TryParse(w[1], true, out KeyCode key)) return false;
                StandInHost.Key(key);
                return true;
            case ("player", 4):
                StandInHost.MovePlayer(new Vector3(F(w[1]), F(w[2]), F(w[3])));
                return true;
            case ("locale", 2):
                LocalizationSettings.SelectedLocale = Locale.CreateLocale(w[1]);
                return true;
            case ("status", 1):
                Console.WriteLine(Status(ai, enemy));
                return true;
        }
        switch (w[0], w.Length)
        {
            // The when guard covers all five patterns, and this arm comes first. Without an enemy,
            // these commands only print a notice and still return true, so the arms below can rely
            // on enemy.
            case ("monster", 4) or ("grab", 1) or ("release", 1) or ("hurt", 2) or ("stun", 2) when !enemy:
                Console.WriteLine("No Faussaire: " + string.Join(' ', w));
                return true;
            case ("monster", 4):
                StandInHost.MoveBody(enemy, new Vector3(F(w[1]), F(w[2]), F(w[3])));
                return true;
            case ("grab", 1):
                StandInHost.Grab(enemy);
                return true;
            case ("release", 1):
                StandInHost.Release();
                return true;
            case ("hurt", 2):
                StandInHost.Hurt(enemy, int.Parse(w[1], CultureInfo.InvariantCulture));
                return true;
            case ("stun", 2):
                StandInHost.Stun(enemy, F(w[1]));
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the first spawned object, in Spawned order, that has a FaussaireAI on itself or on a
    /// child, inactive ones included. Destroyed entries are skipped, and null means none was found.
    /// </summary>
    private static FaussaireAI Faussaire()
    {
        foreach (GameObject e in StandInHost.Spawned)
        {
            FaussaireAI ai = e ? e.GetComponentInChildren<FaussaireAI>(true) : null;
            if (ai) return ai;
        }
        return null;
    }

    private static string Status(FaussaireAI ai, Enemy enemy)
    {
        if (!ai) return "none";
        Transform model = null;
        // Of the models under the parent, the last active one is taken as the current disguise.
        foreach (Transform m in ai.transform.parent.Find("[VISUALS]/FaussaireModels"))
            if (m.gameObject.activeSelf) model = m;
        Transform bite = model.Find("Hurt Collider");
        int? price = WorldSpaceUIValue.instance.ShownNow;
        // A model named exactly FaussaireModel shows as vase. Any other name loses its first 15
        // characters, so FaussaireModel_Lamp shows as Lamp. Price and label are "-" unless they
        // were shown on this same frame.
        return $"state={ai.state} disguise={(model.name == "FaussaireModel" ? "vase" : model.name.Substring(15))} " +
               $"price={(price.HasValue ? price.Value.ToString() : "-")} label={ItemInfoUI.instance.ShownNow ?? "-"} " +
               $"name={enemy.EnemyParent.enemyName} body={enemy.Rigidbody.transform.position} " +
               $"agent={enemy.NavMeshAgent.transform.position} health={enemy.Health.health} " +
               $"bite={(bite && bite.gameObject.activeSelf ? "on" : "off")} " +
               $"orb={(enemy.Health.orb.HasValue ? enemy.Health.orb.Value.ToString() : "-")} " +
               $"eye={(model.Find("LidPivot/Eye").GetComponent<Renderer>().enabled ? "drawn" : "hidden")}";
    }
}
