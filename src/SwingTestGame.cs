using UnityEngine;

namespace MotionLink
{
    /// <summary>
    /// A tennis game you swing INTO — the racket crosses the screen and the body is visible.
    /// The ball is served toward the player and arrives just in front of the body, left or right,
    /// so the racket meets it right in front of you. Land a swing in the window to send it back.
    ///
    /// Built bare: no buttons, panels or styles from code. It only exposes state and messages.
    /// The ball is a stand-in sphere created at runtime so you can test before your own model
    /// is wired up — assign your own ball and racket to replace it.
    /// </summary>
    public class SwingTestGame : MonoBehaviour
    {
        public NetworkMotionInput input;
        public SwingDetector detector;

        [Header("Scene objects")]
        [Tooltip("The racket rig. Balls aim at it when Ball Target is empty.")]
        public RacketFollower racket;

        [Tooltip("Where balls arrive. Empty = just in front of the racket.")]
        public Transform ballTarget;

        [Tooltip("Where balls are served from. Empty = 15 m in front of the target, toward the camera's view.")]
        public Transform ballSpawn;

        [Tooltip("Your ball. Empty = a yellow sphere is created.")]
        public Transform ball;

        [Tooltip("Ball radius in metres, for bouncing off the floor.")]
        public float ballRadius = 0.11f;

        [Tooltip("World height of the court surface.")]
        public float floorHeight = 0f;

        [Header("Game")]
        [Tooltip("Shown on the phone and TV.")]
        public string gameName = "Tennis";
        public float countdownSeconds = 3f;

        [Header("Difficulty: speeds up with every hit")]
        [Tooltip("Seconds for the first ball to reach you.")]
        public float startTravelTime = 1.8f;
        [Tooltip("Fastest it gets.")]
        public float minTravelTime = 0.75f;
        [Tooltip("Each hit multiplies travel time by this (0.94 = 6% faster per hit).")]
        [Range(0.8f, 1f)]
        public float travelTimeFactor = 0.94f;

        [Tooltip("Wait before the first serve.")]
        public float startPause = 1.4f;
        [Tooltip("Shortest wait between balls.")]
        public float minPause = 0.35f;
        [Range(0.7f, 1f)]
        public float pauseFactor = 0.9f;

        [Header("Feel")]
        [Tooltip("Seconds either side of the perfect moment that still count as a hit. Generous for kids.")]
        public float hitWindow = 0.20f;
        [Tooltip("Random sideways spread of where serves start from, in metres.")]
        public float serveSpread = 1.0f;
        public int hapticOnHitMs = 50;

        [Header("Left / right balls")]
        [Tooltip("How far to the left or right of the body each ball arrives, in metres.")]
        public float sideOffset = 0.7f;
        [Tooltip("The racket must be on the ball's side of the body when you swing (forehand vs backhand).")]
        public bool requireCorrectSide = true;
        [Tooltip("Metres the racket may be on the wrong side and still count. Bigger = more forgiving.")]
        public float sideTolerance = 0.10f;
        [Tooltip("Never more than this many balls in a row to the same side.")]
        [Range(1, 5)] public int maxSameSideInARow = 2;

        private const string BestKey = "MotionLink.Tennis.Best";
        private static readonly Color BallColor = new Color(0.85f, 1f, 0.2f);
        private static readonly Color BallHotColor = new Color(1f, 0.55f, 0.1f);

        public TennisState State { get; private set; } = TennisState.Ready;
        public int Score { get; private set; }
        public int Best { get; private set; }
        public bool NewBest { get; private set; }
        public int CountdownValue { get; private set; }
        public float CurrentTravelTime => travelTime;
        /// <summary>-1 ball travelling to your left, +1 to your right, 0 none. For the hint overlay.</summary>
        public int IncomingSide => ballState == BallState.Incoming ? side : 0;
        /// <summary>How far to one side the racket currently is, in metres, along the court axis. 0 = none.</summary>
        public float RacketSideOffset => RacketSide();
        /// <summary>The stand-in character to draw over the video.</summary>
        public Transform Character => racket != null ? racket.character : null;
        // ---- overlay state ----
        public string Message { get; private set; }
        public float MessageAge { get; private set; }
        public float FlashAge { get; private set; }
        public Color FlashColor { get; private set; }

