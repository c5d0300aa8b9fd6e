// Stand-in for UnityEngine (Unity engine): Transform hierarchy and pose maths.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Position, rotation, scale and place in the hierarchy of a GameObject.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        internal Vector3 _localPosition = Vector3.zero;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;

        /// <summary>Parent transform (null for a root); setting it keeps the world pose.</summary>
        public Transform parent
        {
            get { return _parent; }
            set { SetParent(value, true); }
        }

        /// <summary>Top transform of the hierarchy.</summary>
        public Transform root
        {
            get
            {
                Transform t = this;
                while (t._parent != null)
                    t = t._parent;
                return t;
            }
        }

        /// <summary>Number of children.</summary>
        public int childCount => _children.Count;

        /// <summary>Position relative to the parent.</summary>
        public Vector3 localPosition
        {
            get { return _localPosition; }
            set { _localPosition = value; }
        }

        /// <summary>Rotation relative to the parent.</summary>
        public Quaternion localRotation
        {
            get { return _localRotation; }
            set { _localRotation = value; }
        }

        /// <summary>Scale relative to the parent.</summary>
        public Vector3 localScale
        {
            get { return _localScale; }
            set { _localScale = value; }
        }

        /// <summary>World position.</summary>
        public Vector3 position
        {
            get { return _parent == null ? _localPosition : _parent.TransformPoint(_localPosition); }
            set { _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        /// <summary>World rotation.</summary>
        public Quaternion rotation
        {
            get { return _parent == null ? _localRotation : _parent.rotation * _localRotation; }
            set { _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        /// <summary>World rotation as Euler angles in degrees.</summary>
        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        /// <summary>Local rotation as Euler angles in degrees.</summary>
        public Vector3 localEulerAngles
        {
            get { return _localRotation.eulerAngles; }
            set { _localRotation = Quaternion.Euler(value); }
        }

        /// <summary>World scale (approximate under rotated parents, as in Unity).</summary>
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        /// <summary>World forward (blue axis).</summary>
        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
            set { rotation = Quaternion.LookRotation(value); }
        }

        /// <summary>Matrix from local to world space.</summary>
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

        /// <summary>
        /// Sets the parent; with worldPositionStays the world pose is kept, else the local one.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (newParent == _parent)
                return;
            for (Transform t = newParent; t != null; t = t._parent)
            {
                if (t == this)
                {
                    Debug.LogError("Cannot set a transform's parent to itself or one of its children.");
                    return;
                }
            }
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            GameObject oldRoot = _gameObject.Root;
            bool wasActive = _gameObject.activeInHierarchy;
            if (_parent != null)
                _parent._children.Remove(this);
            _parent = newParent;
            if (newParent != null)
                newParent._children.Add(this);
            else
                _gameObject._scene = oldRoot._scene;
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            Engine.ParentChanged(_gameObject, wasActive);
        }

        private static float Div(float a, float b)
        {
            return b == 0f ? a : a / b;
        }

        /// <summary>
        /// Sets world position and rotation together.
        /// </summary>
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>
        /// Child by index.
        /// </summary>
        public Transform GetChild(int index)
        {
            return _children[index];
        }

        /// <summary>
        /// Finds a child by name, or a descendant by path "A/B".
        /// </summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current._children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                    return null;
                current = next;
            }
            return current;
        }

        /// <summary>
        /// True when this is parent or one of its descendants.
        /// </summary>
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == parent)
                    return true;
            return false;
        }

        /// <summary>
        /// Local point to world point.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent == null ? inParent : _parent.TransformPoint(inParent);
        }

        /// <summary>
        /// World point to local point.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(_localRotation) * (inParent - _localPosition);
            return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
        }

        /// <summary>
        /// Local direction to world direction (rotation only).
        /// </summary>
        public Vector3 TransformDirection(Vector3 d)
        {
            return rotation * d;
        }

        /// <summary>
        /// World direction to local direction (rotation only).
        /// </summary>
        public Vector3 InverseTransformDirection(Vector3 d)
        {
            return Quaternion.Inverse(rotation) * d;
        }

        /// <summary>
        /// Rotates by Euler angles in local space.
        /// </summary>
        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            _localRotation = _localRotation * Quaternion.Euler(xAngle, yAngle, zAngle);
        }

        /// <summary>
        /// Iterates the children.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _children.ToArray().GetEnumerator();
        }
    }
}
