using FirstGearGames.FPSLand.Audio;
using Host;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// The start (J1), Play (J7), Quit (J8) and the editor's menu items (J41), through the host.
    /// </summary>
    public class StartJobTests
    {
        [Fact]
        public void StartShowsLoadingThenLoginPanel()
        {
            using var host = HostSession.AtMainMenu(settle: false);
            string shown = host.WaitForShow("Please sign in to access your player profile");

            Assert.Contains("LoginStatusText \"Please sign in to access your player profile\"", shown);
            Assert.DoesNotContain("LoadingText", shown);
            Assert.Contains("Connecting to Unity Services...", host.Log);
        }

        [Fact]
        public void PlayLoadsLobbyAfterSignIn()
        {
            using var host = HostSession.AtMainMenu();
            Assert.Contains("refused", host.Do("click PlayButton"));
            host.Do("click GuestLoginButton");
            Assert.Contains("Welcome, Guest", host.WaitForShow("Welcome, Guest"));

            host.Do("click PlayButton");
            Assert.Contains("LoadingText \"Loading lobby...\"", host.WaitForShow("Loading lobby..."));
            Assert.True(host.WaitFor(() => SceneManager.GetActiveScene().name == "Lobby"));
        }

        [Fact]
        public void QuitButtonEndsTheProgramWithZero()
        {
            using var host = HostSession.SignedInAsGuest();
            host.Do("click QuitButton");
            Assert.Equal(0, host.QuitCode);
        }

        [Fact]
        public void MenuRunsContextItemsAndAddAddsComponents()
        {
            using var host = HostSession.AtMainMenu();
            Assert.Contains("ran MusicManager", host.Do("menu MusicManager Debug Audio State"));
            Assert.Contains("no item", host.Do("menu MusicManager Nope"));

            host.Do("add MusicManager ButtonAudio");
            Assert.NotNull(World.Named("MusicManager").GetComponent<FirstGearGames.FPSLand.UI.ButtonAudio>());
        }
    }
}
