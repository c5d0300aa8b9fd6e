// Stand-in for UnityEngine.AI (Unity engine navigation): NavMeshAgent walking straight to its destination.
using UnityEngine;

namespace UnityEngine.AI
{
    /// <summary>
    /// Moves its object in a straight line to the destination at speed, once a frame.
    /// </summary>
    public class NavMeshAgent : Behaviour
    {
        private Vector3 _destination;
        private bool _hasPath;

        /// <summary>Maximum speed in metres per second.</summary>
        public float speed { get; set; } = 3.5f;
        /// <summary>Turn speed in degrees per second.</summary>
        public float angularSpeed { get; set; } = 120f;
        /// <summary>The agent stops this close to the destination.</summary>
        public float stoppingDistance { get; set; }
        /// <summary>When true the agent does not move along its path.</summary>
        public bool isStopped { get; set; }
        /// <summary>Whether the agent turns its object towards where it moves.</summary>
        public bool updateRotation { get; set; } = true;
        /// <summary>Current velocity (set by the agent each frame; may be overwritten).</summary>
        public Vector3 velocity { get; set; }
        /// <summary>Paths are computed at once, so never pending.</summary>
        public bool pathPending => false;
        /// <summary>True while the agent has a destination to walk to.</summary>
        public bool hasPath => _hasPath;

        /// <summary>Sets the destination; fails (with Unity's error) when the agent is not active.</summary>
        public bool SetDestination(Vector3 target)
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }
            _destination = target;
            _hasPath = true;
            return true;
        }

        /// <summary>A straight path from the agent to target.</summary>
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            return NavMesh.CalculatePath(transform.position, targetPosition, NavMesh.AllAreas, path);
        }

        /// <summary>Drops the current path.</summary>
        public void ResetPath()
        {
            _hasPath = false;
        }

        private void Update()
        {
            if (!_hasPath || isStopped)
            {
                velocity = Vector3.zero;
                return;
            }
            Vector3 position = transform.position;
            Vector3 toTarget = _destination - position;
            float distance = toTarget.magnitude;
            if (distance <= stoppingDistance || distance < 0.001f)
            {
                velocity = Vector3.zero;
                if (distance < 0.001f)
                    _hasPath = false;
                return;
            }
            float step = Mathf.Min(speed * Time.deltaTime, distance - stoppingDistance);
            Vector3 direction = toTarget / distance;
            transform.position = position + direction * step;
            velocity = Time.deltaTime > 0f ? direction * (step / Time.deltaTime) : Vector3.zero;
            Vector3 flat = new Vector3(direction.x, 0f, direction.z);
            if (updateRotation && flat.sqrMagnitude > 1E-6f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * Time.deltaTime);
        }
    }
}
