// Stand-in for Unity's rendering, written for the skate game: there is no renderer, so these
// only hold what the scripts set and read: Renderer and its bounds, meshes of the primitives,
// materials, textures, the camera and its projection, Gizmos and Shader property ids.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32, ARGB32, RGB24 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            _pixels = new Color32[width * height];
        }
        static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null) { _white = new Texture2D(4, 4); _white.SetPixels32(Array.ConvertAll(new Color32[16], _ => (Color32)Color.white)); }
                return _white;
            }
        }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void Apply() { }
    }

    public class Material : Object
    {
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly Dictionary<int, Vector2> _offsets = new Dictionary<int, Vector2>();
        public Color color { get; set; } = Color.white;
        public Material() { }
        /// <summary>A copy with the source's colour, floats and texture offsets.</summary>
        public Material(Material source)
        {
            color = source.color; name = source.name;
            _floats = new Dictionary<int, float>(source._floats);
            _offsets = new Dictionary<int, Vector2>(source._offsets);
        }
        public void SetFloat(int id, float v) => _floats[id] = v;
        public void SetTextureOffset(int id, Vector2 v) => _offsets[id] = v;
        public Vector2 GetTextureOffset(int id) => _offsets.TryGetValue(id, out var v) ? v : Vector2.zero;
    }

    public static class Shader
    {
        static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
            return id;
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public bool isReadable => true;
        public Bounds bounds
        {
            get
            {
                if (vertices.Length == 0) return new Bounds();
                var b = new Bounds(vertices[0], Vector3.zero);
                foreach (var v in vertices) b.Encapsulate(v);
                return b;
            }
        }
        internal static Mesh Primitive(PrimitiveType type)
        {
            // The corners of the primitive's box are enough for bounds and flat tops.
            Vector3 e = type == PrimitiveType.Plane ? new Vector3(5f, 0f, 5f)
                : type == PrimitiveType.Quad ? new Vector3(0.5f, 0.5f, 0f)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(0.5f, 1f, 0.5f)
                : new Vector3(0.5f, 0.5f, 0.5f);
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++)
                v.Add(new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
            return new Mesh { name = type.ToString(), vertices = v.ToArray() };
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component, ICopyHook
    {
        Material _own;
        /// <summary>A copied renderer shares the material until its own copy is asked for.</summary>
        void ICopyHook.Copied() { _own = null; }
        /// <summary>The mesh the bounds are measured on.</summary>
        internal virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>This renderer's own copy of its material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (_own == null) { _own = sharedMaterial != null ? new Material(sharedMaterial) : new Material(); sharedMaterial = _own; }
                return _own;
            }
            set { _own = value; sharedMaterial = value; }
        }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        /// <summary>The world box around the mesh's local box carried through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = BoundsMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var lb = mesh.bounds;
                var b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
        public Mesh sharedMesh { get; set; }
        // There is no skinning: the mesh stands as it was bound, carried by this transform.
        internal override Mesh BoundsMesh => sharedMesh;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public static Camera main => FindFirstObjectByType<Camera>();

        /// <summary>Screen pixels from the bottom left, and the depth along the view in z.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * v.z, w = h * Screen.width / Screen.height;
            if (Mathf.Abs(v.z) < 1e-6f) return new Vector3(0f, 0f, v.z);
            return new Vector3((v.x / w + 1f) * 0.5f * Screen.width, (v.y / h + 1f) * 0.5f * Screen.height, v.z);
        }
    }

    /// <summary>Editor drawing: there is no scene view, so lines go nowhere.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 a, Vector3 b) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
