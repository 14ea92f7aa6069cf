// Stand-in for the Unity engine's rendering and media types (UnityEngine), as plain data: meshes,
// textures, shaders, materials, renderers, lights, particles, animators, audio clips and sprites.
// Nothing is drawn or played. Not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps meshes, textures, shaders, materials, renderers, lights and effects as plain fields; a
    /// renderer copies property-block colours into and out of a private block of its own.
    /// </summary>
    public enum TextureFormat { RGBA32, RGB24, ARGB32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Mesh : Object
    {
        private int[][] triangles = new int[1][];

        public Vector3[] vertices { get; set; }
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }

        public int subMeshCount
        {
            get => triangles.Length;
            set => Array.Resize(ref triangles, value);
        }

        public void SetTriangles(int[] indices, int submesh)
        {
            foreach (int i in indices)
                if (i < 0 || i >= vertices.Length) throw new ArgumentException("Triangle index out of range: " + i);
            triangles[submesh] = indices;
        }

        /// <summary>
        /// Empty, unlike Unity, which recomputes the mesh bounds from its vertices here.
        /// </summary>
        public void RecalculateBounds() { }
        public void RecalculateTangents() { }
    }

    public class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Empty, unlike Unity, which uploads the texture's pixel changes to the GPU here.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        /// <summary>Takes the image's size from a PNG header; anything else is refused.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG data is accepted and only its width and height are read, unlike Unity,
            // which also decodes JPG data and the pixels themselves.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal string[] properties = Array.Empty<string>();

        /// <summary>
        /// Only the name Standard is found, with four properties; Unity finds any shader that the
        /// build includes.
        /// </summary>
        public static Shader Find(string name) => name == "Standard"
            ? new Shader { name = name, properties = new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic" } }
            : null;

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Shader shader { get; set; }
        public Texture2D mainTexture { get; set; }
        public Color color { get; set; } = Color.white;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            mainTexture = source.mainTexture;
            color = source.color;
            floats = new Dictionary<string, float>(source.floats);
        }

        public bool HasProperty(string name) => shader != null && Array.IndexOf(shader.properties, name) >= 0;
        public void SetFloat(string name, float value) => floats[name] = value;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : default;
        public void Clear() => colors.Clear();
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public bool enabled = true;
        public Material[] sharedMaterials = Array.Empty<Material>();

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block.colors.Clear();
            foreach (KeyValuePair<int, Color> c in properties.colors) block.colors[c.Key] = c.Value;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.colors.Clear();
            foreach (KeyValuePair<int, Color> c in block.colors) dest.colors[c.Key] = c.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Color color = Color.white;
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f;
        public float intensity = 1f;
        public Color color = Color.white;
        public LightShadows shadows;
    }

    public class ParticleSystem : Component
    {
        public int timesPlayed;
        public void Play(bool withChildren) => timesPlayed++;
    }

    public class Animator : Behaviour { }

    public class AudioClip : Object { }

    public class Sprite : Object { }
}
