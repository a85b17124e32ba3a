// Stands in for the game's own classes: plain, with the fields that the plug-in reads and plain logic
// where it calls a method. The host's part (example/) fills them in; the methods that the plug-in
// patches are kept from inlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Photon.Pun;
using UnityEngine;

public enum InputKey { Interact, Grab, Info }

public static class SemiFunc
{
    // Set by the host's part: the session, the level, and the keys down and held in this frame.
    public static bool Multiplayer, MasterClient = true, InLevel;
    public static readonly HashSet<InputKey> Down = new(), Held = new();
    public static readonly Dictionary<string, string> KeyNames = new() { ["interact"] = "E", ["grab"] = "Mouse 0", ["info"] = "Q" };

    /// <summary>
    /// Both answers come from the Multiplayer and MasterClient fields that the host sets, not from
    /// the game's session state or from Photon as in the game.
    /// </summary>
    public static bool IsMultiplayer() => Multiplayer;
    public static bool IsMasterClientOrSingleplayer() => !Multiplayer || MasterClient;
    public static bool RunIsLevel() => InLevel;
    public static bool InputDown(InputKey key) => Down.Contains(key);
    public static bool InputHold(InputKey key) => Held.Contains(key);
    public static string InputDisplayReplaceTags(string text, string prefix, string suffix) =>
        Regex.Replace(text, @"\[(\w+)\]", m => prefix + KeyNames[m.Groups[1].Value] + suffix);

    public static List<PlayerAvatar> PlayerGetList() => PlayerAvatar.list.Where(p => p).ToList();
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int id) =>
        PlayerGetList().FirstOrDefault(p => p.photonView && p.photonView.ViewID == id);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static PlayerAvatar PlayerGetNearestPlayerAvatarWithinRange(float range, Vector3 position)
    {
        PlayerAvatar best = null;
        foreach (var p in PlayerGetList())
        {
            var d = Vector3.Distance(p.transform.position, position);
            if (d <= range) { range = d; best = p; }
        }
        return best;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    internal static readonly List<PlayerAvatar> list = new();
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public Rigidbody rb;
    public bool isDisabled, deadSet;

    void Awake() => list.Add(this);
    void OnDestroy() => list.Remove(this);

    public void Spawn(Vector3 position, Quaternion rotation, bool fromHost) => transform.SetPositionAndRotation(position, rotation);
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
    public PlayerAvatar playerAvatarScript;
    public float EnergyCurrent, EnergyStart = 40f;
    void Awake() => instance = this;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100, maxHealth = 100;
    public void Heal(int amount, bool effect) => health = Math.Min(maxHealth, health + amount);
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbedLocal;
    public Rigidbody rb;
    public float overrideKinematicTimer, overrideIndestructibleTimer;
    void Awake() => rb = GetComponent<Rigidbody>();
    void Update() { overrideKinematicTimer -= Time.deltaTime; overrideIndestructibleTimer -= Time.deltaTime; }
    public void OverrideKinematic(float time) => overrideKinematicTimer = time;
    public void OverrideIndestructible(float time) => overrideIndestructibleTimer = time;
}

public class PhysGrabHinge : MonoBehaviour
{
    public Transform hingePoint;
    public PhysGrabHinge[] wallTagHinges = [];
    public GameObject[] wallTagObjects = [];
    public LowPassTrigger[] lowPassTriggers = [];
}

public class LowPassTrigger : MonoBehaviour { }
public class PhysAttribute : ScriptableObject { }
public class PhysAudio : ScriptableObject { }
public class Durability : ScriptableObject { }

public class ValuableObject : MonoBehaviour
{
    public PhysAttribute physAttributePreset;
    public PhysAudio audioPreset;
    public Durability durabilityPreset;
}

public class NotValuableObject : MonoBehaviour
{
    public PhysAttribute physAttributePreset;
    public PhysAudio audioPreset;
    public Durability durabilityPreset;
    public bool hasHealth = true;
}

// The line that shows what a held item is; a text fades unless it is renewed.
public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    string text;
    float until;
    public string Shown => Time.time <= until ? text : null;
    void Awake() => instance = this;
    public void ItemInfoText(Component item, string message, bool enemy)
    {
        text = message;
        until = Time.time + 0.1f;
    }
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    void Awake() => Instance = this;
    public void SetPlayerAim(Quaternion rotation, bool setRotation) => transform.rotation = rotation;
}

public class CameraGlitch : MonoBehaviour
{
    public static CameraGlitch Instance;
    public int longGlitches;
    void Awake() => Instance = this;
    public void PlayLong() => longGlitches++;
}

public class CameraUtils : MonoBehaviour
{
    public static CameraUtils Instance;
    public Camera MainCamera;
    void Awake() => Instance = this;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public List<Level> levels = new();
    void Awake() => instance = this;
}

public class Level : ScriptableObject
{
    public List<PrefabRef> ModulesNormal1 = new(), ModulesNormal2 = new(), ModulesNormal3 = new(),
        ModulesPassage1 = new(), ModulesPassage2 = new(), ModulesPassage3 = new(),
        ModulesDeadEnd1 = new(), ModulesDeadEnd2 = new(), ModulesDeadEnd3 = new(), StartRooms = new();
}

public class PrefabRef
{
    public string PrefabName, ResourcePath;
    public AssetBundle Bundle;
    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath);
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public List<LevelPoint> LevelPathPoints = new();
    public bool Generated;
    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDone() => Generated = true;
}

public class LevelPoint : MonoBehaviour
{
    public bool inStartRoom, Truck;
    public RoomVolume Room;
}

public class RoomVolume : MonoBehaviour { public bool Truck; }

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty2 = new(), enemiesDifficulty3 = new();
    public List<EnemyParent> enemiesSpawned = new();
    void Awake() => instance = this;
}

public class EnemySetup : ScriptableObject { public List<PrefabRef> spawnObjects = new(); }
public class EnemyParent : MonoBehaviour { public Enemy Enemy; }

public class Enemy : MonoBehaviour
{
    public bool HasVision = true;
    public EnemyVision Vision;
    public PlayerAvatar TargetPlayerAvatar;
    public float chaseDisabledTimer;
    public void DisableChase(float time) => chaseDisabledTimer = time;
}

public class EnemyVision : MonoBehaviour { public readonly Dictionary<int, bool> VisionTriggered = new(); }

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    public string chatMessage = "";
    public readonly List<string> sent = new();
    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MessageSend()
    {
        sent.Add(chatMessage);
        chatMessage = "";
    }
}
