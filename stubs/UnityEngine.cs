// Stand-in for the Unity engine (UnityEngine): the engine and its IMGUI renderer cannot run here. The
// host that drives it sets the frame, the keys held down this frame, the current GUI event, and
// which button is clicked or what is typed into a named text field; GUI draws nothing but records
// the text it was asked to draw.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> live = new();
        public Object() => live.Add(this);
        public static void Destroy(Object obj) => live.Remove(obj);
        public static T FindObjectOfType<T>() where T : Object => live.OfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().ToArray();
    }

    public class MonoBehaviour : Object { }

    public static class Time
    {
        public static int frameCount { get; set; }
        public static float unscaledTime { get; set; }
    }

    public enum KeyCode
    {
        None = 0, Escape = 27,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public static class Input
    {
        /// <summary>Set by the host: the keys held down this frame, each pressed this frame.</summary>
        public static readonly HashSet<KeyCode> Held = new();
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key);
    }

    public enum EventType { KeyDown = 4, KeyUp = 5, Repaint = 7, Used = 12 }

    public class Event
    {
        public static Event current { get; set; } = new() { type = EventType.Repaint };
        public EventType type;
        public KeyCode keyCode;
        public bool control, alt, shift;
        public void Use() => type = EventType.Used;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float yMax => y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color gray => new(.5f, .5f, .5f);
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
    }

    public static class GUI
    {
        /// <summary>What was drawn since the host last cleared it: labels as text, buttons in brackets, fields as name=text.</summary>
        public static readonly List<string> Drawn = new();
        /// <summary>Set by the host: the text of the button clicked this frame; the click also takes the keyboard from a field.</summary>
        public static string Clicked;
        /// <summary>Set by the host: text typed into the field of that control name, which then has the keyboard.</summary>
        public static readonly Dictionary<string, string> Typed = new();
        public static Color contentColor { get; set; }
        private static string nextName;

        public static void SetNextControlName(string name) => nextName = name;
        public static void Box(Rect position, string text) { if (text != "") Drawn.Add(text); }
        public static void Label(Rect position, string text) => Drawn.Add(text);

        public static bool Button(Rect position, string text)
        {
            Drawn.Add($"[{text}]");
            if (text != Clicked) return false;
            Clicked = null; GUIUtility.keyboardControl = 0;
            return true;
        }

        public static string TextField(Rect position, string text, int maxLength)
        {
            if (Typed.Remove(nextName ?? "", out var typed))
            { text = typed.Length > maxLength ? typed[..maxLength] : typed; GUIUtility.keyboardControl = 1; }
            Drawn.Add($"{nextName}={text}");
            nextName = null;
            return text;
        }
    }
}
