/*
 * Adds a MonoBehaviour whose Start and Update hooks contain no code.
 */
using UnityEngine;

public class DebugSpawn : MonoBehaviour
{
    private void Start()
    {
    }

    private void Update()
    {
    }
}