        enum BallState { None, Incoming, Returning }
        BallState ballState = BallState.None;
        Renderer ballRenderer;
        MotionHostServer server;

        Vector3 hitPoint, spawnPoint, returnVelocity;
        float t, travelTime, waitTimer, pause;
        int side = 1;                 // which side the current ball comes from
        int lastSide, sameSideCount;
        float countdownLeft;
        bool lateSaid, wrongSide;

        void Start()
        {
            if (input == null) input = GetComponent<NetworkMotionInput>();
            if (detector == null) detector = GetComponent<SwingDetector>();
            if (racket == null) racket = FindAnyObjectByType<RacketFollower>();
            if (detector != null) detector.Swing += OnSwing;
            server = MotionHostServer.Instance;
            if (server != null) server.MenuButtonPressed += OnPhoneButton;

            if (ball == null)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                go.name = "Ball (stand-in)";
                var c = go.GetComponent<Collider>();
                if (c != null) Destroy(c);
                // A unit sphere has a diameter of 1, so scaling by twice the radius matches
                // ballRadius.
                go.transform.localScale = Vector3.one * ballRadius * 2f;
                ballRenderer = go.GetComponent<Renderer>();
                SetColor(ballRenderer, BallColor);
                ball = go.transform;
            }
            // The ball stays hidden until the first serve.
            ball.gameObject.SetActive(false);

            Best = PlayerPrefs.GetInt(BestKey, 0);
            travelTime = startTravelTime;
            // The overlays start as long-expired, so nothing flashes at load.
            FlashAge = 99f;
            MessageAge = 99f;
            SetState(TennisState.Ready);
        }

        void OnDestroy()
        {
            // Unsubscribes the handlers added in Start, so destroyed games get no more swing or
            // button callbacks.
            if (detector != null) detector.Swing -= OnSwing;
            if (server != null) server.MenuButtonPressed -= OnPhoneButton;
        }

        void OnPhoneButton(int player, MenuButton b)
        {
            // Phone buttons are ignored during countdown and play, so a stray press can't restart
            // or leave mid-game.
            if (State != TennisState.Ready && State != TennisState.GameOver) return;
            if (b == MenuButton.StartGame || b == MenuButton.Ok) StartGame();
            else if (b == MenuButton.Back) BackToHub();
        }

        // ---- game flow ----

        void StartGame()
        {
            // Recentering at each start makes the current phone pose the new neutral. It is
            // skipped when the mouse stands in for the phone.
            if (input != null && !input.UsingMouse) input.Recenter();
            Score = 0;
            NewBest = false;
            travelTime = startTravelTime;
            pause = startPause;
            countdownLeft = countdownSeconds;
            CountdownValue = Mathf.CeilToInt(countdownLeft);
            HideBall();
            Message = null;                 // nothing over the video before play
            SetState(TennisState.Countdown);
        }

        void BeginPlay()
        {
            ballState = BallState.None;
            waitTimer = 0f;
            Say("GO!");
            SetState(TennisState.Playing);
        }

        void EndGame()
        {
            if (Score > Best)
            {
                Best = Score;
                NewBest = true;
                PlayerPrefs.SetInt(BestKey, Best);
                PlayerPrefs.Save();
            }
            if (!wrongSide) Say("Missed!");
            SetState(TennisState.GameOver);
        }

        void BackToHub()
        {
            HideBall();
            if (!GameLauncher.ReturnToHub())
                SetState(TennisState.Ready);        // not launched from the hub - just reset
        }

        void SetState(TennisState s)
        {
            State = s;
            PushPhoneScreen();
        }

        void PushPhoneScreen()
        {
            if (server == null) return;
            var scr = State switch
            {
                TennisState.Countdown => PhoneScreen.Countdown,
                TennisState.Playing => PhoneScreen.Playing,
                TennisState.GameOver => PhoneScreen.GameOver,
                _ => PhoneScreen.GameReady,
            };
            server.SetPhoneScreen(scr, gameName, CountdownValue, Score, Best);
        }

