/*
 * These tests check the rules behind the jobs, one class per area. HostRuleTests covers slots,
 * sample ordering, menu presses and Bye, driven by RawPhone writing packets by hand.
 * SensorRuleTests covers DeviceSensors' fallback, axis mapping and recentering. GameRuleTests
 * covers the swing detector, tennis timing and hub movement. Every class inherits EngineTest's
 * reset. The host tests load Hub first, so a MotionHostServer is listening before any packet is
 * sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using MotionLinkPlayer;
using UnityEngine;
using Xunit;

namespace MotionLink.Tests
{
    /// <summary>A bare client on 127.0.0.1 that writes packets to the host by hand.</summary>
    sealed class RawPhone : IDisposable
    {
        static readonly IPEndPoint Host = new IPEndPoint(IPAddress.Loopback, MotionProtocol.HostPort);
        /// <summary>
        /// Binding to port 0 lets the system pick a free port. Port reads it back so a test can
        /// compare it with the host's slot.
        /// </summary>
        readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        readonly byte[] buf = new byte[128];

        public int Port => ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        /// <summary>
        /// Available counts the bytes waiting in the socket. Nothing ever reads them, so once true
        /// it stays true.
        /// </summary>
        public bool GotAnything => udp.Available > 0;

        /// <summary>
        /// WriteName starts where WriteHeader stopped, so a Hello is a header followed by the name.
        /// </summary>
        public void Hello(string name) => Send(MotionProtocol.WriteName(buf, MotionProtocol.WriteHeader(buf, MotionProtocol.PacketType.Hello), name));
        public void Bye() => Send(MotionProtocol.WriteHeader(buf, MotionProtocol.PacketType.Bye));
        public void Menu(MenuButton b, byte pressId) => Send(MotionProtocol.WriteMenuInput(buf, b, pressId));

        public void Motion(uint seq, byte recenterCount = 0)
        {
            // The attitude is fixed at identity; only the sequence number and the recenter count
            // vary between packets.
            var s = new MotionSample { Seq = seq, Attitude = Quaternion.identity, RecenterCount = recenterCount };
            Send(MotionProtocol.WriteMotion(buf, ref s));
        }

        /// <summary>
        /// Only the first n bytes of the shared buffer are sent, as counted by the writer.
        /// </summary>
        void Send(int n) => udp.Send(buf, n, Host);
        public void Dispose() => udp.Dispose();
    }

    public class HostRuleTests : EngineTest
    {
        [Fact]
        public void SlotsGoBackToTheSameAddressJoinOnMotionAndFillUp()
        {
            Load("Hub");
            using var a = new RawPhone();
            using var again = new RawPhone();
            using var b = new RawPhone();
            using var c = new RawPhone();
            a.Hello("A");
            Frames(1);
            // One frame later the host has replied, which shows up as bytes waiting at a's socket.
            Assert.True(a.GotAnything); // Welcome
            again.Hello("A again"); // the same phone from a new port
            Frames(1);
            // The host gives slot 0 to the new port and takes its name, leaving slot 1 free, so
            // slots follow the address and not the port.
            Assert.Equal("A again", Server.Players[0].Name);
            Assert.False(Server.IsConnected(1));

            // A motion packet from an unknown address takes the next slot under the default name
            // "Phone".
            b.Motion(1); // no Hello
            Frames(1);
            Assert.True(Server.IsConnected(1));
            Assert.Equal("Phone", Server.Players[1].Name);
            c.Motion(1); // both slots taken
            Frames(1);
            // With both slots full, c gets no reply and slot 1 keeps b's port.
            Assert.False(c.GotAnything);
            Assert.Equal(b.Port, Server.Players[1].EndPoint.Port);
        }

        [Fact]
        public void StaleDuplicateAndGappedSamplesAndRecenterCounts()
        {
            Load("Hub");
            using var p = new RawPhone();
            var seqs = new List<uint>();
            int recenters = 0;
            Server.Sample += (i, s) => seqs.Add(s.Seq);
            Server.RecenterRequested += i => recenters++;
            p.Hello("P");
            Frames(1);

            // 1002 is older than 1004 and the second 1004 repeats it, so neither is passed on. 1
            // after 1005 is taken as a restart.
            foreach (uint seq in new uint[] { 1000, 1004, 1002, 1004, 1005, 1 }) p.Motion(seq);
            Frames(1);
            Assert.Equal(new uint[] { 1000, 1004, 1005, 1 }, seqs); // 1 after 1005: a restarted counter
            // 3 equals the numbers skipped between 1000 and 1004.
            Assert.Equal(3, Server.Players[0].Dropped);

            p.Motion(2, 1); // first change of the count
            p.Motion(3, 2); // within 0.3 s: taken, not raised
            // After 30 frames (0.5 s), resending count 2 raises nothing because the count has not
            // changed. The change to 3 then raises the second request.
            Frames(30);
            p.Motion(4, 2);
            Frames(1);
            Assert.Equal(1, recenters);
            p.Motion(5, 3);
            Frames(1);
            Assert.Equal(2, recenters);
        }

        [Fact]
        public void RepeatedPressIdsCountOnceAndByeComesOnlyFromTheSlotHolder()
        {
            Load("Hub");
            using var p = new RawPhone();
            using var other = new RawPhone();
            var presses = new List<MenuButton>();
            Server.MenuButtonPressed += (i, b) => presses.Add(b);
            p.Hello("P");
            Frames(1);
            // The repeated id 1 counts once. Id 2 counts, and counts again after a new Hello.
            p.Menu(MenuButton.Right, 1);
            p.Menu(MenuButton.Right, 1);
            p.Menu(MenuButton.Ok, 2);
            Frames(1);
            p.Hello("P"); // joining again lets the same id through
            Frames(1);
            p.Menu(MenuButton.Ok, 2);
            Frames(1);
            Assert.Equal(new[] { MenuButton.Right, MenuButton.Ok, MenuButton.Ok }, presses);

            // A Bye from an address that holds no slot leaves slot 0 connected. The holder's own
            // Bye frees it.
            other.Bye();
            Frames(1);
            Assert.True(Server.IsConnected(0));
            p.Bye();
            Frames(1);
            Assert.False(Server.IsConnected(0));
        }

        [Fact]
        public void BroadcastTargetsStartWithTheLimitedBroadcastAndNameEachNetworkOnce()
        {
            var targets = NetUtil.BroadcastTargets(MotionProtocol.HostPort);
            Assert.Equal(new IPEndPoint(IPAddress.Broadcast, MotionProtocol.HostPort), targets[0]);
            Assert.All(targets, t => Assert.Equal(255, t.Address.GetAddressBytes()[3]));
            int networks = NetUtil.LocalIPv4().Select(a => string.Join(".", a.GetAddressBytes().Take(3))).Distinct().Count();
            Assert.Equal(networks + 1, targets.Count);
        }
    }

    public class SensorRuleTests : EngineTest
    {
        [Fact]
        public void DeadAttitudeHandsOverToTheBackupFusionAfterHalfASecond()
        {
            var s = new MotionSample();
            // The first Read, with Ahead still held, gives the sensors a live attitude before the
            // dead one starts.
            Frames(1);
            DeviceSensors.Read(ref s);
            Input.gyro.attitude = Quaternion.identity; // a gyroscope that gives no attitude
            Input.acceleration = new Vector3(0f, 0f, -1f);
            SetRate(new Vector3(0f, 0f, 1f));
            Vector3 deadUp = DeviceSensors.GyroToUnity(Quaternion.identity) * Vector3.up;
            // At i == 25, about 0.43 s of dead attitude, the fallback has not taken over. By 45
            // frames (0.75 s) it has. Meanwhile the fusion turns at 1 rad/s about z with gravity
            // along -z, so its attitude moves away from the dead one.
            for (int i = 0; i < 45; i++)
            {
                Frames(1);
                DeviceSensors.Read(ref s);
                if (i == 25) Assert.False(DeviceSensors.UsingFallback);
            }
            Assert.True(DeviceSensors.UsingFallback);
            Assert.True((s.Attitude * Vector3.up - deadUp).magnitude > 0.1f); // the fusion turned

            // A live attitude ends the fallback on the very next read, and the reading matches
            // Ahead.
            Hold(Ahead);
            Frames(1);
            DeviceSensors.Read(ref s);
            Assert.False(DeviceSensors.UsingFallback);
            Assert.True((s.Attitude * Vector3.up - Ahead * Vector3.up).magnitude < 0.001f);
        }

        [Fact]
        public void GyroToUnityPointsAFlatPhoneAheadAndTurnsItWithTheGyro()
        {
            // With the identity reading, the phone's top (its up axis) points forward in engine
            // space.
            Vector3 up = DeviceSensors.GyroToUnity(Quaternion.identity) * Vector3.up;
            Assert.True((up - Vector3.forward).magnitude < 0.001f);
            // 30° about the screen's normal, counter-clockwise seen from above: the top turns left.
            up = DeviceSensors.GyroToUnity(Quaternion.AngleAxis(30f, Vector3.forward)) * Vector3.up;
            // cos 30° ≈ 0.866 and sin 30° = 0.5, so a top turned left has x = -0.5 and z = 0.866.
            Assert.True((up - new Vector3(-0.5f, 0f, 0.866f)).magnitude < 0.001f);
        }

        [Fact]
        public void RecenterUsesTheLeanThenTheFaceAndLeavesNoHeadingAlone()
        {
            Scenes.Register(true);
            Load("LaptopHost");
            var input = Find<LocalGyroInput>();
            Frames(5); // the racket recenters on connect
            int recentered = 0;
            input.Recentered += () => recentered++;

            // With the phone leaning forward, Recenter brings the top straight ahead: x near 0 and
            // z above 0.9.
            Hold(Quaternion.Euler(0f, 60f, 0f) * Ahead); // leaning: the top points 60° right
            Frames(1);
            input.Recenter();
            Vector3 up = input.Attitude * Vector3.up;
            Assert.True(Mathf.Abs(up.x) < 0.001f && up.z > 0.9f);

            // With the phone standing, Recenter uses the phone's back instead, bringing the
            // forward axis straight ahead.
            Hold(Quaternion.Euler(0f, 60f, 10f)); // standing, leaning 10° sideways, back toward 60°
            Frames(1);
            input.Recenter();
            Vector3 back = input.Attitude * Vector3.forward;
            Assert.True(Mathf.Abs(back.x) < 0.001f && back.z > 0.9f);

            // An all-zero reading gives no heading. Recenter leaves the attitude as it was and
            // raises no event, so the count stays 2.
            Input.gyro.attitude = new Quaternion(0f, 0f, 0f, 0f); // a sensor giving zeros: no heading at all
            Frames(1);
            Quaternion before = input.Attitude;
            input.Recenter();
            Assert.Equal(before, input.Attitude);
            Assert.Equal(2, recentered);
        }
    }

    public class GameRuleTests : EngineTest
    {
        [Fact]
        public void SwingDetectorWaitsForRearmAndCooldownAndTellsSideKindAndStrength()
        {
            Scenes.Register(true);
            Load("LaptopHost");
            var swings = new List<SwingEvent>();
            Find<SwingDetector>().Swing += swings.Add;

            // -14 about z fires one forehand Swing. Twice the threshold gives strength 0.5.
            SetRate(new Vector3(0f, 0f, -14f)); // twice the threshold, turning right
            Frames(5);
            Assert.Single(swings);
            Assert.True(swings[0].Forehand);
            Assert.Equal(SwingKind.Swing, swings[0].Kind);
            Assert.Equal(0.5, swings[0].Strength01, 3);

            // 2 rad/s is under the rearm fraction, so the detector rearms. The 14 in the next
            // frame is held back by the cooldown and fires within 20 more frames, as a backhand
            // since z is positive.
            SetRate(new Vector3(0f, 0f, 2f)); // under the rearm fraction
            Frames(1);
            SetRate(new Vector3(0f, 0f, 14f));
            Frames(1);
            Assert.Single(swings); // cooldown
            Frames(20);
            Assert.Equal(2, swings.Count);
            Assert.False(swings[1].Forehand);

            SetRate(Vector3.zero);
            Frames(30);
            // After 30 still frames, an acceleration of 6 g, three times the punch threshold,
            // fires a Punch at full strength 1.
            Input.gyro.userAcceleration = new Vector3(0f, 0f, 6f); // 3 times the punch threshold
            Frames(1);
            Assert.Equal(SwingKind.Punch, swings[2].Kind);
            Assert.Equal(1.0, swings[2].Strength01, 3);
        }

        [Fact]
        public void TennisCallsEarlyLateAndWrongSideSwings()
        {
            Scenes.Register(true);
            Load("LaptopHost");
            var game = Find<SwingTestGame>();
            // Space starts the game from the keyboard.
            Input.PressKey(KeyCode.Space);
            Until(() => game.State == TennisState.Playing);
            NextServe(game);
            // The one-frame swing comes 108 - 84 = 24 frames (0.4 s) early. 36 frames later it is
            // 13 frames (about 0.22 s) after arrival.
            Frames(84); // 0.4 s before the ball arrives
            Swing(12f, 1);
            Assert.Equal("Too early!", game.Message);
            Frames(36); // 0.22 s after: past the 0.2 s window
            Swing(12f, 1);
            Assert.Equal("Too late!", game.Message);
            Until(() => game.State == TennisState.GameOver);

            Input.PressKey(KeyCode.Space);
            Until(() => game.State == TennisState.Playing);
            int side = NextServe(game);
            // 97 frames put the wrong-side swing 11 frames (about 0.18 s) before arrival.
            Aim(-side);
            Frames(97); // 0.18 s before the ball arrives
            Swing(12f, 1);
            Assert.StartsWith("Other side!", game.Message);
            // The right-side swing that follows inside the window does not change the call. The
            // game ends with "Other side!" and a score of 0.
            Aim(side);
            Frames(22); // past the cooldown, still inside the window
            Swing(12f, 1);
            Assert.StartsWith("Other side!", game.Message);
            Until(() => game.State == TennisState.GameOver);
            Assert.StartsWith("Other side!", game.Message);
            Assert.Equal(0, game.Score);
        }

        [Fact]
        public void HubMovesWithoutWrappingAndByWholeRows()
        {
            Load("Hub");
            var hub = Find<PlaceholderHub>();
            // Each key is pressed for one frame, and the selection is read after it.
            Func<KeyCode, int> key = k => { Input.PressKey(k); Frames(1); return hub.Selected; };
            // Left at 0 stays at 0 because the selection does not wrap. Down stays too, since the
            // three tiles form one row.
            Assert.Equal(0, key(KeyCode.LeftArrow));
            Assert.Equal(0, key(KeyCode.DownArrow)); // one row of three
            key(KeyCode.RightArrow);
            // Two Rights reach 2, the last tile, and a third Right stays there.
            Assert.Equal(2, key(KeyCode.RightArrow));
            Assert.Equal(2, key(KeyCode.RightArrow));
            // With one column, each row holds one tile, so Up moves from 2 to 1.
            hub.columns = 1;
            Assert.Equal(1, key(KeyCode.UpArrow));
        }
    }
}
