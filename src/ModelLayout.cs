/*
 * Holds fixed geometry shared by the monster's model and its animations: the tongue's two rotation
 * and position poses, the jaw hinge and related pivot points, and overall size values. All are
 * constants or static readonly vectors, so the model and animation code read the same numbers.
 */
using UnityEngine;

namespace Faussaire;

// Shape and hinge values shared by the model and its animations.
internal static class ModelLayout
{
    // TONGUE: rotation and position when pulled in and when stuck out.
    public const float TongueInRotX  = -64f;
    public const float TongueOutRotX = -3f;
    public static readonly Vector3 TongueInPos  = new Vector3(0f, 0.092f, -0.100f);
    public static readonly Vector3 TongueOutPos = new Vector3(0f, 0.372f, -0.060f);

    // JAW: hinge points of the moving parts.
    public static readonly Vector3 TeethLowerPivot = new Vector3(0f, 0.3f, 0f);
    public static readonly Vector3 Hinge           = new Vector3(0f, 0.3f, -0.156f);
    public static readonly Vector3 EyeInLid        = new Vector3(0f, 0.099f, 0.191f);

    public const float Seam = 0.3f;
    public const float Height = 0.56f;
    public const float RadiusMax = 0.176f;
}