        // ---- main loop ----

        void Update()
        {
            float dt = Time.deltaTime;
            MessageAge += dt;
            FlashAge += dt;

            // Space starts a game only from Ready or GameOver, the same rule the phone button
            // follows. Escape works in any state.
            if (InputCompat.KeyDown(KeyCode.Space) && (State == TennisState.Ready || State == TennisState.GameOver)) StartGame();
            if (InputCompat.KeyDown(KeyCode.Escape)) BackToHub();

            switch (State)
            {
                case TennisState.Countdown:
                    countdownLeft -= dt;
                    // CeilToInt shows 3 while 2.3 s remain. Max keeps the number from going
                    // negative. The phone is only updated when the number changes, not every
                    // frame.
                    int shown = Mathf.Max(0, Mathf.CeilToInt(countdownLeft));
                    if (shown != CountdownValue) { CountdownValue = shown; PushPhoneScreen(); }
                    if (countdownLeft <= 0f) BeginPlay();
                    break;
                case TennisState.Playing:
                    UpdateBall(dt);
                    break;
                case TennisState.GameOver:
                    // After the game ends, a ball still in flight finishes its path. In the None
                    // state it never serves again, because UpdateBall checks for Playing.
                    if (ballState == BallState.Incoming || ballState == BallState.Returning)
                        UpdateBall(dt);
                    break;
            }
        }

        void UpdateBall(float dt)
        {
            switch (ballState)
            {
                case BallState.None:
                    if (State == TennisState.Playing)
                    {
                        waitTimer += dt;
                        if (waitTimer >= pause) Serve();
                    }
                    break;

                case BallState.Incoming:
                    t += dt;
                    ball.position = IncomingPosition(t);
                    SetColor(ballRenderer, InWindow() ? BallHotColor : BallColor);

                    // The game ends 0.05 s after the hit window closes, so a swing right on the
                    // window's edge is still judged before the miss. With a 1.8 s travel time and
                    // a 0.20 s window, the game ends after 2.05 s.
                    if (State == TennisState.Playing && t > travelTime + hitWindow + 0.05f)
                        EndGame();                              // let it pass without swinging: the game ends
                    // The ball stays visible for 0.8 s past arrival. In GameOver, Update keeps
                    // moving it, so it flies past before disappearing.
                    if (t > travelTime + 0.8f) HideBall();
                    break;

                case BallState.Returning:
                    t += dt;
                    returnVelocity += Physics.gravity * dt;
                    ball.position += returnVelocity * dt;

                    // bounce on the floor so it doesn't just fall through the world on the TV
                    float floorY = floorHeight + ballRadius;
                    // The bounce only triggers while moving down. Once lifted to the floor, the
                    // ball can't bounce again in the same frame. Each bounce keeps 55% of the
                    // vertical speed and 80% of the horizontal speed.
                    if (ball.position.y < floorY && returnVelocity.y < 0f)
                    {
                        ball.position = new Vector3(ball.position.x, floorY, ball.position.z);
                        returnVelocity = new Vector3(returnVelocity.x * 0.8f, -returnVelocity.y * 0.55f, returnVelocity.z * 0.8f);
                    }
                    // A return is shown for 1 s. Resetting waitTimer makes the pause before the
                    // next serve count from when the ball is hidden.
                    if (t > 1.0f) { HideBall(); waitTimer = 0f; }
                    break;
            }
        }

