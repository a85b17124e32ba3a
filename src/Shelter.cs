/*
 * Places a heavy door against a flat, clear wall when a level loads, and turns grabbing it plus
 * the interact key into a trip to a room built 1100 m above the level. A client that wants to go
 * in or out sends EnterRPC or ExitRPC to the host through Ask. The host checks the request,
 * records or clears the entry time in since, and broadcasts InsideRPC so every client updates its
 * own inside set; it then respawns the player in the room or at the door. Each frame the host's
 * HostTick compares the longest stay with ShelterSafeSeconds and calls Breach, which spawns
 * enemies away from the level players, up to ShelterMaxMonsters in all. On the local client, being
 * inside heals, refills energy, darkens the ambient light and lets the player swing lockers, whose
 * angles are synced with LockerRPC. BuildAndRegister must run before LevelReady or SpawnForTest,
 * and the static helpers read the inside set of whichever instance is in current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace ShelterFromThe27thOfMarch
{
    /// <summary>
    /// A heavy door that turns up in a bare level wall. Grabbing it takes the player into a sealed
    /// room far above the level, where they heal and regain energy; once someone has stayed long
    /// enough, monsters break out into the level.
    /// </summary>
    internal class Shelter : MonoBehaviour
    {
        /// <summary>
        /// Registration name of the entry door; the exit door is registered under the same name
        /// with " Exit" appended.
        /// </summary>
        internal const string PrefabName = "Valuable Shelter";
        internal const string DisplayName = "Shelter from the 27th of March";

        /// <summary>
        /// Asset names handed to the Assets loaders: the door and room meshes, the byte table of
        /// room colliders, and the sounds for opening, closing, the breach alarm and the room's
        /// looping hum.
        /// </summary>
        private const string DoorMesh = "shelter_door";
        private const string RoomMesh = "shelter_room";
        private const string RoomCols = "shelter_room.cols";
        private const string Open = "shelter_open";
        private const string Close = "shelter_close";
        private const string Alarm = "shelter_alarm";
        private const string Hum = "shelter_hum";

        /// <summary>
        /// Door size in metres, used only to fit the grab box. The box is 1.5 m wide and centred on
        /// x, stands 0 to 2.45 m up from the pivot, and reaches 0 to 0.2 m forward along +z.
        /// </summary>
        private const float DoorW = 1.5f;
        private const float DoorH = 2.45f;
        private const float DoorD = 0.2f;
        /// <summary>
        /// X offset of the two pillar axes in room-local space, at ±1.6 m; both sit at z 0.8. Used
        /// for pillar UV wrapping and pillar decals.
        /// </summary>
        private const float PillarX = 1.6f;

        /// <summary>
        /// Room root position. Other code tells room from level by height: below Origin.y - 20
        /// (1080 m) counts as out, and below Origin.y - 4 (1096 m) counts as having fallen out of
        /// the room.
        /// </summary>
        private static readonly Vector3 Origin = new Vector3(0f, 1100f, 0f);
        /// <summary>
        /// Offset from Origin where the host spawns the networked exit door, on the room's -z wall.
        /// </summary>
        private static readonly Vector3 ExitDoorAt = new Vector3(0f, 0f, -5f);
        /// <summary>
        /// Spot 0.1 m above the room floor and 3.6 m toward the exit wall. EnterRPC adds a random x
        /// offset within ±0.8 m.
        /// </summary>
        private static Vector3 Arrival => Origin + new Vector3(0f, 0.1f, -3.6f);

        /// <summary>
        /// Set by BuildAndRegister. While null, LevelReady and SpawnForTest do nothing.
        /// </summary>
        private static PrefabRef prefab;
        private static PrefabRef exitPrefab;
        /// <summary>
        /// Built on the first DoorObject call and shared by both doors; roomMat and concreteBase
        /// are kept so Room.Make and Concrete can build the room later on any client.
        /// </summary>
        private static Material doorMat;
        private static Material roomMat;
        private static Material concreteBase;
        private const string Mark = "shelter_logo";

        /// <summary>
        /// Most recently started door. The static helpers go through it, and OnDestroy clears it
        /// only if it still points at the instance being destroyed.
        /// </summary>
        internal static Shelter current;

        /// <summary>
        /// Builds two door objects from the same template. The first gets Shelter and supplies the
        /// concrete base material for the room; the second gets ExitDoor and its material is
        /// ignored. Both are registered as network prefabs.
        /// </summary>
        internal static void BuildAndRegister()
        {
            Material concrete;
            GameObject door = DoorObject(PrefabName, out concrete);
            roomMat = Assets.MakeMaterial(concrete, DisplayName + " Room",
                Assets.LoadPalette("shelter_room_albedo"), 0f);
            // HasProperty guards shaders that lack the fresnel setting; where present, it is
            // zeroed so the room surface stays matte.
            if (roomMat.HasProperty("_FresnelAmount"))
                roomMat.SetFloat("_FresnelAmount", 0f);
            concreteBase = concrete;
            door.AddComponent<Shelter>();
            prefab = Loot.Register(door, false);

            GameObject exit = DoorObject(PrefabName + " Exit", out _);
            exit.AddComponent<ExitDoor>();
            exitPrefab = Loot.Register(exit, false);
        }

        /// <summary>
        /// Clones the large valuable template, sets its weight and strength feel, then swaps
        /// ValuableObject for NotValuableObject, so the object keeps its grab physics but is not
        /// treated as a valuable.
        /// </summary>
        private static GameObject DoorObject(string name, out Material baseMat)
        {
            BoxCollider box;
            GameObject obj = Loot.CloneValuable(Loot.Big, name, out baseMat, out box);
            Loot.Feel(obj, "Very Heavy", "Strong+");

            ValuableObject old = obj.GetComponent<ValuableObject>();
            NotValuableObject not = obj.AddComponent<NotValuableObject>();
            if (old)
            {
                // The physics, audio and durability presets are copied before the old component is
                // removed; without this the replacement would start with none.
                not.physAttributePreset = old.physAttributePreset;
                not.audioPreset = old.audioPreset;
                not.durabilityPreset = old.durabilityPreset;
                // DestroyImmediate removes the component right away instead of at the end of the
                // frame, so it is already gone when the object is registered.
                UnityEngine.Object.DestroyImmediate(old);
            }
            not.hasHealth = false;

            // The door material is made only once; the exit door reuses it.
            if (!doorMat)
                doorMat = Assets.Metal(Assets.MakeMaterial(baseMat, DisplayName + " Door",
                        Assets.LoadCompressed("shelter_door_albedo", false), 0.15f),
                    Assets.LoadCompressed("shelter_door_normal", true), 0.45f, 0.3f);

            // The visible mesh is a child on the same layer as the grab object, so it renders and
            // collides on the same layer as the object that holds it.
            GameObject gfx = new GameObject("Shelter Model") { layer = obj.layer };
            gfx.transform.SetParent(obj.transform, false);
            gfx.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(DoorMesh);
            gfx.AddComponent<MeshRenderer>().sharedMaterial = doorMat;
            Logo(gfx.transform);

            // The box is resized to the door, replacing the template's collider size.
            Loot.FitBox(box, new Bounds(new Vector3(0f, DoorH / 2f, DoorD / 2f),
                new Vector3(DoorW, DoorH, DoorD)));
            return obj;
        }

        /// <summary>
        /// Door-local decals: the logo near the top and four blood marks. Each sits at its own
        /// small z depth, so overlapping marks do not share a plane.
        /// </summary>
        private static void Logo(Transform door)
        {
            Decal.Flat(door, Mark, new Vector3(0f, DoorH - 0.92f, 0.1215f), Vector3.forward, 0.27f, 0f);
            Decal.Flat(door, "shelter_blood2", new Vector3(0.28f, 0.92f, 0.1125f), Vector3.forward, 0.45f, 20f);
            Decal.Flat(door, "shelter_blood0", new Vector3(-0.24f, 0.58f, 0.1127f), Vector3.forward, 0.34f, -60f);
            Decal.Flat(door, "shelter_blood4", new Vector3(0.22f, 0.2f, 0.1129f), Vector3.forward, 0.30f, 160f);
            Decal.Flat(door, "shelter_blood3", new Vector3(0.64f, 1.32f, 0.1425f), Vector3.forward, 0.2f, 80f);
        }

        /// <summary>
        /// Host-only, and only in a real level. With ShelterChance 0.3, a roll of 0.45 means no
        /// door this level and a log line; a roll of 0.12 goes on to placement.
        /// </summary>
        internal static void LevelReady()
        {
            if (prefab == null || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
                return;
            float roll = UnityEngine.Random.value;
            if (roll >= Plugin.ShelterChance.Value)
            {
                Plugin.Log.LogInfo($"Shelter from the 27th of March isn't in this level (rolled {roll:0.00}, needs under {Plugin.ShelterChance.Value:0.00}).");
                return;
            }

            // Pushes pending transform changes into the physics scene so the raycasts below see
            // the freshly generated level where it now stands.
            Physics.SyncTransforms();
            // The level's path points serve as starting positions for the wall search. If there
            // are none, nothing is placed.
            List<LevelPoint> points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
            if (points == null || points.Count == 0)
                return;

            // Keep the door well away from the truck.
            List<Vector3> keepOut = new List<Vector3>();
            foreach (LevelPoint p in points)
                if (p && AtTruck(p)) keepOut.Add(p.transform.position);

            // Tries up to 120 random path points, each with 6 random bearings, so at most 720
            // WallSpot checks before giving up. The first success spawns the door for everyone and
            // returns.
            for (int attempt = 0; attempt < 120; attempt++)
            {
                LevelPoint at = points[UnityEngine.Random.Range(0, points.Count)];
                if (!at || AtTruck(at)) continue;
                bool clear = true;
                foreach (Vector3 p in keepOut)
                    if ((p - at.transform.position).sqrMagnitude < 12f * 12f) { clear = false; break; }
                if (!clear) continue;

                // Try a few random bearings from this point for a bare wall.
                for (int tries = 0; tries < 6; tries++)
                {
                    float bearing = UnityEngine.Random.Range(0f, 360f);
                    if (WallSpot(at.transform.position, Quaternion.Euler(0f, bearing, 0f) * Vector3.forward,
                            out Vector3 spot, out Quaternion face))
                    {
                        NetworkPrefabs.SpawnNetworkPrefab(prefab, spot, face);
                        Plugin.Log.LogInfo("Shelter from the 27th of March turned up.");
                        return;
                    }
                }
            }
            Plugin.Log.LogInfo("Shelter from the 27th of March: no bare wall found this level.");
        }

        /// <summary>
        /// Place the door a little way in front of whichever way the local player is facing.
        /// </summary>
        internal static string SpawnForTest()
        {
            if (prefab == null) return "the Shelter door isn't registered";
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return "Only the host can place the Shelter door";
            PlayerAvatar me = PlayerAvatar.instance;
            if (!me) return "Join a level first";

            Physics.SyncTransforms();
            Transform eye = Camera.main ? Camera.main.transform : me.transform;
            // Only the horizontal part of the view is used. When looking almost straight up or
            // down that part is near zero, so the body's forward is used instead.
            Vector3 dir = eye.forward; dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) dir = me.transform.forward;
            dir.Normalize();

            // The player's own position is tried first, then path points within 15 m, nearest
            // first.
            List<Vector3> starts = new List<Vector3> { me.transform.position };
            List<LevelPoint> points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
            if (points != null)
            {
                // Nearest first, so it goes in by the player.
                List<LevelPoint> near = new List<LevelPoint>();
                foreach (LevelPoint p in points)
                    if (p && (p.transform.position - me.transform.position).sqrMagnitude < 15f * 15f)
                        near.Add(p);
                near.Sort((a, b) => (a.transform.position - me.transform.position).sqrMagnitude
                                  .CompareTo((b.transform.position - me.transform.position).sqrMagnitude));
                foreach (LevelPoint p in near) starts.Add(p.transform.position);
            }

            foreach (Vector3 start in starts)
                // Work round from straight ahead until there is a wall to stand against.
                for (int i = 0; i < 16; i++)
                {
                    // Bearings fan out from straight ahead: i = 0, 1, 2, 3, 4 give 0, -22.5, 22.5,
                    // -45, 45 degrees, and i = 15 gives -180, so 16 steps cover the full circle.
                    float bearing = (i % 2 == 0 ? 1 : -1) * ((i + 1) / 2) * 22.5f;
                    if (WallSpot(start, Quaternion.Euler(0f, bearing, 0f) * dir,
                            out Vector3 spot, out Quaternion face))
                    {
                        NetworkPrefabs.SpawnNetworkPrefab(prefab, spot, face);
                        return $"Placed the Shelter door {Vector3.Distance(spot, me.transform.position):0} m away";
                    }
                }
            return "No bare wall near you for the Shelter door";
        }

        /// <summary>
        /// Whether a level point is in or at the truck.
        /// </summary>
        private static bool AtTruck(LevelPoint p)
        {
            // A point counts as truck if it is in the start room, flagged truck, or belongs to a
            // truck room.
            return p.inStartRoom || p.Truck || (p.Room && p.Room.Truck);
        }

        /// <summary>
        /// A collider that belongs to the level itself: not a trigger, loot, a player or an enemy.
        /// </summary>
        private static bool Solid(Collider c) =>
            c && !c.isTrigger
              && !c.GetComponentInParent<PhysGrabObject>()
              && !c.GetComponentInParent<PlayerAvatar>()
              && !c.GetComponentInParent<EnemyParent>();

        /// <summary>
        /// Looks for a flat wall within 4 m along dir that has level floor at its foot and open
        /// space in front. On success it returns the door position 5 mm off the wall and a rotation
        /// whose +z points out of the wall; on failure both outputs stay default.
        /// </summary>
        private static bool WallSpot(Vector3 from, Vector3 dir, out Vector3 at, out Quaternion facing)
        {
            at = default;
            facing = default;
            // The ray starts 1.2 m above from, tests every layer (~0) and ignores triggers. A hit
            // on loot, a player or an enemy fails the spot.
            if (!Physics.Raycast(from + Vector3.up * 1.2f, dir, out RaycastHit hit, 4f,
                    ~0, QueryTriggerInteraction.Ignore) || !Solid(hit.collider))
                return false;

            Vector3 normal = hit.normal;
            // The wall must be within about 4.6 degrees of vertical (|normal.y| ≤ 0.08). The
            // normal is then flattened so the door stands upright.
            if (Mathf.Abs(normal.y) > 0.08f) return false;
            normal.y = 0f;
            normal.Normalize();

            // Floor is probed from 0.5 m out in front of the wall, down to 2.5 m. It must be
            // solid, with normal.y ≥ 0.9, which means a slope under about 26 degrees.
            if (!Physics.Raycast(hit.point + normal * 0.5f, Vector3.down, out RaycastHit floor, 2.5f,
                    ~0, QueryTriggerInteraction.Ignore) || !Solid(floor.collider))
                return false;
            if (floor.normal.y < 0.9f) return false;

            // The floor at the wall must be level with the floor where the search started.
            if (Physics.Raycast(from + Vector3.up * 0.5f, Vector3.down, out RaycastHit under,
                    3f, ~0, QueryTriggerInteraction.Ignore))
            {
                // Floor heights must agree within 0.2 m, which rejects ledges and steps. When
                // nothing lies under the start, its own y is compared instead.
                if (Mathf.Abs(floor.point.y - under.point.y) > 0.2f) return false;
            }
            else if (Mathf.Abs(floor.point.y - from.y) > 0.2f) return false;

            // Door base: the wall hit's horizontal position, at the floor's height.
            Vector3 spot = new Vector3(hit.point.x, floor.point.y, hit.point.z);
            // Horizontal direction along the wall face, perpendicular to the normal.
            Vector3 along = Vector3.Cross(Vector3.up, normal);

            // The wall must be flat and straight across the whole doorway, up to above its top.
            for (int side = -2; side <= 2; side++)
                for (int rise = 0; rise < 5; rise++)
                {
                    // A 5×5 grid of probes, each cast from 0.5 m out back toward the wall.
                    // Sideways they span -1.1 to 1.1 m, wider than the 1.5 m door; in height they
                    // span 0.15 to 2.75 m, above the 2.45 m door.
                    Ray probe = new Ray(spot + along * (side * 0.55f)
                                            + Vector3.up * (0.15f + rise * 0.65f) + normal * 0.5f,
                                        -normal);
                    if (!Physics.Raycast(probe, out RaycastHit end, 0.7f, ~0, QueryTriggerInteraction.Ignore)
                        || !Solid(end.collider))
                        return false;
                    // Every probe must meet the wall at 0.5 ± 0.05 m, with a normal within dot
                    // 0.97 (about 14 degrees) of the first hit. Any recess, bump or corner fails
                    // the spot.
                    if (Mathf.Abs(end.distance - 0.5f) > 0.05f || Vector3.Dot(end.normal, normal) < 0.97f)
                        return false;
                }

            // Nothing may already stand in front of the spot.
            Collider[] inTheWay = Physics.OverlapBox(spot + normal * 0.8f + Vector3.up * 1.2f,
                new Vector3(0.8f, 1.12f, 0.75f), Quaternion.LookRotation(normal),
                ~0, QueryTriggerInteraction.Ignore);
            // Any non-trigger collider counts here, even loot or a player, unlike Solid. The box
            // reaches from 0.05 to 1.55 m out and from 0.08 to 2.32 m up.
            foreach (Collider c in inTheWay)
                if (c) return false;

            // Clear of the wall by a hair.
            at = spot + normal * 0.005f;
            // Facing the normal puts the door's +z, its decal side, out into the open space.
            facing = Quaternion.LookRotation(normal);
            return true;
        }

        /// <summary>
        /// Whether the local player is inside the room.
        /// </summary>
        internal static bool LocalInside =>
            current && PlayerAvatar.instance && PlayerAvatar.instance.photonView
            && current.inside.Contains(PlayerAvatar.instance.photonView.ViewID);

        /// <summary>
        /// True when the current door's inside set is non-empty; false when there is no current
        /// door.
        /// </summary>
        internal static bool AnyoneInside => current && current.inside.Count > 0;

        /// <summary>
        /// Whether a player is inside the room; for those, Where gives the spot outside the door.
        /// </summary>
        internal static bool IsInside(PlayerAvatar p) =>
            current && p.photonView && current.inside.Contains(p.photonView.ViewID);

        /// <summary>
        /// Players inside are really 1100 m up, so Where reports the spot just outside the door for
        /// them, and their real position for everyone else.
        /// </summary>
        internal static Vector3 Where(PlayerAvatar p) =>
            IsInside(p) ? current.OutsideSpot : p.transform.position;

        /// <summary>
        /// Photon ViewIDs of players in the room. Each client keeps its own copy, updated only
        /// through InsideRPC.
        /// </summary>
        private readonly HashSet<int> inside = new HashSet<int>();
        /// <summary>
        /// Host-only: entry time per ViewID. HostTick uses it for breaches and prunes players who
        /// have left.
        /// </summary>
        private readonly Dictionary<int, float> since = new Dictionary<int, float>();
        /// <summary>
        /// Time of the next breach; -1 means none is scheduled yet.
        /// </summary>
        private float nextBreach = -1f;
        /// <summary>
        /// Index into Swing.All of the locker the local player is dragging; -1 when none.
        /// </summary>
        private int dragging = -1;
        private PhysGrabObject grab;
        private PhotonView view;
        /// <summary>
        /// Pose captured at Start; the host snaps the door back to it whenever it drifts.
        /// </summary>
        private Vector3 anchor;
        private Quaternion anchorRot;
        /// <summary>
        /// Enemies counted against ShelterMaxMonsters for this door. It never resets, so the cap
        /// covers the whole level.
        /// </summary>
        private int letOut;

        private void Start()
        {
            // Taking over current here means the static helpers read the newest door's state.
            current = this;
            grab = GetComponent<PhysGrabObject>();
            view = GetComponent<PhotonView>();
            anchor = transform.position;
            anchorRot = transform.rotation;
            StartCoroutine(Props.Find());
        }

        /// <summary>
        /// Runs after Update has settled LocalInside. The scene's ambient light is saved once on
        /// entering, overwritten every frame while inside, and restored on leaving; the saved
        /// values are static and shared with OnDestroy.
        /// </summary>
        private void LateUpdate()
        {
            bool here = LocalInside;
            if (here && !darkened)
            {
                darkened = true;
                ambientWas = RenderSettings.ambientLight;
                ambientIntensityWas = RenderSettings.ambientIntensity;
            }
            if (here)
            {
                // Darken the ambient light while inside.
                RenderSettings.ambientLight = new Color(0.03f, 0.035f, 0.045f);
                RenderSettings.ambientIntensity = 0.30f;
            }
            else if (darkened)
            {
                darkened = false;
                RenderSettings.ambientLight = ambientWas;
                RenderSettings.ambientIntensity = ambientIntensityWas;
            }
        }

        /// <summary>
        /// Builds the hint text: the verb, then the interact binding in white, bold and underlined.
        /// </summary>
        internal static string Prompt(string verb) =>
            $"{verb} <color=#FFFFFF>[{SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>")}]</color>";

        private void Update()
        {
            // Advances the Tell message display each frame while a door exists.
            Tell.Tick();

            // The host keeps the door pinned where it was placed.
            if (SemiFunc.IsMasterClientOrSingleplayer() && grab)
            {
                // Both overrides last 0.2 s and are renewed every frame, so the door stays
                // kinematic and unbreakable as long as this runs on the host.
                grab.OverrideKinematic(0.2f);
                grab.OverrideIndestructible(0.2f);

                // The body is stopped and made kinematic directly, in case something turned
                // physics back on between frames.
                if (grab.rb && !grab.rb.isKinematic)
                {
                    grab.rb.linearVelocity = Vector3.zero;
                    grab.rb.angularVelocity = Vector3.zero;
                    grab.rb.isKinematic = true;
                }
                // Drift of more than 1 cm (0.0001 squared) or 0.1 degrees snaps the door back to
                // its placed pose.
                if ((transform.position - anchor).sqrMagnitude > 0.0001f
                    || Quaternion.Angle(transform.rotation, anchorRot) > 0.1f)
                {
                    transform.SetPositionAndRotation(anchor, anchorRot);
                }
            }

            PlayerAvatar me = PlayerAvatar.instance;
            bool alive = me && !me.isDisabled && !me.deadSet;
            // -1 stands for no local avatar; such an id is never in inside.
            int id = me && me.photonView ? me.photonView.ViewID : -1;

            // While the local player holds the door, its info line shows the enter prompt, unless
            // a Tell message is on screen.
            if (grab && grab.grabbedLocal && ItemInfoUI.instance && Tell.ShowingNow == null)
                ItemInfoUI.instance.ItemInfoText(null, Prompt("Enter"), false);

            // At most one request per second. It is skipped if the local set already has this
            // player, because the host would reject it anyway.
            if (alive && grab && grab.grabbedLocal && SemiFunc.InputDown(InputKey.Interact)
                && Time.time - lastAsk > 1f && !inside.Contains(id))
            {
                lastAsk = Time.time;
                Ask("EnterRPC", id);
            }

            if (LocalInside)
                InsideLocal(me, alive);

            if (SemiFunc.IsMasterClientOrSingleplayer())
                HostTick();
        }

        /// <summary>
        /// Exit requests share the one-second throttle with entry. The request is dropped unless
        /// this client already counts the player as inside.
        /// </summary>
        internal void AskExit(int id)
        {
            if (Time.time - lastAsk < 1f || !inside.Contains(id)) return;
            lastAsk = Time.time;
            Ask("ExitRPC", id);
        }

        /// <summary>
        /// In multiplayer the request goes to the master client, which may be this client. Single
        /// player, or a missing view, calls the handler directly, keeping the same host checks.
        /// </summary>
        private void Ask(string rpc, int id)
        {
            if (SemiFunc.IsMultiplayer() && view) view.RPC(rpc, RpcTarget.MasterClient, id);
            else if (rpc == "EnterRPC") EnterRPC(id);
            else ExitRPC(id);
        }

        /// <summary>
        /// Sends to every client including this one, so the sender's inside set is updated by the
        /// same path as everyone else's.
        /// </summary>
        private void Say(string rpc, int id, bool on)
        {
            if (SemiFunc.IsMultiplayer() && view) view.RPC(rpc, RpcTarget.All, id, on);
            else InsideRPC(id, on);
        }

        /// <summary>
        /// Just outside the door: 1 m along its +z and 0.1 m up, in the door's placed pose.
        /// </summary>
        private Vector3 OutsideSpot => anchor + anchorRot * new Vector3(0f, 0.1f, 1f);

        private float lastAsk;
        private static bool darkened;
        private static Color ambientWas;
        private static float ambientIntensityWas;

        /// <summary>
        /// Host handler. It ignores players already inside and avatars that are missing, disabled
        /// or dead.
        /// </summary>
        [PunRPC]
        public void EnterRPC(int id)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || inside.Contains(id)) return;
            PlayerAvatar p = SemiFunc.PlayerAvatarGetFromPhotonID(id);
            if (!p || p.isDisabled || p.deadSet) return;

            // The entry time is recorded and the inside state broadcast before the move, so
            // HostTick and Where see the player as inside from this frame on.
            since[id] = Time.time;
            Say("InsideRPC", id, true);

            // Drop them from anything already chasing them and put them into the room.
            Forget(p);
            // The random x spread keeps several arrivals from landing on the same spot.
            p.Spawn(Arrival + new Vector3(UnityEngine.Random.Range(-0.8f, 0.8f), 0f, 0f),
                Quaternion.identity, false);
        }

        [PunRPC]
        public void ExitRPC(int id)
        {
            // Host handler. Stay tracking ends and all clients are told before the player is
            // placed back at the door.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !inside.Contains(id)) return;
            since.Remove(id);
            Say("InsideRPC", id, false);

            PlayerAvatar p = SemiFunc.PlayerAvatarGetFromPhotonID(id);
            // A disabled player is left where they are, but still counted as out.
            if (p && !p.isDisabled) p.Spawn(OutsideSpot, anchorRot, false);
        }

        /// <summary>
        /// Once anyone has been inside longer than the safe time, monsters break out, and again
        /// each time that much more time passes while someone is still inside.
        /// </summary>
        private void HostTick()
        {
            // Players whose avatar can no longer be found have their entry time dropped and are
            // broadcast as out. Removal is deferred to a second list because since cannot change
            // during the loop.
            List<int> gone = null;
            foreach (int id in since.Keys)
                if (!SemiFunc.PlayerAvatarGetFromPhotonID(id)) (gone ??= new List<int>()).Add(id);
            if (gone != null)
                foreach (int id in gone) { since.Remove(id); Say("InsideRPC", id, false); }

            float worst = 0f;
            // worst is the longest current stay, in seconds.
            foreach (float t in since.Values) worst = Mathf.Max(worst, Time.time - t);

            // When nobody is inside, the schedule resets, so the next occupant again gets the full
            // ShelterSafeSeconds.
            if (since.Count == 0) { nextBreach = -1f; return; }
            if (worst < Plugin.ShelterSafeSeconds.Value) return;

            // With ShelterSafeSeconds 60 and one entry at t = 0, the first breach comes at t = 60
            // and the next is set for t = 120. If everyone leaves at 90 and someone enters at 100,
            // the count restarts and the next breach comes at 160.
            if (nextBreach < 0f || Time.time >= nextBreach)
            {
                nextBreach = Time.time + Plugin.ShelterSafeSeconds.Value;
                Breach();
            }
        }

        /// <summary>
        /// Spawns a batch of enemies and sounds the alarm on every client. It does nothing once
        /// letOut has reached the cap or when there is no enemy director.
        /// </summary>
        private void Breach()
        {
            if (letOut >= Plugin.ShelterMaxMonsters.Value || !EnemyDirector.instance) return;

            List<EnemySetup> pool = new List<EnemySetup>();
            HashSet<string> seen = new HashSet<string>();
            // Candidates are drawn from the difficulty 2 and 3 lists. Only setups with exactly one
            // spawn object are kept, and duplicates are dropped by prefab name, falling back to
            // the setup name.
            foreach (List<EnemySetup> list in new[] {
                EnemyDirector.instance.enemiesDifficulty2,
                EnemyDirector.instance.enemiesDifficulty3 })
            {
                if (list == null) continue;
                foreach (EnemySetup setup in list)
                {
                    if (!setup || setup.spawnObjects == null || setup.spawnObjects.Count != 1
                        || setup.spawnObjects[0] == null) continue;
                    string name = setup.spawnObjects[0].PrefabName ?? setup.name;
                    if (seen.Add(name)) pool.Add(setup);
                }
            }

            // Shuffle, then keep as many as this breach and the overall cap allow.
            for (int i = pool.Count - 1; i > 0; i--)
                { int j = UnityEngine.Random.Range(0, i + 1); (pool[i], pool[j]) = (pool[j], pool[i]); }

            // With ShelterPerBreach 3, ShelterMaxMonsters 8 and letOut 6, the budget is 2. Because
            // the guard above keeps letOut below the cap, the second term is at least 1.
            int budget = Mathf.Min(Plugin.ShelterPerBreach.Value, Plugin.ShelterMaxMonsters.Value - letOut);
            if (pool.Count > budget) pool.RemoveRange(budget, pool.Count - budget);
            // Spawning is spread over frames by the coroutine, while the alarm below goes out at
            // once.
            StartCoroutine(LetOut(pool));

            if (SemiFunc.IsMultiplayer() && view) view.RPC("BreachRPC", RpcTarget.All);
            else BreachRPC();
        }

        /// <summary>
        /// Spawns the chosen kinds one at a time, 0.4 s apart, at path points at least 15 m from
        /// every player still in the level.
        /// </summary>
        private IEnumerator LetOut(List<EnemySetup> kinds)
        {
            List<LevelPoint> points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
            if (points == null || points.Count == 0) yield break;

            // Remembered only so the final log can report how many this batch added.
            int before = letOut;
            foreach (EnemySetup setup in kinds)
            {
                // Checked again for each kind, because an earlier kind may have produced several
                // enemies.
                if (letOut >= Plugin.ShelterMaxMonsters.Value) break;

                // Rebuilt for each spawn because players move during the waits. Players inside the
                // room are left out, so their 1100 m position never blocks a point.
                List<Vector3> levelPlayers = new List<Vector3>();
                foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
                    if (p && !p.isDisabled && p.photonView && !inside.Contains(p.photonView.ViewID))
                        levelPlayers.Add(p.transform.position);

                Vector3 at = default;
                bool placed = false;
                // Up to 20 random points are tried, keeping the first that lies 15 m or more from
                // every level player.
                for (int tries = 0; tries < 20 && !placed; tries++)
                {
                    LevelPoint p = points[UnityEngine.Random.Range(0, points.Count)];
                    if (!p) continue;
                    at = p.transform.position;
                    placed = true;
                    foreach (Vector3 r in levelPlayers) if (Vector3.Distance(r, at) < 15f) { placed = false; break; }
                }
                // No point clear of the players: take any.
                if (!placed)
                {
                    LevelPoint p = points[UnityEngine.Random.Range(0, points.Count)];
                    // A missing fallback point skips this kind without counting it.
                    if (!p) continue;
                    at = p.transform.position;
                }

                try
                {
                    // Some kinds come out as more than one; count what was actually spawned so
                    // the cap holds.
                    List<EnemyParent> made = Enemies.SpawnEnemy(setup, at, Quaternion.Euler(0f,
                        UnityEngine.Random.Range(0f, 360f), 0f), false);
                    // A call that returns nothing still counts as one, so the cap and the loop
                    // keep moving.
                    letOut += made != null && made.Count > 0 ? made.Count : 1;
                    if (made != null && made.Count > 1)
                        Plugin.Log.LogInfo($"Shelter: {setup.name} came out as {made.Count}.");
                }
                catch (Exception e)
                {
                    // Count it so a bad batch still ends.
                    Plugin.Log.LogWarning($"Shelter: {setup.name} would not come out: {e.Message}");
                    letOut++;
                }
                // Spacing between spawns; the loop reads the cap again after each one.
                yield return new WaitForSeconds(0.4f);
            }

            Plugin.Log.LogInfo($"Shelter from the 27th of March: the dangerous ones break out ({letOut - before} monsters, {letOut} in all).");
        }

        /// <summary>
        /// Take a player out of every enemy's vision, and end the chase of any enemy targeting them.
        /// </summary>
        private static void Forget(PlayerAvatar p)
        {
            // Nothing is done without a director, its spawned list, or the player's view.
            EnemyDirector d = EnemyDirector.instance;
            if (!d || d.enemiesSpawned == null || !p.photonView) return;
            int id = p.photonView.ViewID;

            foreach (EnemyParent parent in d.enemiesSpawned)
            {
                Enemy e = parent ? parent.Enemy : null;
                if (!e) continue;

                // The player's entry in the vision table is set to false rather than removed, and
                // only when the entry exists.
                if (e.HasVision && e.Vision && e.Vision.VisionTriggered != null
                    && e.Vision.VisionTriggered.ContainsKey(id))
                    e.Vision.VisionTriggered[id] = false;
                // An enemy chasing this player has its chase disabled for 1 s.
                if (e.TargetPlayerAvatar == p)
                    e.DisableChase(1f);
            }
        }

        [PunRPC]
        public void InsideRPC(int id, bool on)
        {
            PlayerAvatar me = PlayerAvatar.instance;
            bool local = me && me.photonView && me.photonView.ViewID == id;

            if (on)
            {
                inside.Add(id);
                // Every client builds the room the first time anyone goes in, so it is there for
                // all; later calls return at once.
                Room.Make();
                if (local)
                {
                    // enteredAt starts the 1.5 s grace before InsideLocal pulls a fallen player
                    // back up.
                    enteredAt = Time.time;
                    Assets.Play(Assets.LoadSound(Open), transform, 1f, 15f);
                    // Also moves the local controller straight to Arrival, without waiting for the
                    // host's respawn.
                    Room.Arrive();
                    StartCoroutine(Face(Quaternion.identity, true));
                    Tell.Local("The safest place on Earth.", 4f);
                }
                else
                {
                    Assets.Play(Assets.LoadSound(Open), transform, 0.8f, 15f);
                }
            }
            else
            {
                inside.Remove(id);
                if (local)
                {
                    // On leaving, the view turns to the door's facing and OutForSure watches that
                    // the move really happened.
                    StartCoroutine(Face(anchorRot, false));
                    StartCoroutine(OutForSure());
                }
                // The local player hears the close sound at full volume, others at 0.8.
                Assets.Play(Assets.LoadSound(Close), transform, local ? 1f : 0.8f, 15f);
            }
        }

        /// <summary>
        /// After leaving, check a few times that the local player really is back in the level;
        /// while they are still up in the room, put them at the door.
        /// </summary>
        private IEnumerator OutForSure()
        {
            // The door spot is read once at the start, and then 4 checks run 0.4 s apart, about
            // 1.6 s in all. Checking stops as soon as the player is below 1080 m or is gone or
            // disabled.
            Vector3 outside = OutsideSpot;
            for (int i = 0; i < 4; i++)
            {
                yield return new WaitForSeconds(0.4f);
                PlayerAvatar p = PlayerAvatar.instance;
                if (!p || p.isDisabled) yield break;
                if (p.transform.position.y < Origin.y - 20f) yield break; // out already
                Plugin.Log.LogInfo("Shelter: the move out didn't take; putting you at the door.");
                Room.Put(outside, anchorRot);
            }
        }

        /// <summary>
        /// Turn the local player's view to the given facing once they have arrived in or out of
        /// the room, or after three seconds at most.
        /// </summary>
        private IEnumerator Face(Quaternion facing, bool intoRoom)
        {
            // Only the yaw of the target rotation is kept, so the view ends level.
            Quaternion flat = Quaternion.Euler(0f, facing.eulerAngles.y, 0f);
            float until = Time.time + 3f;
            while (Time.time < until)
            {
                PlayerAvatar p = PlayerAvatar.instance;
                if (!p || p.isDisabled) yield break;
                // Waits until the height matches the destination (at least 1080 m going in, below
                // it going out), or for 3 s at most, before turning.
                if (p.transform.position.y >= Origin.y - 20f == intoRoom) break;
                yield return null;
            }
            // The aim is set on 6 frames in a row, so the turn holds even if something else aims
            // the camera in the frames just after arrival.
            for (int i = 0; i < 6; i++)
            {
                if (CameraAim.Instance) CameraAim.Instance.SetPlayerAim(flat, true);
                yield return null;
            }
        }

        [PunRPC]
        public void LockerRPC(int which, float angle)
        {
            if (which < 0 || which >= Swing.All.Count || !Swing.All[which]) return;
            Swing.All[which].Set(angle, false);
        }

        [PunRPC]
        public void BreachRPC()
        {
            // The alarm plays on the local camera, quieter for players in the room. Only players
            // out in the level get the message and the glitch effect.
            Transform cam = CameraT;
            if (cam) Assets.Play(Assets.LoadSound(Alarm), cam, LocalInside ? 0.35f : 0.9f, 10f);
            if (!LocalInside)
            {
                Tell.Local("Everything has broken out.", 4f);
                if (CameraGlitch.Instance) CameraGlitch.Instance.PlayLong();
            }
        }

        /// <summary>
        /// Prefers the game's main camera reference, falls back to Camera.main, and gives null if
        /// there is neither.
        /// </summary>
        private static Transform CameraT =>
            CameraUtils.Instance && CameraUtils.Instance.MainCamera
                ? CameraUtils.Instance.MainCamera.transform
                : Camera.main ? Camera.main.transform : null;

        internal static class Room
        {
            /// <summary>
            /// Root of the built room; non-null means Make has already run on this client.
            /// </summary>
            private static GameObject room;

            /// <summary>
            /// Builds the room once: the walls and their colliders, the exit door, two lit windows,
            /// a dim lamp, the blood, the furniture and the hum.
            /// </summary>
            internal static void Make()
            {
                if (room) return;

                room = new GameObject(DisplayName + " (inside)");
                room.transform.position = Origin;

                // The structure carries the room mesh and, below, all of the room's box colliders.
                GameObject structure = new GameObject("Room");
                structure.transform.SetParent(room.transform, false);
                structure.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(RoomMesh);
                structure.AddComponent<MeshRenderer>().sharedMaterial = roomMat;

                // Concrete surfaces laid over the base mesh, with tiling of 3 m for floor and
                // ceiling, 2.4 m for walls and 1.75 m for pillars.
                Concrete(structure.transform, "shelter_floor", "shelter_floor", 3f, false);
                Concrete(structure.transform, "shelter_ceiling", "shelter_ceiling", 3f, false);
                Concrete(structure.transform, "shelter_walls", "shelter_wall", 2.4f, false);
                Concrete(structure.transform, "shelter_pillars", "shelter_pillar", 1.75f, true);

                // Layout read by the loop: a 4-byte count, then one 24-byte record per box of six
                // floats, centre x y z then size x y z. Record 2 starts at byte 4 + 2 × 24 = 52.
                byte[] cols = Assets.Bytes(RoomCols);
                int n = BitConverter.ToInt32(cols, 0);
                for (int i = 0; i < n; i++)
                {
                    int o = 4 + i * 24;
                    BoxCollider col = structure.AddComponent<BoxCollider>();
                    col.center = new Vector3(BitConverter.ToSingle(cols, o), BitConverter.ToSingle(cols, o + 4),
                        BitConverter.ToSingle(cols, o + 8));
                    col.size = new Vector3(BitConverter.ToSingle(cols, o + 12), BitConverter.ToSingle(cols, o + 16),
                        BitConverter.ToSingle(cols, o + 20));
                }

                // An 8.8 × 3 × 10.8 m slab whose top is at the room floor (local y 0), under the
                // whole room.
                BoxCollider slab = structure.AddComponent<BoxCollider>();
                slab.center = new Vector3(0f, -1.5f, 0f);
                slab.size = new Vector3(8.8f, 3f, 10.8f);

                // Only the host spawns the networked exit door; other clients get it through the
                // network.
                if (SemiFunc.IsMasterClientOrSingleplayer() && exitPrefab != null)
                    NetworkPrefabs.SpawnNetworkPrefab(exitPrefab, Origin + ExitDoorAt, Quaternion.identity);

                // Two lit windows, each with a spot light shining in through its panes.
                foreach (float x in new[] { -2.5f, 2.5f })
                {
                    // Both windows sit on the -z wall at x = ±2.5, centred 2.3 m up, 1.5 × 2.4 m
                    // in size.
                    Window(new Vector3(x, 2.3f, -4.975f), new Vector2(1.5f, 2.4f));

                    Light lamp = Lamp(new Vector3(x, 2.5f, -4.8f), new Color(0.82f, 0.88f, 1f), 3.2f, 16f);
                    lamp.type = LightType.Spot;
                    lamp.spotAngle = 50f;
                    lamp.innerSpotAngle = 20f;
                    lamp.cookie = PaneCookie();
                    // Each spot points mostly along +z into the room, tipped slightly down and
                    // toward the middle: for x = 2.5 the direction is (-0.15, -0.12, 1).
                    lamp.transform.localRotation = Quaternion.LookRotation(new Vector3(-x * 0.06f, -0.12f, 1f));
                }

                // A dim fill light.
                Lamp(new Vector3(0f, 2f, -2.5f), new Color(0.7f, 0.75f, 0.85f), 0.25f, 9f).shadows = LightShadows.None;

                Blood(room.transform);
                Props.Furnish(room.transform);
                Assets.Loop(Assets.LoadSound(Hum), room.transform, 0.35f, 30f);
            }

            /// <summary>
            /// A quad with its collider removed, turned 180 degrees about y to face into the room,
            /// given an emissive glass material and set to cast no shadow.
            /// </summary>
            private static void Window(Vector3 at, Vector2 size)
            {
                GameObject pane = GameObject.CreatePrimitive(PrimitiveType.Quad);
                UnityEngine.Object.Destroy(pane.GetComponent<Collider>());
                pane.name = "Window";
                pane.transform.SetParent(room.transform, false);
                pane.transform.localPosition = at;
                pane.transform.localScale = new Vector3(size.x, size.y, 1);
                pane.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

                Material glass = new Material(Shader.Find("Standard")) { name = "Shelter Window" };
                glass.color = new Color(0.85f, 0.9f, 0.95f);
                glass.EnableKeyword("_EMISSION");
                glass.SetColor("_EmissionColor", new Color(0.85f, 0.9f, 1f) * 1.6f);
                glass.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                pane.GetComponent<Renderer>().sharedMaterial = glass;

                pane.GetComponent<Renderer>().shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            /// <summary>
            /// A copy of the mesh with its own UVs (wrapped round the pillar axes for pillars,
            /// otherwise mapped from the axis its normal faces) and a concrete material on the texture.
            /// </summary>
            private static void Concrete(Transform parent, string mesh, string tex, float tile, bool pillars = false)
            {
                // Works on a copy, so the loaded mesh keeps its own UVs.
                Mesh m = UnityEngine.Object.Instantiate(Assets.LoadMesh(mesh));
                m.name = mesh + " (mapped)";
                Vector3[] verts = m.vertices;
                Vector3[] norms = m.normals;
                Vector2[] uv = new Vector2[verts.Length];
                for (int i = 0; i < verts.Length; i++)
                {
                    Vector3 p = verts[i];
                    // A vertex without a normal is treated as facing up and mapped like the floor.
                    Vector3 n = norms.Length > i ? norms[i] : Vector3.up;
                    if (pillars)
                    {
                        // U goes round the pillar's axis, V down its height.
                        Vector3 axis = new Vector3(p.x < 0f ? -PillarX : PillarX, 0f, 0.8f);
                        // The angle around the pillar axis lies in -π to π and maps to U from 0 to
                        // 1. V follows height, one repeat per tile metres.
                        float around = Mathf.Atan2(p.x - axis.x, -(p.z - axis.z));
                        uv[i] = new Vector2(around / (Mathf.PI * 2f) + 0.5f, -p.y / tile);
                    }
                    else if (Mathf.Abs(n.y) >= Mathf.Abs(n.x) && Mathf.Abs(n.y) >= Mathf.Abs(n.z))
                        uv[i] = new Vector2(p.x, p.z) / tile;
                    else if (Mathf.Abs(n.x) >= Mathf.Abs(n.z))
                        uv[i] = new Vector2(p.z, -p.y) / tile;
                    else
                        uv[i] = new Vector2(p.x, -p.y) / tile;
                }
                m.uv = uv;

                Texture2D t = Assets.LoadTexture(tex);
                // Repeat wrapping is needed because these UVs run well outside 0 to 1.
                t.wrapMode = TextureWrapMode.Repeat;
                t.filterMode = FilterMode.Trilinear;
                t.anisoLevel = 8;

                GameObject part = new GameObject(mesh);
                part.transform.SetParent(parent, false);
                part.AddComponent<MeshFilter>().sharedMesh = m;
                Material mat = Assets.MakeMaterial(concreteBase, DisplayName + " " + tex, t, 0f);
                if (mat.HasProperty("_FresnelAmount")) mat.SetFloat("_FresnelAmount", 0f);
                part.AddComponent<MeshRenderer>().sharedMaterial = mat;
            }

            private static Texture2D cookie;

            /// <summary>
            /// A light cookie of a window: four panes with the frame and the crossing bars dark.
            /// </summary>
            private static Texture2D PaneCookie()
            {
                // The cookie is made once and shared by both window lights.
                if (cookie) return cookie;
                const int px = 128;
                cookie = new Texture2D(px, px, TextureFormat.RGBA32, false)
                    { wrapMode = TextureWrapMode.Clamp, name = "Shelter Window Light" };
                Color32[] pixels = new Color32[px * px];
                for (int y = 0; y < px; y++)
                    for (int x = 0; x < px; x++)
                    {
                        // Only alpha varies and the colour stays white. The crossing bars are
                        // within 0.022 of the centre (about 3 px of 128), and the frame is the
                        // outer 20% in u and 12% in v.
                        float u = x / (px - 1f), v = y / (px - 1f);
                        bool mullion = Mathf.Abs(u - 0.5f) < 0.022f || Mathf.Abs(v - 0.5f) < 0.022f;
                        bool frame = u < 0.2f || u > 0.8f || v < 0.12f || v > 0.88f;
                        byte a = (byte)(mullion || frame ? 0 : 255);
                        pixels[y * px + x] = new Color32(255, 255, 255, a);
                    }
                cookie.SetPixels32(pixels);
                cookie.Apply();
                return cookie;
            }

            /// <summary>
            /// Marks and blood on the walls, floor and pillars. Most of it is placed from a
            /// fixed seed, so every client sees it the same.
            /// </summary>
            private static void Blood(Transform room)
            {
                // Five logo marks on the wall at z 3.694, facing -z.
                foreach (Vector3 p in new[] {
                    new Vector3(0.4f, 0.38f, 3.694f), new Vector3(0.4f, 1.18f, 3.694f),
                    new Vector3(-1.05f, 0.38f, 3.694f), new Vector3(2.05f, 0.38f, 3.694f),
                    new Vector3(-3f, 0.38f, 1.994f) })
                    Decal.Flat(room, Mark, p, Vector3.back, 0.23f, 0f);
                // Each Vector4 packs floor x, floor z, size, and the pool texture index in w.
                // These rotations come from UnityEngine.Random, not the seeded generator below.
                foreach (Vector4 c in new[] { new Vector4(0.4f, 2f, 1.3f, 0), new Vector4(-0.8f, 3.1f, 0.8f, 1),
                    new Vector4(PillarX, -0.5f, 0.7f, 2), new Vector4(-2f, -2.2f, 0.6f, 3),
                    new Vector4(0.9f, 3.6f, 1f, 4), new Vector4(-0.3f, -1.4f, 0.5f, 2) })
                    Decal.Flat(room, "shelter_pool" + (int)c.w, new Vector3(c.x, 0.0040f, c.y), Vector3.up, c.z,
                        UnityEngine.Random.Range(0f, 360f));
                Decal.Flat(room, "shelter_blood0", new Vector3(-3.996f, 1.4f, -1.6f), Vector3.right, 0.9f, 10f);
                Decal.Flat(room, "shelter_blood2", new Vector3(-3f, 1f, 4.996f), Vector3.back, 0.7f, -20f);
                Decal.Flat(room, "shelter_blood4", new Vector3(1.4f, 1.2f, -4.996f), Vector3.forward, 0.6f, 5f);
                Decal.Flat(room, "shelter_blood1", new Vector3(3.996f, 0.6f, 0.4f), Vector3.left, 0.8f, 0f);
                Decal.Flat(room, "shelter_blood3", new Vector3(0.15f, 1.15f, 3.696f), Vector3.back, 0.45f, 30f);

                // Every rnd call below consumes the seeded sequence in order. Adding, removing or
                // reordering a call shifts every placement after it on all clients.
                System.Random rnd = new System.Random(2703);
                float R(float a, float b) => a + (float)rnd.NextDouble() * (b - a);

                for (int i = 0; i < 30; i++)
                {
                    // 9 small, 13 medium and 8 large pools. Each one sits 0.0003 m higher than the
                    // last, so later pools draw over earlier ones rather than sharing a plane.
                    float size = i < 9 ? R(0.15f, 0.35f) : i < 22 ? R(0.4f, 0.9f) : R(1f, 1.8f);
                    Decal.Flat(room, "shelter_pool" + rnd.Next(5),
                        new Vector3(R(-3.6f, 3.6f), 0.0042f + i * 0.0003f, R(-4.2f, 4.4f)), Vector3.up, size, R(0f, 360f));
                }
                for (int i = 0; i < 18; i++)
                {
                    float size = i < 5 ? R(0.15f, 0.30f) : R(0.35f, 1.1f);
                    float h = R(0.3f, 2.6f), along = R(-3.4f, 3.4f);
                    string name = "shelter_blood" + rnd.Next(5);
                    // Picks one of the four walls: -x, +x, the +z wall, or the door wall at -z.
                    switch (rnd.Next(4))
                    {
                        case 0:
                            Decal.Flat(room, name, new Vector3(-3.995f, h, along), Vector3.right, size,
                                R(0f, 360f)); break;
                        case 1:
                            Decal.Flat(room, name, new Vector3(3.995f, h, along), Vector3.left, size,
                                R(0f, 360f)); break;
                        case 2:
                            Decal.Flat(room, name, new Vector3(along, h, 4.995f), Vector3.back, size,
                                R(0f, 360f)); break;
                        default:
                            // On the door wall, kept clear of the middle.
                            float ax = Mathf.Abs(along) < 1.1f ? Mathf.Sign(along + 0.01f) * R(1.1f, 1.6f) : along;
                            Decal.Flat(room, name, new Vector3(ax, Mathf.Min(h, 1f), -4.995f), Vector3.forward, size,
                                R(0f, 360f)); break;
                    }
                }
                Decal.OnPillar(room, "shelter_blood2", new Vector3(-PillarX, 0, 0.8f), 0.55f, 120f, 0.90f, 0.30f);
                Decal.OnPillar(room, "shelter_blood4", new Vector3(PillarX, 0, 0.8f), 0.55f, -40f, 1.5f, 0.25f);
                // Each Vector4 packs wall x, height, size and the blood texture index. The index
                // also staggers the depth by 0.0002 per step.
                foreach (Vector4 a in new[] { new Vector4(0.25f, 0.55f, 0.75f, 2), new Vector4(0.6f, 1.25f, 0.6f, 0),
                    new Vector4(-1.2f, 0.45f, 0.5f, 4), new Vector4(2.2f, 0.5f, 0.55f, 1),
                    new Vector4(-0.85f, 0.25f, 0.35f, 3) })
                    Decal.Flat(room, "shelter_blood" + (int)a.w, new Vector3(a.x, a.y, 3.6965f + a.w * 0.0002f),
                        Vector3.back, a.z, R(0f, 360f));

                // A dozen marks round the two pillars, alternating between them.
                for (int i = 0; i < 12; i++)
                    Decal.OnPillar(room, "shelter_blood" + rnd.Next(5),
                        new Vector3(i % 2 == 0 ? PillarX : -PillarX, 0, 0.8f),
                        0.555f + i * 0.0015f, R(-180f, 180f), R(0.4f, 2.8f), R(0.4f, 1.1f));
                Decal.OnPillar(room, "shelter_blood0", new Vector3(-PillarX, 0, 0.8f), 0.55f, -150f, 1.7f, 0.55f);
                Decal.OnPillar(room, "shelter_blood3", new Vector3(PillarX, 0, 0.8f), 0.55f, 160f, 2.4f, 0.7f);
                Decal.OnPillar(room, "shelter_blood1", new Vector3(PillarX, 0, 0.8f), 0.55f, -120f, 0.45f, 0.5f);
            }

            /// <summary>
            /// A soft-shadowed point light under the room root; callers change its type or shadows
            /// afterwards.
            /// </summary>
            private static Light Lamp(Vector3 at, Color c, float intensity, float range)
            {
                Light light = new GameObject("Light").AddComponent<Light>();
                light.transform.SetParent(room.transform, false);
                light.transform.localPosition = at;
                light.type = LightType.Point;
                light.color = c;
                light.intensity = intensity;
                light.range = range;
                light.shadows = LightShadows.Soft;
                return light;
            }
            /// <summary>
            /// Puts the local controller at the arrival spot, facing +z.
            /// </summary>
            internal static void Arrive() => Put(Arrival, Quaternion.identity);

            /// <summary>
            /// Moves the local controller's transform and body, zeroing its velocity, and the
            /// avatar's body, so the local player lands at once whatever the network does.
            /// </summary>
            internal static void Put(Vector3 at, Quaternion rot)
            {
                PlayerController c = PlayerController.instance;
                if (!c) return;
                c.transform.SetPositionAndRotation(at, rot);
                if (c.rb) { c.rb.position = at; c.rb.linearVelocity = Vector3.zero; }
                PlayerAvatar a = c.playerAvatarScript;
                if (a && a.rb)
                {
                    a.rb.position = at;
                    a.transform.position = at;
                }
            }
        }

        /// <summary>
        /// healOwed carries the fraction of a health point from frame to frame; the other fields
        /// hold locker-drag and send-throttle state.
        /// </summary>
        private float healOwed;
        private float dragDist;
        private float sentAngle;
        private float sentAt;
        private float enteredAt;

        /// <summary>
        /// Runs only on the client whose own player is inside. Healing is accrued fractionally: at
        /// 2.5 per second and 60 fps each frame adds about 0.042, and after 24 frames 1 whole point
        /// is healed and the rest carried.
        /// </summary>
        private void InsideLocal(PlayerAvatar me, bool alive)
        {
            if (!alive) return;
            healOwed += Plugin.ShelterHealPerSecond.Value * Time.deltaTime;
            if (healOwed >= 1f && me.playerHealth)
            {
                int amount = Mathf.FloorToInt(healOwed);
                healOwed -= amount;
                me.playerHealth.Heal(amount, false);
            }
            PlayerController ctrl = PlayerController.instance;
            // Energy rises by 4 per second, never above EnergyStart.
            if (ctrl) ctrl.EnergyCurrent = Mathf.Min(ctrl.EnergyStart, ctrl.EnergyCurrent + 4f * Time.deltaTime);

            // Anyone who has dropped out of the room is put back at the arrival spot.
            if (Time.time - enteredAt > 1.5f
                && me.transform.position.y < Origin.y - 4f)
            {
                // After the 1.5 s grace, a player below 1096 m is put back at Arrival. The grace
                // restarts so the teleport has time to settle.
                Room.Put(Arrival, Quaternion.identity);
                enteredAt = Time.time;
            }

            Transform shot = CameraT;

            // With the Info button: hold it to take hold of whichever locker is under the
            // crosshair, drag it, let go to leave it.
            if (dragging >= 0)
            {
                // The drag ends when the Info button is released, the camera is gone, or the
                // locker index is no longer valid.
                if (!shot || !SemiFunc.InputHold(InputKey.Info) || dragging >= Swing.All.Count
                    || !Swing.All[dragging])
                    dragging = -1;
            }
            if (dragging < 0 && shot && SemiFunc.InputDown(InputKey.Info))
                if (Physics.Raycast(shot.position, shot.forward, out RaycastHit hit, 2.2f,
                        ~0, QueryTriggerInteraction.Ignore))
                {
                    // The hit collider must be one of a locker's Parts; -1 means no locker was
                    // hit.
                    dragging = Swing.All.FindIndex(sw => sw && Array.IndexOf(sw.Parts, hit.collider) >= 0);
                    if (dragging >= 0)
                    {
                        // The grip distance is kept, so the drag target stays that far along the
                        // view ray as the player looks around.
                        dragDist = hit.distance;
                        Swing.All[dragging].Grip(hit.point);
                    }
                }

            if (dragging >= 0)
            {
                float angle = Swing.All[dragging].Pull(shot.position + shot.forward * dragDist);
                // An angle is sent only when it has moved more than 2 degrees and 0.08 s have
                // passed, at most 12.5 sends a second. It goes to the other clients only, because
                // this one already set it.
                if (Mathf.Abs(angle - sentAngle) > 2f && Time.time - sentAt > 0.08f
                    && SemiFunc.IsMultiplayer() && view)
                {
                    sentAngle = angle;
                    sentAt = Time.time;
                    view.RPC("LockerRPC", RpcTarget.Others, dragging, angle);
                }
                return;
            }
        }

        /// <summary>
        /// Restores the ambient light if this client was still darkened, so it does not stay dark
        /// after the door is gone.
        /// </summary>
        private void OnDestroy()
        {
            if (current == this) current = null;
            if (darkened)
            {
                darkened = false;
                RenderSettings.ambientLight = ambientWas;
                RenderSettings.ambientIntensity = ambientIntensityWas;
            }
        }
    }
}
