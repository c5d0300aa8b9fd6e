// Stand-in for UnityEngine.AI (Unity engine navigation): plain NavMesh where every point is walkable and walls block paths.
using UnityEngine;

namespace UnityEngine.AI
{
    /// <summary>
    /// State of a calculated path.
    /// </summary>
    public enum NavMeshPathStatus
    {
        /// <summary>The path reaches the destination.</summary>
        PathComplete = 0,
        /// <summary>The path stops short of the destination.</summary>
        PathPartial = 1,
        /// <summary>No path.</summary>
        PathInvalid = 2
    }

    /// <summary>
    /// A result of NavMesh.SamplePosition.
    /// </summary>
    public struct NavMeshHit
    {
        /// <summary>The point found on the mesh.</summary>
        public Vector3 position { get; set; }
    }

    /// <summary>
    /// A path: its status.
    /// </summary>
    public sealed class NavMeshPath
    {
        /// <summary>Whether the path is complete.</summary>
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    /// <summary>
    /// The navigation mesh: here everything is walkable and paths are straight lines.
    /// </summary>
    public static class NavMesh
    {
        /// <summary>Mask of every area.</summary>
        public const int AllAreas = -1;

        /// <summary>Returns the sampled point itself.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }

        /// <summary>A straight path from source to target: partial when static world geometry
        /// (a collider on the Default layer, e.g. a wall) stands in the way, as no mesh crosses it.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            Vector3 knee = Vector3.up * 0.5f;
            bool blocked = Physics.Linecast(sourcePosition + knee, targetPosition + knee, 1);
            path.status = blocked ? NavMeshPathStatus.PathPartial : NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}
