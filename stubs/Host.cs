// The stand-in host: what the game does around the plug-in in its jobs. It holds the game's assets
// (the Gnome, the Duck and three vases, as plain placeholders), builds the game's scene (monster
// director, map, UI, the local player), lays the level of the example and plays a player's
// actions. Not the real game.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Localization.Settings;
using Object = UnityEngine.Object;

/// <summary>
/// Boot comes first: it empties the static state shared with the other stubs (registered enemies,
/// Photon views and sent calls, played sounds, players, nav floor) and reloads the assets.
/// StartGame then builds the director, map, UI and player. GenerateLevel can run again and again;
/// each run destroys the previous level and every enemy in Spawned. Spawned is filled through
/// SpawnPrefab, which REPOLib's SpawnEnemy also calls, so enemies spawned there are cleared with
/// the level too. Box parents to the current level, so it works only after GenerateLevel has
/// assigned one.
/// </summary>
public static class StandInHost
{
    /// <summary>Every enemy the game spawned in the current level.</summary>
    public static readonly List<GameObject> Spawned = new List<GameObject>();
    private static GameObject level;

    /// <summary>A fresh world with the game's assets; the clock runs on.</summary>
    public static void Boot()
    {
        StandInEngine.Reset();
        REPOLib.Modules.Enemies.registered.Clear();
        PhotonView.Clear();
        Sound.Played.Clear();
        PlayerAvatar.all.Clear();
        Spawned.Clear();
        NavMesh.floor.Clear();
        GameManager.multiplayer = false;
        GameManager.masterClient = true;
        LocalizationSettings.SelectedLocale = null;
        LoadAssets();
    }

    /// <summary>Loads a plug-in as the loader does: a GameObject given the plug-in component.</summary>
    public static Component LoadPlugin(Type pluginType) => new GameObject("BepInEx_Manager").AddComponent(pluginType);

    /// <summary>The game's scene: monster director with the vanilla setups, map, UI and the local player.</summary>
    public static void StartGame()
    {
        EnemyDirector director = Node("Enemy Director", null, typeof(EnemyDirector)).GetComponent<EnemyDirector>();
        director.enemiesDifficulty1.Add(Vanilla("Enemy - Gnome"));
        director.enemiesDifficulty2.Add(Vanilla("Enemy - Duck"));

        Map map = Node("Map", null, typeof(Map)).GetComponent<Map>();
        map.ValuableObject = Node("Map Valuable", map.transform, typeof(MapValuable), typeof(SpriteRenderer));
        MapValuable mv = map.ValuableObject.GetComponent<MapValuable>();
        mv.spriteSmall = new Sprite { name = "Map Valuable Small" };
        mv.spriteRenderer = map.ValuableObject.GetComponent<SpriteRenderer>();
        mv.spriteRenderer.color = new Color(1f, 0.85f, 0.3f);
        ValuableDiscover discover = Node("Valuable Discover", null, typeof(ValuableDiscover)).GetComponent<ValuableDiscover>();
        discover.graphicPrefab = Node("Discover Graphic", discover.transform, typeof(ValuableDiscoverGraphic));
        ValuableDiscoverGraphic graphic = discover.graphicPrefab.GetComponent<ValuableDiscoverGraphic>();
        graphic.colorDiscoverCorner = new Color(0.2f, 0.6f, 1f);
        graphic.colorDiscoverMiddle = new Color(0.2f, 0.6f, 1f, 0.3f);
        graphic.waitTime = 2f;
        Node("World Space UI Value", null, typeof(WorldSpaceUIValue));
        Node("Item Info UI", null, typeof(ItemInfoUI));

        GameObject p = Node("Player", null, typeof(PlayerAvatar), typeof(PhotonView), typeof(PhysGrabber), typeof(PlayerTumble));
        p.layer = LayerMask.NameToLayer("Player");
        p.transform.position = new Vector3(1f, 0f, 1f);
        PlayerAvatar avatar = p.GetComponent<PlayerAvatar>();
        avatar.playerName = "Player";
        avatar.photonView = p.GetComponent<PhotonView>();
        avatar.tumble = p.GetComponent<PlayerTumble>();
        p.GetComponent<PhysGrabber>().playerAvatar = avatar;
    }

