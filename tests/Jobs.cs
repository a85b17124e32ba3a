/*
 * Drives each feature of the plug-in through a simulated game world and checks the result against
 * the plug-in's settings. Every test starts from the base class's world, then places a door,
 * enters the shelter or sends an RPC, and advances time with frames or waits. The tests then read
 * player state, the shelter room's hierarchy, prompts and spawned enemies. Several timing checks
 * depend on the default settings asserted in the first test (3 safe seconds, 2 monsters a breach
 * with a cap of 4, and 2.5 health a second). Changing those defaults changes the expected numbers
 * elsewhere.
 */
using System.Linq;
using System.Reflection;
using Example;
using HarmonyLib;
using Photon.Pun;
using ShelterFromThe27thOfMarch;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>One test a job, from its start through the plug-in as the game joins it.</summary>
public class Jobs : Play
{
    [Fact]
    public void Load_ReadsTheSettingsPatchesAndRegistersBothDoors()
    {
        // These are the settings' default values, and later tests derive their expected timings
        // and counts from them.
        Assert.Equal((1f, 3f, 4, 2, 2.5f), (Plugin.ShelterChance.Value, Plugin.ShelterSafeSeconds.Value,
            Plugin.ShelterMaxMonsters.Value, Plugin.ShelterPerBreach.Value, Plugin.ShelterHealPerSecond.Value));
        // Each of these game methods must carry a patch owned by the plug-in's Guid, so that level
        // generation, chat and nearest-player lookups are hooked.
        foreach (var m in new MethodBase[] { AccessTools.Method(typeof(LevelGenerator), "GenerateDone"), AccessTools.Method(typeof(ChatManager), "MessageSend"),
                     AccessTools.Method(typeof(SemiFunc), "PlayerGetNearestPlayerAvatarWithinRange") })
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(m).Owners);
        var entrance = Resources.Load<GameObject>("Valuable Shelter");
        var exit = Resources.Load<GameObject>("Valuable Shelter Exit");
        Assert.NotNull(entrance.GetComponent<Shelter>());
        Assert.NotNull(exit.GetComponent<ExitDoor>());
        // Both doors must be non-valuable, very heavy, strong and without health, and they share
        // the same mesh and the same 1.5 by 2.45 by 0.2 collider resting on the floor.
        foreach (var door in new[] { entrance, exit })
        {
            var kind = door.GetComponent<NotValuableObject>();
            Assert.Equal(("Very Heavy", "Strong+", false), (kind.physAttributePreset.name, kind.durabilityPreset.name, kind.hasHealth));
            Assert.Null(door.GetComponent<ValuableObject>());
            Assert.Equal("shelter_door", door.GetComponentInChildren<MeshFilter>(true).sharedMesh.name);
            var box = door.GetComponent<BoxCollider>();
            Assert.Equal((new Vector3(0f, 1.225f, 0.1f), new Vector3(1.5f, 2.45f, 0.2f)), (box.center, box.size));
        }
    }

    [Fact]
    public void Level_TheHostSetsTheDoorInABareWallAwayFromTheTruck()
    {
        LevelGenerator.Instance.GenerateDone();
        World.Frame();
        var door = Shelter.current.transform;
        var p = door.position;
        // The inward direction is the axis of the door's larger horizontal coordinate, negated.
        // For example, a door at (19.995, 0, 3) gives (-1, 0, 0), so it must face back into the
        // level.
        var inward = Mathf.Abs(p.x) > Mathf.Abs(p.z) ? new Vector3(-Mathf.Sign(p.x), 0f, 0f) : new Vector3(0f, 0f, -Mathf.Sign(p.z));
        Assert.Equal(19.995f, Mathf.Max(Mathf.Abs(p.x), Mathf.Abs(p.z)), 3);
        Assert.True(Vector3.Angle(door.forward, inward) < 0.01f);
        // The door must also stand at least 12 m from the truck point (-16, 0, -16).
        Assert.True(Vector3.Distance(p, new Vector3(-16f, 0f, -16f)) >= 12f);
        Assert.Contains("Shelter from the 27th of March turned up.", Log.ToString());
    }

    [Fact]
    public void ChatCommand_PlacesTheDoorAgainstTheWallInFrontAndLetsOtherMessagesThrough()
    {
        ChatManager.instance.chatMessage = "hello";
        ChatManager.instance.MessageSend();
        var door = PlaceDoor();
        Assert.Equal("Placed the Shelter door 3 m away", Shown);
        Near(new Vector3(0f, 0f, 19.995f), door.transform.position);
        // The "hello" message must still reach the sent list, so the chat hook consumes only its
        // own command.
        Assert.Equal(new[] { "hello" }, ChatManager.instance.sent);
    }

    [Fact]
    public void Enter_GrabbingShowsThePromptAndInteractTakesThePlayerIntoTheBuiltRoom()
    {
        var door = PlaceDoor();
        var ambient = RenderSettings.ambientLight;
        World.Look(At + new Vector3(5f, 1.5f, 0f));
        Grab(door);
        Assert.Equal("Placed the Shelter door 3 m away", Shown);
        // Directly after placement the grab still shows the placement message; only after the 4 s
        // wait does the Enter prompt appear.
        World.Wait(4f);
        Grab(door);
        Assert.Equal("Enter <color=#FFFFFF>[<u><b>E</b></u>]</color>", Shown);
        Grab(door, InputKey.Interact);
        Assert.True(Shelter.LocalInside);
        Assert.Equal(1100.1f, At.y, 3);
        Assert.Equal("The safest place on Earth.", Shown);
        Assert.False(World.Hunter.Vision.VisionTriggered[Me.photonView.ViewID]);
        // Entering must clear the hunter's sight of the local player and set its chase-disabled
        // timer to 1.
        Assert.Equal(1f, World.Hunter.chaseDisabledTimer);

        Assert.Equal(8, Room.Find("Room").GetComponentsInChildren<BoxCollider>().Length);
        Assert.Equal(5, Room.Find("Room").GetComponentsInChildren<MeshFilter>().Length);
        Near(new Vector3(0f, 1100f, -5f), Exit.transform.position);
        Assert.Equal(2, Room.GetComponentsInChildren<Light>().Count(l => l.type == LightType.Spot && l.cookie));
        Assert.Equal(2, Room.GetComponentsInChildren<Renderer>().Count(r => r.name == "Window"));
        Assert.True(Room.GetComponentsInChildren<MeshFilter>().Count(f => f.name == "Blood") > 50);
        // Seen from outside, a pillar decal's u runs to the viewer's right, so its texture isn't mirrored.
        var pillar = Room.GetComponentsInChildren<MeshFilter>().First(f => f.sharedMesh.name == "Pillar Decal").sharedMesh;
        Assert.True((pillar.uv[2].x - pillar.uv[0].x) * Vector3.Dot(pillar.vertices[2] - pillar.vertices[0], Vector3.Cross(Vector3.up, -pillar.normals[0])) > 0f);
        Assert.Contains(Room.GetComponentsInChildren<AudioSource>(), a => a.loop && a.isPlaying);
        Assert.Contains(Room.GetComponentsInChildren<Transform>(), t => t.name == "Bed");
        World.Wait(0.2f);
        // After 0.2 s the view must be turned to yaw 0, and the ambient light must be swapped for
        // the room's darker value.
        Assert.Equal(0f, World.Eye.transform.rotation.eulerAngles.y, 3);
        Assert.Equal(new Color(0.03f, 0.035f, 0.045f), RenderSettings.ambientLight);
        Assert.NotEqual(ambient, RenderSettings.ambientLight);
    }

    [Fact]
    public void Stay_HealsRefillsEnergyAndPutsAFallenPlayerBack()
    {
        Enter();
        var health = Me.playerHealth.health;
        PlayerController.instance.EnergyCurrent = 37f;
        // Over 1.6 s at the default 2.5 health a second the player gains 1.6 * 2.5 = 4 health.
        // Energy, set to 37 first, must be refilled to 40.
        World.Wait(1.6f);
        Assert.Equal(health + 4, Me.playerHealth.health);
        Assert.Equal(40f, PlayerController.instance.EnergyCurrent);
        // A player dropped 10 m below the room's floor must be put back at the room's standing
        // point within a single frame.
        Me.transform.position = new Vector3(1f, 1090f, 1f);
        World.Frame();
        Near(new Vector3(0f, 1100.1f, -3.6f), At);
    }

    [Fact]
    public void Furniture_TheGamesPiecesStandGreyedAgainstTheWallsWithTheirDoors()
    {
        Enter();
        var pieces = Room.GetComponentsInChildren<Transform>().Where(t => t.parent == Room && t.name != "Room" && t.GetComponent<BoxCollider>()).ToList();
        // The expected names are sorted because the test makes no assumption about the order of
        // the children.
        Assert.Equal(new[] { "Barrel", "Bed", "Gym Locker", "Gym Locker", "Metal Storage Shelf", "Metal Storage Shelf", "Metal Storage Shelf", "Wooden Pallet" },
            pieces.Select(p => p.name).OrderBy(n => n));
        foreach (var piece in pieces)
        {
            var b = Box(piece);
            Assert.True(b.min.x >= -4f && b.max.x <= 4f && b.min.z >= -5f && b.max.z <= 5f && b.max.y < 3.6f, $"{piece.name} at {b.min} {b.max}");
            // Every piece must fit in the 8 by 10 room below 3.6 m, with one face 0.03 m inside
            // the left, right or back wall. Its bottom must sit 0.002 m above the floor.
            Assert.True(Mathf.Abs(b.min.x + 3.97f) < 0.01f || Mathf.Abs(b.max.x - 3.97f) < 0.01f || Mathf.Abs(b.max.z - 4.97f) < 0.01f, $"{piece.name} off the walls");
            Assert.Equal(0.002f, b.min.y, 4);
            Assert.All(piece.GetComponentsInChildren<Renderer>(), r => Assert.EndsWith("(shelter grey)", r.sharedMaterial.name));
            // A piece may keep no physics body, joint or behaviour other than Swing, so it stays
            // put apart from its doors.
            Assert.DoesNotContain(piece.GetComponentsInChildren<Component>(), c => c is Rigidbody || c is Joint || c is MonoBehaviour && c is not Swing);
        }
        // The locker door with the game's network parts is a registered network copy; the other swings by hand.
        var copies = Resources.FindObjectsOfTypeAll<PhysGrabHinge>().Where(h => h && h.gameObject.activeInHierarchy).ToList();
        Assert.Equal(2, copies.Count);
        Assert.All(copies, c => Assert.StartsWith("Shelter Gym Locker Door 0", c.name));
        Assert.All(copies, c => Assert.Null(c.GetComponentInChildren<Swing>()));
        Assert.Equal(2, pieces.Sum(p => p.GetComponentsInChildren<Swing>().Length));
    }

    [Fact]
    public void SwingDoor_HoldingInfoDragsItAboutItsHingeToItsLimitAndTheNetworkSetsIt()
    {
        var door = Enter();
        World.Wait(0.5f);
        var swing = Swing.All.Last(s => s);
        var part = (BoxCollider)swing.Parts[0];
        var at = part.transform.TransformPoint(part.center);
        var closed = swing.transform.rotation;
        // The player stands 1.2 m from the door part toward the room's vertical centre line, at
        // floor height, facing the part.
        var stand = at + (new Vector3(0f, at.y, 0f) - at).normalized * 1.2f;
        Me.transform.position = new Vector3(stand.x, 1100f, stand.z);
        World.Look(at);
        World.Frame(InputKey.Info);
        // Each frame turns the view 3°, so 10 frames give 30° and the door must have followed by
        // 10° to 60°. A further 60 frames (180°) must stop the door at its 110° limit.
        for (int i = 0; i < 10; i++)
        {
            World.Eye.transform.rotation = Quaternion.Euler(0f, 3f, 0f) * World.Eye.transform.rotation;
            World.Frame();
        }
        Assert.InRange(Quaternion.Angle(closed, swing.transform.rotation), 10f, 60f);
        for (int i = 0; i < 60; i++)
        {
            World.Eye.transform.rotation = Quaternion.Euler(0f, 3f, 0f) * World.Eye.transform.rotation;
            World.Frame();
        }
        Assert.Equal(110f, Quaternion.Angle(closed, swing.transform.rotation), 1);
        // Releasing the hold first keeps the network call at 30° from being overridden by the
        // drag.
        SemiFunc.Held.Clear();

        door.LockerRPC(Swing.All.IndexOf(swing), 30f);
        World.Wait(1f);
        Assert.Equal(30f, Quaternion.Angle(closed, swing.transform.rotation), 1);
    }

    [Fact]
    public void Exit_InteractOnTheExitDoorPutsThePlayerInFrontOfTheEntranceAndTurnsTheViewBack()
    {
        var ambient = RenderSettings.ambientLight;
        var door = Enter();
        World.Wait(4f);
        Grab(Exit);
        Assert.Equal("Exit <color=#FFFFFF>[<u><b>E</b></u>]</color>", Shown);
        Grab(Exit, InputKey.Interact);
        Assert.False(Shelter.LocalInside);
        Near(door.transform.position + door.transform.rotation * new Vector3(0f, 0.1f, 1f), At);
        World.Wait(0.3f);
        Assert.Equal(ambient, RenderSettings.ambientLight);
        Assert.Equal(door.transform.rotation.eulerAngles.y, World.Eye.transform.rotation.eulerAngles.y, 2);
    }

    [Fact]
    public void Breach_MonstersBreakOutAfterSafeSecondsAwayFromThePlayersAgainUpToTheCap()
    {
        var door = PlaceDoor();
        door.EnterRPC(Remote().photonView.ViewID);
        // At 2.9 s, just under the 3 safe seconds, nothing is out yet; by 3.9 s the first breach
        // has spawned 2 different monsters.
        World.Wait(2.9f);
        Assert.Equal(0, Out);
        World.Wait(1f);
        // The first spawned enemy is skipped so that only those from the breach are checked.
        var first = EnemyDirector.instance.enemiesSpawned.Skip(1).ToList();
        Assert.Equal(2, first.Select(e => e.name).Distinct().Count());
        Assert.All(first, e => Assert.True(Vector3.Distance(e.transform.position, At) >= 15f));
        Assert.Equal("Everything has broken out.", Shown);
        Assert.Equal(1, CameraGlitch.Instance.longGlitches);
        // Three seconds later a second breach brings the count to the cap of 4, and after a
        // further 3 s it stays at 4.
        World.Wait(3f);
        Assert.Equal(4, Out);
        World.Wait(3f);
        Assert.Equal(4, Out);
    }

    [Fact]
    public void HeldInPlace_TheHostKeepsBothDoorsKinematicUnbreakableAndWherePlaced()
    {
        var door = Enter();
        World.Frame();
        foreach (var d in new Component[] { door, Exit })
        {
            var placed = (d.transform.position, d.transform.rotation);
            var grab = d.GetComponent<PhysGrabObject>();
            grab.rb.isKinematic = false;
            grab.rb.linearVelocity = Vector3.one;
            // The door is pushed 0.3 m aside and turned 40° while it is non-kinematic and moving.
            // One frame must restore its pose, kinematic state and zero velocity.
            d.transform.SetPositionAndRotation(placed.position + Vector3.right * 0.3f, Quaternion.Euler(0f, 40f, 0f) * placed.rotation);
            World.Frame();
            Assert.Equal(placed, (d.transform.position, d.transform.rotation));
            Assert.True(grab.rb.isKinematic);
            Assert.Equal(Vector3.zero, grab.rb.linearVelocity);
            Assert.True(grab.overrideKinematicTimer > 0f && grab.overrideIndestructibleTimer > 0f);
        }
    }

    [Fact]
    public void AtTheDoor_EnemiesMeasureAShelteredPlayerFromInFrontOfTheDoor()
    {
        var door = PlaceDoor();
        // Before entering, the player is found near the wall. Once sheltered, the player counts as
        // standing 1 m in front of the door, so a search around the player's real spot in the room
        // finds nobody.
        Assert.Same(Me, SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(4f, new Vector3(0f, 0f, 14f)));
        Grab(door, InputKey.Interact);
        Assert.Same(Me, SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(1.2f, door.transform.position + door.transform.forward));
        Assert.Null(SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(5f, At));
    }

    [Fact]
    public void Multiplayer_RequestsGoThroughTheViewAndAPlayerWhoLeftIsDropped()
    {
        SemiFunc.Multiplayer = true;
        var door = Enter();
        Assert.True(Shelter.LocalInside);
        door.GetComponent<PhotonView>().RPC("ExitRPC", RpcTarget.MasterClient, Me.photonView.ViewID);
        Assert.False(Shelter.AnyoneInside);
        var other = Remote();
        door.GetComponent<PhotonView>().RPC("EnterRPC", RpcTarget.MasterClient, other.photonView.ViewID);
        Assert.True(Shelter.IsInside(other));
        // After the remote player's object is destroyed, two frames must pass before the player is
        // dropped from the inside list.
        Object.Destroy(other.gameObject);
        World.Frame();
        World.Frame();
        Assert.False(Shelter.AnyoneInside);
    }
}
