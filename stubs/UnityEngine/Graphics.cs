// Stand-in for the Unity engine: cameras, lights, meshes, materials and textures. Nothing is drawn;
// these hold their data, and the camera projects points with a real perspective.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> All = new List<Camera>();

        public Camera() { All.Add(this); }

        /// The first enabled, active camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                All.RemoveAll(c => c.Destroyed);
                foreach (var c in All)
                    if (c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public bool allowHDR { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        // Half extents of the view at distance 1, from the vertical field of view and the screen's aspect.
        private Vector2 Slope()
        {
            var h = Mathf.Sin(fieldOfView * Mathf.Deg2Rad / 2f) / Mathf.Cos(fieldOfView * Mathf.Deg2Rad / 2f);
            return new Vector2(h * Screen.width / Screen.height, h);
        }

        /// A ray from the near plane through a screen pixel (origin bottom-left).
        public Ray ScreenPointToRay(Vector3 p)
        {
            var s = Slope();
            var local = new Vector3((2f * p.x / Screen.width - 1f) * s.x, (2f * p.y / Screen.height - 1f) * s.y, 1f);
            var t = transform;
            return new Ray(t.position + t.rotation * (local * nearClipPlane), t.rotation * local);
        }

        /// Pixel coordinates (origin bottom-left), with z the depth in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var s = Slope();
            var t = transform;
            var local = Quaternion.Inverse(t.rotation) * (p - t.position);
            return new Vector3(
                (local.x / (local.z * s.x) + 1f) / 2f * Screen.width,
                (local.y / (local.z * s.y) + 1f) / 2f * Screen.height,
                local.z);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public sealed class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode { get; set; }
        public ReflectionProbeRefreshMode refreshMode { get; set; }
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }
        public Vector3 size { get; set; }
        public bool hdr { get; set; }
        public float farClipPlane { get; set; }
        public float shadowDistance { get; set; }
        public int importance { get; set; }
        public int resolution { get; set; }
        private int _renders;
        public int RenderProbe() => ++_renders;
    }

    public class BoxCollider : Component
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private bool _instanced;
        private Dictionary<int, MaterialPropertyBlock> _blocks = new Dictionary<int, MaterialPropertyBlock>();

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }

        /// This renderer's own copies of its materials, made on first use.
        public Material[] materials
        {
            get
            {
                if (!_instanced)
                {
                    _instanced = true;
                    // Unity also renames each copied material with an " (Instance)" suffix; here
                    // the copies keep their source names, so a name alone cannot tell a copy from
                    // a shared material.
                    _materials = Array.ConvertAll(_materials, m => m == null ? null : new Material(m));
                }
                return (Material[])_materials.Clone();
            }
        }

        /// The world-space box around the mesh of this object's MeshFilter.
        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var m = transform.localToWorldMatrix;
                if (mesh == null) return new Bounds(m.GetPosition(), Vector3.zero);
                var local = mesh.bounds;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (var c = 0; c < 8; c++)
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f))));
                return b;
            }
        }

        internal override Object CloneComponent()
        {
            var r = (Renderer)base.CloneComponent();
            r._materials = (Material[])_materials.Clone();
            r._blocks = new Dictionary<int, MaterialPropertyBlock>(_blocks);
            return r;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) _blocks.Remove(materialIndex);
            else _blocks[materialIndex] = properties.Copy();
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
            properties.CopyFrom(_blocks.TryGetValue(materialIndex, out var b) ? b : new MaterialPropertyBlock());
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public void SetColor(string n, Color c) => _colors[n] = c;

        internal MaterialPropertyBlock Copy()
        {
            var b = new MaterialPropertyBlock();
            b.CopyFrom(this);
            return b;
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _colors.Clear();
            foreach (var kv in other._colors) _colors[kv.Key] = kv.Value;
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private readonly List<int[]> _subMeshes = new List<int[]> { new int[0] };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; private set; }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int subMeshCount => _subMeshes.Count;

        /// Setting the vertices refits the bounds, as in Unity.
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                _vertices = (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in _subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                _subMeshes.Clear();
                _subMeshes.Add((int[])value.Clone());
            }
        }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetTangents(List<Vector4> t) => tangents = t.ToArray();

        public void SetUVs(int ch, List<Vector2> uvs)
        {
            // Any channel but 0 is dropped in this stub, whereas Unity keeps a separate UV set for
            // each channel.
            if (ch == 0) uv = uvs.ToArray();
        }

        public void SetTriangles(List<int> t, int sub)
        {
            while (_subMeshes.Count <= sub) _subMeshes.Add(new int[0]);
            // Unity refuses a submesh index at or past subMeshCount; this stub instead pads the
            // list with empty submeshes, so this call alone can raise subMeshCount.
            _subMeshes[sub] = t.ToArray();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// Area-weighted vertex normals from the triangles.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            var t = triangles;
            for (var i = 0; i + 2 < t.Length; i += 3)
            {
                var f = Vector3.Cross(_vertices[t[i + 1]] - _vertices[t[i]], _vertices[t[i + 2]] - _vertices[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            for (var i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        /// Tangents along increasing u of the first UV set; vertices without UVs get zero tangents.
        public void RecalculateTangents()
        {
            var tan = new Vector3[_vertices.Length];
            var bit = new Vector3[_vertices.Length];
            var t = triangles;
            if (uv.Length == _vertices.Length)
                for (var i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                    Vector2 d1 = uv[b] - uv[a], d2 = uv[c] - uv[a];
                    var det = d1.x * d2.y - d2.x * d1.y;
                    if (det == 0f) continue;
                    var s = (e1 * d2.y - e2 * d1.y) / det;
                    var r = (e2 * d1.x - e1 * d2.x) / det;
                    tan[a] += s; tan[b] += s; tan[c] += s;
                    bit[a] += r; bit[b] += r; bit[c] += r;
                }
            var result = new Vector4[_vertices.Length];
            for (var i = 0; i < result.Length; i++)
            {
                var n = i < normals.Length ? normals[i] : Vector3.zero;
                var d = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                var w = Vector3.Dot(Vector3.Cross(n, d), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(d.x, d.y, d.z, w);
            }
            tangents = result;
        }

        /// The built-in shapes: a unit cube and a unit sphere about the origin, and a unit quad facing -z.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var tri = new List<int>();
            var uvs = new List<Vector2>();
            void Face(Vector3 c, Vector3 right, Vector3 up)
            {
                var i = v.Count;
                v.Add(c - right - up); v.Add(c + right - up); v.Add(c - right + up); v.Add(c + right + up);
                uvs.Add(new Vector2(0f, 0f)); uvs.Add(new Vector2(1f, 0f)); uvs.Add(new Vector2(0f, 1f)); uvs.Add(new Vector2(1f, 1f));
                tri.Add(i); tri.Add(i + 2); tri.Add(i + 1); tri.Add(i + 2); tri.Add(i + 3); tri.Add(i + 1);
            }
            if (type == PrimitiveType.Quad)
                Face(Vector3.zero, Vector3.right * 0.5f, Vector3.up * 0.5f);
            else if (type == PrimitiveType.Cube)
            {
                Vector3[] n = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, -Vector3.right };
                foreach (var f in n)
                {
                    var up = Mathf.Abs(f.y) > 0.5f ? Vector3.forward : Vector3.up;
                    Face(f * 0.5f, Vector3.Cross(up, f) * 0.5f, up * 0.5f);
                }
            }
            else
            {
                const int rings = 12, segs = 24;
                for (var r = 0; r <= rings; r++)
                    for (var s = 0; s <= segs; s++)
                    {
                        float th = Mathf.PI * r / rings, ph = 2f * Mathf.PI * s / segs;
                        v.Add(new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), -Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph)) * 0.5f);
                        uvs.Add(new Vector2((float)s / segs, (float)r / rings));
                    }
                for (var r = 0; r < rings; r++)
                    for (var s = 0; s < segs; s++)
                    {
                        int a = r * (segs + 1) + s, b = a + segs + 1;
                        tri.Add(a); tri.Add(b); tri.Add(a + 1); tri.Add(a + 1); tri.Add(b); tri.Add(b + 1);
                    }
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateNormals();
            return mesh;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        /// Any named shader "exists": a headless build has no shader to miss.
        public static Shader Find(string name)
        {
            // Unity's Shader.Find gives null for a name it does not know; here each new name makes
            // a shader and keeps it, so the same name always gives the same object.
            if (!Known.TryGetValue(name, out var s)) Known[name] = s = new Shader { name = name };
            return s;
        }

        public bool isSupported => true;
    }

    /// A property bag; with no shader sources, every property is taken to exist on a material with a shader.
    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector2> _scales = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Vector2> _offsets = new Dictionary<string, Vector2>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        private readonly HashSet<string> _disabledPasses = new HashSet<string>();

        public Material(Shader s)
        {
            if (s == null) throw new ArgumentNullException(nameof(s), "Material needs a shader.");
            shader = s;
        }

        public Material(Material m)
        {
            shader = m.shader;
            name = m.name;
            renderQueue = m.renderQueue;
            globalIlluminationFlags = m.globalIlluminationFlags;
            enableInstancing = m.enableInstancing;
            doubleSidedGI = m.doubleSidedGI;
            _colors = new Dictionary<string, Color>(m._colors);
            _floats = new Dictionary<string, float>(m._floats);
            _textures = new Dictionary<string, Texture>(m._textures);
            _scales = new Dictionary<string, Vector2>(m._scales);
            _offsets = new Dictionary<string, Vector2>(m._offsets);
            _keywords = new HashSet<string>(m._keywords);
            _tags = new Dictionary<string, string>(m._tags);
            _disabledPasses = new HashSet<string>(m._disabledPasses);
        }

        public Shader shader { get; private set; }
        public int renderQueue { get; set; } = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        public bool HasProperty(string n) => shader != null;
        public void SetColor(string n, Color c) => _colors[n] = c;
        public Color GetColor(string n) => _colors.TryGetValue(n, out var c) ? c : default;
        public void SetFloat(string n, float v) => _floats[n] = v;
        public void SetInt(string n, int v) => _floats[n] = v;
        public float GetFloat(string n) => _floats.TryGetValue(n, out var v) ? v : 0f;
        public void SetTexture(string n, Texture t) => _textures[n] = t;
        public Texture GetTexture(string n) => _textures.TryGetValue(n, out var t) ? t : null;
        public void SetTextureScale(string name, Vector2 value) => _scales[name] = value;
        public Vector2 GetTextureScale(string name) => _scales.TryGetValue(name, out var v) ? v : Vector2.one;
        public void SetTextureOffset(string n, Vector2 o) => _offsets[n] = o;
        public Vector2 GetTextureOffset(string name) => _offsets.TryGetValue(name, out var v) ? v : Vector2.zero;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void SetOverrideTag(string t, string v) => _tags[t] = v;

        public void SetShaderPassEnabled(string p, bool e)
        {
            if (e) _disabledPasses.Remove(p); else _disabledPasses.Add(p);
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;

        /// <summary>
        /// The texture format and mip-chain arguments, and linear in the overload below, are not
        /// kept here; Unity's texture reports them through format and mipmapCount.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain) { }

        public void SetPixel(int x, int y, Color c)
        {
            // Coordinates outside the texture are dropped here; Unity instead clamps or repeats
            // them by the texture's wrap mode.
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c;
        }

        public void SetPixels(Color[] c)
        {
            if (c.Length != _pixels.Length) throw new ArgumentException("SetPixels needs width * height colours.");
            Array.Copy(c, _pixels, c.Length);
        }

        /// <summary>
        /// An empty body: Unity uploads the pixels to the GPU here and may rebuild mipmaps, while
        /// this stub only holds the pixel array.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public static class Graphics
    {
        public static void RenderMesh(in RenderParams rp, Mesh m, int sub, Matrix4x4 o) { }

        public static void RenderMeshInstanced<T>(in RenderParams rp, Mesh m, int sub, List<T> data, int count = -1, int start = 0) where T : struct { }
    }

    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat;
            worldBounds = default;
            shadowCastingMode = ShadowCastingMode.On;
            receiveShadows = true;
        }

        internal Material material { get; set; }
        public Bounds worldBounds { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static Color fogColor { get; set; }
        public static FogMode fogMode { get; set; }
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
        public static bool fog { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    public static class DynamicGI
    {
        public static void UpdateEnvironment() { }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum FogMode { Linear = 1 }
    public enum LightShadows { None, Soft = 2 }
    public enum LightType { Directional = 1, Point = 2 }
    public enum MaterialGlobalIlluminationFlags { None, RealtimeEmissive }
    public enum PrimitiveType { Sphere, Cube = 3, Quad = 5 }
    public enum ScaleMode { ScaleToFit = 2 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
}
