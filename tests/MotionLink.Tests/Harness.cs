using System;
using System.IO;
using System.Linq;
using MotionLinkPlayer;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The tests share port 47800 and the engine's static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MotionLink.Tests
{
    /// <summary>
    /// Starts each test on a fresh engine with the example's scenes, a phone device with a
    /// gyroscope at rest, and the console (Debug) captured; frames step on the virtual clock.
    /// </summary>
    public abstract class EngineTest : IDisposable
    {
        protected const float Dt = 1f / 60f;
        /// <summary>A phone held pointing at the screen, tilted up 10°.</summary>
        protected static readonly Quaternion Ahead = Quaternion.Euler(80f, 0f, 0f);
        readonly StringWriter log = new StringWriter();
        readonly TextWriter console = Console.Out;

        protected EngineTest()
        {
            Engine.Quit();
            Console.SetOut(log);
            GameLauncher.HubScene = null;
            Application.isEditor = false;
            SystemInfo.supportsGyroscope = true;
            SystemInfo.deviceName = "Test phone";
            Hold(Ahead);
            SetRate(Vector3.zero);
            Input.gyro.userAcceleration = Input.acceleration = Input.mousePosition = Vector3.zero;
            Input.touchCount = 0;
            Input.SetMouseButton(0, false);
            Input.SetMouseButton(1, false);
            Scenes.Register(false);
        }

        public void Dispose()
        {
            Engine.Quit();
            Console.SetOut(console);
        }

        protected static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Engine.Frame(Dt);
        }

        /// <summary>Steps frames until the condition holds, at most max of them.</summary>
        protected static void Until(Func<bool> condition, int max = 300)
        {
            for (int i = 0; i < max && !condition(); i++) Engine.Frame(Dt);
            Assert.True(condition(), "condition not met within " + max + " frames");
        }

        protected static void Load(string scene)
        {
            SceneManager.LoadScene(scene);
            Frames(2);
        }

        protected static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();
        protected static MotionHostServer Server => MotionHostServer.Instance;
        protected static string Shown => string.Join(" | ", GUI.Drawn);
        protected string Log => log.ToString();
        protected int Buzzes => Log.Split("[Handheld] Vibrate").Length - 1;

        /// <summary>A phone app given 127.0.0.1 that survives scene loads, once the host has it.</summary>
        protected static PhoneControllerApp PairedPhone()
        {
            var phone = Scenes.Phone("127.0.0.1");
            UnityEngine.Object.DontDestroyOnLoad(phone.gameObject);
            Until(() => Server.IsConnected(0) && Shown.Contains("Player 1"));
            return phone;
        }

        /// <summary>Sets the gyroscope to the reading that DeviceSensors turns into this engine attitude.</summary>
        protected static void Hold(Quaternion unity)
        {
            var g = Quaternion.Inverse(Quaternion.Euler(90f, 0f, 0f)) * unity;
            Input.gyro.attitude = new Quaternion(g.x, g.y, -g.z, -g.w);
        }

        protected static void SetRate(Vector3 gyroRate) => Input.gyro.rotationRate = Input.gyro.rotationRateUnbiased = gyroRate;

        /// <summary>A fast turn for a few frames, then still.</summary>
        protected static void Swing(float radPerSecond = 12f, int frames = 3)
        {
            SetRate(new Vector3(0f, radPerSecond, 0f));
            Frames(frames);
            SetRate(Vector3.zero);
        }

        /// <summary>The racket on the ball's side (-1 left: the phone turned 90° left) or the other.</summary>
        protected static void Aim(int side) => Hold(Quaternion.Euler(0f, side < 0 ? -90f : 0f, 0f) * Ahead);

        /// <summary>Plays until a ball is served and returns its side.</summary>
        protected static int NextServe(SwingTestGame game)
        {
            Until(() => game.IncomingSide != 0);
            return game.IncomingSide;
        }
    }
}
