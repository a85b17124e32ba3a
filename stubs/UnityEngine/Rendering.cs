// Stands in for the Unity engine's rendering, textures, light and sound (UnityEngine): each holds
// its data and draws or plays nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum RenderQueue { Geometry = 2000, Transparent = 3000 }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        Vector3[] verts = [], norms = [];
        Vector2[] uvs = [];
        int[] tris = [];
        public Bounds bounds;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public int[] triangles { get => (int[])tris.Clone(); set => tris = (int[])value.Clone(); }
        public void SetVertices(List<Vector3> v) => verts = v.ToArray();
        public void SetNormals(List<Vector3> n) => norms = n.ToArray();
        /// <summary>
        /// The channel argument is ignored and the one uv array is replaced, unlike Unity, which
        /// fills the given UV channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) => uvs = u.ToArray();
        /// <summary>
        /// The submesh argument is ignored, so the mesh keeps a single triangle list, unlike Unity,
        /// which sets that submesh's indices.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => tris = t.ToArray();
        public void RecalculateBounds()
        {
            bounds = new Bounds(verts.Length > 0 ? verts[0] : Vector3.zero, Vector3.zero);
            foreach (var v in verts) bounds.Encapsulate(v);
        }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class LODGroup : Component { }

    public class Renderer : Component
    {
        Material[] materials = [];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = [value]; }
    }

    public class MeshRenderer : Renderer { }

    public class Shader : Object
    {
        /// <summary>
        /// An unknown name gives a new empty Shader with that name in this stub, unlike Unity,
        /// which returns null.
        /// </summary>
        public static Shader Find(string name) => all.OfType<Shader>().FirstOrDefault(s => s.name == name) ?? new Shader { name = name };
    }

    public enum MaterialGlobalIlluminationFlags { None }

    // Properties are known by name once set.
    public class Material : Object
    {
        readonly Dictionary<string, object> props = new();
        readonly HashSet<string> keywords = new();
        readonly Dictionary<string, string> tags = new();
        public Shader shader;
        public int renderQueue = (int)RenderQueue.Geometry;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;

        public Material(Shader shader) => this.shader = shader;
        public Material(Material m)
        {
            name = m.name;
            shader = m.shader;
            props = new(m.props);
            keywords = new(m.keywords);
            tags = new(m.tags);
            renderQueue = m.renderQueue;
            globalIlluminationFlags = m.globalIlluminationFlags;
        }

        public bool HasProperty(string n) => props.ContainsKey(n);
        public void SetFloat(string n, float v) => props[n] = v;
        public void SetInt(string n, int v) => props[n] = (float)v;
        public void SetColor(string n, Color c) => props[n] = c;
        public Color GetColor(string n) => props.TryGetValue(n, out var v) && v is Color c ? c : default;
        public void SetTexture(string n, Texture t) => props[n] = t;
        public Texture GetTexture(string n) => props.TryGetValue(n, out var v) ? v as Texture : null;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public enum TextureFormat { RGBA32 = 4, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        public int width, height, anisoLevel = 1;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        internal Color32[] pixels = [];
        internal void Size(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format;
        public bool mipmaps, linear;
        internal byte[] raw = [];

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            Size(width, height);
            this.format = format;
            mipmaps = mipChain;
            this.linear = linear;
        }

        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// This stub does nothing, unlike Unity, which uploads the pixels to the GPU and can
        /// rebuild mipmaps.
        /// </summary>
        public void Apply(bool updateMipmaps = true) { }
        public void LoadRawTextureData(byte[] data) => raw = data;

        // Copies from the active render texture into this one.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = src.pixels[((int)source.y + y) * src.width + (int)source.x + x];
        }
    }

    public static class ImageConversion
    {
        // Reads a PNG's size from its header; the pixels stay blank.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data.Length < 24 || data[0] != 0x89 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            static int Big(byte[] b, int o) => b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3];
            tex.Size(Big(data, 16), Big(data, 20));
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var rt = new RenderTexture();
            rt.Size(width, height);
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture rt) => Object.DestroyImmediate(rt);
    }

    public static class Graphics
    {
        // Nearest-pixel copy, scaled to the target's size.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source.pixels.Length == 0) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f, spotAngle = 30f, innerSpotAngle;
        public LightShadows shadows;
        public Texture cookie;
    }

    public static class RenderSettings
    {
        public static Color ambientLight = new(0.2f, 0.2f, 0.2f);
        public static float ambientIntensity = 1f;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Gives the first enabled camera on an active object, unlike Unity, which looks for an
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => all.OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy);
    }

    public class AudioClip : Object
    {
        public int samples, channels, frequency;
        float[] data = [];
        public float length => samples / (float)frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offsetSamples)
        {
            Array.Copy(d, 0, data, offsetSamples * channels, Math.Min(d.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, spatialBlend, maxDistance = 500f;
        public bool loop, isPlaying;
        public void Play() => isPlaying = true;
    }
}
