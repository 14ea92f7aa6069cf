// Stand-in for the host game's own classes (global namespace), plain: players, grabbing, enemies
// and their parts, the monster draw, the level, loot, map, UI and sounds, with only the behaviour
// the plug-in's jobs lean on. Not the real game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public static class GameManager
{
    public static bool multiplayer;
    public static bool masterClient = true;
    public static bool Multiplayer() => multiplayer;
}

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() => !GameManager.Multiplayer() || GameManager.masterClient;

    public static bool RunIsLevel() => LevelGenerator.Instance && LevelGenerator.Instance.Generated;

    public static List<PlayerAvatar> PlayerGetList() => PlayerAvatar.all.FindAll(p => p);

    public static PlayerAvatar PlayerGetNearestPlayerAvatarWithinRange(float range, Vector3 position)
    {
        PlayerAvatar nearest = null;
        foreach (PlayerAvatar p in PlayerGetList())
        {
            float d = Vector3.Distance(p.transform.position, position);
            if (!p.isDisabled && d <= range && (!nearest || d < Vector3.Distance(nearest.transform.position, position)))
                nearest = p;
        }
        return nearest;
    }

    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !GameManager.Multiplayer() || info.FromMasterClient;

    /// <summary>Moves the enemy to the level path point farthest from every player.</summary>
    public static bool EnemySpawn(Enemy enemy)
    {
        LevelPoint point = FarthestPoint();
        if (!point) return false;
        enemy.EnemyTeleported(point.transform.position);
        return true;
    }

    internal static LevelPoint FarthestPoint()
    {
        LevelPoint best = null;
        float bestDistance = -1f;
        if (!LevelGenerator.Instance) return null;
        foreach (LevelPoint p in LevelGenerator.Instance.LevelPathPoints)
        {
            float d = float.MaxValue;
            foreach (PlayerAvatar a in PlayerGetList()) d = Math.Min(d, Vector3.Distance(a.transform.position, p.transform.position));
            if (d > bestDistance) { best = p; bestDistance = d; }
        }
        return best;
    }

    public static LayerMask LayerMaskGetVisionObstruct() =>
        LayerMask.GetMask("Default", "Player", "PhysGrabObject", "PhysGrabObjectHinge", "StaticGrabObject", "Enemy");
}

// ---- players and grabbing ----

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    internal static readonly List<PlayerAvatar> all = new List<PlayerAvatar>();
    public string playerName;
    public PhotonView photonView;
    public bool isDisabled, deadSet, isCrawling, isCrouching;
    public PlayerTumble tumble;
    /// <summary>The last impulse the game applied to this player.</summary>
    public Vector3 lastImpulse;

    private void Awake()
    {
        instance = this;
        all.Add(this);
    }

    public void ForceImpulse(Vector3 force) => lastImpulse = force;
}

public class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    internal PhysGrabObject grabbed;

    // While the player holds an enemy, the game shows the enemy's name every frame.
    private void Update()
    {
        EnemyParent parent = grabbed ? grabbed.GetComponentInParent<EnemyParent>(true) : null;
        if (parent && ItemInfoUI.instance) ItemInfoUI.instance.ItemInfoText(parent.enemyName, true);
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool grabbedLocal;
}

// ---- the monster draw ----

public class EnemySetup : ScriptableObject
{
    public enum Status { Enabled, Disabled }

    public Status status;
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public bool levelsCompletedCondition;
    public int levelsCompletedMin, levelsCompletedMax;
    public RarityPreset rarityPreset;
}

public class PrefabRef
{
    public GameObject Prefab;
}

public class RarityPreset : ScriptableObject
{
    public float chance;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    /// <summary>The setups drawn by the last AmountSetup.</summary>
    public List<EnemySetup> enemyList = new List<EnemySetup>();

    private void Awake()
    {
        instance = this;
        REPOLib.Modules.Enemies.AddTo(this);
    }

    /// <summary>Draws one setup from each list that is not empty, weighted by its rarity chance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        enemyList.Clear();
        foreach (List<EnemySetup> list in new[] { enemiesDifficulty1, enemiesDifficulty2, enemiesDifficulty3 })
        {
            float total = 0f;
            foreach (EnemySetup s in list) total += Weight(s);
            if (list.Count == 0 || total <= 0f) continue;
            float r = UnityEngine.Random.Range(0f, total);
            EnemySetup pick = list[list.Count - 1];
            foreach (EnemySetup s in list)
                if ((r -= Weight(s)) < 0f) { pick = s; break; }
            enemyList.Add(pick);
        }
    }

    private static float Weight(EnemySetup s) => s && s.rarityPreset ? Math.Max(0f, s.rarityPreset.chance) : 0f;
}

