using System;
using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Post-processing utility that applies random corner chips and edge bevels to meshes.
    /// Corners are identified by position proximity (all verts at same corner position).
    /// Only corners with 3+ distinct normals ("hard corners") are chipped.
    /// Chipping replaces each corner triangle with two triangles that cut off the corner,
    /// and caps the cut with a polygon patch facing the corner.
    /// Operates on any mesh -- no asset changes required.
    /// </summary>
    public static class MeshChipper
    {
        private const float QUANTIZE_GRID = 0.001f;        // 1mm grid
        private const float DEFAULT_MIN_FRAC = 0.05f;      // default minimum chip size in average-edge-length units
        private const float DEFAULT_MAX_FRAC = 0.12f;      // default maximum chip size = 12% of avg edge length
        private const float LARGE_MIN_FRAC = 0.2f;         // large-chip minimum size in avg-edge-length units
        private const float LARGE_MAX_FRAC = 0.4f;         // large-chip maximum size (up to 40% of avg edge length)
        private const int MIN_NORMALS_FOR_CORNER = 3;      // 3+ distinct normals = hard corner
        private const int MIN_NORMALS_FOR_EDGE = 2;        // 2 distinct normals = hard edge candidate
        private const float MAX_DIHEDRAL_FOR_EDGE = 170f;  // ignore near-opposite face normals
        private const float EDGE_SEG_MIN_FRAC = 0.15f;     // min edge-length fraction for bevel segment
        private const float EDGE_SEG_MAX_FRAC = 0.45f;     // max edge-length fraction for bevel segment
        private const float EDGE_DEPTH_MIN_FRAC = 0.02f;   // bevel depth = fraction of avg edge length (min)
        private const float EDGE_DEPTH_MAX_FRAC = 0.08f;   // bevel depth = fraction of avg edge length (max)
        private const float EDGE_MARGIN = 0.125f;          // min t-distance from edge endpoints to bevel position
        private const float CLEARANCE_BUFFER = 0.05f;      // 5% overlap tolerance for corner-edge clearance

        public static void ApplyToGameObject(GameObject go, int chipCount, int seed,
            float chipScale = 0f, float edgeChipProb = 0f, float taperProb = 0.5f)
        {
            var filter = go.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) return;

            // Instantiate copies the mesh so the shared asset and any other objects using it are
            // not changed.
            var mesh = UnityEngine.Object.Instantiate(filter.sharedMesh);
            mesh.name = filter.sharedMesh.name + "_chipped";
            Apply(mesh, chipCount, seed, chipScale, edgeChipProb, taperProb);
            filter.sharedMesh = mesh;
        }

        /// <summary>
        /// Apply corner chips to a mesh in-place. chipCount = 0 skips corner chipping.
        /// chipScale 0..1 controls hard-surface-damage size on the corner pass
        /// (0 = small chips, 1 = large, up to 40% of the average edge length).
        /// edgeChipProb 0..1 is per-edge probability of a bevel pass (default 0 = disabled).
        /// taperProb 0..1 is per-chip probability of a narrow bevel end becoming a pointed tip instead of a flat cut (default 0.5).
        /// </summary>
        public static void Apply(Mesh mesh, int chipCount, int seed, float chipScale = 0f,
            float edgeChipProb = 0f, float taperProb = 0.5f)
        {
            // With both passes disabled the mesh is returned untouched; it is not rebuilt
            // flat-shaded.
            if (chipCount <= 0 && edgeChipProb <= 0f) return;

            var verts = mesh.vertices;
            var norms = mesh.normals;
            var uvs = mesh.uv;
            var tris = mesh.triangles;

            // A mesh without stored normals gets recalculated ones, since corner and edge
            // detection read one normal per vertex.
            if (norms.Length != verts.Length)
            {
                mesh.RecalculateNormals();
                norms = mesh.normals;
            }

            // triangles lists the submeshes one after another, so each triangle's submesh is
            // found from the submesh lengths and kept through the rebuild.
            int subMeshCount = mesh.subMeshCount;
            var triSubMesh = new int[tris.Length / 3];
            for (int s = 0, t = 0; s < subMeshCount; s++)
                for (int end = t + mesh.GetTriangles(s).Length / 3; t < end; t++)
                    triSubMesh[t] = s;

            // UVs are used only when there is exactly one per vertex. Otherwise every output UV is
            // zero.
            bool hasUVs = uvs != null && uvs.Length == verts.Length;

            // --- Build position-to-vertex-indices map ---
            var positionGroups = new Dictionary<long, List<int>>();
            for (int i = 0; i < verts.Length; i++)
            {
                // Flat-shaded meshes repeat a corner's position once per face. Grouping by
                // quantized position reunites those copies, and the number of distinct normals in
                // a group then identifies hard corners.
                long key = QuantizePosition(verts[i]);
                if (!positionGroups.TryGetValue(key, out var group))
                {
                    group = new List<int>();
                    positionGroups[key] = group;
                }
                group.Add(i);
            }

            // --- Corner scale params ---
            float cs = Mathf.Clamp01(chipScale);

            // avg triangle edge length, for normalizing chip sizes to mesh scale
            float avgEdge = ComputeAverageEdgeLength(verts, tris);

            // --- Decompose triangles into mutable list ---
            var triangles = new List<Triangle>();
            int triCount = tris.Length / 3;
            for (int t = 0; t < triCount; t++)
            {
                int a = tris[t * 3], b = tris[t * 3 + 1], c = tris[t * 3 + 2];
                triangles.Add(new Triangle
                {
                    V0 = verts[a], V1 = verts[b], V2 = verts[c],
                    N0 = norms[a], N1 = norms[b], N2 = norms[c],
                    UV0 = hasUVs ? uvs[a] : Vector2.zero,
                    UV1 = hasUVs ? uvs[b] : Vector2.zero,
                    UV2 = hasUVs ? uvs[c] : Vector2.zero,
                    SubMesh = triSubMesh[t],
                });
            }

            // --- Pass 2: discover edges on the unmodified triangles ---
            List<EdgeInfo> edges = null;
            // Edges must be found before corner chipping changes the triangle list. DetectEdges
            // checks each edge's pull-back direction against the triangles that share it, and a
            // chip would have split those triangles.
            if (edgeChipProb > 0f)
            {
                float maxDepth = EDGE_DEPTH_MAX_FRAC * avgEdge;
                edges = DetectEdges(verts, norms, tris, positionGroups, maxDepth, triangles);
            }

            // --- Set up RNG ---
            var rng = new System.Random(seed);

            // --- Pass 1: corner chipping (its chip radii are used for edge eligibility) ---
            var cornerChipRadii = new Dictionary<long, float>();
            if (chipCount > 0)
            {
                // --- Identify hard corners (3+ distinct normals) ---
                var hardCorners = new List<CornerInfo>();
                foreach (var kvp in positionGroups)
                {
                    if (CountDistinctNormals(norms, kvp.Value) >= MIN_NORMALS_FOR_CORNER)
                    {
                        hardCorners.Add(new CornerInfo
                        {
                            Position = verts[kvp.Value[0]],
                            VertexIndices = kvp.Value,
                            Key = kvp.Key,
                        });
                    }
                }

                if (hardCorners.Count > 0)
                {
                    // Shuffling and then taking the first toChip entries picks distinct random
                    // corners. A chipCount above the number of hard corners chips every one.
                    Shuffle(hardCorners, rng);
                    int toChip = Mathf.Min(chipCount, hardCorners.Count);

                    // Lerp clamps its third argument. For example, cs = 0.5 gives a size range of
                    // 0.125 to 0.26 edge lengths.
                    float minFrac = Mathf.Lerp(DEFAULT_MIN_FRAC, LARGE_MIN_FRAC, cs);  // chip size in avg-edge-length units
                    float maxFrac = Mathf.Lerp(DEFAULT_MAX_FRAC, LARGE_MAX_FRAC, cs);

                    for (int i = 0; i < toChip; i++)
                    {
                        var corner = hardCorners[i];
                        float chipSize = (minFrac + (float)rng.NextDouble() * (maxFrac - minFrac)) * avgEdge;
                        ApplyChipToCorner(triangles, corner.Position, chipSize, corner.Key, verts);
                        cornerChipRadii[corner.Key] = chipSize;
                    }
                }
            }

            // --- Pass 2b: edge chipping ---
            if (edges != null && edges.Count > 0)
            {
                // clamp edge eligibility range to corner-chip positions so they never collide
                for (int e = 0; e < edges.Count; e++)
                {
                    var edge = edges[e];
                    // EndpointA always sits at KeyA because AddEdgeNormal stores endpoints in that
                    // order. Example: a chip radius of 0.1 on an edge of length 1 gives minT =
                    // 0.15, which overrides the default 0.125 margin.
                    if (cornerChipRadii.TryGetValue(edge.Key.KeyA, out var rA))
                    {
                        float minT = (rA / edge.Length) + CLEARANCE_BUFFER;
                        edge.EligibleStart = Mathf.Max(edge.EligibleStart, minT);
                    }
                    if (cornerChipRadii.TryGetValue(edge.Key.KeyB, out var rB))
                    {
                        float maxT = (rB / edge.Length) + CLEARANCE_BUFFER;
                        // This is the mirror rule from the B end. The same 0.1 radius at B lowers
                        // EligibleEnd to 1 - 0.15 = 0.85.
                        edge.EligibleEnd = Mathf.Min(edge.EligibleEnd, 1f - maxT);
                    }
                    edges[e] = edge;
                }
                // Drops edges whose two corner chips leave no band between them; such an edge is
                // never bevelled.
                edges.RemoveAll(ei => ei.EligibleStart >= ei.EligibleEnd);

                // bevel depth scales with chip scale between the min and max depth fractions
                float bevelDepth = Mathf.Lerp(EDGE_DEPTH_MIN_FRAC, EDGE_DEPTH_MAX_FRAC, cs) * avgEdge;
                // segFrac: bevel width as fraction of edge length (15% at cs=0, 45% at cs=1)
                float segFrac = Mathf.Lerp(EDGE_SEG_MIN_FRAC, EDGE_SEG_MAX_FRAC, cs);

                for (int e = 0; e < edges.Count; e++)
                {
                    // One draw is taken per eligible edge even when that edge is skipped.
                    if (rng.NextDouble() >= edgeChipProb) continue;
                    ApplyEdgeChip(triangles, edges[e], segFrac, bevelDepth, rng, taperProb);
                }
            }

            // --- Reconstruct mesh ---
            var newVerts = new List<Vector3>();
            var newNorms = new List<Vector3>();
            var newUVs = new List<Vector2>();
            var newTris = new List<int>[subMeshCount];
            for (int s = 0; s < subMeshCount; s++) newTris[s] = new List<int>();

            for (int t = 0; t < triangles.Count; t++)
            {
                var tri = triangles[t];
                int idx = newVerts.Count;
                // Every triangle gets three vertices of its own, so the output is flat-shaded with
                // 3 × triangle-count vertices.
                newVerts.Add(tri.V0); newVerts.Add(tri.V1); newVerts.Add(tri.V2);
                newNorms.Add(tri.N0); newNorms.Add(tri.N1); newNorms.Add(tri.N2);
                newUVs.Add(tri.UV0); newUVs.Add(tri.UV1); newUVs.Add(tri.UV2);
                newTris[tri.SubMesh].Add(idx); newTris[tri.SubMesh].Add(idx + 1); newTris[tri.SubMesh].Add(idx + 2);
            }

            mesh.Clear();
            // The 16-bit index format stops at 65535, so a larger flat-shaded result needs 32-bit
            // indices before its triangles are set.
            if (newVerts.Count > 65535)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.subMeshCount = subMeshCount;
            mesh.SetVertices(newVerts);
            mesh.SetNormals(newNorms);
            // UV channel 0 is always written, with zeros when the source had no matching UVs.
            mesh.SetUVs(0, newUVs);
            for (int s = 0; s < subMeshCount; s++)
                mesh.SetTriangles(newTris[s], s);
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Walk every triangle, collect per-edge incident face normals, and return edges
        /// where exactly 2 distinct face normals touch (won't read around flat-shaded curves).
        /// Also computes a verified pull-back direction along each of the two faces.
        /// </summary>
        private static List<EdgeInfo> DetectEdges(Vector3[] verts, Vector3[] norms, int[] tris,
            Dictionary<long, List<int>> positionGroups, float maxBevelDepth,
            List<Triangle> triangles)
        {
            // edge key -> list of incident face normals + endpoint positions
            var edgeNormals = new Dictionary<EdgeKey, List<Vector3>>();
            var edgeEndpoints = new Dictionary<EdgeKey, (Vector3, Vector3)>();

            for (int i = 0; i < tris.Length; i += 3)
            {
                int i0 = tris[i], i1 = tris[i + 1], i2 = tris[i + 2];
                // This takes the face normal from the first vertex, which holds only on
                // flat-shaded input.
                var faceN = norms[i0];  // flat-shaded: all three verts share the same normal

                long k0 = QuantizePosition(verts[i0]);
                long k1 = QuantizePosition(verts[i1]);
                long k2 = QuantizePosition(verts[i2]);

                AddEdgeNormal(edgeNormals, edgeEndpoints, new EdgeKey(k0, k1), verts[i0], verts[i1], faceN);
                AddEdgeNormal(edgeNormals, edgeEndpoints, new EdgeKey(k1, k2), verts[i1], verts[i2], faceN);
                AddEdgeNormal(edgeNormals, edgeEndpoints, new EdgeKey(k2, k0), verts[i2], verts[i0], faceN);
            }

            var edges = new List<EdgeInfo>();
            // Example: avgEdge 1 gives a maxDepth of 0.08, so edges shorter than 0.32 are never
            // bevelled.
            float minEdgeLength = maxBevelDepth * 4f;  // ignore degenerate thin edges

            foreach (var kvp in edgeNormals)
            {
                var faceNormals = kvp.Value;

                // filter out near-duplicate normals (dot > 0.99)
                var distinctNormals = new List<Vector3>();
                for (int i = 0; i < faceNormals.Count; i++)
                {
                    bool isDup = false;
                    for (int j = 0; j < distinctNormals.Count; j++)
                    {
                        if (Vector3.Dot(faceNormals[i], distinctNormals[j]) > 0.99f)
                        {
                            isDup = true;
                            break;
                        }
                    }
                    if (!isDup) distinctNormals.Add(faceNormals[i]);
                }

                // Exactly two distinct normals are required. Edges inside a flat face (one normal)
                // and edges where several faces meet are skipped.
                if (distinctNormals.Count != MIN_NORMALS_FOR_EDGE) continue;

                // skip near-opposite normals (paper-thin folds)
                var angle = Vector3.Angle(distinctNormals[0], distinctNormals[1]);
                // Normals more than 170° apart mean the faces fold back on each other.
                if (angle > MAX_DIHEDRAL_FOR_EDGE) continue;

                var (ep0, ep1) = edgeEndpoints[kvp.Key];
                float edgeLen = Vector3.Distance(ep0, ep1);
                if (edgeLen < minEdgeLength) continue;

                var dir = (ep1 - ep0).normalized;

                // compute tangent via cross(faceNormal, edgeDir), then verify its direction
                var edgeMid = (ep0 + ep1) * 0.5f;
                var pullback0 = ComputeVerifiedPullback(distinctNormals[0], dir, edgeMid, triangles, kvp.Key.KeyA, kvp.Key.KeyB);
                var pullback1 = ComputeVerifiedPullback(distinctNormals[1], dir, edgeMid, triangles, kvp.Key.KeyA, kvp.Key.KeyB);

                edges.Add(new EdgeInfo
                {
                    Key = kvp.Key,
                    EndpointA = ep0,
                    EndpointB = ep1,
                    Length = edgeLen,
                    Direction = dir,
                    NormalFace0 = distinctNormals[0],
                    NormalFace1 = distinctNormals[1],
                    EligibleStart = EDGE_MARGIN,
                    EligibleEnd = 1f - EDGE_MARGIN,  // 0.875 default; tightened later if on corner feet
                    PullbackFace0 = pullback0,
                    PullbackFace1 = pullback1,
                });
            }

            return edges;
        }

        /// <summary>Add a face normal to an edge's face set, and record endpoints with vertex A = KeyA.</summary>
        private static void AddEdgeNormal(Dictionary<EdgeKey, List<Vector3>> edgeNormals,
            Dictionary<EdgeKey, (Vector3, Vector3)> edgeEndpoints,
            EdgeKey key, Vector3 epA, Vector3 epB, Vector3 normal)
        {
            if (!edgeNormals.TryGetValue(key, out var list))
            {
                list = new List<Vector3>();
                edgeNormals[key] = list;
                // ensure endpoints are in canonical order (vertex A = KeyA's source position)
                if (QuantizePosition(epA) == key.KeyA)
                    edgeEndpoints[key] = (epA, epB);
                else
                    edgeEndpoints[key] = (epB, epA);
            }
            list.Add(normal);
        }

        /// <summary>
        /// Split triangles straddling the edge at segment [tstart,tend]
        /// and cut a bevel: a floor between the two pulled-back lines plus end caps.
        /// </summary>
        private static void ApplyEdgeChip(List<Triangle> triangles,
            EdgeInfo edge, float segFrac, float bevelDepth, System.Random rng, float taperProb)
        {
            var epA = edge.EndpointA;
            var epB = edge.EndpointB;

            // segment center t-position, eligibility-band aware
            float segCenterT = Mathf.Lerp(edge.EligibleStart, edge.EligibleEnd, (float)rng.NextDouble());
            // Length cancels out, so the half-span in t is segFrac / 2. For example, segFrac 0.15
            // gives a span of ±0.075 around the centre.
            float halfSegFrac = segFrac * edge.Length / edge.Length / 2f;  // normalized t-span
            float tStart = Mathf.Max(segCenterT - halfSegFrac, edge.EligibleStart);
            float tEnd = Mathf.Min(segCenterT + halfSegFrac, edge.EligibleEnd);

            // degenerate: not enough room
            if ((tEnd - tStart) * edge.Length < bevelDepth * 2f) return;

            // bevel segment endpoints on the edge (points on the original mesh surface)
            var segStart = Vector3.Lerp(epA, epB, tStart);
            var segEnd = Vector3.Lerp(epA, epB, tEnd);

            // pull-back vectors (along each face, perpendicular to edge, pointing away from edge)
            var pullback0 = edge.PullbackFace0;
            var pullback1 = edge.PullbackFace1;

            // optionally taper one end into a pointed tip
            float depthStart = bevelDepth;
            float depthEnd = bevelDepth;
            // The taper draw is always consumed, but the end-choice draw happens only when
            // tapered.
            bool tapered = rng.NextDouble() < taperProb;
            if (tapered)
            {
                // pick which end tapers into a point
                if (rng.NextDouble() < 0.5) depthStart = 0f;
                else depthEnd = 0f;
            }

            // full-depth wall vertices (at chosen depths along each face)
            var vA0 = segStart + pullback0 * depthStart;
            var vB0 = segEnd + pullback0 * depthEnd;
            var vA1 = segStart + pullback1 * depthStart;
            var vB1 = segEnd + pullback1 * depthEnd;

            // apply the cut to both faces; a face that cannot take it would leave the bevel
            // open, so the edge is then left uncut
            var uncut = new List<Triangle>(triangles);
            if (!ApplyEdgeChipToFace(triangles, edge, tStart, tEnd, segStart, segEnd, pullback0,
                    depthStart, depthEnd, edge.NormalFace0)
                || !ApplyEdgeChipToFace(triangles, edge, tStart, tEnd, segStart, segEnd, pullback1,
                    depthStart, depthEnd, edge.NormalFace1))
            {
                triangles.Clear();
                triangles.AddRange(uncut);
                return;
            }

            // bevel floor between the pulled-back lines on both faces
            var centerNormal = (edge.NormalFace0 + edge.NormalFace1).normalized;
            var bevelUV = new Vector2(0.5f, 0.5f);
            if (tapered)
            {
                // pointed end collapses the floor into a single triangle
                if (depthStart > 0f)
                    EmitVerifiedTriangle(triangles, vA0, vB0, vA1, centerNormal, bevelUV);
                else
                    EmitVerifiedTriangle(triangles, vB0, vB1, vA0, centerNormal, bevelUV);
            }
            else
            {
                // floor quad split into two triangles
                EmitVerifiedTriangle(triangles, vA0, vB0, vB1, centerNormal, bevelUV);
                EmitVerifiedTriangle(triangles, vA0, vB1, vA1, centerNormal, bevelUV);
            }

            // flat end caps at each non-pointed end, facing the segment center
            var segMid = (segStart + segEnd) * 0.5f;
            // Each cap spans the edge point and the two wall points at a non-pointed end. A
            // pointed end has no cap because its triangle would have zero area.
            if (depthStart > 0f)
                EmitVerifiedTriangle(triangles, segStart, vA0, vA1, (segMid - segStart).normalized, bevelUV);
            if (depthEnd > 0f)
                EmitVerifiedTriangle(triangles, segEnd, vB0, vB1, (segMid - segEnd).normalized, bevelUV);
        }

        /// <summary>
        /// Split triangles on a single face that lie on the bevel edge.
        /// For each triangle with 2 vertices near the edge line, insert trimmed points
        /// on the edge and pulled-back points at the bevel depth between those 2 vertices,
        /// then fan new triangles from the far vertex.
        /// Returns false, with the face partly cut, when a triangle on the segment cannot be cut.
        /// </summary>
        private static bool ApplyEdgeChipToFace(List<Triangle> triangles, EdgeInfo edge,
            float tStart, float tEnd, Vector3 segStart, Vector3 segEnd, Vector3 pullback,
            float depthStart, float depthEnd,
            Vector3 faceNormal)
        {
            var epA = edge.EndpointA;
            var epB = edge.EndpointB;
            // This tolerance is an absolute 3 mm and does not scale with the mesh.
            float tolerance = 0.003f;  // positions within 3mm of edge line count as "on" the edge
            float maxDepth = Mathf.Max(depthStart, depthEnd);

            // Iterates backwards because the triangle at t is replaced by shards inserted at t.
            // The shards land at indices already passed, so they are never split again in this
            // call.
            for (int t = triangles.Count - 1; t >= 0; t--)
            {
                var tri = triangles[t];
                // Only triangles whose normal is within about 8° of this face (dot 0.99) are
                // considered.
                if (Vector3.Dot(tri.N0, faceNormal) < 0.99f) continue;

                // check which 2 vertices sit near the edge line
                bool v0Near = IsNearEdgeLine(tri.V0, epA, epB, tolerance);
                bool v1Near = IsNearEdgeLine(tri.V1, epA, epB, tolerance);
                bool v2Near = IsNearEdgeLine(tri.V2, epA, epB, tolerance);

                int edgeVertA = -1, edgeVertB = -1, farVertIdx = -1;
                // Exactly two vertices must lie on the edge line. Triangles touching it at one
                // vertex, or lying along it entirely, are left alone.
                if (v0Near && v1Near && !v2Near) { edgeVertA = 0; edgeVertB = 1; farVertIdx = 2; }
                else if (v1Near && v2Near && !v0Near) { edgeVertA = 1; edgeVertB = 2; farVertIdx = 0; }
                else if (v2Near && v0Near && !v1Near) { edgeVertA = 2; edgeVertB = 0; farVertIdx = 1; }
                if (farVertIdx < 0) continue;

                var vA = GetVertex(tri, edgeVertA);
                var vB = GetVertex(tri, edgeVertB);
                var vFar = GetVertex(tri, farVertIdx);
                var uvA = GetUV(tri, edgeVertA);
                var uvB = GetUV(tri, edgeVertB);
                var uvFar = GetUV(tri, farVertIdx);

                // a far vertex too close to the edge line (degenerate) leaves no room for the cut
                bool tooThin = DistPointToLine(vFar, epA, edge.Direction) < maxDepth * 2f;

                // compute t-positions of edge vertices along the edge
                float tA = ParametricOnEdge(vA, epA, epB);
                float tB = ParametricOnEdge(vB, epA, epB);
                // After the swap, vA is the edge vertex nearer EndpointA and tA <= tB.
                if (tA > tB) { Swap(ref tA, ref tB); Swap(ref vA, ref vB); Swap(ref uvA, ref uvB); }

                // trim each edge vertex to segment range if it lies inside
                float trimStart = Mathf.Max(tA, tStart);
                float trimEnd = Mathf.Min(tB, tEnd);
                if (trimStart >= trimEnd) continue;  // segment misses this triangle
                if (tooThin) return false;

                // fail if the triangle is already almost entirely inside the segment (nearly degenerate)
                float origSpan = tB - tA;
                // A triangle spanning under 1 mm of t along the edge is skipped, which also keeps
                // the divisions below finite.
                if (origSpan < QUANTIZE_GRID) continue;
                // Fails on triangles whose edge is more than 95% covered by the segment.
                if ((trimEnd - trimStart) / origSpan > 0.95f) return false;

                var trimmedStart = Vector3.Lerp(epA, epB, trimStart);
                var trimmedEnd = Vector3.Lerp(epA, epB, trimEnd);

                // depths at trimmed endpoints along segment
                float segLen = tEnd - tStart;
                // Depth is interpolated linearly across the whole segment, so a tapered bevel
                // narrows evenly. Example: depths 0.02 to 0 with the trim at mid-segment give
                // 0.01.
                float depthTrimmedStart = segLen > QUANTIZE_GRID
                    ? Mathf.Lerp(depthStart, depthEnd, (trimStart - tStart) / segLen)
                    : depthStart;
                float depthTrimmedEnd = segLen > QUANTIZE_GRID
                    ? Mathf.Lerp(depthStart, depthEnd, (trimEnd - tStart) / segLen)
                    : depthEnd;

                var pullbackedStart = trimmedStart + pullback * depthTrimmedStart;
                var pullbackedEnd = trimmedEnd + pullback * depthTrimmedEnd;

                // UVs trimmed too
                float origTA = (trimStart - tA) / origSpan;
                float origTB = (trimEnd - tA) / origSpan;
                var uvTrimmedStart = Vector2.Lerp(uvA, uvB, origTA);
                var uvTrimmedEnd = Vector2.Lerp(uvA, uvB, origTB);
                // The pulled-back points copy the edge UVs, so the cut wall reuses the texture at
                // the edge.
                var uvPulledStart = uvTrimmedStart;  // pulled-back pair shares UV with trimmed pair
                var uvPulledEnd = uvTrimmedEnd;

                // rebuild triangles
                triangles.RemoveAt(t);

                var shards = new List<Triangle>();
                // collect the outline points between the two edge vertices
                var chipQuad = new List<(Vector3 pos, Vector2 uv)>();
                chipQuad.Add((vA, uvA));  // original edge vertex
                // Outline points closer than 1 mm to their neighbour along t, or with under 1 mm
                // of depth, are omitted so no zero-area shards are fanned.
                if (trimStart > tA + QUANTIZE_GRID) chipQuad.Add((trimmedStart, uvTrimmedStart));
                if (depthTrimmedStart > QUANTIZE_GRID) chipQuad.Add((pullbackedStart, uvPulledStart));
                if (depthTrimmedEnd > QUANTIZE_GRID) chipQuad.Add((pullbackedEnd, uvPulledEnd));
                if (trimEnd < tB - QUANTIZE_GRID) chipQuad.Add((trimmedEnd, uvTrimmedEnd));
                chipQuad.Add((vB, uvB));  // original edge vertex

                for (int q = 0; q < chipQuad.Count - 1; q++)
                {
                    var a = chipQuad[q].pos;
                    var aUV = chipQuad[q].uv;
                    var b = chipQuad[q + 1].pos;
                    var bUV = chipQuad[q + 1].uv;

                    // fan triangles from far vertex so winding matches original face
                    if (Vector3.Dot(Vector3.Cross(a - vFar, b - vFar), faceNormal) > 0f)
                    {
                        shards.Add(new Triangle
                        {
                            V0 = vFar, V1 = a, V2 = b,
                            N0 = faceNormal, N1 = faceNormal, N2 = faceNormal,
                            UV0 = uvFar, UV1 = aUV, UV2 = bUV,
                            SubMesh = tri.SubMesh,
                        });
                    }
                    else
                    {
                        shards.Add(new Triangle
                        {
                            V0 = vFar, V1 = b, V2 = a,
                            N0 = faceNormal, N1 = faceNormal, N2 = faceNormal,
                            UV0 = uvFar, UV1 = bUV, UV2 = aUV,
                            SubMesh = tri.SubMesh,
                        });
                    }
                }

                // Shards go back at index t, so triangles at lower indices keep their positions
                // for the rest of the backward loop.
                triangles.InsertRange(t, shards);
            }
            return true;
        }

        /// <summary>
        /// Verify the pull-back direction points away from the edge into the face, flip if not.
        /// Uses the opposite vertex of the first triangle on this face that shares the edge.
        /// </summary>
        private static Vector3 ComputeVerifiedPullback(Vector3 faceNormal, Vector3 edgeDir,
            Vector3 edgeMid, List<Triangle> triangles, long keyA, long keyB)
        {
            // If the face normal is parallel to the edge the cross product vanishes, so world up
            // (then right) is used as the tangent instead.
            var tangent = Vector3.Cross(faceNormal, edgeDir).normalized;
            if (tangent.sqrMagnitude < QUANTIZE_GRID)
            {
                tangent = Vector3.Cross(faceNormal, Vector3.up).normalized;
                if (tangent.sqrMagnitude < QUANTIZE_GRID)
                    tangent = Vector3.Cross(faceNormal, Vector3.right).normalized;
            }

            // find a triangle on this face that shares the edge
            for (int t = 0; t < triangles.Count; t++)
            {
                var tri = triangles[t];
                if (Vector3.Dot(tri.N0, faceNormal) < 0.99f) continue;

                long k0 = QuantizePosition(tri.V0);
                long k1 = QuantizePosition(tri.V1);
                long k2 = QuantizePosition(tri.V2);

                Vector3 oppositeVert;
                // A triangle matches only if two of its quantized vertices are exactly the edge's
                // two keys. The third vertex then shows which side of the edge the face lies on.
                if (IsOnEdge(k0, keyA, keyB) && IsOnEdge(k1, keyA, keyB)) oppositeVert = tri.V2;
                else if (IsOnEdge(k1, keyA, keyB) && IsOnEdge(k2, keyA, keyB)) oppositeVert = tri.V0;
                else if (IsOnEdge(k2, keyA, keyB) && IsOnEdge(k0, keyA, keyB)) oppositeVert = tri.V1;
                else continue;

                var toOpposite = (oppositeVert - edgeMid).normalized;
                // Flips the tangent so that moving along the pull-back goes from the edge into the
                // face.
                if (Vector3.Dot(tangent, toOpposite) < 0f)
                    tangent = -tangent;

                return tangent;
            }

            // When no matching triangle exists, the tangent is returned unchecked and its sign is
            // whatever the cross product gave.
            return tangent;
        }

        /// <summary>Check tri is CCW when viewed from expectedNormal direction; swap V1/V2 if not.</summary>
        private static void EmitVerifiedTriangle(List<Triangle> triangles, Vector3 v0,
            Vector3 v1, Vector3 v2, Vector3 expectedNormal, Vector2 uv)
        {
            var fnCross = Vector3.Cross(v1 - v0, v2 - v0);
            // A cross product opposed to expectedNormal means the winding is reversed, so V1 and
            // V2 are swapped to face the requested way.
            if (Vector3.Dot(fnCross, expectedNormal) < 0f)
            {
                triangles.Add(new Triangle
                {
                    V0 = v0, V1 = v2, V2 = v1,
                    N0 = expectedNormal, N1 = expectedNormal, N2 = expectedNormal,
                    UV0 = uv, UV1 = uv, UV2 = uv,
                });
            }
            else
            {
                triangles.Add(new Triangle
                {
                    V0 = v0, V1 = v1, V2 = v2,
                    N0 = expectedNormal, N1 = expectedNormal, N2 = expectedNormal,
                    UV0 = uv, UV1 = uv, UV2 = uv,
                });
            }
        }

        /// <summary>Check quantized vertex key is an endpoint of the edge.</summary>
        private static bool IsOnEdge(long vertKey, long edgeKeyA, long edgeKeyB)
        {
            return vertKey == edgeKeyA || vertKey == edgeKeyB;
        }

        /// <summary>Check if a point lies within tolerance distance of the edge segment.
        /// Only counts points within the segment t-range [0,1].</summary>
        private static bool IsNearEdgeLine(Vector3 point, Vector3 A, Vector3 B, float tolerance)
        {
            var dir = B - A;
            float len2 = dir.sqrMagnitude;
            // Edges shorter than 1 cm (squared length under 0.0001) never count as near.
            if (len2 < 0.0001f) return false;

            float t = Vector3.Dot(point - A, dir) / len2;
            // Allows 1% of the edge length past either endpoint so that vertices sitting exactly
            // on an endpoint are not lost to rounding.
            if (t < -0.01f || t > 1.01f) return false;  // slightly loose t-range for floating point

            var proj = A + dir * Mathf.Clamp01(t);
            return Vector3.Distance(point, proj) < tolerance;
        }

        /// <summary>Compute parametric position t in [0,1] of a point along the edge.</summary>
        private static float ParametricOnEdge(Vector3 point, Vector3 A, Vector3 B)
        {
            var dir = B - A;
            float len2 = dir.sqrMagnitude;
            if (len2 < 0.0001f) return 0f;
            return Mathf.Clamp01(Vector3.Dot(point - A, dir) / len2);
        }

        /// <summary>Distance from a point to a line.</summary>
        private static float DistPointToLine(Vector3 point, Vector3 lineOrigin, Vector3 lineDir)
        {
            var toPoint = point - lineOrigin;
            // This assumes lineDir is unit length; edge.Direction is normalized.
            float t = Vector3.Dot(toPoint, lineDir);
            var closest = lineOrigin + lineDir * t;
            return Vector3.Distance(point, closest);
        }

        /// <summary>Get vertex by index (0/1/2).</summary>
        private static Vector3 GetVertex(Triangle tri, int idx)
        {
            switch (idx)
            {
                case 0: return tri.V0;
                case 1: return tri.V1;
                default: return tri.V2;
            }
        }

        /// <summary>Get UV by index (0/1/2).</summary>
        private static Vector2 GetUV(Triangle tri, int idx)
        {
            switch (idx)
            {
                case 0: return tri.UV0;
                case 1: return tri.UV1;
                default: return tri.UV2;
            }
        }

        /// <summary>Swap two values in place.</summary>
        private static void Swap<T>(ref T a, ref T b)
        {
            var tmp = a; a = b; b = tmp;
        }

        /// <summary>
        /// Cut off the corner at cornerKey on every triangle touching it, then cap the
        /// opening with a polygon patch facing the corner.
        /// </summary>
        private static void ApplyChipToCorner(List<Triangle> triangles, Vector3 cornerPos,
            float chipSize, long cornerKey, Vector3[] srcVerts)
        {
            var chipPoints = new List<ChipPoint>();

            // Iterates backwards so the two replacement triangles inserted at t and t + 1 are not
            // revisited.
            for (int t = triangles.Count - 1; t >= 0; t--)
            {
                var tri = triangles[t];
                int cornerIdx = -1;
                if (QuantizePosition(tri.V0) == cornerKey) cornerIdx = 0;
                else if (QuantizePosition(tri.V1) == cornerKey) cornerIdx = 1;
                else if (QuantizePosition(tri.V2) == cornerKey) cornerIdx = 2;
                if (cornerIdx < 0) continue;

                GetCornerFirst(tri, cornerIdx, out var vc, out var va, out var vb,
                    out var nc, out var na, out var nb, out var uvc, out var uva, out var uvb);

                float lenA = Vector3.Distance(vc, va);
                float lenB = Vector3.Distance(vc, vb);
                // Example: chipSize 0.1 cuts 10% along an edge of length 1, but it would cut 91%
                // along an edge of 0.11, which the next check rejects.
                float fracA = Mathf.Clamp01(chipSize / lenA);
                float fracB = Mathf.Clamp01(chipSize / lenB);

                // chip would eat almost the whole triangle
                if (fracA > 0.9f || fracB > 0.9f) continue;

                var cutA = Vector3.Lerp(vc, va, fracA);
                var cutB = Vector3.Lerp(vc, vb, fracB);
                var uvCutA = Vector2.Lerp(uvc, uva, fracA);
                var uvCutB = Vector2.Lerp(uvc, uvb, fracB);
                var n = tri.N0;

                // replace the triangle with the quad (cutA, va, vb, cutB) split in two
                triangles.RemoveAt(t);
                triangles.Insert(t, new Triangle
                {
                    V0 = cutA, V1 = va, V2 = vb,
                    N0 = n, N1 = n, N2 = n,
                    UV0 = uvCutA, UV1 = uva, UV2 = uvb,
                    SubMesh = tri.SubMesh,
                });
                triangles.Insert(t + 1, new Triangle
                {
                    V0 = cutA, V1 = vb, V2 = cutB,
                    N0 = n, N1 = n, N2 = n,
                    UV0 = uvCutA, UV1 = uvb, UV2 = uvCutB,
                    SubMesh = tri.SubMesh,
                });

                // Neighbouring triangles produce the same cut points on their shared edges, which
                // is why the points are deduplicated before capping.
                chipPoints.Add(new ChipPoint { Position = cutA, UV = uvCutA });
                chipPoints.Add(new ChipPoint { Position = cutB, UV = uvCutB });
            }

            if (chipPoints.Count < 3) return;

            // patch normal points from the cut centroid toward the removed corner
            var center = Vector3.zero;
            for (int i = 0; i < chipPoints.Count; i++)
                center += chipPoints[i].Position;
            center /= chipPoints.Count;
            // The normal points from the cut ring toward the removed corner, so the cap faces
            // outward.
            var patchNormal = (cornerPos - center).normalized;

            var unique = DeduplicateChipPoints(chipPoints);
            if (unique.Count < 3) return;

            // After the angular sort, the cap is a fan from the first point. This covers the
            // opening as long as the ring is convex around the centre.
            OrderByAngle(unique, center, patchNormal);
            for (int i = 1; i < unique.Count - 1; i++)
            {
                triangles.Add(new Triangle
                {
                    V0 = unique[0].Position, V1 = unique[i].Position, V2 = unique[i + 1].Position,
                    N0 = patchNormal, N1 = patchNormal, N2 = patchNormal,
                    UV0 = unique[0].UV, UV1 = unique[i].UV, UV2 = unique[i + 1].UV,
                });
            }
        }

        /// <summary>Return the triangle's data rotated so the corner vertex comes first.</summary>
        private static void GetCornerFirst(Triangle tri, int cornerIdx,
            out Vector3 vc, out Vector3 va, out Vector3 vb,
            out Vector3 nc, out Vector3 na, out Vector3 nb,
            out Vector2 uvc, out Vector2 uva, out Vector2 uvb)
        {
            switch (cornerIdx)
            {
                case 0:
                    vc = tri.V0; va = tri.V1; vb = tri.V2;
                    nc = tri.N0; na = tri.N1; nb = tri.N2;
                    uvc = tri.UV0; uva = tri.UV1; uvb = tri.UV2;
                    return;
                case 1:
                    vc = tri.V1; va = tri.V2; vb = tri.V0;
                    nc = tri.N1; na = tri.N2; nb = tri.N0;
                    uvc = tri.UV1; uva = tri.UV2; uvb = tri.UV0;
                    return;
                default:
                    vc = tri.V2; va = tri.V0; vb = tri.V1;
                    nc = tri.N2; na = tri.N0; nb = tri.N1;
                    uvc = tri.UV2; uva = tri.UV0; uvb = tri.UV1;
                    return;
            }
        }

        /// <summary>Drop chip points that lie within 2mm of an earlier one.</summary>
        private static List<ChipPoint> DeduplicateChipPoints(List<ChipPoint> points)
        {
            var result = new List<ChipPoint>();
            for (int i = 0; i < points.Count; i++)
            {
                bool isDup = false;
                for (int j = 0; j < result.Count; j++)
                {
                    // 2 mm is two grid steps, which is wide enough to merge the coinciding cut
                    // points from adjacent triangles.
                    if (Vector3.Distance(points[i].Position, result[j].Position) < 0.002f)
                    {
                        isDup = true;
                        break;
                    }
                }
                if (!isDup) result.Add(points[i]);
            }
            return result;
        }

        /// <summary>Sort points by angle around center in the plane perpendicular to normal.</summary>
        private static void OrderByAngle(List<ChipPoint> points, Vector3 center, Vector3 normal)
        {
            var refDir = (points[0].Position - center).normalized;
            var tangent = Vector3.Cross(normal, refDir).normalized;
            // If normal and refDir are parallel, the in-plane axes are rebuilt from world up (then
            // right).
            if (tangent.sqrMagnitude < QUANTIZE_GRID)
            {
                tangent = Vector3.Cross(normal, Vector3.up).normalized;
                if (tangent.sqrMagnitude < QUANTIZE_GRID)
                    tangent = Vector3.Cross(normal, Vector3.right).normalized;
                refDir = Vector3.Cross(tangent, normal).normalized;
            }

            points.Sort((a, b) =>
            {
                var da = a.Position - center;
                var db = b.Position - center;
                // Atan2 yields angles in -π..π, so the points are sorted once around the centre,
                // starting opposite refDir.
                float angleA = Mathf.Atan2(Vector3.Dot(da, tangent), Vector3.Dot(da, refDir));
                float angleB = Mathf.Atan2(Vector3.Dot(db, tangent), Vector3.Dot(db, refDir));
                return angleA.CompareTo(angleB);
            });
        }

        /// <summary>Count normals among the given vertices that differ (dot &lt;= 0.99).</summary>
        private static int CountDistinctNormals(Vector3[] normals, List<int> indices)
        {
            var distinct = new List<Vector3>();
            for (int i = 0; i < indices.Count; i++)
            {
                var n = normals[indices[i]];
                bool isDup = false;
                for (int j = 0; j < distinct.Count; j++)
                {
                    // A dot product above 0.99 (within about 8°) counts as the same normal. This
                    // threshold matches the edge detector.
                    if (Vector3.Dot(n, distinct[j]) > 0.99f)
                    {
                        isDup = true;
                        break;
                    }
                }
                if (!isDup) distinct.Add(n);
            }
            return distinct.Count;
        }

        /// <summary>Average length of all triangle edges; 1 for a mesh without triangles.</summary>
        private static float ComputeAverageEdgeLength(Vector3[] verts, int[] tris)
        {
            float total = 0f;
            int count = 0;
            for (int i = 0; i < tris.Length; i += 3)
            {
                total += Vector3.Distance(verts[tris[i]], verts[tris[i + 1]]);
                total += Vector3.Distance(verts[tris[i + 1]], verts[tris[i + 2]]);
                total += Vector3.Distance(verts[tris[i + 2]], verts[tris[i]]);
                count += 3;
            }
            // An empty mesh returns 1 so that chip sizes stay finite.
            if (count <= 0) return 1f;
            return total / count;
        }

        /// <summary>Pack a position snapped to the 1mm grid into a 64-bit key (21 bits per axis).</summary>
        private static long QuantizePosition(Vector3 pos)
        {
            // RoundToInt snaps to the nearest millimetre. Positions within about 0.5 mm of the
            // same grid point share a key, while two nearly equal values on either side of a
            // half-step can still get different keys.
            long x = Mathf.RoundToInt(pos.x / QUANTIZE_GRID);
            long y = Mathf.RoundToInt(pos.y / QUANTIZE_GRID);
            long z = Mathf.RoundToInt(pos.z / QUANTIZE_GRID);
            // Each axis keeps only its low 21 bits, so keys repeat every 2^21 grid steps (about
            // 2097 m). The mask also keeps a negative step count's low bits, so x = -0.001 packs
            // as 0x1FFFFF.
            return ((x & 0x1FFFFF) << 42) | ((y & 0x1FFFFF) << 21) | (z & 0x1FFFFF);
        }

        /// <summary>Fisher-Yates shuffle in place.</summary>
        private static void Shuffle<T>(List<T> list, System.Random rng)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                // Next(i + 1) can return i itself, which Fisher-Yates needs so that every
                // permutation is equally likely.
                int j = rng.Next(i + 1);
                var tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
        }

        /// <summary>Quantized undirected-edge key: OrderBy(KeyA,KeyB), used for normal counting.</summary>
        private struct EdgeKey : IEquatable<EdgeKey>
        {
            public long KeyA;
            public long KeyB;

            public EdgeKey(long a, long b)
            {
                // Ordering the keys makes the edge undirected, so the two faces, which traverse a
                // shared edge in opposite directions, map to one key.
                if (a <= b) { KeyA = a; KeyB = b; }
                else { KeyA = b; KeyB = a; }
            }

            public bool Equals(EdgeKey other) => KeyA == other.KeyA && KeyB == other.KeyB;
            public override bool Equals(object obj) => obj is EdgeKey o && Equals(o);
            public override int GetHashCode() { unchecked { return KeyA.GetHashCode() ^ (KeyB.GetHashCode() * 397); } }
        }

        private struct ChipPoint
        {
            public Vector3 Position;
            public Vector2 UV;
        }

        private struct CornerInfo
        {
            public Vector3 Position;
            public List<int> VertexIndices;
            public long Key;
        }

        /// <summary>Edge metadata: endpoints, normals, eligibility band, pullback vectors along each face.</summary>
        private struct EdgeInfo
        {
            public EdgeKey Key;
            public Vector3 EndpointA;
            public Vector3 EndpointB;
            public float Length;
            public Vector3 Direction;
            public Vector3 NormalFace0;
            public Vector3 NormalFace1;
            public float EligibleStart;   // earliest t-position allowed for bevel center
            public float EligibleEnd;      // latest t-position allowed for bevel center
            public Vector3 PullbackFace0;  // pull-back direction along face 0
            public Vector3 PullbackFace1;  // pull-back direction along face 1
        }

        private struct Triangle
        {
            public Vector3 V0, V1, V2;
            public Vector3 N0, N1, N2;
            public Vector2 UV0, UV1, UV2;
            public int SubMesh;            // cut faces added by chips and bevels stay in submesh 0
        }
    }
}
