/*
 * Draws a grid of game tiles with IMGUI and moves one selection through it from any phone's menu
 * buttons, received through the server's MenuButtonPressed event, or from arrow, Return and
 * Backspace keys sent as player 0. OK or StartGame on a tile with a scene name hands that scene to
 * GameLauncher; a tile without one shows a short toast instead. Start records the current scene as
 * the hub scene and switches the phones to the Hub screen.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MotionLink
{
    /// <summary>
    /// Game-pick hub driven by the phones' menu buttons (MenuInput packets) or the keyboard.
    /// </summary>
    public class PlaceholderHub : MonoBehaviour
    {
        [Serializable]
        public class GameEntry
        {
            public string displayName = "Game";
            [Tooltip("Scene to load. Empty = shown as \"coming soon\".")]
            public string sceneName = "";
        }

        public GameEntry[] games = new[]
        {
            new GameEntry { displayName = "Tennis", sceneName = "LaptopHost" },
            new GameEntry { displayName = "Boxing", sceneName = "" },
            new GameEntry { displayName = "Hurdles", sceneName = "" }
        };

        [Tooltip("Tiles per row; Up/Down move between rows.")]
        public int columns = 3;

        public int Selected { get; private set; }

        MotionHostServer server;
        string toast;
        /// <summary>
        /// Starts well past the display time so no toast shows at startup.
        /// </summary>
        float toastAge = 99f;
        /// <summary>
        /// Set to 1 on each move and decays to 0 within 0.25 s, enlarging the selection frame
        /// briefly.
        /// </summary>
        float bump;

        void Start()
        {
            // Records this scene as the hub scene for GameLauncher.
            GameLauncher.HubScene = SceneManager.GetActiveScene().name;
            server = MotionHostServer.Instance;
            if (server != null)
            {
                // Passes an empty name explicitly, because null would keep the previous game's
                // name.
                server.SetPhoneScreen(PhoneScreen.Hub, "");
                server.MenuButtonPressed += OnButton;
            }
        }

        void OnDestroy()
        {
            if (server != null) server.MenuButtonPressed -= OnButton;
        }

        void Update()
        {
            toastAge += Time.deltaTime;
            bump = Mathf.MoveTowards(bump, 0f, Time.deltaTime * 4f);

            // Keyboard twin for testing without the phone app
            if (InputCompat.KeyDown(KeyCode.LeftArrow)) OnButton(0, MenuButton.Left);
            if (InputCompat.KeyDown(KeyCode.RightArrow)) OnButton(0, MenuButton.Right);
            if (InputCompat.KeyDown(KeyCode.UpArrow)) OnButton(0, MenuButton.Up);
            if (InputCompat.KeyDown(KeyCode.DownArrow)) OnButton(0, MenuButton.Down);
            if (InputCompat.KeyDown(KeyCode.Return)) OnButton(0, MenuButton.Ok);
            if (InputCompat.KeyDown(KeyCode.Backspace)) OnButton(0, MenuButton.Back);
        }

        void OnButton(int player, MenuButton b)
        {
            // Input is ignored while a scene loads or when there are no games.
            if (GameLauncher.IsLoading || games.Length == 0) return;
            var cols = Mathf.Max(1, columns);
            switch (b)
            {
                // Every player's buttons drive the same single selection.
                case MenuButton.Left: Move(-1); break;
                case MenuButton.Right: Move(1); break;
                case MenuButton.Up: Move(-cols); break;
                case MenuButton.Down: Move(cols); break;
                case MenuButton.Ok:
                case MenuButton.StartGame:
                    var g = games[Selected];
                    if (string.IsNullOrEmpty(g.sceneName)) Toast(g.displayName + " is coming soon!");
                    else GameLauncher.LoadGame(g.displayName, g.sceneName);
                    break;
                case MenuButton.Back:
                    Toast("Pick a game and press OK");
                    break;
            }
        }

        void Move(int delta)
        {
            var next = Selected + delta;
            // Moves off either end are ignored rather than wrapped; since the index is linear,
            // Left from a row's first tile goes to the previous row's last, e.g. with 3 columns, 3
            // becomes 2.
            if (next < 0 || next >= games.Length) return;
            Selected = next;
            bump = 1f;
        }

        void Toast(string msg)
        {
            toast = msg;
            toastAge = 0f;
        }

        // ------------------------------------------------------------------ UI (minimal IMGUI)

        GUIStyle titleStyle, tileStyle, smallStyle, toastStyle;
        Texture2D white;

        void Styles()
        {
            // Styles are built once, on the first OnGUI, because GUI.skin is only usable inside
            // OnGUI.
            if (titleStyle != null) return;
            white = Texture2D.whiteTexture;
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 56, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            tileStyle = new GUIStyle(GUI.skin.label) { fontSize = 34, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            smallStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleCenter, richText = true };
            toastStyle = new GUIStyle(GUI.skin.label) { fontSize = 30, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            titleStyle.normal.textColor = tileStyle.normal.textColor = smallStyle.normal.textColor = toastStyle.normal.textColor = Color.white;
        }

        void OnGUI()
        {
            Styles();
            // Scales the layout into a virtual space 720 units high; e.g. at 1920×1080, k is 1.5
            // and the virtual width is 1280.
            var k = Screen.height / 720f;
            var vw = Screen.width / k;
            GUI.matrix = Matrix4x4.Scale(new Vector3(k, k, 1f));

            Box(new Rect(0, 0, vw, 720), new Color(0.12f, 0.16f, 0.28f));
            GUI.Label(new Rect(0, 60, vw, 80), "Pick a game", titleStyle);

            var cols = Mathf.Max(1, columns);
            // Ceiling division: 3 games in 3 columns gives 1 row, and 4 games give 2.
            int rows = (games.Length + cols - 1) / cols;
            const float tw = 260, th = 200, gap = 40;
            var gridW = cols * tw + (cols - 1) * gap;
            var gridH = rows * th + (rows - 1) * gap;
            var startX = (vw - gridW) / 2f;
            // Centres the grid in a 360-unit band starting at y 200; a taller grid simply starts
            // at 200.
            var startY = 200 + Mathf.Max(0f, (360 - gridH) / 2f);

            for (var i = 0; i < games.Length; i++)
            {
                var col = i % cols;
                var row = i / cols;
                var r = new Rect(startX + col * (tw + gap), startY + row * (th + gap), tw, th);
                var sel = i == Selected;
                var soon = string.IsNullOrEmpty(games[i].sceneName);
                if (sel)
                {
                    // The selection frame extends 10 units past the tile, up to 20 right after a
                    // move.
                    var pad = 10f + 10f * bump;
                    Box(new Rect(r.x - pad, r.y - pad, r.width + 2 * pad, r.height + 2 * pad), new Color(1f, 0.85f, 0.2f));
                }
                Box(r, soon ? new Color(0.30f, 0.33f, 0.42f) : new Color(0.20f, 0.6f, 0.4f));
                // On a coming-soon tile the name label is shortened to leave room for the caption
                // below it.
                GUI.Label(new Rect(r.x, r.y, r.width, r.height - (soon ? 30 : 0)), games[i].displayName, tileStyle);
                if (soon) GUI.Label(new Rect(r.x, r.y + r.height - 50, r.width, 30), "coming soon", smallStyle);
            }

            if (toastAge < 1.8f && !string.IsNullOrEmpty(toast))
            {
                var c = GUI.color;
                // Fully opaque until 1.2 s, then fades to 0.4 alpha by 1.8 s, when the toast stops
                // drawing.
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(2.2f - toastAge));
                GUI.Label(new Rect(0, 600, vw, 50), toast, toastStyle);
                GUI.color = c;
            }

            // Server status
            string status;
            if (server == null) status = "<color=#ff6666>No MotionLink Server in this scene</color>";
            else if (!string.IsNullOrEmpty(server.SocketError)) status = "<color=#ff6666>" + server.SocketError + "</color>";
            else
            {
                status = "Laptop IP: <b>" + server.LocalIps + "</b>";
                foreach (var p in server.Players)
                    status += p.Connected ? ("    <color=#55dd77>●</color> P" + (p.Index + 1) + " " + p.Name) : ("    <color=#888888>○</color> P" + (p.Index + 1));
            }
            GUI.Label(new Rect(0, 672, vw, 30), status + "    ·    Phone arrows + OK (or keyboard)", smallStyle);
        }

        /// <summary>
        /// Fills a rectangle by tinting the white texture, then restores the previous GUI colour.
        /// </summary>
        void Box(Rect r, Color c)
        {
            var prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, white);
            GUI.color = prev;
        }
    }
}
