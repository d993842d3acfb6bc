/*
 * Reduces a mesh's triangle count and rebuilds it as a flat-shaded copy. DecimateMesh pads the
 * normals, welds coincident vertices through a spatial hash so seam duplicates share one index,
 * then passes the lists to Decimate. Decimate drives QEMState in a fixed order: the constructor
 * builds per-vertex error quadrics, triangle adjacency and boundary flags; Run collapses the
 * cheapest edges until the target is reached or no collapsible edge remains; Compact writes the
 * survivors back with smooth normals. The lists are edited in place throughout. The result is then
 * unrolled into one vertex per triangle corner, with face normals and planar-projected UVs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Vertex welding + QEM decimation for any Unity Mesh.
    /// </summary>
    public static class MeshDecimator
    {
        /// <summary>
        /// Weld distance, compared squared (1e-10) so no square root is taken. It must stay below
        /// the cell size in WeldVerticesInternal, or matches could lie outside the 27 cells
        /// searched.
        /// </summary>
        const float WeldEpsilon = 0.00001f;

        /// <summary>
        /// Edits all three lists in place. vertices become the unique positions, and normals become
        /// the normal of each unique vertex's first occurrence. triangles are remapped, and
        /// triangles that collapse are dropped. normals needs an entry for every vertex.
        /// </summary>
        public static void WeldVertices(List<Vector3> vertices, List<Vector3> normals, List<int> triangles)
        {
            WeldVerticesInternal(vertices, normals, triangles);
        }

        public static void Decimate(List<Vector3> vertices, List<Vector3> normals, List<int> triangles, float targetRatio)
        {
            // A ratio of 1 or more asks for no reduction, and fewer than 3 vertices or indices
            // leaves no triangle to work on.
            if (targetRatio >= 1f || vertices.Count < 3 || triangles.Count < 3) return;

            int currentTris = triangles.Count / 3;
            // The target never drops below 4 triangles. Example: 1000 triangles at 0.25 gives 250;
            // 10 triangles at 0.1 rounds to 1 and is raised to 4; a ratio of 0 or less also gives
            // 4.
            int targetTris = Mathf.Max(4, Mathf.RoundToInt(currentTris * targetRatio));
            // Returning here leaves the lists untouched, including normals, which only Compact
            // recomputes.
            if (currentTris <= targetTris) return;

            // The order is constructor, Run, then Compact. Run works on the state's own arrays,
            // and only Compact writes back into the caller's lists.
            var state = new QEMState(vertices, triangles);
            state.Run(targetTris);
            state.Compact(vertices, normals, triangles);
        }

        /// <summary>
        /// Create a decimated copy of a mesh. Uses weld + QEM.
        /// </summary>
        public static Mesh DecimateMesh(Mesh source, float targetRatio)
        {
            // A null source gives null. An empty mesh or a ratio of 1 or more gives an unchanged
            // instantiated copy, which keeps its own normals and UVs rather than the flat ones
            // built below.
            if (source == null) return null;
            if (source.vertexCount == 0 || targetRatio >= 1f)
            {
                return Object.Instantiate(source);
            }

            var verts = new List<Vector3>(source.vertices);
            var norms = new List<Vector3>(source.normals);
            var tris = new List<int>(source.triangles);
            // A mesh without normals gives an empty array; welding reads one per vertex, and the
            // result gets flat normals anyway.
            while (norms.Count < verts.Count) norms.Add(Vector3.up);

            // Welding first matters for the boundary test in QEMState. Unwelded seam copies leave
            // edges used by only one triangle, and the vertices on those edges get an infinite
            // cost and are never collapsed.
            WeldVerticesInternal(verts, norms, tris);

            // The normals are not read after this point; the rebuild below derives its own.
            Decimate(verts, norms, tris, targetRatio);

            // Rebuild mesh with flat normals
            int triCount = tris.Count / 3;
            // Every triangle gets three vertices of its own, so no vertex is shared and each
            // carries its face normal. Example: 500 triangles become 1500 vertices and 1500
            // indices, numbered 0 to 1499 in order.
            var resultVerts = new Vector3[triCount * 3];
            var resultNorms = new Vector3[triCount * 3];
            var resultUVs = new Vector2[triCount * 3];
            var resultTris = new int[triCount * 3];

            for (int i = 0; i < triCount; i++)
            {
                int i0 = tris[i * 3], i1 = tris[i * 3 + 1], i2 = tris[i * 3 + 2];
                Vector3 v0 = verts[i0], v1 = verts[i1], v2 = verts[i2];
                // The direction follows the winding. A zero-area triangle gives a zero normal, so
                // its three components tie and the x branch below projects it.
                Vector3 normal = Vector3.Cross(v1 - v0, v2 - v0).normalized;
                int bi = i * 3;
                resultVerts[bi] = v0;
                resultVerts[bi + 1] = v1;
                resultVerts[bi + 2] = v2;
                resultNorms[bi] = resultNorms[bi + 1] = resultNorms[bi + 2] = normal;
                resultTris[bi] = bi;
                resultTris[bi + 1] = bi + 1;
                resultTris[bi + 2] = bi + 2;

                // Project UVs onto dominant plane
                float ax = Mathf.Abs(normal.x), ay = Mathf.Abs(normal.y), az = Mathf.Abs(normal.z);
                for (int j = 0; j < 3; j++)
                {
                    Vector3 p = resultVerts[bi + j];
                    // The axis with the largest normal component is dropped, with ties going to x,
                    // then y. Example: normal (0, 0.9, 0.44) drops y and maps p to (p.x, p.z). UVs
                    // are mesh-space coordinates with no scaling.
                    if (ax >= ay && ax >= az)
                        resultUVs[bi + j] = new Vector2(p.z, p.y);
                    else if (ay >= az)
                        resultUVs[bi + j] = new Vector2(p.x, p.z);
                    else
                        resultUVs[bi + j] = new Vector2(p.x, p.y);
                }
            }

            var mesh = new Mesh();
            // 16-bit indices reach only 65535, so larger results switch to 32-bit. The format is
            // set before the vertices and indices are assigned. Example: 21846 triangles make
            // 65538 vertices and take UInt32.
            if (resultVerts.Length > 65535)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

            mesh.vertices = resultVerts;
            mesh.normals = resultNorms;
            mesh.uv = resultUVs;
            mesh.triangles = resultTris;
            mesh.RecalculateBounds();
            return mesh;
        }

        // --- Spatial hash welding ---

        static long EdgeKey(int a, int b)
        {
            // Builds an order-independent key, with the smaller index in the high 32 bits and the
            // larger in the low 32. The cast to uint stops a value being sign-extended over the
            // high half. Example: (5, 2) and (2, 5) both give (2 << 32) | 5. QEMState decodes keys
            // with >> 32 and & 0xFFFFFFFF.
            int lo = a < b ? a : b;
            int hi = a < b ? b : a;
            return ((long)lo << 32) | (uint)hi;
        }

        /// <summary>
        /// Each vertex maps to the first earlier unique vertex within WeldEpsilon, whose position
        /// and normal win; later normals are dropped. Matching is against representatives only, so
        /// it is not transitive. With B 0.8e-5 from A and C 0.8e-5 beyond B, B joins A, but C,
        /// 1.6e-5 from A, stays separate.
        /// </summary>
        static void WeldVerticesInternal(List<Vector3> vertices, List<Vector3> normals, List<int> triangles)
        {
            int n = vertices.Count;
            if (n == 0) return;

            // Cells are ten times the weld distance and are found by flooring scaled coordinates.
            // Example: x = 0.00025 scales to 2.5 and lands in cell 2. A match within 1e-5 can only
            // fall in that cell or a neighbouring one.
            float cellSize = 0.0001f;
            float invEps = 1f / cellSize;
            var hash = new Dictionary<long, List<int>>(n / 3);
            var remap = new int[n];
            var uniqueVerts = new List<Vector3>(n / 3);
            var uniqueNorms = new List<Vector3>(n / 3);

            for (int i = 0; i < n; i++)
            {
                Vector3 v = vertices[i];
                int cx = Mathf.FloorToInt(v.x * invEps);
                int cy = Mathf.FloorToInt(v.y * invEps);
                int cz = Mathf.FloorToInt(v.z * invEps);

                int match = -1;
                // Searches the 27 surrounding cells and stops at the first match. HashCell keys
                // can collide, so a list may hold vertices from other cells; the distance test,
                // not the key, decides.
                for (int dx = -1; dx <= 1 && match < 0; dx++)
                for (int dy = -1; dy <= 1 && match < 0; dy++)
                for (int dz = -1; dz <= 1 && match < 0; dz++)
                {
                    long ck = HashCell(cx + dx, cy + dy, cz + dz);
                    if (hash.TryGetValue(ck, out var list))
                    {
                        for (int j = 0; j < list.Count; j++)
                        {
                            int ui = list[j];
                            if ((uniqueVerts[ui] - v).sqrMagnitude <= WeldEpsilon * WeldEpsilon)
                            {
                                match = ui;
                                break;
                            }
                        }
                    }
                }

                if (match >= 0)
                {
                    remap[i] = match;
                }
                else
                {
                    int newIdx = uniqueVerts.Count;
                    remap[i] = newIdx;
                    uniqueVerts.Add(v);
                    uniqueNorms.Add(normals[i]);
                    // A new unique vertex is filed under its own cell only. The 27-cell search
                    // made by later vertices covers the neighbouring cells.
                    long ck = HashCell(cx, cy, cz);
                    if (!hash.TryGetValue(ck, out var list))
                    {
                        list = new List<int>(4);
                        hash[ck] = list;
                    }
                    list.Add(newIdx);
                }
            }

            // Compacts in place. The write position never passes the read position, so unread
            // triangles are not overwritten. Triangles whose corners welded together are dropped,
            // and winding order is kept.
            int newTriCount = 0;
            for (int i = 0; i < triangles.Count; i += 3)
            {
                int a = remap[triangles[i]], b = remap[triangles[i + 1]], c = remap[triangles[i + 2]];
                if (a != b && b != c && c != a)
                {
                    triangles[newTriCount] = a;
                    triangles[newTriCount + 1] = b;
                    triangles[newTriCount + 2] = c;
                    newTriCount += 3;
                }
            }
            if (newTriCount < triangles.Count)
                triangles.RemoveRange(newTriCount, triangles.Count - newTriCount);

            // Unique vertices keep first-occurrence order, so index 0 is the first input vertex.
            vertices.Clear();
            vertices.AddRange(uniqueVerts);
            normals.Clear();
            normals.AddRange(uniqueNorms);
        }

        /// <summary>
        /// Mixes cell coordinates with three large multipliers and XOR, in long so the products do
        /// not overflow int. Different cells may share a key.
        /// </summary>
        static long HashCell(int x, int y, int z)
        {
            return (x * 73856093L) ^ (y * 19349663L) ^ (z * 83492791L);
        }

        // --- QEM ---

        struct QEMState
        {
            /// <summary>
            /// Position of each vertex, moved to the collapse point whenever it is the kept end.
            /// </summary>
            Vector3[] positions;
            /// <summary>
            /// Sum of the plane quadrics of every face around the vertex, plus those of all
            /// vertices collapsed into it.
            /// </summary>
            Quadric[] quadrics;
            /// <summary>
            /// Three indices per triangle, rewritten from the removed to the kept vertex during
            /// collapses. Deleted triangles stay in place and are flagged in triDeleted.
            /// </summary>
            int[] triIndices;
            bool[] triDeleted;
            bool[] vertDeleted;
            /// <summary>
            /// True for vertices on an edge used by exactly one triangle. Their edges are costed at
            /// float.MaxValue and never collapse.
            /// </summary>
            bool[] isBoundary;
            /// <summary>
            /// Count of triangles not yet flagged deleted; Run stops once it falls to the target.
            /// </summary>
            int liveTriCount;
            int vertCount;
            /// <summary>
            /// Triangles touching each vertex. Entries are never removed, so readers must skip
            /// deleted triangles. The kept vertex gains the removed vertex's triangles.
            /// </summary>
            List<int>[] vertTris;

            public QEMState(List<Vector3> vertices, List<int> triangles)
            {
                vertCount = vertices.Count;
                int triCount = triangles.Count / 3;
                liveTriCount = triCount;

                positions = new Vector3[vertCount];
                for (int i = 0; i < vertCount; i++) positions[i] = vertices[i];

                triIndices = new int[triangles.Count];
                for (int i = 0; i < triangles.Count; i++) triIndices[i] = triangles[i];

                triDeleted = new bool[triCount];
                vertDeleted = new bool[vertCount];

                vertTris = new List<int>[vertCount];
                for (int i = 0; i < vertCount; i++) vertTris[i] = new List<int>(6);
                for (int t = 0; t < triCount; t++)
                {
                    int i0 = triIndices[t * 3], i1 = triIndices[t * 3 + 1], i2 = triIndices[t * 3 + 2];
                    vertTris[i0].Add(t);
                    vertTris[i1].Add(t);
                    vertTris[i2].Add(t);
                }

                // Faces are not weighted by area, because the normal is normalized. Faces with a
                // cross product under 1e-10 add nothing, leaving a zero quadric for any vertex
                // that touches only such faces.
                quadrics = new Quadric[vertCount];
                for (int t = 0; t < triCount; t++)
                {
                    Vector3 p0 = positions[triIndices[t * 3]];
                    Vector3 p1 = positions[triIndices[t * 3 + 1]];
                    Vector3 p2 = positions[triIndices[t * 3 + 2]];

                    Vector3 normal = Vector3.Cross(p1 - p0, p2 - p0);
                    float len = normal.magnitude;
                    if (len < 1e-10f) continue;
                    normal /= len;
                    // The plane has the form n·p + d = 0, so Evaluate on its quadric gives the
                    // squared distance to it.
                    float d = -Vector3.Dot(normal, p0);

                    var q = Quadric.FromPlane(normal.x, normal.y, normal.z, d);
                    quadrics[triIndices[t * 3]] = Quadric.Add(quadrics[triIndices[t * 3]], q);
                    quadrics[triIndices[t * 3 + 1]] = Quadric.Add(quadrics[triIndices[t * 3 + 1]], q);
                    quadrics[triIndices[t * 3 + 2]] = Quadric.Add(quadrics[triIndices[t * 3 + 2]], q);
                }

                // Counts faces per undirected edge. An edge with one face marks both of its ends
                // as boundary; an edge with three or more faces does not.
                var edgeFaces = new Dictionary<long, int>(triCount * 3);
                for (int t = 0; t < triCount; t++)
                {
                    CountEdgeFace(edgeFaces, triIndices[t * 3], triIndices[t * 3 + 1]);
                    CountEdgeFace(edgeFaces, triIndices[t * 3 + 1], triIndices[t * 3 + 2]);
                    CountEdgeFace(edgeFaces, triIndices[t * 3 + 2], triIndices[t * 3]);
                }
                isBoundary = new bool[vertCount];
                foreach (var kv in edgeFaces)
                {
                    if (kv.Value == 1)
                    {
                        isBoundary[(int)(kv.Key >> 32)] = true;
                        isBoundary[(int)(kv.Key & 0xFFFFFFFF)] = true;
                    }
                }
            }

            /// <summary>
            /// Selection is a linear scan of the edge list per collapse, not a true heap. An edge
            /// at float.MaxValue is never less than the starting minimum, so boundary, self and
            /// rejected edges are never picked. When only these remain, minIdx stays -1 and the
            /// loop ends above the target.
            /// </summary>
            public void Run(int targetTris)
            {
                var edges = new HashSet<long>();
                var heap = new List<Edge>();

                int totalTris = triIndices.Length / 3;
                for (int t = 0; t < totalTris; t++)
                {
                    int a = triIndices[t * 3], b = triIndices[t * 3 + 1], c = triIndices[t * 3 + 2];
                    TryAddEdge(edges, heap, a, b);
                    TryAddEdge(edges, heap, b, c);
                    TryAddEdge(edges, heap, c, a);
                }

                while (liveTriCount > targetTris)
                {
                    float minCost = float.MaxValue;
                    int minIdx = -1;
                    for (int i = 0; i < heap.Count; i++)
                    {
                        Edge e = heap[i];
                        if (vertDeleted[e.v0] || vertDeleted[e.v1]) continue;
                        if (e.cost < minCost) { minCost = e.cost; minIdx = i; }
                    }
                    if (minIdx < 0) break;

                    Edge best = heap[minIdx];
                    // The second endpoint is always the one removed; after redirects, either index
                    // may be the larger.
                    int keep = best.v0, remove = best.v1;
                    Vector3 newPos = best.optimalPos;

                    // Falls back from the optimal point to the midpoint, then to the kept vertex's
                    // position. If all three would flip or flatten a face, the edge is set to
                    // float.MaxValue. It is then skipped until a later collapse at one of its ends
                    // recomputes it.
                    if (WouldFlipTriangles(keep, remove, newPos))
                    {
                        newPos = (positions[keep] + positions[remove]) * 0.5f;
                        if (WouldFlipTriangles(keep, remove, newPos))
                        {
                            newPos = positions[keep];
                            if (WouldFlipTriangles(keep, remove, newPos))
                            {
                                var e = heap[minIdx]; e.cost = float.MaxValue; heap[minIdx] = e;
                                continue;
                            }
                        }
                    }

                    // The kept vertex inherits the removed vertex's quadric, so later costs still
                    // measure distance to all the original planes around both.
                    positions[keep] = newPos;
                    quadrics[keep] = Quadric.Add(quadrics[keep], quadrics[remove]);
                    vertDeleted[remove] = true;

                    // Triangles holding both ends become degenerate once remove is rewritten to
                    // keep, and are deleted; there are two for an edge shared by two faces. The
                    // rest move into keep's adjacency, and Contains prevents duplicates at a
                    // linear cost.
                    var tris = vertTris[remove];
                    for (int i = 0; i < tris.Count; i++)
                    {
                        int t = tris[i];
                        if (triDeleted[t]) continue;
                        int t3 = t * 3;
                        for (int j = 0; j < 3; j++)
                            if (triIndices[t3 + j] == remove) triIndices[t3 + j] = keep;

                        int a = triIndices[t3], b = triIndices[t3 + 1], c = triIndices[t3 + 2];
                        if (a == b || b == c || c == a) { triDeleted[t] = true; liveTriCount--; continue; }
                        if (!vertTris[keep].Contains(t)) vertTris[keep].Add(t);
                    }

                    // Redirects edges from remove to keep and recosts every edge touching keep,
                    // since its position and quadric changed. The collapsed edge itself becomes
                    // keep-to-keep and is parked at float.MaxValue.
                    for (int i = 0; i < heap.Count; i++)
                    {
                        Edge e = heap[i];
                        // Edges at remove are moved onto keep below; other deleted ends are dead.
                        if ((vertDeleted[e.v0] && e.v0 != remove) || (vertDeleted[e.v1] && e.v1 != remove)) continue;

                        bool changed = false;
                        if (e.v0 == remove) { e.v0 = keep; changed = true; }
                        if (e.v1 == remove) { e.v1 = keep; changed = true; }

                        if (e.v0 == e.v1) { e.cost = float.MaxValue; heap[i] = e; continue; }

                        if (changed || e.v0 == keep || e.v1 == keep)
                        {
                            ComputeEdgeCost(ref e);
                            heap[i] = e;
                        }
                    }
                }
            }

            /// <summary>
            /// Deduplicates through EdgeKey, so an edge shared by two triangles is listed once,
            /// stored low index first.
            /// </summary>
            void TryAddEdge(HashSet<long> edgeSet, List<Edge> edges, int v0, int v1)
            {
                long key = EdgeKey(v0, v1);
                if (!edgeSet.Add(key)) return;

                int lo = v0 < v1 ? v0 : v1, hi = v0 < v1 ? v1 : v0;
                var e = new Edge { v0 = lo, v1 = hi };
                ComputeEdgeCost(ref e);
                edges.Add(e);
            }

            static void CountEdgeFace(Dictionary<long, int> counts, int v0, int v1)
            {
                long key = EdgeKey(v0, v1);
                // TryGetValue leaves c at 0 for a new edge, so the first sighting stores 1.
                counts.TryGetValue(key, out int c);
                counts[key] = c + 1;
            }

            void ComputeEdgeCost(ref Edge e)
            {
                // Any edge touching a boundary vertex is frozen. This keeps open borders in shape,
                // but a mesh whose every vertex is on a border cannot shrink at all.
                if (isBoundary[e.v0] || isBoundary[e.v1])
                {
                    e.optimalPos = (positions[e.v0] + positions[e.v1]) * 0.5f;
                    e.cost = float.MaxValue;
                    return;
                }

                var combined = Quadric.Add(quadrics[e.v0], quadrics[e.v1]);
                // Without a solvable system the cheapest of the midpoint and the two ends is used,
                // with ties favouring the midpoint, then v0. This happens, for example, when all
                // faces around both ends are coplanar and the quadric has rank 1. On a flat patch
                // all three cost about 0, so the midpoint wins.
                if (combined.TryOptimalPosition(out Vector3 optimal))
                {
                    e.optimalPos = optimal;
                    e.cost = combined.Evaluate(optimal);
                }
                else
                {
                    Vector3 mid = (positions[e.v0] + positions[e.v1]) * 0.5f;
                    float costMid = combined.Evaluate(mid);
                    float cost0 = combined.Evaluate(positions[e.v0]);
                    float cost1 = combined.Evaluate(positions[e.v1]);
                    if (costMid <= cost0 && costMid <= cost1)
                    { e.optimalPos = mid; e.cost = costMid; }
                    else if (cost0 <= cost1)
                    { e.optimalPos = positions[e.v0]; e.cost = cost0; }
                    else
                    { e.optimalPos = positions[e.v1]; e.cost = cost1; }
                }
                // Rounding can make a sum of squares slightly negative, so costs are clamped at 0.
                if (e.cost < 0f) e.cost = 0f;
            }

            /// <summary>
            /// Returns true if moving the merged vertex to newPos would reverse a surviving face's
            /// normal (a negative dot with its current normal). It also returns true if a face's
            /// cross product would drop to a squared length below 1e-12. Faces holding both ends
            /// are skipped, because the collapse deletes them.
            /// </summary>
            bool WouldFlipTriangles(int keep, int remove, Vector3 newPos)
            {
                var tris = vertTris[keep];
                for (int i = 0; i < tris.Count; i++)
                {
                    int t = tris[i];
                    if (triDeleted[t]) continue;
                    int t3 = t * 3;
                    int a = triIndices[t3], b = triIndices[t3 + 1], c = triIndices[t3 + 2];
                    // Faces that also hold remove are left to the second loop, which skips those
                    // holding both ends.
                    if (a == remove || b == remove || c == remove) continue;

                    Vector3 oldN = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
                    Vector3 pa = a == keep ? newPos : positions[a];
                    Vector3 pb = b == keep ? newPos : positions[b];
                    Vector3 pc = c == keep ? newPos : positions[c];
                    Vector3 newN = Vector3.Cross(pb - pa, pc - pa);
                    if (Vector3.Dot(oldN, newN) < 0f) return true;
                    if (newN.sqrMagnitude < 1e-12f) return true;
                }

                tris = vertTris[remove];
                for (int i = 0; i < tris.Count; i++)
                {
                    int t = tris[i];
                    if (triDeleted[t]) continue;
                    int t3 = t * 3;
                    int a = triIndices[t3], b = triIndices[t3 + 1], c = triIndices[t3 + 2];
                    if ((a == keep || b == keep || c == keep) && (a == remove || b == remove || c == remove)) continue;

                    Vector3 oldN = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
                    Vector3 pa = a == remove ? newPos : positions[a];
                    Vector3 pb = b == remove ? newPos : positions[b];
                    Vector3 pc = c == remove ? newPos : positions[c];
                    Vector3 newN = Vector3.Cross(pb - pa, pc - pa);
                    if (Vector3.Dot(oldN, newN) < 0f) return true;
                    if (newN.sqrMagnitude < 1e-12f) return true;
                }
                return false;
            }

            /// <summary>
            /// Surviving vertices are renumbered densely in original order. A vertex not flagged
            /// deleted stays even if no live triangle uses it, and then gets Vector3.up as its
            /// normal.
            /// </summary>
            public void Compact(List<Vector3> vertices, List<Vector3> normals, List<int> triangles)
            {
                var remap = new int[vertCount];
                var outVertices = new List<Vector3>();
                for (int i = 0; i < vertCount; i++)
                {
                    if (vertDeleted[i]) { remap[i] = -1; continue; }
                    remap[i] = outVertices.Count;
                    outVertices.Add(positions[i]);
                }

                var outTris = new List<int>();
                int totalTris = triIndices.Length / 3;
                for (int t = 0; t < totalTris; t++)
                {
                    if (triDeleted[t]) continue;
                    int a = remap[triIndices[t * 3]], b = remap[triIndices[t * 3 + 1]], c = remap[triIndices[t * 3 + 2]];
                    // Drops deleted triangles and any that reference a removed vertex or repeat an
                    // index.
                    if (a < 0 || b < 0 || c < 0 || a == b || b == c || c == a) continue;
                    outTris.Add(a);
                    outTris.Add(b);
                    outTris.Add(c);
                }

                vertices.Clear();
                vertices.AddRange(outVertices);
                triangles.Clear();
                triangles.AddRange(outTris);

                normals.Clear();
                Vector3[] accum = new Vector3[outVertices.Count];
                // Unnormalized face cross products are summed, so larger faces weigh more in each
                // vertex normal; the sign follows the winding.
                for (int t = 0; t < outTris.Count; t += 3)
                {
                    Vector3 p0 = outVertices[outTris[t]];
                    Vector3 p1 = outVertices[outTris[t + 1]];
                    Vector3 p2 = outVertices[outTris[t + 2]];
                    Vector3 face = Vector3.Cross(p1 - p0, p2 - p0);
                    accum[outTris[t]] += face;
                    accum[outTris[t + 1]] += face;
                    accum[outTris[t + 2]] += face;
                }
                for (int i = 0; i < outVertices.Count; i++)
                {
                    Vector3 n = accum[i];
                    normals.Add(n.sqrMagnitude > 1e-10f ? n.normalized : Vector3.up);
                }
            }

            /// <summary>
            /// Symmetric 4x4 error matrix stored as its upper triangle: q0..q9 are aa, ab, ac, ad,
            /// bb, bc, bd, cc, cd, dd for plane (a, b, c, d). Sums of such matrices stay symmetric,
            /// so ten floats suffice.
            /// </summary>
            struct Quadric
            {
                public float q0, q1, q2, q3, q4, q5, q6, q7, q8, q9;

                public static Quadric FromPlane(float a, float b, float c, float d)
                {
                    return new Quadric
                    {
                        q0 = a * a, q1 = a * b, q2 = a * c, q3 = a * d,
                        q4 = b * b, q5 = b * c, q6 = b * d,
                        q7 = c * c, q8 = c * d,
                        q9 = d * d
                    };
                }

                public static Quadric Add(Quadric a, Quadric b)
                {
                    return new Quadric
                    {
                        q0 = a.q0 + b.q0, q1 = a.q1 + b.q1, q2 = a.q2 + b.q2, q3 = a.q3 + b.q3,
                        q4 = a.q4 + b.q4, q5 = a.q5 + b.q5, q6 = a.q6 + b.q6,
                        q7 = a.q7 + b.q7, q8 = a.q8 + b.q8,
                        q9 = a.q9 + b.q9
                    };
                }

                /// <summary>
                /// Computes vᵀQv with v = (x, y, z, 1), doubling the off-diagonal terms. Example:
                /// plane z = 0 gives only q7 = 1, and Evaluate((x, y, 3)) returns 9, the squared
                /// distance.
                /// </summary>
                public float Evaluate(Vector3 v)
                {
                    float x = v.x, y = v.y, z = v.z;
                    return q0 * x * x + 2f * q1 * x * y + 2f * q2 * x * z + 2f * q3 * x
                         + q4 * y * y + 2f * q5 * y * z + 2f * q6 * y
                         + q7 * z * z + 2f * q8 * z
                         + q9;
                }

                /// <summary>
                /// Solves for the point where Evaluate is minimal: the upper-left 3x3 block times
                /// the position equals minus (q3, q6, q8), inverted by cofactors over its
                /// determinant. The absolute 1e-10 threshold rejects singular blocks, such as a
                /// single plane or planes through one line. In that case the result is zero and the
                /// method returns false.
                /// </summary>
                public bool TryOptimalPosition(out Vector3 result)
                {
                    float det = q0 * (q4 * q7 - q5 * q5) - q1 * (q1 * q7 - q5 * q2) + q2 * (q1 * q5 - q4 * q2);
                    if (Mathf.Abs(det) < 1e-10f)
                    {
                        result = Vector3.zero;
                        return false;
                    }

                    float invDet = 1f / det;
                    result = new Vector3(
                        invDet * (-(q4 * q7 - q5 * q5) * q3 + (q1 * q7 - q2 * q5) * q6 - (q1 * q5 - q2 * q4) * q8),
                        invDet * ((q1 * q7 - q5 * q2) * q3 - (q0 * q7 - q2 * q2) * q6 + (q0 * q5 - q2 * q1) * q8),
                        invDet * (-(q1 * q5 - q4 * q2) * q3 + (q0 * q5 - q1 * q2) * q6 - (q0 * q4 - q1 * q1) * q8)
                    );
                    return true;
                }
            }

            /// <summary>
            /// One candidate collapse: its endpoints, the cost from ComputeEdgeCost, and the
            /// position at which that cost was measured.
            /// </summary>
            struct Edge
            {
                public int v0, v1;
                public float cost;
                public Vector3 optimalPos;
            }
        }
    }
}
