/*
 * Adds vertices to a regular grid mesh wherever authored XZ polylines cross its edges, then
 * re-triangulates the affected triangles around them. SplitAlongPolylines maps each undirected
 * edge to its triangles, picks the edges to test (all of them, or the five edges of each listed
 * cell), and intersects each edge's world XZ projection with every polyline segment. Each edge
 * gets at most one split vertex, keyed by the undirected edge, so both triangles on that edge
 * reuse it. A second pass copies untouched triangles and passes touched ones to EmitSplitTriangle;
 * the input arrays are only read.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Splits grid-mesh triangles along polylines so that mesh vertices
    /// follow an authored path. For each mesh edge that a polyline crosses,
    /// a split vertex is added at the crossing point and the affected
    /// triangle(s) are re-triangulated.
    ///
    /// Runtime entry point: <see cref="SplitAlongPolylines"/>. The caller
    /// supplies the vertex/normal/uv/index arrays of a grid mesh, the
    /// local-to-world transform, and the polylines to carve.
    /// </summary>
    public static class GridMeshSplitter
    {
        /// <summary>
        /// Original vertices keep their indices at the front of each list, and split vertices
        /// follow from OriginalVertexCount on.
        /// </summary>
        public struct SplitResult
        {
            public List<Vector3> Vertices;
            public List<Vector3> Normals;
            public List<Vector2> UVs;
            public List<int> Indices;
            /// <summary>
            /// AddedVertexCount equals Vertices.Count minus OriginalVertexCount; FinalTriCount is
            /// Indices.Count / 3.
            /// </summary>
            public int OriginalVertexCount;
            public int AddedVertexCount;
            public int OriginalTriCount;
            public int FinalTriCount;
        }

        /// <summary>
        /// Split triangles in the grid that the polylines cross. Polylines are
        /// expected to be in XZ (the helper reduces to 2D internally).
        ///
        /// affectedCells lets callers scope the work — pass the cell keys the
        /// polylines might cross (x in the low 16 bits, z in the next 16). If
        /// null, the splitter walks every grid edge and tests for
        /// polyline-edge intersection.
        ///
        /// Returns a new SplitResult — no scene mutations.
        /// </summary>
        public static SplitResult SplitAlongPolylines(
            Vector3[] vertices,
            Vector3[] normals,
            Vector2[] uvs,
            int[] indices,
            int gridSize,
            Matrix4x4 localToWorld,
            List<Vector2>[] polylines,
            HashSet<long> affectedCells)
        {
            int origVertexCount = vertices.Length;
            // Integer division ignores any trailing indices beyond a multiple of three.
            int origTriCount = indices.Length / 3;

            // Copying the inputs first keeps every original index valid, so each split vertex is
            // appended at outVerts.Count; the extra 256 only reserves room.
            var outVerts = new List<Vector3>(origVertexCount + 256);
            var outNormals = new List<Vector3>(origVertexCount + 256);
            var outUvs = new List<Vector2>(origVertexCount + 256);
            outVerts.AddRange(vertices);
            outNormals.AddRange(normals);
            outUvs.AddRange(uvs);

            // Build edge → triangle-list map (each edge is shared by ≤2 tris in grid).
            var edgeTris = new Dictionary<long, List<int>>(indices.Length);
            // An interior grid edge ends up listing both neighbouring triangles, a border edge
            // just one.
            for (int t = 0; t < origTriCount; t++)
            {
                int a = indices[t * 3];
                int b = indices[t * 3 + 1];
                int c = indices[t * 3 + 2];
                AddEdgeTri(edgeTris, a, b, t);
                AddEdgeTri(edgeTris, b, c, t);
                AddEdgeTri(edgeTris, c, a, t);
            }

            // For each edge: check whether any polyline crosses it (in XZ).
            // If yes, add a split vertex at the crossing point.
            var splitVertexForEdge = new Dictionary<long, int>();
            var edgesToConsider = new HashSet<long>();
            // Vertex indices are assumed row-major, index = z * gridSize + x, with gridSize
            // vertices per row.
            if (affectedCells != null)
            {
                // Restrict to edges inside affected cells; this is the fast path.
                foreach (long cellKey in affectedCells)
                {
                    int x = (int)(cellKey & 0xFFFF);
                    int z = (int)((cellKey >> 16) & 0xFFFF);
                    // gridSize counts vertices per side, so cells run 0..gridSize-2; with gridSize
                    // 4, cell x 3 would need vertex column 4 and is skipped.
                    if (x < 0 || z < 0 || x >= gridSize - 1 || z >= gridSize - 1) continue;
                    // Example: gridSize 4, cell (1,2) gives LB 9, RB 10, LT 13, RT 14.
                    int tLBbase = z * gridSize + x;
                    int tRBbase = tLBbase + 1;
                    int tLTbase = (z + 1) * gridSize + x;
                    int tRTbase = tLTbase + 1;
                    edgesToConsider.Add(EdgeKey(tLBbase, tRBbase));
                    edgesToConsider.Add(EdgeKey(tLBbase, tLTbase));
                    edgesToConsider.Add(EdgeKey(tRBbase, tRTbase));
                    edgesToConsider.Add(EdgeKey(tLTbase, tRTbase));
                    // The diagonal used is lower-left to upper-right; sides shared by neighbouring
                    // cells are merged by the HashSet.
                    edgesToConsider.Add(EdgeKey(tLBbase, tRTbase));
                }
            }
            else
            {
                foreach (long k in edgeTris.Keys) edgesToConsider.Add(k);
            }

            foreach (long ek in edgesToConsider)
            {
                if (splitVertexForEdge.ContainsKey(ek)) continue;
                // Reverses EdgeKey: lower index in the low 20 bits, higher index above; this
                // round-trips only for indices below 1,048,576.
                int va = (int)(ek & 0xFFFFF);
                int vb = (int)((ek >> 20) & 0xFFFFF);
                // Cell-derived keys can name vertices beyond the array; those edges are skipped.
                if (va >= origVertexCount || vb >= origVertexCount) continue;

                // The crossing test runs in world XZ because the polylines are given there; height
                // is ignored.
                Vector3 wa = localToWorld.MultiplyPoint3x4(vertices[va]);
                Vector3 wb = localToWorld.MultiplyPoint3x4(vertices[vb]);
                Vector2 a2 = new Vector2(wa.x, wa.z);
                Vector2 b2 = new Vector2(wb.x, wb.z);

                // -1 means no crossing found yet; real crossing parameters lie in [0,1].
                float bestT = -1f;
                for (int pi = 0; pi < polylines.Length; pi++)
                {
                    var pl = polylines[pi];
                    // A polyline with fewer than two points has no segments and contributes
                    // nothing.
                    for (int i = 0; i < pl.Count - 1; i++)
                    {
                        float tEdge;
                        if (SegmentIntersection(a2, b2, pl[i], pl[i + 1], out tEdge))
                        {
                            // When several segments cross one edge, the crossing nearest the
                            // midpoint wins: crossings at 0.2 and 0.6 keep 0.6, since |0.6-0.5| =
                            // 0.1 is below 0.3.
                            if (bestT < 0f || Mathf.Abs(tEdge - 0.5f) < Mathf.Abs(bestT - 0.5f))
                            {
                                bestT = tEdge;
                            }
                        }
                    }
                }

                if (bestT >= 0f)
                {
                    // Keeps the new vertex off the endpoints, so a polyline through a grid vertex
                    // (t 0) splits at 0.05 instead of duplicating that vertex and producing
                    // zero-area triangles.
                    bestT = Mathf.Clamp(bestT, 0.05f, 0.95f);
                    // Using the world-space parameter on local vertices holds because
                    // MultiplyPoint3x4 is affine and keeps fractions along a segment; the new
                    // vertex lies on the original edge, height included.
                    Vector3 newVert = Vector3.Lerp(vertices[va], vertices[vb], bestT);
                    // Slerp blends the endpoint normals by angle; normalizing restores unit
                    // length.
                    Vector3 newNormal = Vector3.Slerp(normals[va], normals[vb], bestT).normalized;
                    Vector2 newUv = Vector2.Lerp(uvs[va], uvs[vb], bestT);
                    int newIdx = outVerts.Count;
                    outVerts.Add(newVert);
                    outNormals.Add(newNormal);
                    outUvs.Add(newUv);
                    // Storing the index per undirected edge lets both triangles on the edge share
                    // it, leaving no crack between them.
                    splitVertexForEdge[ek] = newIdx;
                }
            }

            // Indices is a fresh copy, so the result can be changed without touching the input
            // arrays.
            if (splitVertexForEdge.Count == 0)
            {
                // No work done — return the grid copy unchanged.
                return new SplitResult
                {
                    Vertices = outVerts,
                    Normals = outNormals,
                    UVs = outUvs,
                    Indices = new List<int>(indices),
                    OriginalVertexCount = origVertexCount,
                    AddedVertexCount = 0,
                    OriginalTriCount = origTriCount,
                    FinalTriCount = origTriCount,
                };
            }

            // Identify triangles that contain at least one split edge. These get
            // re-triangulated; others copy verbatim.
            var affectedTris = new HashSet<int>();
            // Only triangles recorded in edgeTris for a split edge are rebuilt.
            foreach (var kv in splitVertexForEdge)
            {
                List<int> tlist;
                if (edgeTris.TryGetValue(kv.Key, out tlist))
                {
                    for (int i = 0; i < tlist.Count; i++) affectedTris.Add(tlist[i]);
                }
            }

            // Each split edge adds one triangle to each of at most two neighbours, up to 6 indices
            // per split.
            var newIndices = new List<int>(indices.Length + splitVertexForEdge.Count * 6);
            for (int t = 0; t < origTriCount; t++)
            {
                int v0 = indices[t * 3];
                int v1 = indices[t * 3 + 1];
                int v2 = indices[t * 3 + 2];

                if (!affectedTris.Contains(t))
                {
                    newIndices.Add(v0);
                    newIndices.Add(v1);
                    newIndices.Add(v2);
                    continue;
                }

                int h01, h12, h20;
                splitVertexForEdge.TryGetValue(EdgeKey(v0, v1), out h01);
                splitVertexForEdge.TryGetValue(EdgeKey(v1, v2), out h12);
                splitVertexForEdge.TryGetValue(EdgeKey(v2, v0), out h20);

                // TryGetValue leaves 0 for an unsplit edge, so presence is rechecked and turned
                // into null.
                int? s01 = splitVertexForEdge.ContainsKey(EdgeKey(v0, v1)) ? (int?)h01 : null;
                int? s12 = splitVertexForEdge.ContainsKey(EdgeKey(v1, v2)) ? (int?)h12 : null;
                int? s20 = splitVertexForEdge.ContainsKey(EdgeKey(v2, v0)) ? (int?)h20 : null;

                // Corners are passed in stored order so the emitted triangles keep the source
                // winding.
                EmitSplitTriangle(newIndices, v0, v1, v2, s01, s12, s20);
            }

            return new SplitResult
            {
                Vertices = outVerts,
                Normals = outNormals,
                UVs = outUvs,
                Indices = newIndices,
                OriginalVertexCount = origVertexCount,
                AddedVertexCount = outVerts.Count - origVertexCount,
                OriginalTriCount = origTriCount,
                FinalTriCount = newIndices.Count / 3,
            };
        }

        /// <summary>
        /// Order-independent key for an undirected edge: EdgeKey(3, 7) and EdgeKey(7, 3) both give
        /// (7 &lt;&lt; 20) | 3 = 7340035.
        /// </summary>
        static long EdgeKey(int a, int b)
        {
            int lo = a < b ? a : b;
            int hi = a < b ? b : a;
            return ((long)hi << 20) | (long)lo;
        }

        /// <summary>
        /// Creates a two-slot list on first use, since a grid edge borders at most two triangles.
        /// </summary>
        static void AddEdgeTri(Dictionary<long, List<int>> map, int a, int b, int tri)
        {
            long k = EdgeKey(a, b);
            List<int> list;
            if (!map.TryGetValue(k, out list))
            {
                list = new List<int>(2);
                map[k] = list;
            }
            list.Add(tri);
        }

        /// <summary>
        /// Solves a1 + t*d1 = b1 + u*d2 with 2D cross products; on success tEdge holds t, the
        /// fraction along the first segment, which the caller fills with the mesh edge.
        /// </summary>
        static bool SegmentIntersection(
            Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2, out float tEdge)
        {
            tEdge = 0f;
            Vector2 d1 = a2 - a1;
            Vector2 d2 = b2 - b1;
            float denom = d1.x * d2.y - d1.y * d2.x;
            // Parallel or collinear segments count as no crossing, even when they overlap.
            if (Mathf.Abs(denom) < 1e-8f) return false;
            Vector2 ba = b1 - a1;
            // Example: edge (0,0)-(2,0) and segment (0.5,-1)-(0.5,1) give denom 4, t = 1/4 = 0.25,
            // u = 2/4 = 0.5.
            float tPath = (ba.x * d2.y - ba.y * d2.x) / denom;
            float uEdge = (ba.x * d1.y - ba.y * d1.x) / denom;
            // Bounds are inclusive, so touching at an endpoint counts as a crossing.
            if (tPath >= 0f && tPath <= 1f && uEdge >= 0f && uEdge <= 1f)
            {
                tEdge = tPath;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces triangle v0-v1-v2 by triangles through its split vertices (null means the edge
        /// is unsplit); since each split vertex lies between its edge's endpoints, every output
        /// triangle keeps the v0→v1→v2 winding.
        /// </summary>
        static void EmitSplitTriangle(
            List<int> output, int v0, int v1, int v2,
            int? split01, int? split12, int? split20)
        {
            int splits = (split01.HasValue ? 1 : 0)
                       + (split12.HasValue ? 1 : 0)
                       + (split20.HasValue ? 1 : 0);
            if (splits == 0)
            {
                output.Add(v0); output.Add(v1); output.Add(v2);
                return;
            }
            if (splits == 1)
            {
                // One split gives two triangles, both sharing the corner opposite the split edge.
                if (split01.HasValue)
                {
                    int s = split01.Value;
                    output.Add(v0); output.Add(s); output.Add(v2);
                    output.Add(s); output.Add(v1); output.Add(v2);
                }
                else if (split12.HasValue)
                {
                    int s = split12.Value;
                    output.Add(v0); output.Add(v1); output.Add(s);
                    output.Add(v0); output.Add(s); output.Add(v2);
                }
                else
                {
                    int s = split20.Value;
                    output.Add(v0); output.Add(v1); output.Add(s);
                    output.Add(v1); output.Add(v2); output.Add(s);
                }
                return;
            }
            // 2 splits = 3 tris.
            if (splits == 2)
            {
                // The corner shared by both split edges becomes one triangle, and the remaining
                // quad is cut along a diagonal from an original corner to a split vertex.
                if (!split01.HasValue)
                {
                    int sa = split12.Value, sb = split20.Value;
                    output.Add(v0); output.Add(v1); output.Add(sb);
                    output.Add(v1); output.Add(sa); output.Add(sb);
                    output.Add(sa); output.Add(v2); output.Add(sb);
                }
                else if (!split12.HasValue)
                {
                    int sa = split01.Value, sb = split20.Value;
                    output.Add(v0); output.Add(sa); output.Add(sb);
                    output.Add(sa); output.Add(v1); output.Add(v2);
                    output.Add(sa); output.Add(v2); output.Add(sb);
                }
                else
                {
                    int sa = split01.Value, sb = split12.Value;
                    output.Add(v0); output.Add(sa); output.Add(v2);
                    output.Add(sa); output.Add(sb); output.Add(v2);
                    output.Add(sa); output.Add(v1); output.Add(sb);
                }
                return;
            }

            // 3 splits = 3 corner tris + 1 center tri.
            int s01 = split01.Value, s12 = split12.Value, s20 = split20.Value;
            // Each original corner keeps a small triangle and the three split vertices form the
            // middle one, four triangles in place of one.
            output.Add(v0); output.Add(s01); output.Add(s20);
            output.Add(s01); output.Add(v1); output.Add(s12);
            output.Add(s20); output.Add(s12); output.Add(v2);
            output.Add(s01); output.Add(s12); output.Add(s20);
        }
    }
}
