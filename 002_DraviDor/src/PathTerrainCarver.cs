/*
 * Lowers a grid terrain mesh into a flat-floored trench with blended shoulders along the spline on
 * the same GameObject. ComputeCarve samples the spline into points with horizontal perpendiculars,
 * offsets them into four XZ boundary polylines, and marks the grid cells near the path. It then
 * hands everything to GridMeshSplitter.SplitAlongPolylines and reshapes the vertices it returns by
 * their perpendicular distance to the nearest sample. ApplyCarvedMesh installs the result on the
 * MeshFilter and MeshCollider and keeps the first mesh it replaced in originalMesh. Restore, and
 * the OnDisable and OnDestroy hooks, swap that mesh back.
 */
using System.Diagnostics;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

namespace DraviDor
{
    /// <summary>
    /// Carves a flat-floored trench into a grid terrain mesh along the path of a
    /// SplineContainer. It samples the spline at regular intervals to build inner trench
    /// boundary polylines (floor edges) and outer boundary polylines (shoulder edges),
    /// splits triangles that cross any boundary, lowers vertices to the trench floor and
    /// blends the shoulders, then returns the result as a new mesh.
    /// </summary>
    [RequireComponent(typeof(SplineContainer))]
    [AddComponentMenu("DraviDor/Path Terrain Carver")]
    public class PathTerrainCarver : MonoBehaviour
    {
        /// <summary>
        /// One spline sample in world space: the point on the spline, plus a unit tangent and a
        /// unit perpendicular that both have zero Y, so offsets along the perpendicular stay
        /// horizontal.
        /// </summary>
        private struct PathSample
        {
            public Vector3 position;
            public Vector3 tangent;
            public Vector3 perpendicular;
        }

        /// <summary>
        /// Lower bound on spline subdivisions, so short splines or coarse grids still get at least
        /// 21 samples (indices 0 to 20).
        /// </summary>
        private const int MIN_SPLINE_SAMPLES = 20;

        [Header("Target")]
        [Tooltip("MeshFilter of the terrain mesh to carve")]
        [SerializeField] MeshFilter targetMesh;

        // Original mesh saved for restore
        [SerializeField, HideInInspector] Mesh originalMesh;

        /// <summary>
        /// Measured down from the Y of the nearest spline sample, not from the terrain surface.
        /// </summary>
        [Header("Carve Profile")]
        [Tooltip("Depth below spline surface to carve (meters)")]
        [SerializeField] float roadbaseDepth = 0.15f;

        /// <summary>
        /// Full floor width; halfWidth = pathWidth / 2 goes to each side of the spline.
        /// </summary>
        [Tooltip("Width of the flat trench floor (meters)")]
        [SerializeField] float pathWidth = 1.5f;

        /// <summary>
        /// Added outside the floor on each side, so the carve reaches halfWidth + shoulderWidth
        /// from the spline.
        /// </summary>
        [Tooltip("Blend zone width on each side (meters)")]
        [SerializeField] float shoulderWidth = 0.8f;

        /// <summary>
        /// Evaluated with 0 at the floor edge and 1 at the outer shoulder edge. An output of 0
        /// gives floor height and 1 keeps the terrain height.
        /// </summary>
        [Tooltip("Shoulder blend profile curve")]
        [SerializeField] AnimationCurve shoulderCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

        /// <summary>
        /// Applied to both floor and shoulder heights through Mathf.Min against the vertex's
        /// current Y.
        /// </summary>
        [Tooltip("Only lower vertices, never raise (safer for overlapping paths)")]
        [SerializeField] bool cutOnly = true;

        /// <summary>
        /// Zero skips the smoothing block entirely.
        /// </summary>
        [Tooltip("Laplacian smoothing passes on shoulder vertices to remove ridges from sample boundaries")]
        [SerializeField, Range(0, 10)] int shoulderSmoothing = 2;

