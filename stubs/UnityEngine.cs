// Stand-in for the Unity engine (namespace UnityEngine), which cannot be had here. Only the members
// ClockDaddy calls, plus what the host needs to run a frame, give input and read what was drawn,
// played and logged. Nothing is rendered or heard: draws are recorded for the frame's Repaint, and
// sounds and log lines go to HostLog.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>Where the stand-ins report what the plug-in plays, shows, sends and logs.</summary>
    public static class HostLog
    {
        public static Action<string> Write = System.Console.WriteLine;
    }

    /// <summary>The one frame runner, used by the example host and the tests alike.</summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly List<Event> Queued = new List<Event>();

        internal static void Start(MonoBehaviour behaviour)
        {
            Live.Add(behaviour);
            // As in Unity, Awake runs at once, inside AddComponent.
            Call(behaviour, "Awake");
        }

        /// <summary>Drops every behaviour for a new world; time goes on.</summary>
        public static void Reset() => Live.Clear();

        /// <summary>A mouse event for the next frame's OnGUI.</summary>
        public static void Queue(Event e) => Queued.Add(e);

        /// <summary>1/60 s passes, every behaviour updates, then OnGUI runs for each queued event and for Repaint.</summary>
        public static void RunFrame()
        {
            Time.frames++;
            foreach (var b in Live.ToArray()) Call(b, "Update");
            foreach (var e in Queued.ToArray()) Gui(e);
            Queued.Clear();
            GUI.Drawn.Clear();
            Gui(new Event { type = EventType.Repaint });
            Input.Held.Clear();
        }

        private static void Gui(Event e)
        {
            Event.current = e;
            foreach (var b in Live.ToArray()) Call(b, "OnGUI");
        }

        // Unity calls these private methods by name; an exception is logged and the frame goes on.
        private static void Call(MonoBehaviour b, string method)
        {
            var m = b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { HostLog.Write("[Error] " + e.InnerException); }
        }
    }

    public class Object
    {
        public string name { get; set; }
        /// <summary>
        /// Destroy does nothing in this stub. Unity removes the object after the current frame, and
        /// its behaviours stop being updated.
        /// </summary>
        public static void Destroy(Object obj) { }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component { }

    public sealed class GameObject : Object
    {
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            if (c is MonoBehaviour b) Engine.Start(b);
            return c;
        }
    }

    public sealed class Transform { public Vector3 position; }

    public sealed class Camera : Component { public readonly Transform transform = new Transform(); }

    public static class Application { public static bool isBatchMode { get; set; } }

    public static class Screen
    {
        public static int width { get; set; }
        public static int height { get; set; }
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static bool visible { get; set; }
        public static CursorLockMode lockState { get; set; }
    }

    public static class Time
    {
        internal static long frames;
        /// <summary>
        /// deltaTime is a fixed 1/60 s here, and unscaledTime and realtimeSinceStartup only count
        /// frames. In Unity all three follow the time that actually passes.
        /// </summary>
        public static float deltaTime => 1f / 60f;
        public static float unscaledTime => frames / 60f;
        public static float realtimeSinceStartup => frames / 60f;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, RightArrow, LeftArrow, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    /// <summary>The keys the host holds in this frame; each of them went down in it.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static void Press(IEnumerable<KeyCode> keys) => Held.UnionWith(keys);
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        /// <summary>
        /// GetKeyDown is the same test as GetKey here, because the host holds a key for one frame
        /// only. In Unity GetKey stays true while a key is held, and GetKeyDown is true only in the
        /// frame it went down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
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
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public override string ToString() => FormattableString.Invariant($"({x:0.#}, {y:0.#}, {width:0.#}x{height:0.#})");
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        /// <summary>RRGGBBAA, as the settings file and the host write it.</summary>
        public override string ToString() =>
            string.Concat(new[] { r, g, b, a }.Select(c => Mathf.RoundToInt(Mathf.Clamp(c, 0f, 1f) * 255f).ToString("X2")));
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
    }

    /// <summary>A small seeded generator (xorshift), shared like Unity's.</summary>
    public static class Random
    {
        public struct State { internal uint s; }

        private static uint _s = 1;

        public static State state
        {
            get => new State { s = _s };
            set => _s = value.s;
        }

        public static void InitState(int seed) => _s = (uint)seed * 2654435761u ^ 0x9E3779B9u;

        public static float Range(float min, float max)
        {
            _s ^= _s << 13;
            _s ^= _s >> 17;
            _s ^= _s << 5;
            return min + (max - min) * ((_s >> 8) / 16777216f);
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => HostLog.Write("[Warning] " + message);
    }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;
        public float[] data { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Component
    {
        public bool playOnAwake { get; set; }
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }

        public void PlayOneShot(AudioClip clip, float volumeScale) =>
            HostLog.Write(FormattableString.Invariant($"sound {clip.name} {clip.channels}ch {clip.frequency}Hz {clip.length:0.00}s volume {volumeScale:0.00}"));
    }

    public enum TextureFormat { RGBA32 }

    public enum FilterMode { Bilinear }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public FilterMode filterMode { get; set; }
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "white" };
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes PNG bytes only: the signature, then the size from the IHDR chunk.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // JPG data, which Unity also loads, is refused here, and no pixels are decoded into
            // the texture.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)
                || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
                return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public sealed class Font : Object
    {
        internal static readonly List<Font> Loaded = new List<Font>();
        /// <summary>The host loads a font by name.</summary>
        public Font(string name) { this.name = name; Loaded.Add(this); }
    }

    public static class Resources
    {
        /// <summary>
        /// Only fonts made with the Font constructor are found here, whatever type is asked for.
        /// Unity returns every loaded object of the requested type.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Font.Loaded.OfType<T>().ToArray();
    }

    public enum EventType { MouseDown, MouseUp, MouseDrag, Repaint, Used }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public Vector2 mousePosition;
        public int button;
        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft }

    public enum TextClipping { Overflow }

    public enum FontStyle { Normal, Bold }

    public enum ScaleMode { StretchToFill, ScaleToFit }

    public sealed class GUIContent { public string text; }

    public sealed class GUIStyleState { public Color textColor = Color.white; }

    public sealed class GUIStyle
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            richText = other.richText; wordWrap = other.wordWrap; clipping = other.clipping; fontSize = other.fontSize;
            alignment = other.alignment; font = other.font; fontStyle = other.fontStyle;
            normal.textColor = other.normal.textColor;
        }

        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public int fontSize { get; set; } = 13;
        public TextAnchor alignment { get; set; }
        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();

        /// <summary>Plainly measured: half the font size a character, the font size a line; rich-text tags take no room.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string text = richText ? Tags.Replace(content.text ?? "", "") : content.text ?? "";
            var lines = text.Split('\n');
            return new Vector2(lines.Max(l => l.Length) * fontSize * 0.5f, lines.Length * fontSize);
        }
    }

    public sealed class GUISkin { public GUIStyle label = new GUIStyle(); }

    /// <summary>What the frame's Repaint drew: a label's text, a texture or a button's label.</summary>
    public sealed class Drawn
    {
        public Rect rect;
        public Color color;
        public Texture image;
        public string text, font;
        public int size;
        public bool bold, button;
    }

    public static class GUI
    {
        public static readonly List<Drawn> Drawn = new List<Drawn>();
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;

        private static bool Repaint => Event.current != null && Event.current.type == EventType.Repaint;

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            if (Repaint)
                Drawn.Add(new Drawn { rect = position, text = content.text, color = style.normal.textColor, size = style.fontSize,
                    bold = style.fontStyle == FontStyle.Bold, font = style.font?.name ?? "default" });
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (Repaint) Drawn.Add(new Drawn { rect = position, image = image, color = color });
        }
    }

    public sealed class GUILayoutOption { }

    public static class GUILayout
    {
        /// <summary>The label of the button the host clicks with the next MouseUp; cleared once a button takes it.</summary>
        public static string PendingClick;

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            if (Event.current.type == EventType.Repaint) GUI.Drawn.Add(new Drawn { text = text, button = true });
            if (Event.current.type != EventType.MouseUp || text != PendingClick) return false;
            PendingClick = null;
            Event.current.Use();
            return true;
        }

        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        /// <summary>
        /// BeginHorizontal and EndHorizontal do nothing here, and buttons are recorded with no
        /// position. In Unity they lay the buttons out side by side in a row.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
    }

    public static class GUIUtility
    {
        /// <summary>Nonzero while a text field has keyboard focus.</summary>
        public static int keyboardControl { get; set; }
    }
}