        void Serve()
        {
            // Random sides, never more than maxSameSideInARow to the same side
            side = Random.value < 0.5f ? -1 : 1;
            // With maxSameSideInARow = 2, two balls to the left force the third to the right.
            if (side == lastSide && sameSideCount >= maxSameSideInARow) side = -side;
            // lastSide starts at 0, so the first serve always starts the count at 1.
            sameSideCount = side == lastSide ? sameSideCount + 1 : 1;
            lastSide = side;
            wrongSide = false;

            hitPoint = CurrentTarget(side);
            Vector3 axis = ServeAxis();
            Vector3 lateral = Vector3.Cross(Vector3.up, axis);

            spawnPoint = ballSpawn != null
                ? ballSpawn.position
                : hitPoint + axis * 15f + Vector3.up * 0.1f;
            // The sideways spread is applied to an assigned Ball Spawn too, not only to the
            // default one.
            spawnPoint += lateral * Random.Range(-serveSpread, serveSpread);

            t = 0f;
            lateSaid = false;
            ballState = BallState.Incoming;
            ball.gameObject.SetActive(true);
            ball.position = spawnPoint;
        }

        void HideBall()
        {
            if (ball != null) ball.gameObject.SetActive(false);
            ballState = BallState.None;
        }

        Vector3 IncomingPosition(float time)
        {
            float n = time / travelTime;
            Vector3 p = Vector3.LerpUnclamped(spawnPoint, hitPoint, n);
            // Lob height is 6.4·n·(1−n): zero at spawn and at arrival, so the ball still lands
            // exactly on hitPoint, and it peaks 1.6 m above the straight line at n = 0.5.
            p.y += 6.4f * n * (1f - n);                         // a gentle lob in transit
            // Past arrival (n > 1) the parabola goes negative and would sink the ball, so it is
            // held at floor level while it rolls on.
            if (n > 1f) p.y = Mathf.Max(floorHeight + ballRadius, p.y);
            return p;
        }

        bool InWindow() => ballState == BallState.Incoming && Mathf.Abs(t - travelTime) <= hitWindow;

        void OnSwing(SwingEvent e)
        {
            FlashAge = 0f;
            FlashColor = e.Kind == SwingKind.Punch ? new Color(1f, 0.4f, 0.3f) : new Color(0.3f, 0.75f, 1f);

            if (State != TennisState.Playing || ballState != BallState.Incoming || wrongSide) return;

            float rel = t - travelTime;
            // A swing in time but on the wrong side scores nothing and leaves the ball Incoming,
            // so the timeout above ends the game. wrongSide ignores any later swing at this ball
            // and keeps EndGame from replacing this message with "Missed!".
            if (Mathf.Abs(rel) <= hitWindow && requireCorrectSide && !RacketOnSide(side))
            {
                // You swung at the right moment but on the wrong side - that's the whole point of the game
                wrongSide = true;            // the game ends; say WHY, not "missed"
                // Blocks a later "Too late!" from overwriting the wrong-side message for this
                // ball.
                lateSaid = true;
                Say(side < 0 ? "Other side! Ball on the left" : "Other side! Ball on the right");
                return;
            }

            if (Mathf.Abs(rel) <= hitWindow)
            {
                Score++;
                PushPhoneScreen();

                float power = 0.5f + e.Strength01;
                // Early swings (rel < 0) push the return one way along the lateral axis and late
                // swings push it the other way. rel = −0.1 s with a 0.20 s window gives 0.5 × 4 =
                // 2 m/s sideways.
                float aim = Mathf.Clamp(-rel / hitWindow, -1f, 1f) * 4f;
                Vector3 axis = ServeAxis();
                Vector3 lateral = Vector3.Cross(Vector3.up, axis);

                // The axis points from the target toward the spawn, so the return flies back
                // toward the server. Strength01 = 0.5 gives power 1: 22 m/s out and 5.5 m/s up.
                returnVelocity = axis * (14f + 8f * power) + Vector3.up * (3.5f + 2f * power) + lateral * aim;
                ballState = BallState.Returning;
                t = 0f;

                // At 0.94 per hit, 1.8 s becomes 1.692 s after one hit and reaches the 0.75 s
                // floor on the 15th hit.
                travelTime = Mathf.Max(minTravelTime, travelTime * travelTimeFactor);
                // At 0.9 per hit, a 1.4 s pause reaches the 0.35 s floor on the 14th hit.
                pause = Mathf.Max(minPause, pause * pauseFactor);

                // With a 0.20 s window, "PERFECT!" needs the swing within 0.07 s of arrival.
                Say(Mathf.Abs(rel) < hitWindow * 0.35f ? "PERFECT!" : (e.Strength01 > 0.6f ? "Smash!" : "Nice hit!"));

                if (server != null && input != null) server.SendHaptic(input.ActiveIndex, hapticOnHitMs);
            }
            else if (rel < 0f && rel > -0.6f)
            {
                Say("Too early!");
            }
            else if (rel > 0f && !lateSaid)
            {
                lateSaid = true;
                Say("Too late!");
            }
            // A swing long before a ball is coming is just ignored quietly.
        }

