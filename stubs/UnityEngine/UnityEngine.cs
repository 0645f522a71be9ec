// Stand-in for the Unity engine (UnityEngine.dll), which no registry serves. It is not the engine:
// it holds only the members Mic Gate calls, each doing what the plugin expects of it, and the class
// Engine (stand-in only), with which a host program runs frames, input, audio and IMGUI. IMGUI
// draws into a plain text screen, one line per control.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        bool destroyed;

        public Object() { live.Add(this); }

        public static Object[] FindObjectsOfType(Type type) => live.Where(type.IsInstanceOfType).ToArray();

        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Destroys at once (Unity waits for the end of the frame) and calls OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) foreach (var c in go.components.ToArray()) Destroy(c);
            if (obj is Component comp) comp.gameObject.components.Remove(comp);
            if (obj is MonoBehaviour b) b.Send("OnDestroy");
            obj.destroyed = true;
            live.Remove(obj);
        }

        // Unity's rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => this == other as Object;
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public string name;

        public GameObject(string name) { this.name = name; }

        /// <summary>Adds the component and calls its Awake at once, as Unity does.</summary>
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            (c as MonoBehaviour)?.Send("Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        // Calls one of Unity's messages (Awake, Update, OnGUI, ...) if the behaviour has it; an
        // exception is logged and the loop goes on, as in Unity.
        internal void Send(string message, params object[] args)
        {
            try { GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, args); }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
        }
    }

    public sealed class AudioSource : Component
    {
        public AudioClip clip;
        public bool loop;
        public float spatialBlend;
        public bool playOnAwake;
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = true; }
    }

    /// <summary>Holds no samples: the only clip the plugin makes is silence that its filter overwrites.</summary>
    public sealed class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip();
    }

    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
    }

    public static class Mathf
    {
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.2e-44f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Log10(float f) => (float)Math.Log10(f);
        public static float InverseLerp(float a, float b, float value) => a == b ? 0f : Clamp((value - a) / (b - a), 0f, 1f);
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; internal set; }
    }

    public enum KeyCode { None, LeftArrow, RightArrow, UpArrow, DownArrow, LeftShift, RightShift, F8, F9 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), held = new HashSet<KeyCode>();
        internal static float mouseX, mouseY;
        internal static bool mouseHeld, mouseDown;

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => down.Contains(key) || held.Contains(key);
        public static bool GetMouseButton(int button) => button == 0 && mouseHeld;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        internal bool Contains(float px, float py) => px >= x && px < x + width && py >= y && py < y + height;
        public override string ToString() => FormattableString.Invariant($"({x:0.#},{y:0.#} {width:0.#}x{height:0.#})");
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public override string ToString() => FormattableString.Invariant($"color({r:0.##},{g:0.##},{b:0.##},{a:0.##})");
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    /// <summary>IMGUI: every control writes one line to the text screen; the mouse works on the rects.</summary>
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;
        static float originX, originY;   // rects inside a window are relative to it

        // Writes the control's line and returns its rect on the screen.
        static Rect Draw(Rect r, string shows)
        {
            var onScreen = new Rect(r.x + originX, r.y + originY, r.width, r.height);
            Engine.gui.AppendLine((originX != 0 || originY != 0 ? "  " : "") + shows + "  " + onScreen);
            return onScreen;
        }

        static bool Pressed(Rect onScreen) => Input.mouseDown && onScreen.Contains(Input.mouseX, Input.mouseY);

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Draw(clientRect, "Window \"" + text + "\"");
            originX = clientRect.x; originY = clientRect.y;
            try { func(id); }
            finally { originX = originY = 0f; }
            return clientRect;
        }

        public static void DrawTexture(Rect position, Texture image) => Draw(position, "Texture " + color);

        public static void Label(Rect position, string text) => Draw(position, "Label \"" + text + "\"");

        public static bool Toggle(Rect position, bool value, string text)
        {
            if (Pressed(Draw(position, "Toggle [" + (value ? "x" : " ") + "] \"" + text + "\""))) value = !value;
            return value;
        }

        public static bool Button(Rect position, string text) => Pressed(Draw(position, "Button \"" + text + "\""));

        /// <summary>A press or drag inside the slider sets the value under the pointer.</summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            var r = Draw(position, FormattableString.Invariant($"Slider {value:0.###} ({leftValue}..{rightValue})"));
            if (Input.mouseHeld && r.Contains(Input.mouseX, Input.mouseY))
                value = leftValue + (rightValue - leftValue) * (Input.mouseX - r.x) / r.width;
            return value;
        }

        public static void DragWindow(Rect position) { }
    }

    /// <summary>
    /// Stand-in only, Unity has no such class: what a host program needs to drive the engine's loop.
    /// </summary>
    public static class Engine
    {
        internal static readonly StringBuilder gui = new StringBuilder();

        /// <summary>The text screen of the last frame.</summary>
        public static string ScreenText { get; private set; } = "";

        /// <summary>The key is down in the next frame.</summary>
        public static void PressKey(KeyCode key) { Input.down.Add(key); }

        public static void HoldKey(KeyCode key, bool held) { if (held) Input.held.Add(key); else Input.held.Remove(key); }

        public static void SetMouse(float x, float y, bool pressed)
        {
            Input.mouseX = x; Input.mouseY = y;
            Input.mouseDown = pressed && !Input.mouseHeld;
            Input.mouseHeld = pressed;
        }

        /// <summary>One frame: Update, LateUpdate and OnGUI on every live behaviour.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            foreach (var message in new[] { "Update", "LateUpdate", "OnGUI" })
                foreach (var b in Alive<MonoBehaviour>()) if (b != null) b.Send(message);
            ScreenText = gui.ToString();
            gui.Clear();
            Input.down.Clear();
            Input.mouseDown = false;
        }

        /// <summary>Unity's audio thread: mixes OnAudioFilterRead of behaviours with a playing AudioSource.</summary>
        public static void FillAudio(float[] data, int channels)
        {
            Array.Clear(data, 0, data.Length);
            var buffer = new float[data.Length];
            foreach (var b in Alive<MonoBehaviour>())
            {
                var source = b.gameObject.GetComponent<AudioSource>();
                if (source == null || !source.isPlaying) continue;
                Array.Clear(buffer, 0, buffer.Length);
                b.Send("OnAudioFilterRead", buffer, channels);
                for (int i = 0; i < data.Length; i++) data[i] += buffer[i];
            }
        }

        static T[] Alive<T>() => Object.live.OfType<T>().ToArray();
    }
}
