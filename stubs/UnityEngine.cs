// Stand-in for UnityEngine, the game engine, which no registry serves. It holds only the members
// that the plug-in calls and that the example host needs to play the engine's part: objects and
// components, the clock, the screen and the immediate-mode GUI, which keeps what it last drew.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        public readonly Transform transform = new Transform();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { name = name };
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component component in _components)
                if (component is T found) return found;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        private Transform _transform;
        public Transform transform
        {
            // With no GameObject, as with a component made by new T() outside AddComponent, this
            // stub makes a Transform of its own; in Unity every component belongs to a GameObject
            // and uses its Transform.
            get { return gameObject != null ? gameObject.transform : _transform ?? (_transform = new Transform()); }
        }
    }

    /// <summary>The host calls Awake, Start, Update and OnGUI by name, as the engine does.</summary>
    public class MonoBehaviour : Component { }

    public sealed class Transform
    {
        public Vector3 position;
    }

    public sealed class Sprite : Object { }

    public struct Vector3
    {
        public float x, y, z;
        public static readonly Vector3 zero = new Vector3(0f, 0f, 0f);

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public static float Distance(Vector3 a, Vector3 b) { return (float)Math.Sqrt((a - b).sqrMagnitude); }

        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static bool operator ==(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 1e-10f; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public override bool Equals(object other) { return other is Vector3 v && this == v; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2; }
        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
        public static float Clamp(float value, float min, float max) { return Math.Min(max, Math.Max(min, value)); }
    }

    /// <summary>The clock. The host advances it frame by frame.</summary>
    public static class Time
    {
        /// <summary>
        /// Settable here so the host can move the clock forward, unlike Unity, where unscaledTime
        /// is read-only and comes from the real clock.
        /// </summary>
        public static float unscaledTime { get; set; }
    }

    public static class Application
    {
        /// <summary>True when started headless, as a dedicated server is.</summary>
        public static bool isBatchMode { get; set; }
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 and settable, unlike Unity, where width and height are read-only
        /// and report the real screen or window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum KeyCode
    {
        None,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public enum TextAnchor { UpperLeft }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Matrix4x4
    {
        public Vector3 scale;
        public static Matrix4x4 identity { get { return Scale(new Vector3(1f, 1f, 1f)); } }
        public static Matrix4x4 Scale(Vector3 v) { return new Matrix4x4 { scale = v }; }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public bool wordWrap;
        public int fontSize = 13;
        public bool richText = true;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            wordWrap = other.wordWrap;
            fontSize = other.fontSize;
            richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        /// <summary>Lines times line height, a line being about half a font size wide per character.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            // Counts characters instead of measuring glyphs with the font as Unity does, so the
            // heights here are only estimates.
            float perLine = wordWrap ? Math.Max(1f, width / (fontSize * 0.5f)) : float.MaxValue;
            int lines = 0;
            foreach (string line in content.text.Split('\n'))
                lines += Math.Max(1, (int)Math.Ceiling(line.Length / perLine));
            return lines * fontSize * 1.2f;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle box = new GUIStyle();
        public GUIStyle label = new GUIStyle();
    }

    /// <summary>Immediate-mode GUI. What a frame draws is kept, so the host can show it.</summary>
    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static Matrix4x4 matrix = Matrix4x4.identity;

        /// <summary>The texts drawn since the host last cleared it, one per Box or Label.</summary>
        public static readonly List<string> Drawn = new List<string>();

        /// <summary>
        /// Box and Label draw nothing and ignore the rect and the style; they only record the text,
        /// unlike Unity, which renders it.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style) { Drawn.Add(content.text); }
        public static void Label(Rect position, string text, GUIStyle style) { Drawn.Add(text); }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
}
