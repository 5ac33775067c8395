using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace MotionLink
{
    /// <summary>
    /// The phone as a tennis racket: a hand held out from one shoulder holds the racket, which
    /// turns with the phone. With mouse input the mouse stands in for the phone, so the rig can
    /// be tried out without one.
    ///
    /// Player / Racket / Handle are assigned per rig. If two followers control an overlapping
    /// racket or the same player, an old-style one (no Racket slot) turns itself off in favour
    /// of one that has its Racket slot set; any other overlap is reported as a conflict.
    /// </summary>
    [DefaultExecutionOrder(50)]
    public class RacketFollower : MonoBehaviour
    {
        [Tooltip("Empty = player 1's input.")]
        public MotionInputSource input;

        /// <summary>The player body to turn with (null = this object). Backwards compatible:
        /// an old prefab's reference saved under the old field name is read back.</summary>
        [Header("Objects")]
        [Tooltip("The player's body (e.g. a capsule). Empty = the object this component is on.")]
        [FormerlySerializedAs("character")] public Transform player;

        /// <summary>The racket model (null = this object, the old-style Racket Rig setup).</summary>
        [Tooltip("The racket model. Empty = the object this component is on (older 'Racket Rig' setups).")]
        public Transform racket;

        [Tooltip("Point on the racket where the hand holds it: an empty child of the racket on the grip. Empty = the racket's pivot.")]
        public Transform handle;

        [Tooltip("Your own arm object (stretched along its local Y). Empty = a simple cylinder is created.")]
        public Transform armVisual;

        [Header("Arm")]
        [Tooltip("Which shoulder holds the racket.")]
        public bool rightHanded = true;
        [Tooltip("Shoulder height as a fraction of the player's height (0 = feet, 1 = top of head).")]
        [Range(0.5f, 1f)] public float shoulderHeight = 0.8f;
        [Tooltip("How far out to the side the shoulder is, as a fraction of the player's radius.")]
        [Range(0f, 1.5f)] public float shoulderWidth = 1f;
        [Tooltip("0 = hand stays put and the racket only rotates. 1 = hand swings fully around the shoulder, like an arm.")]
        [Range(0f, 1f)] public float positionFollow = 1f;
        [Tooltip("Draw an arm from the shoulder to the hand.")]
        public bool showArm = true;
        public float armThickness = 0.09f;
        [Tooltip("The hand never goes below this world height (keeps the racket out of the floor).")]
        public float minHandHeight = 0.25f;

        [Header("Body turn on swings")]
        public bool turnBody = true;
        [Tooltip("rad/s. A swing starts when the phone turns faster than this (well below the hit threshold, so the turn starts early).")]
        public float swingStartSpeed = 3f;
        [Tooltip("rad/s. The swing has ended once the phone stays slower than this...")]
        public float swingEndSpeed = 1.5f;
        [Tooltip("...for this many seconds.")]
        public float swingEndDelay = 0.2f;
        [Tooltip("Forehand: the body turns this fraction of the racket's left/right angle...")]
        [Range(0f, 1.5f)] public float forehandTurn = 0.4f;
        [Tooltip("...up to this many degrees either way.")]
        public float maxForehandTurn = 35f;
        [Tooltip("Backhand: the body turns this multiple of the racket's angle, so the racket shoulder comes across...")]
        [Range(0f, 2.5f)] public float backhandTurn = 1f;
        [Tooltip("...up to this many degrees.")]
        public float maxBackhandTurn = 120f;
        [Tooltip("Degrees. A swing that starts with the racket this far toward the non-racket side is a backhand.")]
        public float backhandStartAngle = 10f;
        [Tooltip("Fastest the body turns during a swing (deg/s).")]
        public float turnSpeed = 900f;
        [Tooltip("How fast the body turns back to face the net after a swing (deg/s).")]
        public float returnSpeed = 260f;

        [Header("Feel")]
        [Tooltip("0 = raw (most responsive). Higher = smoother but laggier. Swing detection is never smoothed.")]
        [Range(0f, 0.9f)] public float smoothing = 0.15f;
        [Tooltip("Recenter automatically when a phone connects, so the racket starts in its editor pose.")]
        public bool recenterOnConnect = true;
        [Tooltip("Go back to the editor pose when no phone is connected.")]
        public bool returnToRestWhenIdle = true;

        /// <summary>Kept under its old public name for any other script that reads it.</summary>
        public Transform character => Player;

        /// <summary>Current body turn in degrees (0 = facing into the scene).</summary>
        public float BodyYaw { get; private set; }

        /// <summary>Racket's left/right aim, degrees; 0 = straight ahead, positive = to the player's right.</summary>
        public float Heading { get; private set; }

        public bool SwingInProgress { get; private set; }
        public bool SwingIsBackhand { get; private set; }

        static readonly Quaternion MouseRestAttitude = Quaternion.Euler(90f, 0f, 0f);

        Vector3 restHandLocal;
        Quaternion restRacketLocalRot;
        Quaternion restPlayerLocalRot;
        Vector3 handleInRacket;
        Vector3 smoothedHand;
        bool initialised;
        Quaternion refAttitude = Quaternion.identity;
        Renderer[] racketRenderers;
        bool createdArm;

        // motion state
        bool swingStartPending;
        float lastFastTime;
        float prevHeading;
        float headingVelocity;
        bool hasRef;
        bool wasActive;
        int samplesSinceActive;
        float activeSince;

        string staticProblem;
        string conflictProblem;

        Transform Player => player != null ? player : transform;
        public Transform PlayerObject => Player;

        bool Overlaps(RacketFollower other)
        {
            // Overlap means the same racket, one racket nested inside the other, or a shared
            // player body; any of these makes two followers write the same transforms each frame.
            Transform a = RacketT, b = other.RacketT;
            return a == b || a.IsChildOf(b) || b.IsChildOf(a) || Player == other.Player;
        }
        Transform RacketT => racket != null ? racket : transform;
        public Transform RacketObject => RacketT;

        public string Problem
        {
            get
            {
                if (input == null) return "Racket Follower has no motion input: drag the NetworkMotionInput into its Input slot.";
                if (RacketT == Player) return "Racket Follower: put the racket model in its Racket slot.";
                if (conflictProblem != null) return conflictProblem;
                if (staticProblem != null) return staticProblem;
                // A phone counts as silent only after 1.5 s with no samples since it last became
                // active, so a fresh connection isn't flagged before its first samples can arrive.
                if (input.IsConnected && !UsingMouse() && samplesSinceActive == 0 && Time.realtimeSinceStartup - activeSince > 1.5f)
                    return "Phone is connected but sends no motion data (0/s). Rebuild the phone app; check it isn't showing a red error.";
                return null;
            }
        }

        public string Status
        {
            get
            {
                if (input == null) return "no input";
                if (!input.IsConnected && !UsingMouse()) return "idle (no phone)";
                if (!hasRef) return "waiting for motion data";
                var s = (UsingMouse() ? "mouse" : "phone") + "  aim " + Heading.ToString("0") + "°  body " + BodyYaw.ToString("0") + "°";
                if (SwingInProgress) s += SwingIsBackhand ? "  BACKHAND" : "  FOREHAND";
                return s;
            }
        }

        void Awake()
        {
            Transform p = Player, r = RacketT;

            restPlayerLocalRot = p.localRotation;

            Vector3 handleW = HandleWorld();
            restHandLocal = p.InverseTransformPoint(handleW);
            // Stored relative to the player's world rotation, not its parent. LateUpdate rebuilds
            // the world rotation as playerRot * this.
            restRacketLocalRot = Quaternion.Inverse(p.rotation) * r.rotation;
            // In the racket's local (scaled) space. LateUpdate multiplies it by lossyScale and the
            // racket rotation to find where the grip sits in world space.
            handleInRacket = r.InverseTransformPoint(handleW);

            smoothedHand = handleW;
            racketRenderers = r.GetComponentsInChildren<Renderer>();
            initialised = true;
        }

        void Start()
        {
            if (input == null) input = MotionInputSource.Main;
            if (input == null)
            {
                Debug.LogError("[MotionLink] RacketFollower: no motion input in the scene.");
                return;
            }

            // Two followers on the same racket or player fight every frame. One with an explicit
            // Racket slot wins: an old-style follower (racket = its own object) turns itself off.
            // Two of the same kind are reported as a conflict.
            foreach (var other in FindObjectsByType<RacketFollower>(FindObjectsSortMode.None))
            {
                if (other == this || !other.isActiveAndEnabled || !Overlaps(other)) continue;
                // Precedence: an old-style follower yields to one with a Racket slot. A follower
                // with a Racket slot facing an old-style one does nothing, because the old one
                // turns itself off in its own Start. Every other pairing is a conflict, and each
                // of the two followers reports it.
                bool iAmOldStyle = racket == null, theyAreOldStyle = other.racket == null;
                if (iAmOldStyle && !theyAreOldStyle)
                {
                    Debug.LogWarning($"[MotionLink] Turned off the old Racket Follower on \"{name}\": the one on \"{other.name}\" controls the racket now. Remove this component (and move the racket out of this object) to tidy up.", this);
                    enabled = false;
                    return;
                }
                if (!(theyAreOldStyle && !iAmOldStyle))
                {
                    conflictProblem = $"Two Racket Followers control the same racket or player (\"{name}\" and \"{other.name}\"). Remove one: Hierarchy search t:RacketFollower.";
                    Debug.LogError($"[MotionLink] {conflictProblem}", this);
                }
            }

            input.Recentered += CaptureReference;
            input.SampleReceived += OnSample;

            // No arm when player and racket are the same object, since LateUpdate never moves the
            // racket then.
            if (showArm && armVisual == null && Player != RacketT)
                CreateArm();
        }

        void OnDisable()
        {
            // restPlayerLocalRot is only set once Awake has run.
            if (initialised && Player != RacketT)
                Player.localRotation = restPlayerLocalRot;
            BodyYaw = 0f;
            SwingInProgress = false;
            // state is kept: toggling the checkbox off/on keeps the racket exactly where it was
        }

        void OnDestroy()
        {
            // Only an arm this component created is destroyed. An arm assigned in the inspector is
            // left alone.
            if (createdArm && armVisual != null)
                Destroy(armVisual.gameObject);

            if (input == null) return;
            input.Recentered -= CaptureReference;
            input.SampleReceived -= OnSample;
        }

        // ---------------------------------------------------------------- motion

        void OnSample(MotionSample s)
        {
            // Counts samples since the last change between active and inactive. LateUpdate resets
            // it, and the phone is not followed until it reaches 3.
            samplesSinceActive++;
            float rot = s.RotationRate.magnitude;

            // Any sample above the end speed pushes back the end of the swing. See the
            // swingEndDelay check in UpdateSwingAndBody.
            if (rot > swingEndSpeed) lastFastTime = Time.realtimeSinceStartup;
            if (!SwingInProgress && rot > swingStartSpeed)
                swingStartPending = true;   // acted on in LateUpdate, where following gets checked
        }

        /// <summary>Make the current phone pose "centre": the racket points ahead, level.</summary>
        public void CaptureReference()
        {
            if (input == null) return;
            // In mouse mode the centre is a fixed attitude, not whatever the input reports at that
            // moment.
            refAttitude = UsingMouse() ? MouseRestAttitude : input.Attitude;
            hasRef = true;
            // Resetting prevHeading keeps the next heading delta from spanning the old reference.
            prevHeading = 0f;
            Heading = 0f;
        }

        bool UsingMouse()
        {
            var net = input as NetworkMotionInput;
            return net != null && net.UsingMouse;
        }

        void LateUpdate()
        {
            if (input == null) return;

            Transform p = Player, r = RacketT;
            if (r == p) return; // will spin the player out otherwise
            // Floored so the heading velocity (delta / dt) never divides by zero.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);

            bool active = input.IsConnected || UsingMouse();
            // Any connect or disconnect drops the reference and the sample count, so a
            // reconnecting phone is recentred and has to prove again that it sends data.
            if (active != wasActive)
            {
                hasRef = false;          // the next active frame captures a fresh reference
                samplesSinceActive = 0;
                activeSince = Time.realtimeSinceStartup;
                SwingInProgress = false; // a swing can't outlive the phone going dark
            }
            wasActive = active;

            // The phone counts only once it has reported a few motion samples (or a reference is
            // already set), so a connected but silent phone doesn't take over and strand the racket.
            bool hasData = UsingMouse() || samplesSinceActive >= 3;
            bool following = active && (hasRef || hasData);
            Vector3 shoulderLocal = ShoulderLocal();
            Quaternion targetRacketRot;
            Vector3 targetHand;

            if (!following)
            {
                // Without a return to rest the racket stays where it last was, but the arm is
                // still redrawn to match it.
                if (!returnToRestWhenIdle) { UpdateArm(); return; }
                targetHand = restHandLocal - shoulderLocal;
                targetRacketRot = restRacketLocalRot;
            }
            else
            {
                if (!hasRef)
                {
                    // Auto-captured pose is "level": that is the racket's neutral, not whatever
                    // tilt the model's rest pose happens to have.
                    if (recenterOnConnect && !UsingMouse()) input.Recenter(); // recenter fires CaptureReference
                    // Covers the cases where no recenter ran, which are mouse mode and
                    // recenterOnConnect off.
                    if (!hasRef) CaptureReference();
                }

                Quaternion phone = input.Attitude;
                // The phone's rotation since the reference pose. Applied on top of the rest
                // rotation, so the reference pose reproduces the editor pose.
                Quaternion rel = phone * Quaternion.Inverse(refAttitude);

                targetRacketRot = rel * restRacketLocalRot;
                UpdateHeading(rel, dt);

                // The hand swings around the shoulder as the phone's up axis turns; positionFollow
                // blends between "hand pinned" and "full arm".
                Quaternion armRot = Quaternion.FromToRotation(
                    refAttitude * Vector3.up, phone * Vector3.up);
                Vector3 armHand = restHandLocal - shoulderLocal;
                // Example: with positionFollow 0.5 the hand ends halfway between its rest offset
                // and the fully swung offset.
                targetHand = Vector3.Lerp(armHand, armRot * armHand, positionFollow);
            }

            UpdateSwingAndBody(following, dt);

            // Uses the rest rotation, not the turned body, so the hand offset and racket aim do
            // not swing with BodyYaw. Only the shoulder point (TransformPoint) follows the turn.
            Quaternion playerRot = (p.parent != null ? p.parent.rotation : Quaternion.identity) * restPlayerLocalRot;
            // The offset is in player-local units, so it is scaled by lossyScale before being
            // rotated into world space.
            Vector3 targetHandPos = p.TransformPoint(shoulderLocal) + (playerRot * Vector3.Scale(targetHand, p.lossyScale));
            Quaternion targetWorldRot = playerRot * targetRacketRot;
            // The floor clamp applies only while active, so the rest pose is restored exactly as
            // authored.
            if (active && targetHandPos.y < minHandHeight) targetHandPos.y = minHandHeight;

            // Frame-rate independent smoothing. With smoothing 0.15, one 60 fps frame gives t =
            // 0.85. One 30 fps frame gives t = 1 − 0.15² = 0.9775, the same as two 60 fps frames.
            float t = smoothing <= 0f ? 1f : 1f - Mathf.Pow(smoothing, Time.deltaTime * 60f);
            smoothedHand = Vector3.Lerp(smoothedHand, targetHandPos, t);

            Quaternion racketRot = Quaternion.Slerp(r.rotation, targetWorldRot, t);
            // Places the racket so that its handle point, not its pivot, lands on the smoothed
            // hand.
            Vector3 grip = racketRot * Vector3.Scale(handleInRacket, r.lossyScale);

            r.SetPositionAndRotation(smoothedHand - grip, racketRot);

            UpdateArm();
        }

        /// <summary>Left/right aim and its angular speed (deg/s) with the usual wrap-around guard.</summary>
        void UpdateHeading(Quaternion rel, float dt)
        {
            // The racket's long axis is local Z; project it (and, if pointing straight up, its
            // side axis) onto the floor plane to get the aim direction.
            Vector3 aim = rel * Vector3.forward;
            aim.y = 0f;
            // A squared length of 0.04 means a horizontal length of 0.2, i.e. the racket is within
            // about 11.5° of vertical. In that case the forward axis gives no usable aim.
            if (aim.sqrMagnitude < 0.04f)
            {
                Vector3 side = rel * Vector3.right;
                side.y = 0f;
                if (side.sqrMagnitude < 0.04f) return;   // dead vertical both ways: keep last aim
                // A −90° turn about Y maps the side axis onto the direction forward would have
                // pointed.
                aim = Quaternion.Euler(0f, -90f, 0f) * side;
            }
            float h = Vector3.SignedAngle(Vector3.forward, aim, Vector3.up);
            // Example: prev 170°, h −170° gives a delta of +20° rather than −340°.
            float delta = Mathf.DeltaAngle(prevHeading, h);   // no flip at 180°
            // Each frame moves the rate halfway to the new value, damping single-frame spikes.
            headingVelocity = Mathf.Lerp(headingVelocity, delta / dt, 0.5f);
            prevHeading = h;
            Heading = h;
        }

        /// <summary>
        /// Swing detection + body turn. A swing starts as soon as the phone turns faster than
        /// swingStartSpeed, so the body is already turning by the time the racket reaches the
        /// ball. It ends once the phone has stayed slower than swingEndSpeed for swingEndDelay,
        /// then the body eases back to neutral.
        /// </summary>
        void UpdateSwingAndBody(bool following, float dt)
        {
            float now = Time.realtimeSinceStartup;
            float sideSign = rightHanded ? 1f : -1f;
            float aim = sideSign * Heading;                 // positive = towards the racket shoulder
            float aimVel = sideSign * headingVelocity;      // same, deg/s

            if (following && swingStartPending && !SwingInProgress)
            {
                SwingInProgress = true;
                // Backhand = the racket starts out well on the non-racket side, or is still near
                // the middle while already moving toward the racket side, as a backhand does.
                SwingIsBackhand = aim < -backhandStartAngle || (aim < 20f && aimVel > 30f);
            }
            // Cleared every frame, so a fast sample that arrives while not following cannot start
            // a swing later.
            swingStartPending = false;

            if (SwingInProgress)
            {
                // Losing following ends the swing at once. Otherwise it ends once no sample has
                // exceeded swingEndSpeed for swingEndDelay.
                bool ended = !following || (now - lastFastTime) > swingEndDelay;
                if (ended) SwingInProgress = false;
            }

            float targetYaw = 0f;
            if (turnBody && following && SwingInProgress)
            {
                float mag = SwingIsBackhand
                    ? Mathf.Clamp(aim * backhandTurn, -maxBackhandTurn, maxForehandTurn * 0.5f)
                    : Mathf.Clamp(aim * forehandTurn, -maxForehandTurn, maxForehandTurn);
                // sideSign turns the racket-side value back into the player's own left/right.
                targetYaw = sideSign * mag;
            }

            float speed = SwingInProgress ? turnSpeed : returnSpeed;
            BodyYaw = Mathf.MoveTowards(BodyYaw, targetYaw, speed * dt);
            // Applied on top of the rest rotation, so a BodyYaw of 0 restores the authored facing.
            Player.localRotation = restPlayerLocalRot * Quaternion.Euler(0f, BodyYaw, 0f);
        }

        // ------------------------------------------------------------ arm + racket

        Vector3 HandleWorld()
        {
            return handle != null ? handle.position : RacketT.position;
        }

        /// <summary>The shoulder in the player's local space.</summary>
        Vector3 ShoulderLocal()
        {
            // From the player's collider (the body can be any object with one).
            Vector3 c = Vector3.zero;
            // Defaults used when the player has no CapsuleCollider.
            float height = 2f, radius = 0.5f;
            var col = Player.GetComponent<CapsuleCollider>();
            if (col != null) { c = col.center; height = col.height; radius = col.radius; }

            float side = rightHanded ? 1f : -1f;
            // Example: centre 0, height 2, radius 0.5, shoulderHeight 0.8, shoulderWidth 1 gives
            // (0.5, 0.6, 0) for a right-hander.
            return new Vector3(
                c.x + side * radius * shoulderWidth,
                c.y - height * 0.5f + height * shoulderHeight,
                c.z);
        }

        public Vector3 ShoulderWorld => Player.TransformPoint(ShoulderLocal());

        /// <summary>
        /// Outside play mode, or before Awake, the hand is the handle's current position.
        /// </summary>
        public Vector3 HandWorld => Application.isPlaying && initialised ? smoothedHand : HandleWorld();

        /// <summary>
        /// A simple stretched cylinder from shoulder to hand, made from the player's material
        /// so it looks like part of the character.
        /// </summary>
        void CreateArm()
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = "Arm (generated)";
            var col = go.GetComponent<Collider>();
            // The generated arm takes no part in physics.
            if (col != null) Destroy(col);

            var character = Player.GetComponent<Renderer>();
            var mine = go.GetComponent<Renderer>();
            if (character != null && mine != null) mine.sharedMaterial = character.sharedMaterial;

            armVisual = go.transform;
            createdArm = true;
        }

        void UpdateArm()
        {
            if (armVisual == null) return;
            if (armVisual.gameObject.activeSelf != showArm)
                armVisual.gameObject.SetActive(showArm);
            if (!showArm) return;

            Vector3 a = ShoulderWorld, b = HandWorld;
            Vector3 axis = b - a;
            float len = axis.magnitude;
            // Skipped when shoulder and hand coincide, since axis / len would divide by zero.
            if (len < 0.001f) return;

            armVisual.SetPositionAndRotation((a + b) * 0.5f, Quaternion.FromToRotation(Vector3.up, axis / len));
            // The cylinder primitive is 2 units tall along Y, so a Y scale of len × 0.5 spans
            // exactly shoulder to hand.
            armVisual.localScale = new Vector3(armThickness, len * 0.5f, armThickness);
        }

        public Vector3 RestWorldPosition
        {
            get
            {
                if (!initialised) return HandleWorld();
                Transform p = Player;
                Quaternion rot = (p.parent != null ? p.parent.rotation : Quaternion.identity) * restPlayerLocalRot;
                // restHandLocal was taken from the player's origin, not the shoulder, so it is
                // added to p.position.
                return p.position + (rot * Vector3.Scale(restHandLocal, p.lossyScale));
            }
        }

        /// <summary>Centre of whatever renderers the racket model has (for the debug wire).</summary>
        public Vector3 RacketCenter
        {
            get
            {
                if (racketRenderers == null || racketRenderers.Length == 0) return RacketT.position;
                Vector3 sum = Vector3.zero;
                int n = 0;
                foreach (var r in racketRenderers)
                    if (r != null) { sum += r.bounds.center; n++; }
                // Destroyed renderers are skipped. If none are left, the racket's position is
                // used.
                return n > 0 ? sum / n : RacketT.position;
            }
        }

        void OnDrawGizmosSelected()
        {
            var shoulder = ShoulderWorld;
            var hand = HandWorld;
            Gizmos.color = new Color(1f, 0.6f, 0.1f);
            Gizmos.DrawWireSphere(shoulder, 0.06f);
            Gizmos.DrawLine(shoulder, hand);
            Gizmos.color = Color.yellow;
            Gizmos.DrawSphere(hand, 0.035f);
        }
    }
}
