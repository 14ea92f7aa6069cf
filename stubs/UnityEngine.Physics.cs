// Stand-in for the Unity engine's physics and navigation (UnityEngine, UnityEngine.AI), plain: a
// rigidbody keeps the velocities it is given and moves only when told; the queries test the axis
// boxes of the active colliders on the masked layers, and the walkable floor is a set of flat
// rectangles that the host lays. Not the real engine.
using System;
using System.Collections.Generic;
using UnityEngine.AI;

namespace UnityEngine
{
    /// <summary>
    /// Rigidbodies only gather velocity changes, and nothing integrates them or applies gravity.
    /// The queries test each enabled collider's world axis box on active objects in the masked
    /// layers, and they skip triggers only under Ignore. Navigation uses the flat rectangles in
    /// NavMesh.floor.
    /// </summary>
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public bool useGravity = true;
        public float mass = 1f;

        public Vector3 position { get => transform.position; set => transform.position = value; }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            // The change reaches linearVelocity at once, whereas Unity applies added forces during
            // the next physics step.
            linearVelocity += Change(force, mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            // Torque is divided by mass here, whereas Unity divides it by the inertia tensor.
            angularVelocity += Change(torque, mode);
        }

        private Vector3 Change(Vector3 v, ForceMode mode)
        {
            float scale = mode == ForceMode.Force || mode == ForceMode.Acceleration ? Time.fixedDeltaTime : 1f;
            return v * (mode == ForceMode.Force || mode == ForceMode.Impulse ? scale / mass : scale);
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        /// <summary>Local box: centre and half extents, before the transform's position and scale.</summary>
        internal abstract (Vector3 center, Vector3 half) LocalBox();

        /// <summary>
        /// The box stays axis aligned: rotation moves its centre but never turns it. A rotated
        /// collider therefore answers queries as an unturned box, and a capsule as its bounding
        /// box, unlike Unity's exact shapes.
        /// </summary>
        internal (Vector3 min, Vector3 max) WorldBox()
        {
            (Vector3 c, Vector3 h) = LocalBox();
            Vector3 s = transform.lossyScale;
            Vector3 center = transform.position + transform.rotation * Vector3.Scale(s, c);
            Vector3 half = new Vector3(Math.Abs(h.x * s.x), Math.Abs(h.y * s.y), Math.Abs(h.z * s.z));
            return (center - half, center + half);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override (Vector3, Vector3) LocalBox() => (center, size * 0.5f);
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        public Vector3 center;
        public int direction = 1;

        internal override (Vector3, Vector3) LocalBox()
        {
            Vector3 half = new Vector3(radius, radius, radius);
            float along = Math.Max(radius, height * 0.5f);
            if (direction == 0) half.x = along; else if (direction == 1) half.y = along; else half.z = along;
            return (center, half);
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public struct LayerMask
    {
        private static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Player", "PhysGrabObject", "Enemy", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject"
        };

        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int bits) => new LayerMask { value = bits };

        /// <summary>
        /// Layers come from the fixed table above rather than the project settings; an unknown,
        /// empty or null name gives -1.
        /// </summary>
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
                if (NameToLayer(n) >= 0) mask |= 1 << NameToLayer(n);
            return mask;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction query)
        {
            foreach (GameObject g in StandInEngine.objects.ToArray())
                if (g && g.activeInHierarchy && (layerMask & (1 << g.layer)) != 0)
                    foreach (Collider c in g.GetComponents<Collider>())
                        if (c.enabled && !(c.isTrigger && query == QueryTriggerInteraction.Ignore))
                            yield return c;
        }

        // Distance along the ray to the box, or -1; a box holding the origin is not hit, as in the engine.
        private static float Enter(Vector3 origin, Vector3 dir, (Vector3 min, Vector3 max) box, float maxDistance)
        {
            float near = 0f, far = maxDistance;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
            float[] lo = { box.min.x, box.min.y, box.min.z }, hi = { box.max.x, box.max.y, box.max.z };
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                if (o[i] < lo[i] || o[i] > hi[i]) inside = false;
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return -1f;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return -1f;
            }
            return inside ? -1f : near;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = end - start;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
                if (Enter(start, d.normalized, c.WorldBox(), d.magnitude) >= 0f) return true;
            return false;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            Vector3 dir = direction.normalized;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                float t = Enter(origin, dir, c.WorldBox(), maxDistance);
                if (t >= 0f) results[n++] = new RaycastHit { collider = c, distance = t, point = origin + dir * t };
            }
            return n;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                (Vector3 min, Vector3 max) = c.WorldBox();
                // The segment is sampled at 17 points, so a box thinner than the gap between
                // samples can be missed, unlike Unity's exact capsule test.
                for (int i = 0; i <= 16; i++)
                {
                    Vector3 p = Vector3.Lerp(start, end, i / 16f);
                    Vector3 q = new Vector3(Math.Clamp(p.x, min.x, max.x), Math.Clamp(p.y, min.y, max.y), Math.Clamp(p.z, min.z, max.z));
                    if (Vector3.Distance(p, q) <= radius) return true;
                }
            }
            return false;
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public Vector3 normal;
        public float distance;
        public bool hit;
    }

    public class NavMeshAgent : Behaviour
    {
        public bool pathPending;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The walkable floor: flat rectangles (x from minX to maxX, z from minZ to maxZ, at height y).</summary>
        internal static readonly List<(float minX, float minZ, float maxX, float maxZ, float y)> floor =
            new List<(float, float, float, float, float)>();

        /// <summary>
        /// areaMask is ignored, unlike Unity, which samples only the areas in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.MaxValue;
            foreach (var r in floor)
            {
                Vector3 p = new Vector3(Math.Clamp(sourcePosition.x, r.minX, r.maxX), r.y, Math.Clamp(sourcePosition.z, r.minZ, r.maxZ));
                float d = Vector3.Distance(p, sourcePosition);
                if (d <= maxDistance && d < best)
                {
                    best = d;
                    hit = new NavMeshHit { position = p, normal = Vector3.up, distance = d, hit = true };
                }
            }
            return hit.hit;
        }

        /// <summary>The nearest point on a rectangle's rim; the normal points from the rim into the floor.</summary>
        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            hit = default;
            if (!SamplePosition(sourcePosition, out NavMeshHit on, float.MaxValue, areaMask)) return false;
            Vector3 p = on.position;
            foreach (var r in floor)
            {
                if (p.x < r.minX || p.x > r.maxX || p.z < r.minZ || p.z > r.maxZ || p.y != r.y) continue;
                (float d, Vector3 edge, Vector3 normal)[] sides =
                {
                    (p.x - r.minX, new Vector3(r.minX, r.y, p.z), Vector3.right),
                    (r.maxX - p.x, new Vector3(r.maxX, r.y, p.z), -Vector3.right),
                    (p.z - r.minZ, new Vector3(p.x, r.y, r.minZ), Vector3.forward),
                    (r.maxZ - p.z, new Vector3(p.x, r.y, r.maxZ), -Vector3.forward)
                };
                Array.Sort(sides, (a, b) => a.d.CompareTo(b.d));
                hit = new NavMeshHit { position = sides[0].edge, normal = sides[0].normal, distance = Vector3.Distance(sides[0].edge, sourcePosition), hit = true };
                return true;
            }
            return false;
        }
    }
}
