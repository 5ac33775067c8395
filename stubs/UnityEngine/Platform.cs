// Stand-in for the Unity engine (not on these machines) and for the device under it: input,
// screen, application, PlayerPrefs, the log, and the phone's sensors and motor. Whatever a
// keyboard, mouse, touch screen or the phone's sensors would give is set by the caller of the
// frame loop; what is pressed for one frame is let go at its end.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public enum KeyCode { None, Backspace, Return, Escape, Space, UpArrow, DownArrow, RightArrow, LeftArrow }

    public struct Touch
    {
        public Vector2 position;
    }

    /// <summary>The phone's gyroscope and motion sensors; the caller sets what they read.</summary>
    public class Gyroscope
    {
        public bool enabled { get; set; }
        public float updateInterval { get; set; }
        public Quaternion attitude { get; set; } = Quaternion.identity;
        /// <summary>rad/s.</summary>
        public Vector3 rotationRate { get; set; }
        public Vector3 rotationRateUnbiased { get; set; }
        /// <summary>g, gravity removed.</summary>
        public Vector3 userAcceleration { get; set; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        static readonly bool[] buttonsHeld = new bool[3], buttonsDown = new bool[3];

        public static Vector3 mousePosition { get; set; }
        public static int touchCount { get; set; }
        /// <summary>g, gravity included.</summary>
        public static Vector3 acceleration { get; set; }
        public static Gyroscope gyro { get; } = new Gyroscope();

        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        public static bool GetMouseButton(int button) => buttonsHeld[button];
        public static bool GetMouseButtonDown(int button) => buttonsDown[button];

        /// <summary>Touches lie at the middle of the screen.</summary>
        public static Touch GetTouch(int index)
        {
            if (index < 0 || index >= touchCount) throw new ArgumentException("Index out of bounds.");
            return new Touch { position = new Vector2(Screen.width / 2f, Screen.height / 2f) };
        }

        /// <summary>Stand-in: the key is down for the next frame.</summary>
        public static void PressKey(KeyCode key) => keysDown.Add(key);

        /// <summary>Stand-in: a button going down is also down for the next frame.</summary>
        public static void SetMouseButton(int button, bool held)
        {
            if (held && !buttonsHeld[button]) buttonsDown[button] = true;
            buttonsHeld[button] = held;
        }

        internal static void EndFrame()
        {
            keysDown.Clear();
            Array.Clear(buttonsDown, 0, buttonsDown.Length);
        }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public enum ScreenOrientation { Portrait, LandscapeLeft }

    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
        public static int sleepTimeout { get; set; }
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
    }

    public static class Application
    {
        public static bool isEditor { get; set; }
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        /// <summary>-1: the platform's default.</summary>
        public static int targetFrameRate { get; set; } = -1;
    }

    public static class SystemInfo
    {
        public static bool supportsGyroscope { get; set; }
        public static string deviceName { get; set; } = Environment.MachineName;
        public static string deviceModel { get; set; } = "Stand-in device";
    }

    /// <summary>Kept in the file FilePath names (none: in memory only), written on Save.</summary>
    public static class PlayerPrefs
    {
        class Store
        {
            public Dictionary<string, string> Strings { get; set; } = new Dictionary<string, string>();
            public Dictionary<string, int> Ints { get; set; } = new Dictionary<string, int>();
        }

        static Store store = new Store();
        static string filePath;

        /// <summary>Stand-in: the file of the running program; setting it reads the file.</summary>
        public static string FilePath
        {
            get => filePath;
            set { filePath = value; Load(); }
        }

        public static string GetString(string key, string defaultValue = "") =>
            store.Strings.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetString(string key, string value) => store.Strings[key] = value;
        public static int GetInt(string key, int defaultValue = 0) =>
            store.Ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetInt(string key, int value) => store.Ints[key] = value;

        public static void Save()
        {
            if (filePath != null) File.WriteAllText(filePath, JsonSerializer.Serialize(store));
        }

        internal static void Load() =>
            store = filePath != null && File.Exists(filePath)
                ? JsonSerializer.Deserialize<Store>(File.ReadAllText(filePath))
                : new Store();
    }

    /// <summary>Writes to the console.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message, Object context = null) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message, Object context = null) => Console.WriteLine("Error: " + message);
    }

    /// <summary>The phone's vibration motor: each buzz is logged.</summary>
    public static class Handheld
    {
        public static void Vibrate() => Debug.Log("[Handheld] Vibrate");
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
    }

    public static class Random
    {
        static readonly System.Random generator = new System.Random();

        /// <summary>0..1.</summary>
        public static float value => (float)generator.NextDouble();
        public static float Range(float min, float max) => min + value * (max - min);
    }

    /// <summary>Draws nothing: there is no scene view.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}
