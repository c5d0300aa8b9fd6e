/*
 * A component whose Start and Update methods are both empty, so it does nothing.
 */
using UnityEngine;
using FishNet;
using FishNet.Object;
using FishNet.Connection;
using FirstGearGames.FPSLand.GameModes;

public class SimplifiedClientInstance : MonoBehaviour
{
    void Start()
    {
    }

    void Update()
    {
        
    }
}
