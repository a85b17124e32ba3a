/*
 * Covers the failure and edge paths of the shelter: loading, the level roll, chat-command
 * refusals, enter and exit guards, healing, breach timing, exit correction, lighting, furniture
 * layout and decals. Tests often change shared statics, such as plug-in config values, SemiFunc
 * flags, Resources.Table, Time.deltaTime and a private prefab field. Each such change is undone in
 * a finally block, so the next test in the process starts from the usual settings. Several worked
 * numbers come from the config written in Play: SafeSeconds 3 and MonstersPerBreach 2.
 */
using System.Linq;
using System.Reflection;
using Example;
using HarmonyLib;
using ShelterFromThe27thOfMarch;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>The rules and error paths that the jobs rest on.</summary>
public class Rules : Play
{
    [Fact]
    public void Load_AFailureToBuildIsLoggedAndThePluginStillLoads()
    {
        // The entry is saved so it can be put back; without it, the second load's build throws.
        var valuable = Resources.Table[Loot.Big];
        Resources.Table.Remove(Loot.Big);
        try
        {
            // A second Plugin component runs the load again in the same process.
            new GameObject("Loader Again").AddComponent<Plugin>();
        }
        finally
        {
            Resources.Table[Loot.Big] = valuable;
            // The second load patched again; one set of patches is put back.
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            new Harmony(Plugin.Guid).PatchAll(typeof(ShelterFromThe27thOfMarch.Patches));
        }
        Assert.Contains($"[Error  :ShelterFromThe27thOfMarch] Could not add the shelter: System.InvalidOperationException: the game's valuable {Loot.Big} isn't there", Log.ToString());
        // The door from the first load is still registered, so placing it still works after the
        // failed build.
        Assert.Equal("Placed the Shelter door 3 m away", Shelter.SpawnForTest());
    }

    [Fact]
    public void Level_NoDoorWhenTheRollMissesOrNoWallIsBare()
    {
        // A chance of 0 makes every roll miss; 1 is restored so the later GenerateDone can place a
        // door.
        Plugin.ShelterChance.Value = 0f;
        try { LevelGenerator.Instance.GenerateDone(); }
        finally { Plugin.ShelterChance.Value = 1f; }
        Assert.Contains("isn't in this level (rolled ", Log.ToString());
        // With every wall named Wall gone, the search has nothing to use, so it logs after a frame
        // and places no door.
        foreach (var wall in Resources.FindObjectsOfTypeAll<BoxCollider>().Where(c => c && c.name == "Wall"))
            Object.DestroyImmediate(wall.gameObject);
        LevelGenerator.Instance.GenerateDone();
        World.Frame();
        Assert.Contains("Shelter from the 27th of March: no bare wall found this level.", Log.ToString());
        Assert.False(Shelter.current);
    }

    [Theory]
    [InlineData("slope")]
    [InlineData("step")]
    [InlineData("bumpy")]
    [InlineData("in front")]
    public void ChatCommand_RefusesAWallThatIsNotBareAndFlat(string fault)
    {
        // This is the wall ahead of the player, who starts at z 17.
        var wall = Resources.FindObjectsOfTypeAll<BoxCollider>().Single(c => c && c.name == "Wall" && c.transform.position.z > 19f).gameObject;
        switch (fault)
        {
            case "slope":
                // A slanted strip on the wall, just where the first ray lands at 1.2 m.
                World.Box("Slant", null, new Vector3(0f, 1.15f, 20.04f), new Vector3(40f, 0.1f, 0.1f)).transform.rotation = Quaternion.Euler(-10f, 0f, 0f);
                break;
            case "step":
                // The player is raised 0.3 m onto the platform, so the floor at the wall lies 0.3
                // m below their feet.
                World.Box("Platform", null, new Vector3(0f, 0f, 17f), new Vector3(4f, 0.3f, 2f));
                Me.transform.position += Vector3.up * 0.3f;
                break;
            case "bumpy":
                // A groove 10 cm deep along the wall, from 1.3 to 1.6 m up.
                Object.DestroyImmediate(wall);
                // The middle strip sits 10 cm further back (z 20.35 against 20.25), which makes
                // the groove.
                World.Box("Wall", null, new Vector3(0f, 0f, 20.25f), new Vector3(40f, 1.3f, 0.5f));
                World.Box("Wall", null, new Vector3(0f, 1.3f, 20.35f), new Vector3(40f, 0.3f, 0.5f));
                World.Box("Wall", null, new Vector3(0f, 1.6f, 20.25f), new Vector3(40f, 2.4f, 0.5f));
                break;
            default:
                // A low rail 0.1 m high stands between the player at z 17 and the wall face.
                World.Box("Rail", null, new Vector3(0f, 0f, 19.2f), new Vector3(40f, 0.1f, 0.4f));
                break;
        }
        // The refusal comes back as the returned message, and the frame after it confirms no door
        // appears.
        Assert.Equal("No bare wall near you for the Shelter door", Shelter.SpawnForTest());
        World.Frame();
        Assert.False(Shelter.current);
    }

