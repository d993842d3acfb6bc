using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Merges child meshes into their parent, eliminating unnecessary child GameObjects.
    /// Child meshes are combined using Mesh.CombineMeshes, then all children are removed,
    /// leaving a single MeshFilter + MeshRenderer on the parent.
    /// Shared meshes are deduplicated via vertex signature — objects with identical geometry
    /// (same vertices but different anchor transforms) share one Mesh asset.
    ///
    /// Objects with mixed per-child material colors are merged per color group to preserve
    /// color variation.
    /// </summary>
    public static class MeshConsolidator
    {
        public struct ConsolidationResult
        {
            public int OriginalMeshCount;
            public int ConsolidatedMeshCount;
            public int SharedMeshTypes;
            public int TotalVertices;
        }

        /// <summary>
        /// Scan the build root for objects with multiple child meshes and merge them.
        /// Objects whose children have different material colors are merged per color group.
        /// </summary>
        public static ConsolidationResult Consolidate(Transform buildRoot)
        {
            var r = new ConsolidationResult();
            var meshCache = new Dictionary<string, Mesh>();

            // childCount is read once. Only direct children of buildRoot are visited, and the
            // merging below destroys or reparents objects beneath each child, never buildRoot's
            // own children, so the count stays valid.
            for (int count = buildRoot.childCount, i = 0; i < count; i++)
            {
                var child = buildRoot.GetChild(i);
                // Skips children with no renderer anywhere beneath them. The default overloads
                // skip inactive GameObjects, so inactive meshes are neither counted nor merged.
                if (child.GetComponentInChildren<Renderer>() == null) continue;

                var meshFilters = child.GetComponentsInChildren<MeshFilter>();
                r.OriginalMeshCount += meshFilters.Length;

                if (meshFilters.Length <= 1)
                {
                    if (meshFilters.Length == 1)
                    {
                        r.ConsolidatedMeshCount++;
                        r.TotalVertices += meshFilters[0].sharedMesh != null ? meshFilters[0].sharedMesh.vertexCount : 0;
                    }
                    continue;
                }

                // --- Material-type grouping for multi-mesh objects ---

                if (HasUniformMaterial(child))
                {
                    // All children share the same color → merge into one mesh
                    var combinedMesh = CombineChildMeshes(child);
                    if (combinedMesh == null) continue;

                    // Positions, UVs and triangles feed the signature, so merged meshes share one
                    // asset only when all three match.
                    string signature = GetMeshSignature(combinedMesh);
                    Mesh sharedMesh;
                    if (meshCache.TryGetValue(signature, out var cachedMesh))
                    {
                        sharedMesh = cachedMesh;
                        // A Mesh is a native object and is not garbage collected, so the duplicate
                        // must be destroyed explicitly.
                        Object.DestroyImmediate(combinedMesh);
                    }
                    else
                    {
                        combinedMesh.name = child.name;
                        r.SharedMeshTypes++;
                        sharedMesh = combinedMesh;
                        meshCache[signature] = sharedMesh;
                    }

                    ApplyConsolidatedMesh(child, sharedMesh);

                    r.ConsolidatedMeshCount++;
                    r.TotalVertices += sharedMesh.vertexCount;
                }
                else
                {
                    // Mixed colors → consolidate per color group under this parent
                    // Each unique color gets its own CombineInstance list
                    CombineByMaterialGroup(child, meshCache, ref r);
                }
            }

            return r;
        }

        /// <summary>
        /// Combine all child meshes into one Mesh via Mesh.CombineMeshes.
        /// </summary>
        static Mesh CombineChildMeshes(Transform root)
        {
            var meshFilters = root.GetComponentsInChildren<MeshFilter>();
            if (meshFilters.Length == 0) return null;

            var combines = new List<CombineInstance>();
            for (int i = 0; i < meshFilters.Length; i++)
            {
                if (meshFilters[i].sharedMesh == null) continue;
                // Bakes each child's pose into root's local space. For example, a child at local x
                // = 1 under an unrotated, unscaled root has its vertices shifted by +1 on x, so
                // the merged mesh lines up once it is assigned to root.
                var combine = new CombineInstance
                {
                    mesh = meshFilters[i].sharedMesh,
                    transform = root.worldToLocalMatrix * meshFilters[i].transform.localToWorldMatrix,
                };
                combines.Add(combine);
            }

            if (combines.Count == 0) return null;

            Mesh mesh = new Mesh();
            // mergeSubMeshes is true, so the result has a single submesh, and the one material set
            // in ApplyConsolidatedMesh covers all of it.
            mesh.CombineMeshes(combines.ToArray(), true, true);
            mesh.RecalculateBounds();
            // Normals are recomputed from the merged triangles, replacing the normals of the
            // source meshes.
            mesh.RecalculateNormals();
            return mesh;
        }

        /// <summary>
        /// Remove all child renderers (MeshFilter + MeshRenderer) and
        /// apply the combined mesh directly to the parent GameObject.
        /// Also removes any collider on the parent itself.
        /// </summary>
        static void ApplyConsolidatedMesh(Transform root, Mesh mesh)
        {
            // Remember which materials children use before destroying them
            Material consolidatedMaterial = null;
            // The first renderer that has a material, which can be root's own. Its material is
            // the only one kept, and HasUniformMaterial compares colors only and skips renderers
            // without one.
            foreach (var childRenderer in root.GetComponentsInChildren<Renderer>())
                if (consolidatedMaterial == null)
                    consolidatedMaterial = childRenderer.sharedMaterial;

            // Destroy all child renderer GameObjects
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                var child = root.GetChild(i);
                // Children with no renderer beneath them are kept, and so are inactive children,
                // whose meshes were not merged.
                if (child.gameObject.activeSelf && (child.GetComponent<Renderer>() != null || child.GetComponentInChildren<Renderer>() != null))
                    Object.DestroyImmediate(child.gameObject);
            }

            // Remove any existing mesh on root
            var mf = root.GetComponent<MeshFilter>();
            var mr = root.GetComponent<MeshRenderer>();
            var localCol = root.GetComponent<Collider>();
            if (localCol != null) Object.DestroyImmediate(localCol);

            // Create / assign merged mesh to root
            if (mf == null) mf = root.gameObject.AddComponent<MeshFilter>();
            // The mesh may come from the cache and be shared by several roots, so editing it
            // affects all of them.
            mf.sharedMesh = mesh;
            var r = mr != null ? mr : root.gameObject.AddComponent<MeshRenderer>();
            // Restore the shared consolidated material so colors/textures survive
            if (consolidatedMaterial != null)
                r.sharedMaterial = consolidatedMaterial;
        }

        /// <summary>
        /// Merge children into per-color-group meshes. Each unique color becomes one
        /// CombineInstance group under this parent. Other children untouched.
        /// </summary>
        static void CombineByMaterialGroup(Transform parent, Dictionary<string, Mesh> meshCache,
            ref ConsolidationResult result)
        {
            // Flatten: move ALL children to be direct siblings under this parent
            var renderers = parent.GetComponentsInChildren<Renderer>();
            for (int k = 0; k < renderers.Length; k++)
            {
                // worldPositionStays is true, so world poses are kept. Flattening means that
                // destroying one group member cannot take renderers of other groups with it.
                // parent's own renderer comes first and stays where it is.
                if (renderers[k].transform.parent != parent && renderers[k].transform != parent)
                    renderers[k].transform.SetParent(parent, true);
            }

            // Collect renderers by color
            var byColor = new Dictionary<Color, List<int>>();
            for (int k = 0; k < renderers.Length; k++)
            {
                var mat = renderers[k].sharedMaterial;
                // Renderers with no material are grouped as black, together with any real black
                // ones.
                var color = mat != null ? mat.color : Color.black;
                if (!byColor.ContainsKey(color)) byColor[color] = new List<int>();
                byColor[color].Add(k);
            }

            // For each color group, consolidate (reusing the group's first renderer)
            foreach (var kvp in byColor)
            {
                var indices = kvp.Value;
                // A color with a single renderer is left in place and only counted.
                if (indices.Count <= 1)
                {
                    result.ConsolidatedMeshCount++;
                    var f = renderers[indices[0]].GetComponent<MeshFilter>();
                    if (f != null && f.sharedMesh != null) result.TotalVertices += f.sharedMesh.vertexCount;
                    continue;
                }

                // Combine all children in this group
                var combines = new List<CombineInstance>();
                var members = new List<Renderer>();
                for (int k = 0; k < indices.Count; k++)
                {
                    var gf = renderers[indices[k]].GetComponent<MeshFilter>();
                    if (gf == null || gf.sharedMesh == null) continue;
                    members.Add(renderers[indices[k]]);
                    combines.Add(new CombineInstance
                    {
                        mesh = gf.sharedMesh,
                        transform = parent.worldToLocalMatrix * gf.transform.localToWorldMatrix,
                    });
                }
                // With at most one usable filter there is nothing to merge, so the group is left
                // unchanged.
                if (combines.Count <= 1)
                {
                    result.ConsolidatedMeshCount++;
                    continue;
                }

                var combinedMesh = new Mesh();
                combinedMesh.CombineMeshes(combines.ToArray(), true, true);
                combinedMesh.RecalculateBounds();
                combinedMesh.RecalculateNormals();

                string sig = GetMeshSignature(combinedMesh);
                Mesh finalMesh;
                if (meshCache.TryGetValue(sig, out var cached))
                {
                    finalMesh = cached;
                    Object.DestroyImmediate(combinedMesh);
                }
                else
                {
                    combinedMesh.name = parent.name + "_grp";
                    result.SharedMeshTypes++;
                    finalMesh = combinedMesh;
                    meshCache[sig] = finalMesh;
                }

                // REUSE first combined renderer's GO: strip extra components, keep renderer.
                // The mesh is in parent's space, so a child keeper moves onto parent's pose and
                // parent itself stays where it is.
                var keeper = members[0].transform;
                keeper.GetComponent<MeshFilter>().sharedMesh = finalMesh;
                if (keeper != parent)
                {
                    keeper.localPosition = Vector3.zero;
                    keeper.localRotation = Quaternion.identity;
                    keeper.localScale = Vector3.one;
                }

                // Strip local collider (shouldn't have one, but safe)
                var localCol = keeper.GetComponent<Collider>();
                if (localCol != null) Object.DestroyImmediate(localCol);

                // Destroy the other combined renderers and their GOs; members without a mesh stay
                for (int k = members.Count - 1; k >= 1; k--)
                    Object.DestroyImmediate(members[k].gameObject);

                result.ConsolidatedMeshCount++;
                result.TotalVertices += finalMesh.vertexCount;
            }
        }

        /// <summary>FNV-1a hash of mesh vertex positions, UVs and triangles for deduplication.</summary>
        static string GetMeshSignature(Mesh mesh)
        {
            var verts = mesh.vertices;
            int count = verts.Length;
            // All vertex-less meshes share this one signature.
            if (count == 0) return "empty";

            // Quick FNV-1a hash over all vertex components
            uint hash = 2166136261u;
            for (int i = 0; i < count; i++)
            {
                // Positions are quantized to 1/1000 of a unit. For example, x = 0.12345 becomes
                // 123, so differences below 0.0005 hash equally.
                int vx = Mathf.RoundToInt(verts[i].x * 1000);
                int vy = Mathf.RoundToInt(verts[i].y * 1000);
                int vz = Mathf.RoundToInt(verts[i].z * 1000);
                // FNV-1a step. The uint multiplication wraps modulo 2^32 under the default
                // unchecked arithmetic.
                hash = (hash ^ (uint)vx) * 16777619;
                hash = (hash ^ (uint)vy) * 16777619;
                hash = (hash ^ (uint)vz) * 16777619;
            }
            var uvs = mesh.uv;
            for (int i = 0; i < uvs.Length; i++)
            {
                hash = (hash ^ (uint)Mathf.RoundToInt(uvs[i].x * 1000)) * 16777619;
                hash = (hash ^ (uint)Mathf.RoundToInt(uvs[i].y * 1000)) * 16777619;
            }
            foreach (int index in mesh.triangles)
                hash = (hash ^ (uint)index) * 16777619;
            // Example: "24_1A2B3C4D". The vertex count prefix keeps meshes of different sizes
            // apart even when their hashes collide.
            return string.Format("{0}_{1:X8}", count, hash);
        }

        /// <summary>
        /// Check if all child renderers in this parent share the same material color.
        /// </summary>
        static bool HasUniformMaterial(Transform root)
        {
            var renderers = root.GetComponentsInChildren<Renderer>();
            // Zero or one renderer counts as uniform.
            if (renderers.Length <= 1) return true;

            Color baseColor = default;
            bool hasBase = false;

            for (int i = 0; i < renderers.Length; i++)
            {
                var mat = renderers[i].sharedMaterial;
                // Renderers with no material do not affect the result.
                if (mat == null) continue;

                if (!hasBase)
                {
                    baseColor = mat.color;
                    hasBase = true;
                    continue;
                }

                // If colors differ, this object has mixed materials → don't merge
                if (mat.color != baseColor)
                    return false;
            }

            return true;
        }
    }
}
