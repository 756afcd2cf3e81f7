// Part of the UnityEngine stand-in (the engine can't be had here): the player loop. It keeps the
// scene's objects, sends MonoBehaviour messages (Awake, Start, Update, LateUpdate, OnGUI,
// OnDestroy) by reflection so Harmony patches on them run, advances Time, and turns the scripted
// player input (key, typed text, click, slider) into the GUI events of the next frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<GuiDraw> Drawn = new List<GuiDraw>();
        internal static string PendingClick;
        internal static int PendingClickIndex = 1;
        internal static string PendingText;
        internal static readonly Dictionary<int, float> PendingSliders = new Dictionary<int, float>();
        private static readonly List<KeyCode> PendingKeys = new List<KeyCode>();
        private static List<GuiDraw> _lastScreen = new List<GuiDraw>();

        /// <summary>Seconds each frame advances Time by.</summary>
        public static float FrameSeconds = 1f / 30f;

        /// <summary>What the GUI drew in the last frame's Repaint pass.</summary>
        public static IReadOnlyList<GuiDraw> LastScreen { get { return _lastScreen; } }

        /// <summary>True when the last scripted click found no enabled button with its label.</summary>
        public static bool LastClickMissed { get; private set; }

        public static void PressKey(KeyCode key) { PendingKeys.Add(key); }
        public static void TypeText(string text) { PendingText = text ?? string.Empty; }
        public static void SetSlider(int index, float value) { PendingSliders[index] = value; }

        /// <summary>Clicks the button with this label; "LABEL#2" clicks the second one drawn.</summary>
        public static void Click(string label)
        {
            int hash = label.LastIndexOf('#');
            PendingClickIndex = 1;
            if (hash > 0 && int.TryParse(label.Substring(hash + 1), out int n)) { PendingClickIndex = n; label = label.Substring(0, hash); }
            PendingClick = Normalize(label);
        }

        internal static string Normalize(string text)
        {
            return string.Join(" ", (text ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
        }

        /// <summary>Runs one frame: Start, Update, LateUpdate, then the OnGUI passes.</summary>
        public static void Tick()
        {
            // Each frame advances time by the fixed FrameSeconds, whereas Unity's deltaTime is the
            // measured real time between frames.
            Time.deltaTime = FrameSeconds;
            Time.time += FrameSeconds;
            Time.unscaledTime += FrameSeconds;
            Time.frameCount++;
            foreach (MonoBehaviour b in Live()) { if (!b.Started) { b.Started = true; Send(b, "Start"); } }
            foreach (MonoBehaviour b in Live()) Send(b, "Update");
            foreach (MonoBehaviour b in Live()) Send(b, "LateUpdate");
            foreach (IEngineTicked t in Objects.Where(o => !o.Destroyed && o.activeInHierarchy).SelectMany(o => o.Components).Where(c => !c.Destroyed).OfType<IEngineTicked>().ToList()) t.EngineTick(FrameSeconds);

            // Key presses and the scripted input run as OnGUI passes ahead of a single Layout and
            // Repaint. Unity sends a Layout event before each of the other events, while here the
            // one Layout pass comes only before Repaint.
            var passes = PendingKeys.Select(k => new Event { type = EventType.KeyDown, keyCode = k }).ToList();
            PendingKeys.Clear();
            bool input = PendingClick != null || PendingText != null || PendingSliders.Count > 0;
            if (input) passes.Add(new Event { type = EventType.MouseUp });
            passes.Add(new Event { type = EventType.Layout });
            passes.Add(new Event { type = EventType.Repaint });
            Drawn.Clear();
            foreach (Event e in passes)
            {
                Event.current = e;
                GUI.BeginPass();
                foreach (MonoBehaviour b in Live()) Send(b, "OnGUI");
            }
            Event.current = null;
            LastClickMissed = input && PendingClick != null;
            PendingClick = null;
            PendingText = null;
            PendingSliders.Clear();
            _lastScreen = Drawn.ToList();
        }

        private static List<MonoBehaviour> Live()
        {
            return Objects.Where(o => !o.Destroyed && o.activeInHierarchy)
                .SelectMany(o => o.Components.OfType<MonoBehaviour>())
                .Where(b => !b.Destroyed && b.enabled && b.Awoken).ToList();
        }

        internal static void WakeUp(MonoBehaviour b)
        {
            if (b.Awoken) return;
            b.Awoken = true;
            Send(b, "Awake");
        }

        internal static void Send(MonoBehaviour b, string message)
        {
            for (Type t = b.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(b, null); }
                catch (TargetInvocationException ex) { Console.Error.WriteLine("[Engine] Exception in " + b.GetType().Name + "." + message + ": " + ex.InnerException); }
                return;
            }
        }

        internal static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToList()) Destroy(child.gameObject);
                foreach (Component c in go.Components.ToList()) Destroy(c);
                go.Destroyed = true;
                Objects.Remove(go);
                return;
            }
            if (obj is MonoBehaviour mb && mb.Awoken) Send(mb, "OnDestroy");
            obj.Destroyed = true;
        }

        internal static T[] FindAll<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Objects.ToList())
            {
                if (go.Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T self) found.Add(self);
                found.AddRange(go.Components.Where(c => !c.Destroyed).OfType<T>());
            }
            return found.ToArray();
        }

        /// <summary>Destroys every object, as a fresh process would start.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Objects.ToList()) Destroy(go);
            Objects.Clear();
            PendingKeys.Clear();
            PendingClick = null;
            PendingText = null;
            PendingSliders.Clear();
            _lastScreen = new List<GuiDraw>();
        }
    }
}
