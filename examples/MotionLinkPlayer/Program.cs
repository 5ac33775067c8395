// Does the engine's part for MotionLink on the Unity stand-in: builds the scenes, runs the frames
// on the real clock, hands typed commands to the stand-in's input and prints what the program
// shows. All behaviour is in src/.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using MotionLink;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MotionLinkPlayer
{
    /// <summary>The scenes that would hold MotionLink's components in the engine.</summary>
    public static class Scenes
    {
        /// <summary>local: the tennis scene runs on this device's sensors, with no server.</summary>
        public static void Register(bool local, string phoneIp = null)
        {
            Engine.AddScene("Hub", Hub);
            Engine.AddScene("LaptopHost", () => LaptopHost(local));
            Engine.AddScene("Phone", () => Phone(phoneIp));
        }

        public static void Hub()
        {
            new GameObject("MotionLink Server").AddComponent<MotionHostServer>();
            new GameObject("Hub").AddComponent<PlaceholderHub>();
        }

        public static void LaptopHost(bool local)
        {
            if (!local) new GameObject("MotionLink Server").AddComponent<MotionHostServer>();
            var game = new GameObject("Tennis");
            if (local) game.AddComponent<LocalGyroInput>();
            else game.AddComponent<NetworkMotionInput>(); // playerIndex 0: player 1
            game.AddComponent<SwingDetector>();
            game.AddComponent<SwingTestGame>();

            // The player at the origin facing +Z, the racket in its right hand.
            var body = new GameObject("Player");
            body.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
            body.AddComponent<Renderer>();
            var racket = new GameObject("Racket");
            racket.transform.position = new Vector3(0.5f, 1f, 0.8f);
            racket.AddComponent<Renderer>();
            var follower = body.AddComponent<RacketFollower>();
            follower.player = body.transform;
            follower.racket = racket.transform;

            var cam = new GameObject("Main Camera").AddComponent<Camera>();
            cam.transform.position = new Vector3(0f, 1.6f, -4f);
        }

        /// <summary>The phone's object wakes once manualHostIp is set.</summary>
        public static PhoneControllerApp Phone(string hostIp)
        {
            var go = new GameObject("Phone");
            go.SetActive(false);
            var app = go.AddComponent<PhoneControllerApp>();
            app.manualHostIp = hostIp ?? "";
            go.SetActive(true);
            return app;
        }
    }

    static class Program
    {
        static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
        static string lastScreen = "", lastGame = "";
        static bool clicked;

        static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : "";
            if (mode != "host" && mode != "phone" && mode != "local")
            {
                Console.Error.WriteLine("usage: MotionLinkPlayer host [--game] [--editor] | phone [IP] [--nogyro] | local");
                return 2;
            }
            bool phone = mode == "phone";
            Application.isEditor = args.Contains("--editor");
            SystemInfo.supportsGyroscope = mode != "host" && !args.Contains("--nogyro");
            Screen.width = phone ? 1080 : 1920;
            Screen.height = phone ? 2340 : 1080;
            PlayerPrefs.FilePath = "MotionLink-" + mode + ".prefs.json";
            Scenes.Register(mode == "local", phone ? args.Skip(1).FirstOrDefault(a => !a.StartsWith("--")) : null);
            SceneManager.LoadScene(phone ? "Phone" : mode == "local" || args.Contains("--game") ? "LaptopHost" : "Hub");

            new Thread(() => { string line; while ((line = Console.ReadLine()) != null) commands.Enqueue(line); }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            double last = 0;
            while (true)
            {
                while (commands.TryDequeue(out var command))
                    if (!Apply(command.Trim())) { Engine.Quit(); return 0; }
                double now = clock.Elapsed.TotalSeconds;
                Engine.Frame((float)(now - last));
                last = now;
                if (clicked) { Input.SetMouseButton(0, false); clicked = false; }
                Show();
                double frame = 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
                double wait = last + frame - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
        }

        /// <summary>False for quit.</summary>
        static bool Apply(string line)
        {
            var word = line.Split(' ', 2);
            string rest = word.Length > 1 ? word[1] : "";
            float[] n = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f)
                .Concat(new float[4]).ToArray();
            switch (word[0])
            {
                case "key":
                    if (Enum.TryParse<KeyCode>(rest, true, out var key)) Input.PressKey(key);
                    else Console.WriteLine("unknown key: " + rest);
                    break;
                case "mouse": Input.mousePosition = new Vector3(n[0], n[1], 0f); break;
                case "click": Input.SetMouseButton(0, true); clicked = true; break;
                case "rightdown": Input.SetMouseButton(1, true); break;
                case "rightup": Input.SetMouseButton(1, false); break;
                case "tap": GUI.Tap(rest); break;
                case "type": GUI.Type(rest); break;
                case "gyro": Input.gyro.attitude = new Quaternion(n[0], n[1], n[2], n[3]); break;
                case "rate": Input.gyro.rotationRate = Input.gyro.rotationRateUnbiased = new Vector3(n[0], n[1], n[2]); break;
                case "accel": Input.gyro.userAcceleration = new Vector3(n[0], n[1], n[2]); break;
                case "gravity": Input.acceleration = new Vector3(n[0], n[1], n[2]); break;
                case "touch": Input.touchCount = (int)n[0]; break;
                case "pause": Engine.Pause(true); break;
                case "resume": Engine.Pause(false); break;
                case "quit": return false;
                case "": break;
                default: Console.WriteLine("unknown command: " + line); break;
            }
            return true;
        }

        /// <summary>The GUI's texts when they change; in the tennis scene, the game's overlay state.</summary>
        static void Show()
        {
            string screen = string.Join(" | ", GUI.Drawn.Where(t => t.Length > 0)).Replace('\n', ' ');
            if (screen.Length > 0 && screen != lastScreen) Console.WriteLine("[screen] " + screen);
            lastScreen = screen;

            var game = UnityEngine.Object.FindAnyObjectByType<SwingTestGame>();
            var racket = UnityEngine.Object.FindAnyObjectByType<RacketFollower>();
            if (game == null || racket == null) return;
            string state = $"[tennis] {game.State} countdown {game.CountdownValue} score {game.Score} best {game.Best}" +
                           $" | {game.Message} | incoming {game.IncomingSide} | racket {racket.Status} | {racket.Problem}";
            if (state != lastGame) Console.WriteLine(state);
            lastGame = state;
        }
    }
}
