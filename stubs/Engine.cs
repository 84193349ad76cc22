// Stand-in for the Unity engine (namespace UnityEngine), not the engine: only what this project
// calls, with the engine's object lifecycle, coroutines and level loads, and GUI/GUILayout drawn
// as a text screen that takes typed lines. The start program (example/) drives it frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed, persistent;

        /// <summary>False when missing or destroyed, as the engine's truth test.</summary>
        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        /// <summary>Destroys the object at the end of the frame.</summary>
        public static void Destroy(Object o) => Engine.doomed.Add(o);

        /// <summary>
        /// Only the flag on the object passed is set, and level loads check the flag on scene
        /// objects alone, so passing a component keeps nothing; Unity keeps that component's whole
        /// GameObject.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) => o.persistent = true;

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.objects.Concat<Object>(Engine.objects.SelectMany(g => g.components)).OfType<T>().Where(o => o).ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly string name;
        public readonly Transform transform = new Transform();

        public GameObject(string name)
        {
            this.name = name;
            Engine.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the component and sends it Awake, then OnEnable, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Engine.Send(c, "Awake");
            Engine.Send(c, "OnEnable");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public Camera camera => GetComponent<Camera>();
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>Runs to the first yield now; the rest runs from later frames.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (Engine.Step(routine)) Engine.routines.Add((this, routine, Engine.frame));
        }
    }

    public class Camera : Behaviour { }
    public class Transform { public Vector3 position; }
    public class Texture2D : Object { }
    public class GUIStyle { }
    public class GUISkin { public GUIStyle box = new GUIStyle(); }
    public class GUILayoutOption { }
    public enum ScaleMode { ScaleToFit }
    public class SerializeField : Attribute { }

    /// <summary>What a coroutine may yield to wait until it is done.</summary>
    public class AsyncOperation
    {
        internal volatile bool done;
        public bool isDone => done;
        public float progress { get; internal set; }
    }

    public class ResourceRequest : AsyncOperation { public Object asset; }

    /// <summary>A real HTTP GET (honours http_proxy); empty text when it fails.</summary>
    public class WWW : AsyncOperation
    {
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        public string text { get; private set; } = string.Empty;

        public WWW(string url)
        {
            http.GetStringAsync(url).ContinueWith(t =>
            {
                if (t.IsCompletedSuccessfully) text = t.Result;
                done = true;
            });
        }
    }

    public static class Application
    {
        /// <summary>What each level holds, said by the program that runs the engine.</summary>
        public static readonly Dictionary<int, Action> levels = new Dictionary<int, Action>();

        /// <summary>Loads the level at the end of this frame.</summary>
        public static void LoadLevel(int level) => Engine.level = level;

        /// <summary>Loads the level over a few frames.</summary>
        public static AsyncOperation LoadLevelAsync(int level)
        {
            var op = new AsyncOperation();
            Engine.loading.Add((op, level));
            return op;
        }
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Preferences live in this JSON file in the working directory, read on first use and
        /// written only by Save; Unity keeps them in the platform's own store.
        /// </summary>
        const string File = "PlayerPrefs.json";
        static Dictionary<string, string> prefs;
        static Dictionary<string, string> Prefs => prefs ??= System.IO.File.Exists(File)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(File))
            : new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue) => Prefs.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetString(string key, string value) => Prefs[key] = value;
        public static void Save() => System.IO.File.WriteAllText(File, JsonSerializer.Serialize(Prefs));
    }

    public static class Resources
    {
        /// <summary>An asset of that name from the Resources folder beside the program, or null.</summary>
        public static Object Load(string path, Type type)
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Resources");
            // Any file named after the path, with any extension, counts as found, and the result
            // is a new blank instance of the type rather than the file's contents; Unity loads the
            // asset itself.
            return Directory.Exists(folder) && Directory.EnumerateFiles(folder, path + ".*").Any()
                ? (Object)Activator.CreateInstance(type) : null;
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            // The request is already done, at progress 1, when it is returned, whereas Unity
            // finishes the load over later frames.
            return new ResourceRequest { asset = Load(path, typeof(T)), done = true, progress = 1 };
        }
    }

    public static class Time
    {
        public static float realtimeSinceStartup => (float)Engine.clock.Elapsed.TotalSeconds;
    }

    public static class Mathf
    {
        public static int Clamp(int v, int min, int max) => Math.Min(Math.Max(v, min), max);
        public static float Clamp(float v, float min, float max) => Math.Min(Math.Max(v, min), max);
        public static int RoundToInt(float v) => (int)Math.Round(v);
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();
        public static int Range(int min, int max) => random.Next(min, max);
    }

    public struct Vector2 { public float x, y; }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed size; Unity reports the real screen or window.
        /// </summary>
        public static int width = 1280, height = 720;
        public static bool lockCursor;
    }

    public static class GUI
    {
        public static bool enabled = true;
        public static GUISkin skin = new GUISkin();

        /// <summary>A text screen shows no pictures.</summary>
        public static void DrawTexture(Rect position, Texture2D image, ScaleMode scaleMode) { }
    }

    /// <summary>
    /// Each part is a line, or joins the line of the horizontal group it is drawn in. A button shows
    /// as [label], a text field as [#N text]; a disabled part starts with ~ and takes no input.
    /// </summary>
    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) => Engine.groups.Add(false);
        public static void EndArea() => End();
        public static void BeginVertical(params GUILayoutOption[] options) => Engine.groups.Add(false);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Engine.groups.Add(false);
        public static void EndVertical() => End();
        public static void BeginHorizontal(GUIStyle style = null) => Engine.groups.Add(true);
        public static void EndHorizontal() => End();

        public static Vector2 BeginScrollView(Vector2 scrollPosition)
        {
            Engine.groups.Add(false);
            // The position comes back unchanged because nothing scrolls here; Unity returns the
            // position the user scrolled to.
            return scrollPosition;
        }

        public static void EndScrollView() => End();

        // Groups end by depth, whatever their kind.
        static void End()
        {
            Engine.groups.RemoveAt(Engine.groups.Count - 1);
            Engine.lineGroup = -1;
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Engine.Part(text);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Engine.Part("[" + text + "]");
            return Engine.Take(text);
        }

        public static string TextField(string text, GUIStyle style)
        {
            var field = "#" + ++Engine.fields;
            Engine.Part("[" + field + " " + text + "]");
            var typed = Engine.typed;
            // Input comes from the typed line, not the keyboard: with fields #1 and #2 drawn,
            // typing "#2 Bob" makes the second field return "Bob", typing just "#2" empties it,
            // and the other fields return their text unchanged.
            if (Engine.Take(field)) return string.Empty;
            return typed != null && typed.StartsWith(field + " ") && Engine.Take(typed) ? typed.Substring(field.Length + 1) : text;
        }

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();
    }

    /// <summary>The engine's frame loop, run by the program that hosts the scene.</summary>
    public static class Engine
    {
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> doomed = new List<Object>();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine, int frame)> routines = new List<(MonoBehaviour, IEnumerator, int)>();
        internal static readonly List<(AsyncOperation op, int level)> loading = new List<(AsyncOperation, int)>();
        internal static readonly List<bool> groups = new List<bool>();
        static readonly List<string> lines = new List<string>();
        internal static int frame, fields, lineGroup = -1, level = -1;
        internal static string typed;

        /// <summary>True while any object is left.</summary>
        public static bool alive => objects.Count > 0;

        /// <summary>
        /// Runs one frame with one typed line (or null): Start, Update, coroutines, level loads,
        /// OnGUI, then destroys. Returns the text screen that OnGUI drew.
        /// </summary>
        public static string Frame(string input)
        {
            frame++;
            foreach (var b in Live())
            {
                if (!b.started && b.enabled && b)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            }

            foreach (var b in Live()) if (b.enabled && b) Send(b, "Update");

            foreach (var r in routines.ToArray())
            {
                if (!r.owner || (r.routine.Current is AsyncOperation op && !op.isDone) || r.frame == frame) continue;
                routines.Remove(r);
                if (Step(r.routine)) routines.Add(r);
            }

            foreach (var l in loading.ToArray())
            {
                // Progress grows by 0.3 a frame whatever the level holds, so it reads 0.3, then
                // 0.6, then reaches 0.9 and the level loads on the third frame that handles it;
                // Unity's progress follows the actual loading.
                l.op.progress = Math.Min(0.9f, l.op.progress + 0.3f);
                if (l.op.progress < 0.9f) continue;
                loading.Remove(l);
                Load(l.level);
                l.op.progress = 1;
                l.op.done = true;
            }

            typed = input;
            fields = 0;
            lines.Clear();
            groups.Clear();
            foreach (var b in Live()) if (b.enabled && b) Send(b, "OnGUI");
            GUI.enabled = true;
            typed = null;

            foreach (var o in doomed.ToArray()) Kill(o);
            doomed.Clear();
            if (level >= 0) Load(level);
            return string.Join("\n", lines);
        }

        static IEnumerable<MonoBehaviour> Live() => Object.FindObjectsOfType<MonoBehaviour>();

        static void Load(int number)
        {
            level = -1;
            foreach (var o in objects.Where(o => !o.persistent).ToArray()) Kill(o);
            if (Application.levels.TryGetValue(number, out var make)) make();
            Console.WriteLine("Loaded level " + number);
            foreach (var b in Live()) Send(b, "OnLevelWasLoaded");
        }

        static void Kill(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                foreach (var c in g.components.ToArray()) Kill(c);
                objects.Remove(g);
            }
            else if (o is Component c)
            {
                if (c is Behaviour b && b.enabled) Send(c, "OnDisable");
                Send(c, "OnDestroy");
            }

            o.destroyed = true;
        }

        internal static bool Step(IEnumerator routine)
        {
            try
            {
                return routine.MoveNext();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        /// <summary>Calls the named message on the component if its class has one, as the engine does.</summary>
        internal static void Send(Component c, string message)
        {
            for (var t = c.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (m == null) continue;
                try
                {
                    if (m.Invoke(c, null) is IEnumerator routine) ((MonoBehaviour)c).StartCoroutine(routine);
                }
                catch (TargetInvocationException e)
                {
                    Console.Error.WriteLine(e.InnerException.GetType().Name + ": " + e.InnerException.Message);
                }

                return;
            }
        }

        internal static void Part(string text)
        {
            if (!GUI.enabled) text = "~" + text;
            var group = groups.Count - 1;
            if (group >= 0 && groups[group] && lineGroup == group) lines[lines.Count - 1] += "  " + text;
            else lines.Add(text);
            lineGroup = group >= 0 && groups[group] ? group : -1;
        }

        /// <summary>True once for the enabled part that the typed line names.</summary>
        internal static bool Take(string name)
        {
            if (!GUI.enabled || typed != name) return false;
            typed = null;
            return true;
        }
    }
}
