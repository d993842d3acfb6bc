using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Gives every renderer under a root the stylesheet material for the colour (and texture) its
    /// placed object was given. Batch approach (stylesheet has a shared material): every renderer
    /// gets that one material and its mesh UVs are moved into the atlas region of its texture's
    /// tile or, untextured, onto its colour swatch. Otherwise each colour uses its own material
    /// asset, or one material per colour tinted with the preview colour.
    /// </summary>
    public static class MaterialResolver
    {
        public struct ResolveResult
        {
            public int MaterialsAssigned;
            /// <summary>Distinct colour names that the stylesheet does not define.</summary>
            public int UnresolvedColors;
            public List<string> Warnings;
        }

        /// <summary>
        /// A renderer takes its colour from the placed object of its own name or, failing that, of
        /// the nearest parent name below root that is registered (cloned hierarchies keep child
        /// names). Renderers with no coloured placed object, and those with an unresolved colour,
        /// keep their current material.
        /// </summary>
        public static ResolveResult Resolve(Transform root, Stylesheet stylesheet,
            IReadOnlyDictionary<string, SpatialResolver.PlacedObject> placedObjects)
        {
            var result = new ResolveResult { Warnings = new List<string>() };
            if (stylesheet == null)
            {
                result.Warnings.Add("No stylesheet -- materials left as built");
                return result;
            }

            var unresolved = new HashSet<string>();
            var missingTextures = new HashSet<string>();
            var tinted = new Dictionary<string, Material>();
            // Remapped meshes are shared by every renderer with the same source mesh and region.
            var remapped = new Dictionary<string, Mesh>();

            foreach (var rend in root.GetComponentsInChildren<Renderer>())
            {
                var po = FindPlaced(rend.transform, root, placedObjects);
                if (po == null || string.IsNullOrEmpty(po.Color)) continue;

                var entry = stylesheet.ResolveColor(po.Color);
                if (entry == null)
                {
                    if (unresolved.Add(po.Color.ToLowerInvariant()))
                    {
                        result.UnresolvedColors++;
                        result.Warnings.Add("Color '" + po.Color + "' is not defined in stylesheet '" +
                                            stylesheet.stylesheetName + "'");
                    }
                    continue;
                }

                Stylesheet.TextureEntry tex = null;
                if (!string.IsNullOrEmpty(po.Texture))
                {
                    tex = stylesheet.ResolveTexture(po.Texture);
                    if (tex == null && missingTextures.Add(po.Texture.ToLowerInvariant()))
                        result.Warnings.Add("Texture '" + po.Texture + "' is not defined in stylesheet '" +
                                            stylesheet.stylesheetName + "'");
                }

                if (stylesheet.HasSharedMaterial)
                {
                    rend.sharedMaterial = stylesheet.sharedMaterial;
                    var mf = rend.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null)
                    {
                        Rect region = tex != null ? tex.tileRect : entry.uvRect;
                        string key = mf.sharedMesh.GetInstanceID() + "/" + (tex != null ? "t:" + tex.name : "c:" + entry.name);
                        if (!remapped.TryGetValue(key, out var mesh))
                        {
                            mesh = RemapUVs(mf.sharedMesh, region, tex != null);
                            remapped[key] = mesh;
                        }
                        mf.sharedMesh = mesh;
                    }
                }
                else if (entry.individualMaterial != null)
                {
                    rend.sharedMaterial = entry.individualMaterial;
                }
                else
                {
                    string key = entry.name.ToLowerInvariant();
                    if (!tinted.TryGetValue(key, out var mat))
                    {
                        mat = new Material(rend.sharedMaterial);
                        mat.color = entry.previewColor;
                        tinted[key] = mat;
                    }
                    rend.sharedMaterial = mat;
                }
                result.MaterialsAssigned++;
            }
            return result;
        }

        private static SpatialResolver.PlacedObject FindPlaced(Transform t, Transform root,
            IReadOnlyDictionary<string, SpatialResolver.PlacedObject> placedObjects)
        {
            if (placedObjects == null) return null;
            for (; t != null && t != root; t = t.parent)
            {
                if (placedObjects.TryGetValue(t.name, out var po) && !string.IsNullOrEmpty(po.Color))
                    return po;
            }
            return null;
        }

        /// <summary>
        /// Copy of the mesh with its UVs inside region: a texture's 0..1 UVs are fitted into the
        /// tile, and a plain colour puts every UV on the centre of its swatch. The copy's name ends
        /// in "_chipped" so BlueprintBuilder.DestroyOwnedMeshes frees it with the other generated
        /// meshes.
        /// </summary>
        private static Mesh RemapUVs(Mesh source, Rect region, bool textured)
        {
            var mesh = Object.Instantiate(source);
            mesh.name = source.name.EndsWith("_chipped") ? source.name : source.name + "_chipped";
            var uv = mesh.uv;
            if (uv.Length != mesh.vertexCount) uv = new Vector2[mesh.vertexCount];
            for (int i = 0; i < uv.Length; i++)
            {
                uv[i] = textured
                    ? new Vector2(region.x + Mathf.Clamp01(uv[i].x) * region.width,
                                  region.y + Mathf.Clamp01(uv[i].y) * region.height)
                    : new Vector2(region.x + region.width * 0.5f, region.y + region.height * 0.5f);
            }
            mesh.uv = uv;
            return mesh;
        }
    }
}
