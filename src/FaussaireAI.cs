/*
 * Runs a mimic enemy that poses as a valuable prop until a player holds it long enough or hurts
 * it, then bites, hunts the player and settles back into its loot pose. Update calls MasterLogic
 * only on the master or in single player, while every client shows the fake price and animates
 * from the replicated state and target. State, target, disguise and one-shot effects travel as
 * Photon RPCs, and Send calls the effect handlers directly when offline. FixedUpdate adds leap air
 * control and an uprighting torque on the master. OnSpawn picks a weighted disguise and places the
 * body on a free NavMesh spot beside loot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace Faussaire
{
    /// <summary>
    /// There is one instance per spawned monster, kept in All from Awake until OnDestroy. Awake
    /// finds its parts by fixed child paths under the parent transform. If the model, lid, erb or
    /// pgo are missing, ready stays false and both Update and FixedUpdate return at once.
    /// </summary>
    public class FaussaireAI : MonoBehaviour
    {
        /// <summary>
        /// The int value of each member is what FaussaireStateRPC carries between clients, so
        /// changing the member order changes what a received number means. Revealed treats only
        /// Spawn and Disguised as hidden.
        /// </summary>
        public enum State
        {
            Spawn,
            Disguised,
            Reveal,
            Hunt,
            Recover,
            Stunned
        }

        // Scene references
        private Enemy enemy;
        private PhotonView photonView;
        private EnemyHealth health;
        private EnemyRigidbody erb;
        private PhysGrabObject pgo;
        private MapCustom mapCustom;
        private ValuableDiscoverCustom discover;
        private bool lootLookConfigured;
        private Transform model, lid, teethLower, teethUpper, tongue, eye;
        private Renderer teethLowerR, teethUpperR, eyeR;
        private Light eyeLight;
        private GameObject hurtGO;
        private HurtCollider hurt;
        private Transform deathFx;
        private Transform rotationT;
        private Renderer[] renderers;
        private MaterialPropertyBlock mpb;

        // State
        public State state = State.Spawn;
        /// <summary>
        /// ApplyState sets this on every transition. The first MasterLogic tick of the new state
        /// runs that state's entry block and clears it. It starts true so that Spawn arms its timer
        /// on the very first tick.
        /// </summary>
        private bool stateImpulse = true;
        /// <summary>
        /// One countdown is shared by every state, and its length depends on the state: Spawn 1 s,
        /// Reveal 0.8 s, Hunt the configured duration, Recover 1.4 s.
        /// </summary>
        private float stateTimer;
        private PlayerAvatar target;
        /// <summary>
        /// Counts the seconds the disguised body has been held. After a release it drains at twice
        /// real time, so a 0.5 s hold followed by 0.2 s free leaves 0.1 s.
        /// </summary>
        private float grabTime;
        /// <summary>
        /// Bite sets this to 1.1 s and the top of MasterLogic counts it down. Close-range bites and
        /// carrier bites in Hunt both wait until it reaches zero.
        /// </summary>
        private float biteCooldown;
        /// <summary>
        /// HuntTick rechecks its target, line of sight and destination only when this runs out,
        /// which is every 0.2 s.
        /// </summary>
        private float retargetTimer;
        /// <summary>
        /// Random delay of 9 to 18 s between idle twitches while disguised.
        /// </summary>
        private float twitchTimer;
        /// <summary>
        /// While disguised, the gap between agent-to-body drift checks, 0.25 s apart.
        /// </summary>
        private float warpTimer;
        private bool revealBiteDone;
        private const float FootOffset = 0.155f; // half the collider height
        /// <summary>
        /// Delay before another leap may be planned: 1.3 s after a leap toward the target, 0.9 s
        /// after a climb, and 0.5 s after an obstacle proved too tall.
        /// </summary>
        private float leapCooldown;
        /// <summary>
        /// Grows while the body is wedged and decays at twice that rate otherwise. ObstacleTick
        /// fires a climb leap once it passes 0.3 s.
        /// </summary>
        private float blockedTimer;
        /// <summary>
        /// Time spent in the current Hunt. No leap is planned during its first 0.6 s.
        /// </summary>
        private float huntElapsed;
        private int leapPhase; // 0 none, 1 clearing an obstacle, 2 landing past it
        private Vector3 leapDir;
        /// <summary>
        /// StartLeap records the plan and LeapFixed reads it. The start position is used for the
        /// flat distance covered so far. The clear and land heights are world Y values at the feet.
        /// The reach is the planned horizontal distance. The timer is a hard cap, and the elapsed
        /// time lets the landing check ignore the first 0.2 s.
        /// </summary>
        private Vector3 leapStartPos;
        private float leapClearY;
        private float leapLandY;
        private float leapReach;
        private float leapTimer;
        private float leapElapsed;

        /// <summary>
        /// Set once in Awake from the hierarchy check. Update and FixedUpdate return early while it
        /// is false.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Seconds accumulated in Update while ready. It is the phase of every sine used by the
        /// breathing, chewing, tongue sway and stun rattle.
        /// </summary>
        private float t;

        // Animation state
        private float lidAngle, teethS, tongueOut, eyeOpen, lightI;
        /// <summary>
        /// One-shot countdowns set by the RPC handlers and OnHurt, at 0.32, 0.4, 0.18 and 0.6 s.
        /// Animate and AnimateBody run them down and map the remaining fraction onto a curve.
        /// </summary>
        private float biteAnim, twitchAnim, hurtFlash, leapAnim;
        private Quaternion eyeRot = Quaternion.identity;

        // Body dynamics
        private Vector3 lastBodyPos;
        /// <summary>
        /// bodySpeed is the smoothed horizontal speed measured from frame-to-frame displacement.
        /// hopP is the 0-1 phase of the current hop, and landSquash is the remaining time of the
        /// landing squash.
        /// </summary>
        private float bodySpeed, hopP, landSquash;
        private bool hopping;

        /// <summary>
        /// Shared by every instance. Each RayBlocked call reads at most 12 hits from it.
        /// </summary>
        private static readonly RaycastHit[] rayBuf = new RaycastHit[12];
        /// <summary>
        /// Resolved on first use, with -1 standing for "not yet resolved". RayBlocked and
        /// TryFindLootSpot both use it.
        /// </summary>
        private static int obstacleMask = -1;

        /// <summary>
        /// Registry of live instances. Existing purges destroyed entries before reading from it.
        /// </summary>
        internal static readonly List<FaussaireAI> All = new List<FaussaireAI>();

        // Frame on which the disguised body was last held locally
        private static int lastDisguisedGrabFrame = -100;
        /// <summary>
        /// True on the frame LocalLogic saw a local grab of the disguised body and on the frame
        /// after. The -100 start keeps it false until the first grab.
        /// </summary>
        public static bool HideEnemyNameNow => Time.frameCount - lastDisguisedGrabFrame <= 1;

        // ----------------------------------------------------------------
        // Setup
        // ----------------------------------------------------------------

        private static int losMask = -1;

        // Disguise models, owned by PrefabBuilder (see DisguiseLayout)
        private Transform[] models;
        /// <summary>
        /// Starts at -1 so that the first BindModel(0) in Awake does not hit the "already bound"
        /// early return.
        /// </summary>
        private int disguise = -1;
        private DisguiseLayout layout;

        /// <summary>
        /// Uses the active model's own sound when its layout has one, otherwise the shared one.
        /// </summary>
        private Sound Clink => layout != null && layout.Clink != null ? layout.Clink : Sounds.Clink;
        private Sound Shatter => layout != null && layout.Shatter != null ? layout.Shatter : Sounds.Shatter;
        private Transform capT;
        private CapsuleCollider capsule;
        /// <summary>
        /// The price shown to a player holding the disguise. It is recomputed per model from
        /// baseFake.
        /// </summary>
        private int fakeValue;
        /// <summary>
        /// Stays 0 until Start rolls it. BindModel reads that 0 to skip repricing during the Awake
        /// bind.
        /// </summary>
        private int baseFake;
        /// <summary>
        /// Set while the red hurt tint is on the renderers, so the property blocks are cleared
        /// exactly once when the flash ends.
        /// </summary>
        private bool flashApplied;

        private void Awake()
        {
            enemy = GetComponent<Enemy>();
            OrbRescue.Attach(enemy);
            photonView = GetComponent<PhotonView>();
            health = GetComponent<EnemyHealth>();

            // The enemy object sits under a root whose children hold the physics body and the
            // visuals. The death effect is looked up one level higher still.
            Transform root = transform.parent;
            erb = root.Find("Rigidbody").GetComponent<EnemyRigidbody>();
            pgo = erb.GetComponent<PhysGrabObject>();
            mapCustom = erb.GetComponent<MapCustom>();
            discover = erb.GetComponent<ValuableDiscoverCustom>();
            DisguiseLayout.Init();

            // Visual models, one per disguise
            Transform group = root.Find("[VISUALS]/FaussaireModels");
            // This array is parallel to DisguiseLayout.All. An entry stays null when the model
            // group or a named model is missing, and BindModel treats a null entry as index 0.
            models = new Transform[DisguiseLayout.All.Length];
            for (int i = 0; i < models.Length && group; i++)
                models[i] = group.Find(PrefabBuilder.ModelName(DisguiseLayout.All[i]));

            // Body collider, refitted per model in BindModel
            capT = erb.transform.Find("Semi Capsule Collider");
            capsule = capT ? capT.GetComponent<CapsuleCollider>() : null;

            // There is a single hurt collider, taken from the first model. BindModel re-parents it
            // under whichever model becomes active.
            Transform hurtT0 = models[0] ? models[0].Find("Hurt Collider") : null;
            if (hurtT0)
            {
                hurtGO = hurtT0.gameObject;
                hurt = hurtT0.GetComponent<HurtCollider>();
            }
            // This runs after capsule and hurtGO are found, because binding refits both of them to
            // model 0.
            BindModel(0);
            deathFx = root.parent.Find("Other/Death Effect");

            // Body-dynamics referential
            rotationT = transform.Find("Move Offset/Back Away Offset/Rotation");

            mpb = new MaterialPropertyBlock();

            EnemyStateSpawn spawn = GetComponent<EnemyStateSpawn>();
            if (spawn)
                spawn.OnSpawn.AddListener(OnSpawn);

            if (health)
            {
                health.onHurt.AddListener(OnHurt);
                health.onDeath.AddListener(OnDeath);
            }

            // The animation code reads model and lid every frame, and the master logic reads erb
            // and pgo. Without them the behaviour stays off instead of failing on each frame.
            ready = model && lid && erb && pgo;
            if (!ready)
                Plugin.Log.LogError("FaussaireAI: hierarchy incomplete, behaviour disabled.");

            // Added after the ready check, so a disabled instance still shows up in All and in
            // Existing.
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        /// <summary>
        /// The first live instance, or null when there is none.
        /// </summary>
        internal static FaussaireAI Existing()
        {
            // A destroyed Unity object compares equal to null. Purging those entries first means
            // All[0] is a live instance.
            All.RemoveAll(a => a == null);
            return All.Count > 0 ? All[0] : null;
        }

        private void Start()
        {
            // Fake price, seeded by the view id, rounded to steps of 50
            int id = photonView ? photonView.ViewID : GetInstanceID();
            // Seeding from the Photon view id makes every client roll the same base price for the
            // same monster without sending it. Min and max are reordered in case the config sets
            // them backwards.
            int lo = Mathf.Min(Plugin.CfgFakeValueMin.Value, Plugin.CfgFakeValueMax.Value);
            int hi = Mathf.Max(Plugin.CfgFakeValueMin.Value, Plugin.CfgFakeValueMax.Value);
            System.Random r = new System.Random(id * 7919 + 17);
            baseFake = Mathf.RoundToInt(Mathf.Lerp(lo, hi, (float)r.NextDouble()));

            // The price factor is applied, then the result is rounded to a multiple of 50. For
            // example, base 1234 with factor 1.5 gives 1851 / 50 = 37.02, which rounds to 37, so
            // the price is 1850.
            fakeValue = Mathf.RoundToInt(baseFake * (layout != null ? layout.PriceFactor : 1f) / 50f) * 50;
            ResetVisuals();
        }

        /// <summary>
        /// Re-enabling clears the discover flag and re-syncs the checklist tag with the current
        /// state. OnDisable sets the flag instead.
        /// </summary>
        private void OnEnable()
        {
            ResetVisuals();
            SetLootVisible(true);
            SetMonsterTag(Revealed(state));
        }

        private void OnDisable()
        {
            SetLootVisible(false);
        }

        /// <summary>
        ///   True while the monster shows itself (neither spawning nor disguised); the
        ///   EnemyChecklist tag on the EnemyParent follows this.
        /// </summary>
        private static bool Revealed(State s)
        {
            // Spawn counts as hidden too, so a freshly spawned body carries no checklist tag until
            // it reveals itself.
            return s != State.Disguised && s != State.Spawn;
        }

        private void SetMonsterTag(bool on)
        {
            // Adds an EnemyChecklist to the EnemyParent when on is true and none exists, and
            // destroys it when on is false and one exists. A repeated call with the same value
            // does nothing.
            if (!enemy || !enemy.EnemyParent)
                return;
            GameObject p = enemy.EnemyParent.gameObject;
            EnemyChecklist tag = p.GetComponent<EnemyChecklist>();
            if (on && !tag)
                p.AddComponent<EnemyChecklist>();
            else if (!on && tag)
                UnityEngine.Object.Destroy(tag);
        }

        /// <summary>
        ///     Gives the loot prop the same graphics as vanilla valuables: map blip (white square
        ///     with corners) and the blue corner marks that stay on seen but not stolen props.
        /// </summary>
        private void ConfigureLootLook()
        {
            // Update calls this every frame until both singletons exist. The flag is set before
            // the copy, so if the copy throws, the warning is logged once and the copy is not
            // retried.
            if (Map.Instance == null || ValuableDiscover.instance == null)
                return;
            lootLookConfigured = true;
            try
            {
                // The map blip takes its sprite and colour from the map's valuable template.
                if (mapCustom && Map.Instance.ValuableObject)
                {
                    MapValuable mv = Map.Instance.ValuableObject.GetComponent<MapValuable>();
                    if (mv)
                    {
                        mapCustom.sprite = mv.spriteSmall;
                        if (mv.spriteRenderer)
                            mapCustom.color = mv.spriteRenderer.color;
                    }
                }

                // The discover corner marks take their colours and wait time from the graphic
                // prefab's component.
                if (discover && ValuableDiscover.instance.graphicPrefab)
                {
                    ValuableDiscoverGraphic dg =
                        ValuableDiscover.instance.graphicPrefab.GetComponent<ValuableDiscoverGraphic>();
                    if (dg)
                    {
                        discover.colorCorner = dg.colorDiscoverCorner;
                        discover.colorMiddle = dg.colorDiscoverMiddle;
                        discover.waitTime = dg.waitTime;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Faussaire: could not copy the loot look: " + e.Message);
            }
        }

        private void SetLootVisible(bool disguised)
        {
            if (!discover)
                return;
            // With true, the discovered flag is cleared. With false, it is set and the map blip is
            // hidden. ApplyState passes true only when returning to Disguised or Spawn from a
            // revealed state.
            if (disguised)
                discover.discovered = false;
            else
            {
                discover.discovered = true;
                if (mapCustom)
                    mapCustom.Hide();
            }
        }

        private void BindModel(int d)
        {
            // An out-of-range index or a missing model falls back to 0. Binding the index that is
            // already active returns at once, so repeated picks and RPC echoes cost nothing.
            if (models == null || d < 0 || d >= models.Length || !models[d])
                d = 0;
            if (d == disguise)
                return;
            disguise = d;
            layout = DisguiseLayout.All[d];
            // Only the chosen model stays active, so each frame exactly one disguise is drawn.
            for (int i = 0; i < models.Length; i++)
                if (models[i])
                    models[i].gameObject.SetActive(i == d);
            // Animate uses these children every frame: LidPivot, TeethLower and Tongue under the
            // model, and TeethUpper and Eye under the lid.
            model = models[d];
            lid = model.Find("LidPivot");
            teethLower = model.Find("TeethLower");
            teethUpper = lid.Find("TeethUpper");
            tongue = model.Find("Tongue");
            eye = lid.Find("Eye");
            teethLowerR = teethLower.GetComponent<Renderer>();
            teethUpperR = teethUpper.GetComponent<Renderer>();
            eyeR = eye.GetComponent<Renderer>();
            eyeLight = eye.GetComponentInChildren<Light>(true);
            // The hurt box is per model (jaw span and mouth depth), parented under it
            if (hurtGO)
            {
                // Parenting with worldPositionStays false lets the layout's local position and
                // scale place the hurt box inside this model's mouth.
                hurtGO.transform.SetParent(model, false);
                hurtGO.transform.localPosition = layout.HurtPos;
                hurtGO.transform.localRotation = Quaternion.identity;
                hurtGO.transform.localScale = layout.HurtScale;
            }
            // The body collider, refitted per model, its bottom at the feet
            if (capsule)
            {
                // The height is kept to at least the diameter. Raising the collider by half its
                // height minus FootOffset puts its bottom at -FootOffset. For example, a height of
                // 0.4 places it at 0.045.
                float h = Mathf.Max(layout.ColliderHeight, 2f * layout.ColliderRadius);
                capsule.radius = layout.ColliderRadius;
                capsule.height = h;
                capsule.center = Vector3.zero;
                // Direction 1 is Unity's Y axis for a capsule, so the capsule stands upright.
                capsule.direction = 1;
                capT.localPosition = new Vector3(0f, -FootOffset + h * 0.5f, 0f);
            }
            // Includes inactive children, so that the hurt flash tints every part of this model.
            renderers = model.GetComponentsInChildren<Renderer>(true);
            // Each model's fake price: the same roll, scaled by its price factor (50 steps)
            if (baseFake > 0)
                fakeValue = Mathf.RoundToInt(baseFake * layout.PriceFactor / 50f) * 50;
            // A new model starts closed, with its teeth and eye renderers hidden, so it never
            // appears with the previous model's open pose.
            lidAngle = teethS = tongueOut = eyeOpen = lightI = 0f;
            if (teethLowerR)
            {
                teethLowerR.enabled = false;
                teethUpperR.enabled = false;
            }

            if (eyeR)
                eyeR.enabled = false;
        }

        private void SetDisguise(int d)
        {
            // Master side: the model is bound locally first, then the index is sent to the others.
            // Their BindModel applies the same fallback.
            BindModel(d);
            Plugin.Log.LogInfo($"[Faussaire] Disguised as a {layout.Key} (fake price {fakeValue} $).");
            if (GameManager.Multiplayer())
                photonView.RPC(nameof(FaussaireDisguiseRPC), RpcTarget.Others, disguise);
        }

        [PunRPC]
        private void FaussaireDisguiseRPC(int d, PhotonMessageInfo info = default)
        {
            // Only continues when the gate check passes. On the receiving side it just rebinds,
            // without logging or sending again.
            if (!SemiFunc.MasterOnlyRPC(info))
                return;
            BindModel(d);
        }

        private void ResetVisuals()
        {
            // Clears the animation, leap and hop state. Recording the current body position as the
            // speed baseline stops a teleport from reading as a speed spike on the next frame.
            lidAngle = teethS = tongueOut = eyeOpen = lightI = 0f;
            biteAnim = twitchAnim = hurtFlash = leapAnim = 0f;
            leapPhase = 0;
            blockedTimer = 0f;
            hopP = landSquash = bodySpeed = 0f;
            hopping = false;
            if (erb)
                lastBodyPos = erb.transform.position;

            // The hurt box is forced off, since a bite window may have been running when the reset
            // came.
            if (hurtGO)
                hurtGO.SetActive(false);
        }

        // ----------------------------------------------------------------
        // Per-frame
        // ----------------------------------------------------------------

        private void Update()
        {
            if (!ready)
                return;
            float dt = Time.deltaTime;
            t += dt;

            // Keeps trying each frame, because the map and discover singletons may not exist yet
            // when the monster spawns.
            if (!lootLookConfigured)
                ConfigureLootLook();

            // Only the master, or a single-player game, advances the state machine. Other clients
            // animate from the state and target they receive by RPC.
            if (SemiFunc.IsMasterClientOrSingleplayer())
                MasterLogic(dt);
            LocalLogic();
            Animate(dt);
        }

        // ------------------------------- master -------------------------------

        private void MasterLogic(float dt)
        {
            if (biteCooldown > 0f)
                biteCooldown -= dt;

            // A stun overrides any state and is checked before the switch. The Stunned case itself
            // only waits for the stun to end.
            if (enemy.IsStunned() && state != State.Stunned)
                SetState(State.Stunned);

            FaceTarget(dt);

            switch (state)
            {
                case State.Spawn:
                    // Spawn waits 1 s before taking the loot pose.
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        stateTimer = 1f;
                    }

                    stateTimer -= dt;
                    if (stateTimer <= 0f)
                        SetState(State.Disguised);
                    break;

                case State.Disguised:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        grabTime = 0f;
                        // The first twitch comes 9 to 18 s after taking the pose, and the agent is
                        // snapped onto the body.
                        twitchTimer = UnityEngine.Random.Range(9f, 18f);
                        StopAgentHere();
                    }

                    // Standing still as loot
                    enemy.NavMeshAgent.Stop(0.2f);
                    // These are re-issued every frame with short windows, so the hold lapses
                    // within about 0.3 s once the state changes.
                    erb.DisableFollowPosition(0.3f, 5f);
                    erb.DisableFollowRotation(0.3f, 5f);
                    erb.WarpDisable(0.3f);
                    erb.DeactivateCustomGravity(0.3f);

                    // Keep the agent on the body
                    warpTimer -= dt;
                    if (warpTimer <= 0f)
                    {
                        warpTimer = 0.25f;
                        // A body pushed or carried more than 0.2 m away from the agent pulls the
                        // agent back onto it. The check runs every 0.25 s.
                        if (Vector3.Distance(enemy.NavMeshAgent.transform.position, erb.transform.position) >
                            0.2f)
                            StopAgentHere();
                    }

                    // The reveal comes once grabTime reaches the configured hold time, and the
                    // first player in the grabbing list becomes the target.
                    if (pgo.playerGrabbing.Count > 0)
                    {
                        grabTime += dt;
                        if (grabTime >= Plugin.CfgRevealGrabTime.Value)
                        {
                            target = pgo.playerGrabbing[0].playerAvatar;
                            SetState(State.Reveal);
                        }
                    }
                    else
                    {
                        grabTime = Mathf.Max(0f, grabTime - dt * 2f);
                    }

                    twitchTimer -= dt;
                    if (twitchTimer <= 0f)
                    {
                        twitchTimer = UnityEngine.Random.Range(9f, 18f);
                        Send(nameof(FaussaireTwitchRPC));
                    }

                    break;

                case State.Reveal:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        // Reveal lasts 0.8 s. The pull and the forced release happen on entry. A
                        // single bite comes once the timer drops below 0.35, that is about 0.45 s
                        // in, and then Hunt begins.
                        stateTimer = 0.8f;
                        revealBiteDone = false;
                        if (target)
                            Pull(target, Plugin.CfgPullForce.Value);
                        erb.GrabRelease(true, 0.6f);
                    }

                    stateTimer -= dt;
                    if (!revealBiteDone && stateTimer < 0.35f)
                    {
                        revealBiteDone = true;
                        Bite();
                    }

                    if (stateTimer <= 0f)
                        SetState(State.Hunt);
                    break;
                case State.Hunt:
                {
                    if (stateImpulse)
                    {
                        // Entry arms the hunt duration. A retargetTimer of zero makes the first
                        // HuntTick pick a target and path at once. unseenT is cleared here as well
                        // as on each sighting.
                        stateImpulse = false;
                        stateTimer = Plugin.CfgHuntDuration.Value;
                        retargetTimer = 0f;
                        huntElapsed = 0f;
                        unseenT = 0f;
                    }

                    HuntTick(dt);
                    break;
                }
                case State.Recover:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        // Recover clears the path and holds the agent for 1.4 s before the body
                        // becomes loot again.
                        stateTimer = 1.4f;
                        enemy.NavMeshAgent.ResetPath();
                    }

                    enemy.NavMeshAgent.Stop(0.2f);
                    stateTimer -= dt;
                    if (stateTimer <= 0f)
                        SetState(State.Disguised);
                    break;
                case State.Stunned:
                    // A stun always ends in Recover, never straight back in Hunt.
                    if (stateImpulse)
                        stateImpulse = false;
                    if (!enemy.IsStunned())
                        SetState(State.Recover);
                    break;
            }
        }

        private void HuntTick(float dt)
        {
            // The hunt duration runs out in Recover, whatever the target is doing.
            stateTimer -= dt;
            if (stateTimer <= 0f)
            {
                SetState(State.Recover);
                return;
            }

            // Grabbed while hunting: bite-pull the carrier
            if (pgo.playerGrabbing.Count > 0 && biteCooldown <= 0f)
            {
                // A player who grabs the hunting body is pulled at 60% of the reveal force and
                // forced to let go. The bite is gated by the same cooldown as the close-range
                // bite.
                target = pgo.playerGrabbing[0].playerAvatar;
                Pull(target, Plugin.CfgPullForce.Value * 0.6f);
                erb.GrabRelease(true, 0.4f);
                Bite();
            }

            // Leap planning runs every frame, ahead of the 0.2 s throttle below.
            ObstacleTick(dt);

            retargetTimer -= dt;
            if (retargetTimer > 0f)
                return;
            retargetTimer = 0.2f;

            // Keep the target, or pick the nearest player
            if (!ValidTarget(target))
            {
                // An invalid or lost target is replaced by the nearest player within 10 m. If
                // there is none, the monster goes to Recover. SetTarget broadcasts the new target
                // without changing state.
                PlayerAvatar n = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(10f, erb.transform.position);
                if (!ValidTarget(n))
                {
                    SetState(State.Recover);
                    return;
                }

                SetTarget(n);
            }

            // Flat distance ignores height. Beyond 15 m the hunt is abandoned.
            Vector3 toTarget = Vector3.ProjectOnPlane(target.transform.position - erb.transform.position,
                Vector3.up);

            if (toTarget.magnitude > 15f)
            {
                SetState(State.Recover);
                return;
            }
            // unseenT rises in 0.2 s steps because this code runs once per retarget interval, so
            // it approximates seconds spent out of sight. With CfgLoseSight at 2, ten failed
            // checks in a row end the hunt.
            if (SeesTarget(target))
                unseenT = 0f;
            else if ((unseenT += 0.2f) >= Plugin.CfgLoseSight.Value)
            {
                Plugin.Log.LogInfo($"[Faussaire] Lost {target.playerName} (hidden): pretends to be loot again.");
                SetState(State.Recover);
                return;
            }
            // The destination is refreshed every 0.2 s, and the agent's speed is overridden with
            // the configured hunt speed.
            enemy.NavMeshAgent.SetDestination(target.transform.position);
            enemy.NavMeshAgent.OverrideAgent(Plugin.CfgHuntSpeed.Value, 30f, 0.3f);

            // Bites come within 1.35 m on the flat. The impulse adds a short hop forward, 2.5
            // horizontally and 1.6 up.
            if (toTarget.magnitude < 1.35f && biteCooldown <= 0f)
            {
                Bite();
                // Small forward lunge for the snap
                if (erb.rb)
                    erb.rb.AddForce(toTarget.normalized * 2.5f + Vector3.up * 1.6f,
                        ForceMode.Impulse);
            }
        }

        /// <summary>Teeth-height line of sight from inside the mouth to the chest.</summary>
        private bool SeesTarget(PlayerAvatar p)
        {
            // Players, props and enemies are removed from the vision mask, so the target's own
            // body, items it carries and other enemies do not block the line.
            if (losMask == -1)
                losMask = SemiFunc.LayerMaskGetVisionObstruct() &
                          ~LayerMask.GetMask("Player", "PhysGrabObject", "Enemy");

            Vector3 from = erb.transform.position + Vector3.up * 0.35f;
            // A tumbling player is aimed at the tumble body. Otherwise the aim is 0.3 m up when
            // crawling, 0.6 m up when crouching and 1.1 m up when standing.
            Vector3 to = p.tumble && p.tumble.isTumbling
                ? p.tumble.transform.position
                : p.transform.position + Vector3.up * (p.isCrawling ? 0.3f : p.isCrouching ? 0.6f : 1.1f);

            // Within 2 m the target counts as seen without a ray, unless it is crawling.
            if (Vector3.Distance(from, to) < 2f && !p.isCrawling)
                return true;

            // Triggers are ignored, so only solid geometry between the two points hides the
            // target.
            return !Physics.Linecast(from, to, losMask, QueryTriggerInteraction.Ignore);
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        /// <summary>
        ///     Hunt navigation: when the target is close and the agent's path ends here, leap
        ///     toward the target; when the body is wedged while the agent pulls ahead, leap up over
        ///     whatever is in the way.
        /// </summary>
        private void ObstacleTick(float dt)
        {
            if (leapCooldown > 0f)
                leapCooldown -= dt;
            huntElapsed += dt;

            Rigidbody prb = erb.rb;
            // No new leap is planned during a leap, without a body or target, or while held.
            // Resetting blockedTimer here stops an old wedge from firing the moment these
            // conditions clear.
            if (leapPhase != 0 || !prb || !ValidTarget(target) || pgo.playerGrabbing.Count > 0)
            {
                blockedTimer = 0f;
                return;
            }

            Vector3 pos = prb.position;
            float footY = pos.y - FootOffset;
            Vector3 vel = prb.linearVelocity;
            float hSpeed = new Vector2(vel.x, vel.z).magnitude;
            Vector3 agentPos = enemy.NavMeshAgent.transform.position;

            // The direction the body is being pushed, and where the target is (flat)
            Vector3 push = Flat(agentPos - pos);
            Vector3 toTarget = Flat(target.transform.position - pos);
            float tDist = toTarget.magnitude;

            // The body is wedged when the agent is more than 0.6 m ahead on the flat, the body
            // moves slower than 0.6 m/s horizontally, and the target is still more than 1.4 m
            // away. Growth at dt and decay at 2·dt mean about 0.3 s of steady wedging is needed.
            bool blocked = push.magnitude > 0.6f && hSpeed < 0.6f && tDist > 1.4f;
            blockedTimer = blocked ? blockedTimer + dt : Mathf.Max(0f, blockedTimer - dt * 2f);

            // The cooldown and the first 0.6 s of a hunt block leaps, but the blocked timer above
            // keeps accumulating.
            if (leapCooldown > 0f || huntElapsed < 0.6f)
                return;
            // Never jump while airborne
            if (enemy.HasGrounded && enemy.Grounded && !enemy.Grounded.grounded)
                return;
            // Any vertical speed above 0.8 m/s means the body is rising or falling, so no leap is
            // planned.
            if (Mathf.Abs(vel.y) > 0.8f)
                return;

            NavMeshAgent a = enemy.NavMeshAgent.Agent;
            Vector3 dest = Flat(enemy.NavMeshAgent.GetDestination() - pos);
            // The target's height relative to the feet becomes the landing height of a leap toward
            // it.
            float dy = target.transform.position.y - footY;

            // Target close but the path ends here: leap toward it
            if (a && !a.pathPending && dest.magnitude < 1.0f && tDist > 1.3f && tDist < 4.5f && dy > -2f &&
                dy < 1.5f)
            {
                // This branch fires when the path ends within 1 m of the body and the target is
                // 1.3 to 4.5 m away, between 2 m below and 1.5 m above the feet. It probes up to
                // 0.45 m short of the target and leaps to land 0.6 m short. For example, at 3 m
                // the probe is 2.55 m (ClearHeight clamps it to 2.5) and the reach is 2.4 m.
                float top = ClearHeight(pos, toTarget, tDist - 0.45f);
                if (top >= 0f)
                {
                    StartLeap(toTarget, top, dy, tDist - 0.6f);
                    leapCooldown = 1.3f;
                    return;
                }
            }
            // Wedged while the agent pulls ahead: leap over what is in the way
            if (blockedTimer > 0.3f)
            {
                // The leap follows the agent's pull unless that is under 0.2 m (square 0.04), in
                // which case it heads for the target.
                Vector3 dir = push.sqrMagnitude > 0.04f ? push : toTarget;
                // The agent's height above the feet serves as both the landing height and a floor
                // for the apex. The reach is the agent's lead, held to 0.8 to 1.6 m.
                float obstY = Mathf.Max(0f, agentPos.y - footY);
                float top = ClearHeight(pos, dir, 0.9f);
                if (top >= 0f)
                {
                    StartLeap(dir, Mathf.Max(top, obstY), obstY, Mathf.Clamp(push.magnitude, 0.8f, 1.6f));
                    leapCooldown = 0.9f;
                }
                else
                {
                    // The obstacle rises above every probe, so the wedge timer is dropped and
                    // another try comes after 0.5 s.
                    blockedTimer = 0f;
                    leapCooldown = 0.5f;
                }
            }
        }

        /// <summary>
        ///     Top edge of the lowest obstacle band ahead, 0 when nothing is ahead, or -1 when the
        ///     band reaches above the highest probe
        /// </summary>
        private float ClearHeight(Vector3 body, Vector3 dir, float dist)
        {
            // The probe distance is held to 0.4 to 2.5 m and the direction is flattened, so the
            // rays run level.
            dist = Mathf.Clamp(dist, 0.4f, 2.5f);
            dir = Flat(dir).normalized;

            // Scan upward from just above the feet
            Vector3 feet = new Vector3(body.x, body.y - FootOffset, body.z);
            bool inBand = false;
            for (int i = 0; i <= 8; i++)
            {
                // Nine rays sit at 0.08 + 0.2·i m above the feet, from 0.08 to 1.68 m. The first
                // blocked run that is followed by a free ray returns the free ray's height minus
                // 0.1. For example, rays at 0.08 and 0.28 blocked and 0.48 free give 0.38. A free
                // ray below a band does not end the scan, so a gap under an overhang is passed
                // over.
                float h = 0.08f + i * 0.2f;
                if (RayBlocked(feet + Vector3.up * h, dir, dist))
                    inBand = true;
                else if (inBand)
                    return h - 0.1f; // top edge of the band
            }

            // The result is -1 when the last ray is still blocked, and 0 when no ray hit anything.
            return inBand ? -1f : 0f;
        }

        /// <summary>Wall/prop raycast that never hits the monster's own body</summary>
        private bool RayBlocked(Vector3 origin, Vector3 dir, float dist)
        {
            if (obstacleMask == -1)
                obstacleMask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart",
                    "PhysGrabObjectHinge", "StaticGrabObject");

            // Hits on the monster's own rigidbody are skipped, and any other collider among the
            // buffered hits counts as blocked.
            int n = Physics.RaycastNonAlloc(origin, dir, rayBuf, dist, obstacleMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = rayBuf[i].collider;
                if (c && c.attachedRigidbody != erb.rb)
                    return true;
            }

            return false;
        }

        /// <summary>
        ///     The acceleration the body actually falls at: the physics gravity plus the
        ///     EnemyRigidbody's custom gravity (per unit mass) while it is active
        /// </summary>
        private float EffectiveGravity(Rigidbody rb)
        {
            // Custom gravity is a force, so dividing it by the mass gives an acceleration. For
            // example, a custom gravity of 20 on a 2 kg body adds 10, for 19.81 in total. The
            // floor of 1 keeps the later divisions by gravity finite.
            float g = -Physics.gravity.y;
            if (erb.gravity && erb.customGravity > 0f && rb.useGravity)
                g += erb.customGravity / Mathf.Max(0.1f, rb.mass);
            return Mathf.Max(1f, g);
        }

        private void StartLeap(Vector3 dir, float clearTop, float landDy, float reach)
        {
            Rigidbody rb = erb.rb;
            // Measure the real fall acceleration (includes the rigidbody's custom gravity) so the
            // launch velocity makes good on the planned arc instead of overshooting it
            float gravity = EffectiveGravity(rb);
            float footY = rb.position.y - FootOffset;

            // Apex comfortably over the obstacle and the landing
            float apexH = Mathf.Clamp(Mathf.Max(clearTop + 0.25f, landDy + 0.3f), 0.4f, 1.7f);
            // The launch speed reaches the apex exactly, from v² = 2gh. The total time is the rise
            // plus the fall from the apex down to the landing height, with that drop taken as at
            // least 0.05 m.
            float vyUp = Mathf.Sqrt(2f * gravity * apexH); // launch speed
            float tMid = vyUp / gravity; // time to apex
            float tTotal = tMid + Mathf.Sqrt(2f * Mathf.Max(0.05f, apexH - landDy) / gravity);

            reach = Mathf.Max(0.5f, reach);
            leapDir = Flat(dir).normalized;
            leapStartPos = rb.position;
            leapClearY = footY + clearTop + 0.12f;
            leapLandY = footY + landDy;
            leapReach = reach;
            leapElapsed = 0f;
            // The hard cap gives LeapFixed 0.4 s past the planned flight before it ends the leap
            // regardless.
            leapTimer = tTotal + 0.4f; // hard cap

            // With an obstacle, the forward speed is cut to a quarter so the body climbs nearly
            // straight up, and LeapFixed adds the glide after the top. For example, with g 9.81,
            // clearTop 0.38 and landDy 0, the apex is 0.63 m, vyUp is about 3.52, tTotal about
            // 0.72 s, and reach 1.2 gives 1.67 m/s, cut to about 0.42.
            bool needsClear = clearTop > 0.05f;
            leapPhase = needsClear ? 1 : 2; // flat hop = one straight air-control glide
            float vFwd = Mathf.Clamp(reach / tTotal, 0.8f, 5f) * (needsClear ? 0.25f : 1f);
            rb.linearVelocity = leapDir * vFwd + Vector3.up * vyUp;

            // Let the physics carry it: the controller would pull it straight back down
            erb.DisableFollowPosition(tTotal + 0.15f, 10f);
            erb.WarpDisable(tTotal + 0.5f);
            if (enemy.HasJump && enemy.Jump)
                enemy.Jump.StuckDisable(tTotal + 0.5f);
            enemy.StuckCount = 0;
            blockedTimer = 0f;

            // The leap's stretch and sound are sent as an RPC, so every client shows them.
            Send(nameof(FaussaireLeapRPC));
            Plugin.Log.LogDebug(
                $"[Faussaire] leap: obstacle {clearTop:0.00} m, land {landDy:0.00} m, reach {reach:0.00} m, apex {apexH:0.00} m");
        }

        /// <summary>
        ///     Mid-leap air control: while clearing an obstacle the body climbs with little forward
        ///     speed; once it is over the top (or stops rising) it glides forward to cover the rest
        ///     of the planned reach by the time it lands
        /// </summary>
        private void LeapFixed(Rigidbody rb, float dt)
        {
            // FixedUpdate calls this on each physics step while a leap is running.
            leapTimer -= dt;
            leapElapsed += dt;

            Vector3 v = rb.linearVelocity;
            float footY = rb.position.y - FootOffset;

            // Switch to the glide once the feet are above the obstacle's top or the rise is over
            if (leapPhase == 1 && (footY >= leapClearY || v.y <= 0.3f))
            {
                leapPhase = 2;
                float gravity = EffectiveGravity(rb);
                float aboveLand = Mathf.Max(0f, footY - leapLandY);
                // This is the time to fall from the current height to the landing height, given
                // the current vertical speed. Solving h = v·t + g·t²/2 gives (v + sqrt(v² + 2gh))
                // / g. For example, v.y 0.3 at 0.5 m above the landing with g 9.81 gives about
                // 0.35 s.
                float tDown = (v.y + Mathf.Sqrt(Mathf.Max(0f, v.y * v.y + 2f * gravity * aboveLand))) / gravity;
                // Distance covered so far, on the XZ plane only
                float walked = Flat(rb.position - leapStartPos).magnitude;
                // The forward speed covers the remaining reach in that time, using at least 0.35 m
                // and 0.15 s, held to 1 to 5 m/s. For example, reach 1.2 with 0.3 m covered and
                // 0.35 s left gives about 2.57 m/s. The vertical speed is kept as it is.
                float vFwd = Mathf.Clamp(Mathf.Max(0.35f, leapReach - walked) / Mathf.Max(0.15f, tDown), 1f,
                    5f);
                rb.linearVelocity = leapDir * vFwd + Vector3.up * v.y;
            }

            // A body without a ground check counts as grounded. The leap ends on the time cap, or
            // when the body is grounded after 0.2 s and no longer rising faster than 0.1 m/s.
            bool grounded = !enemy.HasGrounded || !enemy.Grounded || enemy.Grounded.grounded;
            if (leapTimer <= 0f || (leapElapsed > 0.2f && grounded && v.y <= 0.1f))
                leapPhase = 0;
        }

        /// <summary>Smooth torso turning toward the target during Reveal/Hunt</summary>
        private void FaceTarget(float dt)
        {
            // Turns only the rotation offset transform, not the rigidbody. The 1 - exp(-speed·dt)
            // factor keeps the turn independent of frame rate: at speed 10 and 60 fps, each frame
            // covers about 15% of the remaining angle.
            if (!rotationT || !target || (state != State.Reveal && state != State.Hunt))
                return;
            Vector3 dir = Vector3.ProjectOnPlane(target.transform.position - erb.transform.position,
                Vector3.up);
            if (dir.sqrMagnitude < 0.01f)
                return;
            Quaternion desired = Quaternion.LookRotation(dir.normalized, Vector3.up);
            float speed = state == State.Reveal ? 25f : 10f;
            rotationT.rotation = Quaternion.Slerp(rotationT.rotation, desired, 1f - Mathf.Exp(-speed * dt));
        }

        private static bool ValidTarget(PlayerAvatar p)
        {
            // Disabled and dead players are rejected, as well as null and destroyed ones.
            return p != null && !p.isDisabled && !p.deadSet;
        }

        private void StopAgentHere()
        {
            // Puts the agent exactly on the body and clears its path, so it does not tug the body
            // toward an old destination.
            enemy.NavMeshAgent.Warp(erb.transform.position, false);
            enemy.NavMeshAgent.ResetPath();
        }

        private void Pull(PlayerAvatar p, float force)
        {
            if (!p || force <= 0f)
                return;
            // The impulse points from the player to the body, flattened, with a fifth of the force
            // added upward. For example, force 10 gives 10 toward the body and 2 up.
            Vector3 dir = Vector3.ProjectOnPlane(erb.transform.position - p.transform.position,
                Vector3.up).normalized;
            p.ForceImpulse(dir * force + Vector3.up * force * 0.2f);
        }

        private void Bite()
        {
            // The cooldown is set on the master only. The animation and the hurt window come from
            // the RPC on every client.
            biteCooldown = 1.1f;
            Send(nameof(FaussaireBiteRPC));
        }

        private void SetState(State s)
        {
            // A repeat of the current state is ignored. Otherwise the state is applied locally,
            // then sent to the others with the target's view id, or -1 when there is none.
            if (s == state)
                return;
            ApplyState(s, target);
            if (GameManager.Multiplayer())
                photonView.RPC(nameof(FaussaireStateRPC), RpcTarget.Others, (int) s,
                    target ? target.photonView.ViewID : -1);
        }

        /// <summary>
        /// Reuses the state RPC. A receiver already in that state only swaps the target, with no
        /// entry block or sounds.
        /// </summary>
        private void SetTarget(PlayerAvatar p)
        {
            target = p;
            if (GameManager.Multiplayer())
                photonView.RPC(nameof(FaussaireStateRPC), RpcTarget.Others, (int) state,
                    p ? p.photonView.ViewID : -1);
        }

        private void Send(string rpc)
        {
            // Online, RpcTarget.All runs the handler on every client, this one included. Offline,
            // only the three listed handlers are called directly, and any other name does nothing.
            if (GameManager.Multiplayer())
                photonView.RPC(rpc, RpcTarget.All);
            else
            {
                switch (rpc)
                {
                    case nameof(FaussaireBiteRPC):
                        FaussaireBiteRPC();
                        break;
                    case nameof(FaussaireTwitchRPC):
                        FaussaireTwitchRPC();
                        break;
                    case nameof(FaussaireLeapRPC):
                        FaussaireLeapRPC();
                        break;
                }
            }
        }

        [PunRPC]
        private void FaussaireLeapRPC(PhotonMessageInfo info = default)
        {
            // Purely cosmetic: the stretch countdown and a quieter clink.
            if (!SemiFunc.MasterOnlyRPC(info))
                return;
            leapAnim = 0.6f;
            Sounds.Play(Clink, erb.transform.position, 0.6f);
        }

        [PunRPC]
        private void FaussaireStateRPC(int s, int targetViewID, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info))
                return;
            // A view id of -1, or one that finds no view, leaves the target null.
            PlayerAvatar p = null;
            if (targetViewID >= 0)
            {
                PhotonView pv = PhotonView.Find(targetViewID);
                if (pv)
                    p = pv.GetComponent<PlayerAvatar>();
            }

            // Staying in the same state only updates the target, so the entry block does not
            // re-arm and no sounds play again.
            if (s == (int) state)
            {
                target = p;
                return;
            }

            ApplyState((State) s, p);
        }

        private void ApplyState(State s, PlayerAvatar p)
        {
            State prev = state;
            state = s;
            target = p;
            // Arms the entry block of the new state. The countdown sits at 0 until that block sets
            // its own value.
            stateImpulse = true;
            stateTimer = 0f;
            Vector3 pos = erb ? erb.transform.position : transform.position;

            // Only the master logs transitions, so clients applying the RPC stay quiet.
            if (SemiFunc.IsMasterClientOrSingleplayer())
                Plugin.Log.LogInfo($"[Faussaire] {prev} -> {s}" +
                                   (p ? $" (target: {p.playerName})" : ""));

            // Loot look follows the disguise
            if (s == State.Disguised || s == State.Spawn)
            {
                // The loot look is restored only when coming from a revealed state, so Spawn to
                // Disguised does not reset it again.
                if (prev != State.Disguised && prev != State.Spawn)
                    SetLootVisible(true);
            }
            else
            {
                SetLootVisible(false);
            }
            SetMonsterTag(Revealed(s));

            // Leaving Hunt drops any leap in progress, so LeapFixed stops steering.
            if (s != State.Hunt)
                leapPhase = 0;

            switch (s)
            {
                case State.Reveal:
                    Sounds.Play(Sounds.Reveal, pos);
                    Sounds.Play(Sounds.TongueOut, pos, 0.8f);
                    break;
                // Tongue-in plays only after a Hunt or Reveal, and the settling clink only when
                // Recover hands back to Disguised.
                case State.Recover when prev == State.Hunt || prev == State.Reveal:
                    Sounds.Play(Sounds.TongueIn, pos, 0.8f);
                    break;
                case State.Disguised when prev == State.Recover:
                    Sounds.Play(Clink, pos, 0.7f);
                    break;
                case State.Stunned:
                    Sounds.Play(Sounds.Stun, pos);
                    break;
            }
        }

        [PunRPC]
        private void FaussaireBiteRPC(PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info))
                return;
            // A 0.32 s snap on the lid, keyed in Animate.
            biteAnim = 0.32f;
            Sounds.Play(Sounds.Bite, erb.transform.position);
            if (hurtGO)
                StartCoroutine(BiteWindow());
        }

        [PunRPC]
        private void FaussaireTwitchRPC(PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info))
                return;
            twitchAnim = 0.4f;
            Sounds.Play(Clink, erb.transform.position, 0.55f);
        }

        private IEnumerator BiteWindow()
        {
            // The hurt box opens 0.07 s after the bite starts and stays open for 0.22 s. Its
            // damage is read again from the config at each bite.
            yield return new WaitForSeconds(0.07f);
            if (hurt)
                hurt.playerDamage = Plugin.CfgBiteDamage.Value;
            hurtGO.SetActive(true);
            yield return new WaitForSeconds(0.22f);
            hurtGO.SetActive(false);
        }

        /// <summary>
        ///     EnemyStateSpawn entered Spawn on every client. The master picks a disguise and places
        ///     the body next to loot, or at a level spawn point as a fallback
        /// </summary>
        private void OnSpawn()
        {
            // Every client resets its visuals. Choosing the disguise and the position is left to
            // the master.
            ResetVisuals();
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return;
            // A debug or bonus placement keeps its position
            bool moved = Time.time < SkipTeleportUntil;
            // A placement uses the skip window only once. Only a body DebugBring spawned keeps the
            // disguise it chose; every other spawn picks a weighted one.
            if (!keepDisguise)
                SetDisguise(DisguiseLayout.Pick(disguiseRng));
            // The flag is used up by this spawn, so the next spawn picks a weighted disguise
            // again.
            keepDisguise = false;
            if (moved)
                SkipTeleportUntil = 0f;
            // Positions are tried in order: a debug placement keeps its spot, then a free spot
            // beside loot, then the level's own spawn. If all three fail, spot stays null and the
            // state is left as it is.
            string spot = moved ? "placed" : null;
            if (spot == null && TryFindLootSpot(Plugin.MinPlayerDistance, out Vector3 lootPos, out Quaternion _))
            {
                enemy.EnemyTeleported(lootPos);
                spot = "next to loot";
            }

            if (spot == null && SemiFunc.EnemySpawn(enemy))
                spot = "level point";

            if (spot != null)
            {
                Plugin.Log.LogInfo(
                    $"[Faussaire] Spawned at {erb.transform.position} ({spot})");
                // The target is dropped so that a respawned body does not hunt or stare at an old
                // player.
                target = null;
                if (state == State.Spawn) // already spawning: just restart the state
                {
                    stateImpulse = true;
                    stateTimer = 0f;
                }
                else
                    SetState(State.Spawn);
            }
        }

        /// <summary>Until this time, the next spawn keeps the placed position instead of loot</summary>
        internal static float SkipTeleportUntil;
        /// <summary>Set by DebugBring, so the spawn it starts keeps the disguise it just chose</summary>
        private bool keepDisguise;

        /// <summary>
        ///     Debug: switch to the next weighted disguise, spawn the monster if needed and put its
        ///     body at the given position
        /// </summary>
        internal void DebugBring(Vector3 pos)
        {
            // Next disguise that has a weight
            for (int step = 1; step <= DisguiseLayout.All.Length; step++)
            {
                // Steps forward from the current disguise, wrapping around, to the next one with a
                // weight above 0. On the last step the current one is chosen even without weight.
                // For example, with 4 models and disguise 1, it tries 2, 3, 0 and then 1.
                int cand = (disguise + step) % DisguiseLayout.All.Length;
                if (DisguiseLayout.Weight(cand) > 0 || step == DisguiseLayout.All.Length)
                {
                    SetDisguise(cand);
                    break;
                }
            }
            EnemyParent parent = enemy.EnemyParent;
            // An unspawned parent is spawned with a 5 s window, so OnSpawn keeps this position and
            // this disguise.
            if (parent && !parent.Spawned)
            {
                // Keep the spawn from moving it to loot
                SkipTeleportUntil = Time.time + 5f;
                keepDisguise = true;
                parent.Spawn();
            }
            // The teleport comes after the spawn call, so it is the last placement applied.
            enemy.EnemyTeleported(pos);
            target = null;
            SetState(State.Spawn);
        }

        /// <summary>
        ///     Finds a free NavMesh spot beside a valuable that no player is near: random samples
        ///     around the valuables, checked for room for the body
        /// </summary>
        internal static bool TryFindLootSpot(float minPlayerDist, out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero;
            rot = Quaternion.identity;

            ValuableDirector vd = ValuableDirector.instance;
            // There are no anchors without a valuable list, so the caller falls back to other
            // placement.
            if (vd == null || vd.valuableList == null || vd.valuableList.Count == 0)
                return false;

            List<PlayerAvatar> players = SemiFunc.PlayerGetList();
            List<Vector3> anchors = new List<Vector3>();
            // Only active valuables farther than minPlayerDist from every player can serve as
            // anchors.
            foreach (ValuableObject v in vd.valuableList)
            {
                if (!v || !v.gameObject.activeInHierarchy)
                    continue;
                Vector3 p = v.transform.position;
                bool nearPlayer = false;
                if (players != null)
                    foreach (PlayerAvatar a in players)
                        if (a && Vector3.Distance(a.transform.position, p) < minPlayerDist)
                        {
                            nearPlayer = true;
                            break;
                        }

                if (!nearPlayer)
                    anchors.Add(p);
            }

            if (anchors.Count == 0)
                return false;

            if (obstacleMask == -1)
                obstacleMask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart",
                    "PhysGrabObjectHinge", "StaticGrabObject");

            // Up to 60 random tries, each at a random anchor, before giving up.
            for (int i = 0; i < 60; i++)
            {
                Vector3 anchor = anchors[UnityEngine.Random.Range(0, anchors.Count)];
                float ang = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
                float r = UnityEngine.Random.Range(0.6f, 0.95f);
                // Each probe is a point on a ring 0.6 to 0.95 m around the anchor at a random
                // angle, at the anchor's height.
                Vector3 probe = anchor + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);

                // The NavMesh must lie within 0.8 m of the probe, and the hit must be within 1.2 m
                // of the anchor's height, so the spot is not on another floor.
                if (!NavMesh.SamplePosition(probe, out NavMeshHit hit, 0.8f, NavMesh.AllAreas))
                    continue;
                if (Mathf.Abs(hit.position.y - anchor.y) > 1.2f)
                    continue;

                // Body capsule area must be free
                Vector3 cp = hit.position;
                // A capsule of radius 0.18 from 0.26 to 0.5 m up covers roughly 0.08 to 0.68 m
                // above the ground. It must touch nothing on the obstacle layers.
                if (Physics.CheckCapsule(cp + Vector3.up * 0.26f, cp + Vector3.up * 0.5f, 0.18f,
                        obstacleMask, QueryTriggerInteraction.Ignore))
                    continue;

                // Raised 0.05 m off the NavMesh. OnSpawn discards the returned rotation.
                pos = cp + Vector3.up * 0.05f;
                rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                return true;
            }

            return false;
        }

        // ----------------------------------------------------------------
        // Hurt / death
        // ----------------------------------------------------------------

        private void OnHurt()
        {
            // Every client flashes and plays the hurt sound. Only the master turns a hurt into a
            // reveal.
            hurtFlash = 0.18f;
            Sounds.Play(Sounds.Hurt, erb.transform.position, 0.8f);
            // Hurt while disguised: reveal on the attacker, or the nearest player
            if (SemiFunc.IsMasterClientOrSingleplayer() && state == State.Disguised)
            {
                // The attacker is used if it is a valid player, otherwise the nearest player
                // within 8 m. If that is also null, Reveal skips the pull and Hunt picks a target
                // on its first retarget.
                PlayerAvatar p = health.onObjectHurtPlayer;
                if (!ValidTarget(p))
                    p = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(8f, erb.transform.position);
                target = p;
                SetState(State.Reveal);
            }
        }

        private void OnDeath()
        {
            // Sound and particles play on every client, and only the master despawns the enemy.
            Vector3 pos = erb.transform.position;
            Sounds.Play(Shatter, pos, 1.2f);
            Sounds.Play(Sounds.Death, pos, 0.9f);
            if (deathFx)
            {
                deathFx.position = pos + Vector3.up * 0.15f;
                foreach (ParticleSystem ps in deathFx.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Play(true);
            }

            if (SemiFunc.IsMasterClientOrSingleplayer())
                enemy.EnemyParent.Despawn();
        }

        // ----------------------------------------------------------------
        // Per-client local: fake price display
        // ----------------------------------------------------------------

        private void LocalLogic()
        {
            // Each client shows the fake price only to its own local holder, and marks the frame
            // for HideEnemyNameNow.
            if (state == State.Disguised && pgo.grabbedLocal)
            {
                lastDisguisedGrabFrame = Time.frameCount;
                if (WorldSpaceUIValue.instance)
                    WorldSpaceUIValue.instance.Show(pgo, fakeValue, false, Vector3.zero);
            }
        }

        // ----------------------------------------------------------------
        // Animation
        // ----------------------------------------------------------------

        private void AnimateBody(float dt, bool stunned)
        {
            Vector3 pos = erb.transform.position;
            if (dt > 0f)
            {
                // Speed comes from the per-frame displacement. Anything over 20 m/s, such as a
                // teleport, is read as 0 rather than fed into the smoothing.
                Vector3 sp = (pos - lastBodyPos) / dt;
                float h = new Vector2(sp.x, sp.z).magnitude;
                if (h > 20f)
                    h = 0f; // spike guard
                bodySpeed = Damp(bodySpeed, h, 6f, dt);
            }

            lastBodyPos = pos;

            // Hopping happens only while revealed and moving faster than 0.3 m/s. A hop that has
            // started always finishes its phase, even after movement stops.
            bool doHop = (state == State.Hunt || state == State.Reveal) && bodySpeed > 0.3f;
            // For example, at 2 m/s the rate is 2.3 hops per second and the amplitude is 0.145 m.
            float rate = Mathf.Clamp(1.7f + bodySpeed * 0.3f, 1.8f, 3f);
            float amp = Mathf.Lerp(0.09f, 0.2f, Mathf.Clamp01(bodySpeed / 4f));

            if (doHop || hopP > 0f)
            {
                hopping = true;
                hopP += dt * rate;
                if (hopP >= 1f)
                {
                    // Leftover phase carries into the next hop so the cadence does not drift. Each
                    // landing squashes the body and plays a soft clink.
                    hopP = doHop ? hopP - 1f : 0f;
                    landSquash = 0.14f;
                    Sounds.Play(Clink, pos, 0.3f); // soft foot plant
                    if (!doHop)
                        hopping = false;
                }
            }
            else
            {
                hopping = false;
            }

            float arc = Mathf.Sin(Mathf.PI * hopP);
            // A parabola through 0 at both ends of the phase, peaking at amp when the phase is
            // 0.5.
            float hop = hopping ? 4f * amp * hopP * (1f - hopP) : 0f;

            // Squash and stretch
            float sy = 1f, sxz = 1f;
            if (hopping)
            {
                sy += 0.08f * arc;
                sxz -= 0.04f * arc;
            }

            if (landSquash > 0f)
            {
                landSquash -= dt;
                float k = Mathf.Clamp01(landSquash / 0.14f);
                sy -= 0.2f * k;
                sxz += 0.1f * k;
            }

            if (state == State.Disguised)
            {
                // A slow breathing of about 0.9% keeps the loot pose subtly alive.
                float breath = 0.009f * Mathf.Sin(t * 1.7f);
                sy += breath;
                sxz -= breath * 0.5f;
            }

            model.localScale = new Vector3(sxz, sy, sxz);
            model.localPosition = new Vector3(0f, -FootOffset + hop, 0f);
            if (leapAnim > 0f)
            {
                // Stretch along the leap
                leapAnim -= dt;
                // A sine bump over the 0.6 s countdown, strongest halfway through.
                float k = Mathf.Sin(Mathf.PI * (1f - Mathf.Clamp01(leapAnim / 0.6f)));
                sy += 0.12f * k;
                sxz -= 0.05f * k;
                model.localScale = new Vector3(sxz, sy, sxz);
            }

            if (stunned)
            {
                // Rattling in place
                model.localRotation = Quaternion.Euler(
                    4f * Mathf.Sin(t * 17f),
                    0f,
                    4f * Mathf.Sin(t * 13f));
            }
            else if (hopping)
            {
                // Forward lean while hopping, fading into the landing squash
                model.localRotation = Quaternion.Euler(
                    9f * arc - 4f * Mathf.Clamp01(landSquash / 0.14f), 0f, 0f);
            }
            else
            {
                // Eases any lean or rattle back to neutral at a rate independent of frame rate.
                model.localRotation = Quaternion.Slerp(model.localRotation, Quaternion.identity,
                    1f - Mathf.Exp(-10f * dt));
            }
        }

        /// <summary>
        ///     Master physics: runs the leap, and while revealed and free keeps the body upright
        ///     with a damped torque. Disguised or held, the body is left to physics.
        /// </summary>
        private void FixedUpdate()
        {
            if (!ready || !SemiFunc.IsMasterClientOrSingleplayer())
                return;
            Rigidbody rb = erb.rb;
            if (!rb || rb.isKinematic)
                return;

            // A grab, a stun or leaving Hunt ends the leap before air control runs again.
            if (leapPhase != 0)
            {
                // A grab, a stun or leaving Hunt ends the leap
                if (pgo.playerGrabbing.Count > 0 || enemy.IsStunned() || state != State.Hunt)
                    leapPhase = 0;
                else
                    LeapFixed(rb, Time.fixedDeltaTime);
            }

            if (pgo.playerGrabbing.Count > 0 || enemy.IsStunned())
                return;

            if (state == State.Disguised)
            {
                // Lies like loot: no uprighting
                return;
            }

            // Drive the body upright (jaws up)
            Vector3 tilt = Vector3.Cross(rb.transform.up, Vector3.up);
            Vector3 w = rb.angularVelocity;
            // The cross of body up and world up gives the axis to turn about, with a length equal
            // to the sine of the tilt. The factor 90 is the spring, and the horizontal angular
            // velocity times 12 damps it. Spin about Y is left free. For example, a 10° tilt gives
            // about 15.6 rad/s² of correction.
            Vector3 total = tilt * 90f -
                            new Vector3(w.x, 0f, w.z) * 12f;
            rb.AddTorque(total, ForceMode.Acceleration);
        }

        /// <summary>
        /// Frame-rate independent exponential approach: each call closes 1 - exp(-speed·dt) of the
        /// gap to the target.
        /// </summary>
        private static float Damp(float current, float target, float speed, float dt)
        {
            return Mathf.Lerp(current, target, 1f - Mathf.Exp(-speed * dt));
        }

        private void Animate(float dt)
        {
            bool reveal = state == State.Reveal || state == State.Hunt;
            bool stunned = state == State.Stunned;

            // Target values
            float lidTarget = 0f;
            // The lid angles are in degrees: 74 while revealing, a snap that peaks at the top of
            // each hop while hunting, a 30 to 64 chew when standing, and a small rattle when
            // stunned.
            if (state == State.Reveal)
                lidTarget = 74f;
            else if (state == State.Hunt)
                lidTarget = hopping
                    ? 18f + 50f * Mathf.Sin(Mathf.PI * hopP) // snap at the apex of the hop
                    : 30f + 34f * (0.5f + 0.5f * Mathf.Sin(t * 7f)); // open chewing telegraph
            else if (stunned)
                lidTarget = 26f + 5f * Mathf.Sin(t * 13f);

            if (leapAnim > 0f && state == State.Hunt)
                lidTarget = 72f;

            // Bite keyframes: quick snap shut then back to the held value
            if (biteAnim > 0f)
            {
                biteAnim -= dt;
                // Over the first 35% of 0.32 s (about 0.11 s), the lid targets 2°. Over the rest,
                // it eases back to the held angle.
                float p = 1f - Mathf.Clamp01(biteAnim / 0.32f);
                lidTarget = p < 0.35f ? 2f : Mathf.Lerp(2f, lidTarget, (p - 0.35f) / 0.65f);
            }

            // The lid follows faster during a bite (40) than while revealed (20) or while hidden
            // (12).
            lidAngle = Damp(lidAngle, lidTarget, biteAnim > 0f ? 40f : reveal ? 20f : 12f, dt);

            // Twitch wobble in Disguised
            float wobble = 0f;
            if (twitchAnim > 0f)
            {
                twitchAnim -= dt;
                // A 7° lid wobble that rises and falls once over 0.4 s.
                wobble = 7f * Mathf.Sin(Mathf.PI * (1f - Mathf.Clamp01(twitchAnim / 0.4f)));
            }

            lid.localRotation = Quaternion.Euler(-(lidAngle + wobble), 0f, 0f);

            // Teeth scaler
            teethS = Damp(teethS, reveal || stunned ? 1f : 0f, 10f, dt);
            {
                // The scale never reaches exactly zero, and the renderers are switched off below
                // 0.02 instead.
                float ts = Mathf.Max(teethS, 0.001f);
                teethLower.localScale = new Vector3(1f, ts, 1f);
                teethUpper.localScale = new Vector3(1f, ts, 1f);
            }
            bool teethShow = teethS > 0.02f;
            if (teethLowerR.enabled != teethShow)
            {
                teethLowerR.enabled = teethShow;
                teethUpperR.enabled = teethShow;
            }

            // Tongue
            tongueOut = Damp(tongueOut, reveal ? 1f : 0f, 7f, dt);

            // Tongue endpoints are per model (DisguiseLayout)
            tongue.localPosition = Vector3.Lerp(layout.TongueInPos, layout.TongueOutPos, tongueOut);

            // The tongue sways in X and Y in proportion to how far it is out, so a retracted
            // tongue stays still.
            float rotX = Mathf.Lerp(layout.TongueInRotX, layout.TongueOutRotX, tongueOut) +
                         tongueOut * 5f * Mathf.Sin(t * 4.1f);
            float rotY = tongueOut * 10f * Mathf.Sin(t * 6.3f);
            tongue.localRotation = Quaternion.Euler(rotX, rotY, 0f);

            // Eye
            eyeOpen = Damp(eyeOpen, reveal ? 1f : stunned ? 0.35f : 0f, 9f, dt);
            // When closed, the eye is kept at 35% scale, with its renderer off below 0.02.
            float es = Mathf.Lerp(0.35f, 1f, eyeOpen);
            eye.localScale = new Vector3(es, es, es);
            if (eyeR.enabled != eyeOpen > 0.02f)
                eyeR.enabled = eyeOpen > 0.02f;

            // Look at target slowly
            Quaternion desired = Quaternion.identity;
            if (target && reveal)
            {
                Vector3 aim = target.transform.position + Vector3.up * 1.3f;
                // The aim point is 1.3 m above the target, expressed in the lid's space. The eye's
                // rest direction is local down, and it turns at most 55° from rest.
                Vector3 localDir = lid.InverseTransformDirection(aim - eye.position);
                desired = Quaternion.RotateTowards(Quaternion.identity,
                    Quaternion.FromToRotation(Vector3.down, localDir), 55f);
            }
            else if (stunned)
            {
                desired = Quaternion.Euler(25f * Mathf.Sin(t * 9f), 0f, 25f * Mathf.Cos(t * 7f));
            }

            // The eye rotation is smoothed separately, so switching targets or stopping a stun
            // does not snap.
            eyeRot = Quaternion.Slerp(eyeRot, desired, 1f - Mathf.Exp(-8f * dt));
            eye.localRotation = eyeRot;

            // Eye light
            lightI = Damp(lightI, reveal ? 1.4f : stunned ? 0.3f : 0f, 6f, dt);
            // The light follows the eye: 1.4 when revealed, 0.3 when stunned, and off once below
            // 0.02.
            if (eyeLight)
            {
                eyeLight.intensity = lightI;
                bool lightOn = lightI > 0.02f;
                if (eyeLight.enabled != lightOn)
                    eyeLight.enabled = lightOn;
            }

            AnimateBody(dt, stunned);

            // Hurt flash (visual only)
            if (hurtFlash > 0f)
            {
                hurtFlash -= dt;
                float k = Mathf.Clamp01(hurtFlash / 0.18f);
                // The tint fades from light red back to white over 0.18 s, using one shared
                // property block for all renderers of the model.
                mpb.SetColor(ColorId,
                    Color.Lerp(Color.white, new Color(1f, 0.25f, 0.25f), k));
                foreach (Renderer r in renderers)
                    if (r)
                        r.SetPropertyBlock(mpb);
                flashApplied = true;
            }
            else if (flashApplied)
            {
                // The cleared block is applied once to drop the tint override, then flashApplied
                // stops further writes.
                mpb.Clear();
                foreach (Renderer r in renderers)
                    if (r)
                        r.SetPropertyBlock(mpb);
                flashApplied = false;
            }
        }

        /// <summary>
        /// Shader id of the colour property written by the hurt flash.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Approximate seconds the hunted target has been out of sight, reset by each sighting and
        /// on entering Hunt.
        /// </summary>
        private float unseenT;
        /// <summary>
        /// Shared by every instance and not derived from the view id. The disguise pick is made on
        /// the master and sent to the others by RPC.
        /// </summary>
        private static readonly System.Random disguiseRng = new System.Random();
    }
}