    /// <summary>
    /// Generates the level, then draws its monsters and spawns those that have spawn objects.
    /// Returns the drawn setups.
    /// </summary>
    public static List<EnemySetup> GenerateLevel()
    {
        if (level) Object.DestroyImmediate(level);
        foreach (GameObject e in Spawned) Object.DestroyImmediate(e);
        Spawned.Clear();

        level = Node("Level", null, typeof(LevelGenerator), typeof(ValuableDirector));
        NavMesh.floor.Clear();
        NavMesh.floor.Add((0f, 0f, 20f, 20f, 0f));
        NavMesh.floor.Add((24f, 0f, 30f, 20f, 0f));
        Box("Wall", new Vector3(9.5f, 1f, 10f), new Vector3(1f, 2f, 12f));
        Box("Crate", new Vector3(5.5f, 0.25f, 18f), new Vector3(1f, 0.5f, 2f));
        GameObject vase = Resources.Load<GameObject>("Valuables/03 Medium/Valuable Manor Vase");
        foreach (Vector3 at in new[] { new Vector3(4f, 0f, 4f), new Vector3(16f, 0f, 4f), new Vector3(4f, 0f, 16f) })
        {
            GameObject v = Object.Instantiate(vase, at, Quaternion.identity);
            v.transform.SetParent(level.transform, true);
            ValuableDirector.instance.valuableList.Add(v.GetComponent<ValuableObject>());
        }
        LevelGenerator gen = level.GetComponent<LevelGenerator>();
        foreach (Vector3 at in new[] { new Vector3(2f, 0f, 18f), new Vector3(18f, 0f, 18f), new Vector3(10f, 0f, 2f), new Vector3(18f, 0f, 10f), new Vector3(27f, 0f, 10f) })
        {
            GameObject point = Node("Level Point", level.transform, typeof(LevelPoint));
            point.transform.position = at;
            gen.LevelPathPoints.Add(point.GetComponent<LevelPoint>());
        }
        gen.Generated = true;

        EnemyDirector.instance.AmountSetup();
        foreach (EnemySetup setup in EnemyDirector.instance.enemyList)
            foreach (PrefabRef prefab in setup.spawnObjects)
                SpawnPrefab(prefab.Prefab, SemiFunc.FarthestPoint().transform.position, Quaternion.identity);
        return new List<EnemySetup>(EnemyDirector.instance.enemyList);
    }

    internal static EnemyParent SpawnPrefab(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        GameObject enemy = Object.Instantiate(prefab, position, rotation);
        Spawned.Add(enemy);
        EnemyParent parent = enemy.GetComponent<EnemyParent>();
        parent.Spawn();
        return parent;
    }

    public static void Wait(float seconds) => StandInEngine.Run(seconds);

    /// <summary>Holds the key down for one frame.</summary>
    public static void Key(KeyCode key)
    {
        StandInEngine.Press(key);
        StandInEngine.Step();
    }

    public static void MovePlayer(Vector3 position) => PlayerAvatar.instance.transform.position = position;

    /// <summary>Puts the enemy's body there at rest; its nav agent stays where it was.</summary>
    public static void MoveBody(Enemy enemy, Vector3 position)
    {
        enemy.Rigidbody.transform.position = position;
        enemy.Rigidbody.rb.linearVelocity = Vector3.zero;
    }

    public static void Grab(Enemy enemy)
    {
        PhysGrabObject pgo = enemy.Rigidbody.GetComponent<PhysGrabObject>();
        PhysGrabber grabber = PlayerAvatar.instance.GetComponent<PhysGrabber>();
        grabber.grabbed = pgo;
        if (!pgo.playerGrabbing.Contains(grabber)) pgo.playerGrabbing.Add(grabber);
        pgo.grabbedLocal = true;
    }

    public static void Release()
    {
        PhysGrabber grabber = PlayerAvatar.instance.GetComponent<PhysGrabber>();
        if (!grabber.grabbed) return;
        grabber.grabbed.playerGrabbing.Remove(grabber);
        grabber.grabbed.grabbedLocal = false;
        grabber.grabbed = null;
    }

    /// <summary>The local player hits the enemy with a thrown object.</summary>
    public static void Hurt(Enemy enemy, int damage) => enemy.Health.HurtByObject(damage, PlayerAvatar.instance);

    public static void Stun(Enemy enemy, float seconds) => enemy.stunnedUntil = Time.time + seconds;

    // ---- building blocks ----

    private static GameObject Node(string name, Transform parent, params Type[] components)
    {
        GameObject go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        foreach (Type t in components) go.AddComponent(t);
        return go;
    }

    private static void Box(string name, Vector3 center, Vector3 size)
    {
        GameObject box = Node(name, level.transform, typeof(BoxCollider));
        box.transform.position = center;
        box.GetComponent<BoxCollider>().size = size;
    }

    private static EnemySetup Vanilla(string name)
    {
        EnemySetup setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = name;
        setup.rarityPreset = ScriptableObject.CreateInstance<RarityPreset>();
        setup.rarityPreset.chance = 100f;
        return setup;
    }

    private static Sound Clip(string name) => new Sound { Sounds = new[] { new AudioClip { name = name } } };

