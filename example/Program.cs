// The start: plays one visit to the shelter with the game and its mod loader stood in for by World.
using System;
using Example;
using ShelterFromThe27thOfMarch;
using UnityEngine;

World.Level();
void Show(string step) => Console.WriteLine(
    $"-- {step}: item info \"{ItemInfoUI.instance.Shown}\", player at {World.Player.transform.position}, " +
    $"health {World.Player.playerHealth.health}, monsters out {EnemyDirector.instance.enemiesSpawned.Count - 1}");

World.Frame();
LevelGenerator.Instance.GenerateDone();
World.Frame();
Show("level generated");
if (!Shelter.current)
{
    ChatManager.instance.chatMessage = "/shelter";
    ChatManager.instance.MessageSend();
    World.Frame();
    Show("typed /shelter");
    // The door's prompt yields to that message while it shows.
    World.Wait(4f);
}

Shelter.current.GetComponent<PhysGrabObject>().grabbedLocal = true;
World.Frame();
Show("grabbed the door");
World.Frame(InputKey.Interact);
SemiFunc.Held.Clear();
Shelter.current.GetComponent<PhysGrabObject>().grabbedLocal = false;
World.Wait(1f);
Show("pressed Interact");

World.Wait(Plugin.ShelterSafeSeconds.Value + 2f);
Show($"stayed {Plugin.ShelterSafeSeconds.Value + 2f:0} s");

// A locker door that swings by hand: stand 1.2 m out from it, toward the middle of the room, hold
// Info on it and turn the view.
var swing = Swing.All.FindLast(s => s);
var part = (BoxCollider)swing.Parts[0];
var at = part.transform.TransformPoint(part.center);
var closed = swing.transform.rotation;
var stand = at + (new Vector3(0f, at.y, 0f) - at).normalized * 1.2f;
World.Player.transform.position = new Vector3(stand.x, 1100f, stand.z);
World.Look(at);
World.Frame(InputKey.Info);
for (int i = 0; i < 30; i++)
{
    World.Eye.transform.rotation = Quaternion.Euler(0f, 3f, 0f) * World.Eye.transform.rotation;
    World.Frame();
}
SemiFunc.Held.Clear();
Show($"swung a locker door {Quaternion.Angle(closed, swing.transform.rotation):0} degrees open");

var exit = Resources.FindObjectsOfTypeAll<ExitDoor>()[^1];
exit.GetComponent<PhysGrabObject>().grabbedLocal = true;
World.Frame();
Show("grabbed the exit door");
World.Frame(InputKey.Interact);
SemiFunc.Held.Clear();
World.Wait(2f);
Show("pressed Interact");
