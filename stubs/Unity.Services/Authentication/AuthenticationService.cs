// Stand-in for Unity.Services.Authentication (Unity Gaming Services): plain sign-in; accounts and the cached session kept in files in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Unity.Services.Core;

namespace Unity.Services.Authentication
{
    /// <summary>
    /// Signs the player in anonymously or with a username and password.
    /// </summary>
    public sealed class AuthenticationService
    {
        /// <summary>
        /// The one service instance.
        /// </summary>
        public static AuthenticationService Instance { get; } = new AuthenticationService();

        /// <summary>
        /// True while a player is signed in.
        /// </summary>
        public bool IsSignedIn { get; private set; }

        /// <summary>
        /// Id of the signed-in player; null when signed out.
        /// </summary>
        public string PlayerId { get; private set; }

        /// <summary>
        /// The signed-in player's details; null when signed out.
        /// </summary>
        public PlayerInfo PlayerInfo { get; private set; }

        private const string AccountsFile = "accounts.json";
        private const string SessionFile = "session.json";

        private AuthenticationService()
        {
        }

        /// <summary>
        /// Signs the cached session's player back in; a new anonymous player when there is none.
        /// </summary>
        public async Task SignInAnonymouslyAsync()
        {
            await Task.Yield();
            RequireSignedOut();
            lock (ServicesStorage.Sync)
            {
                string path = ServicesStorage.PathOf(SessionFile);
                Account session = File.Exists(path) ? JsonConvert.DeserializeObject<Account>(File.ReadAllText(path)) : null;
                SignIn(session?.PlayerId ?? NewPlayerId(), session?.Username);
            }
        }

        /// <summary>
        /// Creates an account and signs in to it. Fails if the name is taken or not allowed.
        /// </summary>
        public async Task SignUpWithUsernamePasswordAsync(string username, string password)
        {
            await Task.Yield();
            RequireSignedOut();
            if (!IsAllowedUsername(username))
            {
                throw new AuthenticationException("Username does not match requirements. Use 3 to 20 letters, digits or the symbols . - @ _");
            }
            if (string.IsNullOrEmpty(password))
            {
                throw new AuthenticationException("Password is required");
            }
            lock (ServicesStorage.Sync)
            {
                Dictionary<string, Account> accounts = ReadAccounts();
                if (accounts.ContainsKey(username.ToLowerInvariant()))
                {
                    throw new AuthenticationException($"Username '{username}' is already taken");
                }
                byte[] salt = RandomNumberGenerator.GetBytes(16);
                Account account = new Account
                {
                    Username = username,
                    PlayerId = NewPlayerId(),
                    Salt = Convert.ToBase64String(salt),
                    Hash = Convert.ToBase64String(HashPassword(salt, password))
                };
                accounts[username.ToLowerInvariant()] = account;
                File.WriteAllText(ServicesStorage.PathOf(AccountsFile), JsonConvert.SerializeObject(accounts, Formatting.Indented));
                SignIn(account.PlayerId, account.Username);
            }
        }

        /// <summary>
        /// Signs in to an existing account. Fails if the account is unknown or the password is wrong.
        /// </summary>
        public async Task SignInWithUsernamePasswordAsync(string username, string password)
        {
            await Task.Yield();
            RequireSignedOut();
            lock (ServicesStorage.Sync)
            {
                Dictionary<string, Account> accounts = ReadAccounts();
                if (string.IsNullOrEmpty(username) || !accounts.TryGetValue(username.ToLowerInvariant(), out Account account))
                {
                    throw new AuthenticationException($"No account with username '{username}' exists");
                }
                byte[] hash = HashPassword(Convert.FromBase64String(account.Salt), password ?? "");
                if (!CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(account.Hash)))
                {
                    throw new AuthenticationException("Wrong password");
                }
                SignIn(account.PlayerId, account.Username);
            }
        }

        /// <summary>
        /// Signs the player out; the cached session is forgotten only when clearCredentials is set.
        /// </summary>
        public void SignOut(bool clearCredentials = false)
        {
            if (clearCredentials)
            {
                File.Delete(ServicesStorage.PathOf(SessionFile));
            }
            IsSignedIn = false;
            PlayerId = null;
            PlayerInfo = null;
        }

        private void SignIn(string playerId, string username)
        {
            PlayerId = playerId;
            PlayerInfo = new PlayerInfo(username);
            IsSignedIn = true;
            File.WriteAllText(ServicesStorage.PathOf(SessionFile), JsonConvert.SerializeObject(new { PlayerId = playerId, Username = username }));
        }

        private void RequireSignedOut()
        {
            if (IsSignedIn)
            {
                throw new AuthenticationException("Invalid state for this operation. The player is already signed in.");
            }
        }

        /// <summary>
        /// The service's rule: 3 to 20 characters, letters, digits and . - @ _ only.
        /// </summary>
        private static bool IsAllowedUsername(string username)
        {
            if (username == null || username.Length < 3 || username.Length > 20)
            {
                return false;
            }
            foreach (char c in username)
            {
                if (!char.IsAsciiLetterOrDigit(c) && c != '.' && c != '-' && c != '@' && c != '_')
                {
                    return false;
                }
            }
            return true;
        }

        private static byte[] HashPassword(byte[] salt, string password)
        {
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
            byte[] salted = new byte[salt.Length + passwordBytes.Length];
            salt.CopyTo(salted, 0);
            passwordBytes.CopyTo(salted, salt.Length);
            return SHA256.HashData(salted);
        }

        /// <summary>
        /// A 28-character id of letters and digits, like the service's player ids.
        /// </summary>
        private static string NewPlayerId()
        {
            return RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 28);
        }

        private static Dictionary<string, Account> ReadAccounts()
        {
            string path = ServicesStorage.PathOf(AccountsFile);
            if (!File.Exists(path))
            {
                return new Dictionary<string, Account>();
            }
            return JsonConvert.DeserializeObject<Dictionary<string, Account>>(File.ReadAllText(path)) ?? new Dictionary<string, Account>();
        }

        /// <summary>
        /// One stored account: the password only as a salted SHA-256 hash.
        /// </summary>
        private sealed class Account
        {
            public string Username;
            public string PlayerId;
            public string Salt;
            public string Hash;
        }
    }

    /// <summary>
    /// Details of the signed-in player.
    /// </summary>
    public sealed class PlayerInfo
    {
        /// <summary>
        /// The account's username; null for an anonymous player.
        /// </summary>
        public string Username { get; }

        internal PlayerInfo(string username)
        {
            Username = username;
        }
    }

    /// <summary>
    /// A sign-in or sign-up that failed; the message says why.
    /// </summary>
    public class AuthenticationException : RequestFailedException
    {
        /// <summary>
        /// Creates the exception with the reason.
        /// </summary>
        public AuthenticationException(string message) : base(message)
        {
        }
    }
}
