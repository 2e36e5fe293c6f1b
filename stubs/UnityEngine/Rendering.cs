// Stand-in for Unity's rendering types (Mesh, Material, Shader, textures, sprites, renderers, lights, cameras, LOD groups): they keep what is set and answer from it; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20, BC7 = 25 }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new();
        static readonly (string, ShaderPropertyType, object)[] s_standard =
        {
            ("_Color", ShaderPropertyType.Color, Color.white), ("_MainTex", ShaderPropertyType.Texture, null), ("_Cutoff", ShaderPropertyType.Range, 0.5f),
            ("_Glossiness", ShaderPropertyType.Range, 0.5f), ("_Metallic", ShaderPropertyType.Range, 0f), ("_MetallicGlossMap", ShaderPropertyType.Texture, null),
            ("_BumpScale", ShaderPropertyType.Float, 1f), ("_BumpMap", ShaderPropertyType.Texture, null), ("_OcclusionMap", ShaderPropertyType.Texture, null),
            ("_EmissionColor", ShaderPropertyType.Color, Color.black), ("_EmissionMap", ShaderPropertyType.Texture, null),
        };
        static readonly (string, ShaderPropertyType, object)[] s_sprite = { ("_MainTex", ShaderPropertyType.Texture, null), ("_Color", ShaderPropertyType.Color, Color.white) };
        internal readonly List<(string name, ShaderPropertyType type, object value)> m_properties = new();
        public int renderQueue = 2000;

        // A shader with the named properties and their default values (Color, float, Vector4 or null for textures).
        public Shader(string name, params (string, ShaderPropertyType, object)[] properties) { this.name = name; m_properties.AddRange(properties); }

        /// <summary>
        /// Any non-empty name makes and caches a shader, never null as Unity gives for a shader it
        /// cannot find. "Standard" or a name containing "Lit" gets the standard list, and names
        /// with "Sprite" or "Particle" get the two-property list; those two words also set queue
        /// 3000. For example, "Custom/ParticleLit" gets the standard list and queue 3000.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out var s))
                s_shaders[name] = s = new Shader(name, name == "Standard" || name.Contains("Lit") ? s_standard : name.Contains("Sprite") || name.Contains("Particle") ? s_sprite : Array.Empty<(string, ShaderPropertyType, object)>())
                { renderQueue = name.Contains("Particle") || name.Contains("Sprite") ? 3000 : 2000 };
            return s;
        }
        public int GetPropertyCount() => m_properties.Count;
        public string GetPropertyName(int index) => m_properties[index].name;
        public ShaderPropertyType GetPropertyType(int index) => m_properties[index].type;
        internal bool Has(string n) => m_properties.Exists(p => p.name == n);
        internal object Default(string n) => m_properties.Find(p => p.name == n).value;
        /// <summary>
        /// The global keyword calls do nothing here, unlike Unity, which turns the keyword on or
        /// off for all shaders.
        /// </summary>
        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
    }

    public class Material : Object
    {
        Shader m_shader;
        internal Dictionary<string, Color> m_colors = new();
        internal Dictionary<string, float> m_floats = new();
        internal Dictionary<string, Vector4> m_vectors = new();
        internal Dictionary<string, Texture> m_textures = new();
        internal Dictionary<string, (Vector2 scale, Vector2 offset)> m_st = new();
        internal HashSet<string> m_keywords = new();
        int m_renderQueue = -1;

        public Material(Shader shader) { m_shader = shader; name = ""; }
        public Material(Material source)
        {
            m_shader = source.m_shader; name = source.name;
            CopyPropertiesFromMaterial(source);
            m_renderQueue = source.m_renderQueue;
        }
        internal override Object CloneAsset() => new Material(this);

        public Shader shader { get => m_shader; set => m_shader = value; }
        public int renderQueue { get => m_renderQueue >= 0 ? m_renderQueue : m_shader?.renderQueue ?? 2000; set => m_renderQueue = value; }
        public string[] shaderKeywords { get => m_keywords.ToArray(); set => m_keywords = new HashSet<string>(value ?? Array.Empty<string>()); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        public bool HasProperty(string name) => (m_shader?.Has(name) ?? false) || m_colors.ContainsKey(name) || m_floats.ContainsKey(name) || m_vectors.ContainsKey(name) || m_textures.ContainsKey(name);
        public void SetColor(string name, Color value) => m_colors[name] = value;
        public Color GetColor(string name) => m_colors.TryGetValue(name, out var c) ? c : m_vectors.TryGetValue(name, out var v) ? (Color)v : m_shader?.Default(name) is Color d ? d : default;
        public void SetFloat(string name, float value) => m_floats[name] = value;
        public float GetFloat(string name) => m_floats.TryGetValue(name, out var f) ? f : m_shader?.Default(name) is float d ? d : 0f;
        public void SetInt(string name, int value) => m_floats[name] = value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInteger(string name, int value) => SetInt(name, value);
        public int GetInteger(string name) => GetInt(name);
        public Vector4 GetVector(string name) => m_vectors.TryGetValue(name, out var v) ? v : m_colors.TryGetValue(name, out var c) ? (Vector4)c : default;
        public void SetTexture(string name, Texture value) => m_textures[name] = value;
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out var t) ? t : null;
        public void SetTextureScale(string name, Vector2 value) => m_st[name] = (value, GetTextureOffset(name));
        public Vector2 GetTextureScale(string name) => m_st.TryGetValue(name, out var st) ? st.scale : Vector2.one;
        public void SetTextureOffset(string name, Vector2 value) => m_st[name] = (GetTextureScale(name), value);
        public Vector2 GetTextureOffset(string name) => m_st.TryGetValue(name, out var st) ? st.offset : Vector2.zero;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_colors = new(mat.m_colors); m_floats = new(mat.m_floats); m_vectors = new(mat.m_vectors);
            m_textures = new(mat.m_textures); m_st = new(mat.m_st); m_keywords = new(mat.m_keywords);
        }
    }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int mipmapCount { get; internal set; } = 1;
    }

    public class Texture2D : Texture
    {
        internal Color[] m_pixels;
        public TextureFormat format { get; private set; }
        public bool isReadable { get; internal set; } = true;
        internal bool m_linear;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_width = width; m_height = height; format = textureFormat; m_linear = linear;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(width, height)))) : 1;
            m_pixels = new Color[width * height];
        }
        internal override Object CloneAsset() { var t = (Texture2D)base.CloneAsset(); t.m_pixels = (Color[])m_pixels?.Clone(); return t; }

        static Texture2D s_white;
        public static Texture2D whiteTexture { get { if (s_white is null) { s_white = new Texture2D(4, 4) { name = "UnityWhite" }; Array.Fill(s_white.m_pixels, Color.white); } return s_white; } }

        void CheckReadable() { if (!isReadable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts."); }
        public Color32[] GetPixels32() { CheckReadable(); return Array.ConvertAll(m_pixels, c => (Color32)c); }
        public void SetPixels32(Color32[] colors) { CheckReadable(); if (colors.Length < m_pixels.Length) throw new ArgumentException("Array size must be at least width*height"); for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = colors[i]; }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Apply only checks readability and can mark the texture unreadable. Nothing is uploaded
        /// and no mipmaps are built, unlike Unity, which sends the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { CheckReadable(); if (makeNoLongerReadable) isReadable = false; }
        public bool Reinitialize(int width, int height) { m_width = width; m_height = height; m_pixels = new Color[width * height]; return true; }
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public static class ImageConversion
    {
        // Reads a PNG's IHDR for the size; the pixels are not decoded (the texture is filled white).
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex is null || data is null || data.Length < 24) return false;
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.isReadable = true;
            tex.Reinitialize(w, h);
            Array.Fill(tex.m_pixels, Color.white);
            if (markNonReadable) tex.isReadable = false;
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>
        /// The bounds are always centred on the origin, whatever the pivot, unlike Unity, where the
        /// centre moves with the pivot. A 200 by 100 pixel rect at 100 pixels per unit gives a size
        /// of 2 by 1.
        /// </summary>
        public Bounds bounds => new(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new() { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture ? texture.name : "" };
    }

    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public bool Equals(BoneWeight o) => weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3 && boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3;
        public override bool Equals(object o) => o is BoneWeight b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(boneIndex0, boneIndex1, boneIndex2, boneIndex3, weight0, weight1, weight2, weight3);
        public static bool operator ==(BoneWeight a, BoneWeight b) => a.Equals(b);
        public static bool operator !=(BoneWeight a, BoneWeight b) => !a.Equals(b);
    }

    public class Mesh : Object
    {
        Vector3[] m_vertices = Array.Empty<Vector3>(), m_normals = Array.Empty<Vector3>();
        Vector4[] m_tangents = Array.Empty<Vector4>();
        Vector2[] m_uv = Array.Empty<Vector2>(), m_uv2 = Array.Empty<Vector2>();
        Color[] m_colors = Array.Empty<Color>();
        BoneWeight[] m_boneWeights = Array.Empty<BoneWeight>();
        Matrix4x4[] m_bindposes = Array.Empty<Matrix4x4>();
        List<int[]> m_submeshes = new() { Array.Empty<int>() };
        bool m_readable = true;

        public Mesh() { name = ""; }
        internal override Object CloneAsset()
        {
            var m = (Mesh)base.CloneAsset();
            m.m_submeshes = m_submeshes.ConvertAll(s => (int[])s.Clone());
            return m;
        }

        void CheckReadable() { if (!m_readable) throw new UnityException($"Not allowed to access vertices on mesh '{name}' (isReadable is false; Read/Write must be enabled in import settings)"); }
        static T[] Copy<T>(T[] a) => a is null ? Array.Empty<T>() : (T[])a.Clone();
        public bool isReadable => m_readable;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public int vertexCount => m_vertices.Length;
        public Vector3[] vertices { get { CheckReadable(); return Copy(m_vertices); } set { CheckReadable(); m_vertices = Copy(value); } }
        public Vector3[] normals { get { CheckReadable(); return Copy(m_normals); } set { CheckReadable(); m_normals = Copy(value); } }
        public Vector2[] uv { get { CheckReadable(); return Copy(m_uv); } set { CheckReadable(); m_uv = Copy(value); } }
        public BoneWeight[] boneWeights { get => Copy(m_boneWeights); set => m_boneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(m_bindposes); set => m_bindposes = Copy(value); }
        public int subMeshCount
        {
            get => m_submeshes.Count;
            set { while (m_submeshes.Count < value) m_submeshes.Add(Array.Empty<int>()); if (value >= 0 && m_submeshes.Count > value) m_submeshes.RemoveRange(value, m_submeshes.Count - value); }
        }
        public int[] triangles
        {
            get { CheckReadable(); return m_submeshes.SelectMany(s => s).ToArray(); }
            set { CheckReadable(); CheckIndices(value); m_submeshes = new() { Copy(value) }; RecalculateBounds(); }
        }
        void CheckIndices(int[] t)
        {
            if (t is null) return;
            if (t.Length % 3 != 0) throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            foreach (var i in t) if (i < 0 || i >= m_vertices.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
        }
        public int[] GetTriangles(int submesh) { CheckReadable(); return Copy(m_submeshes[submesh]); }
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            CheckReadable();
            if (submesh < 0 || submesh >= m_submeshes.Count) throw new IndexOutOfRangeException($"Failed setting triangles. Submesh index is out of bounds.");
            CheckIndices(triangles); m_submeshes[submesh] = Copy(triangles);
            if (calculateBounds) RecalculateBounds();
        }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            CheckReadable();
            m_vertices = Array.Empty<Vector3>(); m_normals = Array.Empty<Vector3>(); m_tangents = Array.Empty<Vector4>();
            m_uv = Array.Empty<Vector2>(); m_uv2 = Array.Empty<Vector2>(); m_colors = Array.Empty<Color>(); m_boneWeights = Array.Empty<BoneWeight>();
            m_submeshes = new() { Array.Empty<int>() }; bounds = default;
        }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            Vector3 lo = m_vertices[0], hi = m_vertices[0];
            foreach (var v in m_vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds(); b.SetMinMax(lo, hi); bounds = b;
        }
        /// <summary>
        /// The handedness in w is always written as 1, unlike Unity, which gives -1 where the UVs
        /// are mirrored. The tangents also have no getter here, unlike Unity's tangents property.
        /// </summary>
        public void RecalculateTangents()
        {
            var t = new Vector4[m_vertices.Length];
            if (m_uv.Length == m_vertices.Length)
                foreach (var s in m_submeshes)
                    for (int i = 0; i + 2 < s.Length; i += 3)
                    {
                        int a = s[i], b = s[i + 1], c = s[i + 2];
                        Vector3 e1 = m_vertices[b] - m_vertices[a], e2 = m_vertices[c] - m_vertices[a];
                        Vector2 d1 = m_uv[b] - m_uv[a], d2 = m_uv[c] - m_uv[a];
                        var r = d1.x * d2.y - d2.x * d1.y; if (Math.Abs(r) < 1e-12f) continue;
                        var dir = (e1 * d2.y - e2 * d1.y) / r;
                        foreach (var k in new[] { a, b, c }) t[k] += (Vector4)dir;
                    }
            for (int i = 0; i < t.Length; i++)
            {
                var n = i < m_normals.Length ? m_normals[i] : Vector3.up;
                var v = Vector3.ProjectOnPlane(t[i], n).normalized;
                if (v == Vector3.zero) v = Vector3.ProjectOnPlane(Vector3.right, n).normalized;
                t[i] = new Vector4(v.x, v.y, v.z, 1f);
            }
            m_tangents = t;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        Mesh m_instance;
        public Mesh mesh
        {
            get { if (sharedMesh && sharedMesh != m_instance) { m_instance = (Mesh)sharedMesh.CloneAsset(); m_instance.name = sharedMesh.name + " Instance"; sharedMesh = m_instance; } return sharedMesh; }
            set => sharedMesh = value;
        }
        internal override void AfterCopy(Func<Object, Object> remap) => m_instance = null;
    }

    public class Renderer : Component
    {
        internal Material[] m_materials = Array.Empty<Material>();
        internal bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new[] { value }; else { m_materials = (Material[])m_materials.Clone(); m_materials[0] = value; } }
        }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value is null ? Array.Empty<Material>() : (Material[])value.Clone(); }
        // Instanced copies on first access, as the engine makes them; each renderer owns its copies.
        HashSet<Material> m_owned = new();
        void Instance()
        {
            for (int i = 0; i < m_materials.Length; i++)
            {
                var m = m_materials[i];
                if (!m || m_owned.Contains(m)) continue;
                m_materials[i] = new Material(m) { name = m.name + " (Instance)" };
                m_owned.Add(m_materials[i]);
            }
        }
        public Material material { get { Instance(); return sharedMaterial; } set => sharedMaterial = value; }
        public Material[] materials { get { Instance(); return sharedMaterials; } set => sharedMaterials = value; }
        internal override void AfterCopy(Func<Object, Object> remap) => m_owned = new();
        public virtual Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                var local = mesh ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                return Physics.WorldBounds(transform, local);
            }
        }
        /// <summary>
        /// Setting localBounds is ignored here, unlike Unity, which keeps the value and uses it for
        /// the renderer's bounds.
        /// </summary>
        public Bounds localBounds { get => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default; set { } }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = Array.Empty<Transform>();
        public Transform rootBone;
        public SkinQuality quality;
        public bool updateWhenOffscreen;
        Bounds m_localBounds; bool m_hasLocalBounds;
        public new Bounds localBounds { get => m_hasLocalBounds ? m_localBounds : sharedMesh ? sharedMesh.bounds : default; set { m_localBounds = value; m_hasLocalBounds = true; } }
        public override Bounds bounds => Physics.WorldBounds(rootBone ? rootBone : transform, localBounds);

        // Linear blend skinning of the shared mesh into this renderer's local space.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (!sharedMesh) { mesh.Clear(); return; }
            var verts = sharedMesh.vertices; var norms = sharedMesh.normals;
            var weights = sharedMesh.boneWeights; var binds = sharedMesh.bindposes;
            var outV = new Vector3[verts.Length]; var outN = new Vector3[norms.Length];
            var toLocal = transform.worldToLocalMatrix;
            if (!useScale) toLocal = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, transform.lossyScale) * toLocal;
            var skin = new Matrix4x4[binds.Length];
            for (int b = 0; b < binds.Length; b++) skin[b] = b < bones.Length && bones[b] ? toLocal * bones[b].localToWorldMatrix * binds[b] : Matrix4x4.identity;
            for (int i = 0; i < verts.Length; i++)
            {
                if (i >= weights.Length || skin.Length == 0) { outV[i] = verts[i]; if (i < norms.Length) outN[i] = norms[i]; continue; }
                var w = weights[i]; Vector3 p = Vector3.zero, n = Vector3.zero; float total = 0;
                void Add(int bi, float wt)
                {
                    if (wt <= 0 || bi < 0 || bi >= skin.Length) return;
                    p += skin[bi].MultiplyPoint3x4(verts[i]) * wt; if (i < norms.Length) n += skin[bi].MultiplyVector(norms[i]) * wt; total += wt;
                }
                Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
                outV[i] = total > 0 ? p / total : verts[i];
                if (i < norms.Length) outN[i] = total > 0 ? n.normalized : norms[i];
            }
            mesh.Clear();
            mesh.vertices = outV; mesh.normals = outN; mesh.uv = sharedMesh.uv;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int s = 0; s < sharedMesh.subMeshCount; s++) mesh.SetTriangles(sharedMesh.GetTriangles(s), s);
            mesh.RecalculateBounds();
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[2];
        public bool useWorldSpace = true, loop;
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public Gradient colorGradient = new();
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, Math.Max(0, value)); }
        internal override void AfterCopy(Func<Object, Object> remap) { base.AfterCopy(remap); m_positions = (Vector3[])m_positions.Clone(); }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5f, startWidth = 1f, endWidth = 1f, widthMultiplier = 1f, minVertexDistance = 0.1f;
        public bool emitting = true, autodestruct;
        public Color startColor = Color.white, endColor = Color.white;
        public Gradient colorGradient = new();
        /// <summary>
        /// Clear does nothing because no trail points are kept, unlike Unity, which removes the
        /// trail's points.
        /// </summary>
        public void Clear() { }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f, spotAngle = 30f, bounceIntensity = 1f, shadowStrength = 1f;
        public LightShadows shadows;
        public int cullingMask = -1;
    }

    public class Camera : Behaviour
    {
        static readonly List<Camera> s_cameras = new();
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth, aspect = 16f / 9f;
        public int cullingMask = -1;
        public Camera() { s_cameras.Add(this); }
        /// <summary>
        /// When no active camera is tagged MainCamera, this falls back to any active camera,
        /// whereas Unity then gives null. current returns the same camera, while Unity gives the
        /// camera being rendered and null outside rendering.
        /// </summary>
        public static Camera main => s_cameras.Find(c => c && c.isActiveAndEnabled && c.CompareTag("MainCamera")) ?? s_cameras.Find(c => c && c.isActiveAndEnabled);
        public static Camera current => main;
        internal override void InitCopy(Component source, GameObject go) { base.InitCopy(source, go); s_cameras.Add(this); }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight, fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0; }
    }

    public class LODGroup : Component
    {
        public LOD[] m_lods = Array.Empty<LOD>();
        public bool enabled = true;
        public float size = 1f;
        public LOD[] GetLODs() => Array.ConvertAll(m_lods, l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone()) { fadeTransitionWidth = l.fadeTransitionWidth });
        public void SetLODs(LOD[] lods) => m_lods = Array.ConvertAll(lods, l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone()) { fadeTransitionWidth = l.fadeTransitionWidth });
        internal override void AfterCopy(Func<Object, Object> remap) =>
            m_lods = Array.ConvertAll(m_lods, l => new LOD(l.screenRelativeTransitionHeight, l.renderers is null ? null : Array.ConvertAll(l.renderers, r => (Renderer)remap(r))) { fadeTransitionWidth = l.fadeTransitionWidth });
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
    public enum GradientMode { Blend, Fixed, PerceptualBlend }

    public class Gradient
    {
        GradientColorKey[] m_colorKeys = { new(Color.white, 0), new(Color.white, 1) };
        GradientAlphaKey[] m_alphaKeys = { new(1, 0), new(1, 1) };
        public GradientMode mode;
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_colorKeys.Clone(); set => m_colorKeys = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_alphaKeys.Clone(); set => m_alphaKeys = (GradientAlphaKey[])value.Clone(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float time)
        {
            Color c = Sample(m_colorKeys.Select(k => (k.time, (Vector4)k.color)).ToArray(), time);
            c.a = Sample(m_alphaKeys.Select(k => (k.time, new Vector4(k.alpha, 0, 0, 0))).ToArray(), time).x;
            return c;
        }
        /// <summary>
        /// PerceptualBlend falls through to the same straight blend as Blend, unlike Unity, which
        /// blends it differently.
        /// </summary>
        Vector4 Sample((float t, Vector4 v)[] keys, float time)
        {
            if (keys.Length == 0) return Vector4.one;
            Array.Sort(keys, (a, b) => a.t.CompareTo(b.t));
            if (time <= keys[0].t) return keys[0].v;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].t)
                {
                    if (mode == GradientMode.Fixed) return keys[i].v;
                    var f = (time - keys[i - 1].t) / Math.Max(1e-6f, keys[i].t - keys[i - 1].t);
                    return keys[i - 1].v + (keys[i].v - keys[i - 1].v) * f;
                }
            return keys[^1].v;
        }
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public class AnimationCurve
    {
        /// <summary>
        /// keys is a plain field, so changing its array changes the curve at once. In Unity, keys
        /// hands out a copy that must be assigned back.
        /// </summary>
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? Array.Empty<Keyframe>(); }
        public int length => keys.Length;
        public Keyframe this[int index] => keys[index];
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        /// <summary>
        /// Values between keys are blended in a straight line and the tangents are ignored, unlike
        /// Unity, which follows the tangents. For keys (0, 0) and (1, 10), time 0.25 gives 2.5
        /// here.
        /// </summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time) return Mathf.LerpUnclamped(keys[i - 1].value, keys[i].value, (time - keys[i - 1].time) / Math.Max(1e-6f, keys[i].time - keys[i - 1].time));
            return keys[^1].value;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum IndexFormat { UInt16, UInt32 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES2 = 8, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}
