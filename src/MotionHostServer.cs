/*
 * Runs a UDP host for phone controllers: Awake builds a fixed array of player slots and binds the
 * socket, and each Update polls that non-blocking socket, handing Hello, Motion, Pong, MenuInput
 * and Bye packets to the slot whose endpoint matches the sender. A Hello, or a Motion packet from
 * an unknown endpoint, fills a slot through Join, which replies with Welcome and the current
 * screen state. Drop frees a slot on Bye or timeout and raises PlayerLeft. Every outgoing packet
 * is written into one shared buffer and sent right away, so each write-then-Send pair must finish
 * before the next packet is written. Events fire from Update, on Unity's main thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

namespace MotionLink
{
    /// <summary>
    /// Headless host: owns a UDP socket, tracks up to maxPlayers phones, fans out samples.
    /// Put one on a persistent object in the host scene; keep DontDestroyOnLoad so connected
    /// phones carry across scene loads.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class MotionHostServer : MonoBehaviour
    {
        /// <summary>
        /// Read only in Awake to size Players, so changing it afterwards does not change the slot
        /// count.
        /// </summary>
        [Range(1, 4)] public int maxPlayers = 2;
        [Tooltip("Shown on the phone after it connects. Empty = computer name.")]
        public string hostDisplayName = "";
        [Tooltip("Keep the server (and the connected phones) alive across scene loads.")]
        public bool dontDestroyOnLoad = true;

        /// <summary>
        /// Set by the first server to Awake; a later duplicate removes its own component, and
        /// OnDestroy clears this only if it still points at itself.
        /// </summary>
        public static MotionHostServer Instance { get; private set; }

        // Raised on the main thread for accepted samples.
        public event Action<int, MotionSample> Sample;
        /// <summary>
        /// Raised when a phone's recenter counter changes, at most once per 0.3 s per player.
        /// </summary>
        public event Action<int> RecenterRequested;
        /// <summary>
        /// Raised only when a slot goes from disconnected to connected, not when a phone sends
        /// Hello again for a slot it already holds.
        /// </summary>
        public event Action<int> PlayerJoined;
        public event Action<int> PlayerLeft;
        public event Action<int, MenuButton> MenuButtonPressed;

        /// <summary>
        /// Slots are created once in Awake and reused, never removed, so Connected rather than null
        /// tells whether a slot is in use; a slot's Index equals its array position.
        /// </summary>
        public Player[] Players { get; private set; }
        public PhoneScreenState CurrentPhoneScreen => phoneScreen;
        /// <summary>
        /// Null while the socket is open; holds a user-facing message after binding fails.
        /// </summary>
        public string SocketError { get; private set; }
        public string LocalIps { get; private set; }

        public class Player
        {
            public int Index;
            /// <summary>
            /// Kept after Drop, so HandleHello can give a phone returning from the same IP address
            /// its old slot.
            /// </summary>
            public IPEndPoint EndPoint;
            public bool Connected;
            public string Name = "";
            public float LastSeen;
            /// <summary>
            /// -1 means no measurement yet; later values are smoothed in Receive.
            /// </summary>
            public float RttMs = -1f;
            public uint LastSeq;
            public bool HasSeq;
            /// <summary>
            /// Last recenter counter seen; a change between two samples counts as one recenter
            /// press.
            /// </summary>
            public byte LastRecenter;
            public bool HasRecenter;
            public int PacketsPerSecond;
            /// <summary>
            /// Number of sequence numbers skipped since the last Join.
            /// </summary>
            public int Dropped;
            internal int countThisSecond;
            /// <summary>
            /// Press id of the last MenuInput acted on, so repeated packets carrying one press fire
            /// the event once.
            /// </summary>
            internal byte lastPressId;
            internal bool hasPress;
            /// <summary>
            /// Starts far in the past so the first recenter is never throttled.
            /// </summary>
            internal float lastRecenterRaised = -999f;
        }

        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // Removes only this component, not its GameObject.
                Destroy(this);
                return;
            }
            Instance = this;
            // DontDestroyOnLoad only works on root GameObjects, hence the parent check.
            if (dontDestroyOnLoad && transform.parent == null) DontDestroyOnLoad(gameObject);
            Application.runInBackground = true; // or we stop listening when another window is focused
            Players = new Player[maxPlayers];
            for (var i = 0; i < maxPlayers; i++) Players[i] = new Player { Index = i };
            if (string.IsNullOrEmpty(hostDisplayName))
            {
                // If the machine name cannot be read, a fixed name is used; the suffix tells an
                // Editor host from a built app.
                try { hostDisplayName = Environment.MachineName; } catch (Exception) { hostDisplayName = "Laptop"; }
                hostDisplayName += Application.isEditor ? " (Unity Editor)" : " (App)";
            }
            LocalIps = NetUtil.LocalIPv4String();
            Open();
        }

        void Open()
        {
            try
            {
                // Binds the fixed host port on all interfaces; throws SocketException if another
                // process already holds it.
                udp = new UdpClient(new IPEndPoint(IPAddress.Any, MotionProtocol.HostPort));
                udp.EnableBroadcast = true;
                // Non-blocking so Receive never stalls a frame; it checks Available before each
                // read.
                udp.Client.Blocking = false;
                // Windows: a closed UDP socket otherwise reports ICMP "port unreachable" as a
                // fatal error on the NEXT receive and stops delivering packets. Ignore them.
                try { udp.Client.IOControl(unchecked((int)0x9800000C), new byte[4], null); } catch (Exception) { }
                SocketError = null;
            }
            catch (SocketException se)
            {
                udp = null;
                // A port already in use gets its own message; any other socket error shows the raw
                // exception text.
                SocketError = se.SocketErrorCode == System.Net.Sockets.SocketError.AddressAlreadyInUse
                    ? "ANOTHER COPY OF THIS APP IS RUNNING and has the phone. " +
                      "Close MotionLinkHost.exe (Task Manager) or stop Play mode in Unity, then restart this one."
                    : "Network error: " + se.Message;
            }
        }

        void OnDestroy()
        {
            // A duplicate that destroyed itself in Awake must not close the live instance's
            // socket.
            if (Instance != this) return;
            if (udp != null)
            {
                // Each connected phone gets a Bye before the socket closes, so it learns at once
                // instead of waiting to time out.
                var n = MotionProtocol.WriteHeader(sendBuf, MotionProtocol.PacketType.Bye);
                foreach (var p in Players) if (p.Connected) Send(n, p.EndPoint);
                udp.Close();
                udp = null;
            }
            Instance = null;
        }

        float nextScreenResend;

        /// <summary>Tell every phone which screen to show (sent now + repeated every 250 ms until superseded).</summary>
        public void SetPhoneScreen(PhoneScreen screen, string gameName = null, int countdown = 0, int score = 0, int best = 0)
        {
            // A null gameName keeps the previous name; an empty string clears it.
            var next = new PhoneScreenState
            {
                Screen = screen,
                GameName = gameName ?? phoneScreen.GameName ?? "",
                Countdown = countdown,
                Score = score,
                Best = best
            };
            // An unchanged state is not sent again at once; the periodic resend still repeats it.
            if (next.SameAs(phoneScreen)) return;
            phoneScreen = next;
            BroadcastScreen();
        }

        void BroadcastScreen()
        {
            // Resetting the timer here means a fresh change also pushes back the next repeat by
            // 250 ms.
            nextScreenResend = Time.realtimeSinceStartup + 0.25f;
            var n = MotionProtocol.WriteScreenState(sendBuf, phoneScreen);
            foreach (var p in Players) if (p.Connected) Send(n, p.EndPoint);
        }

        public bool IsConnected(int index)
        {
            return Players != null && index >= 0 && index < Players.Length && Players[index].Connected;
        }
        public Player GetPlayer(int index)
        {
            return Players != null && index >= 0 && index < Players.Length ? Players[index] : null;
        }

        /// <summary>Little motor buzz on that player's phone.</summary>
        public void SendHaptic(int index, int ms)
        {
            if (!IsConnected(index)) return;
            var n = MotionProtocol.WriteHeader(sendBuf, MotionProtocol.PacketType.Haptic);
            // Duration is limited to 1–2000 ms before the ushort cast, e.g. 0 becomes 1 and 5000
            // becomes 2000.
            n = MotionProtocol.PutUShort(sendBuf, n, (ushort)Mathf.Clamp(ms, 1, 2000));
            Send(n, Players[index].EndPoint);
        }

        float nextPing;
        float nextIpRefresh;

        void Update()
        {
            var now = Time.realtimeSinceStartup;
            if (now >= nextIpRefresh)
            {
                LocalIps = NetUtil.LocalIPv4String();
                nextIpRefresh = now + 2f;
            }
            if (udp == null)
            {
                // Retries binding on frames whose count is a multiple of 120, about every 2 s at
                // 60 fps.
                if (Time.frameCount % 120 == 0) Open(); // keep trying (another instance may close)
                return;
            }
            // Runs before the timeout check so packets that arrived this frame refresh LastSeen
            // first.
            Receive(now);

            // Timeouts
            foreach (var p in Players)
                if (p.Connected && now - p.LastSeen > MotionProtocol.TimeoutSeconds) Drop(p);

            // Keep re-announcing the current screen
            if (now >= nextScreenResend) BroadcastScreen();

            // RTT probes + per-second rate counters
            if (now >= nextPing)
            {
                // Each ping carries the host's send time; Receive reads that float back from the
                // Pong to compute RTT.
                nextPing = now + 0.5f;
                foreach (var p in Players)
                {
                    if (!p.Connected) continue;
                    var n = MotionProtocol.WriteHeader(sendBuf, MotionProtocol.PacketType.Ping);
                    n = MotionProtocol.PutFloat(sendBuf, n, now);
                    // Tells the phone its current RTT: 0xFFFF when unknown, otherwise capped at
                    // 60000 so it fits a ushort; the cast truncates, e.g. 42.7 ms is sent as 42.
                    n = MotionProtocol.PutUShort(sendBuf, n, (ushort)(p.RttMs < 0 ? 0xFFFF : Mathf.Min(p.RttMs, 60000f)));
                    Send(n, p.EndPoint);
                }
            }
            rateTimer += Time.unscaledDeltaTime;
            if (rateTimer >= 1f)
            {
                // Resetting to zero drops the overshoot, so each count covers slightly more than
                // one second.
                rateTimer = 0f;
                foreach (var p in Players)
                {
                    p.PacketsPerSecond = p.countThisSecond;
                    p.countThisSecond = 0;
                }
            }
        }

        float rateTimer;

        /// <summary>
        /// Reads at most 2000 packets per frame so a flood cannot stall the frame.
        /// </summary>
        void Receive(float now)
        {
            // Burst-drain, capped per frame.
            for (var guard = 0; guard < 2000; guard++)
            {
                int avail;
                // An exception from Available ends this frame's draining; the next Update tries
                // again.
                try { avail = udp.Available; } catch (Exception) { break; }
                if (avail <= 0) break;

                var ep = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                // A failed read skips to the next iteration, so one bad datagram does not end the
                // drain.
                try { data = udp.Receive(ref ep); }
                catch (SocketException) { continue; } // e.g. ICMP unreachable echo — ignore
                if (!MotionProtocol.TryReadHeader(data, data.Length, out var type)) continue;

                switch (type)
                {
                    case MotionProtocol.PacketType.Hello:
                        HandleHello(ep, MotionProtocol.ReadName(data, data.Length, MotionProtocol.HeaderSize), now);
                        break;
                    case MotionProtocol.PacketType.Motion:
                        HandleMotion(ep, data, now);
                        break;
                    case MotionProtocol.PacketType.Pong:
                        var p = FindByEndPoint(ep);
                        // The length check guards the 4-byte float read that follows the header.
                        if (p != null && data.Length >= 7)
                        {
                            p.LastSeen = now;
                            var sent = MotionProtocol.ReadFloat(data, MotionProtocol.HeaderSize);
                            var rtt = (now - sent) * 1000f;
                            // RTTs outside 0–5000 ms are ignored; the first sample is taken as is,
                            // later ones move 30% toward the new value, e.g. 40 then 60 gives 46.
                            if (rtt >= 0f && rtt < 5000f) p.RttMs = p.RttMs < 0 ? rtt : Mathf.Lerp(p.RttMs, rtt, 0.3f);
                        }
                        break;
                    case MotionProtocol.PacketType.MenuInput:
                        // byte3 = button, byte4 = press id
                        p = FindByEndPoint(ep);
                        if (p != null && data.Length >= 5)
                        {
                            p.LastSeen = now; // a live clicker keeps the slot
                            var button = (MenuButton)data[3];
                            var pid = data[4];
                            // Only a new press id fires the event, so repeated sends of one press
                            // act once, while any different id counts as a new press.
                            if (!p.hasPress || pid != p.lastPressId)
                            {
                                p.lastPressId = pid;
                                p.hasPress = true;
                                MenuButtonPressed?.Invoke(p.Index, button);
                            }
                        }
                        break;
                    case MotionProtocol.PacketType.Bye:
                        p = FindByEndPoint(ep);
                        if (p != null) Drop(p);
                        break;
                }
            }
        }

        /// <summary>
        /// Matches by IP address only (any port), including a disconnected slot that still holds
        /// that address; otherwise takes the first free slot, and with none free the Hello is
        /// ignored.
        /// </summary>
        void HandleHello(IPEndPoint from, string name, float now)
        {
            // Reconnect from same IP reuses the slot
            Player target = null;
            foreach (var p in Players)
                if (p.EndPoint != null && p.EndPoint.Address.Equals(from.Address)) { target = p; break; }
            if (target == null)
                foreach (var p in Players)
                    if (!p.Connected) { target = p; break; }
            if (target == null) return; // Full

            Join(target, from, name, now);
        }

        void HandleMotion(IPEndPoint from, byte[] data, float now)
        {
            // Malformed motion packets are dropped before they can trigger an auto-join.
            if (!MotionProtocol.TryReadMotion(data, data.Length, out var sample)) return;
            var p = FindByEndPoint(from);
            if (p == null)
            {
                // Motion without Hello (reconnect race): auto-join on first sample.
                foreach (var q in Players)
                    if (!q.Connected) { p = q; break; }
                if (p == null) return;
                Join(p, from, "Phone", now);
            }
            p.LastSeen = now;
            p.countThisSecond++;

            if (p.HasSeq)
            {
                // The unsigned difference cast to int survives sequence wraparound; e.g. LastSeq
                // 10 then Seq 13 gives delta 3 and adds 2 to Dropped, Seq 10 again gives 0 and is
                // discarded, and a jump back of 1000 or more, such as 5000 to 1, is accepted as a
                // restart.
                var delta = (int)(sample.Seq - p.LastSeq);
                if (delta <= 0 && delta > -1000) return; // old/duplicate
                if (delta > 1) p.Dropped += delta - 1;
            }
            p.LastSeq = sample.Seq;
            p.HasSeq = true;

            // No event on the first sample after Join, since HasRecenter is false; a counter
            // change within 0.3 s of the last raised one is recorded without raising.
            if (p.HasRecenter && sample.RecenterCount != p.LastRecenter && now - p.lastRecenterRaised > 0.3f)
            {
                p.lastRecenterRaised = now;
                RecenterRequested?.Invoke(p.Index);
            }
            p.LastRecenter = sample.RecenterCount;
            p.HasRecenter = true;

            // Raised only after the sequence check, so old and duplicate samples never reach
            // listeners.
            Sample?.Invoke(p.Index, sample);
        }

        void Join(Player p, IPEndPoint from, string name, float now)
        {
            // Captured before Connected is set so a repeat Hello does not raise PlayerJoined
            // again.
            var wasConnected = p.Connected;
            p.EndPoint = from;
            p.Name = string.IsNullOrEmpty(name) ? "Phone" : name;
            p.Connected = true;
            p.LastSeen = now;
            p.HasSeq = false;
            p.HasRecenter = false;
            p.Dropped = 0;
            p.hasPress = false;

            var n = MotionProtocol.WriteHeader(sendBuf, MotionProtocol.PacketType.Welcome);
            // The Welcome payload is the slot index byte followed by the host display name.
            sendBuf[n++] = (byte)p.Index;
            n = MotionProtocol.WriteName(sendBuf, n, hostDisplayName);
            Send(n, from);
            // Sent right after Welcome so a new phone shows the current screen without waiting for
            // the next resend.
            var s = MotionProtocol.WriteScreenState(sendBuf, phoneScreen);
            Send(s, from);

            if (!wasConnected)
            {
                Debug.Log($"[MotionLink] Player {p.Index + 1} connected: {p.Name} ({from})");
                PlayerJoined?.Invoke(p.Index);
            }
        }

        void Drop(Player p)
        {
            // Returns at once for a slot that is already disconnected, so PlayerLeft fires once
            // per connection.
            if (!p.Connected) return;
            // EndPoint and Name stay set, which lets HandleHello recognise a returning phone.
            p.Connected = false;
            p.RttMs = -1f;
            p.PacketsPerSecond = 0;
            Debug.Log($"[MotionLink] Player {p.Index + 1} disconnected");
            PlayerLeft?.Invoke(p.Index);
        }

        /// <summary>
        /// Requires the full endpoint, address and port, and only searches connected slots.
        /// </summary>
        Player FindByEndPoint(IPEndPoint ep)
        {
            foreach (var p in Players)
                if (p.Connected && p.EndPoint != null && p.EndPoint.Equals(ep)) return p;
            return null;
        }

        void Send(int length, IPEndPoint ep)
        {
            if (udp == null || ep == null) return;
            // Send failures are swallowed so one unreachable phone does not interrupt the loop
            // over players.
            try { udp.Send(sendBuf, length, ep); }
            catch (Exception) { }
        }

        UdpClient udp;
        /// <summary>
        /// Shared by all packet writers; 128 bytes bounds every outgoing packet.
        /// </summary>
        readonly byte[] sendBuf = new byte[128];
        /// <summary>
        /// Phones are told to show the Hub screen until SetPhoneScreen changes it.
        /// </summary>
        PhoneScreenState phoneScreen = new PhoneScreenState { Screen = PhoneScreen.Hub, GameName = "" };
    }
}
