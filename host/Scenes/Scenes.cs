using UnityEngine;

namespace Host
{
    /// <summary>
    /// Registers every scene the host can build with the engine stand-in, by name.
    /// </summary>
    public static class Scenes
    {
        /// <summary>
        /// Registers MainMenu and Lobby (SceneManager.LoadScene then builds them).
        /// </summary>
        public static void RegisterAll()
        {
            Engine.RegisterScene(MainMenuScene.Name, MainMenuScene.Build);
            Engine.RegisterScene(LobbyScene.Name, LobbyScene.Build);
            Engine.RegisterScene(MapScene.Name, MapScene.Build);
        }
    }
}
