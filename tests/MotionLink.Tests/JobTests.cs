/*
 * Each test drives the example end to end, one job at a time. A test loads a scene, pairs a phone
 * over loopback UDP where it needs one, and sets sensor readings, taps or keys through Input and
 * GUI. It then steps frames and checks what the host, the games, the log and the screen show. The
 * EngineTest constructor resets the engine, the sensors and the captured console before every
 * test, so each test starts from the same state.
 */
using System.Collections.Generic;
using MotionLinkPlayer;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MotionLink.Tests
{
    /// <summary>One test a job, through the example's scenes and real UDP on loopback.</summary>
    public class JobTests : EngineTest
    {
        [Fact]
        public void PhonePairsWithTheHostAtTheAddressItIsGiven()
        {
            // No phone is paired in the Hub scene, so the host waits with an empty slot 0.
            Load("Hub");
            // After 60 frames with "laptop?" as its address (one second at Dt), the phone is still
            // unpaired and shows its search screen.
            Scenes.Phone("laptop?");
            Frames(60);
            Assert.False(Server.IsConnected(0));
            Assert.Contains("Looking for the laptop", Shown);

            // Typing the loopback address into the phone's field and tapping Connect is what makes
            // pairing succeed. Until then waits up to 300 frames for the host's slot and the
            // phone's label together.
            GUI.Type("127.0.0.1");
            GUI.Tap("Connect");
            Until(() => Server.IsConnected(0) && Shown.Contains("Player 1"));
            // The host's player name equals the deviceName the base constructor set, so the name
            // travels from the phone's SystemInfo to the host's slot.
            Assert.Equal("Test phone", Server.Players[0].Name);
            // The phone's label joins its slot and the host's display name with a middle dot and
            // two spaces on each side.
            Assert.Contains("Player 1  ·  " + Server.hostDisplayName, Shown);
        }

        [Fact]
        public void PhoneMotionReachesTheGameAndFiresOneSwing()
        {
            Load("LaptopHost");
            PairedPhone();
            // The handler is subscribed after pairing, so only swings fired from here on are
            // counted.
            var swings = new List<SwingEvent>();
            Find<SwingDetector>().Swing += swings.Add;

            // A 12 rad/s turn about y, held for 5 frames, arrives at the host's NetworkMotionInput
            // with its magnitude intact to three decimals.
            SetRate(new Vector3(0f, 12f, 0f));
            Frames(5);
            Assert.Equal(12.0, Find<NetworkMotionInput>().RotationRate.magnitude, 3);
            // After the rate drops to zero, three frames pass. Exactly one swing of kind Swing has
            // fired for the whole five-frame turn, not one per frame.
            SetRate(Vector3.zero);
            Frames(3);
            Assert.Single(swings);
            Assert.Equal(SwingKind.Swing, swings[0].Kind);
        }

        [Fact]
        public void PhoneButtonsDriveTheHubAndTheGame()
        {
            Load("Hub");
            PairedPhone();
            // ▶ moves the hub's selection from the first tile (0) to the second (1).
            GUI.Tap("▶");
            Frames(5);
            Assert.Equal(1, Find<PlaceholderHub>().Selected);
            // OK on tile 1 loads nothing and shows a coming-soon message naming Boxing.
            GUI.Tap("OK");
            Frames(3);
            Assert.Contains("Boxing is coming soon!", Shown);

            // ◀ goes back to tile 0, and OK on it starts Tennis: first a loading message, then the
            // game's start button, with LaptopHost as the active scene.
            GUI.Tap("◀");
            Frames(3);
            GUI.Tap("OK");
            Until(() => Shown.Contains("Loading Tennis"));
            Until(() => Shown.Contains("START GAME"));
            Assert.Equal("LaptopHost", SceneManager.GetActiveScene().name);

            // The phone's Back to menu button returns to the Hub scene and its main menu.
            GUI.Tap("Back to menu");
            Until(() => Shown.Contains("Main menu"));
            Assert.Equal("Hub", SceneManager.GetActiveScene().name);
            // On the hub, the keyboard's Return also starts the selected game.
            Input.PressKey(KeyCode.Return);
            Frames(3);
            Assert.Equal("LaptopHost", SceneManager.GetActiveScene().name);
            // Escape leaves the game for the Hub scene.
            Input.PressKey(KeyCode.Escape);
            Frames(3);
            Assert.Equal("Hub", SceneManager.GetActiveScene().name);
            // After two scene changes made from the keyboard, the phone's ▶ still moves the
            // selection from 0 to 1.
            GUI.Tap("▶");
            Frames(5);
            Assert.Equal(1, Find<PlaceholderHub>().Selected);
        }

        [Fact]
        public void TennisScoresAHitSpeedsUpAndKeepsANewBest()
        {
            Load("LaptopHost");
            PairedPhone();
            var game = Find<SwingTestGame>();
            // START GAME begins a countdown. The screen reads "3 | Get ready" because GUI entries
            // are joined with " | ". Play starts when the countdown ends.
            GUI.Tap("START GAME");
            Until(() => Shown.Contains("3 | Get ready"));
            Until(() => game.State == TennisState.Playing);

            // Aim turns the phone toward the side of the first serve, so the swing comes on the
            // ball's side.
            Aim(NextServe(game));
            Frames(100); // the ball arrives 1.8 s (108 frames) after the serve
            // Swing's three frames bring the turn to frames 101 to 103, about 5 frames (0.08 s)
            // before the ball arrives at frame 108. That is inside the hit window, so one hit
            // scores and the next ball travels faster than startTravelTime.
            Swing();
            Assert.Equal(1, game.Score);
            Assert.True(game.CurrentTravelTime < game.startTravelTime);

            // With no further swings the next ball is missed and the game ends; Until gets 600
            // frames here, twice its default. The single hit becomes the stored best under
            // MotionLink.Tennis.Best, and the game-over screen shows it as a new best.
            Until(() => game.State == TennisState.GameOver, 600);
            Assert.Equal(1, PlayerPrefs.GetInt("MotionLink.Tennis.Best"));
            Until(() => Shown.Contains("Game over! | 1 | hit | New best!"));
        }

        [Fact]
        public void RacketFollowsThePhoneSwingsTheBodyAndRestsWithoutIt()
        {
            // With Register(true) no phone is paired, yet the follower reports a phone status.
            // That status is read from this device's sensors, which the base constructor set to
            // Ahead.
            Scenes.Register(true);
            Load("LaptopHost");
            var follower = Find<RacketFollower>();
            var racket = follower.RacketObject;
            Vector3 rest = follower.RestWorldPosition;
            // arm is the shoulder-to-rest distance. It is the radius the racket must keep when it
            // turns below.
            float arm = (rest - follower.ShoulderWorld).magnitude;
            Frames(30);
            Assert.StartsWith("phone", follower.Status);
            // Held at Ahead for 30 frames, the racket stays within 1 cm of its rest position.
            Assert.True((racket.position - rest).magnitude < 0.01f);

            // Turning the phone 90° left gives a heading of -90°. The racket moves to negative x
            // and stays on a sphere of radius arm around the shoulder, to two decimals.
            Aim(-1);
            Frames(30);
            Assert.Equal(-90.0, follower.Heading, 0);
            Assert.True(racket.position.x < 0f);
            Assert.Equal(arm, (racket.position - follower.ShoulderWorld).magnitude, 2);

            // One frame at 5 rad/s is enough to start a swing. With the racket on the left it is a
            // backhand, and the body turns to negative yaw with it.
            Swing(5f, 1);
            Assert.True(follower.SwingInProgress && follower.SwingIsBackhand);
            Assert.True(follower.BodyYaw < 0f);

            // Without a gyroscope, the follower goes idle within 60 frames: the body's yaw returns
            // to 0 and the racket returns to within 1 cm of rest.
            SystemInfo.supportsGyroscope = false;
            Frames(60);
            Assert.Equal("idle (no phone)", follower.Status);
            Assert.Equal(0f, follower.BodyYaw);
            Assert.True((racket.position - rest).magnitude < 0.01f);

            // The object is inactive while the component is added and the first rig's racket
            // assigned. So the second follower first runs already sharing that racket, and it
            // reports a problem that starts with "Two Racket Followers".
            var second = new GameObject("Second rig");
            second.SetActive(false);
            second.AddComponent<RacketFollower>().racket = racket;
            second.SetActive(true);
            Frames(1);
            Assert.StartsWith("Two Racket Followers", second.GetComponent<RacketFollower>().Problem);
        }

        [Fact]
        public void PhoneRecenterButtonRecentersTheHostInput()
        {
            Load("LaptopHost");
            PairedPhone();
            var input = Find<NetworkMotionInput>();
            // The phone is turned 70° right of the recentered heading. The attitude's up axis then
            // points well to the right: sin 70° ≈ 0.94, above 0.5.
            Frames(10); // the racket recenters on connect
            Hold(Quaternion.Euler(0f, 70f, 0f) * Ahead);
            Frames(5);
            Assert.True((input.Attitude * Vector3.up).x > 0.5f);
            int recentered = 0;
            // Recentered is subscribed only now, so the recenter made on connect is not counted.
            input.Recentered += () => recentered++;

            // The phone's Recenter button reaches the host, which raises Recentered once. The up
            // axis then points straight ahead again: x near 0 and z above 0.9.
            GUI.Tap("Recenter");
            Until(() => recentered == 1);
            Vector3 up = input.Attitude * Vector3.up;
            Assert.True(Mathf.Abs(up.x) < 0.01f && up.z > 0.9f);
        }

        [Fact]
        public void LinkMeasuresRttDropsSilentPeersAndPairsAgain()
        {
            Load("Hub");
            var phone = PairedPhone();
            // After 90 frames of exchanges the host has measured a round-trip time, and the
            // phone's label shows it in ms after the dot.
            Frames(90);
            Assert.True(Server.Players[0].RttMs >= 0f);
            Assert.Matches(@"·\s+\d+ ms", Shown);

            // A disabled phone sends nothing. After 185 frames (about 3.1 s) of silence, the host
            // has freed the slot and logged the disconnect. Once re-enabled, the phone pairs
            // again.
            phone.enabled = false;
            Frames(185);
            Assert.False(Server.IsConnected(0));
            Assert.Contains("Player 1 disconnected", Log);
            phone.enabled = true;
            Until(() => Server.IsConnected(0));

            // When the host goes silent for the same 185 frames, the phone goes back to searching.
            // It finds the host again once the host is re-enabled.
            Server.enabled = false;
            Frames(185);
            Assert.Contains("Looking for the laptop", Shown);
            Server.enabled = true;
            Until(() => Shown.Contains("Player 1"));

            // Buzzes are counted before the pause, so the comparison sees only the buzz from
            // rejoining after the resume.
            int buzzes = Buzzes;
            Engine.Pause(true);
            Engine.Pause(false);
            Frames(3);
            Assert.Equal(buzzes + 1, Buzzes); // a fresh Welcome
            Assert.Contains("Player 1", Shown);

            // Destroying the host's object sends the phone back to searching within 2 frames.
            Object.Destroy(Server.gameObject);
            Frames(2);
            Assert.Contains("Looking for the laptop", Shown);
        }

        [Fact]
        public void HostHapticMakesThePhoneBuzz()
        {
            Load("Hub");
            PairedPhone();
            Frames(5);
            // Buzzes counts the Vibrate lines in the captured log, so the count taken here
            // excludes the buzz from pairing.
            int buzzes = Buzzes;
            // SendHaptic to slot 0 with 50 reaches the phone within 2 frames and buzzes it exactly
            // once.
            Server.SendHaptic(0, 50);
            Frames(2);
            Assert.Equal(buzzes + 1, Buzzes);
        }

        [Fact]
        public void LocalGyroInputPublishesTheDeviceSensorsAndTouch()
        {
            Scenes.Register(true);
            Load("LaptopHost");
            var input = Find<LocalGyroInput>();
            // A rate of (1, 2, 2) has magnitude 3, since √(1 + 4 + 4) = 3.
            SetRate(new Vector3(1f, 2f, 2f));
            Frames(2);
            Assert.True(input.IsConnected);
            Assert.Equal(3.0, input.RotationRate.magnitude, 3);
            // The published attitude's up axis matches Ahead's within 0.001. So the device reading
            // is turned into engine axes the way Hold expects.
            Assert.True((input.Attitude * Vector3.up - Ahead * Vector3.up).magnitude < 0.001f);
            uint seq = input.Latest.Seq;
            Assert.False(input.Touching);

            // One touch sets Touching and publishes exactly one new sample in the frame, raising
            // Seq by one.
            Input.touchCount = 1;
            Frames(1);
            Assert.True(input.Touching);
            Assert.Equal(seq + 1, input.Latest.Seq);
        }

        [Fact]
        public void MouseStandsInForThePhoneOnlyInTheEditor()
        {
            Application.isEditor = true;
            // The pointer starts at the right edge of the screen, halfway up.
            Input.mousePosition = new Vector3(UnityEngine.Screen.width, UnityEngine.Screen.height / 2f, 0f);
            Load("LaptopHost");
            var input = Find<NetworkMotionInput>();
            int swings = 0;
            Find<SwingDetector>().Swing += e => swings++;
            Frames(2);
            Assert.True(input.UsingMouse);
            // sin 50° ≈ 0.77, so the up axis's x passes 0.5.
            Assert.True((input.Attitude * Vector3.up).x > 0.5f); // right edge: 50° right

            // A left click held for one frame fires one swing. Holding the right button sets
            // Touching.
            Input.SetMouseButton(0, true);
            Frames(1);
            Input.SetMouseButton(0, false);
            Input.SetMouseButton(1, true);
            Frames(1);
            Assert.Equal(1, swings);
            Assert.True(input.Touching);

            // Leaving the editor stops the mouse from driving input on the next frame.
            Application.isEditor = false;
            Frames(1);
            Assert.False(input.UsingMouse);
        }

        [Fact]
        public void PhoneWithoutGyroscopeShowsItsBlocker()
        {
            // No scene is loaded: the phone app alone shows that it cannot run without a
            // gyroscope.
            SystemInfo.supportsGyroscope = false;
            Scenes.Phone("127.0.0.1");
            Frames(2);
            Assert.Contains("This phone has no gyroscope", Shown);
        }
    }
}
