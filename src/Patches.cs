using HarmonyLib;
using UnityEngine;

namespace ShelterFromThe27thOfMarch;

/// <summary>What joins the plug-in to the game: the level being ready, the chat's test command, and the enemies' search for the nearest player.</summary>
internal static class Patches
{
    [HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.GenerateDone))]
    [HarmonyPostfix]
    private static void LevelDone() => Shelter.LevelReady();

    /// <summary>"/shelter" places the door and says how it went, instead of being sent.</summary>
    [HarmonyPatch(typeof(ChatManager), nameof(ChatManager.MessageSend))]
    [HarmonyPrefix]
    private static bool Chat(ChatManager __instance)
    {
        if (__instance.chatMessage != "/shelter") return true;
        Tell.Local(Shelter.SpawnForTest(), 4f);
        __instance.chatMessage = "";
        return false;
    }

    /// <summary>While anyone is inside, a sheltered player is measured from the spot in front of the door.</summary>
    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.PlayerGetNearestPlayerAvatarWithinRange))]
    [HarmonyPrefix]
    private static bool Nearest(float range, Vector3 position, ref PlayerAvatar __result)
    {
        if (!Shelter.AnyoneInside) return true;
        __result = null;
        foreach (var p in SemiFunc.PlayerGetList())
        {
            var d = Vector3.Distance(Shelter.Where(p), position);
            if (d <= range) { range = d; __result = p; }
        }
        return false;
    }
}
