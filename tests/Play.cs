/*
 * Gives every test a fresh level and shared helpers for driving the shelter door. The static
 * constructor writes the plug-in's config file before any test instance exists. Each instance then
 * sends console output into its own Log and calls World.Level. The helpers place the door through
 * the chat command, grab it for a frame, make a second player, and measure room furniture. The
 * assembly attribute runs tests one at a time, because they all share singletons such as
 * ChatManager.instance, the console writer and the plug-in's settings.
 */
using System.IO;
using System.Linq;
using Example;
using ShelterFromThe27thOfMarch;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Each test starts in a new level of the example's world, with the plug-in loaded once per process from these settings.</summary>
public abstract class Play
{
    /// <summary>
    /// Tests read their log lines from this text, so it holds only what was written since this test
    /// started.
    /// </summary>
    protected readonly StringWriter Log = new();

    static Play()
    {
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/galletia.shelterfromthe27thofmarch.cfg",
            "[Shelter]\n# out of range on purpose\nChancePerLevel = 5\nSafeSeconds = 3\nMaxMonsters = 4\nMonstersPerBreach = 2\nHealPerSecond = 2.5\n");
    }

    protected Play()
    {
        System.Console.SetOut(Log);
        World.Level();
    }

    protected static PlayerAvatar Me => World.Player;
    protected static Vector3 At => Me.transform.position;
    protected static string Shown => ItemInfoUI.instance.Shown;
    /// <summary>
    /// Subtracting one makes a level with no breach read 0, as the breach tests expect.
    /// </summary>
    protected static int Out => EnemyDirector.instance.enemiesSpawned.Count - 1;

    /// <summary>
    /// The tolerance is 2 mm, checked on the straight-line distance.
    /// </summary>
    protected static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 2e-3f, $"{actual} is not {expected}");

    private protected static Shelter PlaceDoor()
    {
        ChatManager.instance.chatMessage = "/shelter";
        ChatManager.instance.MessageSend();
        // One frame lets the command take effect before Shelter.current is read.
        World.Frame();
        return Shelter.current;
    }

    protected static void Grab(Component door, params InputKey[] keys)
    {
        // The door counts as held for exactly one frame with the given keys down; clearing Held
        // afterwards keeps later frames from seeing a grab.
        door.GetComponent<PhysGrabObject>().grabbedLocal = true;
        World.Frame(keys);
        door.GetComponent<PhysGrabObject>().grabbedLocal = false;
        SemiFunc.Held.Clear();
    }

    protected static PlayerAvatar Remote()
    {
        var other = new GameObject("Other Player").AddComponent<PlayerAvatar>();
        other.photonView = other.gameObject.AddComponent<Photon.Pun.PhotonView>();
        // The second player stands well away from the door, at (-10, 0, 10), with its own
        // PhotonView.
        other.transform.position = new Vector3(-10f, 0f, 10f);
        return other;
    }

    private protected static Shelter Enter()
    {
        var door = PlaceDoor();
        Grab(door, InputKey.Interact);
        World.Frame();
        return door;
    }

    /// <summary>
    /// Single throws unless exactly one active exit door exists.
    /// </summary>
    private protected static ExitDoor Exit => Resources.FindObjectsOfTypeAll<ExitDoor>().Single(e => e && e.gameObject.activeInHierarchy);
    protected static Transform Room => Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g && g.name == Shelter.DisplayName + " (inside)").transform;

    /// <summary>The world box of a piece's solid collider, in room space.</summary>
    protected static Bounds Box(Component piece)
    {
        var c = piece.GetComponent<BoxCollider>();
        var b = new Bounds(Room.InverseTransformPoint(c.transform.TransformPoint(c.center)), Vector3.zero);
        // All eight corners are taken into room space, so a rotated collider still gives an
        // axis-aligned box in the room's axes.
        foreach (var s in new[] { -0.5f, 0.5f })
            foreach (var t in new[] { -0.5f, 0.5f })
                foreach (var u in new[] { -0.5f, 0.5f })
                    b.Encapsulate(Room.InverseTransformPoint(c.transform.TransformPoint(c.center + Vector3.Scale(c.size, new Vector3(s, t, u)))));
        return b;
    }
}
