// Stand-in for the Unity engine's process-level services (Application, Debug, Time, Random, Input, Cursor,
// Screen, ScreenCapture, IMGUI) and UnityEngine.Events: they follow the frame driver of Engine/Frames.cs.
// The host sets the keyboard and mouse through FrameDriver's input members below (the stand-in's own API).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
namespace UnityEngine
{
    public static class Application
    {
        public static bool runInBackground { get; set; }
        /// <summary>
        /// The exit code is ignored and nothing stops here: only the driver's quit flag is set,
        /// whereas Unity's player closes.
        /// </summary>
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => FrameDriver.QuitRequested = true;
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => System.Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => System.Console.Error.WriteLine("Exception: " + exception);
        /// <summary>
        /// The context object is dropped here, while Unity uses it to point at that object in the
        /// editor.
        /// </summary>
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    // Clocks of the frame driver: time and deltaTime are scaled by timeScale; inside FixedUpdate they are
    // the fixed step's.
    public static class Time
    {
        public static float time => (float)FrameDriver.Now;
        public static float deltaTime => FrameDriver.inFixedStep ? FrameDriver.fixedDeltaTime : FrameDriver.deltaTime;
        public static float unscaledTime => (float)FrameDriver.unscaledTime;
        public static float unscaledDeltaTime => FrameDriver.unscaledDeltaTime;
        /// <summary>
        /// This follows the driver's unscaled clock, so it stands still within a frame, unlike
        /// Unity, where it reads the real clock at each call.
        /// </summary>
        public static float realtimeSinceStartup => (float)FrameDriver.unscaledTime;
        public static int frameCount => FrameDriver.frameCount;
        public static float fixedDeltaTime => FrameDriver.fixedDeltaTime;
        public static float timeScale { get => FrameDriver.timeScale; set => FrameDriver.timeScale = Math.Max(0f, value); }
    }

    // Xorshift128 numbers; state is the generator's state (equal states give equal sequences).
    public static class Random
    {
        public struct State { internal uint s0, s1, s2, s3; }
        static State s;
        static Random() => Seed(0);
        /// <summary>
        /// This is internal here, while Unity seeds through the public Random.InitState.
        /// </summary>
        internal static void Seed(int seed)
        {
            uint x = (uint)seed;
            s.s0 = x; s.s1 = x = x * 1812433253u + 1; s.s2 = x = x * 1812433253u + 1; s.s3 = x * 1812433253u + 1;
        }
        /// <summary>
        /// This is read-only here, whereas Unity's Random.state can also be set to restore a saved
        /// sequence.
        /// </summary>
        public static State state => s;
        static uint Next()
        {
            uint t = s.s0 ^ (s.s0 << 11);
            s.s0 = s.s1; s.s1 = s.s2; s.s2 = s.s3;
            return s.s3 = s.s3 ^ (s.s3 >> 19) ^ t ^ (t >> 8);
        }
        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;
        // An int from min up to, not including, max (min when the range is empty).
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : (int)(minInclusive + Next() % (uint)((long)maxExclusive - minInclusive));
        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var v = new Vector3(value * 2f - 1f, value * 2f - 1f, value * 2f - 1f);
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => FrameDriver.held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => FrameDriver.down.Contains(key);
        public static bool GetMouseButton(int button) => FrameDriver.mouseHeld.Contains(button);
        public static Vector2 mouseScrollDelta => FrameDriver.scroll;
    }

    public static partial class FrameDriver
    {
        internal static readonly HashSet<KeyCode> held = new(), down = new();
        internal static readonly HashSet<int> mouseHeld = new();
        static readonly HashSet<KeyCode> pressed = new();
        internal static Vector2 scroll;
        static Vector2 scrolled;

        // A key held from now until Release; GetKeyDown sees it in the next frame only.
        public static void Press(KeyCode key) { held.Add(key); pressed.Add(key); }
        public static void Release(KeyCode key) => held.Remove(key);
        public static void PressMouse(int button) => mouseHeld.Add(button);
        public static void ReleaseMouse(int button) => mouseHeld.Remove(button);
        // A scroll of the mouse wheel, seen by the next frame.
        public static void Scroll(Vector2 delta) => scrolled += delta;

        static void BeginInput() { down.UnionWith(pressed); pressed.Clear(); scroll = scrolled; scrolled = Vector2.zero; }
        static void EndInput() { down.Clear(); scroll = Vector2.zero; }
        static void ResetInput()
        {
            held.Clear(); down.Clear(); pressed.Clear(); mouseHeld.Clear(); scroll = scrolled = Vector2.zero;
            Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
            Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.FullScreenWindow;
        /// <summary>
        /// The new size shows in width and height at once, while Unity applies the change only
        /// after the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode;
        }
    }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
    public enum CursorLockMode { None, Locked, Confined }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum KeyCode { None = 0, Tab = 9, Escape = 27, PageUp = 280, PageDown = 281, RightShift = 303, LeftShift = 304 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    // Writes a blank (black, opaque) PNG of the screen's size: nothing is drawn.
    public static class ScreenCapture
    {
        /// <summary>
        /// The file is written before the call returns, whereas Unity captures the screen once the
        /// frame has been rendered.
        /// </summary>
        public static void CaptureScreenshot(string filename)
        {
            int w = Math.Max(1, Screen.width), h = Math.Max(1, Screen.height);
            var raw = new byte[(w * 3 + 1) * h];
            var pixels = new MemoryStream();
            using (var z = new ZLibStream(pixels, CompressionLevel.Fastest, true)) z.Write(raw);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BigEndian(header, 0, (uint)w); BigEndian(header, 4, (uint)h); header[8] = 8; header[9] = 2;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", pixels.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(filename, png.ToArray());
        }
        static void BigEndian(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var b = new byte[12 + data.Length];
            BigEndian(b, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) b[4 + i] = (byte)type[i];
            data.CopyTo(b, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            BigEndian(b, 8 + data.Length, ~crc);
            s.Write(b);
        }
    }

    // IMGUI: OnGUI is not called by the stand-in (nothing draws); these hold what is set.
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new();
        public static void DrawTexture(Rect position, Texture image) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
    }
    public sealed class GUISkin
    {
        public GUIStyle box { get; set; } = new();
    }
    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }
    public sealed class Event
    {
        public EventType type { get; set; }
        public static Event current { get; internal set; }
    }
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout }
    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }
}
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // Listeners are called in the order they were added.
    public class UnityEvent
    {
        readonly List<UnityAction> calls = new();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (UnityAction call in calls.ToArray()) call(); }
    }
    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in calls.ToArray()) call(arg0); }
    }
}
