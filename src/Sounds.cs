/*
 * Holds the monster's sounds in static fields and plays them at a world position. Play silently
 * skips a null or empty sound and logs any exception from the play call at debug level, so a
 * failed sound never stops the caller.
 */
using System;
using UnityEngine;

namespace Faussaire;

// The monster's sounds.
internal static class Sounds
{
    public static Sound Reveal;
    public static Sound Bite;
    public static Sound TongueOut;
    public static Sound TongueIn;
    public static Sound Hurt;
    public static Sound Death;
    public static Sound Notice;
    public static Sound Clink;
    public static Sound Shatter;
    public static Sound Stun;
    public static Sound StunOutro;
    public static Sound Land;

    public static void Play(Sound s, Vector3 pos, float volume = 1f)
    {
        if (s == null || s.Sounds == null || s.Sounds.Length == 0) return;
        try
        {
            s.Play(pos, volume, 1f, 1f, 1f);
        }
        catch (Exception e)
        {
            Plugin.Log.LogDebug("Sound play failed: " + e.Message);
        }
    }
}
