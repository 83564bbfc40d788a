// Stand-in for UnityEngine and UnityEngine.Events (not the real engine): named objects with Unity's
// null rules (a destroyed object equals null), GameObjects with components, a Transform/RectTransform
// tree, Instantiate (clones a hierarchy with its components) and Destroy, MonoBehaviour Awake/Start/
// Update and coroutines run by a frame loop the host drives (Frames.Step), and the value types, Time,
// Random, Mathf, Sprite/Texture2D (PNG size read from the header), Resources and Canvas the plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<Object> live = new List<Object>();
        internal bool destroyed;
        string _name;

        public Object() { Register(this); }

        internal static void Register(Object o) { lock (live) live.Add(o); }

        internal static List<Object> Live()
        {
            lock (live) { live.RemoveAll(o => o.destroyed); return new List<Object>(live); }
        }

        public string name
        {
            get { return this is Component c && c.go is not null ? ((Object)c.go)._name : _name; }
            set { if (this is Component c && c.go is not null) ((Object)c.go)._name = value; else _name = value; }
        }

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object x, Object y) => IsNull(x) || IsNull(y) ? IsNull(x) && IsNull(y) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !IsNull(o);
        /// <summary>
        /// This compares references only, so a destroyed object's Equals(null) is false here. In
        /// Unity, Equals follows the == rule, so a destroyed object equals null.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// The object is destroyed at once in this stub. Unity's Destroy waits until after the
        /// current Update loop, so there the object still tests true until then.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        /// <summary>
        /// No OnDisable or OnDestroy message is sent to the destroyed MonoBehaviours here, unlike
        /// Unity.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj) || obj is Transform) return;
            if (obj is GameObject go)
            {
                go.transform.parentT?.children.Remove(go.transform);
                go.transform.parentT = null;
                DestroyTree(go);
            }
            else if (obj is Component c) { c.go?.components.Remove(c); c.destroyed = true; }
            else obj.destroyed = true;
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var child in go.transform.children.ToArray()) DestroyTree(child.go);
            foreach (var c in go.components) c.destroyed = true;
            go.destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject root = original as GameObject ?? (original as Component)?.go;
            if (root is null)
            {
                var copy = (Object)original.MemberwiseClone();
                Register(copy);
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneTree(root, map);
            clone.name = root.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is Component c) Remap(c, map);
            if (parent is not null) clone.transform.SetParent(parent, worldPositionStays);
            GameObject.AwakeTree(clone);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = (GameObject)src.MemberwiseClone();
            go.components = new List<Component>();
            Register(go);
            map[src] = go;
            foreach (var c in src.components)
            {
                // MemberwiseClone keeps every field, serialized or not. Unity builds the clone
                // from serialized fields only, so non-serialized fields start at their initial
                // values there.
                var copy = (Component)c.MemberwiseClone();
                Register(copy);
                map[c] = copy;
                if (copy is Transform t) { t.parentT = null; t.children = new List<Transform>(); }
                if (copy is MonoBehaviour mb) { mb.awoken = false; mb.started = false; }
                go.Attach(copy);
            }
            foreach (var child in src.transform.children)
            {
                var cg = CloneTree(child.go, map);
                cg.transform.parentT = go.transform;
                go.transform.children.Add(cg.transform);
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldsOf = new Dictionary<Type, FieldInfo[]>();

        // Points a cloned component's fields at the clones of objects inside the cloned hierarchy; an
        // event gets a fresh instance (listeners added at run time are not copied, as in Unity).
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            FieldInfo[] fields;
            lock (fieldsOf)
            {
                if (!fieldsOf.TryGetValue(c.GetType(), out fields))
                {
                    var list = new List<FieldInfo>();
                    for (var k = c.GetType(); k != typeof(Component) && k != typeof(Behaviour) && k != typeof(MonoBehaviour) && k != typeof(Transform); k = k.BaseType)
                        list.AddRange(k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                    fieldsOf[c.GetType()] = fields = list.ToArray();
                }
            }
            foreach (var f in fields)
            {
                object v = f.GetValue(c);
                if (v is Object o) { if (map.TryGetValue(o, out var n)) f.SetValue(c, n); }
                else if (v is Events.UnityEvent) f.SetValue(c, Activator.CreateInstance(v.GetType()));
                else if (v is IList list)
                {
                    Type vt = v.GetType();
                    Type elem = vt.IsArray ? vt.GetElementType() : vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>) ? vt.GetGenericArguments()[0] : null;
                    if (elem == null || !typeof(Object).IsAssignableFrom(elem)) continue;
                    IList copy = v is Array a ? (IList)a.Clone() : (IList)Activator.CreateInstance(vt, list);
                    for (int i = 0; i < copy.Count; i++)
                        if (copy[i] is Object e && map.TryGetValue(e, out var m)) copy[i] = m;
                    f.SetValue(c, copy);
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            Type tt = Array.Find(components, t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            Attach((Component)Activator.CreateInstance(tt, true));
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parentT is null || transform.parentT.go.activeInHierarchy);

        /// <summary>
        /// Only Awake follows. Neither this nor Behaviour.enabled sends OnEnable or OnDisable,
        /// which Unity sends on these changes.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            AwakeTree(this);
        }

        internal void Attach(Component c)
        {
            c.go = this;
            if (c is Transform t) { transform = t; components.Insert(0, t); }
            else components.Add(c);
        }

        // Runs Awake (once) on the MonoBehaviours of an active hierarchy, as Unity does on activation.
        internal static void AwakeTree(GameObject go)
        {
            if (go.destroyed || !go.activeInHierarchy) return;
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour mb) mb.RunAwake();
            foreach (var child in go.transform.children.ToArray()) AwakeTree(child.go);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.RunAwake();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in components)
                if (c is T t) list.Add(t);
            foreach (var child in transform.children) child.go.Collect(list, includeInactive);
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion rotation { get; set; } = Quaternion.identity;

        /// <summary>
        /// Parent rotation and scale are ignored, so the world position is just the sum of local
        /// positions. Unity applies each parent's rotation and scale.
        /// </summary>
        public Vector3 position
        {
            get { return parentT is null ? localPosition : parentT.position + localPosition; }
            set { localPosition = parentT is null ? value : value - parentT.position; }
        }

        public Transform parent
        {
            get { return parentT; }
            set { SetParent(value, true); }
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            parentT?.children.Remove(this);
            parentT = parent;
            parent?.children.Add(this);
            if (worldPositionStays) position = world;
            GameObject.AwakeTree(go);
        }

        // Path of child names separated by '/', inactive children included.
        public Transform Find(string path)
        {
            Transform cur = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in cur.children)
                    if (c.name == part) { next = c; break; }
                if (next is null) return null;
                cur = next;
            }
            return cur;
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Mul(sizeDelta, pivot); }
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Mul(d, Vector2.one - pivot); }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Mul(sizeDelta, Vector2.one - pivot); }
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Mul(d, pivot); }
        }

        // Size = sizeDelta plus the anchored share of the parent's rect; origin at the pivot.
        public Rect rect
        {
            get
            {
                Rect p = parentT is RectTransform prt ? prt.rect : default;
                float w = sizeDelta.x + p.width * (anchorMax.x - anchorMin.x);
                float h = sizeDelta.y + p.height * (anchorMax.y - anchorMin.y);
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !destroyed && go is not null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// The coroutine runs even on an inactive GameObject. Unity refuses to start a coroutine
        /// there and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Frames.Start(this, routine);

        internal void RunAwake()
        {
            if (awoken) return;
            awoken = true;
            Send("Awake");
        }

        // Calls a parameterless instance method of that name (any access), as Unity calls its messages.
        internal void Send(string message)
        {
            MethodInfo m;
            lock (messages)
            {
                if (!messages.TryGetValue((GetType(), message), out m))
                {
                    for (var t = GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                        m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    messages[(GetType(), message)] = m;
                }
            }
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine("Exception in " + GetType().Name + "." + message + ": " + e.InnerException); }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Neither Awake nor OnEnable is called on the new instance, whereas Unity calls both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal int frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    // The frame loop the host drives: each step advances Time, runs Start (once) and Update of every
    // live, active and enabled MonoBehaviour, then resumes the coroutines (yield return null waits one
    // frame; a yielded IEnumerator runs nested). A coroutine ends with its owner's destruction or
    // deactivation.
    public static class Frames
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine) { frame = Time.frameCount };
            if (!Resume(c)) lock (running) running.Add(c);
            return c;
        }

        // Runs the coroutine to its next yield; true when it has finished.
        static bool Resume(Coroutine c)
        {
            try
            {
                while (c.stack.Count > 0)
                {
                    IEnumerator top = c.stack.Peek();
                    if (!top.MoveNext()) { c.stack.Pop(); continue; }
                    if (top.Current is IEnumerator nested) { c.stack.Push(nested); continue; }
                    // Any other yielded value, a Coroutine included, waits one frame here. Unity
                    // waits for a yielded Coroutine to finish.
                    return false;
                }
            }
            catch (Exception e) { Console.Error.WriteLine("Exception in coroutine of " + c.owner?.GetType().Name + ": " + e); }
            return true;
        }

        public static void Step(int n = 1)
        {
            for (int i = 0; i < n; i++)
            {
                Time.frameCount++;
                Time.time += Time.deltaTime;
                Time.realtimeSinceStartup += Time.deltaTime;
                foreach (var o in Object.Live())
                {
                    if (!(o is MonoBehaviour mb) || !mb.isActiveAndEnabled) continue;
                    mb.RunAwake();
                    if (!mb.started) { mb.started = true; mb.Send("Start"); }
                    if (mb.isActiveAndEnabled) mb.Send("Update");
                }
                Coroutine[] now;
                lock (running) now = running.ToArray();
                foreach (var c in now)
                {
                    if (c.frame == Time.frameCount) continue;
                    c.frame = Time.frameCount;
                    if (!c.owner || !c.owner.gameObject.activeInHierarchy || Resume(c))
                        lock (running) running.Remove(c);
                }
            }
        }
    }

    // Settable by the host; Frames.Step advances frameCount, time and realtimeSinceStartup by deltaTime.
    public static class Time
    {
        public static int frameCount { get; set; }
        public static float time { get; set; }
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float realtimeSinceStartup { get; set; }
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        /// <summary>
        /// NextDouble never returns 1, while Unity's Random.value can return 1 as well as 0.
        /// </summary>
        public static float value { get { lock (rng) return (float)rng.NextDouble(); } }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => default;
    }

    public struct Vector2Int : IEquatable<Vector2Int>
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
        public bool Equals(Vector2Int o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is Vector2Int v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => "(" + x + ", " + y + ")";
    }

    public struct Quaternion
    {
        public float w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public enum SystemLanguage { English = 10, ChineseSimplified = 40 }
    public enum TextureFormat { ARGB32, RGBA32 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum RenderMode { ScreenSpaceOverlay }
    public enum TextAnchor { UpperCenter = 1, MiddleLeft, MiddleCenter }

    public class Material : Object { }

    public class Texture2D : Object
    {
        internal Color[] pixels;
        internal byte[] encoded;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>
        /// The caller's array itself is kept, so later changes to it show in the texture. Unity
        /// copies the colors into the texture.
        /// </summary>
        public void SetPixels(Color[] colors) { pixels = colors; }
        public void Apply() { }
    }

    public static class ImageConversion
    {
        // Keeps the PNG bytes and takes the size from the IHDR header; false for data that is no PNG.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Only PNG data is accepted here; Unity's LoadImage also decodes JPG data.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            tex.encoded = data;
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, rect = rect, border = border };
    }

    public static class Resources
    {
        // What Load finds: the host stores assets here under their resource path.
        public static readonly Dictionary<string, Object> Loadable = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object
        {
            lock (Loadable) return Loadable.TryGetValue(path, out var o) ? o as T : null;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var o in Object.Live())
                if (o is T t) list.Add(t);
            return list.ToArray();
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke()
        {
            foreach (var call in calls.ToArray()) call();
        }
    }
}
