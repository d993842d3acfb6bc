/*
 * Builds three procedural Unity meshes, each on a new child GameObject with a MeshFilter, a
 * MeshRenderer and its own Standard-shader material. The shapes are a triangular-prism wedge with
 * rounded edges and corners, a cube spanning -0.5..0.5 with all edges and corners rounded, and the
 * same cube with one named edge rounded. Each builder fills four parallel lists (vertices,
 * normals, indices, UVs) and copies them into the mesh at the end. Every facet appends its own
 * unshared vertices with one normal, so shading stays flat. Rounding uses a fixed radius of 0.1
 * and a segment count clamped to 1..6. AddQuad is the common quad emitter, and ParseEdge turns an
 * edge name into axes and signs for the chamfered cube.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Procedural beveled primitive meshes: wedge, rounded cube and chamfered cube.
    /// </summary>
    static class BeveledPrimitives
    {
        /// <summary>
        /// Builds the wedge as an inner prism shrunk by r. Its flat faces are pushed r out along
        /// their normals, radius-r cylinder strips wrap its nine edges and radius-r sphere patches
        /// cap its six corners. The flat faces then lie on the planes of the triangle (-0.5,-0.5),
        /// (0.5,-0.5), (0,0.5), extruded from z=-0.5 to z=0.5.
        /// </summary>
        public static GameObject CreateBeveledWedge(string name, Transform parent, int segments)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;

            var mesh = new Mesh { name = "BeveledWedge" };
            segments = Mathf.Clamp(segments, 1, 6);

            // ── Constants ──
            // r = bevel radius
            const float r = 0.1f;

            // ── Normals ──
            float srt55 = 1f / Mathf.Sqrt(1.25f);
            // srt55 is 1/sqrt(1.25) ≈ 0.894, so (±0.894, 0.447, 0) is the unit normal of a slope
            // rising 1 over a horizontal run of 0.5; the two slanted faces use it with mirrored x.
            float edgeNx = srt55;
            float edgeNy = 0.5f * srt55;
            var nBottom = Vector3.down;
            var nFront = Vector3.forward;
            var nBack = Vector3.back;
            var nLeft = new Vector3(-edgeNx, edgeNy, 0);
            var nRight = new Vector3(edgeNx, edgeNy, 0);

            // ── Quad slab geometry ──
            float bottomY = -0.5f + r;
            // These are the outer planes y=-0.5 and z=±0.5 moved inward by r; the inner prism's
            // corners sit on them.
            float frontZ = 0.5f - r;
            float backZ = -0.5f + r;

            // Both values are 0.2236, the distance of each outer slanted plane from the origin.
            // nRight·(0.5,-0.5) = 0.447-0.224 and nRight·(0,0.5) = 0.224 agree, so that plane
            // passes through the bottom corner and the apex.
            float cL = 0.5f * edgeNx - 0.5f * edgeNy;
            float c = 0.5f * edgeNx - 0.5f * edgeNy;
            // Subtracting r gives 0.1236, the same slanted planes moved r inward; the inner prism
            // is bounded by them.
            float tDef = cL - r;
            float cBevel = c - r;
            // Intersects the inner left plane with y=bottomY: tL0 = (0.447·-0.4 - 0.1236)/0.894 ≈
            // -0.338, so exL0.x ≈ -0.338. Abs and negation fix the sign for the left side, and tR0
            // mirrors it to +0.338.
            float tL0 = (edgeNy * bottomY - tDef) / edgeNx;
            var exL0 = new Vector3(-Mathf.Abs(tL0), bottomY, frontZ); // left, bottom, front
            float tR0 = (cBevel - edgeNy * bottomY) / edgeNx;
            var exR0 = new Vector3(Mathf.Abs(tR0), bottomY, frontZ);
            // Height where the two inner slanted planes meet at x=0: 0.2472/0.894 ≈ 0.276, which
            // is the outer apex 0.5 lowered by r/0.447 ≈ 0.224.
            float yMid = (tDef + cBevel) / (2f * edgeNy);
            var midF = new Vector3(0, yMid, frontZ);

            // Back copies of the front corners
            var exL0B = new Vector3(exL0.x, exL0.y, backZ);
            var exR0B = new Vector3(exR0.x, exR0.y, backZ);
            var midB = new Vector3(midF.x, midF.y, backZ);

            // ── Bevel surface geometry ──
            var verts = new List<Vector3>();
            // The lists grow in lockstep: each appended vertex also gets one normal and one UV.
            // Triangle indices are taken from verts.Count before appending, so only the order of
            // appends ties them together.
            var norms = new List<Vector3>();
            var tris = new List<int>();
            var uvs = new List<Vector2>();

            // Quad slab
            var offBottom = r * nBottom;
            // The inner bottom rectangle pushed down by r lands exactly on y=-0.5.
            AddQuad(verts, norms, tris, uvs, exL0B + offBottom, exR0B + offBottom, exR0 + offBottom, exL0 + offBottom, nBottom);
            // Front and back faces are single triangles at z=±0.5. The back one lists the right
            // corner before the left, reversing its winding relative to the front.
            int sI = verts.Count;
            verts.Add(exL0 + r * nFront); verts.Add(exR0 + r * nFront); verts.Add(midF + r * nFront);
            norms.Add(nFront); norms.Add(nFront); norms.Add(nFront);
            uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(0.5f, 1));
            tris.Add(sI); tris.Add(sI + 1); tris.Add(sI + 2);
            int sI2 = verts.Count;
            verts.Add(exR0B + r * nBack); verts.Add(exL0B + r * nBack); verts.Add(midB + r * nBack);
            norms.Add(nBack); norms.Add(nBack); norms.Add(nBack);
            uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(0.5f, 1));
            tris.Add(sI2); tris.Add(sI2 + 1); tris.Add(sI2 + 2);

            var offLeft = r * nLeft;
            var offRight = r * nRight;
            // Each slanted face is a quad running front to back along one inner slanted edge,
            // offset r along its own normal onto the outer slope.
            AddQuad(verts, norms, tris, uvs, exL0B + offLeft, exL0 + offLeft, midF + offLeft, midB + offLeft, nLeft);
            AddQuad(verts, norms, tris, uvs, exR0 + offRight, exR0B + offRight, midB + offRight, midF + offRight, nRight);

            // ── Edge strips: normals slerped between the two adjacent face normals ──
            System.Action<Vector3, Vector3, Vector3, Vector3> addEdge = (eA, eB, nA, nB) =>
            {
                // Sweeps the normal from nA to nB around the inner edge eA→eB at radius r, one
                // flat quad per step. Step corners are eA and eB offset by the start and end
                // normals, and the quad's single normal is their normalized average. At step 0 the
                // corners equal the face edge offset by r·nA, so the strip meets the face; with
                // segments=1 it is a flat chamfer.
                for (int k = 0; k < segments; k++)
                {
                    float chA0 = (float)k / segments;
                    float chA1 = (float)(k + 1) / segments;
                    var n0 = Vector3.Slerp(nA, nB, chA0);
                    var n1 = Vector3.Slerp(nA, nB, chA1);
                    var p00 = eA + n0 * r; var p01 = eB + n0 * r;
                    var p11 = eB + n1 * r; var p10 = eA + n1 * r;
                    var edgeNormal = ((n0 + n1) * 0.5f).normalized;
                    int idx = verts.Count;
                    verts.Add(p00); verts.Add(p01); verts.Add(p11); verts.Add(p10);
                    norms.Add(edgeNormal); norms.Add(edgeNormal); norms.Add(edgeNormal); norms.Add(edgeNormal);
                    uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0));
                    uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
                    var cross = p01 - p00;
                    var dir = p10 - p00;
                    // Winding is chosen per quad: if the cross of its two edges from p00 points
                    // along edgeNormal the order stays, otherwise both triangles are reversed, so
                    // callers may pass eA and eB in either direction.
                    if (Vector3.Dot(Vector3.Cross(cross, dir), edgeNormal) > 0)
                    { tris.Add(idx); tris.Add(idx + 1); tris.Add(idx + 2); tris.Add(idx); tris.Add(idx + 2); tris.Add(idx + 3); }
                    else
                    { tris.Add(idx); tris.Add(idx + 2); tris.Add(idx + 1); tris.Add(idx); tris.Add(idx + 3); tris.Add(idx + 2); }
                }
            };
            // The nine prism edges are the front and back triangle outlines and the three
            // front-to-back edges. The swept angle is 90° where bottom meets front or back and
            // where front or back meets a slope. It is about 117° where bottom meets a slope
            // (nBottom·nLeft = -0.447) and about 127° along the ridge (nLeft·nRight = -0.6).
            addEdge(exL0, exR0, nBottom, nFront);
            addEdge(exR0B, exL0B, nBottom, nBack);
            addEdge(exL0B, exL0, nBottom, nLeft);
            addEdge(exR0, exR0B, nBottom, nRight);
            addEdge(exL0, midF, nFront, nLeft);
            addEdge(midF, exR0, nFront, nRight);
            addEdge(midB, exL0B, nBack, nLeft);
            addEdge(exR0B, midB, nBack, nRight);
            addEdge(midF, midB, nLeft, nRight);

            // ── Corner patches ──
            System.Action<Vector3, Vector3, Vector3, Vector3> addCorner = (center, na, nb, nc) =>
            {
                // Fills the spherical triangle between na, nb and nc row by row. Row d runs from
                // phi0=d/segments to phi1=(d+1)/segments, with d+1 points on its upper edge and
                // d+2 on its lower. That gives d+1 triangles one way and d the other, segments²
                // triangles per corner.
                for (int d = 0; d < segments; d++)
                {
                    float phi0 = (float)d / segments;
                    float phi1 = (float)(d + 1) / segments;
                    for (int t = 0; t <= d; t++)
                    {
                        // Row 0's upper edge is the single point na, because phi0=0 makes
                        // SphericalLerp return na for any s, so tV0 is fixed at 0 rather than
                        // dividing by d=0.
                        float tV0 = d == 0 ? 0f : (float)t / d;
                        float tV1 = (float)t / (d + 1);
                        float tV2 = (float)(t + 1) / (d + 1);
                        // The patch borders (s=0, s=1 and phi=1) are slerps between two of the
                        // three normals, the same curves the edge strips sweep, so the corner
                        // meets its three strips.
                        var n0 = SphericalLerp(na, nb, nc, phi0, tV0).normalized;
                        var n1 = SphericalLerp(na, nb, nc, phi1, tV1).normalized;
                        var n2 = SphericalLerp(na, nb, nc, phi1, tV2).normalized;
                        var p0 = center + n0 * r; var p1 = center + n1 * r; var p2 = center + n2 * r;
                        var avgN = ((n0 + n1 + n2) / 3f).normalized;
                        int bi = verts.Count;
                        verts.Add(p0); verts.Add(p1); verts.Add(p2);
                        norms.Add(avgN); norms.Add(avgN); norms.Add(avgN);
                        uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(0.5f, 1));
                        var cr = p1 - p0;
                        var di = p2 - p0;
                        // Same orientation test as the edge strips: reverse the triangle when its
                        // cross product points against avgN.
                        if (Vector3.Dot(Vector3.Cross(cr, di), avgN) > 0) { tris.Add(bi); tris.Add(bi + 1); tris.Add(bi + 2); }
                        else { tris.Add(bi); tris.Add(bi + 2); tris.Add(bi + 1); }
                        // The inverted triangle fills the gap between two neighbouring upright
                        // ones, reaching back to the next upper-row point n3.
                        if (t < d)
                        {
                            float tV3 = (float)(t + 1) / d;
                            var n3 = SphericalLerp(na, nb, nc, phi0, tV3).normalized;
                            var p3 = center + n3 * r;
                            var avgN2 = ((n0 + n2 + n3) / 3f).normalized;
                            int bi2 = verts.Count;
                            verts.Add(p0); verts.Add(p2); verts.Add(p3);
                            norms.Add(avgN2); norms.Add(avgN2); norms.Add(avgN2);
                            uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(0.5f, 1));
                            var cr2 = p2 - p0;
                            var di2 = p3 - p0;
                            if (Vector3.Dot(Vector3.Cross(cr2, di2), avgN2) > 0) { tris.Add(bi2); tris.Add(bi2 + 1); tris.Add(bi2 + 2); }
                            else { tris.Add(bi2); tris.Add(bi2 + 2); tris.Add(bi2 + 1); }
                        }
                    }
                }
            };
            // The six inner corners, three front and three back, each with the three faces meeting
            // there. Normal order only decides which border s runs along, since winding is checked
            // per triangle.
            addCorner(exL0, nBottom, nFront, nLeft);
            addCorner(exR0, nBottom, nRight, nFront);
            addCorner(midF, nFront, nLeft, nRight);
            addCorner(exL0B, nBottom, nLeft, nBack);
            addCorner(exR0B, nBottom, nBack, nRight);
            addCorner(midB, nBack, nRight, nLeft);

            // Normals are supplied, not recalculated, so the flat per-facet normals above are what
            // renders. With segments=6 the wedge has 18 face, 216 edge and 648 corner vertices.
            mesh.vertices = verts.ToArray();
            mesh.normals = norms.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.uv = uvs.ToArray();

            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("Standard"));

            return go;
        }

        /// <summary>Spherical interpolation between slerp(Na,Nb,phi) and slerp(Na,Nc,phi) at s.</summary>
        static Vector3 SphericalLerp(Vector3 na, Vector3 nb, Vector3 nc, float phi, float s)
        {
            // At phi=0 both slerps equal na, so the result is na for any s. At s=0 it lies phi of
            // the way from na to nb, at s=1 the same toward nc, and at phi=1 it slerps from nb to
            // nc.
            var atHalf = Vector3.Slerp(na, nb, phi);
            var atCentroid = Vector3.Slerp(na, nc, phi);
            return Vector3.Slerp(atHalf, atCentroid, s);
        }

        /// <summary>
        /// Builds the rounded cube from six flat faces inset to the square ±p (p=0.4) on each side,
        /// twelve quarter-cylinder strips of radius r around the edges of the inner cube ±p, and
        /// eight octant sphere patches centered on its corners.
        /// </summary>
        public static GameObject CreateRoundedCube(string name, Transform parent, int segments)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            var mesh = new Mesh { name = "RoundedCube" };
            segments = Mathf.Clamp(segments, 1, 6);
            float r = 0.1f;
            float p = 0.5f - r;
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var tris = new List<int>();
            var uvs = new List<Vector2>();

            // 6 face quads (flat, along cube edges)
            AddQuad(verts, norms, tris, uvs, new Vector3(0.5f, -p, p), new Vector3(0.5f, -p, -p), new Vector3(0.5f, p, -p), new Vector3(0.5f, p, p), Vector3.right);
            // Each face sits on its ±0.5 plane and spans ±p in the other two axes, so it ends
            // exactly where the adjoining edge strips start.
            AddQuad(verts, norms, tris, uvs, new Vector3(-0.5f, -p, -p), new Vector3(-0.5f, -p, p), new Vector3(-0.5f, p, p), new Vector3(-0.5f, p, -p), Vector3.left);
            AddQuad(verts, norms, tris, uvs, new Vector3(-p, 0.5f, -p), new Vector3(-p, 0.5f, p), new Vector3(p, 0.5f, p), new Vector3(p, 0.5f, -p), Vector3.up);
            AddQuad(verts, norms, tris, uvs, new Vector3(-p, -0.5f, p), new Vector3(-p, -0.5f, -p), new Vector3(p, -0.5f, -p), new Vector3(p, -0.5f, p), Vector3.down);
            AddQuad(verts, norms, tris, uvs, new Vector3(-p, -p, 0.5f), new Vector3(p, -p, 0.5f), new Vector3(p, p, 0.5f), new Vector3(-p, p, 0.5f), Vector3.forward);
            AddQuad(verts, norms, tris, uvs, new Vector3(p, -p, -0.5f), new Vector3(-p, -p, -0.5f), new Vector3(-p, p, -0.5f), new Vector3(p, p, -0.5f), Vector3.back);

            // 12 edge strips — quad slabs with circular-arc normals
            int[,] edges = {
                {0, 1, 2, 1, 1}, {0, 1, 2, 1, -1}, {0, 1, 2, -1, 1}, {0, 1, 2, -1, -1},
                {1, 0, 2, 1, 1}, {1, 0, 2, 1, -1}, {1, 0, 2, -1, 1}, {1, 0, 2, -1, -1},
                {2, 0, 1, 1, 1}, {2, 0, 1, 1, -1}, {2, 0, 1, -1, 1}, {2, 0, 1, -1, -1}
            };
            // Each row of edges is {axis along the edge, first cross axis, second cross axis, sign
            // on the first, sign on the second}. Three axis choices times four sign pairs cover
            // the twelve edges; row {0,1,2,1,-1}, for example, is the edge along x at y=+p, z=-p.
            for (int e = 0; e < 12; e++)
            {
                int ta = edges[e, 0], tb = edges[e, 1], tc = edges[e, 2];
                int sb = edges[e, 3], sc = edges[e, 4];
                for (int k = 0; k < segments; k++)
                {
                    // Quad-slab geometry
                    float a0 = (float)k / segments * Mathf.PI * 0.5f, a1 = (float)(k + 1) / segments * Mathf.PI * 0.5f;
                    // The angle runs 0 to 90°. At 0 the point is on the first cross axis's face
                    // (sb·0.5 there, sc·p on the other); at 90° it is on the second's, so each
                    // strip joins two face quads.
                    float cosA0 = Mathf.Cos(a0), sinA0 = Mathf.Sin(a0);
                    float cosA1 = Mathf.Cos(a1), sinA1 = Mathf.Sin(a1);
                    Vector3[] q0 = new Vector3[4], qn = new Vector3[2];
                    // In q0, v%2 picks the end of the edge (-p or +p along ta) and v<2 picks the
                    // start angle. The strip only spans ±p, leaving the rest to the corner
                    // patches.
                    for (int v = 0; v < 4; v++)
                    {
                        float cx = v < 2 ? cosA0 : cosA1, cy = v < 2 ? sinA0 : sinA1;
                        float sign = (v % 2 == 0) ? -p : p;
                        var ct = new Vector3();
                        ct[ta] = sign; ct[tb] = sb * (p + r * cx); ct[tc] = sc * (p + r * cy);
                        q0[v] = ct;
                    }
                    // qn holds the cross-section normals at the two angles; the strip uses their
                    // normalized average as its one flat normal.
                    for (int v2 = 0; v2 < 2; v2++)
                    {
                        float cx2 = v2 == 0 ? cosA0 : cosA1, cy2 = v2 == 0 ? sinA0 : sinA1;
                        var nc = new Vector3(); nc[tb] = sb * cx2; nc[tc] = sc * cy2;
                        qn[v2] = nc.normalized;
                    }
                    var avgN = ((qn[0] + qn[1]) * 0.5f).normalized;
                    int qi = verts.Count;
                    // Corners go in as q0[0], q0[1], q0[3], q0[2] so they run around the quad as
                    // the fan triangulation needs. Both triangles flip when the cross of the first
                    // two edges points against avgN.
                    verts.Add(q0[0]); verts.Add(q0[1]); verts.Add(q0[3]); verts.Add(q0[2]);
                    norms.Add(avgN); norms.Add(avgN); norms.Add(avgN); norms.Add(avgN);
                    uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
                    var c0 = q0[1] - q0[0];
                    var d0 = q0[3] - q0[0];
                    if (Vector3.Dot(Vector3.Cross(c0, d0), avgN) > 0)
                    { tris.Add(qi); tris.Add(qi + 1); tris.Add(qi + 2); tris.Add(qi); tris.Add(qi + 2); tris.Add(qi + 3); }
                    else
                    { tris.Add(qi); tris.Add(qi + 2); tris.Add(qi + 1); tris.Add(qi); tris.Add(qi + 3); tris.Add(qi + 2); }
                }
            }

            // 8 corner octants
            int[] soEdges = { 1, -1 };
            // Each sign triple picks one inner-cube corner at (±p,±p,±p). alpha is measured from
            // the corner's y direction (alpha 0 is the pole at s2·r) and beta sweeps from the x
            // face to the z face, both over a quarter turn, giving segments² quads per corner.
            foreach (int s1 in soEdges)
            foreach (int s2 in soEdges)
            foreach (int s3 in soEdges)
            {
                var co = new Vector3(s1 * p, s2 * p, s3 * p);
                for (int ai = 0; ai < segments; ai++)
                {
                    float alpha0 = (float)ai / segments * Mathf.PI * 0.5f;
                    float alpha1 = (float)(ai + 1) / segments * Mathf.PI * 0.5f;
                    for (int bi = 0; bi < segments; bi++)
                    {
                        float beta0 = (float)bi / segments * Mathf.PI * 0.5f;
                        float beta1 = (float)(bi + 1) / segments * Mathf.PI * 0.5f;
                        var v0 = co + r * new Vector3(s1 * Mathf.Sin(alpha0) * Mathf.Cos(beta0), s2 * Mathf.Cos(alpha0), s3 * Mathf.Sin(alpha0) * Mathf.Sin(beta0));
                        var v1 = co + r * new Vector3(s1 * Mathf.Sin(alpha1) * Mathf.Cos(beta0), s2 * Mathf.Cos(alpha1), s3 * Mathf.Sin(alpha1) * Mathf.Sin(beta0));
                        var v2 = co + r * new Vector3(s1 * Mathf.Sin(alpha0) * Mathf.Cos(beta1), s2 * Mathf.Cos(alpha0), s3 * Mathf.Sin(alpha0) * Mathf.Sin(beta1));
                        var v3 = co + r * new Vector3(s1 * Mathf.Sin(alpha1) * Mathf.Cos(beta1), s2 * Mathf.Cos(alpha1), s3 * Mathf.Sin(alpha1) * Mathf.Sin(beta1));
                        // The cell normal points from the corner center to the average of the
                        // cell's four corners.
                        var n = ((v0 + v1 + v2 + v3) * 0.25f - co).normalized;
                        var crA = v1 - v0;
                        var crB = v2 - v0;
                        var crossN = Vector3.Cross(crA, crB);
                        // In the first alpha row alpha0 is 0, so v0 and v2 are both the pole and
                        // v2 - v0 is zero; the cross with v3 - v0 is used there instead.
                        if (crossN.sqrMagnitude < 1e-8f) crossN = Vector3.Cross(crA, v3 - v0); // fallback for degenerate cell
                        // Here the vertex order is flipped instead of the indices. When v0, v1, v2
                        // face inward the corners go in the other way around, and the same two
                        // index triangles serve either case.
                        bool outCw = Vector3.Dot(crossN, n) < 0;
                        int ci = verts.Count;
                        if (outCw) { verts.Add(v0); verts.Add(v2); verts.Add(v3); verts.Add(v1); }
                        else { verts.Add(v0); verts.Add(v1); verts.Add(v3); verts.Add(v2); }
                        norms.Add(n); norms.Add(n); norms.Add(n); norms.Add(n);
                        uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0)); uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
                        tris.Add(ci); tris.Add(ci + 1); tris.Add(ci + 2); tris.Add(ci); tris.Add(ci + 2); tris.Add(ci + 3);
                    }
                }
            }

            // With segments=6 the rounded cube has 24 face, 288 edge and 1152 corner vertices.
            mesh.vertices = verts.ToArray();
            mesh.normals = norms.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.uv = uvs.ToArray();

            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }
        /// <summary>
        /// Builds a cube with only one edge rounded. The edge name picks the two faces it joins,
        /// the arc of radius r runs the full length of the edge axis, and the faces beside it are
        /// cropped to stop where the arc starts.
        /// </summary>
        public static GameObject CreateChamferedCube(string name, Transform parent, int segments, string edge)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;

            var mesh = new Mesh { name = "ChamferedCube" };
            segments = Mathf.Clamp(segments, 1, 6);
            float r = 0.1f;
            float p = 0.5f - r;

            // On success the first word of the name sets ax0/sign0 and the second ax1/sign1. The
            // fallback values written here are what ParseEdge yields for "bottom_front": edge
            // along x, ax0 = y with sign -1, ax1 = z with sign +1.
            if (!ParseEdge(edge, out int eAxis, out int ax0, out int sign0, out int ax1, out int sign1))
            {
                Debug.LogWarning($"[DraviDor] ChamferedCube '{name}': invalid edge '{edge}', defaulting to bottom_front");
                eAxis = 0; ax0 = 1; sign0 = -1; ax1 = 2; sign1 = 1;
            }

            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var tris = new List<int>();
            var uvs = new List<Vector2>();

            // mk places coordinates by role, not by x, y, z: first along the edge, then ax0, then
            // ax1. Since every point below goes through mk, the same code serves any edge
            // ParseEdge accepts.
            System.Func<float, float, float, Vector3> mk = (ea, a0, a1) =>
            {
                Vector3 v = Vector3.zero; v[eAxis] = ea; v[ax0] = a0; v[ax1] = a1; return v;
            };
            System.Func<int, int, Vector3> fn = (axis, sign) =>
            {
                Vector3 v = Vector3.zero; v[axis] = sign; return v;
            };

            // Flat quad with CCW check (for arc strip triangles)
            System.Action<Vector3, Vector3, Vector3, Vector3, Vector3> addArcQ = (v0, v1, v2, v3, fnrm) =>
            {
                // Keeps the order when the cross of v1-v0 and v3-v0 points along fnrm, otherwise
                // passes v0, v3, v2, v1 to reverse it; either way the corners must already go
                // around the quad in order.
                var e0 = v1 - v0; var e1 = v3 - v0;
                if (Vector3.Dot(Vector3.Cross(e0, e1), fnrm) > 0)
                    AddQuad(verts, norms, tris, uvs, v0, v1, v2, v3, fnrm);
                else
                    AddQuad(verts, norms, tris, uvs, v0, v3, v2, v1, fnrm);
            };

            // Flat triangle (for end caps)
            System.Action<Vector3, Vector3, Vector3, Vector3> addTri = (v0, v1, v2, fnrm) =>
            {
                // Same orientation test for one triangle; its fixed UVs put the first vertex, the
                // fan center, at (0.5,0.5).
                int i = verts.Count;
                verts.Add(v0); verts.Add(v1); verts.Add(v2);
                norms.Add(fnrm); norms.Add(fnrm); norms.Add(fnrm);
                uvs.Add(new Vector2(0.5f, 0.5f)); uvs.Add(new Vector2(0f, 0f)); uvs.Add(new Vector2(1f, 0f));
                var ee0 = v1 - v0; var ee1 = v2 - v0;
                if (Vector3.Dot(Vector3.Cross(ee0, ee1), fnrm) > 0)
                { tris.Add(i); tris.Add(i + 1); tris.Add(i + 2); }
                else
                { tris.Add(i); tris.Add(i + 2); tris.Add(i + 1); }
            };

            // Arc strip: one quad per segment along the edge
            for (int k = 0; k < segments; k++)
            {
                // At a=0 the point is on the ax0 face (sign0·0.5 on ax0, sign1·p on ax1), and at
                // 90° it is on the ax1 face. With no corner patches, the strip runs the full edge
                // from -0.5 to 0.5.
                float a0 = (float)k / segments * Mathf.PI * 0.5f;
                float a1 = (float)(k + 1) / segments * Mathf.PI * 0.5f;
                float ca0 = Mathf.Cos(a0), sa0 = Mathf.Sin(a0);
                float ca1 = Mathf.Cos(a1), sa1 = Mathf.Sin(a1);
                var e00 = mk(-0.5f, sign0 * (p + r * ca0), sign1 * (p + r * sa0));
                var e10 = mk(0.5f, sign0 * (p + r * ca0), sign1 * (p + r * sa0));
                var e01 = mk(-0.5f, sign0 * (p + r * ca1), sign1 * (p + r * sa1));
                var e11 = mk(0.5f, sign0 * (p + r * ca1), sign1 * (p + r * sa1));
                // The normals at the two arc angles; their normalized average both shades the quad
                // and decides its winding.
                var n0a = new Vector3();
                n0a[ax0] = sign0 * ca0;
                n0a[ax1] = sign1 * sa0;
                var n1a = new Vector3();
                n1a[ax0] = sign0 * ca1;
                n1a[ax1] = sign1 * sa1;
                var nMid = ((n0a + n1a) * 0.5f).normalized;
                addArcQ(e00, e10, e11, e01, nMid);
            }

            // 2 end caps (triangle fan at each edge endpoint)
            for (int s = -1; s <= 1; s += 2)
            {
                // At each end of the edge (s=-1, then +1), a fan from the arc center ec to the arc
                // points closes the quarter disc of the profile, facing along the edge axis with
                // sign s.
                float ta = s * 0.5f;
                var ecn = fn(eAxis, s);
                var ec = mk(ta, sign0 * p, sign1 * p);
                for (int k = 0; k < segments; k++)
                {
                    float a0 = (float)k / segments * Mathf.PI * 0.5f;
                    float a1 = (float)(k + 1) / segments * Mathf.PI * 0.5f;
                    var e0 = mk(ta, sign0 * (p + r * Mathf.Cos(a0)), sign1 * (p + r * Mathf.Sin(a0)));
                    var e1 = mk(ta, sign0 * (p + r * Mathf.Cos(a1)), sign1 * (p + r * Mathf.Sin(a1)));
                    addTri(ec, e0, e1, ecn);
                }
            }

            // 4 adjacent faces (tightly cropped: extends only to chamfer arc radius)
            {
                // sign0 faces (depth face, e.g. front/back) — crop in ax1
                float cropNX = Mathf.Min(-sign1 * 0.5f, sign1 * p);
                // The ax0-side face covers ax1 from the far side -sign1·0.5 to sign1·p, where the
                // arc begins; Min and Max order the bounds for either sign. For bottom_front:
                // y=-0.5, z from -0.5 to 0.4.
                float cropPX = Mathf.Max(-sign1 * 0.5f, sign1 * p);
                addArcQ(
                    mk(-0.5f, sign0 * 0.5f, cropNX),
                    mk(0.5f, sign0 * 0.5f, cropNX),
                    mk(0.5f, sign0 * 0.5f, cropPX),
                    mk(-0.5f, sign0 * 0.5f, cropPX),
                    fn(ax0, sign0));
                // sign1 faces (depth face, e.g. side) — crop in ax0
                float cropTY = Mathf.Min(-sign0 * 0.5f, sign0 * p);
                // The ax1-side face is cropped the same way in ax0. For bottom_front: z=0.5, y
                // from -0.4 to 0.5.
                float cropBY = Mathf.Max(-sign0 * 0.5f, sign0 * p);
                float cropOZ = sign1 * 0.5f;
                addArcQ(
                    mk(-0.5f, cropTY, cropOZ),
                    mk(0.5f, cropTY, cropOZ),
                    mk(0.5f, cropBY, cropOZ),
                    mk(-0.5f, cropBY, cropOZ),
                    fn(ax1, sign1));
                // The two faces opposite the edge are full squares, since the arc never reaches
                // them.
                addArcQ(
                    mk(-0.5f, -sign0 * 0.5f, -0.5f),
                    mk(0.5f, -sign0 * 0.5f, -0.5f),
                    mk(0.5f, -sign0 * 0.5f, 0.5f),
                    mk(-0.5f, -sign0 * 0.5f, 0.5f),
                    fn(ax0, -sign0));
                addArcQ(
                    mk(-0.5f, -0.5f, -sign1 * 0.5f),
                    mk(0.5f, -0.5f, -sign1 * 0.5f),
                    mk(0.5f, 0.5f, -sign1 * 0.5f),
                    mk(-0.5f, 0.5f, -sign1 * 0.5f),
                    fn(ax1, -sign1));

                // End faces, split into two quads around the chamfer profile
                for (int s = -1; s <= 1; s += 2)
                {
                    // Each end face is cut into two rectangles, leaving only the corner square
                    // beside the edge, where the cap fan lies. For bottom_front at x=±0.5, the
                    // first spans all of y with z from -0.5 to 0.4, and the second spans y from
                    // -0.4 to 0.5 with z from 0.4 to 0.5.
                    float ta = s * 0.5f;
                    var endN = fn(eAxis, s);
                    float inner1 = sign1 * p;
                    float outer1 = -sign1 * 0.5f;
                    addArcQ(
                        mk(ta, -0.5f, Mathf.Min(outer1, inner1)),
                        mk(ta, 0.5f, Mathf.Min(outer1, inner1)),
                        mk(ta, 0.5f, Mathf.Max(outer1, inner1)),
                        mk(ta, -0.5f, Mathf.Max(outer1, inner1)),
                        endN);
                    float inner0 = sign0 * p;
                    float outer0 = -sign0 * 0.5f;
                    float face1 = sign1 * 0.5f;
                    addArcQ(
                        mk(ta, Mathf.Min(outer0, inner0), Mathf.Min(inner1, face1)),
                        mk(ta, Mathf.Max(outer0, inner0), Mathf.Min(inner1, face1)),
                        mk(ta, Mathf.Max(outer0, inner0), Mathf.Max(inner1, face1)),
                        mk(ta, Mathf.Min(outer0, inner0), Mathf.Max(inner1, face1)),
                        endN);
                }
            }

            mesh.vertices = verts.ToArray();
            mesh.normals = norms.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.uv = uvs.ToArray();

            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }

        /// <summary>
        /// Reads names like "top_right", case-insensitive: exactly two '_'-joined words from top,
        /// bottom, left, right, front, back, on different axes. Returns false for null, empty,
        /// other word counts, unknown words or a same-axis pair such as "top_bottom"; the outs then
        /// keep the bottom_front values set first.
        /// </summary>
        static bool ParseEdge(string edge, out int edgeAxis, out int axis0, out int sign0, out int axis1, out int sign1)
        {
            edgeAxis = 0; axis0 = 1; sign0 = -1; axis1 = 2; sign1 = 1;
            if (string.IsNullOrEmpty(edge)) return false;
            var parts = edge.ToLowerInvariant().Split('_');
            if (parts.Length != 2) return false;
            int aA = -1, sA = 0, aB = -1, sB = 0;
            for (int i = 0; i < 2; i++)
            {
                int ax, sg;
                switch (parts[i]) {
                    case "top":    ax = 1; sg = 1; break;
                    case "bottom": ax = 1; sg = -1; break;
                    case "left":   ax = 0; sg = -1; break;
                    case "right":  ax = 0; sg = 1; break;
                    case "front":  ax = 2; sg = 1; break;
                    case "back":   ax = 2; sg = -1; break;
                    default: return false;
                }
                if (i == 0) { aA = ax; sA = sg; } else { aB = ax; sB = sg; }
            }
            if (aA == aB) return false;
            // Axes 0, 1 and 2 sum to 3, so the edge axis is whatever is left: "top_right" gives 3
            // - 1 - 0 = 2, an edge along z. Swapping the words names the same edge with axis0 and
            // axis1 swapped.
            edgeAxis = 3 - aA - aB; axis0 = aA; sign0 = sA; axis1 = aB; sign1 = sB;
            return true;
        }

        /// <summary>
        /// Appends four corners with one shared normal and UVs running (0,0) around to (0,1), then
        /// fans two triangles from v0: (v0,v1,v2) and (v0,v2,v3). The corners must go around the
        /// quad in order. Winding follows that order unchanged, so callers needing a given facing
        /// check it first.
        /// </summary>
        internal static void AddQuad(
            List<Vector3> verts, List<Vector3> norms, List<int> tris, List<Vector2> uvs,
            Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3, Vector3 normal
        )
        {
            int i = verts.Count;
            verts.Add(v0);
            verts.Add(v1);
            verts.Add(v2);
            verts.Add(v3);
            norms.Add(normal);
            norms.Add(normal);
            norms.Add(normal);
            norms.Add(normal);
            uvs.Add(new Vector2(0, 0));
            uvs.Add(new Vector2(1, 0));
            uvs.Add(new Vector2(1, 1));
            uvs.Add(new Vector2(0, 1));
            tris.Add(i);
            tris.Add(i + 1);
            tris.Add(i + 2);
            tris.Add(i);
            tris.Add(i + 2);
            tris.Add(i + 3);
        }
    }
}
