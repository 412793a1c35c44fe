/*
 * Copies a mesh's vertex attributes, per-submesh triangles and skin weights into plain arrays,
 * once per mesh asset. Get reads readable meshes through the CPU API and decodes the raw GPU
 * vertex and index buffers for the rest. It then adds the skin through ReadSkin, checks the result
 * with Valid and caches it. Meshes that throw or fail the check are recorded in a separate set, so
 * they are never read again until ClearCache empties both sets. Callers receive the same cached
 * instance on every request for a mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Dismemberment
{
    // Everything a cut needs from a mesh, copied off it once and cached against the asset.
    //
    // Two traps, each invisible until the cut ran:
    //  - not every mesh is readable. A non-readable mesh reports isReadable=false and a CPU
    //    read raises, so reads fall back to the GPU buffers.
    //  - the GPU buffers are laid out in attribute order, not declaration order, and
    //    normalized attributes are stored scaled: an R8G8B8A8Unorm tangent comes back as bytes.
    internal sealed class MeshData
    {
        // Bone arrays hold four slots per vertex, vertex-major.
        internal const int MaxInfluences = 4;

        internal string Name;
        internal int VertexCount;

        /// <summary>
        /// These streams are in the mesh's own space. After Valid, each one is either null or
        /// exactly VertexCount long.
        /// </summary>
        internal Vector3[] Positions;
        internal Vector3[] Normals;
        internal Vector4[] Tangents;
        internal Vector2[] Uv0;
        internal Color32[] Colors;

        internal int[] BoneIndex;             // VertexCount * 4; unused slots are -1
        internal float[] BoneWeight;          // VertexCount * 4
        /// <summary>
        /// Holds one flat array of index triples per submesh, in submesh order. Indices are
        /// absolute vertex numbers, and a submesh that is not made of triangles has an empty array.
        /// </summary>
        internal int[][] Triangles;

        internal Matrix4x4[] Bindposes;
        /// <summary>
        /// Set only by the GPU path, and reported in the event log line.
        /// </summary>
        internal bool FromGpu;

        private static readonly Dictionary<Mesh, MeshData> Cache = new Dictionary<Mesh, MeshData>();
        /// <summary>
        /// A mesh lands here after an exception or a failed Valid, so Get returns null for it
        /// without trying again.
        /// </summary>
        private static readonly HashSet<Mesh> Failed = new HashSet<Mesh>();
        internal static int CachedCount { get { return Cache.Count; } }

        internal static MeshData Get(Mesh mesh)
        {
            if (mesh == null)
                return null;
            MeshData data;
            if (Cache.TryGetValue(mesh, out data))
                return data;
            if (Failed.Contains(mesh))
                return null;
            try
            {
                // Any exception from either reader or from ReadSkin is caught below, so the mesh
                // is marked failed instead of the error reaching the caller.
                data = mesh.isReadable ? ReadCpu(mesh) : ReadGpu(mesh);
                ReadSkin(mesh, data);
                // Valid also nulls optional streams of the wrong length, so it has to run before
                // the data is cached and handed out.
                if (!data.Valid())
                {
                    Failed.Add(mesh);
                    // The log key includes the mesh name, so the message is written once per name
                    // rather than on every hit.
                    Plugin.LogOnce("meshdata-invalid-" + mesh.name, "Dismemberment: mesh '" + mesh.name +
                        "' gave inconsistent data; it is never cut.");
                    return null;
                }
                Cache[mesh] = data;
                if (Plugin.LogEvents)
                    Plugin.Event("meshdata " + mesh.name + " verts=" + data.VertexCount + " subs=" + data.Triangles.Length + (data.FromGpu ? " (gpu)" : " (cpu)"));
                return data;
            }
            catch (Exception e)
            {
                Failed.Add(mesh);
                Plugin.LogOnce("meshdata-" + mesh.name, "Dismemberment: could not read mesh '" + mesh.name +
                    "' (" + e.GetType().Name + ": " + e.Message + "); creatures using it get a joint sever instead of a body cut.");
                return null;
            }
        }

        internal static void ClearCache()
        {
            Cache.Clear();
            Failed.Clear();
        }

        // Every consumer indexes these arrays by vertex; a short stream would otherwise be a
        // bad index at runtime rather than a refused mesh.
        private bool Valid()
        {
            // Positions, bone indices and bindposes are required. A mesh with zero vertices is
            // also refused.
            int n = VertexCount;
            if (n <= 0 || Positions == null || Positions.Length != n)
                return false;
            // A missing attribute is legitimate, and every consumer treats a null stream as
            // "not present". A present one the wrong size is simply dropped before anything
            // indexes it.
            if (Normals != null && Normals.Length != n) Normals = null;
            if (Tangents != null && Tangents.Length != n) Tangents = null;
            if (Uv0 != null && Uv0.Length != n) Uv0 = null;
            if (Colors != null && Colors.Length != n) Colors = null;
            if (BoneIndex == null || BoneIndex.Length != n * MaxInfluences)
                return false;
            if (Bindposes == null || Bindposes.Length == 0)
                return false;
            // Indices are checked against the vertex count. The GPU path adds baseVertex, so an
            // offset that points past the mesh is caught here as well.
            for (int s = 0; s < Triangles.Length; s++)
            {
                int[] tris = Triangles[s];
                for (int i = 0; i < tris.Length; i++)
                    if (tris[i] < 0 || tris[i] >= n)
                        return false;
            }
            return true;
        }

        private static MeshData ReadCpu(Mesh mesh)
        {
            MeshData data = new MeshData();
            data.Name = mesh.name;
            data.VertexCount = mesh.vertexCount;

            // One list is reused for positions and normals, because each Get call replaces the
            // list's contents before the array copy is taken.
            List<Vector3> v3 = new List<Vector3>(data.VertexCount);
            mesh.GetVertices(v3); data.Positions = v3.ToArray();
            if (mesh.HasVertexAttribute(VertexAttribute.Normal))
            { mesh.GetNormals(v3); data.Normals = v3.ToArray(); }
            if (mesh.HasVertexAttribute(VertexAttribute.Tangent))
            {
                List<Vector4> tangents = new List<Vector4>(data.VertexCount);
                mesh.GetTangents(tangents);
                data.Tangents = tangents.ToArray();
            }
            if (mesh.HasVertexAttribute(VertexAttribute.TexCoord0))
            {
                List<Vector2> uvs = new List<Vector2>(data.VertexCount);
                mesh.GetUVs(0, uvs);
                data.Uv0 = uvs.ToArray();
            }
            if (mesh.HasVertexAttribute(VertexAttribute.Color))
            {
                List<Color32> colours = new List<Color32>(data.VertexCount);
                mesh.GetColors(colours);
                data.Colors = colours.ToArray();
            }

            data.Triangles = new int[mesh.subMeshCount][];
            List<int> tris = new List<int>();
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                // An empty array keeps the index of each later submesh equal to its index in the
                // mesh.
                if (mesh.GetTopology(s) != MeshTopology.Triangles)
                { data.Triangles[s] = new int[0]; continue; }
                // Passing true applies baseVertex, which gives absolute indices, the same form the
                // GPU path builds by hand.
                mesh.GetTriangles(tris, s, true);
                data.Triangles[s] = tris.ToArray();
            }
            return data;
        }

        // Decodes one stream at a time. Normalized formats carry a 0..1 scale, so float data
        // reads bit-exact and the integer forms divide back to the same unit range Unity uses.
        // A missing attribute returns null, which every consumer already treats as absent.
        private static MeshData ReadGpu(Mesh mesh)
        {
            MeshData data = new MeshData();
            data.Name = mesh.name;
            data.VertexCount = mesh.vertexCount;
            data.FromGpu = true;
            int n = data.VertexCount;

            // One byte copy per vertex stream. A stream whose buffer is null keeps a null slot and
            // a zero stride, so ReadVector4 treats its attributes as absent.
            byte[][] streams = new byte[mesh.vertexBufferCount][];
            int[] strides = new int[streams.Length];
            for (int s = 0; s < streams.Length; s++)
            {
                using (GraphicsBuffer buffer = mesh.GetVertexBuffer(s))
                {
                    if (buffer == null)
                        continue;
                    strides[s] = buffer.stride;
                    // The copy is count times stride bytes. For example, 1000 vertices at a
                    // 32-byte stride need 32000 bytes.
                    byte[] bytes = new byte[buffer.count * buffer.stride];
                    buffer.GetData(bytes);
                    streams[s] = bytes;
                }
            }

            // Without positions there is nothing to cut, so this throws, and Get records the mesh
            // as failed.
            data.Positions = ReadVector3(mesh, VertexAttribute.Position, streams, strides, n);
            if (data.Positions == null)
                throw new InvalidOperationException("no readable position stream");
            data.Normals = ReadVector3(mesh, VertexAttribute.Normal, streams, strides, n);
            data.Tangents = ReadVector4(mesh, VertexAttribute.Tangent, streams, strides, n);
            Vector4[] uv = ReadVector4(mesh, VertexAttribute.TexCoord0, streams, strides, n);
            if (uv != null)
            {
                data.Uv0 = new Vector2[n];
                for (int i = 0; i < n; i++)
                    data.Uv0[i] = new Vector2(uv[i].x, uv[i].y);
            }
            Vector4[] colour = ReadVector4(mesh, VertexAttribute.Color, streams, strides, n);
            if (colour != null)
            {
                data.Colors = new Color32[n];
                // Converting to Color32 turns channels in the 0..1 range into bytes. A colour with
                // three components gets an opaque alpha.
                for (int i = 0; i < n; i++)
                    data.Colors[i] = new Color(colour[i].x, colour[i].y, colour[i].z,
                        mesh.GetVertexAttributeDimension(VertexAttribute.Color) > 3 ? colour[i].w : 1f);
            }

            int[] indices;
            using (GraphicsBuffer indexBuffer = mesh.GetIndexBuffer())
            {
                byte[] bytes = new byte[indexBuffer.count * indexBuffer.stride];
                indexBuffer.GetData(bytes);
                indices = new int[indexBuffer.count];
                // A 2-byte stride means 16-bit indices, assembled low byte first: bytes 0x34 and
                // 0x12 give 0x1234, or 4660. Any other stride is read as 32-bit.
                if (indexBuffer.stride == 2)
                    for (int i = 0; i < indices.Length; i++)
                        indices[i] = bytes[2 * i] | (bytes[2 * i + 1] << 8);
                else
                    for (int i = 0; i < indices.Length; i++)
                        indices[i] = BitConverter.ToInt32(bytes, 4 * i);
            }
            data.Triangles = new int[mesh.subMeshCount][];
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                SubMeshDescriptor sub = mesh.GetSubMesh(s);
                // A submesh that is not made of triangles, or whose range runs past the index
                // data, is left empty rather than read out of bounds.
                if (sub.topology != MeshTopology.Triangles || sub.indexStart + sub.indexCount > indices.Length)
                { data.Triangles[s] = new int[0]; continue; }
                // Trims to whole triangles: an index count of 10 keeps 9.
                int count = sub.indexCount - sub.indexCount % 3;
                int[] tris = new int[count];
                for (int i = 0; i < count; i++)
                    tris[i] = indices[sub.indexStart + i] + sub.baseVertex;
                data.Triangles[s] = tris;
            }
            return data;
        }

        private static Vector3[] ReadVector3(Mesh mesh, VertexAttribute attribute, byte[][] streams, int[] strides, int n)
        {
            Vector4[] v = ReadVector4(mesh, attribute, streams, strides, n);
            if (v == null)
                return null;
            Vector3[] result = new Vector3[n];
            for (int i = 0; i < n; i++)
                result[i] = new Vector3(v[i].x, v[i].y, v[i].z);
            return result;
        }

        private static Vector4[] ReadVector4(Mesh mesh, VertexAttribute attribute, byte[][] streams, int[] strides, int n)
        {
            if (!mesh.HasVertexAttribute(attribute))
                return null;
            // Each attribute lives in one stream at a fixed byte offset within every vertex. An
            // attribute in a stream that was not copied reads as absent.
            int stream = mesh.GetVertexAttributeStream(attribute);
            if (stream < 0 || stream >= streams.Length || streams[stream] == null)
                return null;
            int offset = mesh.GetVertexAttributeOffset(attribute);
            VertexAttributeFormat format = mesh.GetVertexAttributeFormat(attribute);
            int dimension = mesh.GetVertexAttributeDimension(attribute);
            // A size of zero means an unsupported format, and the attribute is then treated as
            // absent.
            int size = FormatSize(format);
            if (size == 0)
                return null;
            byte[] bytes = streams[stream];
            int stride = strides[stream];
            // The attribute must fit inside one vertex, and the stream must hold all n vertices.
            // For example, three Float32 components at offset 12 end at byte 24, so the stride
            // must be at least 24.
            if (offset + dimension * size > stride || bytes.Length < n * stride)
                return null;
            Vector4[] result = new Vector4[n];
            for (int v = 0; v < n; v++)
            {
                int at = v * stride + offset;
                // Components the mesh does not store stay 0, except w, which starts at 1. A
                // three-component tangent or colour therefore reads with w equal to 1.
                Vector4 value = new Vector4(0f, 0f, 0f, 1f);
                for (int c = 0; c < dimension && c < 4; c++)
                    value[c] = Decode(bytes, at + c * size, format);
                result[v] = value;
            }
            return result;
        }

        /// <summary>
        /// Returns the byte size of one component in the given format.
        /// </summary>
        private static int FormatSize(VertexAttributeFormat format)
        {
            switch (format)
            {
                case VertexAttributeFormat.Float32: case VertexAttributeFormat.UInt32: case VertexAttributeFormat.SInt32:
                    return 4;
                case VertexAttributeFormat.Float16: case VertexAttributeFormat.UNorm16:
                case VertexAttributeFormat.SNorm16: case VertexAttributeFormat.UInt16: case VertexAttributeFormat.SInt16:
                    return 2;
                case VertexAttributeFormat.UNorm8: case VertexAttributeFormat.SNorm8:
                case VertexAttributeFormat.UInt8: case VertexAttributeFormat.SInt8:
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Normalised integers are divided back into the unit range, while the plain integer
        /// formats return their raw value. The signed normalised forms are clamped because their
        /// most negative value would fall just below −1: −128/127 is about −1.008.
        /// </summary>
        private static float Decode(byte[] bytes, int at, VertexAttributeFormat format)
        {
            switch (format)
            {
                case VertexAttributeFormat.Float32: return BitConverter.ToSingle(bytes, at);
                case VertexAttributeFormat.Float16: return Mathf.HalfToFloat((ushort)(bytes[at] | bytes[at + 1] << 8));
                case VertexAttributeFormat.UNorm8: return bytes[at] / 255f;
                case VertexAttributeFormat.SNorm8: return Mathf.Max(-1f, (sbyte)bytes[at] / 127f);
                case VertexAttributeFormat.UNorm16: return (bytes[at] | bytes[at + 1] << 8) / 65535f;
                case VertexAttributeFormat.SNorm16: return Mathf.Max(-1f, (short)(bytes[at] | bytes[at + 1] << 8) / 32767f);
                case VertexAttributeFormat.UInt8: return bytes[at];
                case VertexAttributeFormat.SInt8: return (sbyte)bytes[at];
                case VertexAttributeFormat.UInt16: return bytes[at] | bytes[at + 1] << 8;
                case VertexAttributeFormat.SInt16: return (short)(bytes[at] | bytes[at + 1] << 8);
                case VertexAttributeFormat.UInt32: return BitConverter.ToUInt32(bytes, at);
                case VertexAttributeFormat.SInt32: return BitConverter.ToInt32(bytes, at);
                default: return 0f;
            }
        }

        // The first MaxInfluences influences with positive weight per vertex, kept in the
        // order the mesh stores them; the rest drop out, and the weights are renormalised so
        // the kept subset still sums to one. A vertex with none is bound wholly to bone 0.
        private static void ReadSkin(Mesh mesh, MeshData data)
        {
            int n = data.VertexCount;
            // Bindposes are taken straight from the mesh. Valid refuses the data if there are
            // none.
            data.Bindposes = mesh.bindposes;
            data.BoneIndex = new int[n * MaxInfluences];
            data.BoneWeight = new float[n * MaxInfluences];
            // A value of -1 marks an empty slot, so consumers can stop at the first unused
            // influence.
            for (int i = 0; i < data.BoneIndex.Length; i++)
                data.BoneIndex[i] = -1;

            var bonesPerVertex = mesh.GetBonesPerVertex();
            var allWeights = mesh.GetAllBoneWeights();
            // When the per-vertex counts do not cover every vertex, for example on a mesh with no
            // weights, every vertex is bound to bone 0 at full weight.
            if (bonesPerVertex.Length != n)
            {
                for (int v = 0; v < n; v++)
                {
                    data.BoneIndex[v * MaxInfluences] = 0;
                    data.BoneWeight[v * MaxInfluences] = 1f;
                }
                return;
            }
            // at walks the flat weight list. It advances by each vertex's full count, skipped
            // entries included, so the next vertex starts at its own first influence.
            int at = 0;
            for (int v = 0; v < n; v++)
            {
                int count = bonesPerVertex[v];
                float total = 0f;
                int kept = 0;
                for (int j = 0; j < count; j++)
                {
                    BoneWeight1 influence = allWeights[at + j];
                    // Once four influences are kept, the rest of this vertex's entries are skipped
                    // but still counted.
                    if (kept >= MaxInfluences || influence.weight <= 0f)
                        continue;
                    data.BoneIndex[v * MaxInfluences + kept] = influence.boneIndex;
                    data.BoneWeight[v * MaxInfluences + kept] = influence.weight;
                    total += influence.weight;
                    kept++;
                }
                at += count;
                if (kept == 0)
                {
                    data.BoneIndex[v * MaxInfluences] = 0;
                    data.BoneWeight[v * MaxInfluences] = 1f;
                    continue;
                }
                // Kept weights of 0.5 and 0.3 sum to 0.8 and become 0.625 and 0.375. Sums already
                // within 0.0001 of one are left alone.
                if (Mathf.Abs(total - 1f) > 0.0001f)
                    for (int j = 0; j < kept; j++)
                        data.BoneWeight[v * MaxInfluences + j] /= total;
            }
        }
    }
}
