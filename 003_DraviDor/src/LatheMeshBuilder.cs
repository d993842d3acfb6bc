using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Generates a mesh by rotating a 2D profile around the Y-axis.
    /// The profile defines the cross-section: x = radial distance from axis (0 = center),
    /// y = height (-0.5 to +0.5 normalized).
    /// </summary>
    public static class LatheMeshBuilder
    {
        /// <summary>
        /// Radii at or below Epsilon count as lying on the axis, so no cap and no closing edge is
        /// added there. A thickness at or below it means a solid mesh. Profiles must run bottom to
        /// top with x &gt;= 0, because BuildMesh derives outward normals from that direction.
        /// </summary>
        private const float Epsilon = 0.001f;

        // ================================================================
        // Predefined profiles
        // ================================================================

        /// <summary>
        /// Classic baluster shape: flared base and cap, narrow necks above and below,
        /// and a rounded belly bulging out in the middle.
        /// </summary>
        public static Vector2[] BalusterProfile(int segments)
        {
            List<Vector2> pts = new List<Vector2>();
            // Segments below 6 are raised to 6. With segments 12 the belly gets 6 spans, giving 4
            // + 7 + 4 = 15 points.
            int segs = Mathf.Max(segments, 6);

            // Base
            pts.Add(new Vector2(0.4f, -0.5f));   // bottom outer
            pts.Add(new Vector2(0.4f, -0.42f));   // bottom outer edge
            pts.Add(new Vector2(0.15f, -0.38f));  // lower neck
            pts.Add(new Vector2(0.12f, -0.25f));

            // Belly — bulges outward along a half sine
            int bellySegs = Mathf.Max(segs / 2, 3);
            for (int i = 0; i <= bellySegs; i++)
            {
                float t = (float)i / bellySegs;
                float angle = t * Mathf.PI;
                // Radius is 0.12 at both ends, matching the neck points, and peaks at 0.32 at y =
                // 0.
                float radius = 0.12f + Mathf.Sin(angle) * 0.2f;
                float y = Mathf.Lerp(-0.15f, 0.15f, t);
                pts.Add(new Vector2(radius, y));
            }

            // Upper neck and cap
            pts.Add(new Vector2(0.12f, 0.25f));
            pts.Add(new Vector2(0.15f, 0.38f));
            pts.Add(new Vector2(0.4f, 0.42f));
            pts.Add(new Vector2(0.4f, 0.5f));

            return pts.ToArray();
        }

        /// <summary>
        /// Simple uniform taper: cylindrical column that tapers slightly from base to top.
        /// </summary>
        public static Vector2[] ColumnProfile(int segments)
        {
            List<Vector2> pts = new List<Vector2>();
            int segs = Mathf.Max(segments, 6);

            pts.Add(new Vector2(0.5f, -0.5f));    // bottom cap corner
            pts.Add(new Vector2(0.5f, -0.44f));    // bottom
            pts.Add(new Vector2(0.42f, -0.42f));   // base to shaft transition

            // Shaft with very slight entasis (swell) in the middle
            int shaftSegs = Mathf.Max(segs, 6);
            for (int i = 0; i <= shaftSegs; i++)
            {
                float t = (float)i / shaftSegs;
                float y = Mathf.Lerp(-0.4f, 0.4f, t);
                // Slight entasis: radius bulges ~3% at midpoint
                float entasis = Mathf.Sin(t * Mathf.PI) * 0.03f;
                // The taper runs from 0.38 to 0.32, plus a swell that is zero at both ends. At t =
                // 0.5: 0.35 + 0.03 = 0.38.
                float radius = Mathf.Lerp(0.38f, 0.32f, t) + entasis;
                pts.Add(new Vector2(radius, y));
            }

            pts.Add(new Vector2(0.36f, 0.42f));   // top
            pts.Add(new Vector2(0.48f, 0.44f));   // top cap
            pts.Add(new Vector2(0.48f, 0.5f));    // top cap corner

            return pts.ToArray();
        }

        /// <summary>
        /// Vase shape: flat foot, body swelling out to a round belly, then narrowing
        /// into a neck with a slightly flared lip.
        /// </summary>
        public static Vector2[] VaseProfile(int segments)
        {
            List<Vector2> pts = new List<Vector2>();
            int segs = Mathf.Max(segments, 8);

            // Base foot
            pts.Add(new Vector2(0.0f, -0.5f));     // foot bottom (axis center)
            pts.Add(new Vector2(0.2f, -0.5f));
            pts.Add(new Vector2(0.25f, -0.46f));    // foot edge

            // Body — swells out to the belly, then narrows toward the neck
            int bodySegs = Mathf.Max(segs, 6);
            for (int i = 0; i <= bodySegs; i++)
            {
                float t = (float)i / bodySegs;
                float y = Mathf.Lerp(-0.4f, 0.3f, t);
                float radius;
                // Both branches give 0.48 at t = 0.5, so the belly has no step. It ends at 0.15,
                // just wider than the 0.12 neck point.
                if (t < 0.5f)
                {
                    float s = t / 0.5f;
                    radius = Mathf.Lerp(0.28f, 0.48f, Mathf.Sin(s * Mathf.PI * 0.5f));
                }
                else
                {
                    float s = (t - 0.5f) / 0.5f;
                    radius = Mathf.Lerp(0.48f, 0.15f, s * s);
                }
                pts.Add(new Vector2(radius, y));
            }

            // Neck and lip
            pts.Add(new Vector2(0.12f, 0.35f));
            pts.Add(new Vector2(0.14f, 0.4f));
            pts.Add(new Vector2(0.2f, 0.45f));
            pts.Add(new Vector2(0.22f, 0.5f));

            return pts.ToArray();
        }

        /// <summary>
        /// Wine-glass / goblet shape: small base, wide bowl, stem in between.
        /// </summary>
        public static Vector2[] CupProfile(int segments)
        {
            List<Vector2> pts = new List<Vector2>();
            int segs = Mathf.Max(segments, 8);

            // Round base
            pts.Add(new Vector2(0.0f, -0.5f));     // base bottom center
            pts.Add(new Vector2(0.28f, -0.5f));    // base corner
            pts.Add(new Vector2(0.28f, -0.46f));   // base edge

            // Transition up to stem
            pts.Add(new Vector2(0.08f, -0.4f));
            pts.Add(new Vector2(0.06f, -0.2f));

            // Stem — pinched ends with a bulge in the middle
            int stemSegs = Mathf.Max(segs / 2, 3);
            // Stem radius is 0.06 at both ends, matching its neighbours, and 0.14 at the middle.
            for (int i = 0; i <= stemSegs; i++)
            {
                float t = (float)i / stemSegs;
                float y = Mathf.Lerp(-0.15f, 0.05f, t);
                float pinch = Mathf.Sin(t * Mathf.PI) * 0.08f;
                float radius = 0.06f + pinch;
                pts.Add(new Vector2(radius, y));
            }

            // Stem to bowl transition
            pts.Add(new Vector2(0.06f, 0.1f));

            // Bowl — wide opening
            int bowlSegs = Mathf.Max(segs / 2, 4);
            for (int i = 0; i <= bowlSegs; i++)
            {
                float t = (float)i / bowlSegs;
                float y = Mathf.Lerp(0.14f, 0.46f, t);
                // Expand from stem width to full width
                float radius = Mathf.Lerp(0.08f, 0.48f, Mathf.Sin(t * Mathf.PI * 0.5f));
                pts.Add(new Vector2(radius, y));
            }

            // Rim
            pts.Add(new Vector2(0.5f, 0.48f));
            pts.Add(new Vector2(0.48f, 0.5f));

            return pts.ToArray();
        }

        /// <summary>
        /// Bollard/post: flanged base, straight shaft and a rounded dome cap.
        /// </summary>
        public static Vector2[] BollardProfile(int segments)
        {
            List<Vector2> pts = new List<Vector2>();
            int segs = Mathf.Max(segments, 6);

            // Bottom cap
            pts.Add(new Vector2(0.45f, -0.5f));    // bottom corner
            pts.Add(new Vector2(0.45f, -0.44f));   // bottom outer edge
            pts.Add(new Vector2(0.4f, -0.4f));     // shaft transition

            // Main shaft — straight cylinder
            pts.Add(new Vector2(0.38f, 0.1f));

            // Dome cap — quarter circle
            int capSegs = Mathf.Max(segs / 2, 4);
            // The last point's x is cos(π/2)·0.38, which is below Epsilon. The dome therefore
            // closes on the axis and no top cap is made.
            for (int i = 0; i <= capSegs; i++)
            {
                float t = (float)i / capSegs;
                float angle = t * Mathf.PI * 0.5f;
                float x = Mathf.Cos(angle) * 0.38f;
                float y = 0.1f + Mathf.Sin(angle) * 0.4f;
                pts.Add(new Vector2(x, y));
            }

            return pts.ToArray();
        }

        /// <summary>
        /// Onion dome: a bulb that widens from the base and then tapers into a pointed top.
        /// </summary>
        public static Vector2[] OnionDomeProfile(int segments)
        {
            List<Vector2> pts = new List<Vector2>();
            int segs = Mathf.Max(segments, 8);

            // Lower half widening out to the bulb
            int lowerSegs = Mathf.Max(segs / 2, 4);
            for (int i = 0; i <= lowerSegs; i++)
            {
                float t = (float)i / lowerSegs;
                float angle = t * Mathf.PI * 0.5f;
                float x = 0.3f + Mathf.Sin(angle) * 0.2f;
                float y = -0.5f + (1f - Mathf.Cos(angle)) * 0.4f;
                pts.Add(new Vector2(x, y));
            }

            // Upper taper to pointed onion top
            int upperSegs = Mathf.Max(segs / 2, 4);
            // Starts at 1 because t = 0 would repeat the lower loop's last point (0.5, −0.1).
            for (int i = 1; i <= upperSegs; i++)
            {
                float t = (float)i / upperSegs;
                float x = 0.5f * (1f - t) * (1f - t * 0.45f);
                float y = Mathf.Lerp(-0.1f, 0.5f, t);
                pts.Add(new Vector2(Mathf.Max(x, 0f), y));
            }

            return pts.ToArray();
        }

        /// <summary>
        /// Spire: long slender taper from a base ring up to a sharp point, like the
        /// spire of a Gothic church (steepest near the base, easing off toward the tip).
        /// </summary>
        public static Vector2[] SpireProfile(int segments)
        {
            List<Vector2> pts = new List<Vector2>();
            int segs = Mathf.Max(segments, 6);

            // Base flange
            pts.Add(new Vector2(0.5f, -0.5f));
            pts.Add(new Vector2(0.5f, -0.46f));
            pts.Add(new Vector2(0.42f, -0.44f));

            // Slender taper using a power curve so the steepest part is near the base
            for (int i = 1; i <= segs; i++)
            {
                // The loop starts at 1 because t = 0 would repeat (0.42, −0.44). The exponent 1.5
                // gives x ≈ 0.148 at t = 0.5 and exactly 0 at the tip.
                float t = (float)i / segs;
                float x = 0.42f * Mathf.Pow(1f - t, 1.5f);
                float y = Mathf.Lerp(-0.44f, 0.5f, t);
                pts.Add(new Vector2(x, y));
            }

            return pts.ToArray();
        }

        /// <summary>
        /// Finial: short decorative knob that narrows to a small ball at the top,
        /// like the finial on a lamp base or the testa of a balustrade.
        /// </summary>
        public static Vector2[] FinialProfile(int segments)
        {
            List<Vector2> pts = new List<Vector2>();
            int segs = Mathf.Max(segments, 6);

            // Base flange
            pts.Add(new Vector2(0.45f, -0.5f));
            pts.Add(new Vector2(0.45f, -0.42f));
            pts.Add(new Vector2(0.18f, -0.38f));
            pts.Add(new Vector2(0.14f, -0.3f));

            // Knob that balloons slightly in the middle then closes to a ball
            int upperSegs = Mathf.Max(segs / 2, 4);
            for (int i = 0; i <= upperSegs; i++)
            {
                float t = (float)i / upperSegs;
                float angle = t * Mathf.PI;
                // Knob radius is 0.1 at both ends and 0.32 at its middle. The three ball points
                // then close it on the axis.
                float x = 0.1f + Mathf.Sin(angle) * 0.22f;
                float y = Mathf.Lerp(-0.24f, 0.18f, t);
                pts.Add(new Vector2(x, y));
            }

            // Small ball at the top
            pts.Add(new Vector2(0.06f, 0.28f));
            pts.Add(new Vector2(0.03f, 0.4f));
            pts.Add(new Vector2(0f, 0.5f));

            return pts.ToArray();
        }

        /// <summary>
        /// Cooking-pot / urn shape: round belly with a slightly pinched neck and a
        /// flaring rolled rim.
        /// </summary>
        public static Vector2[] PotProfile(int segments)
        {
            // segments is not used; this profile always has seven points.
            return new List<Vector2>
            {
                new Vector2(0f, -0.5f),     // base center
                new Vector2(0.3f, -0.5f),   // base edge
                new Vector2(0.32f, -0.46f), // base fillet
                new Vector2(0.44f, 0.34f),  // shoulder
                new Vector2(0.5f, 0.38f),   // rim flare
                new Vector2(0.5f, 0.48f),   // rim outer
                new Vector2(0.46f, 0.5f),   // rim inner
            }.ToArray();
        }

        // ================================================================
        // Profile lookup
        // ================================================================

        /// <summary>
        /// Returns a 2D profile for the given shape name.
        /// Available names: "baluster" (default), "column", "vase", "cup", "bollard",
        /// "onion_dome", "spire", "finial", "pot".
        /// </summary>
        public static Vector2[] GetProfile(string name, int segments)
        {
            // Null or empty picks baluster with no warning. Other names are matched ignoring case.
            if (string.IsNullOrEmpty(name))
                name = "baluster";

            switch (name.ToLowerInvariant())
            {
                case "baluster":  return BalusterProfile(segments);
                case "column":    return ColumnProfile(segments);
                case "vase":      return VaseProfile(segments);
                case "cup":       return CupProfile(segments);
                case "bollard":      return BollardProfile(segments);
                case "onion_dome":   return OnionDomeProfile(segments);
                case "spire":        return SpireProfile(segments);
                case "finial":       return FinialProfile(segments);
                case "pot":          return PotProfile(segments);
                default:
                    Debug.LogWarning($"[DraviDor] Unknown lathe profile '{name}', falling back to baluster");
                    return BalusterProfile(segments);
            }
        }

        // ================================================================
        // Mesh generation
        // ================================================================

        /// <summary>
        /// Build a lathe mesh from an arbitrary 2D profile by revolving it around the Y-axis.
        /// </summary>
        /// <param name="profile">2D points where x = radial distance, y = height.</param>
        /// <param name="segments">Number of radial segments (minimum 6).</param>
        /// <param name="thickness">0 = solid from axis center; > 0 = hollow tube with that wall thickness.</param>
        /// <param name="angle">360 = full revolution; < 360 = partial sweep with two cut faces.</param>
        /// <returns>A new Mesh ready for use, or null if the profile is invalid.</returns>
        public static Mesh BuildMesh(Vector2[] profile, int segments, float thickness = 0f, float angle = 360f)
        {
            // Fewer than two points cannot form a strip, so callers must handle a null mesh.
            if (profile == null || profile.Length < 2)
            {
                Debug.LogWarning("[DraviDor] LatheMeshBuilder: insufficient profile points");
                return null;
            }

            // segs also sets the spans of every cap, annulus and cut edge below.
            int segs = Mathf.Max(segments, 6);
            int profLen = profile.Length;

            bool hollow = thickness > Epsilon;
            // Zero, negative, or 359.9 and above all give a full revolution with no cut faces.
            bool partial = angle > 0f && angle < 359.9f;

            // Partial sweep with thickness is geometrically ambiguous for the cut
            // ends of a hollow tube — fall back to a full revolution in that case.
            if (partial && hollow)
            {
                Debug.LogWarning("[DraviDor] LatheMeshBuilder: partial angle is not supported with thickness — using full revolution");
                partial = false;
            }

            float sweep = partial ? angle * Mathf.Deg2Rad : Mathf.PI * 2f;

            List<Vector3> verts = new List<Vector3>();
            List<Vector3> norms = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();

            // --- Revolve an outer-edge profile into ring vertices + outward strip faces ---
            int RevolveProfile(Vector2[] prof, int pCount, bool outwardNormals)
            {
                // Writes segs + 1 rings of pCount vertices. The last ring repeats the first
                // position on a full turn so u reaches 1 at the seam. Example: segs 6 and 15
                // points give 105 vertices. Point p of ring r sits at ringStart + r·pCount + p.
                int ringStart = verts.Count;

                for (int seg = 0; seg <= segs; seg++)
                {
                    float angleFrac = (float)seg / segs;
                    float theta = angleFrac * sweep;

                    float cosT = Mathf.Cos(theta);
                    float sinT = Mathf.Sin(theta);

                    for (int pi = 0; pi < pCount; pi++)
                    {
                        float r = prof[pi].x;
                        float y = prof[pi].y;

                        verts.Add(new Vector3(r * cosT, y, r * sinT));

                        Vector2 tangent;
                        // Inner points use the central difference and ends use one side. Rotating
                        // the tangent to (ty, −tx) points +x for an upward-running profile.
                        if (pi == 0)
                            tangent = prof[1] - prof[0];
                        else if (pi == pCount - 1)
                            tangent = prof[pi] - prof[pi - 1];
                        else
                            tangent = prof[pi + 1] - prof[pi - 1];

                        Vector2 radialNormal2D = new Vector2(tangent.y, -tangent.x).normalized;
                        // A zero tangent from repeated points falls back to straight away from the
                        // axis.
                        if (radialNormal2D.sqrMagnitude < 0.01f)
                            radialNormal2D = new Vector2(1f, 0f);

                        if (!outwardNormals)
                            radialNormal2D = -radialNormal2D;

                        Vector3 normal = new Vector3(
                            radialNormal2D.x * cosT,
                            radialNormal2D.y,
                            radialNormal2D.x * sinT
                        ).normalized;
                        norms.Add(normal);

                        float u = (float)seg / segs;
                        // v is spread by point index, not by distance along the profile.
                        float v = (float)pi / (pCount - 1);
                        uvs.Add(new Vector2(u, v));
                    }
                }

                for (int seg = 0; seg < segs; seg++)
                {
                    int currentRingStart = ringStart + seg * pCount;
                    int nextRingStart = ringStart + (seg + 1) * pCount;

                    for (int pi = 0; pi < pCount - 1; pi++)
                    {
                        int v00 = currentRingStart + pi;
                        int v01 = nextRingStart + pi;
                        int v10 = nextRingStart + pi + 1;
                        int v11 = currentRingStart + pi + 1;

                        // Winding is picked per quad to agree with the averaged normals. The same
                        // code therefore makes the flipped inner surface face the cavity.
                        Vector3 avgNormal = (norms[v00] + norms[v01] + norms[v10] + norms[v11]).normalized;

                        Vector3 edge1 = verts[v01] - verts[v00];
                        Vector3 edge2 = verts[v10] - verts[v00];
                        bool triFacesOut = Vector3.Dot(Vector3.Cross(edge1, edge2), avgNormal) > 0f;

                        if (triFacesOut)
                        {
                            tris.Add(v00); tris.Add(v01); tris.Add(v10);
                            tris.Add(v00); tris.Add(v10); tris.Add(v11);
                        }
                        else
                        {
                            tris.Add(v00); tris.Add(v10); tris.Add(v01);
                            tris.Add(v00); tris.Add(v11); tris.Add(v10);
                        }
                    }
                }

                return ringStart;
            }

            // Strip between an outer ring and a matching inner ring, oriented for a
            // planar face whose outward direction is faceNormal.
            void EmitRingStrip(int outerStart, int outerStride, int innerStart, int innerStride, Vector3 faceNormal)
            {
                // Relies on both rings having segs + 1 entries at the given strides, as
                // RevolveProfile lays them out.
                for (int seg = 0; seg < segs; seg++)
                {
                    int o0 = outerStart + seg * outerStride;
                    int o1 = outerStart + (seg + 1) * outerStride;
                    int i0 = innerStart + seg * innerStride;
                    int i1 = innerStart + (seg + 1) * innerStride;

                    Vector3 edge1 = verts[o1] - verts[o0];
                    Vector3 edge2 = verts[i0] - verts[o0];
                    if (Vector3.Dot(Vector3.Cross(edge1, edge2), faceNormal) > 0f)
                    {
                        tris.Add(o0); tris.Add(o1); tris.Add(i0);
                        tris.Add(i0); tris.Add(o1); tris.Add(i1);
                    }
                    else
                    {
                        tris.Add(o0); tris.Add(i0); tris.Add(o1);
                        tris.Add(i0); tris.Add(i1); tris.Add(o1);
                    }
                }
            }

            // --- Outer surface: always maps the full profile ---
            RevolveProfile(profile, profLen, true);

            // Hollow meshes get no mirrored copy; the double-sided pass below runs only for solid
            // ones.
            if (hollow)
            {
                // --- Inner surface: profile with x reduced (flipped) so it bounds a cavity ---
                // Skip leading profile points that sit at the same height as the first point so we
                // don't carve a needle-thin notch from the axis down to the wall radius.
                float axisY = profile[0].y;
                int inner = 0;
                // Example: the vase starts (0, −0.5), (0.2, −0.5), so inner = 2. If every point
                // shares the first height, inner stays 0 and nothing is skipped. At least two
                // points are kept, so a two-point profile keeps both.
                for (int pi = 1; pi < profLen; pi++)
                {
                    if (!(Mathf.Abs(profile[pi].y - axisY) < Epsilon))
                    {
                        inner = Mathf.Min(pi, profLen - 2);
                        break;
                    }
                }

                List<Vector2> innerList = new List<Vector2>(profLen - inner);
                for (int pi = inner; pi < profLen; pi++)
                {
                    // Thickness is taken horizontally, and thinner spots collapse onto the axis.
                    // Example: thickness 0.05 turns (0.25, −0.46) into (0.2, −0.46).
                    float r = Mathf.Max(profile[pi].x - thickness, 0f);
                    innerList.Add(new Vector2(r, profile[pi].y));
                }
                Vector2[] innerProfile = innerList.ToArray();
                int innerCount = innerProfile.Length;
                int innerStart = RevolveProfile(innerProfile, innerCount, false);

                // --- Bottom disc closing the vessel at the profile's first height ---
                float botOuterR = profile[0].x;
                // A profile starting on the axis already closes the bottom, so no disc is added.
                if (botOuterR > Epsilon)
                {
                    int capStart = verts.Count;
                    float bottomY = profile[0].y;

                    verts.Add(new Vector3(0f, bottomY, 0f));
                    norms.Add(Vector3.down);
                    uvs.Add(new Vector2(0.5f, 0.5f));

                    // segs + 1 rim vertices, so the seam is duplicated just like the side rings.
                    for (int seg = 0; seg <= segs; seg++)
                    {
                        float theta = (float)seg / segs * sweep;
                        float cosT = Mathf.Cos(theta);
                        float sinT = Mathf.Sin(theta);

                        verts.Add(new Vector3(botOuterR * cosT, bottomY, botOuterR * sinT));
                        norms.Add(Vector3.down);
                        uvs.Add(new Vector2(cosT * 0.5f + 0.5f, sinT * 0.5f + 0.5f));
                    }

                    for (int seg = 0; seg < segs; seg++)
                    {
                        int v0 = capStart + 1 + seg;
                        int v1 = capStart + 1 + (seg + 1);

                        Vector3 edge1 = verts[v0] - verts[capStart];
                        Vector3 edge2 = verts[v1] - verts[capStart];
                        // Winding is chosen so the fan faces straight down.
                        if (Vector3.Dot(Vector3.Cross(edge1, edge2), Vector3.down) > 0f)
                        {
                            tris.Add(capStart); tris.Add(v0); tris.Add(v1);
                        }
                        else
                        {
                            tris.Add(capStart); tris.Add(v1); tris.Add(v0);
                        }
                    }
                }

                // --- Top annulus between outer and inner rings at the profile's last height ---
                int topOuter = profLen - 1;
                // The outer surface was emitted first, so its vertices start at 0 and its top
                // point on ring r is profLen − 1 + r·profLen. Emitting anything before it would
                // misalign this strip.
                int topInner = innerStart + (innerCount - 1);
                EmitRingStrip(topOuter, profLen, topInner, innerCount, Vector3.up);
            }
            else
            {
                // --- Solid: cap ends when the profile does not close toward the Y-axis ---
                float bottomRadius = profile[0].x;
                float topRadius = profile[profLen - 1].x;

                // Caps are added only where the profile stops short of the axis.
                if (bottomRadius > Epsilon)
                {
                    int capStart = verts.Count;
                    float bottomY = profile[0].y;

                    verts.Add(new Vector3(0f, bottomY, 0f));
                    norms.Add(Vector3.down);
                    uvs.Add(new Vector2(0.5f, 0.5f));

                    for (int seg = 0; seg <= segs; seg++)
                    {
                        float theta = (float)seg / segs * sweep;
                        float cosT = Mathf.Cos(theta);
                        float sinT = Mathf.Sin(theta);

                        verts.Add(new Vector3(bottomRadius * cosT, bottomY, bottomRadius * sinT));
                        norms.Add(Vector3.down);
                        uvs.Add(new Vector2(cosT * 0.5f + 0.5f, sinT * 0.5f + 0.5f));
                    }

                    for (int seg = 0; seg < segs; seg++)
                    {
                        int v0 = capStart + 1 + seg;
                        int v1 = capStart + 1 + (seg + 1);

                        Vector3 edge1 = verts[v0] - verts[capStart];
                        Vector3 edge2 = verts[v1] - verts[capStart];
                        if (Vector3.Dot(Vector3.Cross(edge1, edge2), Vector3.down) > 0f)
                        {
                            tris.Add(capStart); tris.Add(v0); tris.Add(v1);
                        }
                        else
                        {
                            tris.Add(capStart); tris.Add(v1); tris.Add(v0);
                        }
                    }
                }

                if (topRadius > Epsilon)
                {
                    int capStart = verts.Count;
                    float topY = profile[profLen - 1].y;

                    verts.Add(new Vector3(0f, topY, 0f));
                    norms.Add(Vector3.up);
                    uvs.Add(new Vector2(0.5f, 0.5f));

                    for (int seg = 0; seg <= segs; seg++)
                    {
                        float theta = (float)seg / segs * sweep;
                        float cosT = Mathf.Cos(theta);
                        float sinT = Mathf.Sin(theta);

                        verts.Add(new Vector3(topRadius * cosT, topY, topRadius * sinT));
                        norms.Add(Vector3.up);
                        uvs.Add(new Vector2(cosT * 0.5f + 0.5f, sinT * 0.5f + 0.5f));
                    }

                    for (int seg = 0; seg < segs; seg++)
                    {
                        int v0 = capStart + 1 + seg;
                        int v1 = capStart + 1 + (seg + 1);

                        Vector3 edge1 = verts[v0] - verts[capStart];
                        Vector3 edge2 = verts[v1] - verts[capStart];
                        if (Vector3.Dot(Vector3.Cross(edge1, edge2), Vector3.up) > 0f)
                        {
                            tris.Add(capStart); tris.Add(v0); tris.Add(v1);
                        }
                        else
                        {
                            tris.Add(capStart); tris.Add(v1); tris.Add(v0);
                        }
                    }
                }

                // --- Cut end faces (partial sweep, solid only) ---
                // Each end is the 2D profile polygon swept to angle 0 (facing -Z) or to
                // `sweep` (facing the rotated -sin/+cos direction). Triangulate that polygon
                // and emit one face per angle.
                if (partial)
                {
                    // Close the polygon through the axis when the profile's last/first
                    // radii are non-zero.
                    List<Vector2> cutPolylist = new List<Vector2>(profile);
                    // A profile ending off the axis is closed with points on the axis, so the cut
                    // polygon has no gap.
                    if (profile[profLen - 1].x > Epsilon)
                        cutPolylist.Add(new Vector2(0f, profile[profLen - 1].y));
                    if (profile[0].x > Epsilon)
                        cutPolylist.Add(new Vector2(0f, profile[0].y));

                    // Fewer than three points enclose no area, so no cut faces are made.
                    if (cutPolylist.Count >= 3)
                    {
                        // The per-triangle test inside EmitCutFace sets the final facing, so the
                        // triangulator's winding does not decide which side shows.
                        Vector2[] cutPoly = ProfileUtil.EnsureCounterClockwise(cutPolylist.ToArray());
                        List<int> cutTris = ProfileUtil.TriangulatePolygon(cutPoly);

                        // Local helper: emit one end face at a given sweep angle, flipped to the
                        // provided outward normal. Vertices and UVs are duplicated per face.
                        void EmitCutFace(float cutAngle, Vector3 faceNormal)
                        {
                            // Outward points against the rotation at angle 0 (−Z, since small
                            // angles head into +Z) and along it at the sweep end, i.e. (−sin, 0,
                            // cos).
                            float cosT = Mathf.Cos(cutAngle);
                            float sinT = Mathf.Sin(cutAngle);

                            int baseStart = verts.Count;
                            for (int i = 0; i < cutPoly.Length; i++)
                            {
                                verts.Add(new Vector3(cutPoly[i].x * cosT, cutPoly[i].y, cutPoly[i].x * sinT));
                                norms.Add(faceNormal);
                                // Project each end face onto its own local UV space so the
                                // single-texture material samples a sensible footprint.
                                uvs.Add(new Vector2(cutPoly[i].x + 0.5f, cutPoly[i].y + 0.5f));
                            }

                            for (int k = 0; k < cutTris.Count; k += 3)
                            {
                                int i0 = baseStart + cutTris[k];
                                int i1 = baseStart + cutTris[k + 1];
                                int i2 = baseStart + cutTris[k + 2];

                                Vector3 edge1 = verts[i1] - verts[i0];
                                Vector3 edge2 = verts[i2] - verts[i0];
                                if (Vector3.Dot(Vector3.Cross(edge1, edge2), faceNormal) > 0f)
                                {
                                    tris.Add(i0); tris.Add(i1); tris.Add(i2);
                                }
                                else
                                {
                                    tris.Add(i0); tris.Add(i2); tris.Add(i1);
                                }
                            }
                        }

                        // End at angle 0, facing -Z.
                        EmitCutFace(0f, new Vector3(0f, 0f, -1f));
                        // End at angle=sweep, facing -sin(sweep), +cos(sweep) (outward for the
                        // rotated sweep frame).
                        EmitCutFace(sweep, new Vector3(-Mathf.Sin(sweep), 0f, Mathf.Cos(sweep)));
                    }
                }

                // --- Double-sided: duplicate verts + flip winding for a cheap inside face ---
                int outerCount = verts.Count;
                // Counts are taken before appending, so only the original vertices and triangles
                // are copied. The copy covers caps and cut faces too, and doubles both counts.
                int outerTriCount = tris.Count;

                for (int i = 0; i < outerCount; i++)
                {
                    verts.Add(verts[i]);
                    norms.Add(-norms[i]);
                    uvs.Add(uvs[i]);
                }

                for (int t = 0; t < outerTriCount; t += 3)
                {
                    // The outerCount offset points each copied triangle at the copied vertices,
                    // whose normals are flipped.
                    tris.Add(tris[t] + outerCount);
                    // Flip winding: swap vertex 1 and 2 of the mirrored triangle
                    tris.Add(tris[t + 2] + outerCount);
                    tris.Add(tris[t + 1] + outerCount);
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = "Lathe";
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();

            return mesh;
        }
    }
}
