/*
 * Turns host-server events into motion samples for one player slot: Start subscribes to the
 * server's Sample and RecenterRequested events, and only samples for ActiveIndex are published.
 * Each Update recomputes ActiveIndex, letting slot 0 follow the lowest-indexed connected phone
 * while its own slot is empty, and, when the mouse fallback is allowed and no phone is active,
 * builds a synthetic sample from the mouse. The server must exist by Start, since Instance is read
 * there only once.
 */
using UnityEngine;

namespace MotionLink
{
    /// <summary>
    /// Feeds motion samples from the phone in the given player slot, with mouse fallback
    /// only for player 1 when no phone is connected.
    ///
    /// Player assignment: if the only connected phone joined as player 2, slot 1 still
    /// follows it (useAnyPhoneIfSlotEmpty).
    /// </summary>
    public class NetworkMotionInput : MotionInputSource
    {
        [Range(0, 3)] public int playerIndex;
        [Tooltip("Player 1 only: if no phone is in this slot but another phone is connected (e.g. yours joined as P2), follow that phone instead of the mouse.")]
        public bool useAnyPhoneIfSlotEmpty = true;

        [Tooltip("When no phone is connected: mouse aims the racket, left click swings.")]
        public bool mouseFallback = true;
        [Tooltip("Mouse fallback only in the Unity Editor, never in the built laptop app (so a bumped touchpad can't move the racket in a demo).")]
        public bool mouseOnlyInEditor = true;

        public bool UsingMouse { get; private set; }
        public int ActiveIndex { get; private set; }

        /// <summary>
        /// Checks ActiveIndex, which can differ from playerIndex when slot 0 follows another phone.
        /// </summary>
        public override bool IsConnected => server != null && ActiveIndex >= 0 && server.IsConnected(ActiveIndex);

        MotionHostServer server;
        uint mouseSeq;
        Quaternion prevMouseAtt = Quaternion.identity;

        void Awake()
        {
            // Set here so ActiveIndex is valid before the first Update runs.
            ActiveIndex = playerIndex;
        }

        void Start()
        {
            server = MotionHostServer.Instance;
            if (server == null)
            {
                Debug.LogError("[MotionLink] NetworkMotionInput needs a MotionHostServer in the scene.");
                return;
            }
            server.Sample += OnSample;
            server.RecenterRequested += OnRecenter;
        }

        /// <summary>
        /// Unsubscribes because the server can outlive this component across scene loads.
        /// </summary>
        void OnDestroy()
        {
            if (server != null)
            {
                server.Sample -= OnSample;
                server.RecenterRequested -= OnRecenter;
            }
        }

        void OnSample(int index, MotionSample s)
        {
            if (index != ActiveIndex) return;
            // A real phone sample switches the source away from the mouse at once.
            UsingMouse = false;
            Publish(s);
        }

        void OnRecenter(int index)
        {
            if (index == ActiveIndex) Recenter();
        }

        int ChooseIndex()
        {
            if (server == null) return playerIndex;
            if (server.IsConnected(playerIndex)) return playerIndex;
            if (playerIndex == 0 && useAnyPhoneIfSlotEmpty)
                foreach (var p in server.Players)
                    if (p.Connected) return p.Index;
            return playerIndex;
        }

        void Update()
        {
            ActiveIndex = ChooseIndex();
            var was = UsingMouse;
            // The mouse fallback applies only to player index 0, and in a built app only when
            // mouseOnlyInEditor is off.
            var mouseAllowed = mouseFallback && playerIndex == 0 && (Application.isEditor || !mouseOnlyInEditor);
            UsingMouse = mouseAllowed && !IsConnected;
            if (!UsingMouse) return;

            var p = InputCompat.MousePosition;
            // Maps the cursor to yaw −50° to +50° across the width and pitch +40° to −40° bottom
            // to top; the screen centre gives 0, and Max(1, …) avoids division by zero.
            var yaw = (p.x / Mathf.Max(1, Screen.width) - 0.5f) * 100f;
            var pitch = -(p.y / Mathf.Max(1, Screen.height) - 0.5f) * 80f;
            var att = Quaternion.Euler(pitch, yaw, 0f) * Quaternion.Euler(90f, 0f, 0f);
            if (!was) prevMouseAtt = att; // first frame after switching: zero the rate
            var dt = Mathf.Max(Time.unscaledDeltaTime, 0.0001f);
            // The rotation since last frame gives angular velocity: axis times angle in radians
            // over dt, with dt kept above zero.
            var delta = att * Quaternion.Inverse(prevMouseAtt);
            delta.ToAngleAxis(out var ang, out var axis);
            // Converts angles above 180° to the equivalent negative angle so the rate takes the
            // shorter direction.
            if (ang > 180f) ang -= 360f;
            // With no rotation the axis comes out NaN, so the rate is set to zero instead.
            var rate = float.IsNaN(axis.x) ? Vector3.zero : axis * (ang * Mathf.Deg2Rad / dt);
            prevMouseAtt = att;
            if (InputCompat.MouseDown(0)) rate += Vector3.up * 14f; // "swing" kick

            var s = new MotionSample
            {
                Seq = ++mouseSeq,
                PhoneTime = Time.realtimeSinceStartup,
                Attitude = att,
                RotationRate = rate,
                UserAcceleration = Vector3.zero,
                Buttons = (byte)(InputCompat.MouseHeld(1) ? 1 : 0)
            };
            Publish(s);
        }
    }
}
