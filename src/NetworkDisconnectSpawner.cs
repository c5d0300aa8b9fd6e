/*
 * Makes sure one NetworkDisconnectHandler exists and then destroys its own GameObject. If no
 * instance is registered, it either builds an empty GameObject with the handler added or
 * instantiates the assigned prefab.
 */
using UnityEngine;

public class NetworkDisconnectSpawner : MonoBehaviour
{
    [Header("Prefab Reference")]
    [SerializeField] private NetworkDisconnectHandler _networkDisconnectHandlerPrefab;
    
    [Header("Alternative: Create from scratch")]
    [SerializeField] private bool _createFromScratch = true;
    
    private void Start()
    {
        // Check if NetworkDisconnectHandler already exists
        if (NetworkDisconnectHandler.Instance == null)
        {
            Debug.Log("[NetworkDisconnectSpawner] Creating NetworkDisconnectHandler");
            
            if (_createFromScratch)
            {
                // Create GameObject programmatically
                GameObject handlerObject = new GameObject("NetworkDisconnectHandler");
                // AddComponent runs the handler's Awake immediately, which registers the singleton
                // and marks the object DontDestroyOnLoad.
                handlerObject.AddComponent<NetworkDisconnectHandler>();
            }
            else if (_networkDisconnectHandlerPrefab != null)
            {
                // Instantiate from prefab
                Instantiate(_networkDisconnectHandlerPrefab);
            }
            else
            {
                Debug.LogError("[NetworkDisconnectSpawner] No prefab assigned and createFromScratch is false!");
            }
        }
        else
        {
            Debug.Log("[NetworkDisconnectSpawner] NetworkDisconnectHandler already exists, not creating");
        }
        
        // Destroy this spawner
        Destroy(gameObject);
    }
}