    [Fact]
    public void ChatCommand_RefusesOffTheHostWithoutAPlayerOrUnregistered()
    {
        // A client that isn't the master is refused first; with no local avatar, single-player is
        // refused next; with the private prefab field nulled by reflection, the last case is
        // refused.
        SemiFunc.Multiplayer = true;
        SemiFunc.MasterClient = false;
        Assert.Equal("Only the host can place the Shelter door", Shelter.SpawnForTest());
        SemiFunc.Multiplayer = false;
        PlayerAvatar.instance = null;
        Assert.Equal("Join a level first", Shelter.SpawnForTest());
        var registered = typeof(Shelter).GetField("prefab", BindingFlags.NonPublic | BindingFlags.Static);
        var prefab = registered.GetValue(null);
        registered.SetValue(null, null);
        try { Assert.Equal("the Shelter door isn't registered", Shelter.SpawnForTest()); }
        finally { registered.SetValue(null, prefab); }
    }

    [Fact]
    public void EnterAndExit_AreRefusedWhenDeadDisabledAlreadyInsideOrNotInside()
    {
        var door = PlaceDoor();
        var id = Me.photonView.ViewID;
        // Asking to exit before entering does nothing: the player stays at the spawn point (0, 0,
        // 17).
        door.AskExit(id);
        door.ExitRPC(id);
        Assert.Equal(new Vector3(0f, 0f, 17f), At);
        // A dead player's grab doesn't enter, and a disabled player's EnterRPC is ignored.
        Me.deadSet = true;
        Grab(door, InputKey.Interact);
        Me.deadSet = false;
        Me.isDisabled = true;
        door.EnterRPC(id);
        Assert.False(Shelter.AnyoneInside);
        Me.isDisabled = false;
        Grab(door, InputKey.Interact);
        Assert.True(Shelter.LocalInside);
        // Once inside, the player is moved aside; a second enter by RPC or by grab must leave them
        // where they are.
        Me.transform.position += Vector3.right;
        var there = At;
        door.EnterRPC(id);
        Grab(door, InputKey.Interact);
        Assert.Equal(there, At);
    }

    [Fact]
    public void Stay_HealFractionsCarryOverBetweenFrames()
    {
        Enter();
        var health = Me.playerHealth.health;
        // 2.5 a second over 0.3 s frames owes 0.75 a frame: 3 whole points in four frames.
        Time.deltaTime = 0.3f;
        try { for (int i = 0; i < 4; i++) World.Frame(); }
        finally { Time.deltaTime = 0.02f; }
        Assert.Equal(health + 3, Me.playerHealth.health);
    }

    [Fact]
    public void Breach_TheStayClockStartsAgainWhenTheRoomEmpties()
    {
        var door = Enter();
        // The first 2 s stay doesn't count once the room empties. After the second entry, 2 s is
        // still under SafeSeconds 3 and no monsters appear. At 3.5 s, MonstersPerBreach 2 come
        // out.
        World.Wait(2f);
        door.ExitRPC(Me.photonView.ViewID);
        World.Frame();
        door.EnterRPC(Me.photonView.ViewID);
        World.Wait(2f);
        Assert.Equal(0, Out);
        World.Wait(1.5f);
        Assert.Equal(2, Out);
    }