        /// <summary>
        /// True only when a mesh is assigned and it is not the remembered original. Before the
        /// first ApplyCarvedMesh, originalMesh is null, so this reads false.
        /// </summary>
        public bool IsCarved
        {
            get
            {
                if (originalMesh == null || targetMesh == null)
                    return false;
                return targetMesh.sharedMesh != null && targetMesh.sharedMesh != originalMesh;
            }
        }
        /// <summary>
        /// Vertex and triangle growth reported by the splitter on the last ComputeCarve; Restore
        /// resets both to 0.
        /// </summary>
        public int AddedVertices { get; private set; }
        public int AddedTriangles { get; private set; }
        /// <summary>
        /// Wall-clock seconds spent in the last successful ComputeCarve.
        /// </summary>
        public float LastCarveTime { get; private set; }

        // ────────────── Public API ──────────────

        /// <summary>
        /// Run the full carve algorithm and return the carved Mesh without applying it to
        /// targetMesh. Call <see cref="ApplyCarvedMesh"/> to commit the result.
        /// </summary>
        public Mesh ComputeCarve()
        {
            // Each early exit returns null and leaves the statistics from the previous carve
            // untouched.
            if (targetMesh == null)
            {
                return null;
            }

            var container = GetComponent<SplineContainer>();
            // A spline needs at least two knots to have length and tangents.
            if (container == null || container.Spline == null || container.Spline.Count < 2)
            {
                return null;
            }

            // Carving always starts from the remembered original once one exists, so repeated
            // carves replace each other instead of deepening the trench.
            var original = originalMesh != null ? originalMesh : targetMesh.sharedMesh;
            if (original == null)
            {
                return null;
            }

            var sw = Stopwatch.StartNew();

            // Instantiate copies the mesh asset, so the original's data is never edited.
            var mesh = Instantiate(original);
            mesh.name = original.name + "_carved";

            var vertices = mesh.vertices;
            var normals = mesh.normals;
            var uvs = mesh.uv;
            var triangles = mesh.GetTriangles(0);

            int vertexCount = vertices.Length;
            // The mesh is treated as a square grid of gridSize × gridSize vertices. For example,
            // 4225 vertices gives gridSize 65.
            int gridSize = Mathf.RoundToInt(Mathf.Sqrt(vertexCount));

            // A non-square count is rounded, e.g. 4200 vertices → sqrt ≈ 64.8 → 65, and processing
            // continues with that value.
            if (gridSize * gridSize != vertexCount)
            {
                UnityEngine.Debug.LogWarning($"[PathTerrainCarver] Mesh has {vertexCount} vertices, not a square grid. Proceeding with approximate grid size {gridSize}.");
            }

            var localToWorld = targetMesh.transform.localToWorldMatrix;
            var worldToLocal = targetMesh.transform.worldToLocalMatrix;
            var bounds = mesh.bounds;
            // Cell spacing in local units, from bounds spanning gridSize - 1 cells. For example,
            // bounds 64 wide at gridSize 65 give 1.0.
            var cellSizeX = bounds.size.x / Mathf.Max(1, gridSize - 1);
            var cellSizeZ = bounds.size.z / Mathf.Max(1, gridSize - 1);
            // The larger spacing is used so the sample step and cell reach are sized for the
            // coarser axis.
            var cellSize = Mathf.Max(cellSizeX, cellSizeZ);

            float splineLength = container.CalculateLength();
            // Two samples per cell. For example, a 30 m spline with 1 m cells gives ceil(30 / 0.5)
            // = 60 subdivisions, which exceeds the minimum of 20, so 61 samples are taken.
            float sampleStep = cellSize * 0.5f;
            int splineSamples = Mathf.Max(MIN_SPLINE_SAMPLES, Mathf.CeilToInt(splineLength / sampleStep));

            var pathSamples = new List<PathSample>(splineSamples + 1);
            for (int i = 0; i <= splineSamples; i++)
            {
                // t runs over 0..1 inclusive, so both spline ends are sampled.
                float t = (float)i / splineSamples;
                var pos = container.EvaluatePosition(t);
                // This tangent comes from the spline in its own local space, so it is rotated into
                // world space before use.
                float3 tangent = SplineUtility.EvaluateTangent(container.Spline, t);
                var worldTangent = transform.TransformDirection((Vector3)tangent).normalized;

                // Horizontal tangent so the offset boundary lines stay parallel in XZ.
                Vector3 tangentH = new Vector3(worldTangent.x, 0f, worldTangent.z).normalized;
                // A vertical or zero tangent collapses to near-zero after the Y is dropped.
                // Falling back to +Z keeps the perpendicular defined.
                if (tangentH.sqrMagnitude < 0.001f)
                {
                    tangentH = Vector3.forward;
                }

                // Rotates the horizontal tangent 90° about Y. For example, tangent (0,0,1) gives
                // perpendicular (-1,0,0).
                var perpendicular = new Vector3(-tangentH.z, 0f, tangentH.x);
                pathSamples.Add(new PathSample
                {
                    position = pos,
                    tangent = tangentH,
                    perpendicular = perpendicular,
                });
            }

            float halfWidth = pathWidth * 0.5f;
            float outerWidth = halfWidth + shoulderWidth;

            // Inner boundary polylines mark the edges of the flat trench floor, outer boundary
            // polylines mark the outer edges of the shoulders. Triangles crossing them are split.
            var innerLeft = new List<Vector2>(pathSamples.Count);
            // All four lists are parallel to pathSamples, one point per sample, and store world X
            // in x and world Z in y.
            var innerRight = new List<Vector2>(pathSamples.Count);
            var outerLeft = new List<Vector2>(pathSamples.Count);
            var outerRight = new List<Vector2>(pathSamples.Count);
            for (int i = 0; i < pathSamples.Count; i++)
            {
                var s = pathSamples[i];
                // Boundaries are flattened to XZ, so they ignore the spline's height.
                var pL = s.position - s.perpendicular * halfWidth; // inner left
                var pR = s.position + s.perpendicular * halfWidth;  // inner right
                var pLo = s.position - s.perpendicular * outerWidth; // outer left
                var pRo = s.position + s.perpendicular * outerWidth; // outer right

                innerLeft.Add(new Vector2(pL.x, pL.z));
                innerRight.Add(new Vector2(pR.x, pR.z));
                outerLeft.Add(new Vector2(pLo.x, pLo.z));
                outerRight.Add(new Vector2(pRo.x, pRo.z));
            }

            // Order here is inner left, inner right, outer left, outer right, as passed to the
            // splitter.
            var boundaries = new[] { innerLeft, innerRight, outerLeft, outerRight };

            // Grid cells close enough to the path to be split, keyed by cell indices. A cell (x,
            // z) is the quad between vertex columns x..x+1 and rows z..z+1.
            var cutQuads = new HashSet<long>();
            // Reach in cells around each sample, applied to both axes. For example, outerWidth
            // 1.55 with cellSize 1 gives ceil(1.55) + 1 = 3 cells each way.
            float cutReachX = Mathf.Ceil(outerWidth / cellSize) + 1;
            for (int i = 0; i < pathSamples.Count; i++)
            {
                // Converts the sample into the mesh's local space so it can be mapped onto grid
                // coordinates from the local bounds.
                var local = worldToLocal.MultiplyPoint3x4(pathSamples[i].position);
                float gx = (local.x - bounds.min.x) / cellSizeX;
                float gz = (local.z - bounds.min.z) / cellSizeZ;

                int x0 = Mathf.Max(0, Mathf.FloorToInt(gx - cutReachX));
                // The upper clamp is gridSize - 2 because the last quad starts one column before
                // the last vertex.
                int x1 = Mathf.Min(gridSize - 2, Mathf.CeilToInt(gx + cutReachX));
                int z0 = Mathf.Max(0, Mathf.FloorToInt(gz - cutReachX));
                int z1 = Mathf.Min(gridSize - 2, Mathf.CeilToInt(gz + cutReachX));
                for (int z = z0; z <= z1; z++)
                {
                    for (int x = x0; x <= x1; x++)
                    {
                        // Packs z into the upper bits and x into the low 16 bits, which keeps keys
                        // distinct while x stays below 65536.
                        cutQuads.Add(((long)z << 16) | x);
                    }
                }
            }

            // Everything below uses the vertices, normals, UVs and indices returned here instead
            // of the original arrays. Vertex indices follow the returned vertex list.
            var split = GridMeshSplitter.SplitAlongPolylines(vertices, normals, uvs, triangles, gridSize, localToWorld, boundaries, cutQuads);

            AddedVertices = split.AddedVertexCount;
            AddedTriangles = split.FinalTriCount - split.OriginalTriCount;

            var newVertices = split.Vertices;
            int newVertexCount = newVertices.Count;
            // Vertices outside the carve keep alpha 0, which ends up as a red channel of 0 in the
            // vertex colors.
            var shoulderAlpha = new float[newVertexCount];
            for (int i = 0; i < newVertexCount; i++)
            {
                // newVertices are in mesh-local space. Despite its name, localPos holds the
                // world-space position.
                var localPos = localToWorld.MultiplyPoint3x4(newVertices[i]);
                var worldXZ = new Vector2(localPos.x, localPos.z);

                // Find nearest path sample in XZ
                float minDistSq = float.MaxValue;
                int nearestIdx = 0;
                // Brute-force nearest sample in XZ, costing one pass over every sample for each
                // vertex.
                for (int j = 0; j < pathSamples.Count; j++)
                {
                    var sampleXZ = new Vector2(pathSamples[j].position.x, pathSamples[j].position.z);
                    float distSq = (worldXZ - sampleXZ).sqrMagnitude;
                    if (distSq < minDistSq)
                    {
                        minDistSq = distSq;
                        nearestIdx = j;
                    }
                }

                // A vertex farther than outerWidth from every sample is left untouched, including
                // its alpha.
                if (minDistSq > (outerWidth * outerWidth))
                    continue; // Too far away

                var sample = pathSamples[nearestIdx];
                var toVertex = worldXZ - new Vector2(sample.position.x, sample.position.z);
                var perpXZ = new Vector2(sample.perpendicular.x, sample.perpendicular.z);
                // Distance is measured only along the nearest sample's perpendicular, so any
                // offset along the tangent does not count. The sign gives the side, but only its
                // magnitude is used.
                float signedPerp = Vector2.Dot(toVertex, perpXZ);
                float absPerp = Mathf.Abs(signedPerp);

                if (absPerp > outerWidth)
                    continue; // Beyond shoulder

                // Floor height in world Y. For example, sample Y 10 with depth 0.15 gives 9.85.
                float trenchTopY = sample.position.y - roadbaseDepth;
                float vertexY = localPos.y;

                // For example, with cutOnly, a floor vertex at 10.3 drops to 9.85, while one
                // already at 9.6 stays at 9.6.
                if (absPerp <= halfWidth)
                {
                    // Flat trench floor - flatten to uniform depth
                    float targetY = cutOnly ? Mathf.Min(vertexY, trenchTopY) : trenchTopY;
                    var flatLocal = new Vector3(localPos.x, targetY, localPos.z);
                    // Only Y is changed before mapping back to local space, so the vertex keeps
                    // its XZ position.
                    newVertices[i] = worldToLocal.MultiplyPoint3x4(flatLocal);
                }
                else
                {
                    // Shoulder blend zone - apply the profile curve
                    float t = (absPerp - halfWidth) / shoulderWidth;
                    float curveT = shoulderCurve.Evaluate(t);
                    // Continuing the example, the default ease curve gives 0.5, and lerp(9.85,
                    // 10.3, 0.5) = 10.075.
                    float blendedY = Mathf.Lerp(trenchTopY, vertexY, curveT);
                    if (cutOnly)
                    {
                        blendedY = Mathf.Min(vertexY, blendedY);
                    }
                    var blendLocal = new Vector3(localPos.x, blendedY, localPos.z);
                    newVertices[i] = worldToLocal.MultiplyPoint3x4(blendLocal);
                }

                // Falls linearly from 1 on the spline to 0 at outerWidth, and is written for floor
                // and shoulder vertices alike. For example, absPerp 1.15 / 1.55 ≈ 0.26.
                shoulderAlpha[i] = 1f - (absPerp / outerWidth);
            }

            if (shoulderSmoothing > 0)
            {
                // Selects vertices from 0.9 × halfWidth outward, so vertices just inside the floor
                // edge are also smoothed. The search uses the same nearest-sample test as above,
                // on the already moved vertices, whose XZ is unchanged.
                var shoulderVertIndices = new HashSet<int>();
                for (int i = 0; i < newVertexCount; i++)
                {
                    var localPos = localToWorld.MultiplyPoint3x4(newVertices[i]);
                    var worldXZ = new Vector2(localPos.x, localPos.z);

                    float minDist = float.MaxValue;
                    int nearest = 0;
                    for (int j = 0; j < pathSamples.Count; j++)
                    {
                        var s = new Vector2(pathSamples[j].position.x, pathSamples[j].position.z);
                        float d = (worldXZ - s).sqrMagnitude;
                        if (d < minDist)
                        {
                            minDist = d;
                            nearest = j;
                        }
                    }
                    if (minDist > outerWidth * outerWidth) continue;

                    var smp = pathSamples[nearest];
                    var toVtx = worldXZ - new Vector2(smp.position.x, smp.position.z);
                    var perpXZ = new Vector2(smp.perpendicular.x, smp.perpendicular.z);
                    float absPerp = Mathf.Abs(Vector2.Dot(toVtx, perpXZ));
                    if (absPerp > halfWidth * 0.9f && absPerp <= outerWidth * 1.05f)
                        shoulderVertIndices.Add(i);
                }

                if (shoulderVertIndices.Count > 0)
                {
                    var indices = split.Indices;
                    // Adjacency comes from triangle edges in the split index list. Vertices used
                    // by no triangle keep a null list and are skipped during smoothing.
                    var neighbors = new List<int>[newVertexCount];
                    for (int i = 0; i < indices.Count; i += 3)
                    {
                        int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                        AddNeighbor(ref neighbors, a, b);
                        AddNeighbor(ref neighbors, a, c);
                        AddNeighbor(ref neighbors, b, c);
                    }

                    for (int pass = 0; pass < shoulderSmoothing; pass++)
                    {
                        // Each pass reads only the previous pass's heights and writes into tmpY,
                        // so the order of the set does not change the result.
                        var tmpY = new float[newVertexCount];
                        for (int i = 0; i < newVertexCount; i++) tmpY[i] = newVertices[i].y;
                        foreach (int vIdx in shoulderVertIndices)
                        {
                            if (neighbors[vIdx] == null || neighbors[vIdx].Count == 0) continue;
                            // The vertex's own height counts alongside its neighbors. For example,
                            // 9.9 with neighbors 9.85, 10.0 and 10.1 becomes 39.85 / 4 ≈ 9.96.
                            float sum = newVertices[vIdx].y;
                            int count = 1;
                            foreach (int nIdx in neighbors[vIdx])
                            {
                                sum += newVertices[nIdx].y;
                                count++;
                            }
                            tmpY[vIdx] = sum / count;
                        }
                        // Copies the smoothed heights back; vertices outside the set get their
                        // unchanged value.
                        for (int i = 0; i < newVertexCount; i++)
                        {
                            var v = newVertices[i];
                            v.y = tmpY[i];
                            newVertices[i] = v;
                        }
                    }
                }
            }

            var newAlpha = new Color[newVertexCount];
            for (int i = 0; i < newVertexCount; i++)
            {
                // The blend factor goes into the red channel, with alpha fixed at 1.
                newAlpha[i] = new Color(shoulderAlpha[i], 0, 0, 1);
            }

            mesh.SetVertices(newVertices);
            mesh.SetNormals(split.Normals);
            mesh.SetUVs(0, split.UVs);
            mesh.SetColors(newAlpha);
            // The split triangles replace submesh 0 only.
            mesh.SetTriangles(split.Indices, 0);

            // Remaining submeshes are copied unchanged from the original, using its indices.
            for (int s = 1; s < original.subMeshCount; s++)
            {
                mesh.SetTriangles(original.GetTriangles(s), s);
            }
            // Normals are rebuilt from the new geometry, replacing the normals set above. Bounds
            // must be recomputed because vertex heights changed.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            sw.Stop();

            LastCarveTime = (float)sw.Elapsed.TotalSeconds;
            return mesh;
        }