    /// <summary>The game's assets, loaded by path. They sit under an inactive holder and never wake.</summary>
    private static void LoadAssets()
    {
        Transform assets = new GameObject("Assets").transform;
        assets.gameObject.SetActive(false);

        GameObject gnome = Node("Enemy - Gnome", assets, typeof(EnemyParent), typeof(EnemyChecklist));
        EnemyParent parent = gnome.GetComponent<EnemyParent>();
        parent.enemyName = "Gnome";
        Transform enable = Node("Enable", gnome.transform).transform;
        GameObject controller = Node("Controller", enable, typeof(Enemy), typeof(EnemyHealth), typeof(PhotonView),
            typeof(EnemyStateSpawn), typeof(EnemyGnome), typeof(GameEventObjectSwap), typeof(EnemyGrounded), typeof(EnemyJump));
        Node("Rotation", Node("Back Away Offset", Node("Move Offset", controller.transform).transform).transform);
        GameObject body = Node("Rigidbody", enable, typeof(EnemyRigidbody), typeof(Rigidbody), typeof(PhysGrabObject));
        GameObject capsule = Node("Semi Capsule Collider", body.transform, typeof(CapsuleCollider));
        body.layer = capsule.layer = LayerMask.NameToLayer("PhysGrabObject");
        body.GetComponent<EnemyRigidbody>().rb = body.GetComponent<Rigidbody>();
        GameObject visuals = Node("[VISUALS]", enable, typeof(EnemyGnomeAnim), typeof(Animator));
        Node("Hurt Collider", visuals.transform, typeof(HurtCollider));
        Node("Mesh Body", visuals.transform, typeof(MeshFilter), typeof(MeshRenderer));
        Node("Mesh Hat", visuals.transform, typeof(MeshFilter), typeof(MeshRenderer));
        GameObject agent = Node("Nav Agent", enable, typeof(EnemyNavMeshAgent), typeof(NavMeshAgent));
        agent.GetComponent<EnemyNavMeshAgent>().Agent = agent.GetComponent<NavMeshAgent>();
        Node("Stun Fly Loop", gnome.transform);
        Transform fx = Node("Death Effect", Node("Other", gnome.transform).transform).transform;
        Node("Smoke", fx, typeof(ParticleSystem));
        Node("Shards", fx, typeof(ParticleSystem));

        Enemy enemy = controller.GetComponent<Enemy>();
        enemy.EnemyParent = parent;
        enemy.NavMeshAgent = agent.GetComponent<EnemyNavMeshAgent>();
        enemy.HasRigidbody = enemy.HasHealth = enemy.HasGrounded = enemy.HasJump = true;
        enemy.Rigidbody = body.GetComponent<EnemyRigidbody>();
        enemy.Health = controller.GetComponent<EnemyHealth>();
        enemy.Health.health = 20;
        enemy.Grounded = controller.GetComponent<EnemyGrounded>();
        enemy.Jump = controller.GetComponent<EnemyJump>();
        EnemyGnomeAnim gnomeAnim = visuals.GetComponent<EnemyGnomeAnim>();
        gnomeAnim.soundStun = Clip("Gnome Stun");
        gnomeAnim.soundStunOutro = Clip("Gnome Stun Outro");
        gnomeAnim.soundLand = Clip("Gnome Land");
        Resources.assets["Enemies/Enemy - Gnome"] = gnome;

        GameObject duck = Node("Enemy - Duck", assets, typeof(EnemyParent));
        EnemyDuckAnim duckAnim = Node("[VISUALS]", Node("Enable", duck.transform).transform, typeof(EnemyDuckAnim)).GetComponent<EnemyDuckAnim>();
        duckAnim.transformSound = Clip("Duck Transform");
        duckAnim.biteSound = Clip("Duck Bite");
        duckAnim.mouthExtendSound = Clip("Duck Mouth Extend");
        duckAnim.mouthRetractSound = Clip("Duck Mouth Retract");
        duckAnim.hurtSound = Clip("Duck Hurt");
        duckAnim.deathSound = Clip("Duck Death");
        duckAnim.noticeSound = Clip("Duck Notice");
        Resources.assets["Enemies/Enemy - Duck"] = duck;

        foreach (string path in new[] { "Valuables/03 Medium/Valuable Manor Vase", "Valuables/02 Small/Valuable Manor Music Box",
                     "Valuables/07 Very Tall/Valuable Manor Grandfather Clock" })
        {
            string name = path.Substring(path.LastIndexOf('/') + 1);
            GameObject valuable = Node(name, assets, typeof(ValuableObject));
            PhysAudio audio = ScriptableObject.CreateInstance<PhysAudio>();
            audio.impactLight = Clip(name + " Impact Light");
            audio.destroy = Clip(name + " Break");
            valuable.GetComponent<ValuableObject>().audioPreset = audio;
            Node("Mesh", valuable.transform, typeof(MeshFilter), typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterial =
                new Material(Shader.Find("Standard")) { name = name };
            Resources.assets[path] = valuable;
        }
    }
}
