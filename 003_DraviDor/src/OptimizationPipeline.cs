/*
 * Copies a build root's renderable direct children under a new temporary root. It then runs
 * material resolution, mesh consolidation, optional decimation and pivot normalization on that
 * copy in this order, each step working on the previous step's output. Counts and warnings from
 * each step are gathered into a PipelineResult. A finally block destroys the copy and every
 * decimated mesh before Run returns, so only the statistics come back. An exception thrown by a
 * step still propagates after that cleanup.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Post-build optimization pipeline that runs on a temporary copy of the authored geometry:
    ///   1. Material assignment
    ///   2. Mesh consolidation
    ///   2b. Mesh decimation (optional)
    ///   3. Pivot normalization (bounds export)
    ///
    /// Returns a PipelineResult with mesh, material and vertex statistics.
    /// </summary>
    public static class OptimizationPipeline
    {
        /// <summary>
        /// Success stays false and Error is set on the two early exits; decimation counts stay zero
        /// when optimization is 0 or less, and TotalVertices keeps the consolidation figure unless
        /// decimation ran.
        /// </summary>
        public struct PipelineResult
        {
            public bool Success;
            public string PrefabPath;
            public string Error;
            public int OriginalMeshCount;
            public int ConsolidatedMeshCount;
            public int SharedMeshTypes;
            public int MaterialsAssigned;
            public int UnresolvedColors;
            public int DecimatedMeshes;
            public int VerticesBeforeDecimation;
            public int VerticesAfterDecimation;
            public Vector3 BoundsSize;
            public int TotalVertices;
            public List<string> Warnings;
        }

        /// <summary>
        /// Runs the full optimization pipeline on a temporary copy of the build root's geometry.
        /// No prefab is saved; the temporary hierarchy is destroyed before returning.
        /// </summary>
        public static PipelineResult Run(
            Transform buildRoot,
            string savePath,
            Stylesheet stylesheet,
            IReadOnlyDictionary<string, SpatialResolver.PlacedObject> placedObjects,
            string meshDirectory = null,
            float optimization = 0f)
        {
            var result = new PipelineResult { Warnings = new List<string>() };

            // An empty root is reported before any object is created.
            if (buildRoot.childCount == 0)
            {
                result.Error = "Build root is empty -- nothing to optimize";
                return result;
            }

            // The work root is named after savePath's file name without its extension, or Unnamed
            // when savePath is null.
            var workRoot = new GameObject(Path.GetFileNameWithoutExtension(savePath ?? "Unnamed"));
            CopyGeometryChildren(buildRoot, workRoot.transform);

            // Children with no Renderer anywhere in their subtree are not copied, so a root
            // holding only such children ends here, after the temporary root is destroyed.
            if (workRoot.transform.childCount == 0)
            {
                Object.DestroyImmediate(workRoot);
                result.Error = "No geometry found under build root";
                return result;
            }

            // The finally block destroys the copy and the decimated meshes made for it even when a
            // step throws, so neither outlives the call.
            var replacementMap = new Dictionary<int, Mesh>();
            try
            {
                // Step 1: Material assignment
                var matResult = MaterialResolver.Resolve(
                    workRoot.transform, stylesheet, placedObjects);
                result.MaterialsAssigned = matResult.MaterialsAssigned;
                result.UnresolvedColors = matResult.UnresolvedColors;
                result.Warnings.AddRange(matResult.Warnings);

                // Step 2: Mesh consolidation
                var consolidation = MeshConsolidator.Consolidate(workRoot.transform);
                result.OriginalMeshCount = consolidation.OriginalMeshCount;
                result.ConsolidatedMeshCount = consolidation.ConsolidatedMeshCount;
                result.SharedMeshTypes = consolidation.SharedMeshTypes;
                result.TotalVertices = consolidation.TotalVertices;

                // Step 2b: Mesh decimation (after consolidation)
                if (optimization > 0f)
                {
                    // An optimization of 0.5 gives a ratio of 0.65; values above 1 push the ratio
                    // below 0.3, and DecimateMesh still keeps at least four triangles.
                    float decimationRatio = 1.0f - (optimization * 0.7f); // 0.0 → keep 100%, 1.0 → keep 30%
                    var decimatedMeshIds = new HashSet<int>();
                    int totalBefore = 0;
                    int totalAfter = 0;
                    int decimatedCount = 0;

                    var allMeshFilters = workRoot.GetComponentsInChildren<MeshFilter>();
                    foreach (var mf in allMeshFilters)
                    {
                        var mesh = mf.sharedMesh;
                        if (mesh == null) continue;

                        // Meshes are tracked by instance ID, so a mesh shared by several filters
                        // is decimated once and the same replacement is assigned to each of them.
                        int meshId = mesh.GetInstanceID();
                        if (replacementMap.TryGetValue(meshId, out Mesh replacement))
                        {
                            mf.sharedMesh = replacement;
                            continue;
                        }

                        // A mesh can only reach this point a second time if it was skipped before;
                        // meshes under 24 vertices are left as they are and are not counted.
                        if (!decimatedMeshIds.Add(meshId)) continue;
                        if (mesh.vertexCount < 24) continue;

                        int beforeVerts = mesh.vertexCount;
                        var decimated = MeshDecimatorUV.DecimateMesh(mesh, decimationRatio);
                        replacementMap[meshId] = decimated;
                        mf.sharedMesh = decimated;

                        // The before and after totals count each distinct mesh once, unlike the
                        // TotalVertices sum below, which counts a shared mesh once per filter.
                        totalBefore += beforeVerts;
                        totalAfter += decimated.vertexCount;
                        decimatedCount++;
                    }

                    result.DecimatedMeshes = decimatedCount;
                    result.VerticesBeforeDecimation = totalBefore;
                    result.VerticesAfterDecimation = totalAfter;

                    int newTotalVerts = 0;
                    foreach (var mf in workRoot.GetComponentsInChildren<MeshFilter>())
                    {
                        if (mf.sharedMesh != null) newTotalVerts += mf.sharedMesh.vertexCount;
                    }
                    result.TotalVertices = newTotalVerts;
                }

                // Step 3: Pivot normalization
                var pivotResult = PivotNormalizer.Normalize(workRoot.transform);
                result.BoundsSize = pivotResult.BoundsSize;

                result.Success = true;
                result.Warnings.Add("Prefab save is only available in the editor");
            }
            finally
            {
                // Destroying GameObjects does not destroy the meshes they reference, so the
                // decimated meshes are destroyed explicitly before the copy that uses them.
                foreach (var decimatedMesh in replacementMap.Values)
                    Object.DestroyImmediate(decimatedMesh);
                Object.DestroyImmediate(workRoot);
            }

            return result;
        }

        static void CopyGeometryChildren(Transform source, Transform dest)
        {
            for (int i = 0; i < source.childCount; i++)
            {
                var child = source.GetChild(i);
                // Only direct children are considered; a child is copied with its whole subtree
                // when anything in that subtree has a Renderer.
                if (child.GetComponentInChildren<Renderer>() == null) continue;

                var copy = Object.Instantiate(child.gameObject, dest);
                copy.name = child.name;
                // World position and rotation are copied from the original, so the copy lines up
                // with it in world space under the new root; scale is copied as the child's local
                // scale.
                copy.transform.position = child.position;
                copy.transform.rotation = child.rotation;
                copy.transform.localScale = child.localScale;
            }
        }
    }
}
