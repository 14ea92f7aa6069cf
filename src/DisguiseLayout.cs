/*
 * Holds per-shape layout data for a disguised object: pivot and tongue poses, collider and
 * hurt-box sizes, price factor, gloss, resource names and a sound preset. Init builds the All
 * table once. It puts a vase entry copied from ModelLayout first, then the Generated entries,
 * filling in their resource names, gloss and sound preset by key. Weight maps an index in All to a
 * configured weight by key, and Pick makes a weighted random choice over those weights. Init must
 * run before Weight or Pick, because both read All.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace Faussaire
{
    internal class DisguiseLayout
    {
        public string Key;
        public Vector3 Hinge;
        public Vector3 EyeInLid;
        public Vector3 TeethLowerPivot;
        public Vector3 TongueInPos;
        public Vector3 TongueOutPos;
        public Vector3 HurtPos;
        public Vector3 HurtScale;
        public float TongueInRotX;
        public float TongueOutRotX;
        public float Seam;
        public float Height;
        public float RadiusMax;
        public float ColliderRadius;
        public float ColliderHeight;
        public float PriceFactor = 1f;
        public float Gloss = 0.78f;
        public string MeshRes;
        public string AtlasRes;
        public string SoundPreset;
        public Sound Clink;
        public Sound Shatter;

        /// <summary>
        /// Null until Init runs; its indices are the values Pick returns and Weight takes.
        /// </summary>
        internal static DisguiseLayout[] All;

        /// <summary>
        /// Init edits these shared instances in place, setting MeshRes, AtlasRes, Gloss and
        /// SoundPreset.
        /// </summary>
        internal static readonly DisguiseLayout[] Generated = new DisguiseLayout[]
        {
            new DisguiseLayout { Key = "chest", Hinge = new Vector3(0f, 0.25f, -0.16f), EyeInLid = new Vector3(0f, 0.075f, 0.18f), TeethLowerPivot = new Vector3(0f, 0.25f, 0f),
                TongueInPos = new Vector3(0f, 0.08f, -0.13f), TongueInRotX = -55f, TongueOutPos = new Vector3(0f, 0.32f, -0.08f), TongueOutRotX = -3f,
                Seam = 0.25f, Height = 0.39f, RadiusMax = 0.23f, ColliderRadius = 0.185f, ColliderHeight = 0.39f,
                HurtPos = new Vector3(0f, 0.27f, 0.16f), HurtScale = new Vector3(0.6f, 0.42f, 0.5f), PriceFactor = 1.3f
            },
            new DisguiseLayout { Key = "clock", Hinge = new Vector3(0f, 0.25f, -0.11f), EyeInLid = new Vector3(0f, 0.126f, 0.12f), TeethLowerPivot = new Vector3(0f, 0.25f, 0f),
                TongueInPos = new Vector3(0f, 0.09f, -0.08f), TongueInRotX = -62f, TongueOutPos = new Vector3(0f, 0.305f, -0.07f), TongueOutRotX = -3f,
                Seam = 0.25f, Height = 0.53f, RadiusMax = 0.17f, ColliderRadius = 0.14f, ColliderHeight = 0.5f,
                HurtPos = new Vector3(0f, 0.27f, 0.11f), HurtScale = new Vector3(0.42f, 0.42f, 0.42f), PriceFactor = 1f
            },
            new DisguiseLayout { Key = "pig", Hinge = new Vector3(0f, 0.17f, -0.19f), EyeInLid = new Vector3(0f, 0.07f, 0.22f), TeethLowerPivot = new Vector3(0f, 0.17f, 0f),
                TongueInPos = new Vector3(0f, 0.105f, -0.11f), TongueInRotX = -45f, TongueOutPos = new Vector3(0f, 0.23f, -0.08f), TongueOutRotX = -3f,
                Seam = 0.17f, Height = 0.3f, RadiusMax = 0.19f, ColliderRadius = 0.165f, ColliderHeight = 0.33f,
                HurtPos = new Vector3(0f, 0.19f, 0.19f), HurtScale = new Vector3(0.45f, 0.4f, 0.5f), PriceFactor = 0.6f
            },
        };

        internal static void Init()
        {
            // The null check makes repeated calls do nothing, so the Generated entries are edited
            // only once.
            if (All != null) return;
            var vase = new DisguiseLayout
            {
                Key = "vase", Hinge = ModelLayout.Hinge, EyeInLid = ModelLayout.EyeInLid, TeethLowerPivot = ModelLayout.TeethLowerPivot,
                TongueInPos = ModelLayout.TongueInPos, TongueInRotX = ModelLayout.TongueInRotX, TongueOutPos = ModelLayout.TongueOutPos, TongueOutRotX = ModelLayout.TongueOutRotX,
                Seam = ModelLayout.Seam, Height = ModelLayout.Height, RadiusMax = ModelLayout.RadiusMax, ColliderRadius = 0.165f, ColliderHeight = 0.56f,
                HurtPos = new Vector3(0f, 0.32000002f, 0.16f), HurtScale = new Vector3(0.45f, 0.42f, 0.55f), PriceFactor = 1f,
                MeshRes = "Faussaire.faussaire.mesh", AtlasRes = "Faussaire.atlas.png",
                SoundPreset = "Valuables/03 Medium/Valuable Manor Vase", Gloss = 0.78f
            };
            // The vase goes first so that it sits at index 0, the index Pick falls back to.
            var list = new List<DisguiseLayout> { vase };
            foreach (var g in Generated)
            {
                // For example, key "pig" yields "Faussaire.pig.mesh" and
                // "Faussaire.atlas_pig.png".
                g.MeshRes = "Faussaire." + g.Key + ".mesh";
                g.AtlasRes = "Faussaire.atlas_" + g.Key + ".png";
                switch (g.Key)
                {
                    case "chest": g.Gloss = 0.38f; g.SoundPreset = "Valuables/02 Small/Valuable Manor Music Box"; break;
                    case "clock": g.Gloss = 0.72f; g.SoundPreset = "Valuables/07 Very Tall/Valuable Manor Grandfather Clock"; break;
                    // Any key other than chest or clock, which here is only pig, takes this
                    // branch.
                    default: g.Gloss = 0.86f; g.SoundPreset = "Valuables/03 Medium/Valuable Manor Vase"; break;
                }
                list.Add(g);
            }
            All = list.ToArray();
        }

        internal static int Weight(int i)
        {
            // A key with no matching case gets weight 0. A configured value may be negative, so
            // callers clamp it.
            switch (All[i].Key)
            {
                case "vase": return Plugin.CfgVaseWeight.Value;
                case "chest": return Plugin.CfgChestWeight.Value;
                case "clock": return Plugin.CfgClockWeight.Value;
                case "pig": return Plugin.CfgPigWeight.Value;
                default: return 0;
            }
        }

        internal static int Pick(Random rng)
        {
            int total = 0;
            // Negative weights are clamped to zero so they cannot cancel out positive ones.
            for (int i = 0; i < All.Length; i++) total += Mathf.Max(0, Weight(i));
            // When every weight is zero or less, the vase at index 0 is returned.
            if (total <= 0) return 0;
            // Worked example: weights 2, 1, 0, 3 give a total of 6. With r = 3, subtracting gives
            // 1, then 0, then 0, then -3, so index 3 is returned. An entry with weight 0 is never
            // chosen, because subtracting 0 cannot push r from zero or above to below zero.
            int r = rng.Next(total);
            for (int i = 0; i < All.Length; i++)
            {
                r -= Mathf.Max(0, Weight(i));
                if (r < 0) return i;
            }
            // This is reached only if the second pass never drives r below zero.
            return 0;
        }
    }
}
