// MCP~/DraviDor~/ProfileUtil.cs
// Shared geometry helpers for @profile{...} closed-polygon primitives.

using System;
using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Catmull-Rom smoothing + ear-clipping triangulation helpers for
    /// @profile shapes. Pure geometry — no Unity scene state, no Mesh
    /// dependencies. Safe to call from any thread.
    /// </summary>
    public static class ProfileUtil
    {
        /// <summary>
        /// Catmull-Rom spline smoothing for closed or open 2D polygons.
        /// Inserts segmentsPerSpan samples per input span (default 6).
        /// For closed polygons, phantom points wrap around so the curve
        /// closes seamlessly. Returns the input unchanged when the
        /// polygon has fewer than 3 points or segmentsPerSpan &lt; 2.
        /// </summary>
        public static Vector2[] Smooth(Vector2[] points, bool closed, int segmentsPerSpan = 6)
        {
            // Fewer than 3 points or fewer than 2 samples per span returns the same array
            // instance, not a copy; a null input returns null.
            if (points == null || points.Length < 3 || segmentsPerSpan < 2) return points;
            int n = points.Length;
            var result = new List<Vector2>();
            // A closed polygon has a span from the last point back to the first, so n spans; an
            // open one has n - 1.
            int spanCount = closed ? n : n - 1;

            for (int i = 0; i < spanCount; i++)
            {
                Vector2 p1 = points[i];
                Vector2 p2 = points[(i + 1) % n];
                Vector2 p0 = closed
                    ? points[(i - 1 + n) % n]
                    : (i > 0 ? points[i - 1] : p1 + (p1 - p2));
                Vector2 p3 = closed
                    ? points[(i + 2) % n]
                    : (i + 2 < n ? points[i + 2] : p2 + (p2 - p1));

                for (int j = 0; j < segmentsPerSpan; j++)
                {
                    // t runs from 0 up to (segmentsPerSpan - 1) / segmentsPerSpan and never
                    // reaches 1, so each span's end point is emitted only as the next span's
                    // start. A closed square with 6 segments yields 4 * 6 = 24 points.
                    float t = (float)j / segmentsPerSpan;
                    result.Add(CatmullRom(p0, p1, p2, p3, t));
                }
            }
            // The open curve's final point is never produced by t < 1, so it is appended here.
            // Open output has (n - 1) * segmentsPerSpan + 1 points.
            if (!closed) result.Add(points[n - 1]);
            return result.ToArray();
        }

        private static Vector2 CatmullRom(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            // At t = 0 this returns p1 and at t = 1 it returns p2, so the curve passes through
            // every input point.
            return 0.5f * (
                (2f * p1)
                + (-p0 + p2) * t
                + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (-p0 + 3f * p1 - 3f * p2 + p3) * t3
            );
        }

        /// <summary>
        /// Convert a list of 2-element [x, y] float arrays into a Vector2[].
        /// Skips arrays with fewer than 2 elements. Returns null when the
        /// input is null or the result has fewer than 2 vertices.
        /// </summary>
        public static Vector2[] FromFloatArrays(List<float[]> points)
        {
            if (points == null) return null;
            var verts = new List<Vector2>(points.Count);
            foreach (var p in points)
            {
                if (p != null && p.Length >= 2)
                    verts.Add(new Vector2(p[0], p[1]));
            }
            // A single valid point, or none, yields null rather than an array.
            if (verts.Count < 2) return null;
            return verts.ToArray();
        }

        /// <summary>
        /// Ear-clipping triangulation of a simple 2D polygon. Returns a list
        /// of triangle indices (length = triangleCount * 3) referring back
        /// into the input array. Falls back to fan triangulation if the ear
        /// algorithm fails (degenerate or self-intersecting input).
        /// </summary>
        public static List<int> TriangulatePolygon(Vector2[] poly)
        {
            var tris = new List<int>();
            int n = poly.Length;
            if (n < 3) return tris;

            var remaining = new List<int>(n);
            for (int i = 0; i < n; i++) remaining.Add(i);
            // Caps the outer loop at n * n + 16 passes. Each pass that finds an ear removes one
            // vertex.
            int safety = n * n + 16;
            while (remaining.Count > 3 && safety-- > 0)
            {
                bool earFound = false;
                for (int i = 0; i < remaining.Count; i++)
                {
                    int ia = remaining[(i - 1 + remaining.Count) % remaining.Count];
                    int ib = remaining[i];
                    int ic = remaining[(i + 1) % remaining.Count];
                    Vector2 a = poly[ia], b = poly[ib], c = poly[ic];
                    float cross = (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
                    // Only a positive cross product counts as a convex corner, and that holds for
                    // counter-clockwise input. On a clockwise polygon no ear is found and the fan
                    // below runs.
                    if (cross <= 1e-9f) continue;

                    bool containsOther = false;
                    for (int j = 0; j < remaining.Count; j++)
                    {
                        int id = remaining[j];
                        if (id == ia || id == ib || id == ic) continue;
                        // Points on the candidate triangle's edges count as inside, so a vertex
                        // touching the ear blocks it.
                        if (PointInTriangle(poly[id], a, b, c)) { containsOther = true; break; }
                    }
                    if (containsOther) continue;

                    tris.Add(ia); tris.Add(ib); tris.Add(ic);
                    remaining.RemoveAt(i);
                    earFound = true;
                    break;
                }
                if (!earFound)
                {
                    // Fans from remaining[0] over all vertices still left, then stops clipping.
                    for (int i = 1; i < remaining.Count - 1; i++)
                    {
                        tris.Add(remaining[0]);
                        tris.Add(remaining[i]);
                        tris.Add(remaining[i + 1]);
                    }
                    break;
                }
            }
            // Reached when ears reduced the polygon to one triangle or n was 3. After the fan
            // fallback the count is still above 3, so nothing is added twice.
            if (remaining.Count == 3)
            {
                tris.Add(remaining[0]);
                tris.Add(remaining[1]);
                tris.Add(remaining[2]);
            }
            return tris;
        }

        /// <summary>
        /// Reverse the polygon if its shoelace signed area is negative
        /// (i.e. clockwise). Triangle fans built on a CW polygon have
        /// inverted normals that the renderer culls.
        /// Returns the input array unchanged when already CCW or zero-area.
        /// </summary>
        public static Vector2[] EnsureCounterClockwise(Vector2[] poly)
        {
            float signedArea = 0f;
            for (int i = 0; i < poly.Length; i++)
            {
                var p1 = poly[i];
                var p2 = poly[(i + 1) % poly.Length];
                // The shoelace sum is twice the signed area. Only its sign is used.
                signedArea += p1.x * p2.y - p2.x * p1.y;
            }
            // A counter-clockwise or zero-area polygon returns the same instance. Only the
            // clockwise case allocates.
            if (signedArea >= 0f) return poly;
            var reversed = new Vector2[poly.Length];
            for (int i = 0; i < poly.Length; i++) reversed[i] = poly[poly.Length - 1 - i];
            return reversed;
        }

        private static bool PointInTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = EdgeSign(p, a, b);
            float d2 = EdgeSign(p, b, c);
            float d3 = EdgeSign(p, c, a);
            // A sign within 1e-9 of zero counts as neither side, so points on an edge are treated
            // as inside.
            bool hasNeg = d1 < -1e-9f || d2 < -1e-9f || d3 < -1e-9f;
            bool hasPos = d1 > 1e-9f || d2 > 1e-9f || d3 > 1e-9f;
            return !(hasNeg && hasPos);
        }

        private static float EdgeSign(Vector2 p, Vector2 a, Vector2 b)
        {
            return (p.x - a.x) * (b.y - a.y) - (b.x - a.x) * (p.y - a.y);
        }
    }
}
