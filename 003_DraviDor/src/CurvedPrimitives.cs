/*
 * Builds Unity meshes for curved and round primitives that fit roughly in a unit box centred on
 * the origin. Each public method returns a new GameObject at the local origin of the given parent,
 * with a MeshFilter, a MeshRenderer and a fresh material using the Standard shader. Arches are
 * traced as 2D outlines by ArchCurve and turned into solids by ExtrudePolygonZ, which relies on
 * ProfileUtil for winding and cap triangulation. Tubes and flanged cylinders assemble their faces
 * through BeveledPrimitives.AddQuad, while the torus, dome, dish, cone, half cylinder and n-gon
 * builders fill vertex, normal, UV and index lists directly. Torus wedges get end discs from
 * EmitTorusCap, and CreateNgonPrism hands any thickness above 0.001 to CreateNgonShell. No state
 * is kept between calls; every call allocates its own mesh and material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Procedural curved mesh generation for Unity primitives.
    /// Handles curves that don't fit within the beveled hull system:
    /// arches, half-cylinders, domes, cones, tubes, ngon prisms, etc.
    /// </summary>
    static class CurvedPrimitives
    {
        // ── Public entry points ──────────────────────────────────

        /// <summary>Arch — a semicircular, segmental or pointed profile extruded
        /// along Z. With thickness > 0 only a band of that width is kept, which
        /// leaves an arched frame with an opening below.</summary>
        public static GameObject CreateArch(string name, Transform parent, int segments)
        {
            // Passes a zero thickness and a null shape, so the result is a solid semicircular
            // arch.
            return CreateArch(name, parent, segments, 0f, null);
        }

        /// <summary>
        /// Builds the outline in the XY plane with feet at y = -0.5 and the crown near y = 0.5,
        /// then extrudes it one unit along Z. A null, empty or unrecognised shape falls through to
        /// the semicircular curve inside ArchCurve.
        /// </summary>
        public static GameObject CreateArch(string name, Transform parent, int segments,
                                            float thickness, string shape)
        {
            // At least four segments are used, so asking for 2 still gives 4. ArchCurve divides by
            // this count, so zero must never reach it.
            int segs = Mathf.Max(segments, 4);
            // A negative thickness clamps to 0 and gives a solid arch; 0.6 clamps to 0.4, which
            // for the semicircular shape leaves an inner radius of 0.1.
            float wall = Mathf.Clamp(thickness, 0f, 0.4f);

            // Outer outline: right foot, curve from right to left, left foot.
            var outer = new List<Vector2> { new Vector2(0.5f, -0.5f) };
            // With inset 0 every shape starts its curve at x = 0.5 and ends it at x = -0.5, so the
            // feet added before and after join it with vertical edges, and the closing edge back
            // to the first point becomes the flat bottom at y = -0.5.
            outer.AddRange(ArchCurve(shape, segs, 0f));
            outer.Add(new Vector2(-0.5f, -0.5f));

            Vector2[] profile;
            // Walls of 0.001 or less are treated as none, so the outline stays a single solid
            // shape.
            if (wall <= 0.001f)
            {
                profile = outer.ToArray();
            }
            else
            {
                // Inner outline, inset by the wall width, walked back in reverse
                // so outer + inner form one closed ring.
                var inner = new List<Vector2> { new Vector2(0.5f - wall, -0.5f) };
                // With an inset, ArchCurve returns a curve whose ends sit at x = ±(0.5 - wall),
                // matching the inner feet, so the inner sides rise straight up from y = -0.5.
                inner.AddRange(ArchCurve(shape, segs, wall));
                inner.Add(new Vector2(-(0.5f - wall), -0.5f));
                var ring = new List<Vector2>(outer);
                // Appending the inner points backwards walks outer right foot, outer curve, outer
                // left foot, inner left foot, inner curve and inner right foot, and the
                // wrap-around edge then joins the inner right foot to the outer one. The span
                // between the two inner feet never becomes an edge, which leaves the opening
                // below. With wall 0.1 each foot edge is 0.1 wide.
                for (int i = inner.Count - 1; i >= 0; i--)
                    ring.Add(inner[i]);
                profile = ring.ToArray();
            }
            // The extruded piece runs from z = -0.5 to z = 0.5, and its mesh is named Arch.
            return ExtrudePolygonZ(name, parent, profile, "Arch");
        }

        // Points along the top of the arch from right to left, pulled in by `inset`.
        static List<Vector2> ArchCurve(string shape, int segs, float inset)
        {
            // The capacity covers the segs + 1 points of the round shapes. The pointed case
            // returns 2 × half + 1 points, which can be more, and the list grows as needed.
            var pts = new List<Vector2>(segs + 1);
            // Matching ignores case, so Pointed and GOTHIC both select the pointed branch. Null or
            // empty becomes semicircular, and any other string also lands in the default branch.
            string kind = string.IsNullOrEmpty(shape) ? "semicircular" : shape.ToLowerInvariant();
            switch (kind)
            {
                case "segmental":
                {
                    // Circle centred just below the springing line, so the arc
                    // is flatter than a semicircle but still peaks at y = 0.5.
                    float radius = 0.51250005f;
                    // With radius 0.51250005 the centre sits at y ≈ -0.0125. For inset 0 the arc
                    // ends where x = 0.5, at y = -0.0125 + sqrt(0.5125² - 0.5²) ≈ 0.1, so the
                    // curve rises about 0.4 from its ends to the crown at 0.5.
                    float centerY = 0.5f - radius;
                    // Insetting shrinks the radius about the same centre, so the inner arc is
                    // concentric and its crown sits at 0.5 - inset.
                    float r = radius - inset;
                    // The start angle puts the curve's ends at x = ±(0.5 - inset); for inset 0 it
                    // is acos(0.5 / 0.5125) ≈ 0.221 rad. Clamp01 keeps the Acos argument in range,
                    // and for any inset below 0.5 the ratio stays under 1.
                    float start = Mathf.Acos(Mathf.Clamp01((0.5f - inset) / r));
                    for (int i = 0; i <= segs; i++)
                    {
                        // Interpolating from start to π - start runs right to left. So i = 0 is
                        // the right end and i = segs the left end, the order CreateArch expects
                        // between its feet.
                        float a = Mathf.Lerp(start, Mathf.PI - start, (float)i / segs);
                        pts.Add(new Vector2(Mathf.Cos(a) * r, centerY + Mathf.Sin(a) * r));
                    }
                    return pts;
                }
                case "pointed":
                case "gothic":
                {
                    // Right half is an arc centred at (-0.3, -0.3); the left half
                    // mirrors it, meeting at a point on the centre line.
                    float r = Mathf.Sqrt(0.73f) - inset;
                    // These cosines pick the angles where the arc crosses x = 0.5 - inset and x =
                    // 0. The start angle is the smaller one because x falls as the angle grows.
                    float startCos = Mathf.Clamp01((0.5f - inset + 0.3f) / r);
                    float endCos = Mathf.Clamp01(0.3f / r);
                    float start = Mathf.Acos(startCos);
                    float end = Mathf.Acos(endCos);
                    // Each half gets segs / 2 steps but never fewer than 3: segs 4 gives 3 per
                    // side, and segs 12 gives 6.
                    int half = Mathf.Max(segs / 2, 3);
                    var right = new List<Vector2>(half + 1);
                    for (int i = 0; i <= half; i++)
                    {
                        float a = Mathf.Lerp(start, end, (float)i / half);
                        right.Add(new Vector2(-0.3f + r * Mathf.Cos(a), -0.3f + r * Mathf.Sin(a)));
                    }
                    pts.AddRange(right);
                    // Mirroring starts at half - 1, so the apex, already the last point of the
                    // right half, is not repeated. The result runs right end, apex, left end, with
                    // 2 × half + 1 points.
                    for (int i = half - 1; i >= 0; i--)
                        pts.Add(new Vector2(-right[i].x, right[i].y));
                    return pts;
                }
                default:
                {
                    // A plain semicircle centred at the origin. With no inset the radius is 0.5,
                    // the springing line is y = 0 and the crown y = 0.5; a wall of 0.4 leaves an
                    // inner radius of 0.1.
                    float r = 0.5f - inset;
                    for (int i = 0; i <= segs; i++)
                    {
                        // Angle 0 gives the right end (r, 0), and angle π gives the left end (-r,
                        // 0).
                        float a = Mathf.Lerp(0f, Mathf.PI, (float)i / segs);
                        pts.Add(new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r));
                    }
                    return pts;
                }
            }
        }

        // Extrudes a closed XY polygon from z = -0.5 to z = 0.5 with flat caps
        // and one flat-shaded quad per edge.
        static GameObject ExtrudePolygonZ(string name, Transform parent, Vector2[] polygon, string meshName)
        {
            var go = new GameObject(name);
            // SetParent with worldPositionStays false keeps the new object's local values, then
            // the position is zeroed so the object sits at the parent's origin.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;

            // The polygon is replaced by what ProfileUtil.EnsureCounterClockwise returns before it
            // is triangulated. The side-wall normal formula below points outward only for
            // counter-clockwise order, and the cap triangles must index the same ordering as the
            // walls.
            polygon = ProfileUtil.EnsureCounterClockwise(polygon);
            // The cap triangulation comes back as index triples into the polygon. It is computed
            // once and reused for both caps, with an offset for each.
            List<int> capTris = ProfileUtil.TriangulatePolygon(polygon);
            int count = polygon.Length;

            var verts = new List<Vector3>(); var norms = new List<Vector3>();
            var tris = new List<int>(); var uvs = new List<Vector2>();

            // Front cap (z = +0.5)
            int frontStart = verts.Count;
            // Front cap vertices are kept separate from the side walls so they can carry a flat +Z
            // normal. Their UVs are the XY position shifted by 0.5, which maps the unit square
            // onto 0..1.
            for (int i = 0; i < count; i++)
            {
                verts.Add(new Vector3(polygon[i].x, polygon[i].y, 0.5f));
                norms.Add(Vector3.forward);
                uvs.Add(new Vector2(polygon[i].x + 0.5f, polygon[i].y + 0.5f));
            }
            // Each triple is offset by frontStart so it points at this cap's own copies of the
            // polygon vertices.
            for (int t = 0; t < capTris.Count; t += 3)
            {
                tris.Add(frontStart + capTris[t]);
                tris.Add(frontStart + capTris[t + 1]);
                tris.Add(frontStart + capTris[t + 2]);
            }

            // Back cap (z = -0.5), reversed winding
            int backStart = verts.Count;
            for (int i = 0; i < count; i++)
            {
                verts.Add(new Vector3(polygon[i].x, polygon[i].y, -0.5f));
                norms.Add(Vector3.back);
                uvs.Add(new Vector2(polygon[i].x + 0.5f, polygon[i].y + 0.5f));
            }
            // Swapping the second and third indices flips each triangle, so the back cap faces -Z,
            // opposite to the front.
            for (int t = 0; t < capTris.Count; t += 3)
            {
                tris.Add(backStart + capTris[t]);
                tris.Add(backStart + capTris[t + 2]);
                tris.Add(backStart + capTris[t + 1]);
            }

            // Side walls, skipping degenerate edges
            for (int i = 0; i < count; i++)
            {
                // The modulo makes the last edge run from the final point back to the first,
                // closing the outline. For a solid arch this is the bottom edge from the left foot
                // to the right foot.
                int next = (i + 1) % count;
                Vector2 p0 = polygon[i], p1 = polygon[next];
                Vector2 edge = p1 - p0;
                // A zero-length edge, such as one between repeated consecutive points, would give
                // a zero normal and a degenerate quad, so it is dropped. The remaining walls still
                // meet because each one keeps its own end points.
                if (edge.sqrMagnitude < 1e-10f) continue;
                // Turning the edge a quarter turn to (y, -x) gives the outward side for
                // counter-clockwise order. For example, the right-side edge from (0.5, -0.5) to
                // (0.5, 0) is (0, 0.5) and gets normal (1, 0, 0).
                Vector3 normal = new Vector3(edge.y, -edge.x, 0f).normalized;
                // Four fresh vertices per edge give hard, flat-shaded walls. Each wall gets the
                // full 0..1 UV square whatever its length.
                int q = verts.Count;
                verts.Add(new Vector3(p0.x, p0.y, 0.5f));
                verts.Add(new Vector3(p1.x, p1.y, 0.5f));
                verts.Add(new Vector3(p1.x, p1.y, -0.5f));
                verts.Add(new Vector3(p0.x, p0.y, -0.5f));
                norms.Add(normal); norms.Add(normal); norms.Add(normal); norms.Add(normal);
                uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0));
                uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
                // Same split as the other flat quads in this class: q, q+2, q+1, then q, q+3, q+2.
                tris.Add(q); tris.Add(q + 2); tris.Add(q + 1);
                tris.Add(q); tris.Add(q + 3); tris.Add(q + 2);
            }

            var mesh = new Mesh { name = meshName };
            // Vertices are assigned before triangles because Unity checks triangle indices against
            // the current vertex count.
            mesh.vertices = verts.ToArray(); mesh.normals = norms.ToArray();
            mesh.triangles = tris.ToArray(); mesh.uv = uvs.ToArray();
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // Every call creates its own Standard material rather than sharing one. Editing one
            // object's sharedMaterial therefore leaves the other objects unchanged.
            mr.sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }

        /// <summary>Torus — a circular tube revolved around the Y axis.
        /// Major radius 0.35, minor radius 0.15, so the outer edge sits at 0.5.
        /// An angle below 359.9° builds a partial wedge with closed ends.</summary>
        public static GameObject CreateTorus(string name, Transform parent, int segments)
        {
            // A 360 degree angle gives the closed ring with no end caps.
            return CreateTorus(name, parent, segments, 360f);
        }

        /// <summary>
        /// Builds a grid of rings with vertices shared between neighbouring quads, which gives
        /// smooth normals, unlike the flat-shaded shapes elsewhere in this class. Flat end discs
        /// are added only for partial sweeps.
        /// </summary>
        public static GameObject CreateTorus(string name, Transform parent, int segments, float angle)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            var mesh = new Mesh { name = "Torus" };

            // Angles at or below 0, or at or above 359.9, count as a full ring. An angle of 90
            // gives a quarter wedge from 0 to π/2 radians.
            bool sweepsFull = angle <= 0f || angle >= 359.9f;
            float sweep = sweepsFull ? Mathf.PI * 2f : angle * Mathf.Deg2Rad;
            // The major count is used without clamping. The cross-section gets three quarters of
            // it, with integer division and a floor of 4: 16 gives 12, while 5 gives 3 and is
            // raised to 4.
            int major = segments;
            int minor = Mathf.Max(segments * 3 / 4, 4);
            // Radial extent 0.20 → 0.50, height -0.15 → 0.15.
            float majorR = 0.35f;
            float minorR = 0.15f;
            // A full ring needs only major rings because the last quad wraps back to ring 0. A
            // wedge needs one extra ring so the sweep ends exactly at the requested angle: 8
            // segments and 90 degrees give 9 rings at 11.25 degree steps.
            int ringCount = sweepsFull ? major : major + 1;

            var verts = new List<Vector3>(ringCount * minor);
            var norms = new List<Vector3>(ringCount * minor);
            var uvs   = new List<Vector2>(ringCount * minor);

            for (int i = 0; i < ringCount; i++)
            {
                // Ring i sits at angle i / major × sweep. For a full ring i never reaches major,
                // so the angle 2π is not duplicated.
                float mi = (float)i / major * sweep;
                float cosM = Mathf.Cos(mi), sinM = Mathf.Sin(mi);
                // Rings are centred on the major circle of radius 0.35 in the XZ plane, starting
                // on the +X axis and turning toward +Z.
                Vector3 ringCenter = new Vector3(cosM * majorR, 0f, sinM * majorR);
                Vector3 radialDir = new Vector3(cosM, 0, sinM);
                for (int j = 0; j < minor; j++)
                {
                    float mj = (float)j / minor * Mathf.PI * 2f;
                    // The offset lies in the plane of the radial direction and Y, so its direction
                    // is also the true surface normal of the torus at that vertex.
                    Vector3 offset = radialDir * (Mathf.Cos(mj) * minorR)
                                   + Vector3.up * (Mathf.Sin(mj) * minorR);
                    verts.Add(ringCenter + offset);
                    norms.Add(offset.normalized);
                    // U = i / major reaches 1 only on the extra ring of a wedge, and V = j / minor
                    // always stays below 1.
                    uvs.Add(new Vector2((float)i / major, (float)j / minor));
                }
            }
            var tris = new List<int>();
            for (int i = 0; i < major; i++)
            {
                // The next ring index wraps to 0 for a full ring. A wedge uses i + 1, which exists
                // because ringCount is major + 1 in that case.
                int n = sweepsFull ? (i + 1) % major : i + 1;
                for (int j = 0; j < minor; j++)
                {
                    // j2 wraps around the cross-section so the last quad closes the tube.
                    int j2 = (j + 1) % minor;
                    // a and d lie on ring i, b and c on the next ring, and both triangles share
                    // the diagonal from a to c.
                    int a = i * minor + j, b = n * minor + j, c = n * minor + j2, d = i * minor + j2;
                    tris.Add(a); tris.Add(c); tris.Add(b);
                    tris.Add(a); tris.Add(d); tris.Add(c);
                }
            }
            // Partial wedges get disc end caps so they aren't open tubes.
            if (!sweepsFull)
            {
                // Caps are appended after the ring vertices so the ring indices above stay valid.
                // The start cap sits at angle 0 and the end cap at the sweep angle.
                EmitTorusCap(verts, norms, uvs, tris, 0f,    majorR, minorR, minor, true);
                EmitTorusCap(verts, norms, uvs, tris, sweep, majorR, minorR, minor, false);
            }
            mesh.SetVertices(verts); mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs); mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();

            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }

        // Disc end cap for a torus wedge — a triangle fan covering the minor
        // cross-section at the start or end of the sweep.
        static void EmitTorusCap(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs,
                                 List<int> tris, float majorAngle,
                                 float majorR, float minorR, int minorSegs, bool startCap)
        {
            // Uses the same centre and radial direction as the ring at this angle, so the cap rim
            // lines up with the tube's edge vertices.
            float cosA = Mathf.Cos(majorAngle), sinA = Mathf.Sin(majorAngle);
            Vector3 center = new Vector3(cosA * majorR, 0f, sinA * majorR);
            Vector3 radialDir = new Vector3(cosA, 0, sinA);
            // The tangent points in the direction of increasing sweep angle. At angle 0 it is (0,
            // 0, 1), so the start cap normal is (0, 0, -1), facing away from the wedge.
            Vector3 tangentDir = new Vector3(-sinA, 0, cosA);
            Vector3 normal = startCap ? -tangentDir : tangentDir;

            // Cap vertices are kept separate from the tube so they can all carry one flat normal.
            int baseIdx = verts.Count;
            verts.Add(center);
            norms.Add(normal);
            uvs.Add(new Vector2(0.5f, 0.5f));
            // Looping to minorSegs inclusive adds one extra rim point at the same position as the
            // first, so the fan closes without wrapping indices. Each cap has minorSegs + 2
            // vertices.
            for (int j = 0; j <= minorSegs; j++)
            {
                float t = (float)j / minorSegs * Mathf.PI * 2f;
                float cosT = Mathf.Cos(t), sinT = Mathf.Sin(t);
                verts.Add(center + radialDir * (cosT * minorR) + Vector3.up * (sinT * minorR));
                norms.Add(normal);
                // UVs map the disc onto the circle inscribed in the unit square, with its centre
                // at (0.5, 0.5).
                uvs.Add(new Vector2(cosT * 0.5f + 0.5f, sinT * 0.5f + 0.5f));
            }
            for (int j = 0; j < minorSegs; j++)
            {
                int a = baseIdx + 1 + j;
                int b = baseIdx + 1 + j + 1;
                // Pick the triangle ordering whose geometric normal matches
                // the desired cap normal, so backface culling doesn't hide it.
                Vector3 ab = verts[a] - verts[baseIdx];
                Vector3 ac = verts[b] - verts[baseIdx];
                // A positive dot product means the cross product of the two rim offsets already
                // points along the cap normal, so the rim order is kept.
                bool abWins = Vector3.Dot(Vector3.Cross(ab, ac), normal) > 0f;
                if (abWins) { tris.Add(baseIdx); tris.Add(a); tris.Add(b); }
                else        { tris.Add(baseIdx); tris.Add(b); tris.Add(a); }
            }
        }

        /// <summary>Tube — a hollow cylinder: outer and inner walls joined by
        /// top and bottom ring bands. The inner radius is set by taper.</summary>
        public static GameObject CreateTube(string name, Transform parent,
                                            int segments, float taper)
        {
            // A 360 degree angle gives a closed tube with no end caps.
            return CreateTube(name, parent, segments, taper, 360f);
        }

        /// <summary>
        /// Outer radius 0.5 and height 1, from y = -0.5 to 0.5. Each segment adds four flat quads,
        /// and a partial sweep adds two rectangular end faces.
        /// </summary>
        public static GameObject CreateTube(string name, Transform parent,
                                            int segments, float taper, float angle)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            var mesh = new Mesh { name = "Tube" };
            float outerR = 0.5f;
            // The inner radius is a fraction of the outer one: taper 0.6 gives 0.3, and taper 1.2
            // clamps to 0.95 and gives 0.475. A taper of 0 or below collapses the inner wall onto
            // the axis.
            float innerR = outerR * Mathf.Clamp(taper, 0f, 0.95f);
            // Same full-sweep rule as the torus: 0 or below, or 359.9 and above, means a full
            // circle.
            bool sweepsFull = angle <= 0f || angle >= 359.9f;
            float sweep = sweepsFull ? Mathf.PI * 2f : angle * Mathf.Deg2Rad;

            var verts = new List<Vector3>(); var norms = new List<Vector3>();
            var tris = new List<int>(); var uvs = new List<Vector2>();

            // Precompute cos/sin per ring so all faces share the same edge.
            float[] cosR = new float[segments + 1];
            float[] sinR = new float[segments + 1];
            // The arrays hold segments + 1 angles, so the last segment reads its far edge from
            // index segments. For a partial sweep that index is exactly the sweep end used by the
            // end face.
            for (int s = 0; s <= segments; s++)
            {
                // With 8 segments and a 180 degree angle, the angles step by 22.5 degrees from 0
                // to 180.
                float a = (s / (float)segments) * sweep;
                cosR[s] = Mathf.Cos(a);
                sinR[s] = Mathf.Sin(a);
            }

            // Each segment emits its outer wall, inner wall, top band and bottom band in that
            // order. Each comes from one AddQuad call given four corners and a single normal.
            for (int s = 0; s < segments; s++)
            {
                // s1 is the next angle index, and its sine is held in s1v so the names do not
                // clash.
                int s1 = s + 1;
                float c0 = cosR[s],  s0 = sinR[s];
                float c1 = cosR[s1], s1v = sinR[s1];
                // Segment midpoint angle gives the radial outward normal.
                float midA = ((s + 0.5f) / segments) * sweep;
                Vector3 radial = new Vector3(Mathf.Cos(midA), 0, Mathf.Sin(midA));

                // Outer wall
                BeveledPrimitives.AddQuad(verts, norms, tris, uvs,
                    new Vector3(c0*outerR, -0.5f, s0*outerR),
                    new Vector3(c0*outerR,  0.5f, s0*outerR),
                    new Vector3(c1*outerR,  0.5f, s1v*outerR),
                    new Vector3(c1*outerR, -0.5f, s1v*outerR), radial);
                // Inner wall
                Vector3 inward = -radial;
                // The inner wall lists its corners starting from the far angle c1, the reverse of
                // the outer wall, so its corner order flips along with its normal. The top and
                // bottom bands likewise run in opposite directions for their up and down normals.
                BeveledPrimitives.AddQuad(verts, norms, tris, uvs,
                    new Vector3(c1*innerR, -0.5f, s1v*innerR),
                    new Vector3(c1*innerR,  0.5f, s1v*innerR),
                    new Vector3(c0*innerR,  0.5f, s0*innerR),
                    new Vector3(c0*innerR, -0.5f, s0*innerR), inward);
                // Top ring band
                BeveledPrimitives.AddQuad(verts, norms, tris, uvs,
                    new Vector3(c0*outerR, 0.5f, s0*outerR),
                    new Vector3(c0*innerR, 0.5f, s0*innerR),
                    new Vector3(c1*innerR, 0.5f, s1v*innerR),
                    new Vector3(c1*outerR, 0.5f, s1v*outerR), Vector3.up);
                // Bottom ring band
                BeveledPrimitives.AddQuad(verts, norms, tris, uvs,
                    new Vector3(c1*outerR, -0.5f, s1v*outerR),
                    new Vector3(c1*innerR, -0.5f, s1v*innerR),
                    new Vector3(c0*innerR, -0.5f, s0*innerR),
                    new Vector3(c0*outerR, -0.5f, s0*outerR), Vector3.down);
            }
            // Partial sweep: outward-facing end caps so the wedge looks closed.
            // For a 360 sweep start and end are the same seam so no caps needed.
            if (!sweepsFull)
            {
                // The starting cap faces -tangent-of-sweep-start; the ending
                // cap faces +tangent-of-sweep-end.
                BeveledPrimitives.AddQuad(verts, norms, tris, uvs,
                    new Vector3(cosR[0]*innerR, -0.5f, sinR[0]*innerR),
                    new Vector3(cosR[0]*innerR,  0.5f, sinR[0]*innerR),
                    new Vector3(cosR[0]*outerR,  0.5f, sinR[0]*outerR),
                    new Vector3(cosR[0]*outerR, -0.5f, sinR[0]*outerR),
                    new Vector3(sinR[0], 0, -cosR[0]));
                // The start face uses normal (sin, 0, -cos) of the first angle and the end face
                // (-sin, 0, cos) of the last; with a 90 degree sweep these are (0, 0, -1) and (-1,
                // 0, 0). The start face runs its corners inner to outer and the end face outer to
                // inner, to match the opposite normals.
                BeveledPrimitives.AddQuad(verts, norms, tris, uvs,
                    new Vector3(cosR[segments]*outerR, -0.5f, sinR[segments]*outerR),
                    new Vector3(cosR[segments]*outerR,  0.5f, sinR[segments]*outerR),
                    new Vector3(cosR[segments]*innerR,  0.5f, sinR[segments]*innerR),
                    new Vector3(cosR[segments]*innerR, -0.5f, sinR[segments]*innerR),
                    new Vector3(-sinR[segments], 0, cosR[segments]));
            }

            // Assigning the triangle array after the vertices also recalculates the bounds in
            // Unity, so no separate call is made.
            mesh.vertices = verts.ToArray(); mesh.normals = norms.ToArray();
            mesh.triangles = tris.ToArray(); mesh.uv = uvs.ToArray();
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }

        /// <summary>Flanged Cylinder — full-width flanges at the top and bottom
        /// joined by a narrower body whose radius is set by taper.</summary>
        public static GameObject CreateFlangedCylinder(string name, Transform parent,
                                                       int segments, float taper)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            var mesh = new Mesh { name = "FlangedCylinder" };
            float outerR = 0.5f;
            // The body radius never drops below 0.15 or rises above 0.475: taper 0 gives 0.15, and
            // taper 0.8 gives 0.4.
            float bodyR = outerR * Mathf.Clamp(taper, 0.3f, 0.95f);
            float ringT = 0.15f;     // flange height at each end
            float halfH = 0.5f;      // body from y=-0.5 to y=0.5
            // The flanges occupy y = -0.5 to -0.35 and y = 0.35 to 0.5, leaving the body from
            // -0.35 to 0.35.
            float botY = -halfH, botRing = botY + ringT;
            float topY = halfH, topRing = topY - ringT;

            var verts = new List<Vector3>(); var norms = new List<Vector3>();
            var tris = new List<int>(); var uvs = new List<Vector2>();

            // Only full circles are built, so the last entry lies at 2π, on the same position as
            // the first, and closes the ring.
            float[] cosR = new float[segments + 1];
            float[] sinR = new float[segments + 1];
            for (int s = 0; s <= segments; s++)
            {
                float a = s / (float)segments * Mathf.PI * 2f;
                cosR[s] = Mathf.Cos(a);
                sinR[s] = Mathf.Sin(a);
            }

            // Each segment emits its slice of every face from top to bottom: cap, flange wall,
            // flange underside, body, lower flange top, lower flange wall and bottom cap. The
            // profile thus steps in from radius 0.5 to the body radius and back out.
            for (int s = 0; s < segments; s++)
            {
                int s1 = s + 1;
                float c0 = cosR[s],  s0 = sinR[s];
                float c1 = cosR[s1], s1v = sinR[s1];
                // The segment's mid-angle gives the outward normal shared by the three vertical
                // walls.
                float midA = (s + 0.5f) / segments * Mathf.PI * 2f;
                Vector3 radial = new Vector3(Mathf.Cos(midA), 0, Mathf.Sin(midA));
                // Top cap
                int tc = verts.Count;
                // Each segment adds its own wedge of the top cap: a fresh centre vertex plus the
                // two rim points, all facing up.
                verts.Add(new Vector3(0, topY, 0)); verts.Add(new Vector3(c0*outerR, topY, s0*outerR));
                verts.Add(new Vector3(c1*outerR, topY, s1v*outerR));
                norms.Add(Vector3.up); norms.Add(Vector3.up); norms.Add(Vector3.up);
                uvs.Add(new Vector2(0.5f,0.5f)); uvs.Add(new Vector2(c0*0.5f+0.5f, s0*0.5f+0.5f)); uvs.Add(new Vector2(c1*0.5f+0.5f, s1v*0.5f+0.5f));
                // The top cap winds tc, tc+2, tc+1 and the bottom cap bc, bc+1, bc+2, so the two
                // fans face opposite ways.
                tris.Add(tc); tris.Add(tc+2); tris.Add(tc+1);
                // Top flange outer wall
                BeveledPrimitives.AddQuad(verts, norms, tris, uvs,
                    new Vector3(c0*outerR, topRing, s0*outerR), new Vector3(c0*outerR, topY, s0*outerR),
                    new Vector3(c1*outerR, topY, s1v*outerR), new Vector3(c1*outerR, topRing, s1v*outerR), radial);
                // Top flange underside
                BeveledPrimitives.AddQuad(verts, norms, tris, uvs,
                    new Vector3(c1*outerR, topRing, s1v*outerR), new Vector3(c1*bodyR, topRing, s1v*bodyR),
                    new Vector3(c0*bodyR, topRing, s0*bodyR), new Vector3(c0*outerR, topRing, s0*outerR), Vector3.down);
                // Body between the flanges
                BeveledPrimitives.AddQuad(verts, norms, tris, uvs,
                    new Vector3(c0*bodyR, botRing, s0*bodyR), new Vector3(c0*bodyR, topRing, s0*bodyR),
                    new Vector3(c1*bodyR, topRing, s1v*bodyR), new Vector3(c1*bodyR, botRing, s1v*bodyR), radial);
                // Bottom flange upper face
                BeveledPrimitives.AddQuad(verts, norms, tris, uvs,
                    new Vector3(c0*outerR, botRing, s0*outerR),
                    new Vector3(c0*bodyR, botRing, s0*bodyR),
                    new Vector3(c1*bodyR, botRing, s1v*bodyR),
                    new Vector3(c1*outerR, botRing, s1v*outerR), Vector3.up);
                // Bottom flange outer wall, then bottom cap.
                BeveledPrimitives.AddQuad(verts, norms, tris, uvs,
                    new Vector3(c0*outerR, botY, s0*outerR), new Vector3(c0*outerR, botRing, s0*outerR),
                    new Vector3(c1*outerR, botRing, s1v*outerR), new Vector3(c1*outerR, botY, s1v*outerR), radial);
                // The bottom cap wedge mirrors the top one at y = -0.5, with downward normals.
                int bc = verts.Count;
                verts.Add(new Vector3(0, botY, 0)); verts.Add(new Vector3(c0*outerR, botY, s0*outerR));
                verts.Add(new Vector3(c1*outerR, botY, s1v*outerR));
                norms.Add(Vector3.down); norms.Add(Vector3.down); norms.Add(Vector3.down);
                uvs.Add(new Vector2(0.5f,0.5f)); uvs.Add(new Vector2(c0*0.5f+0.5f, s0*0.5f+0.5f)); uvs.Add(new Vector2(c1*0.5f+0.5f, s1v*0.5f+0.5f));
                tris.Add(bc); tris.Add(bc+1); tris.Add(bc+2);
            }
            // The bounds follow from the triangle assignment, as in the other builders.
            mesh.vertices = verts.ToArray(); mesh.normals = norms.ToArray();
            mesh.triangles = tris.ToArray(); mesh.uv = uvs.ToArray();
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }

        /// <summary>Dome — circular base with a rounded top rising to an apex
        /// at y = 0.5.</summary>
        public static GameObject CreateDome(string name, Transform parent, int segments)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            var mesh = new Mesh { name = "Dome" };

            int sides = segments;
            // The number of latitude bands is half the segment count, with a floor of 2: 16
            // segments give 8 bands, and 3 give 2. The sides count is used unclamped.
            int rings = Mathf.Max(segments / 2, 2);
            var verts = new List<Vector3>(); var norms = new List<Vector3>();
            var tris = new List<int>(); var uvs = new List<Vector2>();

            // Base cap (bottom face)
            int baseStart = verts.Count;
            // The base is a fan around a centre at y = -0.5, with radius 0.5, facing down.
            verts.Add(new Vector3(0, -0.5f, 0));
            norms.Add(Vector3.down);
            uvs.Add(new Vector2(0.5f, 0.5f));
            for (int i = 0; i < sides; i++)
            {
                float a = (i / (float)sides) * Mathf.PI * 2f;
                float cosA = Mathf.Cos(a) * 0.5f;
                float sinA = Mathf.Sin(a) * 0.5f;
                verts.Add(new Vector3(cosA, -0.5f, sinA));
                norms.Add(Vector3.down);
                uvs.Add(new Vector2(cosA + 0.5f, sinA + 0.5f));
            }
            for (int i = 0; i < sides; i++)
            {
                // next wraps so the final wedge closes the circle.
                int next = (i + 1) % sides;
                tris.Add(baseStart);
                tris.Add(baseStart + 1 + i);
                tris.Add(baseStart + 1 + next);
            }

            // Dome surface: latitude rings from the base up to the apex
            for (int r = 0; r < rings; r++)
            {
                // Latitude runs from 0 at the base to π/2 at the top.
                float lat0 = (r / (float)rings) * Mathf.PI * 0.5f;
                float lat1 = ((r + 1) / (float)rings) * Mathf.PI * 0.5f;
                // Height is sin(lat) - 0.5 while the ring radius is 0.5 cos(lat). The profile is
                // therefore a quarter ellipse 0.5 wide and 1 tall, from the base rim at y = -0.5
                // to the apex at y = 0.5. With 2 bands the middle ring sits at y ≈ 0.207 with
                // radius ≈ 0.354.
                float yLat0 = Mathf.Sin(lat0) - 0.5f;
                float yLat1 = Mathf.Sin(lat1) - 0.5f;
                float rLat0 = Mathf.Cos(lat0) * 0.5f, rLat1 = Mathf.Cos(lat1) * 0.5f;

                for (int s = 0; s < sides; s++)
                {
                    // Longitude steps once per side. Ring points are recomputed for each face
                    // rather than shared, so every face is flat-shaded.
                    float lng0 = (s / (float)sides) * Mathf.PI * 2f;
                    float lng1 = ((s + 1) / (float)sides) * Mathf.PI * 2f;
                    Vector3 p00 = new Vector3(Mathf.Cos(lng0) * rLat0, yLat0, Mathf.Sin(lng0) * rLat0);
                    Vector3 p01 = new Vector3(Mathf.Cos(lng1) * rLat0, yLat0, Mathf.Sin(lng1) * rLat0);
                    Vector3 p10 = new Vector3(Mathf.Cos(lng0) * rLat1, yLat1, Mathf.Sin(lng0) * rLat1);
                    Vector3 p11 = new Vector3(Mathf.Cos(lng1) * rLat1, yLat1, Mathf.Sin(lng1) * rLat1);
                    // Each corner's direction from the base centre (0, -0.5, 0) is taken, and the
                    // four are averaged into one normal for the whole face.
                    Vector3 center = (p00 - new Vector3(0, -0.5f, 0)).normalized;
                    Vector3 c01 = (p01 - new Vector3(0, -0.5f, 0)).normalized;
                    Vector3 c10 = (p10 - new Vector3(0, -0.5f, 0)).normalized;
                    Vector3 c11 = (p11 - new Vector3(0, -0.5f, 0)).normalized;
                    Vector3 faceNormal = ((center + c01 + c10 + c11) * 0.25f).normalized;

                    float u0 = s / (float)sides, u1 = (s+1) / (float)sides;
                    float v0 = r / (float)rings, v1 = (r+1) / (float)rings;

                    // In the top band lat1 is π/2, so p10 and p11 both collapse onto the apex,
                    // their radius cos(π/2) × 0.5 being practically zero. A single triangle
                    // replaces the quad there to avoid a degenerate half.
                    if (r == rings - 1)
                    {
                        // Top apex: triangle
                        int t = verts.Count;
                        verts.Add(p00); verts.Add(p10); verts.Add(p01);
                        norms.Add(faceNormal); norms.Add(faceNormal); norms.Add(faceNormal);
                        // The apex UV sits halfway between u0 and u1, at the top of the band.
                        uvs.Add(new Vector2(u0, v0)); uvs.Add(new Vector2((u0+u1)*0.5f, v1)); uvs.Add(new Vector2(u1, v0));
                        tris.Add(t); tris.Add(t+1); tris.Add(t+2);
                    }
                    else
                    {
                        // Every lower band gets a quad p00, p10, p11, p01, split along p00 to p11
                        // with the same winding as the apex triangle.
                        int q = verts.Count;
                        verts.Add(p00); verts.Add(p10); verts.Add(p11); verts.Add(p01);
                        norms.Add(faceNormal); norms.Add(faceNormal); norms.Add(faceNormal); norms.Add(faceNormal);
                        uvs.Add(new Vector2(u0, v0)); uvs.Add(new Vector2(u0, v1)); uvs.Add(new Vector2(u1, v1)); uvs.Add(new Vector2(u1, v0));
                        tris.Add(q); tris.Add(q+1); tris.Add(q+2);
                        tris.Add(q); tris.Add(q+2); tris.Add(q+3);
                    }
                }
            }

            mesh.vertices = verts.ToArray(); mesh.normals = norms.ToArray();
            mesh.triangles = tris.ToArray(); mesh.uv = uvs.ToArray();
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }

        /// <summary>Dish — a thin parabolic bowl spanning the full unit width
        /// and height. A front surface, a back surface offset along its
        /// normals, and a rim joining their outer edges.</summary>
        public static GameObject CreateDish(string name, Transform parent,
                                             int segments)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            var mesh = new Mesh { name = "Dish" };

            int sides = segments;
            // At least 3 rings are used, and 16 segments give 8. The sides count is used
            // unclamped.
            int rings = Mathf.Max(segments / 2, 3);
            // The dish spans the full unit width (radius 0.5); wallOffset is
            // the shell thickness.
            float radius = 0.5f;
            float wallOffset = 0.025f;

            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var tris = new List<int>();
            var uvs = new List<Vector2>();

            // Front face: parabolic bowl, normals on the concave side.
            int baseStart = verts.Count;
            // The bowl's lowest point is the centre at y = -0.5, with its normal straight up into
            // the bowl.
            verts.Add(new Vector3(0, -0.5f, 0));
            norms.Add(Vector3.up);
            uvs.Add(new Vector2(0.5f, 0.5f));
            // Ring r sits at fraction f = r / rings of the radius and at height -0.5 + f². The
            // surface is therefore y = -0.5 + 4 × radius², reaching the rim at radius 0.5 and
            // height 0.5. With 4 rings the second ring is at f = 0.5: radius 0.25, height -0.25.
            for (int r = 1; r <= rings; r++)
            {
                float f = r / (float)rings;
                float y = -0.5f + f * f;
                float rr = f * radius;
                // ny is the slope dy/d(radius) = 8 × radius = 4f, and the vector (-ny × radial, 1)
                // is perpendicular to that slope, pointing into the bowl. At the rim the slope is
                // 4.
                float ny = 4f * f;
                // Vertices on this surface are shared between neighbouring faces, so it is
                // smoothly shaded. Ring r starts at index baseStart + 1 + (r - 1) × sides.
                for (int s = 0; s < sides; s++)
                {
                    float ang = (s / (float)sides) * Mathf.PI * 2f;
                    float cosA = Mathf.Cos(ang), sinA = Mathf.Sin(ang);
                    verts.Add(new Vector3(cosA * rr, y, sinA * rr));
                    norms.Add(new Vector3(-cosA * ny, 1, -sinA * ny).normalized);
                    uvs.Add(new Vector2(cosA * f * 0.5f + 0.5f, sinA * f * 0.5f + 0.5f));
                }
            }
            // The innermost fan joins the centre to ring 1, winding centre, next, s, so it faces
            // up into the bowl.
            for (int s = 0; s < sides; s++)
            {
                int next = (s + 1) % sides;
                tris.Add(baseStart);
                tris.Add(baseStart + 1 + next);
                tris.Add(baseStart + 1 + s);
            }
            // Each pass joins ring r + 1 to ring r + 2, counted from 1, so rings - 1 bands of
            // quads follow the centre fan.
            for (int r = 0; r < rings - 1; r++)
            {
                int innerBase = baseStart + 1 + r * sides;
                int outerBase = innerBase + sides;
                for (int s = 0; s < sides; s++)
                {
                    int next = (s + 1) % sides;
                    // Each quad is split along the diagonal from s on the inner ring to next on
                    // the outer ring.
                    tris.Add(innerBase + s); tris.Add(innerBase + next); tris.Add(outerBase + next);
                    tris.Add(innerBase + s); tris.Add(outerBase + next); tris.Add(outerBase + s);
                }
            }

            // Back face: the same bowl offset along its normals, facing outward.
            int backOffset = verts.Count;
            // The back centre is pushed straight down by the wall offset, to y = -0.525, since the
            // front normal there points straight up.
            verts.Add(new Vector3(0, -0.5f - wallOffset, 0));
            norms.Add(Vector3.down);
            uvs.Add(new Vector2(0.5f, 0.5f));
            for (int r = 1; r <= rings; r++)
            {
                float f = r / (float)rings;
                float y = -0.5f + f * f;
                float rr = f * radius;
                float ny = 4f * f;
                for (int s = 0; s < sides; s++)
                {
                    float ang = (s / (float)sides) * Mathf.PI * 2f;
                    float cosA = Mathf.Cos(ang), sinA = Mathf.Sin(ang);
                    Vector3 n = new Vector3(-cosA * ny, 1, -sinA * ny).normalized;
                    // Each back vertex is the front vertex moved against its normal by 0.025, so
                    // the shell keeps that thickness along the normals. At the rim the normal is
                    // (-4 × radial, 1) / √17, which moves the back rim about 0.024 outward and
                    // 0.006 down, to a radius of about 0.524.
                    verts.Add(new Vector3(cosA * rr, y, sinA * rr) - n * wallOffset);
                    // Back normals are the front normals negated, pointing away from the bowl.
                    norms.Add(-n);
                    uvs.Add(new Vector2(cosA * f * 0.5f + 0.5f, sinA * f * 0.5f + 0.5f));
                }
            }
            // The back fan and back bands both reverse the order used on the front, so they face
            // the opposite way.
            for (int s = 0; s < sides; s++)
            {
                int next = (s + 1) % sides;
                tris.Add(backOffset);
                tris.Add(backOffset + 1 + s);
                tris.Add(backOffset + 1 + next);
            }
            for (int r = 0; r < rings - 1; r++)
            {
                int innerBase = backOffset + 1 + r * sides;
                int outerBase = innerBase + sides;
                for (int s = 0; s < sides; s++)
                {
                    int next = (s + 1) % sides;
                    tris.Add(innerBase + s); tris.Add(outerBase + next); tris.Add(innerBase + next);
                    tris.Add(innerBase + s); tris.Add(outerBase + s);    tris.Add(outerBase + next);
                }
            }

            // Rim — connects outer boundary of front and back faces.
            int frontRimBase = baseStart + 1 + (rings - 1) * sides;
            int backRimBase  = backOffset + 1 + (rings - 1) * sides;
            int rimStart = verts.Count;
            for (int s = 0; s < sides; s++)
            {
                float ang = (s / (float)sides) * Mathf.PI * 2f;
                Vector3 sideNorm = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
                // Rim vertices copy positions already in the two outer rings but get their own
                // horizontal radial normals, so the edge is shaded as a band. They are stored in
                // pairs: front at rimStart + 2s, back at rimStart + 2s + 1.
                verts.Add(verts[frontRimBase + s]); norms.Add(sideNorm); uvs.Add(new Vector2((float)s / sides, 1));
                verts.Add(verts[backRimBase + s]);  norms.Add(sideNorm); uvs.Add(new Vector2((float)s / sides, 0));
            }
            for (int s = 0; s < sides; s++)
            {
                int next = (s + 1) % sides;
                // fa and fb are the front and back points at s, while bb is the front point and ba
                // the back point at next.
                int fa = rimStart + s * 2, fb = rimStart + s * 2 + 1;
                int ba = rimStart + next * 2 + 1, bb = rimStart + next * 2;
                // Two triangles join each pair of neighbouring columns, and next wraps to 0 so the
                // last quad closes the rim.
                tris.Add(fa); tris.Add(bb); tris.Add(ba);
                tris.Add(fa); tris.Add(ba); tris.Add(fb);
            }

            mesh.vertices = verts.ToArray(); mesh.normals = norms.ToArray();
            mesh.triangles = tris.ToArray(); mesh.uv = uvs.ToArray();
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }

        /// <summary>Cone — circular base tapering to apex at top.</summary>
        public static GameObject CreateCone(string name, Transform parent, int segments)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            var mesh = new Mesh { name = "Cone" };
            // The apex is at y = 0.5, above a base circle of radius 0.5 at y = -0.5.
            Vector3 apex = new Vector3(0, 0.5f, 0);
            var verts = new List<Vector3>(); var norms = new List<Vector3>();
            var tris = new List<int>(); var uvs = new List<Vector2>();
            // Base ring positions are computed once and reused by the cap and the sides, so their
            // edges coincide.
            var basePts = new Vector3[segments];
            for (int i = 0; i < segments; i++)
            {
                float a = (i / (float)segments) * Mathf.PI * 2f;
                basePts[i] = new Vector3(Mathf.Cos(a) * 0.5f, -0.5f, Mathf.Sin(a) * 0.5f);
            }
            // Base cap
            int baseStart = verts.Count;
            verts.Add(new Vector3(0, -0.5f, 0)); norms.Add(Vector3.down);
            uvs.Add(new Vector2(0.5f, 0.5f));
            for (int i = 0; i < segments; i++)
            {
                verts.Add(basePts[i]); norms.Add(Vector3.down);
                uvs.Add(new Vector2(basePts[i].x + 0.5f, basePts[i].z + 0.5f));
            }
            // The base fan uses the same winding as the dome's base, facing down.
            for (int i = 0; i < segments; i++)
            {
                int next = (i + 1) % segments;
                tris.Add(baseStart); tris.Add(baseStart + 1 + i); tris.Add(baseStart + 1 + next);
            }
            // Lateral surface: one triangle per segment, normal tilted by the
            // slope at the segment's mid-angle
            for (int i = 0; i < segments; i++)
            {
                int next = (i + 1) % segments;
                float a0 = (i + 0.5f) / segments * Mathf.PI * 2f;
                // Atan2(0.5, 1) is the tilt for a cone of radius 0.5 and height 1, about 26.57
                // degrees. It gives a normal of 0.894 along the segment's mid-angle radial plus
                // 0.447 up, perpendicular to the line from the rim to the apex.
                Vector3 normal = (new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)) * Mathf.Cos(Mathf.Atan2(0.5f, 1f)) + Vector3.up * Mathf.Sin(Mathf.Atan2(0.5f, 1f))).normalized;
                int q = verts.Count;
                // Every lateral triangle gets its own copy of the apex and rim points, so the
                // sides are flat-shaded and the apex vertex is repeated once per segment.
                verts.Add(basePts[i]); verts.Add(basePts[next]); verts.Add(apex);
                norms.Add(normal); norms.Add(normal); norms.Add(normal);
                uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(0.5f, 1));
                // The order base i, apex, base next follows the q, q+2, q+1 pattern used for the
                // flat quads elsewhere.
                tris.Add(q); tris.Add(q + 2); tris.Add(q + 1);
            }
            mesh.vertices = verts.ToArray(); mesh.normals = norms.ToArray();
            mesh.triangles = tris.ToArray(); mesh.uv = uvs.ToArray();
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }

        /// <summary>Half Cylinder — semicircular cross-section extruded along Z,
        /// closed by front and back semicircle caps and a flat panel at X=0.</summary>
        public static GameObject CreateHalfCylinder(string name, Transform parent,
                                                    int segments)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            var mesh = new Mesh { name = "HalfCylinder" };

            int segs = segments;
            // segs steps need segs + 1 points along the half circle.
            int ringCount = segs + 1;

            // Semicircle cross-section in the XY plane.
            // Angle from -90° to +90° (front half only, left→right)
            var xyPts = new Vector2[ringCount];
            for (int i = 0; i < ringCount; i++)
            {
                float t = (float)i / segs;
                // Angles from -90 to +90 degrees at radius 0.5 trace from (0, -0.5) through (0.5,
                // 0) to (0, 0.5). The curve bulges toward +X, and the shape occupies x from 0 to
                // 0.5 rather than being centred. With 4 segments the points sit at -90, -45, 0, 45
                // and 90 degrees.
                float angle = -Mathf.PI * 0.5f + t * Mathf.PI;  // -90 to +90
                float cosA = Mathf.Cos(angle) * 0.5f;
                float sinA = Mathf.Sin(angle) * 0.5f;
                xyPts[i] = new Vector2(cosA, sinA);
            }

            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var tris = new List<int>();
            var uvs = new List<Vector2>();

            // Front cap at Z=0.5
            int frontStart = verts.Count;
            // The fan centre is the origin, the midpoint of the flat side. The first and last arc
            // points lie on that side, so the fan covers the whole half disc.
            verts.Add(new Vector3(0, 0, 0.5f));
            normals.Add(Vector3.forward);
            uvs.Add(new Vector2(0.5f, 0.5f));
            for (int i = 0; i < ringCount; i++)
            {
                verts.Add(new Vector3(xyPts[i].x, xyPts[i].y, 0.5f));
                normals.Add(Vector3.forward);
                uvs.Add(new Vector2(xyPts[i].x + 0.5f, xyPts[i].y + 0.5f));
            }
            // One triangle is made for each pair of consecutive arc points, segs in all.
            for (int i = 0; i < ringCount - 1; i++)
            {
                tris.Add(frontStart);
                tris.Add(frontStart + 1 + i);
                tris.Add(frontStart + 1 + i + 1);
            }

            // Back cap at Z=-0.5
            int backStart = verts.Count;
            verts.Add(new Vector3(0, 0, -0.5f));
            normals.Add(Vector3.back);
            uvs.Add(new Vector2(0.5f, 0.5f));
            for (int i = 0; i < ringCount; i++)
            {
                verts.Add(new Vector3(xyPts[i].x, xyPts[i].y, -0.5f));
                normals.Add(Vector3.back);
                uvs.Add(new Vector2(xyPts[i].x + 0.5f, xyPts[i].y + 0.5f));
            }
            // The back fan swaps the last two indices so it faces -Z.
            for (int i = 0; i < ringCount - 1; i++)
            {
                tris.Add(backStart);
                tris.Add(backStart + 1 + i + 1);
                tris.Add(backStart + 1 + i);
            }

            // Left rectangular side panel (X=0 plane)
            int leftCap = verts.Count;
            verts.Add(new Vector3(0, -0.5f, 0.5f));
            verts.Add(new Vector3(0, -0.5f, -0.5f));
            verts.Add(new Vector3(0, 0.5f, -0.5f));
            verts.Add(new Vector3(0, 0.5f, 0.5f));
            normals.Add(Vector3.left); normals.Add(Vector3.left);
            normals.Add(Vector3.left); normals.Add(Vector3.left);
            uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0));
            uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
            tris.Add(leftCap); tris.Add(leftCap + 2); tris.Add(leftCap + 1);
            tris.Add(leftCap); tris.Add(leftCap + 3); tris.Add(leftCap + 2);

            // Curved face — one quad per segment with its mid-angle normal
            for (int i = 0; i < segs; i++)
            {
                Vector2 p0 = xyPts[i];
                Vector2 p1 = xyPts[i + 1];
                // Both corner directions are unit radial vectors before averaging. The factor 2
                // cancels once the average is normalised, leaving the direction of the segment's
                // mid-angle.
                Vector3 c0 = new Vector3(p0.x, p0.y, 0f).normalized * 2f;
                Vector3 c1 = new Vector3(p1.x, p1.y, 0f).normalized * 2f;
                Vector3 normal = ((c0 + c1) * 0.5f).normalized;

                int q = verts.Count;
                verts.Add(new Vector3(p0.x, p0.y, 0.5f));    // Z+ layer
                verts.Add(new Vector3(p1.x, p1.y, 0.5f));
                verts.Add(new Vector3(p1.x, p1.y, -0.5f));    // Z- layer
                verts.Add(new Vector3(p0.x, p0.y, -0.5f));
                normals.Add(normal); normals.Add(normal);
                normals.Add(normal); normals.Add(normal);
                // U advances along the arc; V is 0 on the front edge and 1 on the back edge.
                float u0 = (float)i / segs, u1 = (float)(i + 1) / segs;
                uvs.Add(new Vector2(u0, 0)); uvs.Add(new Vector2(u1, 0));
                uvs.Add(new Vector2(u1, 1)); uvs.Add(new Vector2(u0, 1));
                tris.Add(q); tris.Add(q + 2); tris.Add(q + 1);
                tris.Add(q); tris.Add(q + 3); tris.Add(q + 2);
            }

            mesh.vertices = verts.ToArray();
            mesh.normals = normals.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.uv = uvs.ToArray();

            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }

        /// <summary>N-gon prism — regular polygon with N sides (3 to 32).
        /// With thickness = 0: solid prism. With thickness > 0: hollow shell with
        /// that wall thickness.</summary>
        public static GameObject CreateNgonPrism(string name, Transform parent,
                                                 int sides, float thickness)
        {
            // Out-of-range counts are clamped: 2 becomes 3 and 40 becomes 32.
            sides = Mathf.Clamp(sides, 3, 32);
            // Any thickness above 0.001 switches to the hollow shell, with the thickness clamped
            // into 0.01..0.4: 0.005 becomes 0.01 and 0.9 becomes 0.4.
            if (thickness > 0.001f)
                return CreateNgonShell(name, parent, sides, Mathf.Clamp(thickness, 0.01f, 0.4f));

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            var mesh = new Mesh { name = "NgonPrism" };

            var verts = new List<Vector3>(); var norms = new List<Vector3>();
            var tris = new List<int>(); var uvs = new List<Vector2>();

            // Precompute vertices
            Vector2[] hex = new Vector2[sides];
            for (int i = 0; i < sides; i++)
            {
                float a = (i / (float)sides) * Mathf.PI * 2f;
                hex[i] = new Vector2(Mathf.Cos(a) * 0.5f, Mathf.Sin(a) * 0.5f);
            }

            // Top fan
            int topStart = verts.Count;
            for (int i = 0; i < sides; i++)
            {
                verts.Add(new Vector3(hex[i].x, 0.5f, hex[i].y));
                norms.Add(Vector3.up);
                uvs.Add(new Vector2(hex[i].x + 0.5f, hex[i].y + 0.5f));
            }
            // The fan from corner 0 gives sides - 2 triangles, which covers a regular polygon
            // because it is convex; a pentagon gets 3.
            for (int i = 1; i < sides - 1; i++)
            {
                tris.Add(topStart); tris.Add(topStart + i + 1); tris.Add(topStart + i);
            }

            // Bottom fan
            int botStart = verts.Count;
            for (int i = 0; i < sides; i++)
            {
                verts.Add(new Vector3(hex[i].x, -0.5f, hex[i].y));
                norms.Add(Vector3.down);
                uvs.Add(new Vector2(hex[i].x + 0.5f, hex[i].y + 0.5f));
            }
            // The bottom fan reverses the top's winding so it faces down.
            for (int i = 1; i < sides - 1; i++)
            {
                tris.Add(botStart); tris.Add(botStart + i); tris.Add(botStart + i + 1);
            }

            // Side quads
            for (int i = 0; i < sides; i++)
            {
                int next = (i + 1) % sides;
                Vector2 p0 = hex[i], p1 = hex[next];
                Vector2 edge = p1 - p0;
                // The edge turned a quarter turn in the XZ plane points outward. With 4 sides, the
                // edge from (0.5, 0) to (0, 0.5) gives normal (0.707, 0, 0.707), the side's
                // mid-angle direction.
                Vector3 normal = new Vector3(edge.y, 0, -edge.x).normalized;
                // UVs: wrap around the ring horizontally so a texture maps
                // along the polygon edges, not stretched along the cap normal.
                float uL = (float)i / sides, uR = (float)(i + 1) / sides;
                // Each side has its own four vertices, so the prism keeps hard edges between the
                // sides and the caps.
                int q = verts.Count;
                verts.Add(new Vector3(p0.x, -0.5f, p0.y));
                verts.Add(new Vector3(p1.x, -0.5f, p1.y));
                verts.Add(new Vector3(p1.x,  0.5f, p1.y));
                verts.Add(new Vector3(p0.x,  0.5f, p0.y));
                norms.Add(normal); norms.Add(normal); norms.Add(normal); norms.Add(normal);
                uvs.Add(new Vector2(uL, 0));
                uvs.Add(new Vector2(uR, 0));
                uvs.Add(new Vector2(uR, 1));
                uvs.Add(new Vector2(uL, 1));
                tris.Add(q); tris.Add(q + 2); tris.Add(q + 1);
                tris.Add(q); tris.Add(q + 3); tris.Add(q + 2);
            }

            mesh.vertices = verts.ToArray(); mesh.normals = norms.ToArray();
            mesh.triangles = tris.ToArray(); mesh.uv = uvs.ToArray();
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }

        /// <summary>
        /// Overload for a solid prism, passing zero thickness.
        /// </summary>
        public static GameObject CreateNgonPrism(string name, Transform parent, int sides)
        {
            return CreateNgonPrism(name, parent, sides, 0f);
        }

        /// <summary>Hollow n-gon prism.
        /// Outer radius 0.5 (full local width/depth ∈ [-0.5, 0.5]),
        /// inner radius = 0.5 - thickness / cos(π/sides), clamped to at least
        /// 0.02. The outer/inner walls use radial normals at each side's
        /// mid-angle and U wraps around the prism.</summary>
        static GameObject CreateNgonShell(string name, Transform parent, int sides, float thickness)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            var mesh = new Mesh { name = "NgonShell" };

            // Outer vertices sit at radius 0.5 to match solid prisms; the inner
            // radius is reduced by thickness / cos(π/sides).
            float apothem = Mathf.PI / sides;
            // Moving each corner in by thickness / cos(π / sides) moves each flat side in by
            // exactly thickness. For 6 sides and thickness 0.1: 0.1 / 0.866 ≈ 0.115, so the inner
            // radius is about 0.385. A triangle with thickness 0.4 gives 0.5 - 0.8, below zero,
            // which is clamped to 0.02.
            float innerR = Mathf.Max(0.5f - thickness / Mathf.Cos(apothem), 0.02f);

            Vector2[] outer = new Vector2[sides];
            Vector2[] inner = new Vector2[sides];
            for (int i = 0; i < sides; i++)
            {
                float a = (i / (float)sides) * Mathf.PI * 2f;
                float cosA = Mathf.Cos(a), sinA = Mathf.Sin(a);
                outer[i] = new Vector2(cosA * 0.5f, sinA * 0.5f);
                // Inner corners share the outer angles, so each inner side is parallel to its
                // outer side.
                inner[i] = new Vector2(cosA * innerR, sinA * innerR);
            }

            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var tris  = new List<int>();
            var uvs   = new List<Vector2>();

            // Per side: outer wall, inner wall, top annulus, bottom annulus.
            for (int i = 0; i < sides; i++)
            {
                int j = (i + 1) % sides;
                Vector2 o0 = outer[i], o1 = outer[j];
                Vector2 i0 = inner[i], i1 = inner[j];
                // Radial normal at the side's mid-angle.
                float u0 = (float)i / sides, u1 = (float)(i + 1) / sides;    // U wraps around
                float v0 = 0f, v1 = 1f;
                float midA = (i + 0.5f) / sides * Mathf.PI * 2f;
                // For a regular polygon the mid-angle direction is perpendicular to the side, so
                // this is the exact face normal of the outer wall.
                Vector3 outnorm  = new Vector3(Mathf.Cos(midA), 0,  Mathf.Sin(midA));
                Vector3 innorm   = -outnorm;
                Vector3 topnorm  = Vector3.up;
                Vector3 botnorm  = Vector3.down;

                // Outer side wall (radial outward, constant per face).
                int oi = verts.Count;
                verts.Add(new Vector3(o0.x, -0.5f, o0.y));
                verts.Add(new Vector3(o1.x, -0.5f, o1.y));
                verts.Add(new Vector3(o1.x, 0.5f, o1.y));
                verts.Add(new Vector3(o0.x, 0.5f, o0.y));
                norms.Add(outnorm); norms.Add(outnorm); norms.Add(outnorm); norms.Add(outnorm);
                uvs.Add(new Vector2(u0, 0)); uvs.Add(new Vector2(u1, 0));
                uvs.Add(new Vector2(u1, 1)); uvs.Add(new Vector2(u0, 1));
                // Same corner order and winding as the solid prism's side quads.
                tris.Add(oi); tris.Add(oi + 2); tris.Add(oi + 1);
                tris.Add(oi); tris.Add(oi + 3); tris.Add(oi + 2);

                // Inner side wall (radial inward).
                int ii = verts.Count;
                verts.Add(new Vector3(i0.x, -0.5f, i0.y));
                verts.Add(new Vector3(i1.x, -0.5f, i1.y));
                verts.Add(new Vector3(i1.x, 0.5f, i1.y));
                verts.Add(new Vector3(i0.x, 0.5f, i0.y));
                norms.Add(innorm); norms.Add(innorm); norms.Add(innorm); norms.Add(innorm);
                uvs.Add(new Vector2(u0, 0)); uvs.Add(new Vector2(u1, 0));
                uvs.Add(new Vector2(u1, 1)); uvs.Add(new Vector2(u0, 1));
                // Reverse winding so the inner wall faces inward.
                tris.Add(ii); tris.Add(ii + 1); tris.Add(ii + 2);
                tris.Add(ii); tris.Add(ii + 2); tris.Add(ii + 3);

                // Top annulus — y=+0.5 between inner and outer radii.
                int ti = verts.Count;
                // Each top face is a trapezoid from the outer edge to the inner edge; V runs from
                // 0 on the outer edge to 1 on the inner edge.
                verts.Add(new Vector3(o0.x, 0.5f, o0.y));
                verts.Add(new Vector3(o1.x, 0.5f, o1.y));
                verts.Add(new Vector3(i1.x, 0.5f, i1.y));
                verts.Add(new Vector3(i0.x, 0.5f, i0.y));
                norms.Add(topnorm); norms.Add(topnorm); norms.Add(topnorm); norms.Add(topnorm);
                uvs.Add(new Vector2(u0, v0)); uvs.Add(new Vector2(u1, v0));
                uvs.Add(new Vector2(u1, v1)); uvs.Add(new Vector2(u0, v1));
                // Reverse winding so the top faces up.
                tris.Add(ti); tris.Add(ti + 2); tris.Add(ti + 1);
                tris.Add(ti); tris.Add(ti + 3); tris.Add(ti + 2);

                // Bottom annulus — y=-0.5.
                int bi = verts.Count;
                verts.Add(new Vector3(o0.x, -0.5f, o0.y));
                verts.Add(new Vector3(o1.x, -0.5f, o1.y));
                verts.Add(new Vector3(i1.x, -0.5f, i1.y));
                verts.Add(new Vector3(i0.x, -0.5f, i0.y));
                norms.Add(botnorm); norms.Add(botnorm); norms.Add(botnorm); norms.Add(botnorm);
                uvs.Add(new Vector2(u0, v0)); uvs.Add(new Vector2(u1, v0));
                uvs.Add(new Vector2(u1, v1)); uvs.Add(new Vector2(u0, v1));
                // The bottom quad uses the opposite winding from the top so it faces down.
                tris.Add(bi); tris.Add(bi + 1); tris.Add(bi + 2);
                tris.Add(bi); tris.Add(bi + 2); tris.Add(bi + 3);
            }

            // The List overloads are used here, and the bounds are then recomputed explicitly.
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();

            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }
    }
}
