using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace ShelterFromThe27thOfMarch;

/// <summary>The game's own furniture in the shelter: shelves, lockers or cabinets, a barrel, pallets and a bed, taken as prefabs from the levels, stripped of their physics, greyed, and set against the walls.</summary>
internal static class Props
{
    /// <summary>
    /// Half the room's width (x) and depth (z) in room space, so pieces are kept within -4..4 on x
    /// and -5..5 on z.
    /// </summary>
    private const float HalfW = 4f, HalfD = 5f;

    private static bool searched;

    /// <summary>
    /// Set while Find runs, so a second Find started meanwhile returns at once.
    /// </summary>
    private static bool searching;

    /// <summary>
    /// Each entry's picks are tried in order and the first one found is used. Wall 'L' is -x, 'R'
    /// is +x, 'F' is the +z end wall, and any other letter is the -z wall. A snug piece is pushed
    /// against the pieces already placed on its wall, so it must come after them in this list; its
    /// 'along' of -9 is clamped to the wall's -z end.
    /// </summary>
    private static readonly (string[] picks, char wall, float along, float maxW, float maxD, bool snug)[] Plan =
    {
        // shelves along the side walls
        (new[] { "Metal Storage Shelf", "Arctic Shelf", "Wall Shelf" }, 'L', -2.4f, 9f, 9f, false),
        (new[] { "Metal Storage Shelf", "Arctic Shelf", "Wall Shelf" }, 'L', 0.9f, 9f, 9f, false),
        (new[] { "Metal Storage Shelf", "Arctic Shelf", "Wall Shelf" }, 'R', -2.4f, 9f, 9f, false),
        (new[] { "Gym Locker", "Cabinet" }, 'L', -9f, 9f, 9f, true),
        (new[] { "Gym Locker", "Cabinet" }, 'R', -9f, 9f, 9f, true),
        // the barrel and the pallets against the end wall
        (new[] { "Barrel Big", "Barrel" }, 'F', 3.4f, 9f, 9f, false),
        (new[] { "Wooden Pallet Boxes", "Wooden Pallet" }, 'F', -3.2f, 2f, 2f, false),
        // the bed along the right wall
        (new[] { "Bed", "Manor Bed New 1" }, 'R', 2.3f, 9f, 9f, false),
    };

    /// <summary>
    /// Keyed by transform name. These are children of the loaded prefab assets, not instances, so
    /// each placement instantiates from them.
    /// </summary>
    private static readonly Dictionary<string, GameObject> found = new();

    /// <summary>Door copies registered as network prefabs, per found prop: the hinge's path inside the prop, the prefab, and the copy's scale.</summary>
    private static readonly Dictionary<string, List<(string path, PrefabRef prefab, Vector3 scale)>> doors = new();

