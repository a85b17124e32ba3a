// Stands in for the game and its mod loader (the host's part): it puts the game's content in place,
// loads the plug-in the way BepInEx loads it, and builds a small level to play in. The example and the
// tests share it.
using System.Collections.Generic;
using Photon.Pun;
using ShelterFromThe27thOfMarch;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example;

/// <summary>
/// Load runs once per process and Level once per visit; Level calls Load itself. Player, Eye and
/// Hunter are null until the first Level call, and each later call replaces them with the new
/// level's objects.
/// </summary>
public static class World
{
    /// <summary>
    /// This is the key the storage module is filed under in Resources.Table, and the path the
    /// level's module reference points at, so the two must stay equal.
    /// </summary>
    public const string Module = "Level/Module Storage";
    /// <summary>
    /// This is the inactive holder for every prefab made here. Once it exists, Load returns at
    /// once, and DontDestroyOnLoad keeps it alive through each scene load in Level.
    /// </summary>
    static GameObject prefabs;
    /// <summary>
    /// These enemy setups are built once in Load and copied into each new level's EnemyDirector.
    /// The Hunter kind is in both lists.
    /// </summary>
    static readonly List<EnemySetup> tier2 = new(), tier3 = new();

    public static PlayerAvatar Player { get; private set; }
    public static Camera Eye { get; private set; }
    public static Enemy Hunter { get; private set; }

    /// <summary>The game's content, then the plug-in, once per process.</summary>
    public static void Load()
    {
        // Unity's bool test on the holder makes every call after the first do nothing.
        if (prefabs) return;
        // Prefabs sit under an inactive holder kept across levels, so their scripts don't run.
        prefabs = new GameObject("Game Prefabs");
        // The holder is made inactive before anything is added under it, so none of the prefabs'
        // components wake up.
        prefabs.SetActive(false);
        Object.DontDestroyOnLoad(prefabs);

        // These presets are made only so that a later search by name through
        // Resources.FindObjectsOfTypeAll finds them. Loot.Feel searches that way and keeps the
        // valuable's own preset when no name matches.
        Preset<PhysAttribute>("Very Heavy");
        Preset<Durability>("Strong+");
        // This stands in for the big valuable the doors are cloned from. Loot.CloneValuable strips
        // its renderers and mesh filters but keeps this BoxCollider.
        var valuable = Box("Valuable Big Safe", prefabs.transform, Vector3.zero, new Vector3(1f, 1.2f, 0.8f));
        var v = valuable.AddComponent<ValuableObject>();
        v.physAttributePreset = Preset<PhysAttribute>("Medium");
        v.durabilityPreset = Preset<Durability>("Fragile");
        v.audioPreset = Preset<PhysAudio>("Metal");
        valuable.AddComponent<Rigidbody>();
        valuable.AddComponent<PhotonView>();
        // The grab object is given the same Rigidbody that was just added.
        valuable.AddComponent<PhysGrabObject>().rb = valuable.GetComponent<Rigidbody>();
        // Filing it under Loot.Big is what lets Resources.Load in Loot.CloneValuable find it.
        Resources.Table[Loot.Big] = valuable;

        var module = new GameObject("Module Storage");
        module.transform.SetParent(prefabs.transform, false);
        var rust = new Texture2D(2, 2);
        rust.SetPixels32([new(255, 0, 0, 255), new(200, 60, 20, 255), new(255, 0, 0, 255), new(90, 40, 30, 255)]);
        // Each Box gets a new material of its own, so setting this texture changes the shelf only.
        Box("Metal Storage Shelf", module.transform, new Vector3(-3f, 0f, 0f), new Vector3(1.2f, 2f, 0.5f)).GetComponent<Renderer>().sharedMaterial.mainTexture = rust;
        Box("Barrel", module.transform, new Vector3(3f, 0f, 0f), new Vector3(0.6f, 0.9f, 0.6f));
        Box("Wooden Pallet", module.transform, new Vector3(5f, 0f, 0f), new Vector3(2.5f, 0.15f, 1f));
        Box("Bed", module.transform, new Vector3(8f, 0f, 0f), new Vector3(2.2f, 0.6f, 2.4f));
        Locker(module.transform);
        // The level below refers to this module only by name and by the Module path.
        Resources.Table[Module] = module;
        var level = ScriptableObject.CreateInstance<Level>();
        // The level holds a single normal module, which points at the module filed above.
        level.ModulesNormal1.Add(new PrefabRef { PrefabName = module.name, ResourcePath = Module });
        var run = new GameObject("Run Manager").AddComponent<RunManager>();
        // The RunManager survives scene loads, so its level list is filled once.
        Object.DontDestroyOnLoad(run);
        run.levels.Add(level);

        Enemy("Stalker", tier2);
        Enemy("Brute", tier2);
        Enemy("Hunter", tier3);
        // The same kind can stand in both tiers.
        Enemy("Hunter", tier2);

        // As BepInEx does: the plug-in on a kept object, its settings read on Awake.
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        // The manager is not under the inactive holder, so the plug-in component is active and
        // runs.
        manager.AddComponent<Plugin>();
    }