// ---- enemies ----

public enum EnemyType { Light, Medium, Heavy }

public class Enemy : MonoBehaviour
{
    public EnemyType Type;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyParent EnemyParent;
    public Transform CenterTransform;
    public bool HasRigidbody, HasHealth, HasGrounded, HasJump;
    public EnemyRigidbody Rigidbody;
    public EnemyHealth Health;
    public EnemyGrounded Grounded;
    public EnemyJump Jump;
    public int StuckCount;
    public Transform CustomValuableSpawnTransform;
    /// <summary>Stunned until this time.</summary>
    public float stunnedUntil;

    public bool IsStunned() => Time.time < stunnedUntil;

    /// <summary>Puts the body and the nav agent at the position.</summary>
    public void EnemyTeleported(Vector3 position)
    {
        if (Rigidbody) Rigidbody.transform.position = position;
        NavMeshAgent.Warp(position, false);
    }
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    public string enemyName;
    public string enemyNameLocalized;
    public Difficulty difficulty;
    public float SpawnedTimeMin, SpawnedTimeMax, DespawnedTimeMin, DespawnedTimeMax;
    public bool Spawned;

    public void Spawn()
    {
        Spawned = true;
        transform.Find("Enable").gameObject.SetActive(true);
        GetComponentInChildren<EnemyStateSpawn>(true)?.OnSpawn.Invoke();
    }

    public void Despawn()
    {
        Spawned = false;
        transform.Find("Enable").gameObject.SetActive(false);
    }
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}

/// <summary>The enemy's path finder: keeps its destination on the walkable floor and its speed; it does not walk.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public Vector3 destination;
    public float overrideSpeed;

    private static Vector3 OnFloor(Vector3 p) => NavMesh.SamplePosition(p, out NavMeshHit hit, 2f, NavMesh.AllAreas) ? hit.position : p;

    public void Stop(float time) { }
    public void Warp(Vector3 position, bool slow) => transform.position = OnFloor(position);
    public void ResetPath() => destination = transform.position;
    public void SetDestination(Vector3 position) => destination = OnFloor(position);
    public Vector3 GetDestination() => destination;
    public void OverrideAgent(float speed, float acceleration, float time) => overrideSpeed = speed;
}

public class EnemyGrounded : MonoBehaviour
{
    public bool grounded = true;
}

public class EnemyJump : MonoBehaviour
{
    public void StuckDisable(float time) { }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public bool spawnValuable;
    public float objectHurtMultiplier = 1f;
    public Transform meshParent;
    public UnityEvent onHurt = new UnityEvent();
    public UnityEvent onDeath = new UnityEvent();
    public PlayerAvatar onObjectHurtPlayer;
    public bool dead;
    /// <summary>Where the enemy's orb appeared, once it died.</summary>
    public Vector3? orb;

    /// <summary>A hit from an object the player threw.</summary>
    public void HurtByObject(int damage, PlayerAvatar thrower)
    {
        if (dead) return;
        onObjectHurtPlayer = thrower;
        health = Math.Max(0, health - damage);
        onHurt.Invoke();
        if (health > 0) return;
        dead = true;
        onDeath.Invoke();
        Enemy enemy = GetComponent<Enemy>();
        if (spawnValuable)
            orb = enemy.CustomValuableSpawnTransform ? enemy.CustomValuableSpawnTransform.position : enemy.Rigidbody.transform.position;
    }
}

/// <summary>The enemy's physical body, plain: it is not driven toward the agent.</summary>
public class EnemyRigidbody : MonoBehaviour
{
    public bool grabStun = true;
    public float positionSpeedChase, positionSpeedLerpChase, distanceWarpChase, rotationSpeedChase;
    public Rigidbody rb;
    public bool gravity = true;
    public float customGravity;

    public void DisableFollowPosition(float time, float resetSpeed) { }
    public void DisableFollowRotation(float time, float resetSpeed) { }
    public void WarpDisable(float time) { }
    public void DeactivateCustomGravity(float time) { }

