// Stand-in for the Unity engine (UnityEngine), with no renderer: game objects and their
// MonoBehaviours, frames that run Start, Update, coroutines and OnGUI, input, and IMGUI calls
// printed as text lines. Engine, at the bottom, is the host's side: it feeds input and runs frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave }
    public enum KeyCode { None, F8 }

    public class Object
    {
        public HideFlags hideFlags { get; set; }

        // The stand-in loads no scenes, so nothing is ever unloaded.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        // Nothing in the stand-in looks an object up by its name, so the name is not kept.
        public GameObject(string name) { }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            Engine.Behaviours.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        internal bool started;
        readonly List<(IEnumerator Routine, float ResumeAt)> coroutines = new();

        // Runs the routine up to its first yield now, as Unity does, and the rest on later frames.
        internal void RunCoroutine(IEnumerator routine) => Step(routine);

        void Step(IEnumerator routine)
        {
            if (routine.MoveNext())
                coroutines.Add((routine, Engine.Clock + ((routine.Current as WaitForSeconds)?.seconds ?? 0f)));
        }

        internal void StepCoroutines()
        {
            var due = coroutines.Where(c => Engine.Clock >= c.ResumeAt).ToList();
            coroutines.RemoveAll(due.Contains);
            foreach (var c in due) Step(c.Routine);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 position { get => new Vector2(x, y); set { x = value.x; y = value.y; } }
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({x}, {y}, {width}, {height})");
    }

    public static class Screen
    {
        public static int height => 1080;
    }

    public static class Input
    {
        internal static KeyCode pressed;
        internal static bool down, held, up;
        // Where the pointer is, with the top-left origin of IMGUI.
        internal static Vector2 pointer;

        public static bool GetKeyDown(KeyCode key) => key == pressed;
        public static bool GetMouseButtonDown(int button) => button == 0 && down;
        public static bool GetMouseButton(int button) => button == 0 && held;
        public static bool GetMouseButtonUp(int button) => button == 0 && up;
        // Screen coordinates have their origin at the bottom left.
        public static Vector3 mousePosition => new Vector3(pointer.x, Screen.height - pointer.y, 0);
    }

    public static class GUI
    {
        public static bool enabled { get; set; } = true;
        internal static readonly List<string> drawn = new();

        public static void Box(Rect position, string text) => drawn.Add($"Box {position} {text}");
        public static void Label(Rect position, string text) => drawn.Add($"Label {position} {text}");

        // A click is the left button going down inside the button while it is enabled.
        public static bool Button(Rect position, string text)
        {
            drawn.Add($"Button {position} {text}{(enabled ? "" : " [disabled]")}");
            return enabled && Input.down && position.Contains(Input.pointer);
        }
    }

    /// <summary>
    /// The host's side of the stand-in, in place of the engine's own loop: it turns a key, a click,
    /// a drag or a wait into frames, and prints what a frame draws when it differs from the frame
    /// before.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new();
        public static float Clock { get; private set; }
        public static IReadOnlyList<string> Drawn { get; private set; } = new List<string>();
        static int frame;

        public static void Key(KeyCode key) { Input.pressed = key; Frame(); }

        public static void Click(float x, float y)
        {
            Input.pointer = new Vector2(x, y);
            Input.down = Input.held = true; Frame();
            Input.up = true; Frame();
        }

        public static void Drag(float x1, float y1, float x2, float y2)
        {
            Input.pointer = new Vector2(x1, y1);
            Input.down = Input.held = true; Frame();
            Input.pointer = new Vector2(x2, y2);
            Input.held = true; Frame();
            Input.up = true; Frame();
        }

        public static void Wait(float seconds)
        {
            for (var end = Clock + seconds; Clock < end;) Frame();
        }

        public static void Frame()
        {
            Clock += 1f / 60f;
            frame++;
            var behaviours = Behaviours.ToArray();
            foreach (var b in behaviours.Where(b => !b.started)) { b.started = true; Call(b, "Start"); }
            foreach (var b in behaviours) Call(b, "Update");
            foreach (var b in behaviours) b.StepCoroutines();
            GUI.drawn.Clear();
            foreach (var b in behaviours) Call(b, "OnGUI");
            if (!GUI.drawn.SequenceEqual(Drawn))
            {
                Drawn = GUI.drawn.ToList();
                Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"-- frame {frame}, t={Clock:0.00}s:"));
                Console.WriteLine(Drawn.Count == 0 ? "   (nothing drawn)" : "   " + string.Join("\n   ", Drawn));
            }
            Input.pressed = KeyCode.None;
            Input.down = Input.held = Input.up = false;
        }

        internal static void Call(MonoBehaviour b, string message) =>
            b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(b, null);
    }
}