        /// <summary>
        /// Apply a carved mesh to the target MeshFilter and its MeshCollider, remembering
        /// the original mesh for restore.
        /// </summary>
        public void ApplyCarvedMesh(Mesh carved)
        {
            // With no carved mesh or no target, nothing is recorded or replaced.
            if (carved == null || targetMesh == null)
                return;
            // Only the first apply records the original. The order matters: once it is set here,
            // IsCarved compares against it, and on a first apply it reads false, so nothing is
            // destroyed.
            if (originalMesh == null)
            {
                originalMesh = targetMesh.sharedMesh;
            }
            // A carve applied earlier is a copy made here, so it is freed once replaced.
            if (IsCarved && targetMesh.sharedMesh != carved)
                DestroyImmediate(targetMesh.sharedMesh);
            targetMesh.sharedMesh = carved;

            // A MeshCollider on the same object is kept in sync so physics matches the visible
            // terrain.
            var collider = targetMesh.GetComponent<MeshCollider>();
            if (collider != null)
            {
                collider.sharedMesh = carved;
            }
        }

        /// <summary>
        /// Restore the target MeshFilter and its MeshCollider to the original mesh.
        /// </summary>
        public void Restore()
        {
            if (originalMesh == null || targetMesh == null)
                return;
            // Only a non-original mesh is destroyed, so the remembered original asset is never
            // freed here.
            if (IsCarved)
                DestroyImmediate(targetMesh.sharedMesh);
            // originalMesh stays set afterwards, so a later ComputeCarve still starts from it.
            targetMesh.sharedMesh = originalMesh;

            var collider = targetMesh.GetComponent<MeshCollider>();

            if (collider != null)
            {
                collider.sharedMesh = originalMesh;
            }

            AddedVertices = 0;
            AddedTriangles = 0;
            LastCarveTime = 0f;
        }

