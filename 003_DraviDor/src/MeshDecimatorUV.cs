/*
 * Reduces a mesh's triangle count by greedy quadric edge collapse, while vertices on UV or normal
 * seams and on open borders stay fixed. DecimateMesh copies the source arrays into four lists
 * (positions, normals, UVs, triangle indices). It welds coincident identical vertices, marks seam
 * and border vertices as locked, and hands the lists to a QEMState, which collapses edges until a
 * triangle target is met. QEMState then writes the compacted data back into the same lists, from
 * which a new Mesh is built. Each step rewrites those lists in place, so every step must run on
 * the output of the one before. Any edge touching a locked vertex gets infinite cost, so locked
 * vertices are never moved or removed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DraviDor
{
    /// <summary>
    /// UV-aware Quadric Edge Collapse mesh decimation for color-mapped whitebox geometry.
    ///
    /// These meshes map triangles onto regions in UV space for per-tile color lookup.
    /// Collapsing across UV seams corrupts those lookups.
    ///
    /// This decimator locks UV seam and boundary vertices against collapse and interpolates
    /// UVs along collapsed edges, preserving the per-tile color mapping.
    /// </summary>
    public static class MeshDecimatorUV
    {
        /// <summary>
        /// Tolerance for treating two positions or two UVs as equal; it is compared against squared
        /// distances, so the effective squared threshold is 1e-10.
        /// </summary>
        const float WeldEpsilon = 1e-5f;
        /// <summary>
        /// Two unit normals count as the same when their dot product is at least this, which is
        /// about 2.6 degrees apart.
        /// </summary>
        const float NormalDotThreshold = 0.999f;

        /// <summary>
        /// Decimates a mesh by QEC with seam and boundary protection.
        /// Returns a new mesh; the original is unchanged.
        /// </summary>
        public static Mesh DecimateMesh(Mesh source, float targetRatio)
        {
            // A null source yields null; an empty mesh or a ratio of 1 or more gets a copy, so the
            // result is a separate Mesh in every non-null case.
            if (source == null) return null;
            if (source.vertexCount == 0 || targetRatio >= 1.0f)
                return Object.Instantiate(source);

            // Working lists are copied from the mesh arrays; every later step rewrites these lists
            // and never the source mesh.
            var srcVerts = new List<Vector3>(source.vertices);
            var srcNorms = new List<Vector3>(source.normals);
            var srcUVs = new List<Vector2>(source.uv);
            var srcTris = new List<int>(source.triangles);

            while (srcNorms.Count < srcVerts.Count) srcNorms.Add(Vector3.up);
            while (srcUVs.Count < srcVerts.Count) srcUVs.Add(Vector2.zero);

            // Missing normals and UVs were padded above with up and zero so every list has one
            // entry per vertex. Welding shrinks all three lists and rewrites triangle indices, so
            // seam detection, border detection and the lock array must come after it and use the
            // welded counts.
            WeldVertices(srcVerts, srcNorms, srcUVs, srcTris);

            // After welding, any two surviving vertices within tolerance of each other must differ
            // in UV or normal, since otherwise the later one would have matched the earlier one.
            HashSet<int> seamVerts = DetectSeamVertices(srcVerts, srcNorms, srcUVs);
            // Border detection works on indices only: where a seam left separate vertices, the
            // triangles on either side use different indices, so those seam edges also count as
            // borders.
            HashSet<int> boundaryVerts = DetectBoundaryVertices(srcTris);

            // A vertex is locked if it is on a seam or a border; QEMState gives any edge touching
            // a locked vertex infinite cost.
            bool[] isLocked = new bool[srcVerts.Count];
            foreach (int v in seamVerts) isLocked[v] = true;
            foreach (int v in boundaryVerts) isLocked[v] = true;

            int srcTriCount = srcTris.Count / 3;
            // The target is the rounded share of triangles with a floor of four: 1000 triangles at
            // 0.3 gives 300, while 5 triangles at 0.3 rounds 1.5 to 2 and is raised to 4. A zero
            // or negative ratio also ends at 4.
            int targetTris = Mathf.Max(4, Mathf.RoundToInt(srcTriCount * targetRatio));

            // Meshes already at or under the target skip the collapse but still come out welded.
            if (srcTriCount > targetTris)
            {
                var state = new QEMState(srcVerts, srcNorms, srcUVs, srcTris, isLocked);
                state.Run(targetTris);
                // Compact overwrites the four lists with the surviving vertices and triangles,
                // renumbered from zero.
                state.Compact(srcVerts, srcNorms, srcUVs, srcTris);
            }

            var result = new Mesh();
            result.name = source.name;
            // 16-bit indices are the default; results with more than 65535 vertices switch to
            // 32-bit before any triangle data is set.
            if (srcVerts.Count > 65535)
                result.indexFormat = IndexFormat.UInt32;

            // All triangles go into submesh 0 and only UV channel 0 is written; bounds are
            // recomputed because vertices moved.
            result.SetVertices(srcVerts);
            result.SetNormals(srcNorms);
            result.SetUVs(0, srcUVs);
            result.SetTriangles(srcTris, 0);
            result.RecalculateBounds();
            return result;
        }

        /// <summary>
        /// Merges vertices that share the same position, normal, and UV.
        /// Non-indexed meshes (3 verts per triangle) need welding
        /// before QEC can make meaningful collapses.
        /// </summary>
        static void WeldVertices(List<Vector3> positions, List<Vector3> normals, List<Vector2> uvs, List<int> triangles)
        {
            int srcCount = positions.Count;
            if (srcCount == 0) return;

            // Grid cells are 1e-4 wide, ten times WeldEpsilon, so any match lies in the vertex's
            // own cell or one of its 26 neighbours; for x = 0.00025, gx = floor(2.5) = 2.
            float eps = 0.0001f;
            float invEps = 1f / eps;
            // Each cell maps to indices into newPos, the welded output; remap records the output
            // index for every input vertex.
            var cellMap = new Dictionary<long, List<int>>(srcCount / 3);
            var remap = new int[srcCount];
            var newPos = new List<Vector3>(srcCount / 3);
            var newNorm = new List<Vector3>(srcCount / 3);
            var newUvs = new List<Vector2>(srcCount / 3);

            for (int i = 0; i < srcCount; i++)
            {
                Vector3 p = positions[i];
                int gx = Mathf.FloorToInt(p.x * invEps);
                int gy = Mathf.FloorToInt(p.y * invEps);
                int gz = Mathf.FloorToInt(p.z * invEps);
                int matched = -1;

                // A vertex just inside a cell border can match one stored in the adjacent cell, so
                // all 27 surrounding cells are searched; the loops stop at the first match.
                for (int dx = -1; dx <= 1 && matched < 0; dx++)
                    for (int dy = -1; dy <= 1 && matched < 0; dy++)
                        for (int dz = -1; dz <= 1 && matched < 0; dz++)
                        {
                            // Distinct cells can hash to the same key, which only adds candidates;
                            // the distance tests below still decide the match.
                            long key = HashCell(gx + dx, gy + dy, gz + dz);
                            if (!cellMap.TryGetValue(key, out var candidates))
                                continue;

                            for (int c = 0; c < candidates.Count; c++)
                            {
                                int idx = candidates[c];
                                // A match needs position and UV within WeldEpsilon and normals
                                // within NormalDotThreshold, so vertices on a UV or hard-normal
                                // seam stay separate, which seam detection relies on.
                                if ((newPos[idx] - p).sqrMagnitude > WeldEpsilon * WeldEpsilon) continue;
                                if ((newUvs[idx] - uvs[i]).sqrMagnitude > WeldEpsilon * WeldEpsilon) continue;
                                if (Vector3.Dot(newNorm[idx], normals[i]) < NormalDotThreshold) continue;
                                matched = idx;
                                break;
                            }
                        }

                if (matched >= 0)
                {
                    remap[i] = matched;
                }
                else
                {
                    // New representatives are filed under their own cell only; the neighbour
                    // search done for later vertices makes up for that.
                    int newIdx = newPos.Count;
                    remap[i] = newIdx;
                    newPos.Add(p);
                    newNorm.Add(normals[i]);
                    newUvs.Add(uvs[i]);

                    long key = HashCell(gx, gy, gz);
                    if (!cellMap.TryGetValue(key, out var list))
                    {
                        list = new List<int>(4);
                        cellMap[key] = list;
                    }
                    list.Add(newIdx);
                }
            }

            // Triangles are compacted in place: any triangle whose corners welded together is
            // dropped, and the rest keep their order.
            int outTriCount = 0;
            for (int i = 0; i < triangles.Count; i += 3)
            {
                int a = remap[triangles[i]];
                int b = remap[triangles[i + 1]];
                int c = remap[triangles[i + 2]];
                if (a != b && b != c && c != a)
                {
                    triangles[outTriCount] = a;
                    triangles[outTriCount + 1] = b;
                    triangles[outTriCount + 2] = c;
                    outTriCount += 3;
                }
            }
            if (outTriCount < triangles.Count)
                triangles.RemoveRange(outTriCount, triangles.Count - outTriCount);

            // The lists are refilled in place so the caller's references see the welded data.
            positions.Clear(); positions.AddRange(newPos);
            normals.Clear(); normals.AddRange(newNorm);
            uvs.Clear(); uvs.AddRange(newUvs);
        }

        /// <summary>
        /// Identifies vertices along UV seam boundaries — positions where vertices
        /// disagree on UV or normal at the same world position. Collapsing these corrupts
        /// per-tile color mapping.
        /// </summary>
        static HashSet<int> DetectSeamVertices(List<Vector3> positions, List<Vector3> normals, List<Vector2> uvs)
        {
            var seams = new HashSet<int>();
            int count = positions.Count;
            float eps = 0.0001f;
            float invEps = 1f / eps;

            // This uses the same grid as welding, but it is filled as the scan goes, so each
            // vertex is compared only with earlier ones and never with itself.
            var grid = new Dictionary<long, List<int>>(count / 2);

            for (int i = 0; i < count; i++)
            {
                Vector3 p = positions[i];
                int gx = Mathf.FloorToInt(p.x * invEps);
                int gy = Mathf.FloorToInt(p.y * invEps);
                int gz = Mathf.FloorToInt(p.z * invEps);

                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            long key = HashCell(gx + dx, gy + dy, gz + dz);
                            if (!grid.TryGetValue(key, out var bucket)) continue;

                            for (int b = 0; b < bucket.Count; b++)
                            {
                                int j = bucket[b];
                                if ((positions[j] - p).sqrMagnitude > WeldEpsilon * WeldEpsilon) continue;

                                // Coincident vertices that disagree on UV or normal are both
                                // marked; the HashSet absorbs repeats when a vertex is part of
                                // several such pairs or a bucket is visited twice through a hash
                                // collision.
                                if ((uvs[j] - uvs[i]).sqrMagnitude > WeldEpsilon * WeldEpsilon
                                    || Vector3.Dot(normals[j], normals[i]) < NormalDotThreshold)
                                {
                                    seams.Add(i);
                                    seams.Add(j);
                                }
                            }
                        }

                long ck = HashCell(gx, gy, gz);
                if (!grid.TryGetValue(ck, out var list))
                {
                    list = new List<int>(4);
                    grid[ck] = list;
                }
                list.Add(i);
            }

            return seams;
        }

        /// <summary>
        /// Finds boundary vertices (edges that belong to exactly one triangle).
        /// Collapsing these vertices would shrink geometry silently.
        /// </summary>
        static HashSet<int> DetectBoundaryVertices(List<int> triangles)
        {
            // Each undirected edge is counted once per triangle using it; only a count of exactly
            // 1 is treated as an open border.
            var edgeCounts = new Dictionary<long, int>(triangles.Count);

            for (int i = 0; i < triangles.Count; i += 3)
            {
                CountEdge(edgeCounts, triangles[i], triangles[i + 1]);
                CountEdge(edgeCounts, triangles[i + 1], triangles[i + 2]);
                CountEdge(edgeCounts, triangles[i + 2], triangles[i]);
            }

            var result = new HashSet<int>();
            foreach (var kvp in edgeCounts)
            {
                if (kvp.Value == 1)
                {
                    // The key packs the lower index in the high 32 bits and the higher index in
                    // the low 32 bits, so both endpoints are unpacked from it.
                    result.Add((int)(kvp.Key >> 32));
                    result.Add((int)(kvp.Key & 0xFFFFFFFF));
                }
            }
            return result;
        }

        static void CountEdge(Dictionary<long, int> counts, int v0, int v1)
        {
            long key = EdgeKey(v0, v1);
            counts.TryGetValue(key, out int existing);
            counts[key] = existing + 1;
        }

        static long EdgeKey(int a, int b)
        {
            // Ordering the pair makes (7,3) and (3,7) give the same key, 3<<32 | 7; the uint cast
            // keeps hi from sign-extending over the high half.
            int lo = a < b ? a : b;
            int hi = a < b ? b : a;
            return ((long)lo << 32) | (uint)hi;
        }

        static long HashCell(int x, int y, int z)
        {
            // Each cell coordinate is multiplied by a large constant and the products are XORed
            // into one key; different cells can collide, so callers recheck distances.
            return (long)x * 73856093L ^ (long)y * 19349663L ^ (long)z * 83492791L;
        }

        // ─── Quadric Edge Collapse Engine ───

        struct QEMState
        {
            /// <summary>
            /// Working copies of the welded vertex data; the position, normal and UV of the kept
            /// vertex are overwritten in place on each collapse.
            /// </summary>
            Vector3[] positions;
            Vector3[] normals;
            Vector2[] uvs;
            /// <summary>
            /// One accumulated error quadric per vertex, indexed like positions.
            /// </summary>
            Quadric[] quadrics;
            /// <summary>
            /// Flat triangle list with three slots per triangle; slots are relinked to the kept
            /// vertex as collapses happen, and deleted triangles are skipped through triDeleted.
            /// </summary>
            int[] triIndices;
            bool[] triDeleted;
            bool[] vertDeleted;
            /// <summary>
            /// This is the array DecimateMesh built, held by reference and only read here.
            /// </summary>
            bool[] isLocked;
            /// <summary>
            /// Count of non-deleted triangles, the quantity Run drives down to its target.
            /// </summary>
            int liveTriCount;
            int vertCount;
            /// <summary>
            /// Per-vertex lists of the triangles that use each vertex; entries are never removed,
            /// so readers skip any marked in triDeleted.
            /// </summary>
            List<int>[] vertTris;

            public QEMState(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvCoords,
                            List<int> triangles, bool[] locked)
            {
                vertCount = verts.Count;
                int triCount = triangles.Count / 3;
                liveTriCount = triCount;

                positions = new Vector3[vertCount];
                normals = new Vector3[vertCount];
                uvs = new Vector2[vertCount];
                for (int i = 0; i < vertCount; i++)
                {
                    positions[i] = verts[i];
                    normals[i] = norms[i];
                    uvs[i] = uvCoords[i];
                }

                triIndices = new int[triangles.Count];
                for (int i = 0; i < triangles.Count; i++)
                    triIndices[i] = triangles[i];

                triDeleted = new bool[triCount];
                vertDeleted = new bool[vertCount];
                isLocked = locked;

                vertTris = new List<int>[vertCount];
                for (int i = 0; i < vertCount; i++)
                    vertTris[i] = new List<int>(6);

                for (int t = 0; t < triCount; t++)
                {
                    vertTris[triIndices[t * 3]].Add(t);
                    vertTris[triIndices[t * 3 + 1]].Add(t);
                    vertTris[triIndices[t * 3 + 2]].Add(t);
                }

                // Each vertex starts with the sum of the plane quadrics of its triangles; the
                // normal is unit length, so planes are not weighted by area.
                quadrics = new Quadric[vertCount];
                for (int t = 0; t < triCount; t++)
                {
                    Vector3 p0 = positions[triIndices[t * 3]];
                    Vector3 p1 = positions[triIndices[t * 3 + 1]];
                    Vector3 p2 = positions[triIndices[t * 3 + 2]];

                    Vector3 cross = Vector3.Cross(p1 - p0, p2 - p0);
                    float mag = cross.magnitude;
                    // A cross product shorter than 1e-10 (twice the area) gives no usable normal,
                    // so such triangles add nothing to any quadric.
                    if (mag < 1e-10f) continue;

                    Vector3 normal = cross / mag;
                    float d = -Vector3.Dot(normal, p0);

                    Quadric base3 = Quadric.FromPlane(normal.x, normal.y, normal.z, d);

                    quadrics[triIndices[t * 3]] = Quadric.Add(quadrics[triIndices[t * 3]], base3);
                    quadrics[triIndices[t * 3 + 1]] = Quadric.Add(quadrics[triIndices[t * 3 + 1]], base3);
                    quadrics[triIndices[t * 3 + 2]] = Quadric.Add(quadrics[triIndices[t * 3 + 2]], base3);
                }
            }

            /// <summary>
            /// Greedy edge-collapse loop. Picks the cheapest valid edge, collapses v1 into v0
            /// with UV-aware interpolation, until the triangle budget is met.
            /// </summary>
            public void Run(int targetTris)
            {
                // edgeSet removes the edges shared by neighbouring triangles, so each unordered
                // vertex pair gets one Edge with its cost computed up front.
                var edgeSet = new HashSet<long>();
                var allEdges = new List<Edge>();

                int triCount = triIndices.Length / 3;
                for (int t = 0; t < triCount; t++)
                {
                    int a = triIndices[t * 3];
                    int b = triIndices[t * 3 + 1];
                    int c = triIndices[t * 3 + 2];
                    // Each edge is stored once with v0 as the lower index. Every collapse keeps
                    // v0 and removes v1.
                    TryAddEdge(edgeSet, allEdges, a, b);
                    TryAddEdge(edgeSet, allEdges, b, c);
                    TryAddEdge(edgeSet, allEdges, c, a);
                }

                // Linear scan for the cheapest edge is O(N) per iteration over the global pool.
                while (liveTriCount > targetTris)
                {
                    float bestCost = float.MaxValue;
                    int bestIdx = -1;

                    // Edges with a dead endpoint are skipped; because the comparison is strict,
                    // edges at float.MaxValue are never picked, which covers locked and rejected
                    // edges.
                    for (int i = 0; i < allEdges.Count; i++)
                    {
                        var e = allEdges[i];
                        if (vertDeleted[e.v0] || vertDeleted[e.v1])
                            continue;

                        if (e.cost < bestCost)
                        {
                            bestCost = e.cost;
                            bestIdx = i;
                        }
                    }

                    // When every remaining edge is dead, locked or rejected, the loop stops even
                    // though the target was not reached.
                    if (bestIdx < 0)
                        break;

                    var edge = allEdges[bestIdx];
                    int keepIdx = edge.v0;
                    int removeIdx = edge.v1;
                    Vector3 newPos = edge.optimalPos;

                    // Inversion check before committing the collapse.
                    // If any surviving face would invert or degenerate,
                    // try progressively safer fallback positions before giving up on this edge.
                    if (WouldFlipTriangles(keepIdx, removeIdx, newPos))
                    {
                        // The first fallback is the edge midpoint, and the second is the kept
                        // vertex's current position.
                        newPos = (positions[keepIdx] + positions[removeIdx]) * 0.5f;
                        if (WouldFlipTriangles(keepIdx, removeIdx, newPos))
                        {
                            newPos = positions[keepIdx];
                            if (WouldFlipTriangles(keepIdx, removeIdx, newPos))
                            {
                                // All three positions fail, so the edge is parked at infinite
                                // cost; it is recomputed only if a later collapse at one of its
                                // endpoints touches it.
                                edge.cost = float.MaxValue;
                                allEdges[bestIdx] = edge;
                                continue;
                            }
                        }
                    }

                    // UV and normal interpolation along the collapsed edge,
                    // using the projection of the new position onto the edge.
                    Vector3 edgeDir = positions[removeIdx] - positions[keepIdx];
                    float edgeLenSq = edgeDir.sqrMagnitude;
                    // t is the clamped projection of newPos onto the edge: the midpoint fallback
                    // gives 0.5, the keep-position fallback gives 0, and an optimal point beyond
                    // either end is clamped into [0,1]. A zero-length edge uses 0.
                    float t = edgeLenSq > 1e-10f
                        ? Mathf.Clamp01(Vector3.Dot(newPos - positions[keepIdx], edgeDir) / edgeLenSq)
                        : 0f;

                    // Both endpoints are unlocked here, so UVs are blended only away from seams
                    // and borders.
                    Vector2 newUV = Vector2.Lerp(uvs[keepIdx], uvs[removeIdx], t);
                    Vector3 newNorm = Vector3.Lerp(normals[keepIdx], normals[removeIdx], t);
                    float nMag = newNorm.magnitude;
                    // Opposite normals can cancel to near zero, in which case the kept vertex's
                    // old normal is reused.
                    if (nMag > 1e-6f) newNorm /= nMag;
                    else newNorm = normals[keepIdx];

                    positions[keepIdx] = newPos;
                    normals[keepIdx] = newNorm;
                    uvs[keepIdx] = newUV;

                    // Summing the quadrics lets the kept vertex carry the planes of both
                    // neighbourhoods into later cost evaluations.
                    quadrics[keepIdx] = Quadric.Add(quadrics[keepIdx], quadrics[removeIdx]);
                    // The edge scan below moves every edge at removeIdx onto keepIdx; edges at
                    // vertices deleted earlier are skipped.
                    vertDeleted[removeIdx] = true;

                    // Each live triangle of the removed vertex is relinked to keepIdx; a triangle
                    // that held both vertices now repeats an index, so it is deleted and lowers
                    // liveTriCount, which is how the loop makes progress.
                    var removeTris = vertTris[removeIdx];
                    for (int ri = 0; ri < removeTris.Count; ri++)
                    {
                        int tri = removeTris[ri];
                        if (triDeleted[tri]) continue;

                        int baseIdx = tri * 3;
                        for (int s = 0; s < 3; s++)
                        {
                            if (triIndices[baseIdx + s] == removeIdx)
                                triIndices[baseIdx + s] = keepIdx;
                        }

                        int i0 = triIndices[baseIdx];
                        int i1 = triIndices[baseIdx + 1];
                        int i2 = triIndices[baseIdx + 2];

                        // Degenerate if two slots collide after remap.
                        if (i0 == i1 || i1 == i2 || i2 == i0)
                        {
                            triDeleted[tri] = true;
                            liveTriCount--;
                        }
                        else
                        {
                            // The Contains check keeps repeats out of keepIdx's list; it is a
                            // linear search over that list.
                            if (!vertTris[keepIdx].Contains(tri))
                                vertTris[keepIdx].Add(tri);
                        }
                    }

                    for (int i = 0; i < allEdges.Count; i++)
                    {
                        var e = allEdges[i];
                        if ((vertDeleted[e.v0] && e.v0 != removeIdx) || (vertDeleted[e.v1] && e.v1 != removeIdx))
                            continue;

                        bool modified = false;
                        if (e.v0 == removeIdx) { e.v0 = keepIdx; modified = true; }
                        if (e.v1 == removeIdx) { e.v1 = keepIdx; modified = true; }

                        // The collapsed edge itself now joins keepIdx to itself and is retired at
                        // infinite cost.
                        if (e.v0 == e.v1) { e.cost = float.MaxValue; allEdges[i] = e; continue; }

                        // Only edges touching keepIdx change, because its position and quadric
                        // changed; all other edges keep their cached cost.
                        if (modified || e.v0 == keepIdx || e.v1 == keepIdx)
                        {
                            ComputeEdgeCost(ref e);
                            allEdges[i] = e;
                        }
                    }
                }
            }

            void TryAddEdge(HashSet<long> edgeSet, List<Edge> edges, int v0, int v1)
            {
                // Because EdgeKey ignores order, a pair listed as (b,a) by one triangle after a
                // neighbour listed (a,b) is not added twice.
                long key = EdgeKey(v0, v1);
                if (!edgeSet.Add(key)) return;

                int lo = v0 < v1 ? v0 : v1;
                int hi = v0 < v1 ? v1 : v0;

                var edge = new Edge { v0 = lo, v1 = hi };
                ComputeEdgeCost(ref edge);
                edges.Add(edge);
            }

            void ComputeEdgeCost(ref Edge e)
            {
                // A locked endpoint makes the edge unselectable; the midpoint is stored only so
                // optimalPos is not left unset.
                if (isLocked[e.v0] || isLocked[e.v1])
                {
                    e.optimalPos = (positions[e.v0] + positions[e.v1]) * 0.5f;
                    e.cost = float.MaxValue;
                    return;
                }

                // The cost is the combined quadric evaluated at the chosen point, which is the
                // summed squared distance to both vertices' planes.
                Quadric combined = Quadric.Add(quadrics[e.v0], quadrics[e.v1]);
                Vector3 optimal;

                // When the 3x3 block of the quadric is invertible, its minimiser is used directly;
                // rounding can make the evaluated cost slightly negative, so it is clamped to 0.
                if (combined.TryOptimalPosition(out optimal))
                {
                    e.optimalPos = optimal;
                    e.cost = combined.Evaluate(optimal);
                    if (e.cost < 0f) e.cost = 0f;
                    return;
                }

                // Singular quadric fallback: evaluate midpoint vs endpoints
                Vector3 mid = (positions[e.v0] + positions[e.v1]) * 0.5f;
                float costMid = combined.Evaluate(mid);
                float cost0 = combined.Evaluate(positions[e.v0]);
                float cost1 = combined.Evaluate(positions[e.v1]);

                if (costMid <= cost0 && costMid <= cost1)
                {
                    e.optimalPos = mid;
                    e.cost = costMid;
                }
                else if (cost0 <= cost1)
                {
                    e.optimalPos = positions[e.v0];
                    e.cost = cost0;
                }
                else
                {
                    e.optimalPos = positions[e.v1];
                    e.cost = cost1;
                }

                if (e.cost < 0f) e.cost = 0f;
            }

            /// <summary>
            /// Checks whether collapsing keep+remove into newPos would flip any surviving face normal.
            /// A flipped normal means back-face culling would incorrectly hide the surface.
            /// </summary>
            bool WouldFlipTriangles(int keep, int remove, Vector3 newPos)
            {
                // Faces of keep that do not contain remove survive the collapse with keep moved to
                // newPos; faces containing both are skipped because they will be deleted.
                var tris = vertTris[keep];
                for (int i = 0; i < tris.Count; i++)
                {
                    int tri = tris[i];
                    if (triDeleted[tri]) continue;

                    int baseIdx = tri * 3;
                    int i0 = triIndices[baseIdx];
                    int i1 = triIndices[baseIdx + 1];
                    int i2 = triIndices[baseIdx + 2];
                    if (i0 == remove || i1 == remove || i2 == remove) continue;

                    Vector3 v0 = positions[i0];
                    Vector3 v1 = positions[i1];
                    Vector3 v2 = positions[i2];
                    Vector3 oldNormal = Vector3.Cross(v1 - v0, v2 - v0);

                    Vector3 nv0 = i0 == keep ? newPos : v0;
                    Vector3 nv1 = i1 == keep ? newPos : v1;
                    Vector3 nv2 = i2 == keep ? newPos : v2;
                    Vector3 newNormal = Vector3.Cross(nv1 - nv0, nv2 - nv0);

                    // A negative dot between the old and new unnormalised normals means the face
                    // turns over.
                    if (Vector3.Dot(oldNormal, newNormal) < 0f)
                        return true;

                    // The squared cross length is (2 × area)², so 1e-12 rejects any face whose new
                    // area would be below 5e-7.
                    if (newNormal.sqrMagnitude < 1e-12f)
                        return true;
                }

                // Also check faces on the removed vertex that will get reassigned to keep
                var removeTris = vertTris[remove];
                // Faces of remove are tested as if remove moved to newPos, which is their shape
                // once their slot is relinked to keep.
                for (int i = 0; i < removeTris.Count; i++)
                {
                    int tri = removeTris[i];
                    if (triDeleted[tri]) continue;

                    int baseIdx = tri * 3;
                    int i0 = triIndices[baseIdx];
                    int i1 = triIndices[baseIdx + 1];
                    int i2 = triIndices[baseIdx + 2];
                    if ((i0 == keep || i1 == keep || i2 == keep) && (i0 == remove || i1 == remove || i2 == remove)) continue;

                    Vector3 v0 = positions[i0];
                    Vector3 v1 = positions[i1];
                    Vector3 v2 = positions[i2];
                    Vector3 oldNormal = Vector3.Cross(v1 - v0, v2 - v0);

                    Vector3 nv0 = i0 == remove ? newPos : v0;
                    Vector3 nv1 = i1 == remove ? newPos : v1;
                    Vector3 nv2 = i2 == remove ? newPos : v2;
                    Vector3 newNormal = Vector3.Cross(nv1 - nv0, nv2 - nv0);

                    if (Vector3.Dot(oldNormal, newNormal) < 0f) return true;
                    if (newNormal.sqrMagnitude < 1e-12f) return true;
                }

                return false;
            }

            public void Compact(List<Vector3> outPos, List<Vector3> outNorm, List<Vector2> outUV, List<int> outTri)
            {
                // Surviving vertices are renumbered in order and deleted ones map to -1; a vertex
                // is kept whenever it is not deleted, whether or not a live triangle still uses
                // it.
                var remap = new int[vertCount];
                var newPos = new List<Vector3>();
                var newNorm = new List<Vector3>();
                var newUV = new List<Vector2>();

                for (int i = 0; i < vertCount; i++)
                {
                    if (vertDeleted[i]) { remap[i] = -1; continue; }
                    remap[i] = newPos.Count;
                    newPos.Add(positions[i]);
                    newNorm.Add(normals[i]);
                    newUV.Add(uvs[i]);
                }

                var newTri = new List<int>();
                int triCount = triIndices.Length / 3;
                for (int t = 0; t < triCount; t++)
                {
                    if (triDeleted[t]) continue;

                    int a = remap[triIndices[t * 3]];
                    int b = remap[triIndices[t * 3 + 1]];
                    int c = remap[triIndices[t * 3 + 2]];

                    // These index and repeat checks ensure no triangle with a removed or repeated
                    // vertex reaches the output.
                    if (a < 0 || b < 0 || c < 0) continue;
                    if (a == b || b == c || c == a) continue;

                    newTri.Add(a);
                    newTri.Add(b);
                    newTri.Add(c);
                }

                // Writes back into the caller's lists, which DecimateMesh then hands to the new
                // Mesh.
                outPos.Clear(); outPos.AddRange(newPos);
                outNorm.Clear(); outNorm.AddRange(newNorm);
                outUV.Clear(); outUV.AddRange(newUV);
                outTri.Clear(); outTri.AddRange(newTri);
            }

            /// <summary>
            /// Upper triangle of the symmetric 4x4 plane matrix, stored as ten floats instead of
            /// sixteen: q0 to q3 are row one, q4 to q6 are row two from the diagonal, q7 and q8 are
            /// row three, and q9 is the corner.
            /// </summary>
            struct Quadric
            {
                public float q0, q1, q2, q3;
                public float q4, q5, q6;
                public float q7, q8;
                public float q9;

                public static Quadric FromPlane(float a, float b, float c, float d)
                {
                    // For the plane ax+by+cz+d=0 with unit (a,b,c), these products make Evaluate
                    // return the squared distance to that plane.
                    return new Quadric
                    {
                        q0 = a * a, q1 = a * b, q2 = a * c, q3 = a * d,
                        q4 = b * b, q5 = b * c, q6 = b * d,
                        q7 = c * c, q8 = c * d, q9 = d * d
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

                public float Evaluate(Vector3 v)
                {
                    float x = v.x, y = v.y, z = v.z;
                    // Computes [x y z 1] Q [x y z 1]ᵀ with the off-diagonal terms doubled; for the
                    // plane z = 0 (only q7 = 1), the point (0,0,2) gives 4, the squared distance.
                    return q0 * x * x + 2 * q1 * x * y + 2 * q2 * x * z + 2 * q3 * x
                         + q4 * y * y + 2 * q5 * y * z + 2 * q6 * y
                         + q7 * z * z + 2 * q8 * z
                         + q9;
                }

                public bool TryOptimalPosition(out Vector3 result)
                {
                    // Determinant of the block [[q0,q1,q2],[q1,q4,q5],[q2,q5,q7]] by cofactor
                    // expansion along the first row.
                    float det = q0 * (q4 * q7 - q5 * q5)
                              - q1 * (q1 * q7 - q5 * q2)
                              + q2 * (q1 * q5 - q4 * q2);

                    // Below 1e-10 the block is treated as singular, and the caller falls back to
                    // the midpoint and the endpoints.
                    if (Mathf.Abs(det) < 1e-10f)
                    {
                        result = Vector3.zero;
                        return false;
                    }

                    float invDet = 1.0f / det;
                    // Solves block · p = -(q3, q6, q8) as the adjugate divided by the determinant,
                    // giving the point where the quadric's gradient is zero, which is its minimum.
                    result = new Vector3(
                        invDet * (-(q4 * q7 - q5 * q5) * q3
                                + (q1 * q7 - q2 * q5) * q6
                                - (q1 * q5 - q2 * q4) * q8),
                        invDet * ((q1 * q7 - q5 * q2) * q3
                                - (q0 * q7 - q2 * q2) * q6
                                + (q0 * q5 - q2 * q1) * q8),
                        invDet * (-(q1 * q5 - q4 * q2) * q3
                                + (q0 * q5 - q1 * q2) * q6
                                - (q0 * q4 - q1 * q1) * q8)
                    );
                    return true;
                }
            }

            /// <summary>
            /// optimalPos caches the point chosen by ComputeEdgeCost so Run tries it before its
            /// fallbacks; cost is float.MaxValue for locked, rejected and self-collapsed edges.
            /// </summary>
            struct Edge
            {
                public int v0;
                public int v1;
                public float cost;
                public Vector3 optimalPos;
            }
        }
    }
}
