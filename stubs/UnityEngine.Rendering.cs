// Stand-in for the Unity engine's rendering types (UnityEngine, UnityEngine.Rendering). Nothing is
// rendered here: these types only compile and hold the values they are given.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile }

    public class Shader : Object
    {
        public bool isSupported => true;
        /// <summary>
        /// In this stub Find never gives null and isSupported is always true. Unity gives null for
        /// a shader name it does not know, and isSupported depends on the graphics hardware.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;
        /// <summary>
        /// In this stub the size, format and mip chain are ignored, and Apply below uploads
        /// nothing.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        public void SetPixels32(Color32[] colors) { _pixels = colors; }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; }
        /// <summary>
        /// In this stub this is always true, so code guarded by it always runs. Unity answers from
        /// the properties the material's shader declares.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void SetTexture(string name, Texture value) { _values[name] = value; }
        public void SetFloat(string name, float value) { _values[name] = value; }
        public void SetInt(string name, int value) { _values[name] = value; }
        public void SetColor(string name, Color value) { _values[name] = value; }
        public void SetOverrideTag(string tag, string value) { _values["tag:" + tag] = value; }
        public void EnableKeyword(string keyword) { _values["kw:" + keyword] = true; }
        public void DisableKeyword(string keyword) { _values["kw:" + keyword] = false; }
        public void SetShaderPassEnabled(string pass, bool enabled) { _values["pass:" + pass] = enabled; }
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) { _colors[name] = value; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public void SetVertices(Vector3[] v) { vertices = v; }
        /// <summary>
        /// In this stub the channel is ignored and any channel replaces uv. In Unity only channel 0
        /// sets uv, and higher channels fill uv2 and the rest.
        /// </summary>
        public void SetUVs(int channel, Vector2[] v) { uv = v; }
        public void SetTriangles(int[] t, int submesh) { triangles = t; }
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private MaterialPropertyBlock _block;
        public bool enabled { get; set; } = true;
        public Bounds bounds { get; set; }
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public void SetPropertyBlock(MaterialPropertyBlock block) { _block = block; }
    }

    public class MeshRenderer : Renderer { }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; }
        public float minVertexDistance { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool emitting { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Gradient colorGradient { get; set; }
        public AnimationCurve widthCurve { get; set; }
        public void Clear() { }
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; }
        public GradientAlphaKey[] alphaKeys { get; private set; }
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { colorKeys = colors; alphaKeys = alphas; }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys { get; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }
}
