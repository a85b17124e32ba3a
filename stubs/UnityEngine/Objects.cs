// Stands in for the Unity engine's scene (UnityEngine): objects, game objects and their components,
// transforms, behaviours with their messages and coroutines, time, randomness, resources and a frame
// loop that the host's part calls. Plain, not the engine: nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> all = new();
        static readonly List<(Object o, float at)> doomed = new();
        internal bool destroyed;
        string objectName = "";

        public Object() => all.Add(this);
        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object o, float t = 0f) { if (o) doomed.Add((o, Time.time + t)); }
        public static void DestroyImmediate(Object o) { if (o) o.Kill(); }
        public static void DontDestroyOnLoad(Object o) => ((o as Component)?.gameObject ?? (GameObject)o).kept = true;

        internal virtual void Kill() { destroyed = true; all.Remove(this); }

        // At the end of a frame: whatever Destroy was given and whose time has come.
        internal static void Reap()
        {
            var due = doomed.Where(d => d.at <= Time.time).ToList();
            doomed.RemoveAll(due.Contains);
            foreach (var (o, _) in due) DestroyImmediate(o);
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>
        /// For anything but a GameObject, this stub makes a shallow MemberwiseClone. A cloned
        /// component still points at the original's GameObject but is in no component list, and it
        /// shares the original's arrays and lists. Unity instead clones the component's whole
        /// GameObject and returns the copy's component.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is not GameObject go)
            {
                var c = (T)original.MemberwiseClone();
                c.name = original.name + "(Clone)";
                all.Add(c);
                return c;
            }
            var map = new Dictionary<Object, Object>();
            var copy = go.Copy(map);
            foreach (var (from, to) in map) if (from is Component) CopyFields(from, to, map);
            copy.name = go.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            return (T)(Object)copy;
        }

        // Unity copies what it serializes; here: values, strings, engine objects (pointed into the
        // copied tree where they lie in it), arrays and lists of them. Readonly and [NonSerialized]
        // fields keep what the new object's constructor gave them.
        static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            // Unlike Unity, this copies private and internal fields that have no [SerializeField].
            // It skips fields of plain class types other than List<T>, and list or array elements
            // that are not engine objects stay shared with the original, whereas Unity copies the
            // values of [Serializable] classes.
            for (var t = from.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var ft = f.FieldType;
                    if (f.IsNotSerialized || f.IsInitOnly || !(ft.IsValueType || ft == typeof(string) || typeof(Object).IsAssignableFrom(ft)
                        || ft.IsArray || ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case Array a:
                    var b = (Array)a.Clone();
                    for (int i = 0; i < a.Length; i++) b.SetValue(Remap(a.GetValue(i), map), i);
                    return b;
                case IList l:
                    var n = (IList)Activator.CreateInstance(l.GetType());
                    foreach (var e in l) n.Add(Remap(e, map));
                    return n;
                default: return v;
            }
        }
    }

    public enum PrimitiveType { Quad }

    public class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new();
        internal bool active = true, kept;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
        }

        Component Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Attach((Component)Activator.CreateInstance(typeof(T), true));
            Wake(this);
            return c;
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This stub never sends OnEnable or OnDisable, here or anywhere else, whereas Unity sends
        /// them whenever a behaviour becomes active or inactive.
        /// </summary>
        public void SetActive(bool on) { active = on; Wake(this); }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                list.AddRange(g.components.OfType<T>());
                foreach (var c in g.transform.children) Walk(c.gameObject);
            }
            Walk(this);
            return list.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T c) return c;
            return default;
        }

        /// <summary>
        /// Unity's quad primitive carries a MeshCollider, but this stub gives it a flat BoxCollider
        /// of size (1, 1, 0) instead.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            var mesh = new Mesh { name = type.ToString() };
            mesh.vertices = [new(-0.5f, -0.5f), new(0.5f, -0.5f), new(0.5f, 0.5f), new(-0.5f, 0.5f)];
            mesh.triangles = [0, 2, 1, 0, 3, 2];
            mesh.RecalculateBounds();
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>();
            g.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f);
            return g;
        }

        // Awake for every behaviour that has come to be active in the hierarchy.
        internal static void Wake(GameObject g)
        {
            foreach (var m in g.GetComponentsInChildren<MonoBehaviour>())
                if (!m.awoken) { m.awoken = true; m.Send("Awake"); }
        }

        internal GameObject Copy(Dictionary<Object, Object> map)
        {
            var g = new GameObject(name) { layer = layer, active = active };
            map[this] = g;
            map[transform] = g.transform;
            foreach (var c in components)
                if (c is not Transform) map[c] = g.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (var child in transform.children)
            {
                var t = child.gameObject.Copy(map).transform;
                t.parentT = g.transform;
                g.transform.children.Add(t);
            }
            return g;
        }

        internal override void Kill()
        {
            foreach (var c in transform.children.ToList()) c.gameObject.Kill();
            foreach (var c in components.ToList()) c.Kill();
            transform.parentT?.children.Remove(transform);
            base.Kill();
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();

        internal override void Kill()
        {
            go.components.Remove(this);
            base.Kill();
        }
    }

    public class Transform : Component
    {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        [NonSerialized] internal Transform parentT;
        [NonSerialized] internal readonly List<Transform> children = new();

        public Transform parent { get => parentT; set => SetParent(value, true); }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale;
            var rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                localScale = p ? Div(scale, p.lossyScale) : scale;
            }
            GameObject.Wake(gameObject);
        }

        static Vector3 Div(Vector3 a, Vector3 b) => new(a.x / b.x, a.y / b.y, a.z / b.z);

        public Vector3 position
        {
            get => parentT ? parentT.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentT ? parentT.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentT ? parentT.rotation * localRotation : localRotation;
            set => localRotation = parentT ? Quaternion.Inverse(parentT.rotation) * value : value;
        }
        public Vector3 lossyScale => parentT ? Vector3.Scale(parentT.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentT ? parentT.TransformPoint(q) : q;
        }
        public Vector3 InverseTransformPoint(Vector3 p) => Div(Quaternion.Inverse(localRotation) * ((parentT ? parentT.InverseTransformPoint(p) : p) - localPosition), localScale);
        public Vector3 TransformVector(Vector3 v)
        {
            var q = localRotation * Vector3.Scale(localScale, v);
            return parentT ? parentT.TransformVector(q) : q;
        }
        public Vector3 InverseTransformVector(Vector3 v) => Div(Quaternion.Inverse(localRotation) * (parentT ? parentT.InverseTransformVector(v) : v), localScale);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if (!(t = t.children.FirstOrDefault(c => c.name == part))) return null;
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t; t = t.parentT) if (t == p) return true;
            return false;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public sealed class Coroutine { }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        [NonSerialized] internal bool awoken, started;
        [NonSerialized] readonly List<(IEnumerator run, int frame, float at)> routines = new();

        /// <summary>
        /// Coroutines only step while this holds. So here, disabling a behaviour pauses its
        /// coroutines and reactivating its GameObject resumes them. In Unity, disabling a behaviour
        /// leaves its coroutines running, and deactivating the GameObject stops them for good.
        /// </summary>
        bool Runs => this && enabled && gameObject.activeInHierarchy;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Step(routine);
            return new Coroutine();
        }

        void Step(IEnumerator run)
        {
            try
            {
                // Only WaitForSeconds delays a coroutine past the next frame. Any other yielded
                // value, such as a nested IEnumerator, a Coroutine or an AsyncOperation, just
                // resumes on a later frame, and a nested routine is never run, whereas Unity runs
                // it and waits for it to finish.
                if (run.MoveNext())
                    routines.Add((run, Time.frameCount, run.Current is WaitForSeconds w ? Time.time + w.seconds : 0f));
            }
            catch (Exception e) { Console.WriteLine(e); }
        }

        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var m))
                for (var t = GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    messages[key] = m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
        }

        internal override void Kill()
        {
            if (awoken) Send("OnDestroy");
            routines.Clear();
            base.Kill();
        }

        // One frame in Unity's order: Start, Update, the coroutines, LateUpdate, then the destroys.
        internal static void Frame()
        {
            // FixedUpdate is never sent and no physics runs in this stub.
            var live = all.OfType<MonoBehaviour>().Where(m => m.awoken).ToList();
            foreach (var m in live) if (m.Runs && !m.started) { m.started = true; m.Send("Start"); }
            foreach (var m in live) if (m.Runs) m.Send("Update");
            foreach (var m in live)
                if (m.Runs)
                    foreach (var r in m.routines.ToList())
                        if (r.frame < Time.frameCount && Time.time >= r.at && m.routines.Remove(r)) m.Step(r.run);
            foreach (var m in live) if (m.Runs) m.Send("LateUpdate");
            Reap();
        }
    }

    public static class Time
    {
        public static float time, deltaTime = 0.02f;
        public static int frameCount;

        // The host's part: one frame of the engine, Time.deltaTime long.
        public static void Frame()
        {
            time += deltaTime;
            frameCount++;
            MonoBehaviour.Frame();
        }
    }

    public static class Random
    {
        static readonly System.Random r = new();
        public static float value => (float)r.NextDouble();
        public static float Range(float min, float max) => min + value * (max - min);
        public static int Range(int min, int max) => max > min ? r.Next(min, max) : min;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    // What Resources and bundles hold is put in their tables by the host's part.
    public static class Resources
    {
        public static readonly Dictionary<string, Object> Table = new();
        public static T Load<T>(string path) where T : Object => Table.TryGetValue(path, out var o) ? o as T : null;
        /// <summary>
        /// The request here is finished at once, with its asset set and isDone already true,
        /// whereas Unity's request completes asynchronously.
        /// </summary>
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new() { asset = Load<T>(path) };
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.all.OfType<T>().ToArray();
    }

    public class AssetBundle : Object
    {
        public readonly Dictionary<string, Object> Table = new();
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object =>
            new() { asset = Table.TryGetValue(name, out var o) ? o as T : null };
    }

    public class AsyncOperation { public bool isDone = true; }
    public class ResourceRequest : AsyncOperation { public Object asset; }
    public class AssetBundleRequest : AsyncOperation { public Object asset; }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // A new level: every object not kept with DontDestroyOnLoad goes.
        public static void LoadScene(string name)
        {
            // Unity loads the new scene and destroys the old objects at the next frame. This stub
            // ignores the name, loads nothing and destroys the unkept root objects at once.
            foreach (var g in Object.all.OfType<GameObject>().Where(g => !g.transform.parent && !g.kept).ToList())
                Object.DestroyImmediate(g);
        }
    }
}
