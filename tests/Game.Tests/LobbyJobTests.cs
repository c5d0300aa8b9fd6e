/*
 * Drives the Lobby scene's networking through a HostSession. Each test starts a fresh in-process
 * host in the Lobby, presses its buttons with host commands, and checks the status texts that show
 * prints, the session log and FishNet's NetworkManager state. Where another host process is
 * needed, a TcpListener on loopback port 7777 stands in for it: it accepts the game's client and
 * writes it a four-byte id, and in the ping test a background task also echoes bytes back late.
 * Each session is disposed through using, which restores the console and the runner's
 * synchronization context.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using FirstGearGames.FPSLand.Clients;
using FishNet;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// The Lobby's network jobs: host a room (J12), join (J13), leave (J17), the disconnect watchdog
    /// (J18) and ping (J19), through the host's Lobby scene and commands, on 127.0.0.1 only.
    /// </summary>
    public class LobbyJobTests
    {
        /// <summary>
        /// The port the game hosts and joins on.
        /// </summary>
        private const int GamePort = 7777;

        /// <summary>
        /// Hosting makes this process both server and client. The test reads the six-character room
        /// code from show, then checks that the same code was logged, that exactly one
        /// ClientInstance exists, and that it is owned by this client's own connection.
        /// </summary>
        [Fact]
        public void HostStartsServerAndClientShowsRoomCodeAndSpawnsOwnedClientInstance()
        {
            using var host = HostSession.InLobby();
            // Both clicks run in one Do, with a frame after each, so the panel is open before
            // HostButton is clicked.
            host.Do("click ShowConnectionPanelButton", "click HostButton");
            string shown = host.WaitForShow("StatusText \"Connected successfully!\"");

            // Groups[1].Value is empty when the pattern does not match, so NotEmpty below fails on
            // a missing or malformed code.
            string code = Regex.Match(shown, "RoomCodeDisplay \"Room Code: ([A-Z0-9]{6})\"").Groups[1].Value;
            Assert.NotEmpty(code);
            Assert.Contains($"[IPSystem] Server started! Room Code: {code}", host.Log);
            Assert.Contains("YourIPText \"Your IP: ", shown);
            Assert.Contains("DisconnectButton [button]", shown);
            Assert.True(InstanceFinder.NetworkManager.IsServer && InstanceFinder.NetworkManager.IsClient);
            // Assert.Single fails on zero or several instances, so a duplicate spawn for the
            // host's own client is caught here.
            ClientInstance player = Assert.Single(UnityEngine.Object.FindObjectsOfType<ClientInstance>());
            Assert.True(player.IsOwner);
            Assert.Equal(InstanceFinder.NetworkManager.ClientManager.Connection.ClientId, player.Owner.ClientId);
        }

        /// <summary>
        /// Three inputs are each refused with their own StatusText, and none of them starts a
        /// client.
        /// </summary>
        [Fact]
        public void JoinRejectsEmptyCodeUnknownCodeAndEmptyAddress()
        {
            using var host = HostSession.InLobby();
            host.Do("click ShowConnectionPanelButton", "click JoinButton");
            Assert.Contains("StatusText \"Please enter a room code\"", host.Show());

            // '-' is outside the room-code alphabet, so no hosted room can have this code.
            host.Do("type RoomCodeInput no-room", "click JoinButton");
            // The expected message shows the typed code in upper case: no-room becomes NO-ROOM.
            Assert.Contains("StatusText \"Room code NO-ROOM not found! Make sure host created the room first.\"", host.Show());

            host.Do("click DirectConnectButton");
            Assert.Contains("StatusText \"Please enter an IP address\"", host.Show());
            Assert.False(InstanceFinder.NetworkManager.IsClient);
        }

        /// <summary>
        /// The first attempt has nothing listening on the port and ends Disconnected. The second
        /// has a listener and connects, then disconnects.
        /// </summary>
        [Fact]
        public void DirectConnectFailsWithNoHostThenConnectsToListeningHostAndDisconnects()
        {
            using var host = HostSession.InLobby();
            host.Do("click ShowConnectionPanelButton", "type DirectIPInput 127.0.0.1", "click DirectConnectButton");
            // WaitForShow returns show's last output even on timeout, so this Contains is what
            // fails when the text never appears.
            Assert.Contains("StatusText \"Disconnected\"", host.WaitForShow("StatusText \"Disconnected\""));

            // The listener stands for another host process on this machine; it sends the client id.
            var listener = new TcpListener(IPAddress.Loopback, GamePort);
            // Start binds port 7777 only after the first attempt, so that attempt found no host.
            listener.Start();
            try
            {
                // Clicks DirectConnectButton again, with the address typed before still in
                // DirectIPInput.
                host.Do("click DirectConnectButton");
                using TcpClient connection = AcceptWithId(host, listener);
                string shown = host.WaitForShow("StatusText \"Connected successfully!\"");
                Assert.Contains("StatusText \"Connected successfully!\"", shown);
                Assert.Contains("DisconnectButton [button]", shown);

                host.Do("click DisconnectButton");
                shown = host.Show();
                Assert.Contains("StatusText \"Disconnected\"", shown);
                // After disconnecting, the room code display goes back to six dashes.
                Assert.Contains("RoomCodeDisplay \"Room Code: ------\"", shown);
                Assert.False(InstanceFinder.NetworkManager.ClientManager.Started);
            }
            finally
            {
                // Stop runs in finally, so the port is freed even when an assertion throws, and
                // later tests can bind or connect on it.
                listener.Stop();
            }
        }

        [Fact]
        public void LobbyMainMenuButtonStopsNetworkingAndMainMenuPlaysAgain()
        {
            using var host = HostSession.InLobby();
            HostRoom(host);

            host.Do("click LobbyMainMenuButton");
            Assert.Contains("TransitionText \"Returning to main menu...\"", host.WaitForShow("Returning to main menu..."));
            Assert.True(host.WaitFor(() => SceneManager.GetActiveScene().name == "MainMenu"));
            Assert.False(InstanceFinder.NetworkManager.IsServer || InstanceFinder.NetworkManager.IsClient);
            // Start throws if the game's server still holds the port, so Start followed by Stop
            // proves the port was released.
            var freed = new TcpListener(IPAddress.Loopback, GamePort);
            freed.Start();
            freed.Stop();

            host.WaitForShow("Welcome, Guest");
            host.Do("click PlayButton");
            Assert.True(host.WaitFor(() => SceneManager.GetActiveScene().name == "Lobby"));
            host.WaitForShow("Waiting for players...");
            // The same short settle as HostSession.InLobby, so the Lobby's scripts have started
            // before hosting again.
            host.Wait(0.05);
            HostRoom(host);
        }

        [Fact]
        public void ConnectionStopInMapReturnsToLobbyWithOneKeptHandler()
        {
            using var host = HostSession.InLobby();
            HostRoom(host);
            host.Do("click StartGameButton");
            // StartGameButton loads the Arena scene. The 0.5 s wait lets the map run before the
            // network is stopped.
            Assert.True(host.WaitFor(() => SceneManager.GetActiveScene().name == "Arena", 10));
            host.Wait(0.5);

            // The host's network goes down, taking its client connection with it. (A client stop
            // alone does not count: the game keeps a host whose server still runs.)
            InstanceFinder.ServerManager.StopConnection(true);
            // ClientManager.Started is already false, before any frame runs, so the client stopped
            // within the same call as the server.
            Assert.False(InstanceFinder.NetworkManager.ClientManager.Started);
            Assert.True(host.WaitFor(() => SceneManager.GetActiveScene().name == "Lobby", 10));
            host.Wait(0.1);
            // Only one NetworkDisconnectHandler may exist after returning, and it must be the one
            // in DontDestroyOnLoad. A copy brought by the Lobby scene would make Single fail.
            NetworkDisconnectHandler handler = Assert.Single(UnityEngine.Object.FindObjectsOfType<NetworkDisconnectHandler>());
            Assert.Equal("DontDestroyOnLoad", handler.gameObject.scene.name);
        }

        [Fact]
        public void PingShowsMillisecondsInItsColourBand()
        {
            using var host = HostSession.InLobby();
            var ping = World.Named("PingText").GetComponent<TextMeshProUGUI>();
            // Before any connection, the ping reads 0ms in white.
            Assert.Equal("0ms", ping.text);
            Assert.Equal(Color.white, ping.color);

            // A host that answers each ping after 250 ms: round trip time in the red band (200 and up).
            var listener = new TcpListener(IPAddress.Loopback, GamePort);
            listener.Start();
            try
            {
                host.Do("click ShowConnectionPanelButton", "type DirectIPInput 127.0.0.1", "click DirectConnectButton");
                using TcpClient connection = AcceptWithId(host, listener);
                // EchoLate blocks on Read and Sleep, so it runs on a pool thread. It ends when the
                // stream closes or throws, which happens once the connection is disposed.
                Task.Run(() => EchoLate(connection, 250));

                // Gives up to 3 s of frames for the first measured round trip to replace 0ms.
                Assert.True(host.WaitFor(() => ping.text != "0ms", 3));
                Assert.Matches("^[0-9]+ms$", ping.text);
                // TrimEnd strips the trailing m and s characters, so "250ms" becomes 250, which is
                // then compared with 200.
                Assert.True(int.Parse(ping.text.TrimEnd('m', 's')) >= 200);
                Assert.Equal(Color.red, ping.color);
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Hosts from a session already in the Lobby, so there is no PlayButton step, and waits up
        /// to 5 s for the connected status.
        /// </summary>
        private static void HostRoom(HostSession host)
        {
            host.Do("click ShowConnectionPanelButton", "click HostButton");
            Assert.Contains("StatusText \"Connected successfully!\"", host.WaitForShow("StatusText \"Connected successfully!\""));
        }

        /// <summary>
        /// Accepts the game's client and sends it its id, as a host process does.
        /// </summary>
        private static TcpClient AcceptWithId(HostSession host, TcpListener listener)
        {
            // Pending is polled between host frames, so the game keeps running while its client
            // connects. It waits up to 2 s.
            Assert.True(host.WaitFor(listener.Pending, 2));
            TcpClient client = listener.AcceptTcpClient();
            // BitConverter writes the int 1 as four bytes in the machine's byte order.
            client.GetStream().Write(BitConverter.GetBytes(1));
            return client;
        }

        /// <summary>
        /// Echoes each ping byte after a delay until the link closes.
        /// </summary>
        private static void EchoLate(TcpClient client, int delayMs)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                byte[] buffer = new byte[1];
                // Read returns 0 once the other side closes, which ends the loop. Each byte read
                // is written back after the delay.
                while (stream.Read(buffer) == 1)
                {
                    Thread.Sleep(delayMs);
                    stream.Write(buffer);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
