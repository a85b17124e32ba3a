using UnityEngine;

namespace ShelterFromThe27thOfMarch;

/// <summary>A message to the local player on the item-info line, shown for a while; the doors' prompts yield to it.</summary>
internal static class Tell
{
    private static string text;
    private static float until;

    internal static string ShowingNow => text != null && Time.time < until ? text : null;

    internal static void Local(string message, float seconds)
    {
        text = message;
        until = Time.time + seconds;
        Tick();
    }

    /// <summary>Renews the line each frame, since it fades unless it is.</summary>
    internal static void Tick()
    {
        if (ShowingNow != null && ItemInfoUI.instance) ItemInfoUI.instance.ItemInfoText(null, text, false);
    }
}
