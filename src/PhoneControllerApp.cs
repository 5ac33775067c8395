/*
 * Runs the phone side of a UDP motion-controller link and reads the phone's motion sensors.
 * PhoneControllerApp owns one non-blocking socket. Each Update drains incoming packets, drops the
 * pairing after MotionProtocol.TimeoutSeconds without host traffic, and broadcasts Hello while
 * unpaired. Once paired, it streams one motion sample per frame plus queued copies of any menu
 * button press. A Welcome reply fixes the host endpoint; after that, Ping, Haptic, ScreenState and
 * Bye are accepted only from that host's address, and the last ScreenState chooses which OnGUI
 * page is drawn. DeviceSensors supplies the samples, caching one reading per frame and switching
 * to its own gyro and accelerometer fusion when the platform attitude stays at identity or zero
 * while the phone moves.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

namespace MotionLink
{
    /// <summary>
    /// The phone app. It finds the host on the local network, streams motion, sends menu buttons and
    /// mirrors the screen state the host sends back.
    /// </summary>
    public class PhoneControllerApp : MonoBehaviour
    {
        /// <summary>Last host used, remembered between launches.</summary>
        private const string PrefLastHost = "MotionLink.LastHostIp";

        /// <summary>Re-announce while unpaired.</summary>
        private const float HelloInterval = 0.5f;

        /// <summary>
        /// A button press is a single packet in a stream that otherwise runs at tens per second over
        /// ordinary Wi-Fi, which drops packets. So it is sent several times and the host ignores the extra
        /// copies. They are sent from Update rather than in a row, so the repeats spread over a few frames
        /// instead of all following the same drop.
        /// </summary>
        private const int ButtonCopies = 3;

        // ---------------------------------------------------------------- network state

        [Tooltip("Optional. Leave empty to find the laptop automatically.")]
        public string manualHostIp = "";

        /// <summary>
        /// Null until OpenSocket succeeds and again after it fails; Update then retries creation
        /// and OnGUI shows the network blocker.
        /// </summary>
        private UdpClient udp;
        /// <summary>
        /// Set only by a Welcome, to the sender's address on HostPort. Null means unpaired, so
        /// Update sends Hello instead of motion.
        /// </summary>
        private IPEndPoint host;
        /// <summary>
        /// Realtime of the last accepted host packet, refreshed by Welcome, Ping, Haptic and valid
        /// ScreenState; Update disconnects once it is older than TimeoutSeconds.
        /// </summary>
        private float lastHostPacket;
        /// <summary>
        /// Setting this to zero makes the next unpaired Update send a Hello at once, which is how
        /// reconnects skip the half-second wait.
        /// </summary>
        private float nextHello;
        /// <summary>
        /// The broadcast target list is rebuilt at most every three seconds, or immediately when it
        /// is empty.
        /// </summary>
        private float nextTargetRefresh;
        /// <summary>
        /// Pre-incremented before each motion sample, so the first sample carries 1; it keeps
        /// counting across re-pairings.
        /// </summary>
        private uint seq;

        /// <summary>
        /// Counts recenter presses. It travels in every motion packet, so the host sees the change even
        /// when some packets are lost.
        /// </summary>
        private byte recenterCount;

        /// <summary>
        /// Every outgoing packet is written here and sent before the next one is written, so each
        /// Send uses the length returned by the preceding Write call.
        /// </summary>
        private readonly byte[] sendBuf = new byte[128];
        /// <summary>
        /// Shown as the detail line of the network blocker when OpenSocket fails.
        /// </summary>
        private string socketError = "";
        private string hostName = "";
        /// <summary>
        /// Minus one while unpaired; the status bar shows it one-based, so index 0 reads "Player
        /// 1".
        /// </summary>
        private int playerIndex = -1;
        /// <summary>
        /// Minus one means no round-trip figure yet, which hides the milliseconds part of the
        /// status bar.
        /// </summary>
        private float lastRttMs = -1f;
        /// <summary>
        /// Smoothed rotation speed that drives the motion meter on the searching page.
        /// </summary>
        private float motionLevel;
        private List<IPEndPoint> helloTargets = new List<IPEndPoint>();

        // ---------------------------------------------------------------- remote screen

        private PhoneScreenState screen;
        /// <summary>
        /// False until the first ScreenState after pairing; until then OnGUI falls back to the hub
        /// page.
        /// </summary>
        private bool hasScreen;
        /// <summary>
        /// Updated only when the kind of screen changes, not on every state update, so the GameOver
        /// tap delay counts from the page appearing.
        /// </summary>
        private float screenChangedAt;

        // ---------------------------------------------------------------- button send queue

        private MenuButton pendingButton;
        /// <summary>
        /// All copies of one press share this id. As a byte, it wraps from 255 back to 0.
        /// </summary>
        private byte pressId;
        /// <summary>
        /// Copies still to send. Press sends the first copy immediately, and Update sends the rest
        /// at one per paired frame.
        /// </summary>
        private int pendingCopies;
        /// <summary>
        /// Contents of the manual IP box; whenever it parses as an address, it is also sent every
        /// Hello.
        /// </summary>
        private string ipField = "";
        /// <summary>
        /// Motion packets successfully sent in the last completed one-second window, counted in
        /// sentCount and copied over by Update.
        /// </summary>
        private int sendRate;
        private int sentCount;
        private float rateTimer;

        // ---------------------------------------------------------------- GUI

        private const float W = 400f;
        /// <summary>
        /// Logical height in the 400-unit-wide GUI space. For example, a 1080x2400 screen gives
        /// scale 2.7 and H of about 889.
        /// </summary>
        private float H;     // set from the runtime screen ratio
        private static readonly Color Green = new Color(0.2f, 0.7f, 0.35f);
        private static readonly Color Orange = new Color(0.95f, 0.6f, 0.1f);
        private static readonly Color Red = new Color(0.85f, 0.2f, 0.2f);
        private GUIStyle title, big, huge, small, button, bigButton;
        private GUIStyle field;
        /// <summary>
        /// Plain texture that DrawRect tints through GUI.color to fill solid rectangles.
        /// </summary>
        private Texture2D white;

        // ================================================================ lifecycle

        private void Awake()
        {
            // Frame rate also sets the motion packet rate, because one sample is sent per paired
            // Update.
            Application.targetFrameRate = 60;
            // Keeps Update, and so the link and timeout checks, running while the app is not
            // focused.
            Application.runInBackground = true;
            // Prevents the screen from dimming during play, since steering the game does not
            // involve touching the screen.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            Screen.orientation = ScreenOrientation.Portrait;
            // An IP set in the inspector wins; otherwise, the host saved by the last Welcome or
            // Connect press is restored into the box.
            ipField = string.IsNullOrEmpty(manualHostIp)
                ? PlayerPrefs.GetString(PrefLastHost, "")
                : manualHostIp;
        }

        private void Start()
        {
            // The gyroscope is enabled before the first Read in Update so that samples come from a
            // running sensor.
            DeviceSensors.Enable();
            OpenSocket();
        }

        private void OpenSocket()
        {
            try
            {
                udp = new UdpClient(0);          // OS-assigned ephemeral port, like a client should be
                // Required for the Hello packets sent to broadcast addresses.
                udp.EnableBroadcast = true;
                // Non-blocking, so polling in Receive never stalls the frame; Receive checks
                // Available before each read.
                udp.Client.Blocking = false;
                socketError = "";
            }
            catch (System.Exception e)
            {
                socketError = "Socket error: " + e.Message;
                udp = null;
            }
        }

        private void OnApplicationQuit()
        {
            // Bye is sent only when a host is known; it consists of the header alone.
            if (udp != null && host != null)
            {
                int n = MotionProtocol.WriteHeader(sendBuf, MotionProtocol.PacketType.Bye);
                Send(n, host);
            }
            if (udp != null) udp.Close();
        }

        private void OnApplicationPause(bool paused)
        {
            // The link does not resume cleanly after backgrounding on every device, so pair again.
            if (!paused)
            {
                // Clearing the host and zeroing nextHello makes the first Update after resuming
                // broadcast Hello immediately.
                Disconnect();
                nextHello = 0;
            }
        }

        /// <summary>
        /// Drops pairing state but keeps the socket, seq, pressId and recenterCount. Pending button
        /// copies are discarded so they cannot reach a later host.
        /// </summary>
        private void Disconnect()
        {
            host = null;
            playerIndex = -1;
            hasScreen = false;
            pendingCopies = 0;
        }

        // ================================================================ loop

        private void Update()
        {
            if (udp == null)
            {
                // At the 60 fps target, this retries socket creation about every two seconds.
                if (Time.frameCount % 120 == 0) OpenSocket();
                return;
            }

            // Receiving first lets a Welcome or Bye from this frame take effect before the timeout
            // check and before anything is sent.
            Receive();

            float now = Time.realtimeSinceStartup;
            if (host != null && now - lastHostPacket > MotionProtocol.TimeoutSeconds)
            {
                Disconnect();                    // host went away or Wi-Fi flapped
            }

            if (host == null)
            {
                if (now >= nextHello)
                {
                    SendHello();
                    nextHello = now + HelloInterval;
                }
            }
            else
            {
                if (DeviceSensors.Supported)
                {
                    MotionSample s = default(MotionSample);
                    s.Seq = ++seq;
                    s.PhoneTime = now;
                    s.RecenterCount = recenterCount;
                    DeviceSensors.Read(ref s);
                    int n = MotionProtocol.WriteMotion(sendBuf, ref s);
                    // Only successful sends count toward the per-second rate shown in the status
                    // bar.
                    if (Send(n, host)) sentCount++;
                }

                // At most one repeat per frame, sent after the motion packet and reusing the same
                // pressId as the first copy.
                if (pendingCopies > 0)
                {
                    int n = MotionProtocol.WriteMenuInput(sendBuf, pendingButton, pressId);
                    Send(n, host);
                    pendingCopies--;
                }
            }

            // Runs whether paired or not. Because Read caches per frame, this returns the same
            // values as the motion sample above instead of sampling again.
            if (DeviceSensors.Supported)
            {
                MotionSample lvl = default(MotionSample);
                DeviceSensors.Read(ref lvl);
                // Each frame moves 30% of the way to the current speed; with a constant 10 rad/s
                // starting from 0, the level reads 3, then 5.1, then 6.57.
                motionLevel = Mathf.Lerp(motionLevel, lvl.RotationRate.magnitude, 0.3f);
            }

            // Unscaled time, so the rate window is unaffected by Time.timeScale. The timer resets
            // to zero, dropping any overshoot past one second.
            rateTimer += Time.unscaledDeltaTime;
            if (rateTimer >= 1f)
            {
                sendRate = sentCount; sentCount = 0;
                rateTimer = 0f;
            }
        }

        /// <summary>
        /// Ignored while unpaired. A press made before the previous copies finish replaces them,
        /// with a new id and a full count.
        /// </summary>
        private void Press(MenuButton b)
        {
            if (host == null) return;
            pressId++;
            pendingButton = b;
            pendingCopies = ButtonCopies;
            int n = MotionProtocol.WriteMenuInput(sendBuf, b, pressId);
            Send(n, host);
            pendingCopies--;
            Vibrate(20);
        }

        private void SendHello()
        {
            float now = Time.realtimeSinceStartup;
            // The empty-list check also covers the first call, when nextTargetRefresh is still
            // zero anyway.
            if (now >= nextTargetRefresh || helloTargets.Count == 0)
            {
                helloTargets = NetUtil.BroadcastTargets(MotionProtocol.HostPort);
                nextTargetRefresh = now + 3f;
            }

            int n = MotionProtocol.WriteHeader(sendBuf, MotionProtocol.PacketType.Hello);
            // The device name is appended after the header, and the returned length covers both.
            n = MotionProtocol.WriteName(sendBuf, n, DeviceName());

            // Send failures are ignored here; the next Hello, half a second later, tries again.
            foreach (IPEndPoint t in helloTargets) Send(n, t);
            if (!string.IsNullOrEmpty(ipField))
            {
                IPAddress a;
                // Text that does not parse as an address is skipped without any message.
                if (IPAddress.TryParse(ipField.Trim(), out a))
                    Send(n, new IPEndPoint(a, MotionProtocol.HostPort));
            }
        }

        /// <summary>
        /// Drains every queued datagram this frame. An error from Available ends the drain, a
        /// SocketException from Receive stops it until the next frame, and packets with a bad
        /// header are skipped.
        /// </summary>
        private void Receive()
        {
            while (true)
            {
                int avail;
                try { avail = udp.Available; }
                catch (System.Exception) { return; }
                if (avail <= 0) break;

                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try { data = udp.Receive(ref from); }
                catch (SocketException) { break; }

                MotionProtocol.PacketType type;
                if (!MotionProtocol.TryReadHeader(data, data.Length, out type)) continue;
                int p = MotionProtocol.HeaderSize;

                switch (type)
                {
                    case MotionProtocol.PacketType.Welcome:
                    {
                        // Welcome needs at least one byte after the header for the player index;
                        // the host name follows it.
                        if (data.Length < p + 1) break;
                        // Welcome is accepted from any sender. The long vibration fires only on
                        // the first pairing, not when a repeated Welcome refreshes it.
                        bool wasPaired = host != null;
                        // Replies go to the fixed HostPort, not to the sender's source port.
                        host = new IPEndPoint(from.Address, MotionProtocol.HostPort);
                        playerIndex = data[p];
                        hostName = MotionProtocol.ReadName(data, data.Length, p + 1);
                        lastHostPacket = Time.realtimeSinceStartup;

                        // The box and saved preference take the actual host address, so the next
                        // launch tries it directly.
                        ipField = from.Address.ToString();
                        PlayerPrefs.SetString(PrefLastHost, ipField);
                        PlayerPrefs.Save();

                        if (!wasPaired) Vibrate(80);
                        break;
                    }
                    case MotionProtocol.PacketType.Ping:
                    {
                        // Layout after the header: a float at p, echoed back unchanged in the
                        // Pong, and a ushort round-trip time at p+4, so six bytes are needed.
                        if (!FromHost(from)) break;
                        if (data.Length < p + 6) break;
                        lastHostPacket = Time.realtimeSinceStartup;
                        ushort rtt = MotionProtocol.ReadUShort(data, p + 4);
                        // ushort.MaxValue marks "no measurement" and becomes -1, which hides the
                        // value in the status bar.
                        lastRttMs = (rtt == ushort.MaxValue) ? -1f : rtt;

                        int n2 = MotionProtocol.WriteHeader(sendBuf, MotionProtocol.PacketType.Pong);
                        n2 = MotionProtocol.PutFloat(sendBuf, n2, MotionProtocol.ReadFloat(data, p));
                        Send(n2, host);
                        break;
                    }
                    case MotionProtocol.PacketType.Haptic:
                        // Payload is a single ushort duration, read from right after the header.
                        if (!FromHost(from)) break;
                        if (data.Length < p + 2) break;
                        lastHostPacket = Time.realtimeSinceStartup;
                        Vibrate(MotionProtocol.ReadUShort(data, p));
                        break;
                    case MotionProtocol.PacketType.ScreenState:
                    {
                        // Malformed states are dropped without refreshing lastHostPacket.
                        if (!FromHost(from)) break;
                        PhoneScreenState st;
                        if (!MotionProtocol.TryReadScreenState(data, data.Length, out st)) break;
                        lastHostPacket = Time.realtimeSinceStartup;
                        OnScreenState(st);
                        break;
                    }
                    case MotionProtocol.PacketType.Bye:
                        // A Bye from any other address is ignored.
                        if (FromHost(from)) Disconnect();
                        break;
                }
            }
        }

        /// <summary>
        /// Identical repeated states return early, so each vibration fires once per change. A
        /// countdown of 3, 2, 1, 0 gives three short pulses and one longer one at zero.
        /// </summary>
        private void OnScreenState(PhoneScreenState st)
        {
            if (hasScreen && st.SameAs(screen)) return;

            // The first state after pairing counts as a screen change.
            bool changedScreen = !hasScreen || st.Screen != screen.Screen;

            if (st.Screen == PhoneScreen.Countdown &&
                (!hasScreen || screen.Countdown != st.Countdown))
            {
                Vibrate(st.Countdown == 0 ? 150 : 40);
            }
            // Fires once on entering GameOver, not on later score or best updates within it.
            if (st.Screen == PhoneScreen.GameOver && changedScreen) Vibrate(300);

            screen = st;
            hasScreen = true;
            if (changedScreen) screenChangedAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Matches on address only, because the host's source port may differ from HostPort.
        /// </summary>
        private bool FromHost(IPEndPoint from)
        {
            return host != null && from.Address.Equals(host.Address);
        }

        /// <summary>
        /// Any exception is swallowed and reported as false; only the motion send uses the result.
        /// </summary>
        private bool Send(int length, IPEndPoint ep)
        {
            try { udp.Send(sendBuf, length, ep); return true; }
            catch (System.Exception) { return false; }
        }

        private static string DeviceName()
        {
            string n = SystemInfo.deviceName;
            // Falls back to the model name when the device name is empty or the platform
            // placeholder.
            if (string.IsNullOrEmpty(n) || n == "<unknown>") n = SystemInfo.deviceModel;
            return n;
        }

        private void Vibrate(int ms)
        {
            Handheld.Vibrate();
        }

        // ================================================================ GUI

        private void MakeStyles()
        {
            // Styles are built lazily on the first OnGUI call, because GUI.skin can only be used
            // inside OnGUI.
            if (title != null) return;
            white = Texture2D.whiteTexture;
            title  = new GUIStyle(GUI.skin.label) { fontSize = 30, fontStyle = FontStyle.Bold,
                                                     alignment = TextAnchor.MiddleCenter, wordWrap = true };
            big    = new GUIStyle(GUI.skin.label) { fontSize = 20, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            huge   = new GUIStyle(GUI.skin.label) { fontSize = 160, fontStyle = FontStyle.Bold,
                                                     alignment = TextAnchor.MiddleCenter };
            small  = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            button = new GUIStyle(GUI.skin.button) { fontSize = 22, fontStyle = FontStyle.Bold, wordWrap = true, richText = true };
            bigButton = new GUIStyle(button) { fontSize = 34 };
            field = new GUIStyle(GUI.skin.textField) { fontSize = 20, alignment = TextAnchor.MiddleCenter };
            // Chained assignment gives all three label styles white text.
            title.normal.textColor = big.normal.textColor = huge.normal.textColor = Color.white;
            small.normal.textColor = new Color(1, 1, 1, 0.7f);
        }

        private void OnGUI()
        {
            MakeStyles();
            // Reference scale vs the runtime screen: bigger phones get more room (taller H), not bigger UI.
            float scale = Screen.width / W;
            H = Screen.height / scale;
            // Every Rect below is in 400-unit-wide logical coordinates, and this matrix scales
            // them to pixels.
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));

            string blocker = null, blockerDetail = null;
            // Checked in priority order; the first failing check is the only one shown.
            if (!DeviceSensors.InputHandlingOk)
            {
                blocker = "Set Active Input Handling to \"Both\"";
                blockerDetail = "Unity: Project Settings > Player (or menu MotionLink > Fix Input Handling)";
            }
            else if (!SystemInfo.supportsGyroscope)
            {
                blocker = "This phone has no gyroscope";
                blockerDetail = "Try another phone.";
            }
            else if (udp == null)
            {
                blocker = "Network unavailable";
                blockerDetail = socketError;
            }

            if (blocker != null) { DrawBlocker(blocker, blockerDetail); return; }

            if (host == null) { DrawSearching(); return; }

            // Without a received state, or for an unlisted screen value, the hub is shown.
            switch (hasScreen ? screen.Screen : PhoneScreen.Hub)
            {
                case PhoneScreen.Hub:        DrawHub();       break;
                case PhoneScreen.Loading:    DrawLoading();   break;
                case PhoneScreen.GameReady:  DrawGameReady(); break;
                case PhoneScreen.Countdown:  DrawCountdown(); break;
                case PhoneScreen.Playing:    DrawPlaying();   break;
                case PhoneScreen.GameOver:   DrawGameOver();  break;
                default:                     DrawHub();       break;
            }
        }

        private void DrawBlocker(string msg, string detail)
        {
            GUI.Label(new Rect(0, 24, W, 44), "MotionLink", title);
            DrawRect(new Rect(16, 90, 368, 110), Red);
            GUI.Label(new Rect(24, 96, 352, 40), msg, big);
            GUI.Label(new Rect(24, 136, 352, 60), detail, small);
        }

        private void DrawSearching()
        {
            float y = 24;
            GUI.Label(new Rect(0, y, W, 44), "MotionLink", title);
            y += 66;
            DrawRect(new Rect(16, y, 368, 96), Orange);
            // The dots cycle through 1 to 3 twice per second; for example, Time.time 1.2 gives
            // (int)2.4 = 2, 2 % 3 = 2, so three dots.
            GUI.Label(new Rect(24, y + 8, 352, 34), "Looking for the laptop" + new string('.', 1 + (int)(Time.time * 2) % 3), big);
            GUI.Label(new Rect(24, y + 44, 352, 48), "Phone and laptop must be on the same Wi-Fi or hotspot, and the laptop app must be open.", small);
            y += 116;

            DrawMotionMeter(y);

            // Anchored 130 units above the bottom, so it stays at the screen edge whatever H is.
            float fieldY = H - 130;
            GUI.Label(new Rect(16, fieldY, 368, 22), "Not finding it? Type the IP shown on the laptop:", small);
            // A 15-character limit fits the longest dotted IPv4 address.
            ipField = GUI.TextField(new Rect(16, fieldY + 28, 260, 52), ipField, 15, field);
            if (GUI.Button(new Rect(284, fieldY + 28, 100, 52), "Connect", button))
            {
                // Connect drops any current pairing and sends a Hello at once; the typed address
                // is reached through ipField in SendHello.
                Disconnect();
                nextHello = 0;                   // rehello immediately
                PlayerPrefs.SetString(PrefLastHost, ipField.Trim());
            }
        }

        /// <summary>Connection status bar shown once paired.</summary>
        private void DrawStatusBar()
        {
            DrawRect(new Rect(0, 0, W, 34), new Color(1, 1, 1, 0.06f));
            DrawRect(new Rect(14, 12, 10, 10), Green);
            string line = "Player " + (playerIndex + 1) + "  ·  " + hostName + "  ·  " + sendRate + "/s" +
                          (lastRttMs >= 0 ? "  ·  " + lastRttMs.ToString("0") + " ms" : "");
            if (DeviceSensors.UsingFallback) line += "  ·  backup sensors";
            var s = new GUIStyle(small) { alignment = TextAnchor.MiddleLeft };
            GUI.Label(new Rect(32, 0, W - 40, 34), line, s);
        }

        private void DrawHub()
        {
            DrawStatusBar();

            float y = 50;
            GUI.Label(new Rect(0, y, W, 44), "Main menu", title);
            y += 46;
            GUI.Label(new Rect(16, y, 368, 24), "Pick a game on the TV", small);
            y += 34;

            // D-pad centred in the space above the Back button, never over the header.
            float bs = 110, g = 10;
            float cx = W / 2f;
            // With bs 110 and g 10, the columns start at 25, 145 and 265, so the right column ends
            // at 375 inside the 400-wide space.
            float colL = cx - bs * 1.5f - g, colMid = cx - bs / 2f, colR = cx + bs / 2f + g;
            // Centres the middle row halfway up the area above the Back button, but never above y.
            // With H of 889, this gives (889-120)/2 - 165 - 10 = 209.5.
            float top = Mathf.Max(y, (H - 120) / 2f - bs * 1.5f - g);

            if (GUI.Button(new Rect(colMid, top, bs, bs), "▲", bigButton)) Press(MenuButton.Up);
            if (GUI.Button(new Rect(colL, top + bs + g, bs, bs), "◀", bigButton)) Press(MenuButton.Left);
            if (ColorButton(new Rect(colMid, top + bs + g, bs, bs), "OK", bigButton, Green)) Press(MenuButton.Ok);
            if (GUI.Button(new Rect(colR, top + bs + g, bs, bs), "▶", bigButton)) Press(MenuButton.Right);
            if (GUI.Button(new Rect(colMid, top + 2 * (bs + g), bs, bs), "▼", bigButton)) Press(MenuButton.Down);
            if (GUI.Button(new Rect(16, H - 100, 368, 80), "Back", button)) Press(MenuButton.Back);
        }

        private void DrawLoading()
        {
            DrawStatusBar();
            string name = string.IsNullOrEmpty(screen.GameName) ? "" : " " + screen.GameName;
            GUI.Label(new Rect(16, H / 2f - 60, 368, 60), "Loading" + name, title);
            // Same cycling dots as the searching page, but three times per second.
            GUI.Label(new Rect(16, H / 2f, 368, 40), new string('.', 1 + (int)(Time.time * 3) % 3), title);
        }

        private void DrawGameReady()
        {
            DrawStatusBar();
            float y = 56;
            GUI.Label(new Rect(0, y, W, 50), screen.GameName, title);
            y += 56;
            GUI.Label(new Rect(16, y, 368, 44), "Hold the phone like a racket, point it at the TV, then tap Start.", small);
            y += 60;

            if (ColorButton(new Rect(16, y, 368, 190), "START GAME", bigButton, Green)) Press(MenuButton.StartGame);
            y += 206;
            // Recenter is not a Press. It only bumps recenterCount, which rides in every later
            // motion packet and wraps at 255 as a byte.
            if (GUI.Button(new Rect(16, y, 368, 70), "Recenter\n<size=14>point at the TV, then tap</size>", button))
            {
                recenterCount++;
                Vibrate(30);
            }

            if (GUI.Button(new Rect(16, H - 96, 368, 76), "Back to menu", button)) Press(MenuButton.Back);
        }

        private void DrawCountdown()
        {
            DrawRect(new Rect(0, 0, W, H), Color.black);
            // Zero shows "GO!" in a smaller copy of the huge style, so the word fits the width.
            string t = screen.Countdown > 0 ? screen.Countdown.ToString() : "GO!";
            var style = screen.Countdown > 0 ? huge : new GUIStyle(huge) { fontSize = 100 };
            GUI.Label(new Rect(0, H / 2f - 120, W, 240), t, style);
            GUI.Label(new Rect(16, H / 2f + 130, 368, 30), "Get ready...", small);
        }

        private void DrawPlaying()
        {
            DrawRect(new Rect(0, 0, W, H), Color.black);
        }

        /// <summary>Score card shown when a game ends.</summary>
        private void DrawGameOver()
        {
            DrawStatusBar();
            float y = 60;
            GUI.Label(new Rect(0, y, W, 50), "Game over!", title);
            y += 60;
            GUI.Label(new Rect(0, y, W, 120), screen.Score.ToString(), new GUIStyle(huge) { fontSize = 100 });
            y += 120;

            GUI.Label(new Rect(0, y, W, 30), screen.Score == 1 ? "hit" : "hits", big);
            y += 34;
            // A tie with Best also shows "New best!", while a score of zero never does.
            bool newBest = screen.Score > 0 && screen.Score >= screen.Best;
            GUI.Label(new Rect(0, y, W, 30), newBest ? "New best!" : "Best: " + screen.Best, big);
            y += 50;

            // Ignore taps for a second after the screen appears, so a tap meant for the previous screen
            // does not land here.
            bool canReplay = Time.realtimeSinceStartup - screenChangedAt > 1f;
            // Disabling GUI greys out PLAY AGAIN. Back stays drawn as active but checks canReplay
            // itself before pressing.
            GUI.enabled = canReplay;
            if (ColorButton(new Rect(16, y, 368, 150), "PLAY AGAIN", bigButton, Green)) Press(MenuButton.StartGame);
            GUI.enabled = true;
            if (GUI.Button(new Rect(16, H - 96, 368, 76), "Back to menu", button) && canReplay) Press(MenuButton.Back);
        }

        private void DrawMotionMeter(float y)
        {
            // A rotation speed of 12 rad/s fills the bar; for example, 3 rad/s fills a quarter of
            // it.
            float level = Mathf.Clamp01(motionLevel / 12f);
            GUI.Label(new Rect(16, y, 368, 20), "Move the phone: this bar should move", small);
            DrawRect(new Rect(16, y + 24, 368, 10), new Color(1, 1, 1, 0.12f));
            DrawRect(new Rect(16, y + 24, 368 * level, 10), new Color(0.4f, 0.8f, 1f));
        }

        /// <summary>
        /// Restores the previous background colour, so the tint affects only this button.
        /// </summary>
        private bool ColorButton(Rect r, string text, GUIStyle style, Color c)
        {
            Color old = GUI.backgroundColor;
            GUI.backgroundColor = c;
            bool pressed = GUI.Button(r, text, style);
            GUI.backgroundColor = old;
            return pressed;
        }

        /// <summary>
        /// Tints the white texture through GUI.color and restores the colour afterwards.
        /// </summary>
        private void DrawRect(Rect r, Color c)
        {
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, white);
            GUI.color = old;
        }
    }

    /// <summary>
    /// Reads motion from the phone, in the sign convention the game wants.
    ///
    /// When the gyroscope attitude stays at identity or zero while the phone is clearly moving, the
    /// attitude is not real, so after half a second of that the rate gyro and accelerometer are fused
    /// here instead. As soon as a real attitude appears again, the fallback is switched off.
    /// </summary>
    public static class DeviceSensors
    {
        public static bool Supported
        {
            // Gates both motion sending and local sampling; without a gyroscope, no samples are
            // produced.
            get { return InputHandlingOk && SystemInfo.supportsGyroscope; }
        }

        /// <summary>
        /// Shown in the status bar as "backup sensors" while the fused attitude is in use.
        /// </summary>
        public static bool UsingFallback { get; private set; }

        public static void Enable()
        {
            if (!SystemInfo.supportsGyroscope) return;
            Input.gyro.enabled = true;
            // Asks for gyro updates at 60 Hz, matching the target frame rate.
            Input.gyro.updateInterval = 1f / 60f;
        }

        /// <summary>
        /// Fills only the attitude, rotation rate and user acceleration; the caller sets Seq,
        /// PhoneTime and any other fields.
        /// </summary>
        public static void Read(ref MotionSample s)
        {
            // Everything derives from one quaternion, so each must be computed once per frame or they drift.
            if (cachedFrame != Time.frameCount)
            {
                cachedFrame = Time.frameCount;
                Sample(out cAtt, out cRate, out cAccel);
            }
            s.Attitude = cAtt;
            s.RotationRate = cRate;
            s.UserAcceleration = cAccel;
        }

        private static void Sample(out Quaternion attUnity,
                                   out Vector3 rateWorld, out Vector3 accelWorld)
        {
            Gyroscope gyro = Input.gyro;             // read the API directly, not the caller's cache
            // Re-enables the gyro if it was switched off since Enable.
            if (!gyro.enabled) gyro.enabled = true;

            Quaternion q = gyro.attitude;
            Vector3 rateBody = gyro.rotationRateUnbiased;
            // An all-zero unbiased rate falls back to the raw rate.
            if (rateBody.sqrMagnitude < 1e-12f) rateBody = gyro.rotationRate;
            Vector3 linBody  = gyro.userAcceleration;

            Vector3 rawAccel = Input.acceleration;   // includes gravity
            float now = Time.realtimeSinceStartup;
            // Zero on the first sample, and clamped to 100 ms so a stall cannot make one fusion
            // step huge; a two-second gap counts as 0.1.
            float dt = lastTime < 0f ? 0f : Mathf.Clamp(now - lastTime, 0f, 0.1f);
            lastTime = now;

            // Any real attitude clears the dead timer, so the half second must be continuous.
            bool attitudeDead = IsIdentityOrZero(q);
            if (!attitudeDead)
            {
                deadAttitudeTime = 0f;
                // A working attitude showed up, so drop the fallback and rebuild the fusion the next
                // time attitude goes dead.
                if (UsingFallback)
                {
                    UsingFallback = false;
                    fusedInit = false;
                }
            }
            else if (rateBody.sqrMagnitude > 0.0025f || rawAccel.sqrMagnitude > 0.25f)
            {
                // The attitude does not change although the sensors report motion.
                deadAttitudeTime += dt;
            }

            // The fallback starts once attitude has stayed dead for more than half a second of
            // motion, and it persists until a real attitude appears.
            if (attitudeDead && deadAttitudeTime > 0.5f) UsingFallback = true;

            // In fallback mode, the fused attitude replaces the platform's one for everything
            // below.
            if (UsingFallback)
            {
                // Fuse gyro rate and accelerometer into an attitude of our own.
                q = Fuse(rateBody, rawAccel, dt);

                // Without a user acceleration reading, remove gravity as seen through the fused attitude.
                Vector3 gBody = Quaternion.Inverse(q) * new Vector3(0f, 0f, -1f);
                // Only when the platform reports effectively no user acceleration; gravity in the
                // body frame is then subtracted from the raw accelerometer.
                if (linBody.sqrMagnitude < 1e-10f) linBody = rawAccel - gBody;
            }

            // Both vectors are rotated into world space by the converted attitude, so their
            // magnitudes, such as the motion meter's rate, equal those in the body frame.
            attUnity = GyroToUnity(q);
            rateWorld = attUnity * new Vector3(-rateBody.x, -rateBody.y, rateBody.z);
            accelWorld = attUnity * new Vector3(linBody.x, linBody.y, -linBody.z);
        }

        // ---------------------------------------------------------------- backup sensors

        public static readonly bool InputHandlingOk = true;
        /// <summary>
        /// Fraction of tilt error removed per fused frame. At 60 fps, 0.98 to the 60th power is
        /// about 0.30, so roughly 70% of the error is gone after one second.
        /// </summary>
        public static float TiltCorrection = 0.02f;

        /// <summary>
        /// Persistent fused attitude, carried from frame to frame in the fallback.
        /// </summary>
        private static Quaternion fused = Quaternion.identity;
        /// <summary>
        /// Negative value marks "no previous sample" for the dt computation.
        /// </summary>
        private static float lastTime = -1f;
        /// <summary>
        /// Accumulates only while attitude is dead and motion is reported; when there is no motion,
        /// it holds its value without resetting.
        /// </summary>
        private static float deadAttitudeTime;

        /// <summary>
        /// False forces Fuse to re-seed from the accelerometer on its next call, skipping
        /// integration for that frame.
        /// </summary>
        private static bool fusedInit;

        /// <summary>
        /// The gyro rate sign is not the same on every device. It is learned from how gravity moves in the
        /// accelerometer while the phone turns: d(g)/dt = -rate x g in the body frame, so the agreement of
        /// the measured change of gravity with rate x g decides the sign.
        /// </summary>
        private static bool signKnown;
        /// <summary>
        /// Sum of cosines between predicted and measured gravity changes; its sign decides
        /// gyroSign.
        /// </summary>
        private static float signSum;
        private static int signSamples;
        /// <summary>
        /// Last unit accelerometer direction read near 1 g, used as the start point of the measured
        /// change.
        /// </summary>
        private static Vector3 prevDown;
        private static bool hasPrevDown;
        /// <summary>
        /// Multiplies every rate before integration; once signKnown is set, nothing in this class
        /// clears it.
        /// </summary>
        private static float gyroSign = 1f;
        /// <summary>
        /// Starts at -1, so the first Read always takes a fresh sample.
        /// </summary>
        private static int cachedFrame = -1;

        /// <summary>
        /// Per-frame copies of the last Sample results, returned by every Read within the same
        /// frame.
        /// </summary>
        private static Quaternion cAtt;
        private static Vector3 cRate, cAccel;

        /// <summary>
        /// Complementary filter over gyro rate and the accelerometer tilt correction.
        /// </summary>
        private static Quaternion Fuse(Vector3 rate, Vector3 rawAccel, float dt)
        {
            Vector3 down = new Vector3(0f, 0f, -1f);   // gravity direction when held flat, screen-up, in screen frame
            float mag = rawAccel.magnitude;

            // Seeds with the rotation that takes measured gravity onto down. Below 0.5 g there is
            // no usable direction, so identity is used.
            if (!fusedInit)
            {
                fused = mag > 0.5f ? Quaternion.FromToRotation(rawAccel / mag, down) : Quaternion.identity;
                fusedInit = true;
                return fused;
            }

            // Learn the gyro sign from gravity's own motion, whenever the phone has actually turned.
            if (mag > 0.85f && mag < 1.15f)
            {
                // Only readings within 15% of 1 g are taken as gravity, since larger or smaller
                // ones include hand acceleration.
                Vector3 su = rawAccel / mag;
                // Learning waits until the sign is still unknown, a previous direction exists,
                // time has advanced, and the phone turns faster than 0.8 rad/s.
                if (!signKnown && hasPrevDown && dt > 0f && rate.magnitude > 0.8f)
                {
                    // prevDown × rate equals -(rate × g), so this is the change in gravity
                    // predicted by the summary formula over dt.
                    Vector3 gc = Vector3.Cross(prevDown, rate) * dt;
                    Vector3 g = su - prevDown;
                    float denom = gc.magnitude * g.magnitude;
                    if (denom > 1e-6f)
                    {
                        // Adds the cosine between predicted and measured change, a value from -1
                        // to 1.
                        signSum += Vector3.Dot(gc, g) / denom;
                        signSamples++;
                        // Decides after at least 20 samples once the mean cosine exceeds 0.3 in
                        // size; a sum of 8 gives +0.4 and keeps the sign, and -7 gives -0.35 and
                        // flips it.
                        if (signSamples >= 20 && Mathf.Abs(signSum) / signSamples > 0.3f)
                        {
                            signKnown = true;
                            if (signSum < 0f)
                            {
                                gyroSign = -1f;
                                // Re-seed the filter so the attitude built with the wrong sign is dropped.
                                fusedInit = false;
                                prevDown = su;
                                // Returns the old attitude this frame; the next call re-seeds from
                                // the accelerometer.
                                return fused;
                            }
                        }
                    }
                }
                prevDown = su;
                hasPrevDown = true;
            }

            rate *= gyroSign;
            // Rotation angle in radians for this step; for example, 2 rad/s at 1/60 s is about
            // 0.033 rad, or 1.9 degrees.
            float a = rate.magnitude * dt;
            // Right-multiplying applies the step about the body-frame axis.
            if (a > 1e-6f) fused *= Quaternion.AngleAxis(a * Mathf.Rad2Deg, rate / rate.magnitude);

            // Steer the residual tilt back toward where gravity says "down" in the screen frame.
            if (mag > 0.85f && mag < 1.15f)
            {
                // Where down should appear in the body frame, given the current fused attitude.
                Vector3 gEstimated = Quaternion.Inverse(fused) * down;
                Quaternion c = Quaternion.FromToRotation(rawAccel / mag, gEstimated);
                // Moves only the TiltCorrection fraction of the way, so noise in the accelerometer
                // is smoothed out while the gyro carries fast motion.
                fused *= Quaternion.Slerp(Quaternion.identity, c, TiltCorrection);
            }
            // Renormalises to remove drift that builds up from repeated quaternion multiplication.
            float q = Mathf.Sqrt(fused.x * fused.x + fused.y * fused.y + fused.z * fused.z + fused.w * fused.w);
            if (q > 1e-6f) fused = new Quaternion(fused.x / q, fused.y / q, fused.z / q, fused.w / q);

            return fused;
        }

        private static bool IsIdentityOrZero(Quaternion q)
        {
            // The sum of absolute components is near zero only when every component is.
            float l1 = Mathf.Abs(q.x) + Mathf.Abs(q.y) + Mathf.Abs(q.z) + Mathf.Abs(q.w);
            // A gyroscope that delivers no attitude reports either all zeros or the identity.
            bool allZero = l1 < 1e-4f;
            bool isIdentity = Mathf.Abs(q.x) < 1e-4f && Mathf.Abs(q.y) < 1e-4f &&
                              Mathf.Abs(q.z) < 1e-4f && Mathf.Abs(q.w - 1f) < 1e-4f;
            return allZero || isIdentity;
        }

        // ---------------------------------------------------------------- gyro-sensor conversion

        /// <summary>Unity's gyro frame (x right, y up, z toward the viewer) into Unity's left-handed frame.</summary>
        public static Quaternion GyroToUnity(Quaternion q)
        {
            // Negating z and w flips the handedness of the attitude; the leading 90-degree turn
            // about x then re-bases it onto Unity's world axes.
            return Quaternion.Euler(90f, 0f, 0f) * new Quaternion(q.x, q.y, -q.z, -q.w);
        }
    }
}
