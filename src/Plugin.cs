/*
 * Sets up a BepInEx plugin that, once loaded, binds the shelter's settings into static config
 * entries, applies the Harmony patches declared in Patches, and then builds and registers the
 * shelter. Other classes read the static Log and config entries, so Awake has to run before they
 * touch them, or they will find them null.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ShelterFromThe27thOfMarch;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("REPOLib")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "galletia.shelterfromthe27thofmarch";
    public const string Name = "ShelterFromThe27thOfMarch";
    public const string Version = "1.0.1";

    internal static ManualLogSource Log;

    internal static ConfigEntry<float> ShelterChance, ShelterSafeSeconds, ShelterHealPerSecond;
    internal static ConfigEntry<int> ShelterMaxMonsters, ShelterPerBreach;

    private void Awake()
    {
        Log = Logger;
        // The AcceptableValueRange keeps this chance between 0 and 1.
        ShelterChance = Config.Bind("Shelter", "ChancePerLevel", 0.3f,
            new ConfigDescription("Chance its door turns up in a level, set into a bare wall.",
                new AcceptableValueRange<float>(0f, 1f)));
        ShelterSafeSeconds = Config.Bind("Shelter", "SafeSeconds", 30f,
            "How long anyone can stay inside before the dangerous monsters break out (and again every this many seconds while anyone stays).");
        ShelterMaxMonsters = Config.Bind("Shelter", "MaxMonsters", 20,
            "Most monsters it can let loose in one level, in all. Many more and the game may struggle.");
        ShelterPerBreach = Config.Bind("Shelter", "MonstersPerBreach", 6,
            "How many it lets loose each breach: different tier 2 and tier 3 monsters, one of each, picked at random.");
        ShelterHealPerSecond = Config.Bind("Shelter", "HealPerSecond", 1f,
            "Health that slowly comes back each second inside.");

        // Patching runs before BuildAndRegister is called.
        new Harmony(Guid).PatchAll(typeof(Patches));

        // An exception while building the shelter is logged, not rethrown, so Awake still finishes
        // and the patches applied above stay in place.
        try { Shelter.BuildAndRegister(); }
        catch (Exception ex) { Log.LogError("Could not add the shelter: " + ex); }
    }
}
