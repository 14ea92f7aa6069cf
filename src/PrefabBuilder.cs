/*
 * Builds the Faussaire enemy prefab by cloning the vanilla gnome enemy under Plugin.Holder,
 * stripping its gnome behaviour, animation and meshes, and retuning its parent, health and
 * rigidbody values from plugin config. Build checks the gnome hierarchy, then calls
 * DisguiseLayout.Init before CollectSounds and the model loop, both of which iterate
 * DisguiseLayout.All. CollectSounds fills the static Sounds clips and each layout's clink and
 * shatter clips from vanilla prefabs. For every layout, BuildModel decodes an embedded mesh blob
 * with LoadMeshes, builds an atlas and materials with MakeMaterials, and assembles a hinged part
 * hierarchy through MakePart. Only the first model starts active and takes the bite collider, and
 * FaussaireAI is added to the controller last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Faussaire
{
    internal static class PrefabBuilder
    {
        /// <summary>
        /// Vertical offset shared by collider, models and bite: models sit at -0.155 under the
        /// visuals, the capsule centre at 0.155 - 0.03 = 0.125, and the bite at 0.155 + 0.165 =
        /// 0.32 inside the model.
        /// </summary>
        private const float RigidbodyHeight = 0.155f;

        /// <summary>
        /// Throws when the gnome prefab or its Controller, Rigidbody or [VISUALS] children are
        /// missing; every edit below applies to the instantiated clone, and the loaded gnome asset
        /// is only read for sounds.
        /// </summary>
        public static GameObject Build()
        {
            GameObject gnome = Resource.Load<GameObject>("Enemies/Enemy - Gnome");
            if (gnome == null)
            {
                throw new Exception("Vanilla prefab 'Enemies/Enemy - Gnome' not found");
            }

            GameObject root = UnityEngine.Object.Instantiate(gnome, Plugin.Holder.transform);
            root.name = "Enemy - Faussaire";
            Transform enable = root.transform.Find("Enable");
            Transform controller = enable.Find("Controller");
            Transform rigidBody = enable.Find("Rigidbody");
            Transform visuals = enable.Find("[VISUALS]");
            if (controller == null || rigidBody == null || visuals == null)
            {
                throw new Exception("Unexpected Gnome hierarchy (game update?)");
            }

            DisguiseLayout.Init();
            // The vanilla asset is passed rather than the clone because the clone's
            // EnemyGnomeAnim, which holds the gnome sounds, is destroyed a few lines below.
            CollectSounds(gnome);

            // Peel the living gnome off layer by layer.
            Kill(controller.GetComponent<EnemyGnome>());
            // Kill skips missing components, so these removals also work when a component is
            // absent.
            Kill(controller.GetComponent<GameEventObjectSwap>());

            Transform flyLoop = root.transform.Find("Stun Fly Loop");
            if (flyLoop)
            {
                // DestroyImmediate removes the object at once, whereas Destroy waits until the end
                // of the frame, so later Find and GetComponent calls already see the trimmed
                // hierarchy.
                UnityEngine.Object.DestroyImmediate(flyLoop.gameObject);
            }

            Kill(visuals.GetComponent<EnemyGnomeAnim>());
            Kill(visuals.GetComponent<Animator>());

            // Keep the mouth hurt collider (it becomes the bite), drop every mesh child.
            Transform hurtCollider = visuals.Find("Hurt Collider");
            // Children are gathered first and destroyed afterwards so the Transform enumeration is
            // not changed while it runs.
            List<GameObject> junk = new List<GameObject>();
            foreach (Transform child in visuals)
            {
                // If there is no Hurt Collider, hurtCollider is null, this never matches, and
                // every visual child is removed.
                if (child == hurtCollider)
                {
                    continue;
                }
                junk.Add(child.gameObject);
            }
            foreach (GameObject child in junk)
            {
                UnityEngine.Object.DestroyImmediate(child);
            }

            Kill(root.GetComponent<EnemyChecklist>());
            EnemyParent parent = root.GetComponent<EnemyParent>();
            parent.enemyName = "Faussaire";
            parent.enemyNameLocalized = null;
            // Config difficulty 1 to 3 becomes enum value 0 to 2; out-of-range input is clamped,
            // so 5 gives 2 and 0 gives 0.
            parent.difficulty = (EnemyParent.Difficulty)Mathf.Clamp(Plugin.CfgDifficulty.Value - 1, 0, 2);
            parent.SpawnedTimeMin = 90f;
            parent.SpawnedTimeMax = 150f;
            parent.DespawnedTimeMin = 120f;
            parent.DespawnedTimeMax = 200f;

            Enemy enemy = controller.GetComponent<Enemy>();
            enemy.Type = EnemyType.Light;

            EnemyHealth health = controller.GetComponent<EnemyHealth>();
            health.health = Plugin.CfgHealth.Value;
            health.spawnValuable = true;
            health.objectHurtMultiplier = 3f;

            EnemyRigidbody rb = rigidBody.GetComponent<EnemyRigidbody>();
            rb.grabStun = false;
            rb.positionSpeedChase = 9f;
            rb.positionSpeedLerpChase = 9f;
            rb.distanceWarpChase = 3.5f;
            rb.rotationSpeedChase = 0.5f;

            // == Map icon ==
            MapCustom map = rigidBody.gameObject.AddComponent<MapCustom>();
            map.autoAdd = false;

            ValuableDiscoverCustom discover = rigidBody.gameObject.AddComponent<ValuableDiscoverCustom>();
            // The MapCustom added above, with autoAdd off, becomes the only custom map used by
            // discovery.
            discover.customMap = new List<MapCustom> { map };
            discover.hasCustomMap = true;
            discover.hasCustomSound = false;

            Transform center = new GameObject("Center of Mass").transform;
            center.SetParent(rigidBody, false);
            center.localPosition = new Vector3(0f, -0.07f, 0f);

            // == Collider ==
            Transform col = rigidBody.Find("Semi Capsule Collider");
            // The collider is optional; scale is reset so radius and height are in rigidbody-local
            // units, and direction 1 is Unity's Y axis. A height of 0.56 around a centre of 0.125
            // spans -0.155 to 0.405, so its bottom lines up with the model base at
            // -RigidbodyHeight.
            if (col)
            {
                col.localScale = Vector3.one;
                col.localPosition = new Vector3(0f, RigidbodyHeight - 0.03f, 0f);
                CapsuleCollider capsule = col.GetComponent<CapsuleCollider>();
                capsule.radius = 0.165f;
                capsule.height = 0.56f;
                capsule.center = Vector3.zero;
                capsule.direction = 1;
            }

            // == Models ==
            Transform container = new GameObject("FaussaireModels").transform;
            container.SetParent(visuals, false);

            Transform firstModel = null;
            // One model is built per disguise layout, and only index 0 starts active; the others
            // are inactive siblings under the same container.
            for (int i = 0; i < DisguiseLayout.All.Length; i++)
            {
                Transform model = BuildModel(container, DisguiseLayout.All[i]);
                model.gameObject.SetActive(i == 0);
                if (i == 0)
                {
                    firstModel = model;
                }
            }
            // The container holds every disguise model, so meshParent covers all of them, not just
            // the active one.
            health.meshParent = container;

            if (hurtCollider)
            {
                // The bite moves under the first model, so it keeps that model's -0.155 offset:
                // 0.32 inside the model is 0.165 above the visuals origin and 0.16 forward.
                hurtCollider.SetParent(firstModel, false);
                hurtCollider.localPosition = new Vector3(0f, RigidbodyHeight + 0.165f, 0.16f);
                hurtCollider.localRotation = Quaternion.identity;
                hurtCollider.localScale = new Vector3(0.45f, 0.42f, 0.55f);
                HurtCollider hurt = hurtCollider.GetComponent<HurtCollider>();
                hurt.playerLogic = true;
                hurt.playerKill = false;
                hurt.playerDamage = Plugin.CfgBiteDamage.Value;
                hurt.playerDamageCooldown = 999f;
                hurt.playerHitForce = 6f;
                hurt.playerTumbleForce = 0f;
                hurt.playerTumbleTorque = 0f;
                hurt.physLogic = false;
                hurt.enemyLogic = false;
                // The bite starts inactive, and nothing in this builder turns it on again.
                hurtCollider.gameObject.SetActive(false);
            }

            // Added last, once every child the prefab needs already exists.
            controller.gameObject.AddComponent<FaussaireAI>();

            return root;
        }

        /// <summary>
        /// The null check uses Unity's object equality, so components already destroyed are skipped
        /// as well as absent ones.
        /// </summary>
        private static void Kill(Component c)
        {
            if (c != null)
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
        }

        /// <summary>
        /// Each source prefab is optional: when one is missing, its Sounds fields are left
        /// untouched. Any exception is logged as a warning and swallowed, so Build carries on with
        /// whatever clips were gathered.
        /// </summary>
        private static void CollectSounds(GameObject gnomeAsset)
        {
            try
            {
                // Gnome: stun and landing sounds.
                EnemyGnomeAnim gnomeAnim = gnomeAsset.GetComponentInChildren<EnemyGnomeAnim>(true);
                if (gnomeAnim)
                {
                    Sounds.Stun = gnomeAnim.soundStun;
                    Sounds.StunOutro = gnomeAnim.soundStunOutro;
                    Sounds.Land = gnomeAnim.soundLand;
                }

                // Duck: transform, bite, tongue, hurt, death and notice sounds.
                GameObject duckAsset = Resource.Load<GameObject>("Enemies/Enemy - Duck");
                EnemyDuckAnim duckAnim = duckAsset ? duckAsset.GetComponentInChildren<EnemyDuckAnim>(true) : null;
                if (duckAnim)
                {
                    Sounds.Reveal = duckAnim.transformSound;
                    Sounds.Bite = duckAnim.biteSound;
                    Sounds.TongueOut = duckAnim.mouthExtendSound;
                    Sounds.TongueIn = duckAnim.mouthRetractSound;
                    Sounds.Hurt = duckAnim.hurtSound;
                    Sounds.Death = duckAnim.deathSound;
                    Sounds.Notice = duckAnim.noticeSound;
                }

                // Vase: generic clink and shatter.
                GameObject vase = Resource.Load<GameObject>("Valuables/03 Medium/Valuable Manor Vase");
                ValuableObject valuable = vase ? vase.GetComponent<ValuableObject>() : null;
                if (valuable && valuable.audioPreset)
                {
                    Sounds.Clink = valuable.audioPreset.impactLight;
                    Sounds.Shatter = valuable.audioPreset.destroy;
                }

                // Per-disguise preset; a missing one is only logged.
                foreach (DisguiseLayout layout in DisguiseLayout.All)
                {
                    var presetAsset = Resource.Load<GameObject>(layout.SoundPreset);
                    var preset = presetAsset ? presetAsset.GetComponent<ValuableObject>() : null;
                    // A missing or audio-less preset leaves that layout's Clink and Shatter
                    // unchanged.
                    if (preset && preset.audioPreset)
                    {
                        layout.Clink = preset.audioPreset.impactLight;
                        layout.Shatter = preset.audioPreset.destroy;
                    }
                    else
                    {
                        Plugin.Log.LogDebug("No sound preset for disguise " + layout.Key + " (" + layout.SoundPreset + ")");
                    }
                }

                // A single debug line records which of the three shared sources were found.
                Plugin.Log.LogDebug(string.Format(
                    "Sounds: duck={0} vase={1} gnome={2}",
                    duckAnim != null, valuable != null, gnomeAnim != null));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not borrow vanilla sounds: " + e.Message);
            }
        }

        internal static string ModelName(DisguiseLayout layout)
        {
            // The vase layout keeps the bare name and other keys get a suffix; for example, a key
            // of lamp gives FaussaireModel_lamp.
            return layout.Key == "vase" ? "FaussaireModel" : "FaussaireModel_" + layout.Key;
        }

        // === Baked model mesh ===

        private struct Part
        {
            /// <summary>
            /// MatIds holds one entry per submesh, each indexing the array returned by
            /// MakeMaterials.
            /// </summary>
            public Mesh Mesh;
            public int[] MatIds;
        }

        /// <summary>
        /// Reads a little-endian blob: the tag FMSH, then an int32 part count. Each part holds a
        /// length-prefixed UTF-8 name, an int32 vertex count n, n positions, n normals, n UVs, an
        /// int32 submesh count, and for each submesh a material id and a length-prefixed int32
        /// index list. A repeated name overwrites the earlier part.
        /// </summary>
        private static Dictionary<string, Part> LoadMeshes(byte[] data)
        {
            Dictionary<string, Part> dict = new Dictionary<string, Part>();
            using (BinaryReader r = new BinaryReader(new MemoryStream(data)))
            {
                // Any other leading four characters stop loading with an exception before anything
                // is built.
                if (new string(r.ReadChars(4)) != "FMSH")
                {
                    throw new Exception("Bad mesh data");
                }
                int count = r.ReadInt32();
                for (int p = 0; p < count; p++)
                {
                    string name = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                    int n = r.ReadInt32();
                    Vector3[] verts = new Vector3[n];
                    Vector3[] norms = new Vector3[n];
                    Vector2[] uvs = new Vector2[n];
                    for (int i = 0; i < n; i++)
                    {
                        verts[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    }
                    for (int i = 0; i < n; i++)
                    {
                        norms[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    }
                    for (int i = 0; i < n; i++)
                    {
                        uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    }
                    int submeshes = r.ReadInt32();
                    Mesh mesh = new Mesh { name = "Faussaire " + name };
                    mesh.vertices = verts;
                    mesh.normals = norms;
                    mesh.uv = uvs;
                    // The submesh count must be set before SetTriangles, which only accepts
                    // submesh indices below it.
                    mesh.subMeshCount = submeshes;
                    int[] matIds = new int[submeshes];
                    for (int s = 0; s < submeshes; s++)
                    {
                        matIds[s] = r.ReadInt32();
                        int idxCount = r.ReadInt32();
                        int[] idx = new int[idxCount];
                        for (int i = 0; i < idxCount; i++)
                        {
                            idx[i] = r.ReadInt32();
                        }
                        mesh.SetTriangles(idx, s);
                    }
                    // Bounds are recomputed after the triangles are set, and tangents need the
                    // normals and UVs assigned above.
                    mesh.RecalculateBounds();
                    mesh.RecalculateTangents();
                    // Keeps these runtime meshes from being freed by Resources.UnloadUnusedAssets
                    // while only the prefab refers to them.
                    mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    dict[name] = new Part { Mesh = mesh, MatIds = matIds };
                }
            }
            return dict;
        }

        /// <summary>
        /// Returns four materials in a fixed order (body, flesh, eye, metal), which is the order
        /// the baked material ids refer to; each call decodes its own atlas texture.
        /// </summary>
        private static Material[] MakeMaterials(DisguiseLayout layout)
        {
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the embedded image,
            // and the mipmap flag lets Apply build a mip chain.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            ImageConversion.LoadImage(tex, Resource.Embedded(layout.AtlasRes), false);
            tex.name = "Faussaire Atlas " + layout.Key;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            // Regenerates mipmaps and marks the texture no longer readable, dropping its CPU-side
            // copy.
            tex.Apply(true, true);
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

            Material baseMat = null;
            GameObject vase = Resource.Load<GameObject>("Valuables/03 Medium/Valuable Manor Vase");
            if (vase)
            {
                MeshRenderer r = vase.GetComponentInChildren<MeshRenderer>(true);
                if (r)
                {
                    baseMat = r.sharedMaterial;
                }
            }
            // The vase material is copied when available so shader and settings match the game's
            // props; otherwise the built-in Standard shader is used.
            Shader shader = baseMat ? baseMat.shader : Shader.Find("Standard");

            return new[]
            {
                Mat("Faussaire Body", layout.Gloss),
                Mat("Faussaire Flesh", 0.55f),
                Mat("Faussaire Eye", 0.9f),
                Mat("Faussaire Metal", 0.75f, 0.8f)
            };

            Material Mat(string n, float gloss, float metal = 0f)
            {
                var m = baseMat ? new Material(baseMat) : new Material(shader);
                m.name = n + " " + layout.Key;
                m.mainTexture = tex;
                m.color = Color.white;
                // The gloss and metal values are only written when the chosen shader has those
                // properties, so other shaders don't fail.
                if (m.HasProperty("_Glossiness"))
                {
                    m.SetFloat("_Glossiness", gloss);
                }
                if (m.HasProperty("_Metallic"))
                {
                    m.SetFloat("_Metallic", metal);
                }
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return m;
            }
        }

        /// <summary>
        /// Parts named lower, teeth_lower, tongue, upper, teeth_upper and eye must all exist in the
        /// mesh data, or the dictionary lookup throws. The upper jaw, its teeth and the eye hang
        /// under LidPivot at layout.Hinge, so rotating that pivot moves them together.
        /// </summary>
        private static Transform BuildModel(Transform parent, DisguiseLayout layout)
        {
            Dictionary<string, Part> parts = LoadMeshes(Resource.Embedded(layout.MeshRes));
            Material[] mats = MakeMaterials(layout);

            GameObject model = new GameObject(ModelName(layout));
            model.transform.SetParent(parent, false);
            model.transform.localPosition = new Vector3(0f, -RigidbodyHeight, 0f);

            MakePart("Lower", parts["lower"], mats, model.transform, Vector3.zero);
            MakePart("TeethLower", parts["teeth_lower"], mats, model.transform, layout.TeethLowerPivot);
            Transform tongue = MakePart("Tongue", parts["tongue"], mats, model.transform, layout.TongueInPos);
            tongue.localRotation = Quaternion.Euler(layout.TongueInRotX, 0f, 0f);

            GameObject pivot = new GameObject("LidPivot");
            pivot.transform.SetParent(model.transform, false);
            pivot.transform.localPosition = layout.Hinge;
            MakePart("Upper", parts["upper"], mats, pivot.transform, Vector3.zero);
            MakePart("TeethUpper", parts["teeth_upper"], mats, pivot.transform, Vector3.zero);

            Transform eye = MakePart("Eye", parts["eye"], mats, pivot.transform, layout.EyeInLid);
            GameObject glow = new GameObject("EyeLight");
            glow.transform.SetParent(eye, false);
            glow.transform.localPosition = new Vector3(0f, -0.07f, 0f);
            // The eye light starts disabled with zero intensity; this builder never turns it on.
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 1.6f;
            light.intensity = 0f;
            light.color = new Color(1f, 0.68f, 0.22f);
            light.shadows = LightShadows.None;
            light.enabled = false;

            return model.transform;
        }

        /// <summary>
        /// Material ids are clamped to the array, so with four materials an id of 7 uses index 3
        /// and an id of -1 uses index 0.
        /// </summary>
        private static Transform MakePart(string name, Part part, Material[] mats, Transform parent, Vector3 localPos)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            Material[] slots = new Material[part.MatIds.Length];
            for (int i = 0; i < slots.Length; i++)
            {
                slots[i] = mats[Mathf.Clamp(part.MatIds[i], 0, mats.Length - 1)];
            }
            mr.sharedMaterials = slots;
            return go.transform;
        }
    }
}
