// Stand-in for the Unity engine's rendering objects (shaders, materials, textures, meshes, renderers,
// lights, cameras): state only, nothing is drawn; every value set is kept and can be read back.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    // The engine's numbers: shaders read these as floats, so the values matter.
    public enum BlendMode
    {
        Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5,
        OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10
    }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        /// <summary>
        /// An unknown name always gives a new shader here, unlike the engine, which returns null
        /// when it has no shader by that name.
        /// </summary>
        public static Shader Find(string name)
        {
            Shader s;
            // A destroyed shader compares equal to null, so it is replaced rather than handed out.
            if (!s_shaders.TryGetValue(name, out s) || s == null)
                s_shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            int id;
            if (!s_ids.TryGetValue(name, out id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        // The engine keeps ints as floats, so SetInt and SetFloat share one store.
        private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> m_colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, Texture2D> m_textures = new Dictionary<int, Texture2D>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();
        private readonly Dictionary<string, string> m_tags = new Dictionary<string, string>();

        private readonly Shader m_shader;
        // 2000 is the Geometry queue an opaque shader draws in.
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { m_shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            m_shader = source.m_shader;
            renderQueue = source.renderQueue;
            m_floats = new Dictionary<int, float>(source.m_floats);
            m_colors = new Dictionary<int, Color>(source.m_colors);
            m_textures = new Dictionary<int, Texture2D>(source.m_textures);
            m_keywords = new HashSet<string>(source.m_keywords);
            m_tags = new Dictionary<string, string>(source.m_tags);
        }

        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        /// <summary>
        /// Only properties already set on this material count here, while the engine answers from
        /// the properties its shader declares, whether or not they have been set.
        /// </summary>
        public bool HasProperty(int id) { return m_floats.ContainsKey(id) || m_colors.ContainsKey(id) || m_textures.ContainsKey(id); }

        public void SetFloat(int id, float value) { m_floats[id] = value; }
        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetInt(int id, int value) { m_floats[id] = value; }
        public void SetInt(string name, int value) { SetInt(Shader.PropertyToID(name), value); }
        public void SetColor(int id, Color value) { m_colors[id] = value; }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetTexture(int id, Texture2D value) { m_textures[id] = value; }

        // A colour the material does not hold reads as black with no alpha.
        public Color GetColor(int id) { Color v; m_colors.TryGetValue(id, out v); return v; }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }

        public void SetOverrideTag(string tag, string value) { m_tags[tag] = value; }
        public void EnableKeyword(string keyword) { m_keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_keywords.Remove(keyword); }
    }

    public class Texture2D : Object
    {
        private readonly int m_width;
        private readonly int m_height;
        private Color32[] m_pixels;

        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        /// <summary>
        /// The format and mipChain arguments are ignored here, while the engine uses them to choose
        /// the texture's pixel format and whether it has mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            m_width = width;
            m_height = height;
            m_pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != m_width * m_height)
                throw new ArgumentException("SetPixels32 needs width * height pixels");
            m_pixels = (Color32[])colors.Clone();
        }

        // The pixels are already kept here; there is no GPU copy to upload.
        public void Apply(bool updateMipmaps = true) { }
    }

    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector2[] m_uv = new Vector2[0];
        private int[] m_triangles = new int[0];

        // Arrays are copied in and out as the engine does, so a caller's array never aliases the mesh.
        public Vector3[] vertices { get { return Copy(m_vertices); } set { m_vertices = Copy(value); } }
        public Vector3[] normals { get { return Copy(m_normals); } set { m_normals = Copy(value); } }
        public Vector2[] uv { get { return Copy(m_uv); } set { m_uv = Copy(value); } }
        /// <summary>
        /// No setter here checks lengths or indices, while the engine reports an error and refuses
        /// triangles that point past the vertex array, or normals and uv whose counts differ from
        /// the vertex count.
        /// </summary>
        public int[] triangles { get { return Copy(m_triangles); } set { m_triangles = Copy(value); } }
        public Bounds bounds { get; set; }

        public void Clear()
        {
            m_vertices = new Vector3[0]; m_normals = new Vector3[0];
            m_uv = new Vector2[0]; m_triangles = new int[0];
            bounds = default(Bounds);
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default(Bounds); return; }
            Bounds b = new Bounds(m_vertices[0], Vector3.zero);
            for (int i = 1; i < m_vertices.Length; i++) b.Encapsulate(m_vertices[i]);
            bounds = b;
        }

        private static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> m_colors = new Dictionary<int, Color>();

        public bool isEmpty { get { return m_colors.Count == 0; } }

        public void SetColor(int id, Color value) { m_colors[id] = value; }
        public Color GetColor(int id) { Color v; m_colors.TryGetValue(id, out v); return v; }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public void Clear() { m_colors.Clear(); }

        internal void CopyTo(MaterialPropertyBlock dest)
        {
            dest.Clear();
            foreach (var kv in m_colors) dest.m_colors[kv.Key] = kv.Value;
        }
    }

    public class Renderer : Component
    {
        // Never changed in place (SetPropertyBlock replaces it), so clones may share it.
        private MaterialPropertyBlock m_block;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (m_block != null) m_block.CopyTo(dest);
            else dest.Clear();
        }

        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            if (block == null) { m_block = null; return; }
            m_block = new MaterialPropertyBlock();
            block.CopyTo(m_block);
        }
    }

    public class MeshRenderer : Renderer { }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public class Camera : Behaviour
    {
        // No tags here, so the first enabled camera stands for the one tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>()) if (c.enabled) return c;
                return null;
            }
        }

        public static Camera[] allCameras { get { return Array.FindAll(FindObjectsOfType<Camera>(), c => c.enabled); } }
        public static int allCamerasCount { get { return allCameras.Length; } }
    }

    public class AudioListener : Behaviour { }
}