        public bool IsSplineValid()
        {
            var container = GetComponent<SplineContainer>();
            return container != null && container.Spline != null && container.Spline.Count >= 2;
        }

        public bool HasTarget()
        {
            return targetMesh != null && targetMesh.sharedMesh != null;
        }

        /// <summary>
        /// Combines the target's instance ID and the numeric profile settings with the 17/31
        /// multiply-add pattern. Overflow wraps because of unchecked. The spline shape and
        /// shoulderCurve are not part of the hash.
        /// </summary>
        public int ComputeCarveHash()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + (targetMesh != null ? targetMesh.GetInstanceID() : 0);
                hash = hash * 31 + roadbaseDepth.GetHashCode();
                hash = hash * 31 + pathWidth.GetHashCode();
                hash = hash * 31 + shoulderWidth.GetHashCode();
                hash = hash * 31 + cutOnly.GetHashCode();
                hash = hash * 31 + shoulderSmoothing;
                return hash;
            }
        }

        // ────────────── Auto-restore safety net ──────────────

        // Restore the original mesh when the component goes away while a transient (DontSave) carved mesh is applied.
        void OnDisable()
        {
            // Restores only when the assigned mesh carries HideFlags.DontSave. A carved mesh
            // without that flag stays assigned when the component is disabled.
            if (targetMesh == null || targetMesh.sharedMesh == null)
                return;

            // Only restore if the current mesh is a transient mesh
            if ((targetMesh.sharedMesh.hideFlags & (HideFlags.DontSave)) == 0)
                return;

            Restore();
        }

        void OnDestroy()
        {
            if (targetMesh == null || targetMesh.sharedMesh == null)
                return;

            // Same DontSave test as OnDisable, so destroying the component reverts a transient
            // carve but leaves a saved one in place.
            if ((targetMesh.sharedMesh.hideFlags & (HideFlags.DontSave)) == 0)
                return;

            Restore();
        }

        // ────────────── Expose original mesh for editor restore ──────────────

        public Mesh OriginalMesh => originalMesh;

        // ────────────── Gizmos for debugging ──────────────

        void OnDrawGizmosSelected()
        {
            // Draws nothing unless the spline has at least two knots.
            if (!IsSplineValid())
                return;

            var container = GetComponent<SplineContainer>();
            float length = container.CalculateLength();
            // Samples every 0.5 units of spline length, independent of the mesh cell size, with
            // the same minimum of 20 used by ComputeCarve.
            int sampleCount = Mathf.Max(MIN_SPLINE_SAMPLES, Mathf.CeilToInt(length / 0.5f));
            float halfW = pathWidth * 0.5f;
            float outerW = halfW + shoulderWidth;

            for (int i = 0; i <= sampleCount; i++)
            {
                float t = (float)i / sampleCount;
                var pos = (Vector3)container.EvaluatePosition(t);
                float3 tangent = SplineUtility.EvaluateTangent(container.Spline, t);
                var worldTangent = transform.TransformDirection((Vector3)tangent).normalized;
                var tangentH = new Vector3(worldTangent.x, 0f, worldTangent.z).normalized;
                if (tangentH.sqrMagnitude < 0.001f)
                    tangentH = Vector3.forward;
                var perp = new Vector3(-tangentH.z, 0f, tangentH.x);

                // Draw trench cross-section markers
                if (i % 10 == 0)
                {
                    float trenchY = pos.y - roadbaseDepth;
                    var outerLCross = pos - perp * outerW;
                    var innerL = pos - perp * halfW;
                    var innerLeftCross = new Vector3(innerL.x, trenchY, innerL.z);
                    var innerRightCross = new Vector3(pos.x + perp.x * halfW, trenchY, pos.z + perp.z * halfW);
                    var outerRCross = pos + perp * outerW;

                    Gizmos.color = new Color(0.8f, 0.5f, 0.2f, 0.7f);
                    Gizmos.DrawLine(outerLCross, new Vector3(innerL.x, trenchY, innerL.z)); // outer left to inner left
                    Gizmos.DrawLine(innerLeftCross, innerRightCross); // floor
                    Gizmos.DrawLine(innerRightCross, outerRCross); // inner right to outer right

                    Gizmos.color = new Color(0.8f, 0.5f, 0.2f, 0.3f);
                    // A faint straight line between the two outer edges at spline height marks the
                    // uncut surface.
                    Gizmos.DrawLine(outerLCross, outerRCross); // horizontal terrain line
                }

                // Draw trench corridor lines
                if (i > 0)
                {
                    // The previous sample is re-evaluated each iteration instead of being kept, so
                    // consecutive samples can be joined into corridor lines.
                    float prevT = (float)(i - 1) / sampleCount;
                    var prevPos = (Vector3)container.EvaluatePosition(prevT);
                    float3 prevTangent = SplineUtility.EvaluateTangent(container.Spline, prevT);
                    var prevWorldTangent = transform.TransformDirection((Vector3)prevTangent).normalized;
                    var prevTangentH = new Vector3(prevWorldTangent.x, 0f, prevWorldTangent.z).normalized;
                    if (prevTangentH.sqrMagnitude < 0.001f)
                        prevTangentH = Vector3.forward;
                    var prevPerp = new Vector3(-prevTangentH.z, 0f, prevTangentH.x);

                    Gizmos.color = new Color(0.9f, 0.6f, 0.1f, 0.5f);
                    // Inner trench corridor edges (pathWidth band)
                    Gizmos.DrawLine(prevPos - prevPerp * halfW, pos - perp * halfW);
                    Gizmos.DrawLine(prevPos + prevPerp * halfW, pos + perp * halfW);
                    
                    Gizmos.color = new Color(0.6f, 0.4f, 0.1f, 0.3f);
                    // Outer extents (shoulder band)
                    Gizmos.DrawLine(prevPos - prevPerp * outerW, pos - perp * outerW);
                    Gizmos.DrawLine(prevPos + prevPerp * outerW, pos + perp * outerW);
                }
            }
        }

        // ────────────── Helpers ──────────────

        /// <summary>
        /// Adds a bidirectional adjacency between two vertices, creating their neighbor lists
        /// on demand and skipping duplicates.
        /// </summary>
        static void AddNeighbor(ref List<int>[] neighbors, int a, int b)
        {
            // Lists are created lazily with a capacity of six, the typical valence in a
            // triangulated grid.
            if (neighbors[a] == null)
                neighbors[a] = new List<int>(6);
            if (neighbors[b] == null)
                neighbors[b] = new List<int>(6);

            // Contains keeps each edge once even though neighboring triangles share it. The lookup
            // is linear, which stays cheap for lists this short.
            if (!neighbors[a].Contains(b))
                neighbors[a].Add(b);
            if (!neighbors[b].Contains(a))
                neighbors[b].Add(a);
        }
    }
}
