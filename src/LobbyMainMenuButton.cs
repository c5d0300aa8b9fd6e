/*
 * Makes a UI button return the game to the main menu through the scene's SceneTransitionManager,
 * logging an error if none is found. Start adds the click listener, and OnDestroy removes the same
 * one.
 */
using UnityEngine;
using UnityEngine.UI;

public class LobbyMainMenuButton : MonoBehaviour
{
    [SerializeField] private Button _button;
    
    private void Start()
    {
        // Falls back to a Button on this GameObject when none is assigned in the Inspector.
        if (_button == null)
        {
            _button = GetComponent<Button>();
        }
        
        if (_button != null)
        {
            _button.onClick.AddListener(OnReturnToMainMenuClicked);
        }
    }
    
    /// <summary>
    /// Being async void lets the parameterless onClick listener await the scene change.
    /// </summary>
    private async void OnReturnToMainMenuClicked()
    {
        Debug.Log("[LobbyMainMenuButton] Return to main menu clicked");
        
        var sceneManager = FindObjectOfType<SceneTransitionManager>();
        if (sceneManager != null)
        {
            await sceneManager.ReturnToMainMenu();
        }
        else
        {
            Debug.LogError("[LobbyMainMenuButton] SceneTransitionManager not found!");
        }
    }
    
    private void OnDestroy()
    {
        if (_button != null)
        {
            _button.onClick.RemoveListener(OnReturnToMainMenuClicked);
        }
    }
}
