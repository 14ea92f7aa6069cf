/*
 * Resolves which supported language the monster's texts use and supplies its translated name. Bind
 * creates the config entry. Code reads it, caches the answer for a second and, on Auto or an empty
 * value, falls back to the selected Unity Localization locale and then to English; Normalize maps
 * any locale code onto Codes. Pick looks a string up under that code, falling back to English per
 * string. Tick, polled from the plugin's Update, pushes Name into the enemyName of the EnemyParent
 * above every live FaussaireAI.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Localization.Settings;

namespace Faussaire;

// Every per-language string of the mod, in one place.
//  - {name translations}: the name shown when grabbed / in the inventory.
// REMOVE A LANGUAGE (France only, as an example): delete the one "fr" line below and
// every language falls back to English on its own. Add one: copy an "en" line.
// Entries can be partial, the English fallback covers the gaps; unsupported languages
// show English from the first frame.
internal static class Lang
{
    // Every supported game language, in this order. The same list is offered in the
    // Language config entry, AFTER "Auto".
    internal static readonly string[] Codes =
    {
        "en", "fr", "de", "es", "es-419", "it", "pt", "pt-BR", "ru", "uk", "pl",
        "tr", "ja", "ko", "zh-Hans", "zh-Hant", "ar", "da", "fi", "sv", "th"
    };

    /// <summary>
    /// Null until Bind runs; Code treats a null entry as Auto.
    /// </summary>
    internal static ConfigEntry<string> Cfg;

    internal const bool HasMessages = false;

    /// <summary>
    /// Offers Auto followed by every entry of Codes, so the accepted values stay in step with that
    /// list. It must run before the first Code read that should honour the setting.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        var choices = new List<string> { "Auto" };
        choices.AddRange(Codes);
        Cfg = config.Bind("Language", "Language", "Auto",
            new ConfigDescription(
                "Language of this monster's in-game texts (its name when grabbed). " +
                "Auto = the game's language (English if the game's language is not one of these).",
                new AcceptableValueList<string>(choices.ToArray())));
    }

    // Live name sync: whenever the player changes the language in the pause menu, its
    // name updates within a quarter of a second, even without reopening the menu.
    // Quarter-second polling + string compare, never per-frame work.
    private static float nextTick;
    internal static void Tick()
    {
        // Unscaled time keeps the quarter-second poll running even when the time scale is zero.
        if (Time.unscaledTime < nextTick) return;
        nextTick = Time.unscaledTime + 0.25f;
        try
        {
            var now = Name;
            foreach (var ai in FaussaireAI.All)
            {
                // The bool test also catches Unity objects that were destroyed but are still
                // referenced in the list.
                if (!ai) continue;
                // The true argument also searches inactive parents. The name is written only when
                // it differs, so unchanged names are not reassigned on every poll.
                var parent = ai.GetComponentInParent<EnemyParent>(true);
                if (parent && parent.enemyName != now) parent.enemyName = now;
            }
        }
        catch (Exception) { }
    }

    private static string code = "en";
    private static float codeAt = -99f;   // so the very first read resolves
    internal static string Code
    {
        get
        {
            // Example: a read at 10.3 s after a refresh at 10.0 s returns the cached code, and a
            // read at 11.0 s resolves it again.
            if (Time.unscaledTime - codeAt < 1f) return code;   // refreshed ~once a second
            codeAt = Time.unscaledTime;
            // A missing config entry behaves as Auto.
            var requested = Cfg != null ? Cfg.Value : "Auto";
            if (string.IsNullOrEmpty(requested) ||
                requested.Trim().Equals("Auto", StringComparison.OrdinalIgnoreCase))
            {
                requested = "en";
                try
                {
                    // Any exception while reading the selected locale leaves the code at English.
                    var locale = LocalizationSettings.SelectedLocale;
                    if (locale != null) requested = locale.Identifier.Code;
                }
                catch (Exception) { }
            }
            // Both the config choice and the game locale pass through Normalize, so Code is always
            // one of the entries of Codes.
            code = Normalize(requested);
            return code;
        }
    }

    // Locale code to the nearest supported one.
    internal static string Normalize(string c)
    {
        // Null becomes English, and underscores and case are evened out, so zh_TW and ZH-tw
        // compare the same. Example: es-MX becomes es-mx, which is not es or es-es, so it maps to
        // es-419.
        c = (c ?? "en").Trim().Replace('_', '-').ToLowerInvariant();

        // Chinese: simplified vs traditional.
        if (c.StartsWith("zh"))
            return (c.Contains("hant") || c.Contains("tw") || c.Contains("hk") ||
                    c.Contains("mo"))
                ? "zh-Hant" : "zh-Hans";
        // Spanish: Spain vs Latin America.
        if (c.StartsWith("es"))
            return (c == "es" || c == "es-es") ? "es" : "es-419";
        // Portuguese: Brazil vs Portugal.
        if (c.StartsWith("pt"))
            return (c == "pt-br") ? "pt-BR" : "pt";

        // Any other code keeps its first two letters: de-AT becomes de and ar-SA becomes ar, while
        // nb or a one-letter code not in Codes gives en.
        var baseCode = c.Length >= 2 ? c.Substring(0, 2) : c;
        return Array.IndexOf(Codes, baseCode) >= 0 ? baseCode : "en";
    }

    /// <summary>
    /// Expects t to hold an en entry; a table without one throws KeyNotFoundException whenever the
    /// current code is missing or empty.
    /// </summary>
    internal static string Pick(Dictionary<string, string> t)
    {
        // English is always complete (it is the fallback), so a language missing a few
        // entries falls back per string instead of reverting wholesale.
        if (!t.TryGetValue(Code, out var s) || string.IsNullOrEmpty(s)) return t["en"];
        return s;
    }

    /// <summary>
    /// Evaluated again on each read, so it follows Code's once-a-second refresh.
    /// </summary>
    internal static string Name => Pick(NameTable);

    // Every name must fit on one line.
    internal static readonly Dictionary<string, string> NameTable = new()
    {
        { "en", "Forger" },
        { "fr", "Faussaire" },
        { "de", "Fälscher" },
        { "es", "Falsificador" },
        { "es-419", "Falsificador" },
        { "it", "Falsario" },
        { "pt", "Falsário" },
        { "pt-BR", "Falsário" },
        { "ru", "Фальсификатор" },
        { "uk", "Фальсифікатор" },
        { "pl", "Fałszerz" },
        { "tr", "Sahtekâr" },
        { "ja", "贋作師" },
        { "ko", "위조범" },
        { "zh-Hans", "伪造者" },
        { "zh-Hant", "偽造者" },
        { "ar", "المزوّر" },
        { "da", "Falskner" },
        { "fi", "Väärentäjä" },
        { "sv", "Förfalskare" },
        { "th", "นักปลอมแปลง" },
    };
}
