using UnityEngine.SceneManagement;

namespace MotionLink
{
    /// <summary>
    /// Moves between the hub and the games. The hub records its scene, so a game knows where to
    /// return; a game started by itself has none.
    /// </summary>
    public static class GameLauncher
    {
        public static string HubScene;

        /// <summary>
        /// True from LoadGame until the game's scene has loaded, so the hub ignores presses meanwhile.
        /// </summary>
        public static bool IsLoading { get; private set; }

        public static void LoadGame(string displayName, string sceneName)
        {
            IsLoading = true;
            var server = MotionHostServer.Instance;
            if (server != null) server.SetPhoneScreen(PhoneScreen.Loading, displayName);
            SceneManager.sceneLoaded += OnLoaded;
            SceneManager.LoadScene(sceneName);
        }

        /// <summary>False when no hub scene was recorded.</summary>
        public static bool ReturnToHub()
        {
            if (string.IsNullOrEmpty(HubScene)) return false;
            SceneManager.LoadScene(HubScene);
            return true;
        }

        static void OnLoaded(Scene scene, LoadSceneMode mode)
        {
            SceneManager.sceneLoaded -= OnLoaded;
            IsLoading = false;
        }
    }
}
