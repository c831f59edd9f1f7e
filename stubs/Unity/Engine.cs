// Stand-in for the rest of Unity's engine (UnityEngine): time, screen, random, resources, rendering,
// animation, lights, particles, textures and fonts. Nothing is drawn; these hold their values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
        public static float unscaledDeltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime => unscaledDeltaTime * timeScale;
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920x1080 in this stub; Unity reports the current window or display resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
    }

    public static class Resources
    {
        internal static readonly List<Object> assets = new List<Object>();
        /// <summary>
        /// Only objects added to assets are found in this stub; Unity's also returns every loaded
        /// scene object, active or not.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => assets.OfType<T>().Where(o => o != null).ToArray();
    }

    public class Shader : Object
    {
        /// <summary>
        /// A new shader of any name is made on each call in this stub; Unity returns null for a
        /// name it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// Only shader, color and mainTexture are copied here; Unity's copy constructor copies
        /// every property, including those set through SetFloat and the other setters.
        /// </summary>
        public Material(Material source) { shader = source.shader; color = source.color; mainTexture = source.mainTexture; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string n, Color c) => values[n] = c;
        public void SetFloat(string n, float f) => values[n] = f;
        public void SetInt(string n, int i) => values[n] = i;
        public void SetTexture(string n, Texture t) => values[n] = t;
        /// <summary>
        /// True here only for names set on this material; Unity answers from the shader's
        /// properties.
        /// </summary>
        public bool HasProperty(string n) => values.ContainsKey(n);
        public void SetTextureScale(string n, Vector2 scale) => values[n + "_ST"] = scale;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string n, Color c) => values[n] = c;
        public void SetFloat(string n, float f) => values[n] = f;
        public void Clear() => values.Clear();
        public bool isEmpty => values.Count == 0;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Reading material gives the shared material itself here; Unity gives the renderer its own
        /// copy on first read.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        MaterialPropertyBlock block;
        public void SetPropertyBlock(MaterialPropertyBlock b) => block = b;
        /// <summary>
        /// Leaves b untouched in this stub; Unity fills it with the block the renderer holds.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock b) { }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds => MeshBounds(GetComponent<MeshFilter>()?.sharedMesh, transform);
        internal static Bounds MeshBounds(Mesh mesh, Transform t)
            => mesh == null ? new Bounds(t.position, Vector3.zero) : t.WorldBounds(mesh.bounds);
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public override Bounds bounds => MeshRenderer.MeshBounds(sharedMesh, rootBone != null ? rootBone : transform);
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void MarkDynamic() { }

        // A box of this size around the origin, as primitives and placeholder models use.
        internal static Mesh Box(Vector3 size)
        {
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++)
                v[i] = Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
            var m = new Mesh { vertices = v, triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 } };
            m.RecalculateBounds();
            return m;
        }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
        // Placeholder clips carry no curves: sampling leaves the bones as they are.
        public void SampleAnimation(GameObject go, float time) { }
    }

    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public float speed { get; set; } = 1f;
    }

    public enum LightType { Spot, Directional, Point }
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public sealed class ParticleSystem : Component
    {
        public struct MainModule
        {
            internal ParticleSystem owner;
            public bool useUnscaledTime { get => owner.unscaled; set => owner.unscaled = value; }
        }
        bool unscaled;
        public MainModule main => new MainModule { owner = this };
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Pause() => isPlaying = false;
        public void Stop() => isPlaying = false;
    }

    public sealed class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        public float time { get; set; } = 5f;
        /// <summary>
        /// Stays 0 here, since the stub records no positions; Unity's trail adds points as the
        /// object moves.
        /// </summary>
        public int positionCount { get; internal set; }
        public void Clear() => positionCount = 0;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Texture2D : Texture
    {
        internal Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; pixels = new Color[width * height];
        }
        public static Texture2D whiteTexture { get; } = Solid(Color.white);
        public static Texture2D blackTexture { get; } = Solid(Color.black);
        static Texture2D Solid(Color c) { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); return t; }
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void Apply() { }
        public void Compress(bool highQuality) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        // Decodes a PNG (or another format StbImageSharp reads); false on bad data.
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            width = img.Width; height = img.Height;
            pixels = new Color[width * height];
            // Unity's rows run bottom to top.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color(img.Data[i] / 255f, img.Data[i + 1] / 255f, img.Data[i + 2] / 255f, img.Data[i + 3] / 255f);
                }
            return true;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }
    public sealed class LineRenderer : Renderer { }
    public sealed class SpriteRenderer : Renderer { }
    public sealed class LODGroup : Component { }
    public class Joint : Component { }

    public sealed class Font : Object
    {
        public Font(string name) { this.name = name; Resources.assets.Add(this); }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum CullMode { Off, Front, Back }
}
