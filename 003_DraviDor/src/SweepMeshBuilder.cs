using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Moving frame (binormal) sweep mesh generator for architectural trim profiles.
    /// Extrudes a 2D profile along a control-point path with rotation-minimizing frames.
    /// </summary>
    public static class SweepMeshBuilder
    {
        // ============================================================
        // Profile Generators
        // ============================================================

        /// <summary>Unit-diameter circle profile.</summary>
        public static Vector2[] CircleProfile(int segments)
        {
            // A zero segment count yields an empty array and a negative one throws; GetProfile
            // substitutes 12 for any count that is not positive.
            var profile = new Vector2[segments];
            for (int i = 0; i < segments; i++)
            {
                // The angle stops one step short of a full turn, so the first point is never
                // repeated; BuildMesh closes the ring by wrapping indices. With 4 segments the
                // points sit at 0°, 90°, 180° and 270° on radius 0.5.
                float angle = (float)i / segments * Mathf.PI * 2f;
                profile[i] = new Vector2(Mathf.Cos(angle) * 0.5f, Mathf.Sin(angle) * 0.5f);
            }
            return profile;
        }

        /// <summary>Axis-aligned 4-point rectangle profile.</summary>
        public static Vector2[] RectangleProfile()
        {
            return new[]
            {
                new Vector2(-0.5f, -0.5f),
                new Vector2(0.5f, -0.5f),
                new Vector2(0.5f, 0.5f),
                new Vector2(-0.5f, 0.5f)
            };
        }

        /// <summary>Half-circle profile: flat bottom edge with an arc above it.</summary>
        public static Vector2[] HalfCircleProfile(int segments)
        {
            // Clamped to at least 3 so the arc keeps at least two interior points; the result
            // holds half + 1 points, e.g. 9 for 8 segments.
            int half = Mathf.Max(segments, 3);
            var profile = new List<Vector2>();

            // Bottom edge
            profile.Add(new Vector2(-0.5f, -0.5f));
            profile.Add(new Vector2(0.5f, -0.5f));
            // The arc skips i = 0 and i = half because those angles land exactly on the two bottom
            // corners already added.
            for (int i = 1; i < half; i++)
            {
                float angle = (float)i / half * Mathf.PI; // 0° (right) to 180° (left)
                float px = Mathf.Cos(angle) * 0.5f; // x extent: ±0.5
                // The vertical radius is 1 but the horizontal one 0.5, so the arc is half an
                // ellipse reaching the top edge at 90°.
                float py = Mathf.Sin(angle) * 1f - 0.5f; // y: from -0.5 up to 0.5
                profile.Add(new Vector2(px, py));
            }

            return profile.ToArray();
        }

        /// <summary>Ogee (S-curve) profile: two quarter arcs joined at the origin.
        /// Common for decorative crown molding.</summary>
        public static Vector2[] OgeeProfile(int segments)
        {
            // Integer division rounds odd counts down, so 9 segments give the same 4-step quarter
            // arcs as 8; the profile holds 2 * half + 1 points.
            int half = Mathf.Max(segments, 4) / 2;
            var profile = new List<Vector2>();

            // First curve: from (0.5, -0.5) to (0, 0)
            for (int i = 0; i <= half; i++)
            {
                float angle = (float)i / half * Mathf.PI * 0.5f; // 0 to 90°
                float cx = 0.5f - (1f - Mathf.Cos(angle)) * 0.5f; // 0.5 → 0
                float cy = -0.5f + Mathf.Sin(angle) * 0.5f; // −0.5 → 0
                profile.Add(new Vector2(cx, cy));
            }

            // Second curve: from (0, 0) to (−0.5, 0.5)
            for (int i = 1; i <= half; i++)
            {
                // Starting at i = 1 keeps the origin from being added twice where the two arcs
                // meet.
                float angle = (float)i / half * Mathf.PI * 0.5f; // 0 to 90°
                float cx = Mathf.Cos(angle) * 0.5f - 0.5f; // 0 → −0.5
                float cy = Mathf.Sin(angle) * 0.5f; // 0 → 0.5
                profile.Add(new Vector2(cx, cy));
            }

            // The profile runs open from (0.5, -0.5) to (-0.5, 0.5); BuildMesh's wrap-around
            // indexing joins those ends with a straight edge.
            return profile.ToArray();
        }

        /// <summary>Cove profile: concave arc bordered by two straight edges (corner trim).
        /// Corner: (outer top-left) → (outer bottom-left) → (bottom-right) → concave arc.</summary>
        public static Vector2[] CoveProfile(int segments)
        {
            // The arc has radius 1 around (0.5, 0.5), so its ends fall on the corners (0.5, -0.5)
            // and (-0.5, 0.5).
            int n = Mathf.Max(segments, 4);
            var profile = new List<Vector2>
            {
                new Vector2(-0.5f, 0.5f),   // outer corner (top-left)
                new Vector2(-0.5f, -0.5f),  // outer corner (bottom-left)
                new Vector2(0.5f, -0.5f),   // inner edge start
            };

            // Quarter-circle concave arc from (0.5, -0.5) to (-0.5, 0.5)
            for (int i = 1; i < n; i++)
            {
                // Parametric angle from 270° (bottom) to 180° (left) — concave
                float angle = Mathf.Deg2Rad * Mathf.Lerp(270f, 180f, (float)i / n);
                // Only i from 1 to n - 1 are emitted because the two end angles reproduce the
                // third and first points; the profile holds n + 2 points.
                profile.Add(new Vector2(0.5f + Mathf.Cos(angle), 0.5f + Mathf.Sin(angle)));
            }

            return profile.ToArray();
        }

        /// <summary>Quarter round profile: convex arc corner trim.
        /// Wall-to-floor transition, door surrounds.
        /// Arc centered at the outer corner (-0.5, -0.5) of the bounding box.</summary>
        public static Vector2[] QuarterRoundProfile(int segments)
        {
            int n = Mathf.Max(segments, 4);
            var profile = new List<Vector2>
            {
                new Vector2(-0.5f, -0.5f),
                new Vector2(0.5f, -0.5f)
            };

            // Convex quarter arc from bottom-right to top-left
            for (int i = 1; i <= n; i++)
            {
                // Radius 1 around (-0.5, -0.5); i = 0 would repeat (0.5, -0.5) and is skipped,
                // while i = n ends exactly at (-0.5, 0.5). Total n + 2 points.
                float angle = Mathf.Deg2Rad * Mathf.Lerp(0f, 90f, (float)i / n);
                profile.Add(new Vector2(-0.5f + Mathf.Cos(angle), -0.5f + Mathf.Sin(angle)));
            }

            return profile.ToArray();
        }

        /// <summary>Crown profile: outer bottom corner followed by an ogee curve.</summary>
        public static Vector2[] CrownProfile(int segments)
        {
            var profile = new List<Vector2>
            {
                new Vector2(-0.5f, -0.5f), // outer bottom
            };

            // The ogee starts at (0.5, -0.5), so the prepended corner adds a flat bottom edge; 8
            // segments give 10 points.
            profile.AddRange(OgeeProfile(segments));

            return profile.ToArray();
        }

        /// <summary>L-angle profile: corner bead with two flanges.</summary>
        public static Vector2[] LAngleProfile()
        {
            return new[]
            {
                new Vector2(-0.5f, -0.5f),   // base
                new Vector2(0.5f, -0.5f),    // long flange end
                new Vector2(0.5f, -0.1f),    // short flange corner
                new Vector2(-0.1f, -0.1f),   // short flange end
                new Vector2(-0.1f, 0.5f),    // long flange corner
                new Vector2(-0.5f, 0.5f),    // back wall top
            };
        }

        /// <summary>I-beam profile: structural sweep for steel framing.
        /// Wide top/bottom flanges connected by thin web.</summary>
        public static Vector2[] IBeamProfile()
        {
            return new[]
            {
                new Vector2(-0.5f, -0.5f),   // bottom flange left outer
                new Vector2(0.5f, -0.5f),    // bottom flange right outer
                new Vector2(0.5f, -0.35f),   // bottom flange right inner
                new Vector2(0.1f, -0.35f),   // web right bottom
                new Vector2(0.1f, 0.35f),    // web right top
                new Vector2(0.5f, 0.35f),    // top flange right inner
                new Vector2(0.5f, 0.5f),     // top flange right outer
                new Vector2(-0.5f, 0.5f),    // top flange left outer
                new Vector2(-0.5f, 0.35f),   // top flange left inner
                new Vector2(-0.1f, 0.35f),   // web left top
                new Vector2(-0.1f, -0.35f),  // web left bottom
                new Vector2(-0.5f, -0.35f),  // bottom flange left inner
            };
        }

        /// <summary>Return the appropriate profile polygon for the given type name.</summary>
        public static Vector2[] GetProfile(string name, int segments)
        {
            // Null, empty and unknown names all yield a circle; matching ignores case.
            if (string.IsNullOrEmpty(name)) name = "circle";
            switch (name.ToLowerInvariant())
            {
                // Non-positive segment counts fall back to per-profile defaults, so 0 means
                // default.
                case "circle":      return CircleProfile(segments > 0 ? segments : 12);
                case "rectangle":   return RectangleProfile();
                case "half_circle": return HalfCircleProfile(segments > 0 ? segments : 8);
                case "ogee":        return OgeeProfile(segments > 0 ? segments : 8);
                case "cove":        return CoveProfile(segments > 0 ? segments : 8);
                case "quarter_round": return QuarterRoundProfile(segments > 0 ? segments : 8);
                case "crown":        return CrownProfile(segments > 0 ? segments : 8);
                case "l_angle":      return LAngleProfile();
                case "i_beam":       return IBeamProfile();
                default:
                    Debug.LogWarning($"[DraviDor] Unknown sweep profile '{name}', falling back to circle");
                    return CircleProfile(segments > 0 ? segments : 12);
            }
        }

        // ============================================================
        // Path Interpolation: Catmull-Rom C1 continuous
        // ============================================================

        /// <summary>
        /// Insert intermediate Catmull-Rom control points between given vertices
        /// for smooth C1 curve approximation.
        /// </summary>
        public static List<Vector3> CatmullRomInterpolate(List<Vector3> controlPoints, int segmentsPerSpan = 8)
        {
            // With fewer than two points there is no span, so a copy comes back unchanged; a null
            // list throws here.
            if (controlPoints.Count < 2) return new List<Vector3>(controlPoints);

            var result = new List<Vector3>();
            // Add sentinel end-points to extrapolate tangents at boundaries
            var points = new List<Vector3>();
            // Virtual start: mirror first interior point past the first endpoint
            points.Add(controlPoints[0] * 2f - controlPoints[1]);
            points.AddRange(controlPoints);
            // Virtual end: mirror last interior point past the last endpoint
            points.Add(controlPoints[controlPoints.Count - 1] * 2f - controlPoints[controlPoints.Count - 2]);

            // Interpolate between each pair of "real" points (excluding sentinels)
            for (int i = 1; i < points.Count - 2; i++)
            {
                // The four points slide one step per span; at the ends the mirrored sentinels
                // supply p0 or p3, e.g. (0,0,0) and (1,0,0) give a sentinel at (-1,0,0).
                Vector3 p0 = points[i - 1];
                Vector3 p1 = points[i];
                Vector3 p2 = points[i + 1];
                Vector3 p3 = points[i + 2];

                int segs = (i < points.Count - 3) ? segmentsPerSpan : segmentsPerSpan;
                for (int s = 0; s < segs; s++)
                {
                    // t covers [0, 1), so each span stops before p2, which the next span starts
                    // on. N control points yield (N - 1) * segmentsPerSpan + 1 points, e.g. 17 for
                    // 3 points at 8; with segmentsPerSpan ≤ 0 only the last point remains.
                    float t = (float)s / segs;
                    result.Add(CatmullRomPoint(p0, p1, p2, p3, t));
                }
            }

            // Add the true last point
            result.Add(controlPoints[controlPoints.Count - 1]);
            return result;
        }

        private static Vector3 CatmullRomPoint(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;
            // Uniform Catmull-Rom: t = 0 returns p1 and t = 1 returns p2, so the curve passes
            // through every control point.
            return 0.5f * (2f * p1
                + (-p0 + p2) * t
                + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        // ============================================================
        // Frame Computation: rotation-minimizing binormal frames
        // ============================================================

        /// <summary>
        /// Compute rotation-minimizing (binormal) frame at each path vertex
        /// using the double-reflection method.
        /// Avoids Frenet frames' wobble at inflection points.
        /// </summary>
        public static void ComputeFrames(
            List<Vector3> points,
            out Vector3[] tangents, out Vector3[] normals, out Vector3[] binormals)
        {
            // Requires at least two points; points[1] is read unconditionally.
            int n = points.Count;
            tangents = new Vector3[n];
            normals = new Vector3[n];
            binormals = new Vector3[n];

            // 1. Tangents via central difference
            for (int i = 0; i < n; i++)
            {
                if (i == 0) tangents[i] = (points[1] - points[0]).normalized;
                else if (i == n - 1) tangents[i] = (points[n - 1] - points[n - 2]).normalized;
                else tangents[i] = (points[i + 1] - points[i - 1]).normalized;
                // Unity's normalized returns zero for near-zero vectors, so repeated points would
                // leave a zero tangent; the previous tangent, or forward at the start, is reused.
                if (tangents[i].sqrMagnitude < 1e-3f) tangents[i] = i > 0 ? tangents[i - 1] : Vector3.forward;
            }

            // 2. First frame: align normal best-effort to world up
            Vector3 t0 = tangents[0];
            Vector3 worldUp = Vector3.up;
            // Within about 8° of vertical the cross product with up collapses toward zero, so
            // forward is used instead.
            if (Mathf.Abs(Vector3.Dot(t0, worldUp)) > 0.99f) worldUp = Vector3.forward;
            // A tangent of (0, 0, 1) gives normal (-1, 0, 0) and binormal (0, -1, 0). Only this
            // first frame refers to world axes; later frames are carried forward from it.
            normals[0] = Vector3.Cross(t0, worldUp).normalized;
            binormals[0] = Vector3.Cross(t0, normals[0]).normalized;

            // 3. Subsequent frames: double-reflection method
            for (int i = 0; i < n - 1; i++)
            {
                Vector3 dx = points[i + 1] - points[i];
                float denom = Vector3.Dot(dx, dx);
                // A zero-length step has no reflection plane, so the frame is copied unchanged.
                if (denom < 1e-10f) { normals[i + 1] = normals[i]; binormals[i + 1] = binormals[i]; continue; }

                // Reflect normal and tangent over the plane perpendicular to the segment from point[i] to point[i+1]
                Vector3 refl1N = normals[i] - 2f / denom * Vector3.Dot(dx, normals[i]) * dx;
                Vector3 refl1T = tangents[i] - 2f / denom * Vector3.Dot(dx, tangents[i]) * dx;

                // Second reflection maps the reflected tangent onto the next tangent
                Vector3 reflA = tangents[i + 1] - refl1T;
                float denomA = Vector3.Dot(reflA, reflA);
                Vector3 reflB;
                // When the reflected tangent already matches the next tangent, the second
                // reflection is the identity and dividing by denomA would blow up.
                if (denomA < 1e-10f)
                {
                    reflB = refl1N;
                }
                else
                {
                    reflB = refl1N - 2f / denomA * Vector3.Dot(reflA, refl1N) * reflA;
                }

                // Orthonormalize at the end only
                normals[i + 1] = reflB.normalized;
                // The binormal is rebuilt by a cross product, so it stays perpendicular to both
                // tangent and normal even if reflB drifts.
                binormals[i + 1] = Vector3.Cross(tangents[i + 1], normals[i + 1]).normalized;
            }
        }

        // ============================================================
        // Build Mesh
        // ============================================================

        /// <summary>
        /// Build a sweep mesh by extruding a 2D profile along a path of control points.
        /// Produces a closed tube with end caps, rendered double-sided.
        /// </summary>
        public static Mesh BuildMesh(
            Vector2[] profile, List<Vector3> pathPoints,
            float profileWidth, float profileHeight)
        {
            // Returns null rather than throwing; callers must check it.
            if (profile == null || profile.Length < 3 || pathPoints == null || pathPoints.Count < 2)
            {
                Debug.LogWarning("[DraviDor] SweepMeshBuilder: insufficient profile or path points");
                return null;
            }

            int profileCount = profile.Length;
            int pathCount = pathPoints.Count;

            // Compute moving frames
            ComputeFrames(pathPoints,
                out Vector3[] tangents, out Vector3[] normals, out Vector3[] binormals);

            // Ensure profile is counter-clockwise for correct triangle winding
            profile = ProfileUtil.EnsureCounterClockwise(profile);

            // Compute profile vertex normals from the chord between the neighbouring vertices
            Vector2[] profileVertNormals = new Vector2[profileCount];
            for (int i = 0; i < profileCount; i++)
            {
                Vector2 edge1 = profile[(i - 1 + profileCount) % profileCount];
                Vector2 edge2 = profile[(i + 1) % profileCount];
                Vector2 segDir = edge2 - edge1;
                // Rotating the chord by -90° points to its right, which is outward for a
                // counter-clockwise profile. For the rectangle corner (0.5, -0.5) the neighbours
                // give chord (1, 1) and normal (0.707, -0.707), bisecting the corner.
                Vector2 norm = new Vector2(segDir.y, -segDir.x).normalized;
                // Coinciding neighbours give a zero chord; the vertex's radial direction, or +X at
                // the origin, stands in.
                if (norm.sqrMagnitude < 0.01f) norm = profile[i].sqrMagnitude > 0.0001f ? profile[i].normalized : Vector2.right;
                profileVertNormals[i] = norm;
            }

            // Generate tube body
            int bodyVertCount = pathCount * profileCount;
            // Capacity covers the body and both caps; the double-sided copy later grows the lists
            // past it.
            var verts = new List<Vector3>(bodyVertCount + profileCount * 2);
            var norms = new List<Vector3>(bodyVertCount + profileCount * 2);
            var uvs = new List<Vector2>(bodyVertCount + profileCount * 2);
            var tris = new List<int>();

            // Cumulative arc length along path for V tiling
            float[] pathDistances = new float[pathCount];
            pathDistances[0] = 0f;
            for (int i = 1; i < pathCount; i++)
            {
                pathDistances[i] = pathDistances[i - 1] + (pathPoints[i] - pathPoints[i - 1]).magnitude;
            }
            float totalLength = pathDistances[pathCount - 1];
            // A zero-length path would divide by zero below; with 1 every V becomes 0.
            if (totalLength < 1e-6f) totalLength = 1f;

            // Generate body vertices with frame transforms
            for (int p = 0; p < pathCount; p++)
            {
                Vector3 center = pathPoints[p];
                Vector3 n = normals[p];
                Vector3 bn = binormals[p];
                // V spans 0 to 1 over the whole path regardless of its length; distances 0, 3 and
                // 10 give V 0, 0.3 and 1.
                float v = pathDistances[p] / totalLength; // V: fraction of path length

                for (int pr = 0; pr < profileCount; pr++)
                {
                    float px = profile[pr].x * profileWidth;
                    float py = profile[pr].y * profileHeight;
                    // Profile X maps onto the normal and Y onto the binormal, scaled so the unit
                    // profile box spans profileWidth by profileHeight.
                    Vector3 pos = center + n * px + bn * py;
                    verts.Add(pos);

                    // Per-vertex profile-derived normal (facing outward from profile)
                    Vector3 outNormal = (n * profileVertNormals[pr].x + bn * profileVertNormals[pr].y).normalized;
                    norms.Add(outNormal);

                    // U never reaches 1; 4 profile vertices give 0, 0.25, 0.5 and 0.75.
                    float u = (float)pr / profileCount; // U: position around the profile
                    uvs.Add(new Vector2(u, v));
                }
            }

            // Connect body: each pair of adjacent path vertices → quad strip
            for (int p = 0; p < pathCount - 1; p++)
            {
                // Body vertex index is p * profileCount + pr, matching the emission order above.
                int curBase = p * profileCount;
                int nextBase = (p + 1) * profileCount;

                for (int pr = 0; pr < profileCount; pr++)
                {
                    // The modulo wraps the last profile vertex back to the first, closing the ring
                    // without a duplicate vertex.
                    int prNext = (pr + 1) % profileCount;
                    int cur0 = curBase + pr;
                    int cur1 = curBase + prNext;
                    int next0 = nextBase + pr;
                    int next1 = nextBase + prNext;

                    // Outward normal for winding test
                    Vector3 faceCenter = (norms[cur0] + norms[next0] + norms[next1] + norms[cur1]).normalized;

                    Vector3 e1 = verts[next0] - verts[cur0];
                    Vector3 e2 = verts[next1] - verts[cur0];
                    // Winding is chosen per quad from the sign against the averaged normal, so the
                    // body faces outward whichever way the frame turns.
                    if (Vector3.Dot(Vector3.Cross(e1, e2), faceCenter) > 0)
                    {
                        tris.Add(cur0); tris.Add(next0); tris.Add(next1);
                        tris.Add(cur0); tris.Add(next1); tris.Add(cur1);
                    }
                    else
                    {
                        tris.Add(cur0); tris.Add(next1); tris.Add(next0);
                        tris.Add(cur0); tris.Add(cur1); tris.Add(next1);
                    }
                }
            }

            // Triangulate profile for caps (once, reused for both caps)
            List<int> capTriangulation = ProfileUtil.TriangulatePolygon(profile);

            // Generate caps: clone profile at both ends, triangulate
            void EmitCap(int pathIdx, Vector3 capNormal)
            {
                // Caps get their own vertices so they carry a flat normal instead of the smoothed
                // body normals.
                int capBaseVert = verts.Count;
                Vector3 center = pathPoints[pathIdx];

                for (int pr = 0; pr < profileCount; pr++)
                {
                    float px = profile[pr].x * profileWidth;
                    float py = profile[pr].y * profileHeight;
                    verts.Add(center + normals[pathIdx] * px + binormals[pathIdx] * py);
                    norms.Add(capNormal);
                    // Planar UVs from the raw profile map the unit box onto 0..1, independent of
                    // width and height.
                    uvs.Add(new Vector2(profile[pr].x + 0.5f, profile[pr].y + 0.5f));
                }

                // Triangles from pre-computed triangulation, wound to face the cap normal
                for (int t = 0; t < capTriangulation.Count; t += 3)
                {
                    // The triangulation indexes profile order, so offsetting by capBaseVert reuses
                    // it for either cap.
                    int ia = capBaseVert + capTriangulation[t];
                    int ib = capBaseVert + capTriangulation[t + 1];
                    int ic = capBaseVert + capTriangulation[t + 2];

                    Vector3 e1 = verts[ib] - verts[ia];
                    Vector3 e2 = verts[ic] - verts[ia];
                    if (Vector3.Dot(Vector3.Cross(e1, e2), capNormal) > 0)
                    {
                        tris.Add(ia); tris.Add(ib); tris.Add(ic);
                    }
                    else
                    {
                        tris.Add(ia); tris.Add(ic); tris.Add(ib);
                    }
                }
            }

            // The start cap faces against the path direction; the winding test in EmitCap orients
            // its triangles to match.
            EmitCap(0, -tangents[0]);             // start cap: faces backward
            EmitCap(pathCount - 1, tangents[pathCount - 1]); // end cap: faces forward

            // Double-sided: duplicate all triangles with reversed winding
            int totalVerts = verts.Count;
            // Counts are captured first because the lists grow while being copied.
            int totalTris = tris.Count;
            for (int i = 0; i < totalVerts; i++)
            {
                verts.Add(verts[i]);
                // The back-face copy flips normals so lighting matches the reversed side.
                norms.Add(-norms[i]);
                uvs.Add(uvs[i]);
            }
            for (int i = 0; i < totalTris; i += 3)
            {
                tris.Add(tris[i] + totalVerts);
                // Swapping the second and third indices reverses the winding of each copied
                // triangle.
                tris.Add(tris[i + 2] + totalVerts);
                tris.Add(tris[i + 1] + totalVerts);
            }

            // Build and return mesh
            var mesh = new Mesh();
            mesh.name = "Sweep";
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            // Normals are set explicitly, so only bounds are recalculated.
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