    /// <summary>A new level: a 40 by 40 m hall with 4 m walls, path points along them, the truck in a corner, the local player, and one monster already after them.</summary>
    public static void Level()
    {
        Load();
        // The scene is loaded before anything else is built, and the game flags are set after it:
        // one player, who is the master client.
        SceneManager.LoadScene("Level");
        SemiFunc.InLevel = true;
        SemiFunc.Multiplayer = false;
        SemiFunc.MasterClient = true;
        var level = new GameObject("Level");
        // The floor's foot is at y -1 and it is 1 m tall, so its top lies at y 0, where everything
        // else stands.
        Box("Floor", level.transform, new Vector3(0f, -1f, 0f), new Vector3(44f, 1f, 44f));
        // Each wall centre sits at ±20.25 m with a thickness of 0.5 m, so its inner face lies at
        // ±20 m and encloses the 40 m hall.
        foreach (var (x, z, w, d) in new[] { (-20.25f, 0f, 0.5f, 40f), (20.25f, 0f, 0.5f, 40f), (0f, -20.25f, 40f, 0.5f), (0f, 20.25f, 40f, 0.5f) })
            Box("Wall", level.transform, new Vector3(x, 0f, z), new Vector3(w, 4f, d));

        var director = level.AddComponent<EnemyDirector>();
        // AddRange copies the shared setups, so every level starts with lists of its own.
        director.enemiesDifficulty2.AddRange(tier2);
        director.enemiesDifficulty3.AddRange(tier3);
        level.AddComponent<ItemInfoUI>();
        level.AddComponent<ChatManager>();
        level.AddComponent<CameraGlitch>();
        var generator = level.AddComponent<LevelGenerator>();
        foreach (var p in new[] { new Vector3(-16f, 0f, -16f), new Vector3(17f, 0f, 0f), new Vector3(0f, 0f, 17f), new Vector3(-17f, 0f, 8f), new Vector3(10f, 0f, -17f) })
        {
            var point = new GameObject("Level Point").AddComponent<LevelPoint>();
            point.transform.SetParent(level.transform, false);
            point.transform.position = p;
            // Only the first point finds the list empty, so only (-16, 0, -16), a corner, is
            // marked as the start room.
            point.inStartRoom = generator.LevelPathPoints.Count == 0;
            generator.LevelPathPoints.Add(point);
        }

        var body = new GameObject("Player");
        // The body is active, so PhotonView's Awake has already given this view its ViewID. The
        // Hunter's vision below relies on that ID.
        var view = body.AddComponent<PhotonView>();
        Player = body.AddComponent<PlayerAvatar>();
        Player.photonView = view;
        Player.rb = body.AddComponent<Rigidbody>();
        Player.playerHealth = body.AddComponent<PlayerHealth>();
        Player.playerHealth.health = 60;
        PlayerAvatar.instance = Player;
        var controller = body.AddComponent<PlayerController>();
        controller.rb = Player.rb;
        controller.playerAvatarScript = Player;
        controller.EnergyCurrent = 10f;
        // This spot is also the third path point.
        Player.transform.position = new Vector3(0f, 0f, 17f);
        var eye = new GameObject("Main Camera");
        eye.transform.SetParent(body.transform, false);
        // The camera sits 1.5 m above the player's feet and turns with the body.
        eye.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        Eye = eye.AddComponent<Camera>();
        eye.AddComponent<CameraAim>();
        level.AddComponent<CameraUtils>().MainCamera = Eye;

        var hunter = new GameObject("Enemy - Hunter (in level)").AddComponent<EnemyParent>();
        // Hunter is the component on this object, and the EnemyParent points to the same one.
        Hunter = hunter.Enemy = hunter.gameObject.AddComponent<Enemy>();
        Hunter.Vision = hunter.gameObject.AddComponent<EnemyVision>();
        // This marks the Hunter as having already seen this player.
        Hunter.Vision.VisionTriggered[view.ViewID] = true;
        Hunter.TargetPlayerAvatar = Player;
        Hunter.transform.position = new Vector3(10f, 0f, 10f);
        // Program counts the monsters out as this list's size minus 1, leaving out this Hunter.
        director.enemiesSpawned.Add(hunter);
        // The level's first moments, before anyone acts.
        Wait(1.5f);
    }

