// Stand-in for Unity's rendering objects (materials, shaders, textures, sprites, meshes, renderers,
// lights, trails, lines, gradients, curves, cameras), PNG loading and bodies, written from what the
// mod calls. There is no renderer: they keep what is set on them. Particles are in Particules.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Trouves = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        internal static readonly List<string> Noms = new List<string>();

        /// <summary>Every name answers: a shader of that name, the same one for each call.</summary>
        public static Shader Find(string name)
        {
            // A name with no such shader still gets a new shader here, whereas Unity's Shader.Find
            // returns null for a shader it cannot find.
            if (!Trouves.TryGetValue(name, out Shader s) || !s) Trouves[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id))
            {
                Ids[name] = id = Noms.Count;
                Noms.Add(name);
            }
            return id;
        }
    }

    /// <summary>
    /// Keeps colours, textures and floats per property name (ids from Shader.PropertyToID map to
    /// their name) and its keywords. A property exists once it holds a value; copies carry them.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> valeurs;
        private readonly HashSet<string> motsCles;
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
            valeurs = new Dictionary<string, object>();
            motsCles = new HashSet<string>();
        }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            valeurs = new Dictionary<string, object>(source.valeurs);
            motsCles = new HashSet<string>(source.motsCles);
        }

        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        /// <summary>
        /// This answers whether a value was set, whereas Unity's HasProperty answers from the
        /// shader's declared properties, set or not.
        /// </summary>
        public bool HasProperty(string name) { return valeurs.ContainsKey(name); }

        public void SetColor(string name, Color value) { valeurs[name] = value; }
        public void SetColor(int nameID, Color value) { SetColor(Shader.Noms[nameID], value); }
        public Color GetColor(string name) { return valeurs.TryGetValue(name, out object v) && v is Color c ? c : default(Color); }
        public void SetTexture(string name, Texture value) { valeurs[name] = value; }
        public void SetTexture(int nameID, Texture value) { SetTexture(Shader.Noms[nameID], value); }
        public Texture GetTexture(string name) { return valeurs.TryGetValue(name, out object v) ? v as Texture : null; }
        public void SetFloat(string name, float value) { valeurs[name] = value; }

        public void EnableKeyword(string keyword) { motsCles.Add(keyword); }
        public bool IsKeywordEnabled(string keyword) { return motsCles.Contains(keyword); }
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        internal int largeur, hauteur;
        public int width { get { return largeur; } }
        public int height { get { return hauteur; } }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public int anisoLevel = 1;
    }

    /// <summary>Pixels kept row by row, row 0 at the bottom as in Unity.</summary>
    public class Texture2D : Texture
    {
        internal Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// textureFormat and mipChain are ignored, and pixels are always kept as Color32 whatever
        /// format is asked for.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Redimensionner(width, height); }

        internal void Redimensionner(int l, int h)
        {
            largeur = l;
            hauteur = h;
            pixels = new Color32[l * h];
        }

        public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }
        /// <summary>
        /// Does nothing here, since nothing reads the pixels for drawing; Unity uploads them to the
        /// GPU at this call.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Copies a block of RenderTexture.active into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            // With no active RenderTexture nothing is copied, where Unity reads from the screen
            // instead; pixels outside either texture are skipped silently.
            if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < rt.largeur && sy < rt.hauteur && dx < largeur && dy < hauteur) pixels[dy * largeur + dx] = rt.pixels[sy * rt.largeur + sx];
                }
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) { return LoadImage(tex, data, false); }

        /// <summary>Decodes the image (StbImageSharp) to RGBA, the bottom row first as in Unity.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Redimensionner(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int o = ((image.Height - 1 - y) * image.Width + x) * 4;
                    tex.pixels[y * image.Width + x] = new Color32(image.Data[o], image.Data[o + 1], image.Data[o + 2], image.Data[o + 3]);
                }
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        internal readonly Color32[] pixels;
        public static RenderTexture active;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            largeur = width;
            hauteur = height;
            pixels = new Color32[width * height];
        }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // Always a new texture, with no pool of temporary textures to reuse as in Unity.
            return new RenderTexture(width, height, depthBuffer, format);
        }
        public static void ReleaseTemporary(RenderTexture temp) { DestroyImmediate(temp); }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Sprite : Object
    {
        private Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        }
        /// <summary>pivot is given relative to the rect and kept in pixels, as Unity answers it.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            return new Sprite
            {
                texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit, border = border
            };
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    /// <summary>Vertex data and one triangle list per submesh; every getter hands out a copy.</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] sommets = new Vector3[0], normales = new Vector3[0];
        private Vector2[] uvs = new Vector2[0];
        private Vector4[] tangentes = new Vector4[0];
        private BoneWeight[] poids = new BoneWeight[0];
        private Matrix4x4[] poses = new Matrix4x4[0];
        private List<int[]> sousMaillages = new List<int[]> { new int[0] };

        public Vector3[] vertices { get { return (Vector3[])sommets.Clone(); } set { sommets = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])normales.Clone(); } set { normales = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])uvs.Clone(); } }
        public Vector4[] tangents { get { return (Vector4[])tangentes.Clone(); } }
        public BoneWeight[] boneWeights { get { return (BoneWeight[])poids.Clone(); } set { poids = (BoneWeight[])value.Clone(); } }
        public Matrix4x4[] bindposes { get { return (Matrix4x4[])poses.Clone(); } set { poses = (Matrix4x4[])value.Clone(); } }
        public int[] triangles
        {
            get { return sousMaillages.SelectMany(t => t).ToArray(); }
            set { sousMaillages = new List<int[]> { (int[])value.Clone() }; RecalculateBounds(); }
        }
        public Bounds bounds { get; private set; }
        public bool isReadable { get { return true; } }
        public int vertexCount { get { return sommets.Length; } }
        public int subMeshCount
        {
            get { return sousMaillages.Count; }
            set { while (sousMaillages.Count < value) sousMaillages.Add(new int[0]); sousMaillages.RemoveRange(value, sousMaillages.Count - value); }
        }

        public void SetVertices(List<Vector3> inVertices) { sommets = inVertices.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { normales = inNormals.ToArray(); }
        /// <summary>
        /// Channels other than 0 are dropped without notice, whereas Unity keeps several UV
        /// channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) this.uvs = uvs.ToArray(); }
        public void SetTangents(List<Vector4> inTangents) { tangentes = inTangents.ToArray(); }
        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (subMeshCount <= submesh) subMeshCount = submesh + 1;
            sousMaillages[submesh] = triangles.ToArray();
            RecalculateBounds();
        }
        public void MarkDynamic() { }
        public void Clear()
        {
            sommets = new Vector3[0]; normales = new Vector3[0]; uvs = new Vector2[0]; tangentes = new Vector4[0]; poids = new BoneWeight[0];
            sousMaillages = new List<int[]> { new int[0] };
            bounds = default(Bounds);
        }

        public void RecalculateBounds()
        {
            Bounds b = new Bounds(sommets.Length > 0 ? sommets[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 p in sommets) b.Encapsulate(p);
            bounds = b;
        }

        /// <summary>Tangents from the UV directions of the triangles, made square to the normals.</summary>
        public void RecalculateTangents()
        {
            int n = sommets.Length;
            Vector3[] t = new Vector3[n], b = new Vector3[n];
            int[] tri = triangles;
            for (int i = 0; i + 2 < tri.Length && uvs.Length == n; i += 3)
            {
                int i0 = tri[i], i1 = tri[i + 1], i2 = tri[i + 2];
                Vector3 e1 = sommets[i1] - sommets[i0], e2 = sommets[i2] - sommets[i0];
                Vector2 d1 = uvs[i1] - uvs[i0], d2 = uvs[i2] - uvs[i0];
                float r = d1.x * d2.y - d2.x * d1.y;
                if (Mathf.Abs(r) < 1e-12f) continue;
                Vector3 sd = (e1 * d2.y - e2 * d1.y) / r, td = (e2 * d1.x - e1 * d2.x) / r;
                foreach (int k in new[] { i0, i1, i2 }) { t[k] += sd; b[k] += td; }
            }
            tangentes = new Vector4[n];
            for (int k = 0; k < n; k++)
            {
                Vector3 nk = normales.Length == n ? normales[k] : Vector3.up;
                Vector3 tk = (t[k] - nk * Vector3.Dot(nk, t[k])).normalized;
                tangentes[k] = new Vector4(tk.x, tk.y, tk.z, Vector3.Dot(Vector3.Cross(nk, tk), b[k]) < 0f ? -1f : 1f);
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    /// <summary>
    /// sharedMaterials are shared with whoever set them; material is this renderer's own copy of
    /// the first one, made on first access.
    /// </summary>
    public class Renderer : Component
    {
        [SerializeField] private Material[] partages = new Material[0];
        private bool propre;
        public bool forceRenderingOff;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material[] sharedMaterials { get { return (Material[])partages.Clone(); } set { partages = (Material[])value.Clone(); propre = false; } }
        public Material sharedMaterial
        {
            get { return partages.Length > 0 ? partages[0] : null; }
            set { if (partages.Length == 0) partages = new Material[1]; partages[0] = value; propre = false; }
        }
        public Material material
        {
            get
            {
                if (!propre && sharedMaterial != null)
                {
                    partages[0] = new Material(partages[0]) { name = partages[0].name + " (Instance)" };
                    propre = true;
                }
                return sharedMaterial;
            }
        }

        /// <summary>World bounds: the mesh's box through the transform; a point for the others.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds? local = this is SkinnedMeshRenderer s ? s.localBounds : GetComponent<MeshFilter>()?.sharedMesh?.bounds;
                // Renderers with no mesh, such as LineRenderer and TrailRenderer, get an empty box
                // at the transform's position, whereas Unity bounds what they draw.
                if (local == null) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = local.Value.center, e = local.Value.extents;
                Bounds b = new Bounds(m.MultiplyPoint3x4(c - e), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        [SerializeField] private bool bornesPosees;
        [SerializeField] private Bounds bornes;

        /// <summary>The mesh's bounds until set.</summary>
        public Bounds localBounds
        {
            get { return bornesPosees || sharedMesh == null ? bornes : sharedMesh.bounds; }
            set { bornes = value; bornesPosees = true; }
        }

        /// <summary>
        /// Linear blend skinning of sharedMesh by the bones' current pose (localToWorldMatrix ×
        /// bindpose, weighted), into this renderer's local space.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            Vector3[] v = sharedMesh.vertices;
            BoneWeight[] p = sharedMesh.boneWeights;
            Matrix4x4[] liaisons = sharedMesh.bindposes;
            if (bones != null && bones.Length > 0 && p.Length == v.Length && liaisons.Length == bones.Length)
            {
                Matrix4x4 local = transform.worldToLocalMatrix;
                Matrix4x4[] os = bones.Select((o, i) => o != null ? local * o.localToWorldMatrix * liaisons[i] : Matrix4x4.zero).ToArray();
                for (int i = 0; i < v.Length; i++)
                {
                    BoneWeight w = p[i];
                    v[i] = os[w.boneIndex0].MultiplyPoint3x4(v[i]) * w.weight0 + os[w.boneIndex1].MultiplyPoint3x4(v[i]) * w.weight1
                         + os[w.boneIndex2].MultiplyPoint3x4(v[i]) * w.weight2 + os[w.boneIndex3].MultiplyPoint3x4(v[i]) * w.weight3;
                }
            }
            // Only positions and triangles reach the baked mesh; Unity's BakeMesh also writes
            // normals, UVs and the other vertex data.
            mesh.vertices = v;
            mesh.triangles = sharedMesh.triangles;
        }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public LightShadows shadows;
        public LightRenderMode renderMode;
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
        public int cullingMask = -1;
    }

    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum LineAlignment { View, TransformZ }

    public sealed class LineRenderer : Renderer
    {
        public Gradient colorGradient = new Gradient();
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time = 5f;
        public float minVertexDistance = 0.1f;
        public AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0f, 1f));
        public Gradient colorGradient = new Gradient();
        public LineTextureMode textureMode;
        public LineAlignment alignment;
        public int numCapVertices;
        public bool emitting = true;
    }

    public enum GradientMode { Blend, Fixed, PerceptualBlend }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Its keys, handed out as copies (white and opaque until set).</summary>
    [Serializable]
    public class Gradient
    {
        [SerializeField] private GradientColorKey[] couleurs = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] private GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode;

        public GradientColorKey[] colorKeys { get { return (GradientColorKey[])couleurs.Clone(); } }
        public GradientAlphaKey[] alphaKeys { get { return (GradientAlphaKey[])alphas.Clone(); } }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            couleurs = (GradientColorKey[])colorKeys.Clone();
            alphas = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1 }

    public sealed class Camera : Behaviour
    {
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
        public bool allowHDR = true;
        public bool allowMSAA = true;
        public RenderTexture targetTexture;

        /// <summary>Draws nothing: a solid-colour camera only clears its target to the background.</summary>
        public void Render()
        {
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor) Array.Fill(targetTexture.pixels, (Color32)backgroundColor);
        }
    }

    /// <summary>Its position and rotation are its transform's.</summary>
    public sealed class Rigidbody : Component
    {
        /// <summary>
        /// Only stored; nothing in this stub moves the body by it, whereas Unity's physics step
        /// does.
        /// </summary>
        public Vector3 linearVelocity;
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