    /// <summary>Ends every hold on the body.</summary>
    public void GrabRelease(bool effects, float time)
    {
        PhysGrabObject pgo = GetComponent<PhysGrabObject>();
        foreach (PhysGrabber g in pgo.playerGrabbing) g.grabbed = null;
        pgo.playerGrabbing.Clear();
        pgo.grabbedLocal = false;
    }
}

public class EnemyChecklist : MonoBehaviour { }
public class EnemyGnome : MonoBehaviour { }
public class GameEventObjectSwap : MonoBehaviour { }

public class EnemyGnomeAnim : MonoBehaviour
{
    public Sound soundStun, soundStunOutro, soundLand;
}

public class EnemyDuckAnim : MonoBehaviour
{
    public Sound transformSound, biteSound, mouthExtendSound, mouthRetractSound, hurtSound, deathSound, noticeSound;
}

public class HurtCollider : MonoBehaviour
{
    public bool playerLogic, playerKill, physLogic, enemyLogic;
    public int playerDamage;
    public float playerDamageCooldown, playerHitForce, playerTumbleForce, playerTumbleTorque;
}

// ---- level and loot ----

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    private void Awake() => Instance = this;
}

public class LevelPoint : MonoBehaviour { }

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new List<ValuableObject>();

    private void Awake() => instance = this;
}

public class ValuableObject : MonoBehaviour
{
    public PhysAudio audioPreset;
}

public class PhysAudio : ScriptableObject
{
    public Sound impactLight, destroy;
}

[Serializable]
public class Sound
{
    /// <summary>Every play: the clip and where it played.</summary>
    public static readonly List<(AudioClip clip, Vector3 position)> Played = new List<(AudioClip, Vector3)>();
    public AudioClip[] Sounds;

    /// <summary>
    /// Unlike the game's Sound, which plays the clip, this stub only appends a random clip and the
    /// position to Played. The volume and falloff arguments are ignored.
    /// </summary>
    public void Play(Vector3 position, float volume, float falloff, float offscreenVolume, float offscreenFalloff) =>
        Played.Add((Sounds[UnityEngine.Random.Range(0, Sounds.Length)], position));
}

// ---- map and UI ----

public class MapCustom : MonoBehaviour
{
    public bool autoAdd = true;
    public Sprite sprite;
    public Color color = Color.white;
    public bool hidden;

    public void Hide() => hidden = true;
}

public class ValuableDiscoverCustom : MonoBehaviour
{
    public List<MapCustom> customMap = new List<MapCustom>();
    public bool hasCustomMap, hasCustomSound, discovered;
    public Color colorCorner, colorMiddle;
    public float waitTime;
}

public class Map : MonoBehaviour
{
    public static Map Instance;
    public GameObject ValuableObject;

    private void Awake() => Instance = this;
}

public class MapValuable : MonoBehaviour
{
    public Sprite spriteSmall;
    public SpriteRenderer spriteRenderer;
}

public class ValuableDiscover : MonoBehaviour
{
    public static ValuableDiscover instance;
    public GameObject graphicPrefab;

    private void Awake() => instance = this;
}

public class ValuableDiscoverGraphic : MonoBehaviour
{
    public Color colorDiscoverCorner, colorDiscoverMiddle;
    public float waitTime;
}

/// <summary>The price shown over a held object; it keeps what it showed and on which frame.</summary>
public class WorldSpaceUIValue : MonoBehaviour
{
    public static WorldSpaceUIValue instance;
    private int value;
    private int frame = -1;

    private void Awake() => instance = this;

    /// <summary>
    /// Unlike the game's price display, this stub draws nothing. It keeps only the value and the
    /// frame, and ignores the object, the cost flag and the offset.
    /// </summary>
    public void Show(PhysGrabObject grabObject, int value, bool cost, Vector3 offset)
    {
        this.value = value;
        frame = Time.frameCount;
    }

    /// <summary>The value shown on the last frame, or null.</summary>
    public int? ShownNow => frame == Time.frameCount ? value : null;
}

/// <summary>The label of a held object; it keeps what it showed and on which frame.</summary>
public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    private string text;
    private int frame = -1;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemInfoText(string message, bool enemy)
    {
        text = message;
        frame = Time.frameCount;
    }

    /// <summary>The label shown on the last frame, or null.</summary>
    public string ShownNow => frame == Time.frameCount ? text : null;
}