    /// <summary>One frame with these keys pressed; held keys stay held until released.</summary>
    public static void Frame(params InputKey[] down)
    {
        // Down lasts for this one frame only. Held builds up across calls until the caller clears
        // SemiFunc.Held, as Program does after each press.
        SemiFunc.Down.UnionWith(down);
        SemiFunc.Held.UnionWith(down);
        Time.Frame();
        SemiFunc.Down.Clear();
    }

    public static void Wait(float seconds)
    {
        // The loop steps whole frames until Time.time reaches the end time, so a zero or negative
        // time runs no frame. The frame count depends on how far Time.Frame moves the clock.
        for (var end = Time.time + seconds; Time.time < end;) Frame();
    }

    /// <summary>Turns the view to look at a point.</summary>
    public static void Look(Vector3 at) => Eye.transform.rotation = Quaternion.LookRotation(at - Eye.transform.position);

    static T Preset<T>(string name) where T : ScriptableObject
    {
        // A preset that already has this name is reused, so asking again for the same name gives
        // back the same object.
        foreach (var p in Resources.FindObjectsOfTypeAll<T>()) if (p.name == name) return p;
        var made = ScriptableObject.CreateInstance<T>();
        made.name = name;
        return made;
    }

    /// <summary>A box with its foot at the given spot: a mesh, a grey material and a solid collider.</summary>
    public static GameObject Box(string name, Transform parent, Vector3 foot, Vector3 size, Vector3? offset = null)
    {
        var g = new GameObject(name);
        g.transform.SetParent(parent, false);
        g.transform.localPosition = foot;
        // By default the centre is half the height up, so the box's bottom rests on foot. An
        // offset moves the box away from the object's origin; a door uses this to put its origin
        // on its hinge edge.
        var center = offset ?? new Vector3(0f, size.y / 2f, 0f);
        var mesh = new Mesh { name = name };
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
            corners[i] = center + Vector3.Scale(size / 2f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
        mesh.vertices = corners;
        mesh.RecalculateBounds();
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name, color = new Color(0.6f, 0.3f, 0.2f) };
        var box = g.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        return g;
    }

    /// <summary>A locker with two doors on vertical hinges at its front (+z): the left one with the game's network parts, the right one on a plain joint.</summary>
    static void Locker(Transform module)
    {
        var locker = Box("Gym Locker", module, new Vector3(0f, 0f, 0f), new Vector3(1f, 2f, 0.5f));
        // The foot is at the locker's left edge, and the offset of +0.25 makes the door span x
        // −0.5 to 0 and y 0.05 to 1.95. Its origin, where the hinge point sits, is on the outer
        // edge, and z 0.27 puts it just in front of the locker's face at 0.25.
        var left = Box("Door", locker.transform, new Vector3(-0.5f, 0.05f, 0.27f), new Vector3(0.5f, 1.9f, 0.03f), new Vector3(0.25f, 0.95f, 0f));
        var point = new GameObject("Hinge Point").transform;
        point.SetParent(left.transform, false);
        var grab = left.AddComponent<PhysGrabHinge>();
        grab.hingePoint = point;
        left.AddComponent<PhotonView>();
        left.AddComponent<Rigidbody>();
        left.AddComponent<PhysGrabObject>();
        Hinge(left, -100f, 0f);
        // The right door mirrors the left one: it spans x 0 to 0.5, with its origin on the outer
        // edge at 0.5.
        var right = Box("Door", locker.transform, new Vector3(0.5f, 0.05f, 0.27f), new Vector3(0.5f, 1.9f, 0.03f), new Vector3(-0.25f, 0.95f, 0f));
        right.AddComponent<Rigidbody>();
        // The two doors have limit ranges of opposite sign, −100 to 0 and 0 to 110 degrees.
        Hinge(right, 0f, 110f);
    }

    static void Hinge(GameObject door, float min, float max)
    {
        var joint = door.AddComponent<HingeJoint>();
        // The hinge turns about the door's local up axis.
        joint.axis = Vector3.up;
        joint.useLimits = true;
        joint.limits = new JointLimits { min = min, max = max };
    }

    static void Enemy(string name, List<EnemySetup> tier)
    {
        var root = new GameObject("Enemy - " + name);
        root.transform.SetParent(prefabs.transform, false);
        var parent = root.AddComponent<EnemyParent>();
        var body = new GameObject("Enemy");
        body.transform.SetParent(root.transform, false);
        parent.Enemy = body.AddComponent<Enemy>();
        parent.Enemy.Vision = body.AddComponent<EnemyVision>();
        // The root is filed under "Enemies/" plus its own name, and the setup below points at that
        // same path.
        Resources.Table["Enemies/" + root.name] = root;
        var setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = "Enemy Setup - " + name;
        setup.spawnObjects.Add(new PrefabRef { PrefabName = root.name, ResourcePath = "Enemies/" + root.name });
        tier.Add(setup);
    }
}
