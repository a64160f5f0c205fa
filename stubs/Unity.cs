/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.SceneManagement): only the
 * members the plugin and the game stand-in use, doing the plain work. Objects follow Unity's null
 * rules, every GameObject belongs to the scene that was active when it was made, and loading a
 * scene destroys the old scene's root objects except those kept with DontDestroyOnLoad. One frame
 * (Engine.Frame) calls Update on every enabled behaviour, then steps every coroutine once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Mimics Unity's object, scene and frame model in plain C#. Every GameObject is kept in one
    /// static list that FindObjectsOfType, Engine and SceneManager walk. Messages, destruction and
    /// scene loads all happen at once on the caller's stack, and only Awake, Update and OnDestroy
    /// are ever sent.
    /// </summary>
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>Destroys at once (Unity waits for the end of the frame); a behaviour's OnDestroy runs.</summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.ownScene = SceneManagement.SceneManager.Persistent;
        }
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(go => go.activeInHierarchy).SelectMany(go => go.Components.OfType<T>()).ToArray();
        /// <summary>Copies a prefab's whole hierarchy; each component is a shallow copy of the original's.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            // The copy keeps the source's name, whereas Unity appends "(Clone)" to it.
            GameObject copy = source.CloneTree(null);
            return original is GameObject ? copy as T : copy.GetComponent(original.GetType()) as T;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        private readonly List<Component> components = new List<Component>();
        internal SceneManagement.Scene ownScene;
        private bool active = true;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            ownScene = SceneManagement.SceneManager.GetActiveScene();
            All.Add(this);
            Type transform = types.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            AddComponent(transform);
            foreach (Type type in types.Where(t => t != transform)) AddComponent(type);
        }
        public Transform transform => (Transform)components[0];
        public SceneManagement.Scene scene => transform.root.gameObject.ownScene;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity would also send OnEnable or OnDisable and, on first
        /// activation, Awake.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Unity also sends OnEnable here and Start before the next Update; this stub sends
            // neither.
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Call("Awake");
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }
        internal IEnumerable<Component> Components => components;

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour behaviour) behaviour.Call("OnDestroy");
            components.Remove(component);
            component.destroyed = true;
        }
        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component component in components.ToArray()) if (component is MonoBehaviour) RemoveComponent(component);
            foreach (Component component in components) component.destroyed = true;
            if (transform.parent) transform.parent.children.Remove(transform);
            All.Remove(this);
            destroyed = true;
        }
        internal GameObject CloneTree(Transform parent)
        {
            var copy = new GameObject(name) { active = active };
            copy.components.Clear();
            foreach (Component component in components)
            {
                Component clone = component.Copy();
                clone.gameObject = copy;
                if (clone is Transform t) { t.children = new List<Transform>(); t.parent = null; }
                copy.components.Add(clone);
            }
            if (parent) copy.transform.SetParent(parent, false);
            foreach (Transform child in transform.children) child.gameObject.CloneTree(copy.transform);
            foreach (MonoBehaviour behaviour in copy.components.OfType<MonoBehaviour>())
                if (copy.activeInHierarchy) behaviour.Call("Awake");
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal Component Copy()
        {
            var copy = (Component)MemberwiseClone();
            copy.destroyed = false;
            return copy;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine's first step runs on the next Engine.Frame, not at once as in Unity, and
            // whatever it yields, each value waits exactly one frame.
            var coroutine = new Coroutine(this, routine);
            Engine.Coroutines.Add(coroutine);
            return coroutine;
        }
        public void StopCoroutine(Coroutine routine) => Engine.Coroutines.Remove(routine);

        /// <summary>Calls a Unity message such as Awake, Update or OnDestroy, public or private, if the class has it.</summary>
        internal void Call(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type type = GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
    }

    /// <summary>The player loop: what Unity does each frame, for the driver and the tests.</summary>
    public static class Engine
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        public const float FrameSeconds = 0.05f;

        public static void Frame()
        {
            // Time moves a fixed 0.05 seconds per frame, whatever the wall-clock time.
            Time.unscaledTime += FrameSeconds;
            foreach (GameObject go in GameObject.All.ToArray())
                foreach (MonoBehaviour behaviour in go.Components.OfType<MonoBehaviour>().ToArray())
                    if (behaviour && behaviour.enabled && go.activeInHierarchy) behaviour.Call("Update");
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                if (!Coroutines.Contains(coroutine)) continue;
                if (!coroutine.owner || !coroutine.routine.MoveNext()) Coroutines.Remove(coroutine);
            }
        }

        /// <summary>Destroys every object and starts an empty world, as a new run of the game does.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToArray()) if (go && !go.transform.parent) Object.Destroy(go);
            Coroutines.Clear();
            Time.unscaledTime = 0;
            SceneManagement.SceneManager.Reset();
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        private Vector3 local;
        public Transform parent { get; internal set; }
        public Vector3 localPosition { get => local; set => local = value; }
        public Vector3 position
        {
            // The world position is just the sum of local offsets up the chain; parents' scale
            // plays no part, unlike Unity.
            get => parent ? parent.position + local : local;
            set => local = parent ? value - parent.position : value;
        }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform root => parent ? parent.root : this;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            if (parent) parent.children.Remove(this);
            parent = newParent;
            if (newParent) newParent.children.Add(this);
            if (worldPositionStays) position = world;
        }
        /// <summary>
        /// A root object gives 0 here, while Unity gives its index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parent ? parent.children.IndexOf(this) : 0;
        public void SetAsLastSibling()
        {
            if (!parent) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
    }

    public sealed class CanvasRenderer : Component { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static Vector2 operator *(Vector2 v, float f) => new Vector2(v.x * f, v.y * f);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => $"({x:F1}, {y:F1})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        /// <summary>Degrees from one vector to the other, negative when turning against the axis (left of forward about up).</summary>
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
        {
            float denominator = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (denominator < 1e-15f) return 0;
            float angle = MathF.Acos(Mathf.Clamp(Dot(from, to) / denominator, -1, 1)) * 180 / MathF.PI;
            return Dot(axis, Cross(from, to)) < 0 ? -angle : angle;
        }
        public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0, 1);
    }

    public static class Random
    {
        private static System.Random source = new System.Random();
        public static void InitState(int seed) => source = new System.Random(seed);
        /// <summary>0 to 1, both ends included, as in Unity.</summary>
        public static float value => (float)(source.Next(0, 1000001) / 1000000.0);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public sealed class Texture2D : Object
    {
        public readonly int width, height;
        private Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) pixels = null; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot is dropped, while Unity keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public Sprite sprite { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object other) => other is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        private static int handles;
        internal static readonly Scene Persistent = new Scene { handle = -1, name = "DontDestroyOnLoad" };
        private static Scene active;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;

        /// <summary>Drops the old scene's root objects, makes the new scene active and raises sceneLoaded.</summary>
        public static void LoadScene(string sceneName, Action populate = null)
        {
            Scene old = active;
            foreach (GameObject go in GameObject.All.ToArray())
                if (go && !go.transform.parent && go.ownScene == old) Object.Destroy(go);
            active = new Scene { handle = ++handles, name = sceneName };
            populate?.Invoke();
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
        internal static void Reset() => active = new Scene { handle = ++handles, name = "" };
    }
}
