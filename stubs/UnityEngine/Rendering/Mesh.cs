// Stand-in for the Unity engine (Mesh, MeshFilter, Renderer, MeshRenderer, LODGroup, LOD): geometry and
// renderer settings are kept as set; bounds are computed from vertices; nothing is drawn.
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = Array.Empty<Vector3>();
        Vector3[] m_Normals = Array.Empty<Vector3>();
        Vector4[] m_Tangents = Array.Empty<Vector4>();
        Color[] m_Colors = Array.Empty<Color>();
        readonly Dictionary<int, Vector4[]> m_UVs = new Dictionary<int, Vector4[]>();
        readonly List<int[]> m_SubMeshIndices = new List<int[]> { Array.Empty<int>() };
        readonly List<SubMeshDescriptor> m_SubMeshes = new List<SubMeshDescriptor>();
        byte[] m_VertexData = Array.Empty<byte>(), m_IndexData = Array.Empty<byte>();
        int m_VertexCount;

        public Mesh() { }
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        /// <summary>
        /// isReadable is fixed at true here, while in Unity a mesh stops being readable after
        /// UploadMeshData(true) or when it is imported as non-readable.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_VertexCount > 0 && m_Vertices.Length == 0 ? m_VertexCount : m_Vertices.Length;
        public int subMeshCount
        {
            get => Math.Max(m_SubMeshIndices.Count, m_SubMeshes.Count);
            set { while (m_SubMeshIndices.Count < value) m_SubMeshIndices.Add(Array.Empty<int>()); if (m_SubMeshIndices.Count > value) m_SubMeshIndices.RemoveRange(value, m_SubMeshIndices.Count - value); }
        }
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = (Vector4[])(value ?? Array.Empty<Vector4>()).Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])(value ?? Array.Empty<Color>()).Clone(); }
        public Color32[] colors32 { get => m_Colors.Select(c => (Color32)c).ToArray(); set => m_Colors = (value ?? Array.Empty<Color32>()).Select(c => (Color)c).ToArray(); }
        public Vector2[] uv { get => GetUV2(0); set => SetUV(0, value); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUV(1, value); }
        /// <summary>
        /// Assigning triangles here does not recalculate bounds, unlike Unity, which recalculates
        /// the bounding volume on assignment.
        /// </summary>
        public int[] triangles { get => m_SubMeshIndices.SelectMany(i => i).ToArray(); set { m_SubMeshIndices.Clear(); m_SubMeshIndices.Add((int[])(value ?? Array.Empty<int>()).Clone()); } }
        Vector2[] GetUV2(int ch) => m_UVs.TryGetValue(ch, out var v) ? v.Select(x => (Vector2)x).ToArray() : Array.Empty<Vector2>();
        void SetUV(int ch, Vector2[] v) => m_UVs[ch] = (v ?? Array.Empty<Vector2>()).Select(x => (Vector4)x).ToArray();

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = Array.Empty<Vector3>(); m_Normals = Array.Empty<Vector3>(); m_Tangents = Array.Empty<Vector4>(); m_Colors = Array.Empty<Color>();
            m_UVs.Clear(); m_SubMeshIndices.Clear(); m_SubMeshIndices.Add(Array.Empty<int>()); m_SubMeshes.Clear(); m_VertexCount = 0;
        }
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v, int start, int length) => vertices = v.Skip(start).Take(length).ToArray();
        public void SetVertices(List<Vector3> v, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => vertices = v.Skip(start).Take(length).ToArray();
        /// <summary>
        /// A NativeArray whose element type is not Vector3 is silently ignored here, whereas Unity
        /// takes any struct of the right layout as vertex data.
        /// </summary>
        public void SetVertices<T>(NativeArray<T> v) where T : struct { if (v.ToArray() is Vector3[] a) vertices = a; }
        public void GetVertices(List<Vector3> list) { list.Clear(); list.AddRange(m_Vertices); }
        public void SetNormals(Vector3[] v) => normals = v;
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void GetNormals(List<Vector3> list) { list.Clear(); list.AddRange(m_Normals); }
        public void SetTangents(Vector4[] v) => tangents = v;
        public void SetTangents(List<Vector4> v) => tangents = v.ToArray();
        public void SetColors(Color[] c) => colors = c;
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void SetColors(List<Color32> c) => colors32 = c.ToArray();
        public void SetColors(Color32[] c) => colors32 = c;
        public void SetUVs(int channel, Vector2[] uvs) => SetUV(channel, uvs);
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV(channel, uvs.ToArray());
        public void SetUVs(int channel, Vector3[] uvs) => m_UVs[channel] = uvs.Select(x => (Vector4)x).ToArray();
        public void SetUVs(int channel, List<Vector3> uvs) => m_UVs[channel] = uvs.Select(x => (Vector4)x).ToArray();
        public void SetUVs(int channel, Vector4[] uvs) => m_UVs[channel] = (Vector4[])uvs.Clone();
        public void SetUVs(int channel, List<Vector4> uvs) => m_UVs[channel] = uvs.ToArray();
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(GetUV2(channel)); }
        /// <summary>
        /// baseVertex is ignored and the indices are not checked against the vertex count, while
        /// Unity offsets the indices by baseVertex and rejects indices that are out of range.
        /// </summary>
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            m_SubMeshIndices[submesh] = (int[])tris.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(tris.ToArray(), submesh, calculateBounds, baseVertex);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(indices, submesh, calculateBounds, baseVertex);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(indices.ToArray(), submesh, calculateBounds, baseVertex);
        public int[] GetTriangles(int submesh) => submesh < m_SubMeshIndices.Count ? (int[])m_SubMeshIndices[submesh].Clone() : Array.Empty<int>();
        public int[] GetIndices(int submesh) => GetTriangles(submesh);
        public void GetTriangles(List<int> list, int submesh) { list.Clear(); list.AddRange(GetTriangles(submesh)); }
        /// <summary>
        /// The topology passed to SetIndices is dropped, so every submesh reports Triangles here,
        /// unlike Unity, which keeps the topology given for each submesh.
        /// </summary>
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;

        // Raw vertex/index buffers (the sky code writes packed data).
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes) { m_VertexCount = vertexCount; }
        /// <summary>
        /// Only the vertex count is kept and the attribute layout is discarded, whereas Unity
        /// builds a vertex buffer with that layout.
        /// </summary>
        public void SetVertexBufferParams(int vertexCount, NativeArray<VertexAttributeDescriptor> attributes) { m_VertexCount = vertexCount; }
        /// <summary>
        /// Each call replaces the stored bytes with this slice; meshBufferStart and stream are
        /// ignored. The bytes never reach vertices or bounds, while Unity writes them at the given
        /// offset of the live buffer.
        /// </summary>
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
            => m_VertexData = System.Runtime.InteropServices.MemoryMarshal.AsBytes(data.AsSpan(dataStart, count)).ToArray();
        public void SetVertexBufferData<T>(List<T> data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
            => SetVertexBufferData(data.ToArray(), dataStart, meshBufferStart, count, stream, flags);
        public void SetVertexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
            => SetVertexBufferData(data.ToArray(), dataStart, meshBufferStart, count, stream, flags);
        /// <summary>
        /// indexCount is ignored and only the format is kept.
        /// </summary>
        public void SetIndexBufferParams(int indexCount, IndexFormat format) { indexFormat = format; }
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
            => m_IndexData = System.Runtime.InteropServices.MemoryMarshal.AsBytes(data.AsSpan(dataStart, count)).ToArray();
        public void SetIndexBufferData<T>(List<T> data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
            => SetIndexBufferData(data.ToArray(), dataStart, meshBufferStart, count, flags);
        public void SetIndexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
            => SetIndexBufferData(data.ToArray(), dataStart, meshBufferStart, count, flags);
        /// <summary>
        /// An index past the current count grows the list here instead of being rejected as in
        /// Unity. Mesh bounds take desc.bounds only when that box is non-empty; they are not
        /// recomputed from vertices.
        /// </summary>
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            while (m_SubMeshes.Count <= index) m_SubMeshes.Add(default);
            m_SubMeshes[index] = desc;
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0 && desc.bounds.size != Vector3.zero) bounds = desc.bounds;
        }
        public SubMeshDescriptor GetSubMesh(int index) => index < m_SubMeshes.Count ? m_SubMeshes[index] : default;

        public void RecalculateBounds() => RecalculateBounds(MeshUpdateFlags.Default);
        public void RecalculateBounds(MeshUpdateFlags flags)
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var tris in m_SubMeshIndices)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    var f = Vector3.Cross(m_Vertices[tris[i + 1]] - m_Vertices[tris[i]], m_Vertices[tris[i + 2]] - m_Vertices[tris[i]]);
                    n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
                }
            m_Normals = n.Select(v => v.normalized).ToArray();
        }
        /// <summary>
        /// The body is empty, so tangents stay as they were set, whereas Unity computes them from
        /// normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }
        public void Optimize() { }
        public void MarkDynamic() { }
        public void MarkModified() { }
        /// <summary>
        /// This does nothing, so the mesh stays readable even when markNoLongerReadable is true.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// This returns the same object as sharedMesh, whereas Unity makes the filter its own copy
        /// on first access.
        /// </summary>
        public Mesh mesh { get => sharedMesh ??= new Mesh(); set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        Material[] m_Materials = Array.Empty<Material>();
        MaterialPropertyBlock m_Block;
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Here this means enabled and active in the hierarchy. In Unity it means that some camera
        /// currently sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;
        public int rendererPriority { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        // As in Unity, .material makes the renderer's own copy on first use.
        public Material material
        {
            get { var m = sharedMaterial; if (m != null && !m_OwnsMaterial) { sharedMaterial = m = new Material(m); m_OwnsMaterial = true; } return m; }
            set { sharedMaterial = value; m_OwnsMaterial = true; }
        }
        bool m_OwnsMaterial;
        /// <summary>
        /// These are the shared materials, not per-renderer copies as Unity's getter makes.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;
        /// <summary>
        /// Assigned values are dropped, unlike Unity, where a set value overrides the computed
        /// local bounds.
        /// </summary>
        public virtual Bounds localBounds { get => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default; set { } }
        public Bounds bounds
        {
            get
            {
                var lb = localBounds; var m = localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
            // Assigned values are dropped, unlike Unity, where this overrides the world bounds.
            set { }
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { if (m_Block != null) m_Block.CopyTo(properties); else properties.Clear(); }
        /// <summary>
        /// materialIndex is ignored: one block serves every material slot here, while Unity keeps a
        /// separate block for each material.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => GetPropertyBlock(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) { m_Block = null; return; } m_Block ??= new MaterialPropertyBlock(); properties.CopyTo(m_Block); }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public bool HasPropertyBlock() => m_Block != null && !m_Block.isEmpty;
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }
    }
    public sealed class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
    }
    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }
    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_Positions = Array.Empty<Vector3>();
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, value); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        public void SetPositions(Vector3[] positions) => m_Positions = (Vector3[])positions.Clone();
    }

    [Serializable]
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0f; }
    }
    public enum LODFadeMode { None, CrossFade, SpeedTree }
    public sealed class LODGroup : Component
    {
        LOD[] m_Lods = Array.Empty<LOD>();
        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }
        public int lodCount => m_Lods.Length;
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public int forcedLod { get; private set; } = -1;
        public LOD[] GetLODs() => (LOD[])m_Lods.Clone();
        public void SetLODs(LOD[] lods) => m_Lods = (LOD[])lods.Clone();
        public void ForceLOD(int index) => forcedLod = index;
        /// <summary>
        /// The body is empty, whereas Unity recomputes size and localReferencePoint from the
        /// renderers.
        /// </summary>
        public void RecalculateBounds() { }
    }
}
