// Stand-in for the Unity engine (rendering): not Unity's code. Written from the toolkit's calls; nothing is drawn, values are stored.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot, Point = 2 }
    public enum FogMode { Exponential = 2, ExponentialSquared }

    public class Renderer : Component
    {
        Dictionary<int, object> block = new Dictionary<int, object>();

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public bool forceRenderingOff { get; set; }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new Dictionary<int, object>(properties?.values ?? new Dictionary<int, object>());
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.values.Clear(); foreach (var p in block) dest.values[p.Key] = p.Value; }

        /// <summary>World bounds of the MeshFilter's mesh bounds (a mesh renderer); else a point at the position.</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter f = this is MeshRenderer ? GetComponent<MeshFilter>() : null;
                if (f == null || f.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds b = f.sharedMesh.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents, x = Vector3.zero;
                for (int i = 0; i < 3; i++)
                    x[i] = System.Math.Abs(m[i, 0]) * e.x + System.Math.Abs(m[i, 1]) * e.y + System.Math.Abs(m[i, 2]) * e.z;
                return new Bounds(c, x * 2f);
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        public int positionCount { get; set; }
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        /// <summary>
        /// The index and position are ignored and nothing is stored, while Unity keeps each
        /// position so GetPosition returns it.
        /// </summary>
        public void SetPosition(int index, Vector3 position) { }
    }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Play and Stop only flip isPlaying here, and no particles are emitted or simulated as
        /// they are in Unity.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader here, while Unity's Shader.Find returns null when no shader
        /// of that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };

        /// <summary>A fixed hash of the name, so ids are the same for a name on every call.</summary>
        public static int PropertyToID(string name)
        {
            int h = -2128831035;
            foreach (char c in name) h = (h ^ c) * 16777619;
            return h;
        }
    }

    /// <summary>Property values are stored by id; HasProperty is true for a property set on it (or its source).</summary>
    public class Material : Object
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        static readonly int ColorId = Shader.PropertyToID("_Color"), MainTexId = Shader.PropertyToID("_MainTex");

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            enableInstancing = source.enableInstancing;
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
            values = new Dictionary<int, object>(source.values);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = (int)RenderQueue.Geometry;
        public bool enableInstancing { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }
        public Color color { get => GetColor(ColorId); set => values[ColorId] = value; }
        public Texture mainTexture { get => values.TryGetValue(MainTexId, out object t) ? (Texture)t : null; set => values[MainTexId] = value; }

        public bool HasProperty(int id) => values.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetColor(int id, Color v) => values[id] = v;
        public void SetColor(string name, Color v) => SetColor(Shader.PropertyToID(name), v);
        public void SetFloat(int id, float v) => values[id] = v;
        public void SetFloat(string name, float v) => SetFloat(Shader.PropertyToID(name), v);
        public void SetVector(int id, Vector4 v) => values[id] = v;
        public void SetTextureScale(int id, Vector2 v) => values[~id] = v; // kept apart from the texture under ~id
        public float GetFloat(int id) => values.TryGetValue(id, out object v) ? (float)v : 0f;
        public Color GetColor(int id) => values.TryGetValue(id, out object v) ? (Color)v : Color.white;
        public Vector4 GetVector(int id) => values.TryGetValue(id, out object v) ? (Vector4)v : default;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void SetColor(int id, Color v) => values[id] = v;
        public void SetVector(int id, Vector4 v) => values[id] = v;
        public Vector4 GetVector(int id) => values.TryGetValue(id, out object v) ? (Vector4)v : default;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
    }

    public static class RenderSettings
    {
        static RenderSettings() => UnityStandIn.Engine.Resetting += () => { fog = false; fogMode = FogMode.ExponentialSquared; fogColor = Gray; fogDensity = 0.01f; };
        static readonly Color Gray = new Color(0.5f, 0.5f, 0.5f);

        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = Gray;
        public static float fogDensity { get; set; } = 0.01f;
    }

    public struct RenderParams
    {
        public RenderParams(Material mat) : this() { material = mat; receiveShadows = true; }
        public Material material { get; set; }
        public Bounds worldBounds { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public int layer { get; set; }
    }

    public static class Graphics
    {
        /// <summary>Nearest-pixel copy of the source, scaled to the destination's size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            Color32[] src = source.Pixels;
            int sw = source.width, sh = source.height;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int i = y * sh / dest.height * sw + x * sw / dest.width;
                    dest.px[y * dest.width + x] = src != null && i < src.Length ? src[i] : default;
                }
        }

        /// <summary>
        /// The body is empty, so nothing is queued or drawn, unlike Unity, which submits instanced
        /// draws of the mesh.
        /// </summary>
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount, int startInstance) where T : unmanaged { }
    }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction { Equal = 3, LessEqual = 4, Always = 8 }
    public enum CullMode { Off }
    public enum IndexFormat { UInt16, UInt32 }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum RenderQueue { Geometry = 2000 }
    public enum ShadowCastingMode { Off, On }
    public enum StencilOp { Keep, Zero, Replace }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraOverrideOption { On = 1, UsePipelineSettings }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's URP data, added when missing.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