    /// <summary>Search the levels' module prefabs for the planned props, then register network door copies for them. A Furnish call made meanwhile runs at the end.</summary>
    internal static IEnumerator Find()
    {
        if (!searched)
        {
            if (searching)
            {
                yield break;
            }
            searching = true;
            var want = new HashSet<string>();
            foreach (var (picks, _, _, _, _, _) in Plan)
            {
                foreach (var p in picks)
                {
                    want.Add(p);
                }
            }
            var levels = RunManager.instance != null ? RunManager.instance.levels : null;
            if (levels != null)
            {
                foreach (var level in levels)
                {
                    if (level == null)
                    {
                        continue;
                    }
                    var lists = new[]
                    {
                        level.ModulesNormal1, level.ModulesNormal2, level.ModulesNormal3,
                        level.ModulesPassage1, level.ModulesPassage2, level.ModulesPassage3,
                        level.ModulesDeadEnd1, level.ModulesDeadEnd2, level.ModulesDeadEnd3, level.StartRooms,
                    };
                    foreach (var list in lists)
                    {
                        if (list == null)
                        {
                            continue;
                        }
                        foreach (var prefab in list)
                        {
                            // Stops loading once every wanted name has a match. This only ends the
                            // current list, and the later lists are checked the same way.
                            if (found.Count >= want.Count)
                            {
                                break;
                            }
                            GameObject go = null;
                            AsyncOperation op = null;
                            // A broken prefab reference can throw here, and that prefab is
                            // skipped.
                            try
                            {
                                if (prefab != null && prefab.IsValid() && !string.IsNullOrEmpty(prefab.ResourcePath))
                                {
                                    op = prefab.Bundle == null
                                        ? Resources.LoadAsync<GameObject>(prefab.ResourcePath)
                                        : prefab.Bundle.LoadAssetAsync<GameObject>(prefab.ResourcePath);
                                }
                            }
                            catch
                            {
                            }
                            if (op == null)
                            {
                                continue;
                            }
                            // Waits across frames instead of blocking on the load.
                            while (!op.isDone)
                            {
                                yield return null;
                            }
                            var res = op as ResourceRequest;
                            // The result type depends on which loader made the request.
                            go = res != null ? res.asset as GameObject : (op as AssetBundleRequest)?.asset as GameObject;
                            if (go != null)
                            {
                                foreach (var tr in go.GetComponentsInChildren<Transform>(true))
                                {
                                    // The first transform with a given name wins, and only if a
                                    // mesh lies under it, so empty objects that share a name are
                                    // passed over.
                                    if (want.Contains(tr.name) && !found.ContainsKey(tr.name) && tr.GetComponentInChildren<MeshRenderer>(true) != null)
                                    {
                                        found[tr.name] = tr.gameObject;
                                    }
                                }
                            }
                            // One prefab per frame, to spread the search's cost.
                            yield return null;
                        }
                    }
                }
            }
            // Set before the waiting Furnish call below, so that call places the props instead of
            // queuing again.
            searched = true;
            searching = false;
            Plugin.Log.LogInfo("Shelter: furniture found: " + string.Join(", ", found.Keys) + ".");
            foreach (var kv in found)
            {
                // A failure in one prop's doors is logged and the other props still get theirs.
                try
                {
                    MakeDoors(kv.Key, kv.Value);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"Shelter: {kv.Key}'s doors: {e.Message}");
                }
            }
            // Only the last room passed to Furnish during the search is kept.
            if (waiting)
            {
                var t = waiting;
                waiting = null;
                Furnish(t);
            }
        }
    }

    private static Transform waiting;

    /// <summary>Place the found props in the room as planned, with the game's doors where copies were registered and swinging doors elsewhere. Waits for Find if it hasn't finished.</summary>
    internal static void Furnish(Transform room)
    {
        if (!searched)
        {
            waiting = room;
            return; // picked up when Find() finishes
        }
        // Inactive, so the copies' scripts don't wake before Strip removes them.
        var parent = new GameObject("Props (being made)");
        parent.SetActive(false);
        var placed = new List<(char wall, Bounds b)>();
        foreach (var (picks, wall, along, maxW, maxD, snug) in Plan)
        {
            GameObject src = null;
            foreach (var name in picks)
            {
                if (found.TryGetValue(name, out src) && src)
                {
                    break;
                }
                src = null;
            }
            if (!src)
            {
                continue; // none of the picks was found
            }
            try
            {
                var go = Object.Instantiate(src, parent.transform);
                // Read before Strip, which destroys the joints.
                var hinges = Hinges(go);
                // the registered door copies of this prop, found again by path in the new instance
                var copies = new List<(Transform pivot, PrefabRef prefab, Vector3 scale)>();
                if (doors.TryGetValue(src.name, out var dl))
                {
                    foreach (var (path, prefab, scale) in dl)
                    {
                        // The path is relative to the prop's root and the clone keeps its
                        // children's names; where two siblings share a name, the first is found.
                        var tr = go.transform.Find(path);
                        if (tr)
                        {
                            copies.Add((tr, prefab, scale));
                        }
                    }
                }
                // which way the doors face, in prop-local space on the floor: from the prop's centre toward the doors' meshes
                Vector3? front = null;
                if (hinges.Count > 0)
                {
                    var b = Bounds(go, go.transform);
                    var sum = Vector3.zero;
                    var n = 0;
                    foreach (var (pivot, _, _, _) in hinges)
                    {
                        foreach (var mf in pivot.GetComponentsInChildren<MeshFilter>(true))
                        {
                            if (mf.sharedMesh)
                            {
                                // Each door mesh's centre, moved into the prop's own space.
                                sum += go.transform.InverseTransformPoint(mf.transform.TransformPoint(mf.sharedMesh.bounds.center));
                                n++;
                            }
                        }
                    }
                    if (n > 0)
                    {
                        // For example, doors averaging (0.1, 0, 0.6) around a centre of (0, 0, 0)
                        // give a front of +z.
                        var dir = sum / n - b.center;
                        dir.y = 0f;
                        // Doors centred on the prop give no front, and the piece falls back to the
                        // lengthwise rule in Place.
                        if (dir.sqrMagnitude > 1e-4f)
                        {
                            front = Mathf.Abs(dir.x) > Mathf.Abs(dir.z) ? new Vector3(Mathf.Sign(dir.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(dir.z));
                        }
                    }
                }
                var box = Place(Strip(go), room, wall, along, maxW, maxD, snug, placed, front);
                {
                    placed.Add((wall, box));
                    foreach (var (door, prefab, scale) in copies)
                    {
                        // only where the door's scale still matches the registered copy's
                        if ((door.lossyScale - scale).sqrMagnitude > 4e-4f)
                        {
                            continue;
                        }
                        // Only the master client spawns the networked copy. Every client removes
                        // its local door below, so the door isn't doubled.
                        if (SemiFunc.IsMasterClientOrSingleplayer())
                        {
                            NetworkPrefabs.SpawnNetworkPrefab(prefab, door.position, door.rotation);
                        }
                        // Taken out of the list so no swinging door is also made for it.
                        hinges.RemoveAll(h => h.pivot == door);
                        Object.DestroyImmediate(door.gameObject);
                    }
                    foreach (var (pivot, anchor, axis, angle) in hinges)
                    {
                        if (pivot)
                        {
                            // The anchor and axis were stored in prop space, so they are turned
                            // back into world space after the prop's move and scaling.
                            Swing.Make(pivot, go.transform.TransformPoint(anchor), go.transform.TransformDirection(axis), angle);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Shelter: couldn't place {src.name}: {e.Message}");
            }
        }
        // Placed pieces have been moved into the room by now, so this only removes what remained
        // under the parent.
        Object.Destroy(parent);
    }

    /// <summary>Register network door copies of a found prop: one per usable PhysGrabHinge, with its wall tags and low-pass triggers cleared, a hinge point of its own, no joint link outside itself, and greyed materials.</summary>
    private static void MakeDoors(string name, GameObject src)
    {
        if (doors.ContainsKey(name))
        {
            return;
        }
        // Stored even when it stays empty, so a prop is never processed twice.
        var list = doors[name] = new List<(string, PrefabRef, Vector3)>();
        var i = 0;
        foreach (var hinge in src.GetComponentsInChildren<PhysGrabHinge>(true))
        {
            // only hinges with a hinge point, a PhotonView, a PhysGrabObject and a HingeJoint
            if (hinge == null || hinge.hingePoint == null || hinge.GetComponent<PhotonView>() == null || hinge.GetComponent<PhysGrabObject>() == null || hinge.GetComponent<HingeJoint>() == null)
            {
                continue;
            }
            var path = Path(src.transform, hinge.transform);
            var parent = Loot.Holder($"{name} Door {i}");
            var door = Object.Instantiate(hinge.gameObject, parent.transform);
            door.name = $"Shelter {name} Door {i}";
            // The copy's root sits at the origin, so spawning it at the door's world position and
            // rotation lines it up.
            door.transform.localPosition = Vector3.zero;
            door.transform.localRotation = Quaternion.identity;
            var h = door.GetComponent<PhysGrabHinge>();
            // Emptied so the copy holds no references into the level it came from.
            h.wallTagHinges = new PhysGrabHinge[0];
            h.wallTagObjects = new GameObject[0];
            h.lowPassTriggers = new LowPassTrigger[0];
            // A hinge point outside the door wouldn't be in the copy, so a new one is made at the
            // same offset.
            if (h.hingePoint == null || !h.hingePoint.IsChildOf(door.transform))
            {
                var point = new GameObject("Hinge Point").transform;
                point.SetParent(door.transform, false);
                point.localPosition = hinge.transform.InverseTransformPoint(hinge.hingePoint.position);
                h.hingePoint = point;
            }
            var joint = door.GetComponent<HingeJoint>();
            // A body outside the copy wouldn't exist once the copy is spawned.
            if (joint.connectedBody && !joint.connectedBody.transform.IsChildOf(door.transform))
            {
                joint.connectedBody = null;
            }
            foreach (var r in door.GetComponentsInChildren<MeshRenderer>(true))
            {
                var mats = r.sharedMaterials;
                for (var m = 0; m < mats.Length; m++)
                {
                    mats[m] = Grey(mats[m]);
                }
                r.sharedMaterials = mats;
            }
            var prefab = NetworkPrefabs.RegisterNetworkPrefab($"Shelter/{name}/{i}", door);
            // A null result leaves this hinge to swing locally in Furnish.
            if (prefab != null)
            {
                list.Add((path, prefab, door.transform.localScale));
            }
            // The count goes up even when registration fails, so names stay distinct.
            i++;
        }
        if (list.Count > 0)
        {
            Plugin.Log.LogInfo($"Shelter: {name}: {list.Count} door(s) of the game's own.");
        }
    }

    /// <summary>
    /// Path from root to t, without root's own name. It is empty for the root itself.
    /// </summary>
    private static string Path(Transform root, Transform t)
    {
        var parts = new List<string>();
        while (t && t != root)
        {
            parts.Insert(0, t.name);
            t = t.parent;
        }
        return string.Join("/", parts);
    }

    /// <summary>Cut the prefab down to a prop: no joints, and no components but transforms, meshes, LOD groups and solid colliders (four passes, for components others depend on); the materials greyed.</summary>
    private static GameObject Strip(GameObject go)
    {
        go.name = go.name.Replace("(Clone)", "").Trim();
        // Joints go first because the Rigidbodies they are linked to can't be removed while a
        // joint needs them.
        foreach (var j in go.GetComponentsInChildren<Joint>(true))
        {
            Object.DestroyImmediate(j);
        }
        // A component another one requires isn't removed while that one stays, and each pass frees
        // one more level of them.
        for (var pass = 0; pass < 4; pass++)
        {
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null || c is Transform || c is MeshFilter || c is MeshRenderer || c is LODGroup)
                {
                    continue;
                }
                // Solid colliders stay so players still bump into the piece, while triggers go.
                if (c is Collider col && !col.isTrigger)
                {
                    continue;
                }
                try
                {
                    Object.DestroyImmediate(c);
                }
                catch
                {
                }
            }
        }
        foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            var mats = r.sharedMaterials;
            for (var m = 0; m < mats.Length; m++)
            {
                mats[m] = Grey(mats[m]);
            }
            r.sharedMaterials = mats;
        }
        return go;
    }

    /// <summary>Every HingeJoint above a MeshRenderer: its transform, its anchor and axis in prop-local space (read before Strip removes the joints), and the angle to open: the larger limit, or 100 degrees without limits or below 20.</summary>
    private static List<(Transform pivot, Vector3 anchor, Vector3 axis, float angle)> Hinges(GameObject go)
    {
        var list = new List<(Transform, Vector3, Vector3, float)>();
        foreach (var j in go.GetComponentsInChildren<HingeJoint>(true))
        {
            if (j == null || j.GetComponentInChildren<MeshRenderer>(true) == null)
            {
                continue;
            }
            // The limit of larger size is used. Limits of -30..90 give 90, and -120..45 give -120.
            var angle = j.useLimits
                ? Mathf.Abs(j.limits.max) >= Mathf.Abs(j.limits.min) ? j.limits.max : j.limits.min
                : 100f;
            // Limits of 0..10 give 10, which becomes 100. Limits of 0..0 give +100, and -5..0 give
            // -5, which becomes -100.
            if (Mathf.Abs(angle) < 20f)
            {
                angle = 100f * Mathf.Sign(angle == 0f ? 1f : angle);
            }
            list.Add((
                j.transform,
                go.transform.InverseTransformPoint(j.transform.TransformPoint(j.anchor)),
                go.transform.InverseTransformDirection(j.transform.TransformDirection(j.axis)),
                angle
            ));
        }
        return list;
    }

    /// <summary>Put the model in the room: scaled down to fit under the ceiling and within 3 units, turned so its doors face into the room (or lengthwise along the wall), fitted into maxW/maxD, set against the wall, pushed out of the room's small colliders, and for snug pieces moved up against the earlier ones on the same wall; bottom on the floor. Returns the final bounds in room space.</summary>
    private static Bounds Place(GameObject go, Transform room, char wall, float along, float maxW, float maxD, bool snug, List<(char wall, Bounds b)> placed, Vector3? front = null)
    {
        const float Ceil = 3.6f;
        Transform t = go.transform;
        t.SetParent(room, false);
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;
        var b = Bounds(go, room);
        if (b.size.y > Ceil || Mathf.Max(b.size.x, b.size.z) > 3f)
        {
            // For example, a piece 4.5 high and 2 wide gets min(3.6/4.5, 3/2) = 0.8.
            var f = Mathf.Min(Ceil / b.size.y, 3f / Mathf.Max(b.size.x, b.size.z));
            t.localScale *= f;
            b = Bounds(go, room);
        }
        var lengthwise = wall == 'L' || wall == 'R'; // the model's length runs along the wall it'll touch
        if (front.HasValue)
        {
            var face = wall switch { 'L' => Vector3.right, 'R' => Vector3.left, 'F' => Vector3.back, _ => Vector3.forward };
            // Turns the front toward the room. A front of +z against the 'L' wall (facing +x)
            // turns 90 degrees.
            t.localRotation = Quaternion.Euler(0f, Vector3.SignedAngle(front.Value, face, Vector3.up), 0f);
            b = Bounds(go, room);
        }
        else if (snug && lengthwise)
        {
            t.localRotation = Quaternion.Euler(0f, wall == 'L' ? 90f : -90f, 0f);
            b = Bounds(go, room);
        }
        else if ((b.size.x > b.size.z) == lengthwise)
        {
            t.localRotation = Quaternion.Euler(0f, 90f, 0f);
            b = Bounds(go, room);
        }
        // width along the wall and depth into the room within maxW/maxD
        var rw = lengthwise ? b.size.z : b.size.x;
        var rd = lengthwise ? b.size.x : b.size.z;
        // Only shrinks. A width of 3 with a maxW of 2 scales by 0.67.
        var shrink = Mathf.Min(1f, Mathf.Min(maxW / rw, maxD / rd));
        if (shrink < 1f)
        {
            t.localScale *= shrink;
            b = Bounds(go, room);
        }
        // against the wall at 'along'; then out of the room's small colliders; snug pieces against the earlier ones on the same wall
        Vector3 pos;
        switch (wall)
        {
            case 'L':
                // 0.03 is kept off the wall, and 'along' is clamped so the piece stays between the
                // room's ends.
                pos = new Vector3(-HalfW + b.extents.x + 0.03f, 0f, Mathf.Clamp(along, -HalfD + b.extents.z + 0.03f, HalfD - b.extents.z - 0.03f));
                break;
            case 'R':
                pos = new Vector3(HalfW - b.extents.x - 0.03f, 0f, Mathf.Clamp(along, -HalfD + b.extents.z + 0.03f, HalfD - b.extents.z - 0.03f));
                break;
            case 'F': // the end wall (+z)
                pos = new Vector3(Mathf.Clamp(along, -HalfW + b.extents.x + 0.03f, HalfW - b.extents.x - 0.03f), 0f, HalfD - b.extents.z - 0.03f);
                break;
            default:
                pos = new Vector3(Mathf.Clamp(along, -HalfW + b.extents.x + 0.03f, HalfW - b.extents.x - 0.03f), 0f, -HalfD + b.extents.z + 0.03f);
                break;
        }
        // The box as placed, with its bottom at y = 0.
        var box = new Bounds(pos + Vector3.up * b.extents.y, b.size);
        foreach (var col in room.GetComponentsInChildren<BoxCollider>(true))
        {
            // Only small solid box colliders directly under the room count as obstacles.
            if (col.isTrigger || col.size.x > 2f || col.size.z > 2f || col.transform.parent != room)
            {
                continue; // triggers, large ones, and ones not directly under the room
            }
            var cb = new Bounds(room.InverseTransformPoint(col.transform.TransformPoint(col.center)), Vector3.Scale(col.size, col.transform.lossyScale));
            if (!cb.Intersects(box))
            {
                continue;
            }
            // Pieces on the side walls slide along z and others along x, to the far edge of the
            // obstacle on the side their own position lies on.
            if (lengthwise)
            {
                pos.z = cb.center.z > pos.z ? cb.min.z - b.extents.z - 0.03f : cb.max.z + b.extents.z + 0.03f;
            }
            else
            {
                pos.x = cb.center.x > pos.x ? cb.min.x - b.extents.x - 0.03f : cb.max.x + b.extents.x + 0.03f;
            }
            // Later colliders are tested against the moved box; earlier ones are not tested again.
            box.center = pos + Vector3.up * b.extents.y;
        }
        if (snug && lengthwise)
        {
            // up against the lowest z of the earlier pieces on the same wall
            var nearest = float.MaxValue;
            foreach (var (w2, b2) in placed)
            {
                if (w2 == wall)
                {
                    nearest = Mathf.Min(nearest, b2.min.z);
                }
            }
            if (nearest < float.MaxValue)
            {
                // This leaves a 0.02 gap from the lowest z placed so far, but never goes past the
                // room's -z end.
                pos.z = Mathf.Max(nearest - b.extents.z - 0.02f, -HalfD + b.extents.z + 0.03f);
            }
        }
        // Moves by the bounds' offset, since the model's pivot needn't be at its centre. The base
        // is lifted 0.002 off the floor plane.
        t.localPosition += new Vector3(pos.x - b.center.x, -b.min.y + 0.002f, pos.z - b.center.z);
        return Bounds(go, room);
    }

    /// <summary>
    /// Axis-aligned box in room space around every mesh's eight corners. With no meshes it is a
    /// zero box at the origin.
    /// </summary>
    private static Bounds Bounds(GameObject go, Transform room)
    {
        var first = false;
        var box = new Bounds();
        foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            var mf = mr.GetComponent<MeshFilter>();
            if (!mf || !mf.sharedMesh)
            {
                continue;
            }
            var mb = mf.sharedMesh.bounds;
            for (var i = 0; i < 8; i++)
            {
                // The three low bits of i pick each corner's signs. For example, i = 5 gives (+,
                // -, +).
                var local = mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var p = room.InverseTransformPoint(mr.transform.TransformPoint(local));
                if (!first)
                {
                    box = new Bounds(p, Vector3.zero);
                    first = true;
                }
                else
                {
                    box.Encapsulate(p);
                }
            }
        }
        return box;
    }

    // greying: one copy per material and per texture, cached

    private static readonly Dictionary<Material, Material> greyMats = new();

    /// <summary>The texture slots greyed on a material's copy.</summary>
    private static readonly string[] TexProps = { "_MainTex", "_BaseMap", "_BaseTexture", "_AlbedoTexture" };

    private static readonly Dictionary<Texture, Texture2D> greyTex = new();

    private static Material Grey(Material m)
    {
        if (!m)
        {
            return m;
        }
        // A cached copy that has been destroyed is made again.
        if (greyMats.TryGetValue(m, out var v) && v)
        {
            return v;
        }
        // A copy, so the game's shared material keeps its colours.
        v = new Material(m) { name = m.name + " (shelter grey)" };
        // the textures in the known slots
        foreach (var p in TexProps)
        {
            if (v.HasProperty(p))
            {
                var t = v.GetTexture(p);
                if (t != null && t)
                {
                    v.SetTexture(p, GreyTexture(t));
                }
            }
        }
        // the colour fields: their luminance, tinted slightly blue
        foreach (var p in new[] { "_Color", "_BaseColor", "_AlbedoColor" })
        {
            if (v.HasProperty(p))
            {
                var c = v.GetColor(p);
                // For example, pure red (1, 0, 0) gives 0.3, which becomes (0.276, 0.285, 0.3).
                var l = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                v.SetColor(p, new Color(l * 0.92f, l * 0.95f, l, c.a));
            }
        }
        // an emission would make it as bright as if lit
        if (v.HasProperty("_EmissionColor"))
        {
            v.SetColor("_EmissionColor", Color.black);
        }
        v.DisableKeyword("_EMISSION");
        return greyMats[m] = v;
    }

    /// <summary>A grey copy of the texture, at most 1024 on a side: blitted to a render texture, read back, every pixel set to its luminance tinted slightly blue, mipmaps rebuilt.</summary>
    private static Texture2D GreyTexture(Texture src)
    {
        if (greyTex.TryGetValue(src, out var v) && v)
        {
            return v;
        }
        var w = Mathf.Min(src.width, 1024);
        var h = Mathf.Min(src.height, 1024);
        // Blitting works for textures that can't be read directly and gives a readable copy.
        var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var old = RenderTexture.active;
        Graphics.Blit(src, rt);
        RenderTexture.active = rt;
        v = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = src.name + " (grey)", wrapMode = src.wrapMode, filterMode = FilterMode.Trilinear };
        v.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        RenderTexture.active = old;
        RenderTexture.ReleaseTemporary(rt);
        var px = v.GetPixels32();
        for (var i = 0; i < px.Length; i++)
        {
            var c = px[i];
            // The weights add up to 256, so the shift keeps 0..255. White stays 255 and becomes
            // (234, 242, 255).
            var l = (c.r * 77 + c.g * 151 + c.b * 28) >> 8;
            px[i] = new Color32((byte)(l * 92 / 100), (byte)(l * 95 / 100), (byte)l, c.a);
        }
        v.SetPixels32(px);
        // Rebuilds the mipmaps from the grey pixels and uploads them.
        v.Apply(true);
        return greyTex[src] = v;
    }
}
