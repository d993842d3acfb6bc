// Stand-in for the engine's spline package and its float3 maths type.
// The curve: a uniform Catmull-Rom curve through the knot positions (the end segments mirror their neighbours;
// a closed spline wraps). Knot tangents and rotations are not used. The parameter t in [0, 1] runs by arc length.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Mathematics
{
    public partial struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator Vector3(float3 v) { return new Vector3(v.x, v.y, v.z); }
        public static implicit operator float3(Vector3 v) { return new float3(v.x, v.y, v.z); }
        public override string ToString() { return string.Format("float3({0}f, {1}f, {2}f)", x, y, z); }
    }
}

namespace UnityEngine.Splines
{
    using Unity.Mathematics;

    public partial struct BezierKnot
    {
        public float3 Position;
        public BezierKnot(float3 position) { Position = position; }
    }

    public partial class Spline
    {
        readonly List<BezierKnot> m_Knots = new List<BezierKnot>();
        const int Samples = 32; // arc-length samples per segment

        public int Count { get { return m_Knots.Count; } }
        public bool Closed { get; set; }
        /// <summary>For tests and hosts: the code itself never builds a spline.</summary>
        public void Add(BezierKnot knot) { m_Knots.Add(knot); }

        int SegmentCount { get { return m_Knots.Count < 2 ? 0 : Closed ? m_Knots.Count : m_Knots.Count - 1; } }

        Vector3 Knot(int i)
        {
            int n = m_Knots.Count;
            if (Closed) return m_Knots[((i % n) + n) % n].Position;
            if (i < 0) return 2f * (Vector3)m_Knots[0].Position - m_Knots[1].Position;
            if (i >= n) return 2f * (Vector3)m_Knots[n - 1].Position - m_Knots[n - 2].Position;
            return m_Knots[i].Position;
        }

        // Point (or derivative) of segment seg at local parameter u in [0, 1].
        internal Vector3 Segment(int seg, float u, bool derivative)
        {
            Vector3 p0 = Knot(seg - 1), p1 = Knot(seg), p2 = Knot(seg + 1), p3 = Knot(seg + 2);
            Vector3 a = 2f * p1, b = p2 - p0, c = 2f * p0 - 5f * p1 + 4f * p2 - p3, d = -p0 + 3f * p1 - 3f * p2 + p3;
            if (derivative) return 0.5f * (b + 2f * u * c + 3f * u * u * d);
            return 0.5f * (a + u * b + u * u * c + u * u * u * d);
        }

        // Cumulative sampled lengths of every segment, in the given space.
        internal float[] Table(Matrix4x4 m)
        {
            int segs = SegmentCount;
            var table = new float[segs * Samples + 1];
            Vector3 prev = m.MultiplyPoint3x4(Segment(0, 0f, false));
            for (int i = 1; i < table.Length; i++)
            {
                int s = (i - 1) / Samples;
                float u = (float)(i - s * Samples) / Samples;
                Vector3 p = m.MultiplyPoint3x4(Segment(s, u, false));
                table[i] = table[i - 1] + Vector3.Distance(prev, p);
                prev = p;
            }
            return table;
        }

        /// <summary>Segment and local parameter at arc-length fraction t (measured in local space).</summary>
        internal void Locate(float t, out int seg, out float u)
        {
            float[] table = Table(Matrix4x4.identity);
            float target = Mathf.Clamp01(t) * table[table.Length - 1];
            int i = 1;
            while (i < table.Length - 1 && table[i] < target) i++;
            float span = table[i] - table[i - 1];
            float f = span > 0f ? (target - table[i - 1]) / span : 0f;
            float g = (i - 1 + f) / Samples;
            seg = Math.Min((int)g, SegmentCount - 1);
            u = g - seg;
        }

        internal Vector3 Evaluate(float t, bool derivative)
        {
            if (m_Knots.Count == 0) return Vector3.zero;
            if (m_Knots.Count == 1) return derivative ? Vector3.zero : (Vector3)m_Knots[0].Position;
            int seg; float u;
            Locate(t, out seg, out u);
            Vector3 v = Segment(seg, u, derivative);
            return derivative ? v * SegmentCount : v;
        }
    }

    public partial class SplineContainer : MonoBehaviour
    {
        public Spline Spline { get; set; } = new Spline();

        /// <summary>Length of the curve in world space.</summary>
        public float CalculateLength()
        {
            if (Spline == null || Spline.Count < 2) return 0f;
            float[] table = Spline.Table(transform.localToWorldMatrix);
            return table[table.Length - 1];
        }

        /// <summary>World-space point at t in [0, 1].</summary>
        public float3 EvaluatePosition(float t) { return transform.TransformPoint(Spline.Evaluate(t, false)); }
    }

    public static partial class SplineUtility
    {
        /// <summary>Local-space tangent (derivative along the curve) at t in [0, 1].</summary>
        public static float3 EvaluateTangent(Spline spline, float t) { return spline.Evaluate(t, true); }
    }
}
