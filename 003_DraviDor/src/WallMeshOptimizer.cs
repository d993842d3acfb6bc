using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Reduces the triangle count of generated wall stones. Stones are flat-shaded boxes, which
    /// MeshDecimatorUV cannot reduce (every vertex is a seam), so this welds by position and
    /// decimates with MeshDecimator, keeping flat shading.
    /// </summary>
    public static class WallMeshOptimizer
    {
        /// <summary>
        /// optimization 0 leaves the meshes alone; otherwise each distinct mesh of 24 or more
        /// vertices under root keeps 1 − 0.7·optimization of its triangles (as OptimizationPipeline
        /// does), so 1 keeps 30%. The decimated meshes are named with "_chipped" so the wall's
        /// cleanup frees them, and replaced "_chipped" meshes are destroyed.
        /// </summary>
        public static void Optimize(Transform root, float optimization)
        {
            if (optimization <= 0f) return;
            float ratio = 1f - optimization * 0.7f;

            var replacements = new Dictionary<int, Mesh>();
            var replaced = new List<Mesh>();
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>())
            {
                var source = mf.sharedMesh;
                if (source == null || source.vertexCount < 24) continue;
                int id = source.GetInstanceID();
                if (!replacements.TryGetValue(id, out var decimated))
                {
                    decimated = MeshDecimator.DecimateMesh(source, ratio);
                    decimated.name = source.name.EndsWith("_chipped") ? source.name : source.name + "_chipped";
                    replacements[id] = decimated;
                    replaced.Add(source);
                }
                mf.sharedMesh = decimated;
            }

            foreach (var mesh in replaced)
            {
                if (mesh.name.EndsWith("_chipped"))
                    Object.DestroyImmediate(mesh);
            }
        }
    }
}
