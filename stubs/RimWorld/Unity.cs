// Stand-in for Unity (UnityEngine): plain value types and an IMGUI input state that the caller sets.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => $"({x:F1}, {y:F1})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public override string ToString() => $"({x}, {y}, {width}, {height})";
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed makes every run give the same sequence, unlike Unity, which seeds its
        /// generator differently at each start.
        /// </summary>
        private static readonly System.Random rng = new System.Random(42);
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
    }

    public class Object
    {
        public string name;
    }

    public class Texture2D : Object
    {
        public Color color;
    }

    public class Shader : Object { }

    public class Material : Object { }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }

    public enum EventType { Repaint, MouseDown, MouseUp, KeyDown, Used }

    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Tab, Space, Return, Escape, BackQuote
    }

    /// <summary>
    /// The IMGUI event of this frame. The caller sets it (a click, a key) before drawing; Use()
    /// marks it consumed.
    /// </summary>
    public class Event
    {
        public static Event current = new Event();
        public EventType type = EventType.Repaint;
        public KeyCode keyCode;
        public Vector2 mousePosition;
        public int button;
        public void Use() { type = EventType.Used; }
    }

    /// <summary>Held mouse buttons, set by the caller.</summary>
    public static class Input
    {
        public static readonly HashSet<int> heldButtons = new HashSet<int>();
        /// <summary>
        /// Reads only the set the caller fills, unlike Unity, which reports the real mouse state.
        /// </summary>
        public static bool GetMouseButton(int button) => heldButtons.Contains(button);
    }

    /// <summary>Records what is drawn, so a caller can see what a window showed.</summary>
    public static class GUI
    {
        public static Color color = Color.white;
        public static readonly List<string> drawn = new List<string>();
        /// <summary>
        /// Renders nothing, unlike Unity: it only appends the rect and the texture name to drawn,
        /// which keeps growing until a caller clears it.
        /// </summary>
        public static void DrawTexture(Rect rect, Texture2D tex) { drawn.Add("tex " + rect + " " + tex?.name); }
    }
}
