using System;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ShelterFromThe27thOfMarch;

/// <summary>The doors are cloned from one of the game's big valuables, so they carry its physics and network parts.</summary>
internal static class Loot
{
    /// <summary>The resource path of the big valuable the doors are cloned from.</summary>
    internal const string Big = "Valuables/03 Big/Valuable Big Safe";

    /// <summary>A copy of the valuable under its own holder, so it stays inactive and is kept across levels, without the valuable's own model.</summary>
    internal static GameObject CloneValuable(string valuable, string name, out Material baseMat, out BoxCollider box)
    {
        var src = Resources.Load<GameObject>(valuable);
        if (!src) throw new InvalidOperationException($"the game's valuable {valuable} isn't there to clone");
        var obj = Object.Instantiate(src, Holder(name).transform);
        obj.name = name;
        var look = obj.GetComponentInChildren<Renderer>(true);
        baseMat = look ? look.sharedMaterial : null;
        box = obj.GetComponentInChildren<BoxCollider>(true);
        foreach (var r in obj.GetComponentsInChildren<Renderer>(true)) Object.DestroyImmediate(r);
        foreach (var f in obj.GetComponentsInChildren<MeshFilter>(true)) Object.DestroyImmediate(f);
        return obj;
    }

    /// <summary>Gives the valuable the game's physics and durability presets of those names; a name not found keeps its own.</summary>
    internal static void Feel(GameObject obj, string physics, string durability)
    {
        var v = obj.GetComponent<ValuableObject>();
        if (!v) return;
        v.physAttributePreset = Preset(physics, v.physAttributePreset);
        v.durabilityPreset = Preset(durability, v.durabilityPreset);
    }

    private static T Preset<T>(string name, T keep) where T : Object
    {
        foreach (var p in Resources.FindObjectsOfTypeAll<T>())
            if (p.name == name) return p;
        Plugin.Log.LogWarning($"Shelter: the game has no {typeof(T).Name} preset \"{name}\"; the door keeps its own.");
        return keep;
    }

    internal static void FitBox(BoxCollider box, Bounds b)
    {
        box.center = b.center;
        box.size = b.size;
    }

    internal static PrefabRef Register(GameObject obj, bool valuable)
    {
        var prefab = NetworkPrefabs.RegisterNetworkPrefab(obj.name, obj);
        if (valuable) Valuables.RegisterValuable(obj);
        return prefab;
    }

    /// <summary>An inactive object kept across levels: prefab copies under it don't run their scripts.</summary>
    internal static GameObject Holder(string name)
    {
        var h = new GameObject(name);
        h.SetActive(false);
        Object.DontDestroyOnLoad(h);
        return h;
    }
}