    [Fact]
    public void Breach_EachKindComesOutOnceEvenWhenItStandsInBothTiers()
    {
        // Six are asked for and only three kinds exist, so 3 come out after 4.5 s, past
        // SafeSeconds 3.
        Plugin.ShelterPerBreach.Value = 6;
        try
        {
            Enter();
            World.Wait(4.5f);
        }
        finally { Plugin.ShelterPerBreach.Value = 2; }
        Assert.Equal(3, Out);
    }

    [Fact]
    public void Exit_AMoveOutThatDidNotTakeIsCorrected()
    {
        var door = Enter();
        door.ExitRPC(Me.photonView.ViewID);
        // The player is put far from both the room and the door, as if the move out failed. Within
        // 0.5 s, they are put 1 m in front of the door and 0.1 m up.
        Me.transform.position = new Vector3(0f, 1100.1f, -3.6f);
        World.Wait(0.5f);
        Near(door.transform.position + door.transform.rotation * new Vector3(0f, 0.1f, 1f), At);
        Assert.Contains("Shelter: the move out didn't take; putting you at the door.", Log.ToString());
    }

    [Fact]
    public void Ambient_ComesBackWhenTheDoorGoesAwayWithThePlayerInside()
    {
        var ambient = RenderSettings.ambientLight;
        Enter();
        Assert.NotEqual(ambient, RenderSettings.ambientLight);
        // Loading a new level removes the door while the player is inside, and the ambient light
        // must return to its old value.
        World.Level();
        Assert.Equal(ambient, RenderSettings.ambientLight);
    }

    [Fact]
    public void Furniture_SnugPiecesShrinkingThePillarsAndGreying()
    {
        Enter();
        // Only direct children of the room with that name count, each measured as a room-space
        // box.
        Bounds[] Of(string name) => Room.GetComponentsInChildren<Transform>().Where(t => t.parent == Room && t.name == name).Select(Box).ToArray();
        var shelves = Of("Metal Storage Shelf").Where(b => b.center.x < 0f);
        // On the left side, the locker ends 2 cm short of the nearest shelf.
        Assert.Equal(shelves.Min(b => b.min.z) - 0.02f, Of("Gym Locker").Single(b => b.center.x < 0f).max.z, 3);
        Assert.Equal(2f, Of("Wooden Pallet")[0].size.x, 3);
        // The bed by the right wall would stand in the pillar at z 0.25 to 1.35, so it goes past it.
        Assert.Equal(1.38f, Of("Bed")[0].min.z, 3);

        // The first shelf's shared material holds the greyed colour and a four-pixel texture.
        var grey = Room.Find("Metal Storage Shelf").GetComponent<Renderer>().sharedMaterial;
        // The example's colour (0.6, 0.3, 0.2) has a luminance of 0.379.
        Assert.Equal(new[] { 0.3487f, 0.3601f, 0.379f }, new[] { grey.color.r, grey.color.g, grey.color.b }, (a, b) => Mathf.Abs(a - b) < 1e-3f);
        Assert.Equal(new Color32[] { new(69, 72, 76, 255), new(89, 92, 97, 255), new(69, 72, 76, 255), new(48, 50, 53, 255) },
            ((Texture2D)grey.mainTexture).GetPixels32());
    }

    [Fact]
    public void Decal_ShrinksToFitItsSurfaceOrIsDropped()
    {
        // A plate 0.5 m square, its face at z 0.05.
        World.Box("Plate", null, new Vector3(0f, 5f, 0f), new Vector3(0.5f, 0.5f, 0.1f));
        var holder = new GameObject("Decals").transform;
        Decal.Flat(holder, "shelter_blood0", new Vector3(0f, 5.25f, 0.054f), Vector3.forward, 1f, 0f);
        // The size-3 decal at the same spot is the one dropped, so only one mesh remains.
        Decal.Flat(holder, "shelter_blood1", new Vector3(0f, 5.25f, 0.054f), Vector3.forward, 3f, 0f);
        World.Frame();
        var decal = Assert.Single(holder.GetComponentsInChildren<MeshFilter>());
        // 1 shrinks by 15% a try to 0.522, where the edge probes (0.45 of it) land on the plate.
        Assert.Equal(0.522f, decal.transform.localScale.x, 3);
    }
}
