/*
 * Cuts a skinned mesh with a plane and builds a new skinned Mesh in which every output vertex is
 * given to side 0 or side 1. Slice first poses each source vertex with Blend and picks its side,
 * either from its signed distance to the plane or from the group of the body that mostly drives
 * it. Triangles that straddle the sides are split through Split, whose cached SplitPoints are
 * welded into shared rim points. Vertex, SplitVertex and the cap code all pass through Emit, which
 * appends attributes and rewritten bone weights to one shared Builder. Rim segments are stitched
 * into rings by Loops and Extend, triangulated by Triangulate and emitted as a two-sided cap
 * sub-mesh, and then the Builder lists are written into the Mesh.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Dismemberment
{
    /// <summary>
    /// Cuts one source mesh along a plane into a SKINNED mesh whose vertices each
    /// belong to one side of the cut. The mesh is sliced in DEFORMED space, so every
    /// position below is in the renderer's posed basis.
    ///
    /// Weight is always redistributed by SIDE, never by distance from the cut plane.
    /// Optional caps close the opening on both sides.
    /// </summary>
    internal static class MeshSlicer
    {
        /// <summary>
        /// Default colour for vertices when the source has no colours, and the colour of every cap
        /// vertex.
        /// </summary>
        private static readonly Color32 White = new Color32(255, 255, 255, 255);

        /// <summary>
        /// Threshold for the summed weight of a vertex's influences whose bones belong to the
        /// target side. At or above it, Emit keeps and renormalises those influences; below it,
        /// Emit binds the vertex rigidly to one bone.
        /// </summary>
        private const float KeepOwnWeight = 0.5f;

        /// <summary>
        /// Runs in a fixed order: pose and classify every source vertex, emit or split every
        /// triangle sub-mesh by sub-mesh, build caps from the gathered rim segments, estimate a
        /// centre as a fallback, count stray vertices, then write the Mesh. The returned
        /// SliceResult carries the mesh, the counters and the cut centre and radius.
        /// </summary>
        internal static SliceResult Slice(SliceInput input)
        {
            MeshData m = input.Data;
            int vertexCount = m.VertexCount;
            int boneCount = input.Skin.Length;

            SliceResult r = new SliceResult();
            Builder build = new Builder();

            // Tolerance for welding split points and for holding a vertex that is
            // pinned to one side off the plane.
            float eps = Mathf.Max(1e-5f, input.Size * 2e-5f);

            // Posed attributes and signed plane distance per source vertex, computed once so that
            // splitting and emission reuse them without blending again. As an example of eps
            // above, Size 2 gives max(1e-5, 4e-5) = 4e-5, while Size 0.1 gives 2e-6, so the 1e-5
            // floor wins.
            Vector3[] posD = new Vector3[vertexCount];
            Vector3[] nrmD = new Vector3[vertexCount];
            Vector4[] tanD = new Vector4[vertexCount];
            float[] dist = new float[vertexCount];
            // Per SOURCE vertex: which side of the cut it belongs to.
            byte[] whichSide = new byte[vertexCount];

            for (int i = 0; i < vertexCount; i++)
            {
                // Positions go through MultiplyPoint3x4, so translation is included. Normals and
                // tangents use MultiplyVector and are renormalised because a weighted blend of
                // matrices does not keep unit length. Tangent w keeps the source handedness sign.
                Matrix4x4 b = Blend(input, m, i);
                posD[i] = b.MultiplyPoint3x4(m.Positions[i]);
                nrmD[i] = m.Normals != null ? b.MultiplyVector(m.Normals[i]).normalized : input.Normal;
                if (m.Tangents != null)
                {
                    Vector4 t = m.Tangents[i];
                    Vector3 tv = b.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                    tanD[i] = new Vector4(tv.x, tv.y, tv.z, t.w);
                }
                else
                {
                    // Fallback tangent along +X with handedness 1 when the source mesh has no
                    // tangents.
                    tanD[i] = new Vector4(1f, 0f, 0f, 1f);
                }
                // Positive on the side the cut normal points to. Example: Normal (0,1,0) and Point
                // (0,1,0) with a vertex at y = 1.3 give 0.3, which is side 1; a distance of
                // exactly 0 also counts as side 1 below.
                dist[i] = Vector3.Dot(input.Normal, posD[i] - input.Point);

                int dominant = DominantBody(input, m, i);
                // The geometric side is used when no segment pair is given (SegA < 0), when no
                // body dominates, or when the dominant body is SegA or SegB. A vertex driven
                // mostly by any other body takes that body's BodyGroup value, wherever the plane
                // passes through it.
                if (input.SegA < 0 || dominant < 0 || dominant == input.SegA || dominant == input.SegB)
                {
                    whichSide[i] = (byte)(dist[i] >= 0f ? 1 : 0);
                    continue;
                }
                whichSide[i] = (byte)input.BodyGroup[dominant];
                // The distance is pushed at least eps onto the assigned side so that the two ends
                // of a mixed edge have opposite signs, as Split's interpolation expects. Example:
                // a side-1 vertex at -0.2 becomes eps, and an edge to a side-0 vertex at -0.5 then
                // splits right beside the pinned vertex.
                dist[i] = whichSide[i] == 1
                    ? Mathf.Max(dist[i], eps) : Mathf.Min(dist[i], -eps);
            }

            // Output index per source vertex, where -1 means not emitted yet. Because a source
            // vertex's side is fixed by whichSide, it is emitted once and shared by every triangle
            // that uses it.
            int[] outIndex = new int[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                outIndex[i] = -1;
            }

            // Keyed by the unordered source edge, so the two triangles that share a cut edge reuse
            // one SplitPoint and therefore the same emitted rim vertices.
            var splits = new Dictionary<long, SplitPoint>();
            // welds maps a quantised position to a weld index, and weldPos maps that index back to
            // the first position seen for it.
            var welds = new Dictionary<WeldKey, int>();
            var weldPos = new List<Vector3>();
            // segments holds unique rim edges between weld indices, and segmentSeen holds their
            // packed unordered keys (lo << 32 | hi) so that an edge reached from two triangles is
            // stored once.
            var segments = new List<KeyValuePair<int, int>>();
            var segmentSeen = new HashSet<long>();
            // First SplitPoint seen per weld index; it supplies position and influences for the
            // cap vertices at that rim point.
            var splitByWeld = new Dictionary<int, SplitPoint>();

            // Sub-mesh i is material i on the renderer.
            List<int>[] subMesh = new List<int>[m.Triangles.Length];
            for (int s = 0; s < m.Triangles.Length; s++)
            {
                int[] src = m.Triangles[s];
                var tris = new List<int>(src.Length + 64);
                subMesh[s] = tris;
                // Only whole triples are read; trailing indices that do not fill a triangle are
                // ignored.
                for (int t = 0; t + 2 < src.Length; t += 3)
                {
                    int ia = src[t], ib = src[t + 1], ic = src[t + 2];
                    int sa = whichSide[ia], sb = whichSide[ib], sc = whichSide[ic];

                    // A triangle entirely on one side is copied through unchanged.
                    if (sa == sb && sb == sc)
                    {
                        tris.Add(Vertex(input, m, build, r, ia, sa, posD, nrmD, tanD, outIndex));
                        tris.Add(Vertex(input, m, build, r, ib, sa, posD, nrmD, tanD, outIndex));
                        tris.Add(Vertex(input, m, build, r, ic, sa, posD, nrmD, tanD, outIndex));
                        continue;
                    }

                    // 2+1: one corner is alone on its side.
                    int lone, x, y;
                    // Picks the corner whose side differs from both others and names the remaining
                    // two x and y in cyclic order after it, so the new triangles keep the source
                    // winding. Example: sides (1,0,0) for a, b, c give lone = a, x = b, y = c.
                    if (sa != sb && sa != sc) { lone = ia; x = ib; y = ic; }
                    else if (sb != sa && sb != sc) { lone = ib; x = ic; y = ia; }
                    else { lone = ic; x = ia; y = ib; }

                    int loneSide = whichSide[lone];
                    int otherSide = whichSide[x];

                    // s1 lies on edge lone–x and s2 on edge lone–y, each cached by edge so the
                    // neighbouring triangle gets the same point.
                    SplitPoint s1 = Split(m, posD, nrmD, tanD, dist, splits, lone, x, eps, welds, weldPos);
                    SplitPoint s2 = Split(m, posD, nrmD, tanD, dist, splits, lone, y, eps, welds, weldPos);

                    // The lone side keeps the triangle (lone, s1, s2).
                    tris.Add(Vertex(input, m, build, r, lone, loneSide, posD, nrmD, tanD, outIndex));
                    tris.Add(SplitVertex(input, build, r, s1, loneSide));
                    tris.Add(SplitVertex(input, build, r, s2, loneSide));

                    // The other side keeps the quad (p, x, y, q), drawn as two triangles. Each
                    // split point is emitted once per side, so both pieces have their own copy at
                    // the same position with weights chosen for that side, which lets them
                    // separate.
                    int p = SplitVertex(input, build, r, s1, otherSide);
                    int q = SplitVertex(input, build, r, s2, otherSide);
                    int ox = Vertex(input, m, build, r, x, otherSide, posD, nrmD, tanD, outIndex);
                    int oy = Vertex(input, m, build, r, y, otherSide, posD, nrmD, tanD, outIndex);
                    tris.Add(p); tris.Add(ox); tris.Add(oy);
                    tris.Add(p); tris.Add(oy); tris.Add(q);
                    r.SplitTriangles++;

                    // When both split points weld to the same index, the triangle only grazes the
                    // plane and adds no rim edge.
                    if (s1.Weld != s2.Weld)
                    {
                        int lo = Math.Min(s1.Weld, s2.Weld);
                        int hi = Math.Max(s1.Weld, s2.Weld);
                        if (segmentSeen.Add(((long)lo << 32) | (uint)hi))
                        {
                            segments.Add(new KeyValuePair<int, int>(s1.Weld, s2.Weld));
                        }
                        if (!splitByWeld.ContainsKey(s1.Weld)) { splitByWeld[s1.Weld] = s1; }
                        if (!splitByWeld.ContainsKey(s2.Weld)) { splitByWeld[s2.Weld] = s2; }
                    }
                }
            }

            // HasCut is true only if at least one triangle straddled the two sides.
            r.HasCut = r.SplitTriangles > 0;
            r.Segments = segments.Count;

            // ---------------- caps ---------------------------------------------
            List<int> capTris = new List<int>();
            // Fewer than three rim segments cannot enclose an area, so no cap is built.
            if (input.Caps && segments.Count >= 3)
            {
                // In-plane axes u and v = Normal × u. The helper axis is up unless the normal is
                // nearly vertical (|y| ≥ 0.9), in which case right is used so the cross product
                // stays well away from zero.
                Vector3 u = Vector3.Cross(input.Normal,
                    Mathf.Abs(input.Normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                Vector3 v = Vector3.Cross(input.Normal, u);
                // World length per UV unit, floored at 0.02. Example: 0.1 maps a 5 cm offset in
                // the plane to 0.5 in UV.
                float k = Mathf.Max(0.02f, input.CapUvMetres);

                int dropped;
                var loops = Loops(segments, weldPos, out dropped);
                r.OpenDropped = dropped;

                // Tracks the largest triangulated loop, which alone sets CutCentre and CutRadius.
                float bestArea = -1f;
                var pts = new List<Vector2>();
                var tris = new List<int>();
                for (int li = 0; li < loops.Count; li++)
                {
                    var loop = loops[li];
                    pts.Clear();
                    for (int i = 0; i < loop.Count; i++)
                    {
                        // Each weld position is projected onto (u, v) as absolute plane
                        // coordinates, which serve both for triangulation and, divided by k, as
                        // cap UVs.
                        Vector3 p = weldPos[loop[i]];
                        pts.Add(new Vector2(Vector3.Dot(p, u), Vector3.Dot(p, v)));
                    }
                    // The triangle indices point into pts, which follows the loop order, so rim[]
                    // and backRim[] translate them into emitted vertices. A degenerate loop yields
                    // no triangles, is skipped and is not counted.
                    float area = Triangulate(pts, tris);
                    if (tris.Count == 0) { continue; }
                    r.Loops++;

                    // Each rim point is emitted twice at the same position with the same UV and
                    // influences. The rim copy is for side 0 and faces +Normal; the backRim copy
                    // is for side 1, faces -Normal and has a negated tangent. Emit then reweights
                    // each copy for its side.
                    int[] rim = new int[loop.Count];
                    int[] backRim = new int[loop.Count];
                    for (int i = 0; i < loop.Count; i++)
                    {
                        // Every loop point is an end of a recorded segment, and both ends of each
                        // recorded segment were registered here, so this lookup finds an entry.
                        SplitPoint sp = splitByWeld[loop[i]];
                        Vector2 uv = new Vector2(pts[i].x / k, pts[i].y / k);
                        rim[i] = Emit(input, build, r, sp.Pos, input.Normal,
                            new Vector4(u.x, u.y, u.z, 1f), uv, White, sp.Influences, 0);
                        backRim[i] = Emit(input, build, r, sp.Pos, -input.Normal,
                            new Vector4(-u.x, -u.y, -u.z, 1f), uv, White, sp.Influences, 1);
                    }

                    for (int t = 0; t + 2 < tris.Count; t += 3)
                    {
                        int pa = tris[t], pb = tris[t + 1], pc = tris[t + 2];
                        capTris.Add(rim[pa]); capTris.Add(rim[pb]); capTris.Add(rim[pc]);
                        // The back cap swaps b and c, which reverses winding so its faces point
                        // the opposite way.
                        capTris.Add(backRim[pa]); capTris.Add(backRim[pc]); capTris.Add(backRim[pb]);
                        r.CapTriangles += 2;
                    }

                    // Centre is the mean of the loop points, and radius is their mean distance
                    // from it. Example: a square loop with corners at (±1, ±1) gives centre 0 and
                    // radius √2.
                    if (area > bestArea)
                    {
                        bestArea = area;
                        Vector3 c = Vector3.zero;
                        for (int i = 0; i < loop.Count; i++) { c += weldPos[loop[i]]; }
                        c /= loop.Count;
                        float radius = 0f;
                        for (int i = 0; i < loop.Count; i++) { radius += Vector3.Distance(c, weldPos[loop[i]]); }
                        r.CutCentre = c;
                        r.CutRadius = radius / loop.Count;
                    }
                }
            }

            // Fallback when split points exist but no cap loop was produced (caps off, too few
            // segments, or every loop dropped): centre is the mean of all weld points and radius
            // is a fixed 5% of Size.
            if (r.Loops == 0 && weldPos.Count > 0)
            {
                Vector3 c = Vector3.zero;
                for (int i = 0; i < weldPos.Count; i++) { c += weldPos[i]; }
                r.CutCentre = c / weldPos.Count;
                r.CutRadius = 0.05f * input.Size;
            }

            // ---------------- stray geometry check -----------------------------
            // Counts vertices that are NaN or lie far from the origin.
            float farBand = 4f * Mathf.Max(0.5f, input.Size);
            // farBand example: Size 1 gives 4, and Size 0.2 gives 4 × 0.5 = 2. Offending vertices
            // are only counted and stay in the mesh.
            for (int i = 0; i < build.Pos.Count; i++)
            {
                Vector3 p = build.Pos[i];
                if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z)
                    || p.magnitude > farBand) { r.BadVertices++; }
            }

            // ---------------- mesh ---------------------------------------------
            Mesh mesh = new Mesh();
            mesh.name = m.Name + "_cut";
            // 16-bit indices reach at most 65535 vertices, so 32-bit indices are used above 65000.
            if (build.Pos.Count > 65000)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            // The Builder lists are parallel: each Emit appends exactly one entry to Pos, Nrm,
            // Tan, Uv, Col and Count, so one index addresses all of them.
            mesh.SetVertices(build.Pos);
            mesh.SetNormals(build.Nrm);
            mesh.SetTangents(build.Tan);
            // UVs are written when the source had them or a cap exists; otherwise build.Uv holds
            // only zeros and is skipped. Colours are written only when the source had them, with
            // cap vertices getting White.
            if (m.Uv0 != null || capTris.Count > 0)
            {
                mesh.SetUVs(0, build.Uv);
            }
            if (m.Colors != null)
            {
                mesh.SetColors(build.Col);
            }

            // The cap triangles form one extra sub-mesh at index subMesh.Length, after the source
            // sub-meshes.
            mesh.subMeshCount = subMesh.Length + (capTris.Count > 0 ? 1 : 0);
            for (int s = 0; s < subMesh.Length; s++)
            {
                // Bounds are not computed per sub-mesh; RecalculateBounds runs once at the end.
                mesh.SetTriangles(subMesh[s], s, false);
            }
            if (capTris.Count > 0)
            {
                mesh.SetTriangles(capTris, subMesh.Length, false);
            }

            // Bind poses are the inverses of the BoneRest matrices. A rest matrix with determinant
            // near zero gets identity instead, so no singular matrix is inverted.
            Matrix4x4[] binds = new Matrix4x4[boneCount];
            for (int i = 0; i < boneCount; i++)
            {
                Matrix4x4 rest = input.BoneRest[i];
                binds[i] = Mathf.Abs(rest.determinant) > 1e-12f ? rest.inverse : Matrix4x4.identity;
            }
            mesh.bindposes = binds;

            // SetBoneWeights takes one count per vertex and a flat weight list in vertex order.
            // Emit appends in exactly that order, with each vertex's weights sorted heaviest
            // first. The Temp arrays are disposed in finally even if the call throws.
            NativeArray<byte> counts = new NativeArray<byte>(build.Count.Count, Allocator.Temp);
            NativeArray<BoneWeight1> weights = new NativeArray<BoneWeight1>(build.Weights.Count, Allocator.Temp);
            try
            {
                for (int i = 0; i < build.Count.Count; i++) { counts[i] = build.Count[i]; }
                for (int i = 0; i < build.Weights.Count; i++) { weights[i] = build.Weights[i]; }
                mesh.SetBoneWeights(counts, weights);
            }
            finally
            {
                counts.Dispose();
                weights.Dispose();
            }

            mesh.RecalculateBounds();
            r.Mesh = mesh;
            return r;
        }

        // ---------------------------------------------------------------------
        // Vertices
        // ---------------------------------------------------------------------

        /// <summary>
        /// The weighted sum of the skin matrices of every bone that drives a vertex,
        /// over all four influences; identity when it has no weight.
        /// </summary>
        private static Matrix4x4 Blend(SliceInput input, MeshData data, int v)
        {
            // Starts from an all-zero matrix and accumulates only the top three rows. Weights are
            // not divided by total; total only decides the identity fallback, and setting m33 to 1
            // makes the result affine. A bone index past Skin contributes identity.
            Matrix4x4 o = default(Matrix4x4);
            float total = 0f;
            int b = v * 4;
            for (int k = 0; k < 4; k++)
            {
                int bone = data.BoneIndex[b + k];
                float w = data.BoneWeight[b + k];
                if (bone < 0 || w <= 0f) { continue; }
                Matrix4x4 m = bone < input.Skin.Length ? input.Skin[bone] : Matrix4x4.identity;
                o.m00 += m.m00 * w; o.m01 += m.m01 * w; o.m02 += m.m02 * w; o.m03 += m.m03 * w;
                o.m10 += m.m10 * w; o.m11 += m.m11 * w; o.m12 += m.m12 * w; o.m13 += m.m13 * w;
                o.m20 += m.m20 * w; o.m21 += m.m21 * w; o.m22 += m.m22 * w; o.m23 += m.m23 * w;
                total += w;
            }
            if (total <= 0f) { return Matrix4x4.identity; }
            o.m33 = 1f;
            return o;
        }

        /// <summary>
        /// The body that drives most of a vertex, by summed weight, or -1. This is
        /// what decides which side a boundary vertex belongs to.
        /// </summary>
        private static int DominantBody(SliceInput input, MeshData data, int v)
        {
            // For each valid influence, sums the weights of all four influences whose bones map to
            // the same body. Example: bone 3 (0.4) and bone 5 (0.3) in body 2 with bone 7 (0.3) in
            // body 1 gives body 2 at 0.7. Because the comparison is strict, a tie keeps the body
            // found first.
            int b = v * 4;
            int best = -1;
            float bestWeight = 0f;
            for (int k = 0; k < 4; k++)
            {
                int bone = data.BoneIndex[b + k];
                if (bone < 0 || bone >= input.BoneBody.Length) { continue; }
                if (data.BoneWeight[b + k] <= 0f) { continue; }
                int body = input.BoneBody[bone];
                float w = 0f;
                for (int q = 0; q < 4; q++)
                {
                    int o = data.BoneIndex[b + q];
                    if (o >= 0 && o < input.BoneBody.Length && input.BoneBody[o] == body)
                    {
                        w += data.BoneWeight[b + q];
                    }
                }
                if (w > bestWeight) { bestWeight = w; best = body; }
            }
            return best;
        }

        /// <summary>
        /// Copies the four raw influence slots, including empty or zero-weight ones, which Emit
        /// filters later.
        /// </summary>
        private static Influence[] InfluencesOf(MeshData data, int v)
        {
            Influence[] o = new Influence[4];
            for (int k = 0; k < 4; k++)
            {
                o[k] = new Influence { Bone = data.BoneIndex[v * 4 + k], Weight = data.BoneWeight[v * 4 + k] };
            }
            return o;
        }

        /// <summary>
        /// Emits a source vertex on first use and returns the cached index afterwards, so the side
        /// argument matters only on the first call.
        /// </summary>
        private static int Vertex(SliceInput input, MeshData data, Builder build, SliceResult result,
            int v, int side, Vector3[] pos, Vector3[] nrm, Vector4[] tan, int[] outIndex)
        {
            if (outIndex[v] >= 0)
            {
                return outIndex[v];
            }
            Vector2 uv = data.Uv0 != null ? data.Uv0[v] : Vector2.zero;
            Color32 color = data.Colors != null ? data.Colors[v] : White;
            int idx = Emit(input, build, result, pos[v], nrm[v], tan[v], uv, color, InfluencesOf(data, v), side);
            outIndex[v] = idx;
            return idx;
        }

        // ---------------------------------------------------------------------
        // Splits and welding
        // ---------------------------------------------------------------------

        private static SplitPoint Split(MeshData data, Vector3[] pos, Vector3[] nrm, Vector4[] tan,
            float[] dist, Dictionary<long, SplitPoint> splits, int a, int b, float eps,
            Dictionary<WeldKey, int> welds, List<Vector3> weldPos)
        {
            int lo = Math.Min(a, b);
            int hi = Math.Max(a, b);
            // The key is unordered, so edges (a, b) and (b, a) share one split, and interpolation
            // always runs from lo towards hi.
            long key = ((long)lo << 32) | (uint)hi;
            SplitPoint existing;
            if (splits.TryGetValue(key, out existing))
            {
                return existing;
            }

            float da = dist[lo];
            float db = dist[hi];
            // t is where the distance crosses zero. Example: da = 0.2 and db = -0.6 give t = 0.2 /
            // 0.8 = 0.25. Nearly equal distances take the midpoint, and clamping keeps the point
            // on the edge.
            float t = Mathf.Abs(da - db) > 1e-12f ? Mathf.Clamp01(da / (da - db)) : 0.5f;

            SplitPoint sp = new SplitPoint();
            sp.Pos = Vector3.Lerp(pos[lo], pos[hi], t);
            sp.Normal = Vector3.Lerp(nrm[lo], nrm[hi], t).normalized;
            sp.Tangent = Vector4.Lerp(tan[lo], tan[hi], t);
            // Tangent handedness is taken from lo instead of being interpolated, because w is a
            // sign, not a direction.
            sp.Tangent.w = tan[lo].w;
            sp.Uv = data.Uv0 != null ? Vector2.Lerp(data.Uv0[lo], data.Uv0[hi], t) : Vector2.zero;
            sp.Color = data.Colors != null ? Color32.Lerp(data.Colors[lo], data.Colors[hi], t) : White;
            sp.Influences = Merge(data, lo, hi, t);

            // Each coordinate is rounded to the nearest multiple of eps, and points in the same
            // cell share one weld index. Example: with eps 1e-4, x = 0.00012 and x = 0.00014 both
            // round to 1.
            WeldKey wk = new WeldKey
            {
                X = (long)Math.Round(sp.Pos.x / eps),
                Y = (long)Math.Round(sp.Pos.y / eps),
                Z = (long)Math.Round(sp.Pos.z / eps),
            };
            int weld;
            if (!welds.TryGetValue(wk, out weld))
            {
                weld = weldPos.Count;
                welds[wk] = weld;
                weldPos.Add(sp.Pos);
            }
            sp.Weld = weld;

            splits[key] = sp;
            return sp;
        }

        /// <summary>
        /// Top four influences after mixing the two endpoints' weights at the
        /// split point, renormalised to one.
        /// </summary>
        private static Influence[] Merge(MeshData data, int p, int q, float t)
        {
            // Scales p's weights by 1 - t and q's by t, merging repeated bones. Example: t = 0.25
            // with bone 1 at weight 1 on p and bone 2 at weight 1 on q gives bone 1 = 0.75 and
            // bone 2 = 0.25. Sorting heaviest first makes the cut keep the top four.
            var list = new List<Influence>(8);
            for (int k = 0; k < 4; k++)
            {
                AddInfluence(list, data.BoneIndex[p * 4 + k], data.BoneWeight[p * 4 + k] * (1f - t));
                AddInfluence(list, data.BoneIndex[q * 4 + k], data.BoneWeight[q * 4 + k] * t);
            }
            list.Sort((x, y) => y.Weight.CompareTo(x.Weight));

            Influence[] o = new Influence[4];
            float total = 0f;
            for (int i = 0; i < 4; i++)
            {
                o[i] = i < list.Count ? list[i] : new Influence { Bone = -1, Weight = 0f };
                if (o[i].Bone >= 0) { total += o[i].Weight; }
            }
            if (total > 0f)
            {
                for (int i = 0; i < 4; i++) { o[i].Weight /= total; }
            }
            return o;
        }

        /// <summary>
        /// Skips empty slots and non-positive weights, and adds to an existing entry when the bone
        /// is already listed.
        /// </summary>
        private static void AddInfluence(List<Influence> list, int bone, float weight)
        {
            if (bone < 0 || weight <= 0f)
            {
                return;
            }
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Bone == bone)
                {
                    list[i] = new Influence { Bone = bone, Weight = list[i].Weight + weight };
                    return;
                }
            }
            list.Add(new Influence { Bone = bone, Weight = weight });
        }

        /// <summary>
        /// Out caches one emitted index per side, so a split point shared by two triangles is
        /// emitted at most once for side 0 and once for side 1.
        /// </summary>
        private static int SplitVertex(SliceInput input, Builder build, SliceResult result, SplitPoint sp, int side)
        {
            if (sp.Out[side] >= 0)
            {
                return sp.Out[side];
            }
            int i = Emit(input, build, result, sp.Pos, sp.Normal, sp.Tangent, sp.Uv, sp.Color, sp.Influences, side);
            sp.Out[side] = i;
            return i;
        }

        // ---------------------------------------------------------------------
        // Weight redistribution
        // ---------------------------------------------------------------------

        /// <summary>
        /// One vertex's bone writes. When at least half of its weight lies on this
        /// side's bones, those influences are kept and renormalised; otherwise the
        /// vertex is bound rigidly to its heaviest bone on this side, or to the bone
        /// of the nearest body on this side. A vertex with neither keeps its own
        /// weights and is counted as unseparated.
        /// </summary>
        private static int Emit(SliceInput input, Builder build, SliceResult result,
            Vector3 position, Vector3 normal, Vector4 tangent, Vector2 uv, Color32 color,
            Influence[] influences, int side)
        {
            // Only bones inside BoneGroup whose group equals side count towards own. Example: bone
            // A on side 1 at 0.6 and bone B on side 0 at 0.4; for side 1, own is 0.6, so A is kept
            // at weight 1.0; for side 0, own is 0.4, so the vertex binds rigidly to B.
            float own = 0f;
            int bestBone = -1;
            float bestWeight = 0f;
            for (int k = 0; k < influences.Length; k++)
            {
                int bone = influences[k].Bone;
                if (bone < 0 || bone >= input.BoneGroup.Length || influences[k].Weight <= 0f)
                {
                    continue;
                }
                if (input.BoneGroup[bone] != side)
                {
                    continue;
                }
                own += influences[k].Weight;
                if (influences[k].Weight > bestWeight)
                {
                    bestWeight = influences[k].Weight;
                    bestBone = bone;
                }
            }

            // The new vertex's index is the list length before the append.
            int index = build.Pos.Count;
            build.Pos.Add(position);
            build.Nrm.Add(normal);
            build.Tan.Add(tangent);
            build.Uv.Add(uv);
            build.Col.Add(color);

            if (own >= KeepOwnWeight)
            {
                // Enough weight stays on this side: keep those influences.
                var kept = new List<Influence>(4);
                for (int k = 0; k < influences.Length; k++)
                {
                    int bone = influences[k].Bone;
                    if (bone < 0 || bone >= input.BoneGroup.Length || influences[k].Weight <= 0f)
                    {
                        continue;
                    }
                    if (input.BoneGroup[bone] != side)
                    {
                        continue;
                    }
                    kept.Add(new Influence { Bone = bone, Weight = influences[k].Weight / own });
                }
                kept.Sort((x, y) => y.Weight.CompareTo(x.Weight));
                // Count records how many weights this vertex contributes; it never exceeds the
                // length of influences.
                build.Count.Add((byte)kept.Count);
                for (int k = 0; k < kept.Count; k++)
                {
                    build.Weights.Add(new BoneWeight1 { boneIndex = kept[k].Bone, weight = kept[k].Weight });
                }
                return index;
            }

            // Mostly on the other side: bind it rigidly to the bone it leans on here.
            int snap = bestBone;
            if (snap < 0)
            {
                // With no weighted bone on this side, the vertex borrows the bone of the body
                // whose BodyRest point is closest by squared distance.
                int owner = NearestBodyWithBone(input, position, side);
                snap = owner >= 0 ? input.BodyBone[owner] : -1;
            }
            if (snap >= 0)
            {
                build.Count.Add(1);
                build.Weights.Add(new BoneWeight1 { boneIndex = snap, weight = 1f });
                return index;
            }

            // No bone on this side at all: keep the vertex's own weights rather than
            // invent a binding, and count it.
            result.Unseparated++;
            var ownWeights = new List<Influence>(4);
            float total = 0f;
            for (int k = 0; k < influences.Length; k++)
            {
                if (influences[k].Bone < 0 || influences[k].Weight <= 0f)
                {
                    continue;
                }
                ownWeights.Add(influences[k]);
                total += influences[k].Weight;
            }
            if (ownWeights.Count == 0)
            {
                // With no valid influence at all, the vertex binds fully to bone 0, and total is
                // set to 1 so the division below stays defined.
                ownWeights.Add(new Influence { Bone = 0, Weight = total = 1f });
            }
            ownWeights.Sort((x, y) => y.Weight.CompareTo(x.Weight));
            build.Count.Add((byte)ownWeights.Count);
            for (int k = 0; k < ownWeights.Count; k++)
            {
                build.Weights.Add(new BoneWeight1 { boneIndex = ownWeights[k].Bone, weight = ownWeights[k].Weight / total });
            }
            return index;
        }

        /// <summary>
        /// Skips bodies in the other group and bodies with no bone (BodyBone &lt; 0); returns -1
        /// when none remain.
        /// </summary>
        private static int NearestBodyWithBone(SliceInput input, Vector3 p, int side)
        {
            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < input.BodyRest.Length; i++)
            {
                if (input.BodyGroup[i] != side || input.BodyBone[i] < 0)
                {
                    continue;
                }
                float d = (input.BodyRest[i] - p).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            return best;
        }

        // ---------------------------------------------------------------------
        // Cap geometry
        // ---------------------------------------------------------------------

        /// <summary>
        /// Stitches the cut segments into boundary rings. Chains of fewer than three
        /// points, and open chains whose ends lie far apart, are dropped; the count
        /// returned is the quality signal.
        /// </summary>
        private static List<List<int>> Loops(List<KeyValuePair<int, int>> segments, List<Vector3> weldPos, out int dropped)
        {
            var loops = new List<List<int>>();
            dropped = 0;

            // Maps each weld index to the segments that touch it.
            var adjacency = new Dictionary<int, List<int>>();
            for (int s = 0; s < segments.Count; s++)
            {
                AddEdge(adjacency, segments[s].Key, s);
                AddEdge(adjacency, segments[s].Value, s);
            }

            var used = new bool[segments.Count];
            // Each unused segment seeds a chain and is marked used at once, so no segment ever
            // joins two chains.
            for (int start = 0; start < segments.Count; start++)
            {
                if (used[start])
                {
                    continue;
                }
                used[start] = true;

                var chain = new List<int> { segments[start].Key, segments[start].Value };
                bool closed = Extend(chain, adjacency, segments, used);
                // Reversed, the chain grows at its start and may still find the
                // segments ahead of the seed that the forward walk could not reach.
                if (!closed)
                {
                    chain.Reverse();
                    closed = Extend(chain, adjacency, segments, used);
                }

                // A chain with fewer than three points cannot form a polygon.
                if (chain.Count < 3)
                {
                    dropped++;
                    continue;
                }

                if (!closed)
                {
                    // Open chain: keep it only if its ends nearly meet.
                    float length = 0f;
                    for (int i = 0; i + 1 < chain.Count; i++)
                    {
                        length += Vector3.Distance(weldPos[chain[i]], weldPos[chain[i + 1]]);
                    }
                    // An open chain is kept only if the gap between its ends is at most a quarter
                    // of its path length. Example: path length 8 keeps ends 1.5 apart and drops
                    // ends 3 apart. A kept open chain is closed implicitly by Triangulate's
                    // wrap-around.
                    if (Vector3.Distance(weldPos[chain[0]], weldPos[chain[chain.Count - 1]]) > length * 0.25f)
                    {
                        dropped++;
                        continue;
                    }
                }

                loops.Add(chain);
            }

            return loops;
        }

        private static void AddEdge(Dictionary<int, List<int>> adjacency, int point, int segment)
        {
            List<int> list;
            if (!adjacency.TryGetValue(point, out list))
            {
                list = new List<int>(2);
                adjacency[point] = list;
            }
            list.Add(segment);
        }

        private static bool Extend(List<int> chain, Dictionary<int, List<int>> adjacency,
            List<KeyValuePair<int, int>> segments, bool[] used)
        {
            // A chain cannot exceed the segment count, so anything past that is a bug.
            int guard = segments.Count + 4;
            while (guard-- > 0)
            {
                // Follows the first unused segment at the chain's end and marks it used
                // immediately. At a branch point the remaining segments are left for later seeds.
                int last = chain[chain.Count - 1];
                List<int> list;
                if (!adjacency.TryGetValue(last, out list))
                {
                    return false;
                }

                int next = -1;
                for (int i = 0; i < list.Count; i++)
                {
                    int s = list[i];
                    if (used[s])
                    {
                        continue;
                    }
                    used[s] = true;
                    next = segments[s].Key == last ? segments[s].Value : segments[s].Key;
                    break;
                }
                if (next < 0)
                {
                    return false;
                }
                // Reaching the first point again closes the ring without repeating it in the list.
                if (next == chain[0])
                {
                    return true;
                }
                chain.Add(next);
            }
            return false;
        }

        /// <summary>
        /// Ear clipping for a planar simple polygon. Returns the polygon's unsigned area
        /// so the caller can keep the largest ring. tris is filled with point indices,
        /// wound counter-clockwise in the plane.
        /// </summary>
        internal static float Triangulate(List<Vector2> pts, List<int> tris)
        {
            tris.Clear();
            int n = pts.Count;
            if (n < 3)
            {
                return 0f;
            }

            // Shoelace sum for signed area. Example: the unit square (0,0), (1,0), (1,1), (0,1)
            // gives +1, which is counter-clockwise.
            float signed = 0f;
            for (int i = 0; i < n; i++)
            {
                Vector2 a = pts[i];
                Vector2 b = pts[(i + 1) % n];
                signed += a.x * b.y - b.x * a.y;
            }
            signed *= 0.5f;
            if (Mathf.Abs(signed) < 1e-10f)
            {
                return 0f;
            }

            var idx = new List<int>(n);
            // A clockwise input is walked in reverse so that the working polygon is always
            // counter-clockwise, which the convexity and containment tests depend on.
            if (signed > 0f)
            {
                for (int i = 0; i < n; i++) { idx.Add(i); }
            }
            else
            {
                for (int i = n - 1; i >= 0; i--) { idx.Add(i); }
            }

            // Bounds the number of outer passes, since each pass removes at most one point.
            int guardOuter = n * n + 8;
            while (idx.Count > 3 && guardOuter-- > 0)
            {
                bool clipped = false;
                for (int i = 0; i < idx.Count; i++)
                {
                    int ip = idx[(i + idx.Count - 1) % idx.Count];
                    int ic = idx[i];
                    int ine = idx[(i + 1) % idx.Count];

                    Vector2 a = pts[ip];
                    Vector2 b = pts[ic];
                    Vector2 c = pts[ine];
                    // A cross product ≤ 0 marks a reflex or collinear corner, which cannot be an
                    // ear.
                    if (Cross(b - a, c - b) <= 0f)
                    {
                        continue;
                    }

                    bool blocked = false;
                    for (int k = 0; k < idx.Count && !blocked; k++)
                    {
                        int q = idx[k];
                        if (q == ip || q == ic || q == ine)
                        {
                            continue;
                        }
                        // Any other remaining point inside or on the candidate triangle blocks the
                        // ear.
                        blocked = InTriangle(pts[q], a, b, c);
                    }
                    if (blocked)
                    {
                        continue;
                    }

                    tris.Add(ip); tris.Add(ic); tris.Add(ine);
                    idx.RemoveAt(i);
                    clipped = true;
                    break;
                }
                if (clipped)
                {
                    continue;
                }

                // No ear this pass - a pinched or near-collinear ring. Drop the flattest
                // corner so the loop terminates.
                int worst = 0;
                float worstArea = float.MaxValue;
                for (int i = 0; i < idx.Count; i++)
                {
                    Vector2 a = pts[idx[(i + idx.Count - 1) % idx.Count]];
                    Vector2 b = pts[idx[i]];
                    Vector2 c = pts[idx[(i + 1) % idx.Count]];
                    float area = Mathf.Abs(Cross(b - a, c - b));
                    if (area < worstArea)
                    {
                        worstArea = area;
                        worst = i;
                    }
                }
                // The dropped corner gets no triangle, so that sliver is left out of the cap.
                idx.RemoveAt(worst);
            }

            // The last triangle is added only if it is still counter-clockwise and not degenerate.
            if (idx.Count == 3)
            {
                Vector2 a = pts[idx[0]];
                Vector2 b = pts[idx[1]];
                Vector2 c = pts[idx[2]];
                if (Cross(b - a, c - b) > 0f)
                {
                    tris.Add(idx[0]); tris.Add(idx[1]); tris.Add(idx[2]);
                }
            }
            // Returns the area of the whole input polygon, however many triangles were produced.
            return Mathf.Abs(signed);
        }

        private static float Cross(Vector2 a, Vector2 b)
        {
            return a.x * b.y - a.y * b.x;
        }

        /// <summary>
        /// Holds for points inside or on the edges of a counter-clockwise triangle, which is the
        /// only order Triangulate passes in.
        /// </summary>
        private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = Cross(b - a, p - a);
            float d2 = Cross(c - b, p - b);
            float d3 = Cross(a - c, p - c);
            return d1 >= 0f && d2 >= 0f && d3 >= 0f;
        }

        /// <summary>
        /// A bone index of -1 marks an empty slot.
        /// </summary>
        private struct Influence
        {
            internal int Bone;
            internal float Weight;
        }

        /// <summary>
        /// Integer cell coordinates of a position quantised by eps, used as the welding key.
        /// </summary>
        private struct WeldKey : IEquatable<WeldKey>
        {
            internal long X;
            internal long Y;
            internal long Z;

            public bool Equals(WeldKey other)
            {
                return X == other.X && Y == other.Y && Z == other.Z;
            }

            public override bool Equals(object obj)
            {
                return obj is WeldKey && Equals((WeldKey)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // Multiplies each coordinate by a large constant and XORs the results;
                    // unchecked lets the products wrap instead of throwing.
                    return (int)(X * 73856093L ^ Y * 19349663L ^ Z * 83492791L);
                }
            }
        }

        /// <summary>
        /// A class rather than a struct, so the Out cache written through one reference is seen
        /// through both splits and splitByWeld.
        /// </summary>
        private sealed class SplitPoint
        {
            internal Vector3 Pos;
            internal Vector3 Normal;
            internal Vector4 Tangent;
            internal Vector2 Uv;
            internal Color32 Color;
            internal Influence[] Influences;
            internal int Weld;
            /// <summary>
            /// Output vertex index for side 0 and side 1, where -1 means not emitted yet.
            /// </summary>
            internal readonly int[] Out = new int[] { -1, -1 };
        }

        /// <summary>
        /// Parallel per-vertex attribute lists, plus a flat Weights list of which each vertex owns
        /// Count[i] consecutive entries.
        /// </summary>
        private sealed class Builder
        {
            internal readonly List<Vector3> Pos = new List<Vector3>();
            internal readonly List<Vector3> Nrm = new List<Vector3>();
            internal readonly List<Vector4> Tan = new List<Vector4>();
            internal readonly List<Vector2> Uv = new List<Vector2>();
            internal readonly List<Color32> Col = new List<Color32>();
            internal readonly List<byte> Count = new List<byte>();
            internal readonly List<BoneWeight1> Weights = new List<BoneWeight1>();
        }
    }
}
