/*
 * On the host, moves a helper transform assigned to the enemy's CustomValuableSpawnTransform, so
 * the drop point stays on navmesh floor. LateUpdate claims that slot unless another component
 * already holds it, and keeps the spot on the body while floor lies below. Every tenth of a second
 * it samples the navmesh to remember the last safe floor point. Once floor is lost, the spot is
 * pinned to a point stepped off the nearest edge and raised by SpotHeight. Updates stop at death,
 * leaving the last spot in place.
 */
using UnityEngine;
using UnityEngine.AI;

namespace Faussaire;

// Keeps the orb drop spot on solid floor: killed over a pit, the orb appears on the
// nearest safe edge instead of falling into the void. Host only.
internal class OrbRescue : MonoBehaviour
{
    private const float CheckEvery = 0.1f;
    private const float SpotHeight = 0.6f;

    private Enemy enemy;
    private Transform spot;
    private Vector3 safeFloor;
    private Vector3 rescue;
    private bool haveSafe;
    private bool overVoid;
    private bool warned;
    private float timer;

    /// <summary>
    /// A null enemy, or one that already carries an OrbRescue, is left alone, so calling this twice
    /// never adds a second component.
    /// </summary>
    internal static void Attach(Enemy e)
    {
        if (!e || e.GetComponent<OrbRescue>()) return;
        e.gameObject.AddComponent<OrbRescue>().enemy = e;
    }

    /// <summary>
    /// Prefers the center transform, then the rigidbody's transform, then the enemy root.
    /// </summary>
    private Transform Body
    {
        get
        {
            if (enemy.CenterTransform) return enemy.CenterTransform;
            if (enemy.HasRigidbody && enemy.Rigidbody) return enemy.Rigidbody.transform;
            return enemy.transform;
        }
    }

    /// <summary>
    /// Clears the remembered floor each time the component is enabled, so a re-enabled enemy starts
    /// without an old safe floor.
    /// </summary>
    private void OnEnable()
    {
        haveSafe = false;
        overVoid = false;
        timer = 0f;
    }

    private void OnDisable()
    {
        if (overVoid && enemy && enemy.HasHealth && enemy.Health && enemy.Health.dead &&
            SemiFunc.IsMasterClientOrSingleplayer())
            Plugin.Log.LogInfo("[Faussaire] Killed over a pit: its orb appears on the edge, at " + rescue.ToString("F1"));
    }

    /// <summary>
    /// Releases the slot only if the enemy still points at this spot, so a transform set by another
    /// component is never cleared, and then destroys the helper object.
    /// </summary>
    private void OnDestroy()
    {
        if (enemy && spot && enemy.CustomValuableSpawnTransform == spot)
            enemy.CustomValuableSpawnTransform = null;
        if (spot) Destroy(spot.gameObject);
    }

    private void LateUpdate()
    {
        if (!enemy || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        // Stops updating once the enemy is dead, so the spot stays where it was at death.
        if (enemy.HasHealth && enemy.Health && enemy.Health.dead) return;

        if (!spot) spot = new GameObject("Faussaire orb spot").transform;
        if (enemy.CustomValuableSpawnTransform != spot)
        {
            if (enemy.CustomValuableSpawnTransform)
            {
                if (!warned)
                {
                    warned = true;
                    Plugin.Log.LogInfo("[Faussaire] Orb spot already set by something else: left alone.");
                }
                return;
            }
            enemy.CustomValuableSpawnTransform = spot;
        }

        var pos = Body.position;
        timer -= Time.deltaTime;
        if (timer <= 0f)
        {
            timer = CheckEvery;
            bool wasOverVoid = overVoid;
            if (OverFloor(pos, out var floor))
            {
                safeFloor = floor;
                haveSafe = true;
                overVoid = false;
            }
            else
            {
                // Lost floor counts as void only once a safe floor is known and the body is less
                // than 1.5 m above it. Example: with a safe floor at y 2, a body at y 3 is over
                // void, but one at y 4 keeps the spot following the body.
                overVoid = haveSafe && pos.y < safeFloor.y + 1.5f;
            }
            // The rescue point is computed only on the transition into the void, so it does not
            // drift while the body keeps falling.
            if (overVoid && !wasOverVoid)
                rescue = AwayFromEdge(safeFloor) + Vector3.up * SpotHeight;
        }
        // Written every frame, not only on the tenth-second checks.
        spot.position = overVoid ? rescue : pos;
    }

    // Steps a little away from the nearest navmesh edge, staying at the same height.
    private static Vector3 AwayFromEdge(Vector3 floor)
    {
        // An edge farther than 1.2 m away is ignored, and the floor point itself is used.
        if (!NavMesh.FindClosestEdge(floor, out var edge, NavMesh.AllAreas) || edge.distance > 1.2f) return floor;
        var away = edge.normal;
        away.y = 0f;
        if (away.sqrMagnitude < 0.01f) return floor;
        away.Normalize();
        // Tries 1.2 m along the edge normal, then the opposite way. The first navmesh sample
        // within 0.5 m, less than SpotHeight off the floor height and more than 0.9 m from the
        // edge is kept.
        foreach (float side in new[] { 1f, -1f })
        {
            if (NavMesh.SamplePosition(edge.position + away * (1.2f * side), out var hit, 0.5f, NavMesh.AllAreas) &&
                Mathf.Abs(hit.position.y - floor.y) < SpotHeight &&
                (hit.position - edge.position).magnitude > 0.9f)
                return hit.position;
        }
        return floor;
    }

    // True when walkable floor lies right below the point.
    private static bool OverFloor(Vector3 p, out Vector3 floor)
    {
        floor = p;
        if (!NavMesh.SamplePosition(p, out var hit, 2.5f, NavMesh.AllAreas)) return false;
        var delta = hit.position - p;
        // Rejects hits more than 0.75 m away horizontally, more than 0.5 m above the point or more
        // than 2.5 m below it. Example: a body at y 4 with floor found at y 1 gives a delta.y of
        // -3, so no floor.
        if (new Vector2(delta.x, delta.z).magnitude > 0.75f || delta.y > 0.5f || delta.y < -2.5f) return false;
        floor = hit.position;
        return true;
    }
}