        void Say(string msg)
        {
            Message = msg;
            MessageAge = 0f;
        }

        // ---- aiming ----
        // The hit point starts where the player's body is, because you swing FROM the body.
        // The target is recomputed for every serve, so it follows the character.

        Vector3 HitCenter()
        {
            if (ballTarget != null) return ballTarget.position;

            Vector3 axis = ServeAxis();
            // The hit height sits 0.2 m above the racket's rest position, or at 1.2 m when there
            // is no racket.
            float height = racket != null ? racket.RestWorldPosition.y + 0.2f : 1.2f;

            Transform body = Character;
            if (body != null)
            {
                Vector3 p = body.position;
                return new Vector3(p.x, height, p.z) + axis * 0.6f;     // just in front of the torso
            }

            Vector3 fallback = racket != null ? racket.RestWorldPosition : new Vector3(0.45f, 1.0f, 0.2f);
            return new Vector3(fallback.x, height, fallback.z) + axis * 0.5f;
        }

        /// <summary>Where the ball should be aimed for a given side: slightly left of centre
        /// for toSide = -1, slightly right for +1.</summary>
        Vector3 CurrentTarget(int toSide)
        {
            Vector3 lateral = Vector3.Cross(Vector3.up, ServeAxis());
            return HitCenter() + lateral * (toSide * sideOffset);
        }

        /// <summary>How far off to the player's right the racket currently is, in metres
        /// (negative = left). Measured from the body, along the court axis.</summary>
        float RacketSide()
        {
            if (racket == null) return 0f;
            Vector3 lateral = Vector3.Cross(Vector3.up, ServeAxis());
            // Without a character, the racket's side is measured from the hit centre.
            Vector3 body = Character != null ? Character.position : HitCenter();
            return Vector3.Dot(racket.RacketCenter - body, lateral);
        }

        /// <summary>Whether the racket is on the side a ball is coming from. toSide: -1 left, +1 right.</summary>
        bool RacketOnSide(int toSide)
        {
            // Without a racket, the side check always passes.
            if (racket == null) return true;
            float side = RacketSide();
            // The tolerance lets the racket sit slightly across the body. For a left ball, a
            // racket 0.05 m to the right still counts with a tolerance of 0.10.
            return toSide <= 0 ? side < sideTolerance : side > -sideTolerance;
        }

        Vector3 ServeAxis()
        {
            if (ballSpawn != null)
            {
                Vector3 target = ballTarget != null
                    ? ballTarget.position
                    : (racket != null ? racket.RestWorldPosition : Vector3.zero);
                Vector3 a = ballSpawn.position - target;
                a.y = 0f;
                // If spawn and target are under 0.1 m apart horizontally, the direction is too
                // unstable to use, so the camera's forward is used instead.
                if (a.sqrMagnitude > 0.01f) return a.normalized;
            }

            Camera cam = Camera.main;
            Vector3 forward = cam != null ? cam.transform.forward : Vector3.forward;
            forward.y = 0f;
            // A camera looking straight down has no horizontal forward, so world forward is used.
            return forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
        }

        static void SetColor(Renderer r, Color c)
        {
            // A ball you assign has no renderer stored here, so it keeps its own colour and
            // doesn't turn hot in the window.
            if (r == null) return;
            // Renderer.material gives this renderer its own material copy. Setting both properties
            // covers shaders that use either colour name.
            var mat = r.material;
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", c);
        }
    }
}
