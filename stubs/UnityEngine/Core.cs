// Stand-in for UnityEngine's object model (the engine can't be had here): objects with Unity's
// "destroyed equals null" rule, game objects holding components, MonoBehaviour messages sent by
// reflection from EngineLoop, Time, Mathf, vectors, colours and rects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool Destroyed;

        public string name { get; set; } = string.Empty;
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return _id; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object other) { return other is Object o ? this == o : other is null && Destroyed; }
        public override int GetHashCode() { return _id; }

        /// <summary>
        /// Destruction happens at once here: OnDestroy runs and the object compares equal to null
        /// as soon as this returns. Unity defers the destruction to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) { EngineLoop.Destroy(obj); }
        /// <summary>
        /// The body is empty, unlike Unity, which moves the object into a scene that survives scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        public static T[] FindObjectsOfType<T>() where T : Object { return EngineLoop.FindAll<T>(false); }
        public static T FindObjectOfType<T>() where T : Object { T[] all = FindObjectsOfType<T>(); return all.Length > 0 ? all[0] : null; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return EngineLoop.FindAll<T>(true); }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            EngineLoop.Objects.Add(this);
            Components.Add(new Transform { GameObjectRef = this });
        }

        public Transform transform { get { return (Transform)Components[0]; } }
        public SceneManagement.Scene scene { get { return new SceneManagement.Scene { Loaded = !Destroyed }; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return _activeSelf; } }
        public bool activeInHierarchy { get { return _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        /// <summary>
        /// Only this object's own behaviours are woken, and only with Awake, when it becomes active
        /// in the hierarchy. Unity also wakes behaviours on its children and sends OnEnable and
        /// OnDisable, which this stub never sends.
        /// </summary>
        public void SetActive(bool value)
        {
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (!before && activeInHierarchy)
            {
                foreach (var b in Components.OfType<MonoBehaviour>().ToList()) EngineLoop.WakeUp(b);
            }
        }

        /// <summary>
        /// As in Unity, a behaviour added to an active object gets Awake at once, but OnEnable is
        /// not sent after it.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            c.GameObjectRef = this;
            c.name = name;
            Components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) EngineLoop.WakeUp(mb);
            return c;
        }

        public T GetComponent<T>() { return Components.Where(c => !c.Destroyed).OfType<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return Components.Where(c => !c.Destroyed).OfType<T>().ToArray(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            if (!includeInactive && !activeInHierarchy) return result.ToArray();
            result.AddRange(GetComponents<T>());
            foreach (Transform child in transform.Children) result.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return result.ToArray();
        }
    }

    public class Component : Object
    {
        internal GameObject GameObjectRef;
        public GameObject gameObject { get { return GameObjectRef; } }
        public Transform transform { get { return GameObjectRef.transform; } }
        public T GetComponent<T>() { return GameObjectRef.GetComponent<T>(); }
        public T[] GetComponents<T>() { return GameObjectRef.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GameObjectRef.GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return GameObjectRef.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition;

        public Transform parent { get { return _parent; } }
        /// <summary>
        /// The worldPositionStays flag is ignored, and both overloads keep localPosition, so the
        /// world position moves with the new parent. Unity's one-argument form and a true flag keep
        /// the world position instead.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays) { SetParent(p); }
        public void SetParent(Transform p) { _parent?.Children.Remove(this); _parent = p; p?.Children.Add(this); }
        /// <summary>
        /// World position is only the sum of local positions up the parent chain, without the
        /// rotation and scale that Unity's transforms apply.
        /// </summary>
        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.position + localPosition; }
            set { localPosition = _parent == null ? value : value - _parent.position; }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled is a plain write here, while Unity sends OnEnable or OnDisable when the
        /// value changes.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject != null && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// This is not wall-clock time as in Unity: it equals unscaledTime and moves only by the
        /// fixed frame step.
        /// </summary>
        public static float realtimeSinceStartup { get { return unscaledTime; } }
        public static int frameCount { get; internal set; }
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
        public static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static int RoundToInt(float f) { return (int)Math.Round(f, MidpointRounding.ToEven); }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float Abs(float f) { return Math.Abs(f); }
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) { return Source.Next(minInclusive, maxExclusive); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static float Distance(Vector3 a, Vector3 b) { Vector3 d = a - b; return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z); }
        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f); } }
        public static Color clear { get { return new Color(0f, 0f, 0f, 0f); } }
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color32(Color c)
        {
            return new Color32((byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f));
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin { get { return x; } }
        public float yMin { get { return y; } }
        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
        public Vector2 center { get { return new Vector2(x + width / 2f, y + height / 2f); } }
        public bool Contains(Vector2 p) { return p.x >= x && p.x < xMax && p.y >= y && p.y < yMax; }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is a fixed 1920 by 1080 that callers may set, while Unity's values are
        /// read-only and follow the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// These defaults differ from Unity, where the cursor starts unlocked and visible.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard error rather than to Unity's console and player log.
        /// </summary>
        public static void Log(object message) { Console.Error.WriteLine(message); }
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Every object lives in the one loaded scene.</summary>
    public struct Scene
    {
        internal bool Loaded;
        public bool isLoaded { get { return Loaded; } }
        public bool IsValid() { return Loaded; }
    }
}
