/*
 * Initializes Unity Services when the component awakes, then offers static async sign-in, sign-up
 * and sign-out helpers built on the Authentication service. ServicesReady is the shared gate. It
 * becomes true only after InitializeAsync completes, and every sign-in and sign-up helper returns
 * false at once while it is false, so callers should wait for OnServicesInitialized. Each helper
 * returns a bool and also raises OnSignInSuccess, OnSignInFailed or OnSignedOut, so listeners on
 * these static events see the outcome no matter who made the call. GetPlayerDisplayName builds a
 * UI label from the signed-in player's info.
 */
using System;
using UnityEngine;
using Unity.Services.Core;
using Unity.Services.Authentication;
using System.Threading.Tasks;

/// <summary>
/// Central bootstrap manager that handles Unity Services initialization and authentication
/// </summary>
public class BootstrapManager : MonoBehaviour
{
    /// <summary>
    /// Raised once per successful initialization and not replayed, so listeners that subscribe
    /// later should check ServicesReady instead.
    /// </summary>
    public static System.Action OnServicesInitialized;
    public static System.Action OnSignInSuccess;
    /// <summary>
    /// Carries the exception message from a failed sign-in or sign-up. It is not raised when the
    /// ServicesReady guard rejects the call.
    /// </summary>
    public static System.Action<string> OnSignInFailed;
    public static System.Action OnSignedOut;
    
    /// <summary>
    /// Written only by Awake: true after initialization succeeds, false if it throws.
    /// </summary>
    public static bool ServicesReady { get; private set; }
    /// <summary>
    /// These null-conditional fallbacks return false or an empty string instead of throwing when
    /// Instance is null.
    /// </summary>
    public static bool IsSignedIn => AuthenticationService.Instance?.IsSignedIn ?? false;
    public static string PlayerId => AuthenticationService.Instance?.PlayerId ?? "";
    
    /// <summary>
    /// Unity does not await an async void Awake, so other startup code can run before
    /// initialization finishes. The catch is needed because an async void has no task that could
    /// observe the exception.
    /// </summary>
    private async void Awake()
    {
        try
        {
            Debug.Log("[Bootstrap] Initializing Unity Services...");
            await UnityServices.InitializeAsync();
            
            // Set before the event is raised so that handlers calling a sign-in helper get past
            // its ServicesReady guard.
            ServicesReady = true;
            Debug.Log("[Bootstrap] Unity Services initialized successfully");
            
            OnServicesInitialized?.Invoke();
            Debug.Log("[Bootstrap] OnServicesInitialized event fired");
            
            // Check if already signed in
            if (AuthenticationService.Instance.IsSignedIn)
            {
                // If the service already reports a signed-in player after initialization,
                // listeners get OnSignInSuccess without any sign-in call.
                Debug.Log($"[Bootstrap] Already signed in: {AuthenticationService.Instance.PlayerId}");
                OnSignInSuccess?.Invoke();
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"[Bootstrap] Failed to initialize Unity Services: {e.Message}");
            ServicesReady = false;
        }
    }
    
    /// <summary>
    /// Sign in anonymously (guest account)
    /// </summary>
    public static async Task<bool> SignInAnonymouslyAsync()
    {
        if (!ServicesReady)
        {
            Debug.LogError("[Bootstrap] Services not ready for sign in");
            return false;
        }
        
        // An existing session counts as success but does not raise OnSignInSuccess a second time.
        if (AuthenticationService.Instance.IsSignedIn)
        {
            Debug.Log("[Bootstrap] Already signed in");
            return true;
        }
        
        try
        {
            Debug.Log("[Bootstrap] Signing in anonymously...");
            await AuthenticationService.Instance.SignInAnonymouslyAsync();
            
            Debug.Log($"[Bootstrap] Anonymous sign in successful: {AuthenticationService.Instance.PlayerId}");
            OnSignInSuccess?.Invoke();
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError($"[Bootstrap] Anonymous sign in failed: {e.Message}");
            // Listeners receive only the message text. The caller sees only false.
            OnSignInFailed?.Invoke(e.Message);
            return false;
        }
    }
    
