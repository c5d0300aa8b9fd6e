// Stand-in for GameKit (utility library): the ScriptableObjects namespace, imported by the game but not used.
namespace GameKit.Utilities.ScriptableObjects
{
    /// <summary>
    /// Marks the namespace so the game's using directive resolves; nothing in it is used.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}
