// Stand-in for the Unity engine, which is not rebuilt here: the types the plug-in calls, and the
// engine's frame step (clock, coroutines, OnGUI) that the host calls. Nothing is rendered:
// GUI.Label records what a frame draws, so that a run can read the screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// DontDestroyOnLoad does nothing in this stub, while Unity keeps the target alive across
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        public string name;
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        // Creates the component and calls its Awake, as Unity does.
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
                Engine.behaviours.Add(behaviour);
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
    }

    public class MonoBehaviour : Component
    {
        // Runs to the first yield now, as Unity does; the frame step moves it on.
        public void StartCoroutine(IEnumerator routine)
        {
            Engine.MoveOn(routine);
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    // The engine's own loop, which the host drives one frame at a time.
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<(IEnumerator routine, float resumeAt)> waiting = new List<(IEnumerator, float)>();

        public static void Frame(float deltaTime)
        {
            Time.time += deltaTime;
            foreach (var w in waiting.ToArray())
            {
                if (Time.time < w.resumeAt) continue;
                waiting.Remove(w);
                MoveOn(w.routine);
            }
            // Each behaviour's OnGUI runs once per frame here, whereas Unity calls OnGUI for every
            // GUI event, several times a frame.
            GUI.labels.Clear();
            foreach (var behaviour in behaviours.ToArray())
                Call(behaviour, "OnGUI");
        }

        internal static void MoveOn(IEnumerator routine)
        {
            if (routine.MoveNext())
                waiting.Add((routine, Time.time + (routine.Current is WaitForSeconds w ? w.seconds : 0f)));
        }

        // Unity calls these messages whatever their access.
        internal static void Call(object target, string message)
        {
            var method = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null) method.Invoke(target, null);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);

        public override string ToString() => FormattableString.Invariant($"({x}, {y}, {z})");
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Screen
    {
        /// <summary>
        /// These sizes are fixed, settable fields here; in Unity they are read-only properties that
        /// report the real screen.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public class Texture2D
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public class Font
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            // The font names and size are ignored and a blank font is returned; Unity builds the
            // font from the named OS fonts.
            return new Font();
        }
    }

    public enum FontStyle { Normal, Bold }

    public enum TextAnchor { UpperLeft, MiddleCenter }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public Font font;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            font = other.font;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static Color color = new Color(1f, 1f, 1f);
        // What this frame drew, since nothing renders here: text, place and the colour in force.
        public static readonly List<(string text, Rect position, Color color)> labels = new List<(string, Rect, Color)>();

        /// <summary>
        /// Nothing is drawn and nothing is recorded, unlike Label.
        /// </summary>
        public static void DrawTexture(Rect position, Texture2D image) { }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            labels.Add((text, position, color));
        }
    }
}
