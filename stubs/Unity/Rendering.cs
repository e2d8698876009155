// Stand-in for UnityEngine's rendering API (not Unity's code): meshes, shaders, materials, textures,
// renderers, lights and cameras keep what they are given; Graphics.DrawMesh records calls instead of drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum BlendMode { One = 1, DstColor = 2, SrcColor = 3, OneMinusSrcAlpha = 10 }
    public enum BlendOp { Add = 0, Max = 4 }
    public enum CompareFunction { LessEqual = 4, Greater = 5, Always = 8 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4, DXT1 = 10, DXT5 = 12, BC7 = 25, BC4 = 26 }
    public enum LightType { Point = 2 }
    public enum LightShadows { None = 0 }
    public enum LineAlignment { View = 0 }
    public enum LineTextureMode { Stretch = 0 }
    [Flags] public enum DepthTextureMode { Depth = 1 }
    public enum SkinQuality { Auto = 0 }

    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[][] uvs = { new Vector2[0] };
        Color[] cols = new Color[0];
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] binds = new Matrix4x4[0];
        List<int[]> submeshes = new List<int[]> { new int[0] };
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = Copy(value); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = Copy(value); }
        public Vector2[] uv { get => (Vector2[])uvs[0].Clone(); set => uvs[0] = Copy(value); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = Copy(value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = Copy(value); }
        public int vertexCount => verts.Length;
        /// <summary>
        /// isReadable is fixed at true, whereas in Unity a mesh imported without Read/Write enabled
        /// reports false and refuses script access to its data.
        /// </summary>
        public bool isReadable => true;

        // Like Unity: reading gives every submesh's indices, assigning makes a single submesh.
        public int[] triangles
        {
            get => submeshes.SelectMany(s => s).ToArray();
            set { submeshes = new List<int[]> { Copy(value) }; }
        }
        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count > value) submeshes.RemoveAt(submeshes.Count - 1);
                while (submeshes.Count < value) submeshes.Add(new int[0]);
            }
        }
        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();
        public void SetTriangles(int[] triangles, int submesh) => submeshes[submesh] = Copy(triangles);
        public void SetTriangles(List<int> triangles, int submesh) => submeshes[submesh] = triangles.ToArray();
        public void SetVertices(List<Vector3> inVertices) => verts = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => cols = inColors.ToArray();
        public void SetUVs(int channel, List<Vector2> inUvs)
        {
            if (uvs.Length <= channel) Array.Resize(ref uvs, channel + 1);
            uvs[channel] = inUvs.ToArray();
        }

        public void Clear()
        {
            verts = new Vector3[0]; norms = new Vector3[0]; cols = new Color[0]; weights = new BoneWeight[0];
            uvs = new[] { new Vector2[0] }; submeshes = new List<int[]> { new int[0] }; bounds = default;
        }
        public void MarkDynamic() { }
        /// <summary>
        /// RecalculateTangents is empty and the stub keeps no tangents at all, while Unity computes
        /// them from the mesh's normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (Vector3 v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * .5f, max - min);
        }
        // Each vertex gets the sum of its triangles' area-weighted face normals, normalised.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (int[] s in submeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += face; n[s[i + 1]] += face; n[s[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }

        protected internal override Object CloneObject()
        {
            var m = (Mesh)base.CloneObject();
            m.verts = Copy(verts); m.norms = Copy(norms); m.cols = Copy(cols); m.weights = Copy(weights); m.binds = Copy(binds);
            m.uvs = uvs.Select(a => Copy(a)).ToArray(); m.submeshes = submeshes.Select(a => Copy(a)).ToList();
            return m;
        }
        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
    }

    public class Shader : Object
    {
        static readonly List<Shader> all = new List<Shader>();
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly HashSet<string> others = new HashSet<string>();
        /// <summary>
        /// Always true here, whereas Unity reports whether the shader can run on the current
        /// graphics hardware.
        /// </summary>
        public bool isSupported => true;

        internal static Shader Create(string name, IDictionary<string, float> floatDefaults, params string[] otherProperties)
        {
            var s = new Shader { name = name };
            foreach (var p in floatDefaults) s.floats[p.Key] = p.Value;
            s.others.UnionWith(otherProperties);
            all.Add(s);
            return s;
        }
        /// <summary>
        /// Find sees only shaders registered through Create, so any other name gives null, whereas
        /// Unity looks among the shaders known to the project or build.
        /// </summary>
        public static Shader Find(string name) => all.FirstOrDefault(s => s && s.name == name);
        internal bool Has(string property) => floats.ContainsKey(property) || others.Contains(property);
    }

    public class Material : Object
    {
        Shader shaderValue;
        internal Dictionary<string, float> floats = new Dictionary<string, float>();
        internal Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        internal Dictionary<string, Vector4[]> vectorArrays = new Dictionary<string, Vector4[]>();
        internal Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        internal Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>(), scales = new Dictionary<string, Vector2>();
        internal HashSet<string> keywords = new HashSet<string>();
        public int renderQueue { get; set; } = 2000;
        public Shader shader => shaderValue;

        public Material(Shader shader)
        {
            shaderValue = shader;
            if (shader) foreach (var p in shader.floats) floats[p.Key] = p.Value;
        }
        public Material(Material source) { name = source.name; CopyFrom(source); }

        void CopyFrom(Material s)
        {
            shaderValue = s.shaderValue; renderQueue = s.renderQueue;
            floats = new Dictionary<string, float>(s.floats); colors = new Dictionary<string, Color>(s.colors);
            vectors = new Dictionary<string, Vector4>(s.vectors); textures = new Dictionary<string, Texture>(s.textures);
            vectorArrays = s.vectorArrays.ToDictionary(p => p.Key, p => (Vector4[])p.Value.Clone());
            offsets = new Dictionary<string, Vector2>(s.offsets); scales = new Dictionary<string, Vector2>(s.scales);
            keywords = new HashSet<string>(s.keywords);
        }
        protected internal override Object CloneObject()
        {
            var m = (Material)base.CloneObject();
            m.CopyFrom(this);
            return m;
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => shaderValue && shaderValue.Has(name);
        public float GetFloat(string name) => floats.TryGetValue(name, out float v) ? v : 0f;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetVector(string name, Vector4 value) => vectors[name] = value;
        public void SetVectorArray(string name, Vector4[] values) => vectorArrays[name] = (Vector4[])values.Clone();
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public void SetTextureOffset(string name, Vector2 value) => offsets[name] = value;
        public void SetTextureScale(string name, Vector2 value) => scales[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void Clear() => values.Clear();
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetFloatArray(string name, float[] values) => this.values[name] = values.Clone();
        public void SetMatrix(string name, Matrix4x4 value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetVectorArray(string name, Vector4[] values) => this.values[name] = values.Clone();
        internal void CopyFrom(MaterialPropertyBlock source)
        {
            values.Clear();
            if (source != null) foreach (var p in source.values) values[p.Key] = p.Value;
        }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; }
        public int mipmapCount { get; internal set; }
        internal readonly bool linear;
        internal byte[] rawData;
        internal Color[] pixels;
        internal bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain ? FullChain(width, height) : 1, linear) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat; mipmapCount = mipCount; this.linear = linear;
        }
        internal static int FullChain(int w, int h) { int n = 1; for (int s = Math.Max(w, h); s > 1; s >>= 1) n++; return n; }

        public void LoadRawTextureData(byte[] data) => rawData = (byte[])data.Clone();
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        /// <summary>
        /// Apply only drops readability when asked: updateMipmaps is ignored and nothing is
        /// uploaded, whereas Unity sends pending pixel changes to the GPU and can rebuild the mip
        /// levels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) readable = false; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        internal Rect rect;
        internal Vector2 pivot;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public class TextAsset : Object
    {
        public byte[] bytes { get; internal set; }
    }

    public static class Resources
    {
        // Nothing is registered as a Unity resource in the stand-in.
        public static T Load<T>(string path) where T : Object => null;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// A fixed answer for five formats, whereas Unity asks the current graphics device, so
        /// there the result varies by platform.
        /// </summary>
        public static bool SupportsTextureFormat(TextureFormat format) => format switch
        {
            TextureFormat.DXT1 or TextureFormat.DXT5 or TextureFormat.BC4 or TextureFormat.BC7 or TextureFormat.RGBA32 => true,
            _ => false,
        };
    }

    public static class ImageConversion
    {
        // Reads only the size from a PNG (IHDR) or JPEG (SOF marker) header; pixels are not decoded.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            int w, h;
            if (!PngSize(data, out w, out h) && !JpegSize(data, out w, out h)) return false;
            tex.width = w; tex.height = h; tex.rawData = null; tex.pixels = null;
            if (tex.mipmapCount > 1) tex.mipmapCount = Texture2D.FullChain(w, h);
            return true;
        }
        static int BigEndian(byte[] d, int at, int count) { int v = 0; for (int i = 0; i < count; i++) v = v << 8 | d[at + i]; return v; }
        static bool PngSize(byte[] d, out int w, out int h)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            w = h = 0;
            if (d.Length < 24 || !d.Take(8).SequenceEqual(signature) || System.Text.Encoding.ASCII.GetString(d, 12, 4) != "IHDR") return false;
            w = BigEndian(d, 16, 4); h = BigEndian(d, 20, 4);
            return w > 0 && h > 0;
        }
        static bool JpegSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            int i = 2;
            while (i + 3 < d.Length)
            {
                if (d[i] != 0xFF) return false;
                int marker = d[i + 1];
                if (marker == 0xFF) { i++; continue; }
                if (marker == 0x01 || marker >= 0xD0 && marker <= 0xD7) { i += 2; continue; }
                int length = BigEndian(d, i + 2, 2);
                bool frame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (frame && i + 8 < d.Length) { h = BigEndian(d, i + 5, 2); w = BigEndian(d, i + 7, 2); return w > 0 && h > 0; }
                if (marker == 0xD9 || marker == 0xDA) return false;
                i += 2 + length;
            }
            return false;
        }
    }

    public static class Graphics
    {
        public struct DrawCall
        {
            public Mesh mesh; public Matrix4x4 matrix; public Material material; public int submesh; public Camera camera;
        }
        public static List<DrawCall> Calls = new List<DrawCall>();
        internal static void BeginFrame() => Calls.Clear();

        /// <summary>
        /// Only mesh, matrix, material, submesh and camera are recorded, and the layer, property
        /// block and shadow settings are dropped, although Unity renders with all of them.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows) =>
            Calls.Add(new DrawCall { mesh = mesh, matrix = matrix, material = material, submesh = submeshIndex, camera = camera });
        /// <summary>
        /// probeAnchor and lightProbeUsage are discarded here, whereas Unity uses them to light the
        /// mesh from probes.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor, LightProbeUsage lightProbeUsage) =>
            DrawMesh(mesh, matrix, material, layer, camera, submeshIndex, properties, castShadows, receiveShadows);
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public float fieldOfView = 60f, aspect = 16f / 9f, nearClipPlane = .3f, farClipPlane = 1000f, orthographicSize = 5f;
        public bool orthographic;
        public DepthTextureMode depthTextureMode;

        static List<Camera> Active() => FindObjectsOfType<Camera>().Where(c => c.enabled).ToList();
        /// <summary>
        /// The first enabled camera of any kind, whereas Unity returns the first enabled camera
        /// tagged MainCamera, so a scene with several cameras may give a different one.
        /// </summary>
        public static Camera main => Active().FirstOrDefault();
        internal static void PreCullAll() { foreach (Camera c in Active()) onPreCull?.Invoke(c); }

        // OpenGL convention, as Unity reports it: camera space looks down -Z, clip z runs -1..1.
        public Matrix4x4 projectionMatrix
        {
            get
            {
                var m = new Matrix4x4();
                float depth = farClipPlane - nearClipPlane;
                if (orthographic)
                {
                    m[0, 0] = 1f / (orthographicSize * aspect); m[1, 1] = 1f / orthographicSize;
                    m[2, 2] = -2f / depth; m[2, 3] = -(farClipPlane + nearClipPlane) / depth; m[3, 3] = 1f;
                }
                else
                {
                    float f = 1f / Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
                    m[0, 0] = f / aspect; m[1, 1] = f;
                    m[2, 2] = -(farClipPlane + nearClipPlane) / depth; m[2, 3] = -2f * farClipPlane * nearClipPlane / depth; m[3, 2] = -1f;
                }
                return m;
            }
        }
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                for (int c = 0; c < 4; c++) m[2, c] = -m[2, c];
                return m;
            }
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float halfHeight = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad) * position.z;
            var local = new Vector3((position.x * 2f - 1f) * halfHeight * aspect, (position.y * 2f - 1f) * halfHeight, position.z);
            return transform.position + transform.rotation * local;
        }
    }

    public static class GL
    {
        // Maps clip z from -1..1 to 0..1; a render texture target also flips Y.
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            Matrix4x4 m = proj;
            for (int c = 0; c < 4; c++)
            {
                m[2, c] = .5f * proj[2, c] + .5f * proj[3, c];
                if (renderIntoTexture) m[1, c] = -proj[1, c];
            }
            return m;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true, forceRenderingOff;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set
            {
                var m = sharedMaterials.Length > 0 ? (Material[])sharedMaterials.Clone() : new Material[1];
                m[0] = value; sharedMaterials = m;
            }
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block.CopyFrom(properties);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
        public SkinQuality quality;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class LineRenderer : Renderer
    {
        public AnimationCurve widthCurve;
        public LineAlignment alignment;
        public LineTextureMode textureMode;
        public int numCapVertices, numCornerVertices;
        public Color startColor = Color.white, endColor = Color.white;
        public bool useWorldSpace = true;
        public float widthMultiplier = 1f;
        [SerializeField] internal Vector3[] positions = new Vector3[0];

        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, this.positions, Math.Min(positions.Length, this.positions.Length));
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightType type = LightType.Point;
        public LightShadows shadows;
    }

    public class CanvasRenderer : Component { }
}
