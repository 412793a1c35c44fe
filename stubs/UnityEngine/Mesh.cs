// Stand-in for Unity's Mesh with its vertex layout and GPU buffers, GraphicsBuffer and NativeArray.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum VertexAttribute
    {
        Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3,
        TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices
    }

    public enum VertexAttributeFormat
    {
        Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32
    }

    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }

        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position,
            VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }

        internal int Size
        {
            // Formats other than UNorm8 all count as 4 bytes per component in this stub, whereas
            // Unity sizes Float16, UNorm16, SNorm16, UInt16 and SInt16 at 2 bytes and UNorm8,
            // SNorm8, UInt8 and SInt8 at 1 byte.
            get { return dimension * (format == VertexAttributeFormat.UNorm8 ? 1 : 4); }
        }
    }

    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public struct NativeArray<T> : System.IDisposable where T : struct
    {
        private T[] items;

        /// <summary>
        /// The allocator argument is ignored and the elements live in a managed array, so Dispose
        /// here only drops the reference; Unity allocates native memory with that allocator and
        /// rejects Invalid and None.
        /// </summary>
        public NativeArray(int length, Allocator allocator)
        {
            items = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            items = (T[])array.Clone();
        }

        private T[] Items
        {
            get
            {
                if (items == null)
                    throw new System.ObjectDisposedException("NativeArray", "The NativeArray has been deallocated.");
                return items;
            }
        }

        public int Length { get { return Items.Length; } }

        public T this[int index]
        {
            get { return Items[index]; }
            set { Items[index] = value; }
        }

        public T[] ToArray()
        {
            return (T[])Items.Clone();
        }

        public void Dispose()
        {
            items = null;
        }
    }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct BoneWeight1
    {
        public float weight { get; set; }
        public int boneIndex { get; set; }
    }

    public sealed class GraphicsBuffer : System.IDisposable
    {
        [System.Flags]
        public enum Target
        {
            Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32,
            Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512
        }

        private byte[] bytes;

        internal GraphicsBuffer(Target target, int count, int stride, byte[] bytes)
        {
            this.target = target;
            this.count = count;
            this.stride = stride;
            this.bytes = bytes;
        }

        public Target target { get; private set; }
        public int count { get; private set; }
        public int stride { get; private set; }

        // Copies the buffer's bytes into the array, as far as either reaches.
        public void GetData(System.Array data)
        {
            if (bytes == null)
                throw new System.ObjectDisposedException("GraphicsBuffer");
            int size = System.Math.Min(bytes.Length, data.Length * Marshal.SizeOf(data.GetType().GetElementType()));
            GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                Marshal.Copy(bytes, 0, pin.AddrOfPinnedObject(), size);
            }
            finally
            {
                pin.Free();
            }
        }

        public void Dispose()
        {
            bytes = null;
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] positions = new Vector3[0];
        private Vector3[] normalArray;
        private Vector4[] tangentArray;
        private Color32[] colorArray;
        private Vector2[][] uvArrays = new Vector2[8][];
        private int[][] subIndices = { new int[0] };
        private MeshTopology[] topologies = { MeshTopology.Triangles };
        private Matrix4x4[] binds = new Matrix4x4[0];
        private byte[] bonesPerVertex;
        private BoneWeight1[] boneWeights;
        private Bounds meshBounds;
        private bool readable = true;

        public IndexFormat indexFormat { get; set; }
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
        public GraphicsBuffer.Target indexBufferTarget { get; set; } = GraphicsBuffer.Target.Index;

        public bool isReadable { get { return readable; } }
        public int vertexCount { get { return positions.Length; } }
        /// <summary>
        /// Always 0 in this stub; Unity reports the mesh's real number of blend shapes.
        /// </summary>
        public int blendShapeCount { get { return 0; } }
        public Bounds bounds { get { return meshBounds; } set { meshBounds = value; } }

        // Uploads the data; with true the CPU copy is no longer readable, the GPU buffers stay.
        public void UploadMeshData(bool markNoLongerReadable)
        {
            // Nothing is sent to a GPU here; the call only clears the readable flag, while Unity
            // also uploads the vertex and index data.
            if (markNoLongerReadable)
                readable = false;
        }

        private void Read(string what)
        {
            if (!readable)
                throw new System.InvalidOperationException("Not allowed to access " + what + " on mesh '" + name +
                    "' (isReadable is false; Read/Write must be enabled in import settings)");
        }

        // ---------------------------------------------------------------- vertex channels

        public Vector3[] vertices
        {
            get { Read("vertices"); return (Vector3[])positions.Clone(); }
            set { SetPositions(value); }
        }

        public Vector3[] normals
        {
            get { Read("normals"); return Copy(normalArray); }
            set { normalArray = Channel(value, "normals"); }
        }

        public Vector4[] tangents
        {
            get { Read("tangents"); return Copy(tangentArray); }
            set { tangentArray = Channel(value, "tangents"); }
        }

        public Vector2[] uv
        {
            get { Read("uv"); return Copy(uvArrays[0]); }
            set { uvArrays[0] = Channel(value, "uv"); }
        }

        public void SetVertices(List<Vector3> inVertices) { SetPositions(inVertices.ToArray()); }
        public void SetNormals(List<Vector3> inNormals) { normalArray = Channel(inNormals.ToArray(), "normals"); }
        public void SetTangents(List<Vector4> inTangents) { tangentArray = Channel(inTangents.ToArray(), "tangents"); }
        public void SetColors(List<Color32> inColors) { colorArray = Channel(inColors.ToArray(), "colors"); }
        public void SetUVs(int channel, List<Vector2> uvs) { uvArrays[channel] = Channel(uvs.ToArray(), "uv"); }

        public void GetVertices(List<Vector3> vertices) { Read("vertices"); Fill(vertices, positions); }
        public void GetNormals(List<Vector3> normals) { Read("normals"); Fill(normals, normalArray); }
        public void GetTangents(List<Vector4> tangents) { Read("tangents"); Fill(tangents, tangentArray); }
        public void GetColors(List<Color32> colors) { Read("colors"); Fill(colors, colorArray); }
        public void GetUVs(int channel, List<Vector2> uvs) { Read("uv"); Fill(uvs, uvArrays[channel]); }

        // A new vertex count resizes the other channels; bone weights no longer fit and are dropped.
        private void SetPositions(Vector3[] value)
        {
            Vector3[] v = value != null ? (Vector3[])value.Clone() : new Vector3[0];
            int n = v.Length;
            if (n != positions.Length)
            {
                normalArray = Fit(normalArray, n);
                tangentArray = Fit(tangentArray, n);
                colorArray = Fit(colorArray, n);
                for (int c = 0; c < uvArrays.Length; c++)
                    uvArrays[c] = Fit(uvArrays[c], n);
                bonesPerVertex = null;
                boneWeights = null;
            }
            positions = v;
            RecalculateBounds();
        }

        private T[] Channel<T>(T[] value, string what)
        {
            if (value == null || value.Length == 0)
                return null;
            // A length mismatch throws here, while Unity logs this message as an error and leaves
            // the channel unchanged.
            if (value.Length != positions.Length)
                throw new System.ArgumentException("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return (T[])value.Clone();
        }

        private static T[] Fit<T>(T[] a, int n)
        {
            if (a != null && a.Length != n)
                System.Array.Resize(ref a, n);
            return a;
        }

        private static T[] Copy<T>(T[] a)
        {
            return a != null ? (T[])a.Clone() : new T[0];
        }

        private static void Fill<T>(List<T> list, T[] a)
        {
            list.Clear();
            if (a != null)
                list.AddRange(a);
        }

        // ---------------------------------------------------------------- submeshes

        public int subMeshCount
        {
            get { return subIndices.Length; }
            set
            {
                int old = subIndices.Length;
                System.Array.Resize(ref subIndices, value);
                System.Array.Resize(ref topologies, value);
                for (int s = old; s < value; s++)
                {
                    subIndices[s] = new int[0];
                    topologies[s] = MeshTopology.Triangles;
                }
            }
        }

        public int[] triangles
        {
            get
            {
                Read("triangles");
                List<int> all = new List<int>();
                for (int s = 0; s < subIndices.Length; s++)
                    if (topologies[s] == MeshTopology.Triangles)
                        all.AddRange(subIndices[s]);
                return all.ToArray();
            }
            set
            {
                subIndices = new int[][] { value != null ? (int[])value.Clone() : new int[0] };
                topologies = new MeshTopology[] { MeshTopology.Triangles };
                RecalculateBounds();
            }
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            CheckSubmesh(submesh);
            // Indices are stored without any check, unlike Unity, which refuses triangle lists
            // whose length is not a multiple of three or whose indices reference vertices outside
            // the mesh.
            subIndices[submesh] = triangles.ToArray();
            topologies[submesh] = MeshTopology.Triangles;
            if (calculateBounds)
                RecalculateBounds();
        }

        /// <summary>
        /// applyBaseVertex is ignored; no submesh here ever has a nonzero base vertex, so the
        /// indices come back as stored.
        /// </summary>
        public void GetTriangles(List<int> triangles, int submesh, bool applyBaseVertex = true)
        {
            Read("triangles");
            CheckSubmesh(submesh);
            Fill(triangles, topologies[submesh] == MeshTopology.Triangles ? subIndices[submesh] : null);
        }

        public MeshTopology GetTopology(int submesh)
        {
            CheckSubmesh(submesh);
            return topologies[submesh];
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            CheckSubmesh(index);
            int start = 0;
            for (int s = 0; s < index; s++)
                start += subIndices[s].Length;
            int[] idx = subIndices[index];
            int lo = int.MaxValue, hi = -1;
            for (int i = 0; i < idx.Length; i++)
            {
                lo = System.Math.Min(lo, idx[i]);
                hi = System.Math.Max(hi, idx[i]);
            }
            SubMeshDescriptor d = new SubMeshDescriptor();
            d.indexStart = start;
            d.indexCount = idx.Length;
            d.topology = topologies[index];
            d.firstVertex = hi < 0 ? 0 : lo;
            d.vertexCount = hi < 0 ? 0 : hi - lo + 1;
            d.bounds = hi < 0 ? new Bounds() : BoundsOf(d.firstVertex, d.vertexCount);
            return d;
        }

        private void CheckSubmesh(int submesh)
        {
            if (submesh < 0 || submesh >= subIndices.Length)
                throw new System.IndexOutOfRangeException("Specified submesh (" + submesh + ") is out of range. Must be less than subMeshCount (" + subIndices.Length + ").");
        }

        public void RecalculateBounds()
        {
            meshBounds = BoundsOf(0, positions.Length);
        }

        private Bounds BoundsOf(int first, int count)
        {
            if (count <= 0 || first + count > positions.Length)
                return new Bounds();
            Bounds b = new Bounds(positions[first], Vector3.zero);
            for (int i = first + 1; i < first + count; i++)
                b.Encapsulate(positions[i]);
            return b;
        }

        // ---------------------------------------------------------------- skin (kept readable: skinning needs it)

        public Matrix4x4[] bindposes
        {
            get { return (Matrix4x4[])binds.Clone(); }
            set { binds = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0]; }
        }

        public int bindposeCount { get { return binds.Length; } }

        public void SetBoneWeights(NativeArray<byte> bonesPerVertex, NativeArray<BoneWeight1> weights)
        {
            if (bonesPerVertex.Length != positions.Length)
                throw new System.ArgumentException("Bones per vertex array size (" + bonesPerVertex.Length + ") must match vertex count (" + positions.Length + ")");
            int total = 0;
            for (int i = 0; i < bonesPerVertex.Length; i++)
                total += bonesPerVertex[i];
            if (total != weights.Length)
                throw new System.ArgumentException("Bone weights array size (" + weights.Length + ") must match the sum of bones per vertex (" + total + ")");
            this.bonesPerVertex = bonesPerVertex.ToArray();
            boneWeights = weights.ToArray();
        }

        public NativeArray<byte> GetBonesPerVertex()
        {
            // The result is a fresh managed copy, while Unity returns a view of the mesh's own
            // data that the caller must not dispose.
            return new NativeArray<byte>(bonesPerVertex ?? new byte[0], Allocator.None);
        }

        public NativeArray<BoneWeight1> GetAllBoneWeights()
        {
            return new NativeArray<BoneWeight1>(boneWeights ?? new BoneWeight1[0], Allocator.None);
        }

        internal Matrix4x4[] Bindposes { get { return binds; } }

        // Linear-blend skinning: skin[j] takes a vertex from bind space to the target space
        // through bone j; a vertex without influences moves with rigid. At most maxInfluences
        // influences per vertex, renormalised.
        internal void Skin(Matrix4x4[] skin, Matrix4x4 rigid, int maxInfluences, out Vector3[] pos, out Vector3[] nrm, out Vector4[] tan)
        {
            int n = positions.Length;
            pos = new Vector3[n];
            nrm = normalArray != null ? new Vector3[n] : null;
            tan = tangentArray != null ? new Vector4[n] : null;
            bool skinned = bonesPerVertex != null && skin.Length > 0;
            int at = 0;
            for (int v = 0; v < n; v++)
            {
                int count = skinned ? bonesPerVertex[v] : 0;
                int use = System.Math.Min(count, maxInfluences);
                float total = 0f;
                for (int j = 0; j < use; j++)
                    total += boneWeights[at + j].weight;
                Vector3 p = Vector3.zero, nn = Vector3.zero, tt = Vector3.zero;
                for (int j = 0; j < use && total > 0f; j++)
                {
                    BoneWeight1 bw = boneWeights[at + j];
                    Matrix4x4 m = bw.boneIndex >= 0 && bw.boneIndex < skin.Length ? skin[bw.boneIndex] : rigid;
                    float w = bw.weight / total;
                    p += m.MultiplyPoint3x4(positions[v]) * w;
                    if (nrm != null)
                        nn += m.MultiplyVector(normalArray[v]) * w;
                    if (tan != null)
                        tt += m.MultiplyVector(tangentArray[v]) * w;
                }
                if (total <= 0f)
                {
                    p = rigid.MultiplyPoint3x4(positions[v]);
                    if (nrm != null)
                        nn = rigid.MultiplyVector(normalArray[v]);
                    if (tan != null)
                        tt = rigid.MultiplyVector(tangentArray[v]);
                }
                pos[v] = p;
                if (nrm != null)
                    nrm[v] = nn.normalized;
                if (tan != null)
                {
                    tt = tt.normalized;
                    tan[v] = new Vector4(tt.x, tt.y, tt.z, tangentArray[v].w);
                }
                at += count;
            }
        }

        // Makes this mesh the unskinned snapshot of source with the given skinned channels.
        internal void TakeBake(Mesh source, Vector3[] pos, Vector3[] nrm, Vector4[] tan)
        {
            positions = pos;
            normalArray = nrm;
            tangentArray = tan;
            colorArray = source != null ? source.colorArray : null;
            uvArrays = new Vector2[8][];
            subIndices = new int[][] { new int[0] };
            topologies = new MeshTopology[] { MeshTopology.Triangles };
            if (source != null)
            {
                for (int c = 0; c < uvArrays.Length; c++)
                    uvArrays[c] = source.uvArrays[c];
                subIndices = (int[][])source.subIndices.Clone();
                topologies = (MeshTopology[])source.topologies.Clone();
                indexFormat = source.indexFormat;
            }
            binds = new Matrix4x4[0];
            bonesPerVertex = null;
            boneWeights = null;
            readable = true;
            RecalculateBounds();
        }

        // ---------------------------------------------------------------- GPU layout and buffers
        // Unity's order within a stream. A skinned mesh keeps position/normal/tangent in one
        // stream, colour and UVs in the next, blend weights and indices in a last one; any
        // other mesh interleaves everything in stream 0.

        private VertexAttributeDescriptor[] Layout()
        {
            List<VertexAttributeDescriptor> list = new List<VertexAttributeDescriptor>();
            if (positions.Length == 0)
                return list.ToArray();
            bool skinned = bonesPerVertex != null;
            list.Add(new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0));
            if (normalArray != null)
                list.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, 0));
            if (tangentArray != null)
                list.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4, 0));
            int stream = skinned ? 1 : 0;
            int before = list.Count;
            if (colorArray != null)
                list.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4, stream));
            for (int c = 0; c < uvArrays.Length; c++)
                if (uvArrays[c] != null)
                    list.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + c, VertexAttributeFormat.Float32, 2, stream));
            if (skinned)
            {
                if (list.Count > before)
                    stream++;
                int most = 1;
                for (int v = 0; v < bonesPerVertex.Length; v++)
                    most = System.Math.Max(most, bonesPerVertex[v]);
                int dim = System.Math.Min(most, 4);
                list.Add(new VertexAttributeDescriptor(VertexAttribute.BlendWeight, VertexAttributeFormat.Float32, dim, stream));
                list.Add(new VertexAttributeDescriptor(VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32, dim, stream));
            }
            return list.ToArray();
        }

        private int Find(VertexAttributeDescriptor[] layout, VertexAttribute attribute, out int offset)
        {
            offset = -1;
            for (int i = 0; i < layout.Length; i++)
                if (layout[i].attribute == attribute)
                {
                    offset = 0;
                    for (int k = 0; k < i; k++)
                        if (layout[k].stream == layout[i].stream)
                            offset += layout[k].Size;
                    return i;
                }
            return -1;
        }

        public VertexAttributeDescriptor[] GetVertexAttributes()
        {
            return Layout();
        }

        public bool HasVertexAttribute(VertexAttribute attr)
        {
            int offset;
            return Find(Layout(), attr, out offset) >= 0;
        }

        public int GetVertexAttributeStream(VertexAttribute attr)
        {
            VertexAttributeDescriptor[] layout = Layout();
            int offset, i = Find(layout, attr, out offset);
            return i < 0 ? -1 : layout[i].stream;
        }

        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            int offset;
            Find(Layout(), attr, out offset);
            return offset;
        }

        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr)
        {
            VertexAttributeDescriptor[] layout = Layout();
            int offset, i = Find(layout, attr, out offset);
            return i < 0 ? VertexAttributeFormat.Float32 : layout[i].format;
        }

        public int GetVertexAttributeDimension(VertexAttribute attr)
        {
            VertexAttributeDescriptor[] layout = Layout();
            int offset, i = Find(layout, attr, out offset);
            return i < 0 ? 0 : layout[i].dimension;
        }

        public int vertexBufferCount
        {
            get
            {
                int count = 0;
                foreach (VertexAttributeDescriptor d in Layout())
                    count = System.Math.Max(count, d.stream + 1);
                return count;
            }
        }

        // The stream's vertices packed in the layout, little-endian.
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index < 0 || index >= vertexBufferCount)
                throw new System.ArgumentOutOfRangeException("index", "Specified vertex buffer index (" + index + ") is out of range (" + vertexBufferCount + ").");
            VertexAttributeDescriptor[] layout = Layout();
            int stride = 0;
            foreach (VertexAttributeDescriptor d in layout)
                if (d.stream == index)
                    stride += d.Size;
            int n = positions.Length;
            byte[] bytes = new byte[n * stride];
            int[] first = new int[n];
            for (int v = 1; v < n && bonesPerVertex != null; v++)
                first[v] = first[v - 1] + bonesPerVertex[v - 1];
            for (int v = 0; v < n; v++)
            {
                int at = v * stride;
                foreach (VertexAttributeDescriptor d in layout)
                {
                    if (d.stream != index)
                        continue;
                    for (int c = 0; c < d.dimension; c++)
                    {
                        if (d.format == VertexAttributeFormat.UNorm8)
                        {
                            Color32 col = colorArray[v];
                            bytes[at + c] = c == 0 ? col.r : c == 1 ? col.g : c == 2 ? col.b : col.a;
                            continue;
                        }
                        int bits;
                        if (d.attribute == VertexAttribute.BlendIndices || d.attribute == VertexAttribute.BlendWeight)
                        {
                            bool has = c < bonesPerVertex[v];
                            BoneWeight1 bw = has ? boneWeights[first[v] + c] : new BoneWeight1();
                            bits = d.attribute == VertexAttribute.BlendIndices ? bw.boneIndex : System.BitConverter.SingleToInt32Bits(bw.weight);
                        }
                        else
                            bits = System.BitConverter.SingleToInt32Bits(Value(d.attribute, v, c));
                        Put(bytes, at + 4 * c, bits, 4);
                    }
                    at += d.Size;
                }
            }
            // The bytes are packed from the CPU-side arrays at call time, so later mesh changes do
            // not reach an earlier buffer, unlike Unity, which returns the mesh's live GPU buffer.
            return new GraphicsBuffer(vertexBufferTarget | GraphicsBuffer.Target.Vertex, n, stride, bytes);
        }

        private float Value(VertexAttribute attribute, int v, int c)
        {
            switch (attribute)
            {
                case VertexAttribute.Position: return positions[v][c];
                case VertexAttribute.Normal: return normalArray[v][c];
                case VertexAttribute.Tangent: return tangentArray[v][c];
                default:
                    Vector2 uv = uvArrays[attribute - VertexAttribute.TexCoord0][v];
                    return c == 0 ? uv.x : uv.y;
            }
        }

        private static void Put(byte[] bytes, int at, int bits, int size)
        {
            for (int k = 0; k < size; k++)
                bytes[at + k] = (byte)(bits >> (8 * k));
        }

        // Every submesh's indices, one after the other, 16 or 32 bits each per indexFormat.
        public GraphicsBuffer GetIndexBuffer()
        {
            int stride = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            List<int> all = new List<int>();
            for (int s = 0; s < subIndices.Length; s++)
                all.AddRange(subIndices[s]);
            byte[] bytes = new byte[all.Count * stride];
            for (int i = 0; i < all.Count; i++)
                Put(bytes, i * stride, all[i], stride);
            return new GraphicsBuffer(indexBufferTarget | GraphicsBuffer.Target.Index, all.Count, stride, bytes);
        }
    }
}