    /// <summary>
    /// Sign in with username and password
    /// </summary>
    public static async Task<bool> SignInWithUsernamePasswordAsync(string username, string password)
    {
        if (!ServicesReady)
        {
            Debug.LogError("[Bootstrap] Services not ready for sign in");
            return false;
        }
        
        // Same guard as the anonymous path: an existing session returns true, even if it belongs
        // to a different account.
        if (AuthenticationService.Instance.IsSignedIn)
        {
            Debug.Log("[Bootstrap] Already signed in");
            return true;
        }
        
        try
        {
            Debug.Log($"[Bootstrap] Signing in with username: {username}");
            await AuthenticationService.Instance.SignInWithUsernamePasswordAsync(username, password);
            
            Debug.Log($"[Bootstrap] Username/password sign in successful: {AuthenticationService.Instance.PlayerId}");
            OnSignInSuccess?.Invoke();
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError($"[Bootstrap] Username/password sign in failed: {e.Message}");
            OnSignInFailed?.Invoke(e.Message);
            return false;
        }
    }
    
    /// <summary>
    /// Create account with username and password
    /// </summary>
    public static async Task<bool> SignUpWithUsernamePasswordAsync(string username, string password)
    {
        // Unlike the sign-in helpers, this has no already-signed-in check. Success is reported
        // through the same OnSignInSuccess event.
        if (!ServicesReady)
        {
            Debug.LogError("[Bootstrap] Services not ready for sign up");
            return false;
        }
        
        try
        {
            Debug.Log($"[Bootstrap] Creating account for username: {username}");
            await AuthenticationService.Instance.SignUpWithUsernamePasswordAsync(username, password);
            
            Debug.Log($"[Bootstrap] Account creation successful: {AuthenticationService.Instance.PlayerId}");
            OnSignInSuccess?.Invoke();
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError($"[Bootstrap] Account creation failed: {e.Message}");
            OnSignInFailed?.Invoke(e.Message);
            return false;
        }
    }
    
    /// <summary>
    /// Sign out current user
    /// </summary>
    public static void SignOut()
    {
        // When nobody is signed in, nothing happens and no event is raised.
        if (AuthenticationService.Instance.IsSignedIn)
        {
            Debug.Log("[Bootstrap] Signing out...");
            AuthenticationService.Instance.SignOut();
            OnSignedOut?.Invoke();
        }
    }
    
    /// <summary>
    /// Get current player display name (username or fallback)
    /// </summary>
    public static string GetPlayerDisplayName()
    {
        if (!AuthenticationService.Instance.IsSignedIn)
            return "Not Signed In";
        
        // Try to get username from PlayerInfo
        try
        {
            // Substring(0, 8) below throws if the id is shorter than eight characters, and the
            // catch then returns "Player".
            string playerId = AuthenticationService.Instance.PlayerId;
            
            // Get player info to access username
            var playerInfo = AuthenticationService.Instance.PlayerInfo;
            // A non-empty username wins. Otherwise, an id of "abcdef1234567" gives "Guest
            // (abcdef12...)".
            if (playerInfo != null)
            {
                // Check for username in player info
                if (!string.IsNullOrEmpty(playerInfo.Username))
                {
                    return playerInfo.Username;
                }
            }
            
            // If no player info or username, show guest with short ID
            if (playerInfo == null || string.IsNullOrEmpty(playerInfo.Username))
            {
                // This is likely an anonymous/guest account
                return $"Guest ({playerId.Substring(0, 8)}...)";
            }
            
            // Fallback - show short player ID
            return $"Player ({playerId.Substring(0, 8)}...)";
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Bootstrap] Error getting player display name: {e.Message}");
            return "Player";
        }
    }
}
