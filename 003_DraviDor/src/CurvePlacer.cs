using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Pure logic for distributing objects along a path (control points → evenly spaced
    /// positions + optional orientation frames). Companion to SweepMeshBuilder: same
    /// Catmull-Rom interpolation and same arc-length frames, so repeated objects sit
    /// exactly where a sweep mesh's cross-sections would be.
    /// No UnityEngine.Object API — safe on background threads.
    /// </summary>
    public static class CurvePlacer
    {
        public struct CurveResult
        {
            public List<CurvePlacement> Placements;
            public float TotalArcLength;
            public string Error;
            public bool IsError => !string.IsNullOrEmpty(Error);
        }

        /// <summary>
        /// Tangent, Normal and Binormal stay zero unless align is empty, "follow" or "radial";
        /// "flat" or any other value leaves them unset.
        /// </summary>
        public struct CurvePlacement
        {
            public Vector3 Position;
            public Vector3 Tangent;
            public Vector3 Normal;
            public Vector3 Binormal;
        }

        /// <summary>
        /// spacing: "even" (default) = spread over the full length; a positive number = fixed
        /// world-unit step (centered along the path when it doesn't fit exactly).
        /// align: "flat" = no orientation; empty (default), "follow" or "radial" = aligned like sweep cross-sections.
        /// </summary>
        public static CurveResult DistributeOnPath(
            List<Vector3> controlPoints, int count, bool smooth, bool closed,
            string spacing, string align)
        {
            // On any error return, Placements is null and TotalArcLength is 0; callers should
            // check IsError first.
            if (controlPoints == null || controlPoints.Count < 2)
                return new CurveResult { Error = "Path requires at least 2 control points" };
            if (count <= 0)
                return new CurveResult { Error = "Count must be > 0" };

            // 1) Build the polyline — Catmull-Rom-interpolated when smooth (split per-span for
            // closed loops so the start/end tangents meet without a seam), raw+closing otherwise.
            var polyline = smooth
                ? (closed ? CatmullRomInterpolateClosed(controlPoints, 8) : SweepMeshBuilder.CatmullRomInterpolate(controlPoints, 8))
                : (closed ? ClosedPolyline(controlPoints) : new List<Vector3>(controlPoints));

            if (polyline.Count < 2)
                return new CurveResult { Error = "Path too short after interpolation" };

            // 2) Cumulative arc lengths
            var cumulative = new float[polyline.Count];
            cumulative[0] = 0f;
            for (int i = 1; i < polyline.Count; i++)
                cumulative[i] = cumulative[i - 1] + (polyline[i] - polyline[i - 1]).magnitude;
            float totalLength = cumulative[polyline.Count - 1];
            if (totalLength < 1e-6f)
                return new CurveResult { Error = "Path has zero length" };

            // 3) Arc-distance for each object
            float[] distances = new float[count];
            float fixedStep = 0f;
            // A spacing value that does not parse as an invariant-culture number falls through to
            // even spacing.
            if (!string.IsNullOrEmpty(spacing) && spacing != "even" &&
                float.TryParse(spacing, NumberStyles.Float, CultureInfo.InvariantCulture, out fixedStep))
            {
                // Centres the run of objects on the path. Example: length 10, step 2, count 4
                // gives span 6, start 2, so distances 2, 4, 6, 8. If the span is longer than the
                // path, the run starts at 0, and later distances are clamped to the end.
                float span = fixedStep * (count - 1);
                float start = (totalLength - span) * 0.5f;
                if (start < 0f) start = 0f;
                for (int i = 0; i < count; i++) distances[i] = start + i * fixedStep;
            }
            else if (closed)
            {
                // Don't double the shared start/end point on a closed loop.
                for (int i = 0; i < count; i++)
                    distances[i] = totalLength * i / count;
            }
            else
            {
                // A single object goes at the midpoint, which also avoids dividing by count - 1 =
                // 0.
                if (count == 1)
                    distances[0] = totalLength * 0.5f;
                else
                    for (int i = 0; i < count; i++)
                        distances[i] = totalLength * i / (count - 1);
            }

            // 4) Optional arc-length frames (shared impl with the sweep/tube builder).
            bool hasFrames = string.IsNullOrEmpty(align)
                || align.Equals("follow", StringComparison.OrdinalIgnoreCase)
                || align.Equals("radial", StringComparison.OrdinalIgnoreCase);
            Vector3[] tangents = null, normals = null, binormals = null;
            if (hasFrames)
                SweepMeshBuilder.ComputeFrames(polyline, out tangents, out normals, out binormals);

            // 5) Sample each distance by walking the cumulative table once (distances only grow).
            var placements = new List<CurvePlacement>(count);
            // seg carries over between objects, so the whole table is walked once. It stops at
            // Count - 2 so that seg + 1 stays a valid index.
            int seg = 0;
            for (int k = 0; k < count; k++)
            {
                float d = Mathf.Clamp(distances[k], 0f, totalLength);
                while (seg < polyline.Count - 2 && cumulative[seg + 1] < d) seg++;

                float segLen = cumulative[seg + 1] - cumulative[seg];
                // Repeated points make zero-length segments; u = 0 snaps to the segment start
                // instead of dividing by zero.
                float u = segLen > 1e-6f ? (d - cumulative[seg]) / segLen : 0f;

                var placement = new CurvePlacement
                {
                    Position = Vector3.Lerp(polyline[seg], polyline[seg + 1], u)
                };
                if (hasFrames)
                {
                    // Blending two frames that point in nearly opposite directions can cancel to
                    // almost zero, so the checks below fall back to fixed axes, and the binormal to
                    // the cross of the other two.
                    placement.Tangent = Vector3.Lerp(tangents[seg], tangents[seg + 1], u).normalized;
                    placement.Normal = Vector3.Lerp(normals[seg], normals[seg + 1], u).normalized;
                    placement.Binormal = Vector3.Lerp(binormals[seg], binormals[seg + 1], u).normalized;
                    if (placement.Tangent.sqrMagnitude < 0.001f) placement.Tangent = Vector3.forward;
                    if (placement.Normal.sqrMagnitude < 0.001f) placement.Normal = Vector3.up;
                    if (placement.Binormal.sqrMagnitude < 0.001f) placement.Binormal = Vector3.Cross(placement.Tangent, placement.Normal).normalized;
                }
                placements.Add(placement);
            }

            return new CurveResult { Placements = placements, TotalArcLength = totalLength };
        }

        /// <summary>
        /// Closed-loop Catmull-Rom: every span p[i]→p[i+1] uses the wrapped neighbours
        /// (p[n-1], p[0], p[1], p[2] for the last span), ending back on p[0] exactly.
        /// This produces C1-continuous tangents AT the seam, so a distributed loop reads
        /// as one continuous curve instead of two straight spans.
        /// </summary>
        public static List<Vector3> CatmullRomInterpolateClosed(List<Vector3> controlPoints, int segmentsPerSpan = 8)
        {
            int n = controlPoints.Count;
            if (n < 2) return new List<Vector3>(controlPoints);

            var result = new List<Vector3>();

            for (int i = 0; i < n; i++)
            {
                // Adding n before the modulo keeps the index non-negative when i = 0.
                var p0 = controlPoints[(i - 1 + n) % n];
                var p1 = controlPoints[i];
                var p2 = controlPoints[(i + 1) % n];
                var p3 = controlPoints[(i + 2) % n];

                // t runs from 0 up to, but not including, 1. Each span's end point is the next
                // span's start, so it is not added twice. Output has n * segmentsPerSpan + 1
                // points; for example, 4 points at 8 per span give 33.
                for (int j = 0; j < segmentsPerSpan; j++)
                {
                    float t = j / (float)segmentsPerSpan;
                    result.Add(CatmullRomPoint(p0, p1, p2, p3, t));
                }
            }

            result.Add(controlPoints[0]); // close the loop
            return result;
        }

        // Standard Catmull-Rom point evaluation.
        private static Vector3 CatmullRomPoint(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            // At t = 0 the result is exactly p1, so each span starts on its control point.
            float t2 = t * t;
            float t3 = t2 * t;
            return 0.5f * (
                2f * p1 +
                (-p0 + p2) * t +
                (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
                (-p0 + 3f * p1 - 3f * p2 + p3) * t3
            );
        }

        /// <summary>
        /// Repeating the first point adds the segment that closes the loop.
        /// </summary>
        private static List<Vector3> ClosedPolyline(List<Vector3> controlPoints)
        {
            var result = new List<Vector3>(controlPoints);
            result.Add(controlPoints[0]);
            return result;
        }
    }
}
