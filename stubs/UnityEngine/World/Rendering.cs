// Stand-in for UnityEngine (Unity engine): blank rendering placeholders (nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A blank material with a name and a colour.
    /// </summary>
    public class Material : Object
    {
        private Material()
        {
        }

        /// <summary>
        /// Copies a material's name and colour.
        /// </summary>
        public Material(Material source)
        {
            name = source.name;
            color = source.color;
        }

        /// <summary>Main colour.</summary>
        public Color color { get; set; } = Color.white;
    }

    /// <summary>
    /// A blank image asset with a name.
    /// </summary>
    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }
    }

    /// <summary>
    /// Draws an object with materials; here it only holds them.
    /// </summary>
    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private bool _instanced;

        /// <summary>Whether the object is drawn.</summary>
        public bool enabled { get; set; } = true;

        internal override bool IsEnabledSelf => enabled;

        /// <summary>This renderer's own copies of its materials (made on first use, as Unity does).</summary>
        public Material[] materials
        {
            get
            {
                if (!_instanced)
                {
                    for (int i = 0; i < _materials.Length; i++)
                        if (_materials[i] != null)
                            _materials[i] = new Material(_materials[i]) { name = _materials[i].name + " (Instance)" };
                    _instanced = true;
                }
                return (Material[])_materials.Clone();
            }
            set
            {
                _materials = (Material[])(value ?? new Material[0]).Clone();
                _instanced = false;
            }
        }

        /// <summary>This renderer's own copy of its first material.</summary>
        public Material material
        {
            get
            {
                Material[] all = materials;
                return all.Length > 0 ? all[0] : null;
            }
            set
            {
                if (_materials.Length == 0)
                    _materials = new Material[1];
                _materials[0] = value;
                _instanced = false;
            }
        }
    }

    /// <summary>Renders a static mesh.</summary>
    public class MeshRenderer : Renderer
    {
    }

    /// <summary>Renders a skinned (animated) mesh.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
    }

    /// <summary>
    /// Draws a trail behind a moving object.
    /// </summary>
    public class TrailRenderer : Renderer
    {
        /// <summary>Removes the trail drawn so far.</summary>
        public void Clear()
        {
        }
    }

    /// <summary>A blank particle effect.</summary>
    public class ParticleSystem : Component
    {
    }

    /// <summary>A blank animation controller asset.</summary>
    public class RuntimeAnimatorController : Object
    {
    }

    /// <summary>A blank avatar asset.</summary>
    public class Avatar : Object
    {
    }

    /// <summary>
    /// Holds animation parameters (readable back); no animation runs.
    /// </summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, int> _ints = new Dictionary<string, int>();
        private readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();

        /// <summary>The controller asset.</summary>
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>The avatar asset.</summary>
        public Avatar avatar { get; set; }

        /// <summary>Sets a float parameter.</summary>
        public void SetFloat(string name, float value) => _floats[name] = value;
        /// <summary>Reads a float parameter.</summary>
        public float GetFloat(string name) => _floats.TryGetValue(name, out float v) ? v : 0f;
        /// <summary>Sets an int parameter.</summary>
        public void SetInteger(string name, int value) => _ints[name] = value;
        /// <summary>Reads an int parameter.</summary>
        public int GetInteger(string name) => _ints.TryGetValue(name, out int v) ? v : 0;
        /// <summary>Sets a trigger.</summary>
        public void SetTrigger(string name) => _bools[name] = true;
    }

    /// <summary>
    /// A view into the world; nothing is drawn, but it projects points.
    /// </summary>
    public class Camera : Behaviour
    {
        private static readonly List<Camera> _cameras = new List<Camera>();

        /// <summary>Vertical field of view in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;
        /// <summary>Width divided by height.</summary>
        public float aspect { get; set; } = 16f / 9f;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                _cameras.RemoveAll(c => c._destroyed);
                foreach (Camera c in _cameras)
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera"))
                        return c;
                return null;
            }
        }

        private void Awake()
        {
            if (!_cameras.Contains(this))
                _cameras.Add(this);
        }

        /// <summary>Viewport point of a world point: x, y in 0..1 on screen, z metres in front.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * Math.Abs(local.z);
            if (halfHeight < 1E-6f)
                return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3(0.5f + local.x / (halfHeight * aspect) * 0.5f, 0.5f + local.y / halfHeight * 0.5f, local.z);
        }
    }

    /// <summary>
    /// Editor drawing helpers; nothing is drawn.
    /// </summary>
    public static class Gizmos
    {
        /// <summary>Colour of the next drawings.</summary>
        public static Color color { get; set; } = Color.white;
        /// <summary>Transform of the next drawings.</summary>
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>Draws a ray (no-op).</summary>
        public static void DrawRay(Vector3 from, Vector3 direction)
        {
        }

        /// <summary>Draws a wire box (no-op).</summary>
        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }

        /// <summary>Draws a wire sphere (no-op).</summary>
        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }
    }
}
