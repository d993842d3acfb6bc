using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Procedural flat-faced primitive meshes: wedge, ramps, tetrahedron, truncated pyramid,
    /// L-shape and pitched roof. Each is a unit mesh within [-0.5, 0.5]³, flat-shaded (every face
    /// has its own vertices, normals and UVs), with outward-facing triangles.
    /// </summary>
    static class BasicPrimitives
    {
        /// <summary>Isosceles prism: base at y = -0.5 across x, ridge at (0, 0.5), along z.</summary>
        public static GameObject CreateWedge(string name, Transform parent)
        {
            return ExtrudeZ(name, parent, "Wedge",
                new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0f, 0.5f));
        }

        /// <summary>
        /// Right-angle prism along z. mirrored (ramp_left) is full height at +x and zero at -x, the
        /// left slice of a wedge; otherwise (ramp_right) full height at -x. WedgeCutoutDecomposer
        /// and SurfaceOverlay put ramp_left on the left edge of a gable with +x toward the ridge.
        /// </summary>
        public static GameObject CreateRamp(string name, Transform parent, bool mirrored)
        {
            float highX = mirrored ? 0.5f : -0.5f;
            return ExtrudeZ(name, parent, mirrored ? "RampLeft" : "RampRight",
                new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(highX, 0.5f));
        }

        /// <summary>
        /// Corner tetrahedron: the right-angle corner at (-0.5, -0.5, -0.5), so its bottom, left and
        /// back faces are axis-aligned, and the fourth face is the diagonal through (0.5, -0.5,
        /// -0.5), (-0.5, 0.5, -0.5) and (-0.5, -0.5, 0.5).
        /// </summary>
        public static GameObject CreateTetrahedron(string name, Transform parent)
        {
            var bottom = new[]
            {
                new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(0.5f, -0.5f, -0.5f), new Vector3(-0.5f, -0.5f, 0.5f)
            };
            return Loft(name, parent, "Tetrahedron", bottom, new[] { new Vector3(-0.5f, 0.5f, -0.5f) });
        }

        /// <summary>
        /// Square base at y = -0.5 rising to a centred square of side taper at y = 0.5 (taper
        /// clamped to 0..1: 0 = apex, 1 = cube).
        /// </summary>
        public static GameObject CreateTruncatedPyramid(string name, Transform parent, float taper)
        {
            float t = Mathf.Clamp01(taper) * 0.5f;
            var bottom = Square(0.5f, -0.5f);
            var top = t > 0f ? Square(t, 0.5f) : new[] { new Vector3(0f, 0.5f, 0f) };
            return Loft(name, parent, "TruncatedPyramid", bottom, top);
        }

        /// <summary>
        /// Two half-width arms joined at the (-x, -z) corner, one along the back (z &lt; 0) and one
        /// along the left (x &lt; 0), extruded along y. The (+x, +z) quarter is empty.
        /// </summary>
        public static GameObject CreateLShape(string name, Transform parent)
        {
            // Starts at the corner opposite the notch, so a fan from the first point covers the
            // outline without crossing the notch.
            var outline = new[] { new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0.5f, 0f),
                                  new Vector2(0f, 0f), new Vector2(0f, 0.5f), new Vector2(-0.5f, 0.5f) };
            var bottom = new Vector3[outline.Length];
            var top = new Vector3[outline.Length];
            for (int i = 0; i < outline.Length; i++)
            {
                bottom[i] = new Vector3(outline[i].x, -0.5f, outline[i].y);
                top[i] = new Vector3(outline[i].x, 0.5f, outline[i].y);
            }
            return Loft(name, parent, "LShape", bottom, top);
        }

        /// <summary>
        /// House-section prism along z: vertical sides up to the eaves, then two roof slopes meeting
        /// at a ridge at (0, 0.5). The slopes rise at pitchDeg in the unit frame, so the gable is
        /// 0.5·tan(pitch) tall (35° gives 0.35); from about 63.4° up it fills the whole height and
        /// the shape is a wedge.
        /// </summary>
        public static GameObject CreatePitchedRoof(string name, Transform parent, float pitchDeg)
        {
            float rise = pitchDeg >= 90f ? 1f : Mathf.Min(1f, 0.5f * Mathf.Tan(pitchDeg * Mathf.Deg2Rad));
            float eaveY = 0.5f - rise;
            if (eaveY <= -0.5f + 1e-4f)
                return ExtrudeZ(name, parent, "PitchedRoof",
                    new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0f, 0.5f));
            return ExtrudeZ(name, parent, "PitchedRoof",
                new Vector2(-0.5f, -0.5f), new Vector2(0.5f, -0.5f), new Vector2(0.5f, eaveY),
                new Vector2(0f, 0.5f), new Vector2(-0.5f, eaveY));
        }

        // ── Builders ──

        private static Vector3[] Square(float half, float y)
        {
            return new[] { new Vector3(-half, y, -half), new Vector3(half, y, -half),
                           new Vector3(half, y, half), new Vector3(-half, y, half) };
        }

        private static GameObject ExtrudeZ(string name, Transform parent, string meshName, params Vector2[] section)
        {
            var back = new Vector3[section.Length];
            var front = new Vector3[section.Length];
            for (int i = 0; i < section.Length; i++)
            {
                back[i] = new Vector3(section[i].x, section[i].y, -0.5f);
                front[i] = new Vector3(section[i].x, section[i].y, 0.5f);
            }
            return Loft(name, parent, meshName, back, front);
        }

        /// <summary>
        /// Closed solid between a planar outline a and either a parallel outline b of the same
        /// length (side i joins a[i], a[i+1], b[i+1], b[i]) or a single apex point. Both caps and
        /// all sides get their own flat-shaded faces.
        /// </summary>
        private static GameObject Loft(string name, Transform parent, string meshName, Vector3[] a, Vector3[] b)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var tris = new List<int>();
            var uvs = new List<Vector2>();

            Vector3 toB = Centroid(b) - Centroid(a);
            AddFace(verts, norms, tris, uvs, -toB, a);
            if (b.Length > 1) AddFace(verts, norms, tris, uvs, toB, b);

            // Newell's normal of a makes a counter-clockwise about it, so Cross(edge, n) points
            // out of the outline in its plane, which is also outward for the side on that edge.
            Vector3 n = Newell(a).normalized;
            for (int i = 0; i < a.Length; i++)
            {
                int j = (i + 1) % a.Length;
                Vector3 edge = a[j] - a[i];
                if (edge.sqrMagnitude < 1e-10f) continue;
                Vector3 outward = Vector3.Cross(edge, n);
                if (b.Length == 1)
                    AddFace(verts, norms, tris, uvs, outward, a[i], a[j], b[0]);
                else
                    AddFace(verts, norms, tris, uvs, outward, a[i], a[j], b[j], b[i]);
            }

            var mesh = new Mesh { name = meshName };
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }

        /// <summary>
        /// Adds one planar face as a triangle fan from its first point, wound so that it faces the
        /// side of outwardHint. UVs are the face's own planar coordinates scaled to 0..1.
        /// </summary>
        private static void AddFace(List<Vector3> verts, List<Vector3> norms, List<int> tris, List<Vector2> uvs,
            Vector3 outwardHint, params Vector3[] pts)
        {
            Vector3 normal = Newell(pts).normalized;
            bool flip = Vector3.Dot(normal, outwardHint) < 0f;
            if (flip) normal = -normal;

            Vector3 uAxis = (pts[1] - pts[0]).normalized;
            Vector3 vAxis = Vector3.Cross(normal, uAxis);
            var coords = new Vector2[pts.Length];
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = -min;
            for (int i = 0; i < pts.Length; i++)
            {
                Vector3 d = pts[i] - pts[0];
                coords[i] = new Vector2(Vector3.Dot(d, uAxis), Vector3.Dot(d, vAxis));
                min = new Vector2(Mathf.Min(min.x, coords[i].x), Mathf.Min(min.y, coords[i].y));
                max = new Vector2(Mathf.Max(max.x, coords[i].x), Mathf.Max(max.y, coords[i].y));
            }

            int start = verts.Count;
            for (int i = 0; i < pts.Length; i++)
            {
                verts.Add(pts[i]);
                norms.Add(normal);
                uvs.Add(new Vector2((coords[i].x - min.x) / Mathf.Max(max.x - min.x, 1e-6f),
                                    (coords[i].y - min.y) / Mathf.Max(max.y - min.y, 1e-6f)));
            }
            for (int i = 1; i + 1 < pts.Length; i++)
            {
                tris.Add(start);
                tris.Add(start + (flip ? i + 1 : i));
                tris.Add(start + (flip ? i : i + 1));
            }
        }

        /// <summary>Area normal of a polygon; the points run counter-clockwise about it.</summary>
        private static Vector3 Newell(Vector3[] pts)
        {
            Vector3 n = Vector3.zero;
            for (int i = 0; i < pts.Length; i++)
                n += Vector3.Cross(pts[i], pts[(i + 1) % pts.Length]);
            return n;
        }

        private static Vector3 Centroid(Vector3[] pts)
        {
            Vector3 c = Vector3.zero;
            for (int i = 0; i < pts.Length; i++) c += pts[i];
            return c / pts.Length;
        }
    }
}
