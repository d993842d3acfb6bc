using System;
using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Builds a single vertical wall slab (width × height × depth) with rectangular,
    /// circular or arched holes cut through it (doors, windows, openings). The outer silhouette
    /// starts as the full wall rectangle; interior holes are stitched to the outer boundary
    /// with bridge edges so one Mesh covers the whole face.
    /// </summary>
    public static class CutoutMeshBuilder
    {
        /// <summary>
        /// One opening: center (X, Y) in wall-local space (origin at wall center,
        /// Y up), size Width × Height. Circles use Width as the diameter.
        /// </summary>
        public struct CutoutShape
        {
            public float X;
            public float Y;
            public float Width;
            public float Height;
            public string Shape; // "rect" | "circle" | "arch"
            public int Segments; // 0 = default
            public string Name;

            /// <summary>
            /// Zero or negative Segments falls back to 8, so circles are octagons and arch caps
            /// have 8 steps unless set.
            /// </summary>
            private int EffectiveSegments => Segments <= 0 ? 8 : Segments;

            /// <summary>Outline polygon in wall-local 2D, counter-clockwise.</summary>
            public List<Vector2> GetOutline()
            {
                int seg = EffectiveSegments;
                // A null or empty Shape is treated as "rect". Matching ignores case, so "Circle"
                // and "ARCH" select their branches.
                string shapeKey = string.IsNullOrEmpty(Shape) ? "rect" : Shape.ToLowerInvariant();
                switch (shapeKey)
                {
                    case "circle":
                    {
                        // Circles ignore Height. Width is the diameter, so the opening is always
                        // round.
                        float r = Width * 0.5f;
                        var pts = new List<Vector2>(seg);
                        for (int i = 0; i < seg; i++)
                        {
                            // Angles rise from 0, so the ring is counter-clockwise and starts at
                            // (X + r, Y). With 8 segments the points sit 45° apart.
                            float ang = (Mathf.PI * 2f) * i / seg;
                            pts.Add(new Vector2(X + Mathf.Cos(ang) * r, Y + Mathf.Sin(ang) * r));
                        }
                        return pts;
                    }
                    case "arch":
                    {
                        // Rounded top: rectangle with a semicircular cap. X/Y is the center of the
                        // whole opening (consistent with rect). The cap radius equals Width/2; Height
                        // spans from the flat bottom to the arch apex.
                        float halfW = Width * 0.5f;
                        float halfH = Height * 0.5f;
                        float r = halfW;
                        // For example, Y = 0, Width = 1 and Height = 2 give halfH = 1, r = 0.5 and
                        // capCenterY = 0.5, so the apex lands at y = 1.
                        float capCenterY = Y + halfH - r; // arc center, so the apex lands at Y + halfH
                        var pts = new List<Vector2>();
                        // Bottom-left corner, bottom-right corner, then up to the cap's start on the right.
                        pts.Add(new Vector2(X - halfW, Y - halfH));
                        pts.Add(new Vector2(X + halfW, Y - halfH));
                        pts.Add(new Vector2(X + halfW, capCenterY));
                        // Half-circle cap from angle 0 to π.
                        for (int i = 1; i < seg; i++)
                        {
                            // i runs from 1 to seg-1 because the arc's two end points (angle 0 and
                            // π) are added separately, so they are never duplicated. With 8
                            // segments the ring has 3 + 7 + 1 = 11 points.
                            float ang = Mathf.PI * i / seg;
                            pts.Add(new Vector2(X + Mathf.Cos(ang) * r, capCenterY + Mathf.Sin(ang) * r));
                        }
                        // End at the cap's left end; the ring closes back to the bottom-left corner.
                        pts.Add(new Vector2(X - halfW, capCenterY));
                        return pts;
                    }
                    default: // "rect" and any unknown value
                    {
                        float halfW = Width * 0.5f;
                        float halfH = Height * 0.5f;
                        return new List<Vector2>
                        {
                            new Vector2(X - halfW, Y - halfH),
                            new Vector2(X + halfW, Y - halfH),
                            new Vector2(X + halfW, Y + halfH),
                            new Vector2(X - halfW, Y + halfH)
                        };
                    }
                }
            }
        }

        // Coordinate-equality tolerance for matching a notch-chain endpoint to a wall edge.
        // Absorbs float noise from outlines that don't land exactly on the rectangle's half-extents.
        private const float BoundaryEps = 0.0001f;

        /// <summary>
        /// Meshes a (wallW × wallH × wallDepth) wall with the given openings.
        /// When <paramref name="backInset"/> &gt; 0 the back face is clamped to a
        /// shrunk-X boundary (the front still uses the original), producing a trapezoidal
        /// wall (back narrower than front by 2*backInset).
        /// </summary>
        public static Mesh Build(
            float wallW, float wallH, float wallDepth,
            List<CutoutShape> cutouts,
            float backInset = 0f)
        {
            float halfW = wallW * 0.5f;
            float halfH = wallH * 0.5f;
            float halfD = wallDepth * 0.5f;
            // The 0.01 floor keeps the back face from collapsing or flipping when backInset is at
            // least half the wall width.
            float backHalfW = Mathf.Max(halfW - backInset, 0.01f);

            // Outer silhouette: full wall rectangle, counter-clockwise in the XY plane.
            var outer = new List<Vector2>
            {
                new Vector2(-halfW, -halfH),
                new Vector2(halfW, -halfH),
                new Vector2(halfW, halfH),
                new Vector2(-halfW, halfH)
            };

            // Holes. A cutout that sits on a wall edge as a notch is spliced into the outer ring;
            // anything else (interior openings) stays a hole for triangulation, reversed to
            // the opposite winding of the outer ring.
            var holes = new List<List<Vector2>>();
            for (int c = 0; c < cutouts.Count; c++)
            {
                var outline = cutouts[c].GetOutline();
                // TrySpliceNotch edits outer in place, so each later cutout is tested against the
                // silhouette as earlier notches left it. The order of cutouts therefore matters.
                if (!TrySpliceNotch(outer, outline, halfW, halfH))
                {
                    // Holes end up clockwise, opposite to the counter-clockwise outer ring, which
                    // is the winding BridgeHoles and EarClip work with.
                    outline.Reverse(); // forced CW for holes
                    holes.Add(outline);
                }
            }

            // Triangulate - the returned vertex layout is the bridged polygon
            // (outer ring with each hole fused in).
            List<Vector2> allVerts;
            // Spliced notches are already part of outer at this point, so only interior openings
            // reach the bridging step.
            var triIndices = Triangulate(outer, holes, out allVerts);

            // Ensure triangles are CCW relative to the wall's normal (+Z) so that the
            // front face is visible from the front. We reverse the index order if the
            // 2D cross product is negative.
            for (int t = 0; t < triIndices.Count; t += 3)
            {
                // After this loop no triangle has a negative 2D cross product. The back face
                // relies on that when it swaps the last two indices to get the opposite winding.
                Vector2 a = allVerts[triIndices[t]];
                Vector2 b = allVerts[triIndices[t + 1]];
                Vector2 c = allVerts[triIndices[t + 2]];
                float cross = (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
                if (cross < 0)
                {
                    int temp = triIndices[t + 1];
                    triIndices[t + 1] = triIndices[t + 2];
                    triIndices[t + 2] = temp;
                }
            }

            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();

            int frontBase = vertices.Count;
            for (int i = 0; i < allVerts.Count; i++)
            {
                Vector2 p = allVerts[i];
                vertices.Add(new Vector3(p.x, p.y, halfD));
                normals.Add(Vector3.forward);
                // UVs map the wall rectangle onto 0..1. For wallW = 4, x = 1 gives u = 0.75.
                uvs.Add(new Vector2(p.x / wallW + 0.5f, p.y / wallH + 0.5f));
            }
            for (int t = 0; t < triIndices.Count; t++)
                triangles.Add(frontBase + triIndices[t]);

            // --- Back face: a copy of the front face displaced to -halfD with reverse-wound
            // triangles. With backInset > 0 its X is clamped to the shrunk half-width.
            int backBase = vertices.Count;
            for (int i = 0; i < allVerts.Count; i++)
            {
                Vector2 p = allVerts[i];
                // For example, wallW = 4 and backInset = 0.5 give backHalfW = 1.5, so a vertex at
                // x = 2 moves to 1.5 on the back while y stays the same.
                float backX = backInset > 0f ? Mathf.Clamp(p.x, -backHalfW, backHalfW) : p.x;
                vertices.Add(new Vector3(backX, p.y, -halfD));
                normals.Add(Vector3.back);
                // U is still divided by the full wallW. In the example above the back UVs span
                // only 0.125..0.875.
                uvs.Add(new Vector2(backX / wallW + 0.5f, p.y / wallH + 0.5f));
            }
            for (int t = 0; t < triIndices.Count; t += 3)
            {
                triangles.Add(backBase + triIndices[t]);
                // Swapping the second and third index mirrors the front winding, so the back face
                // points toward -Z.
                triangles.Add(backBase + triIndices[t + 2]); // reversed winding
                triangles.Add(backBase + triIndices[t + 1]);
            }

            // Rim quads: stitch front and back face boundaries with side-facing quads.
            // When backInset > 0 the back loop of the outer boundary is X-shrunk, so the quads
            // connect two different-sized outer loops.
            var backOuter = backInset > 0f ? InsetX(outer, backHalfW) : outer;
            // InsetX keeps the vertex count and order, so front and back vertex i pair up one to
            // one along the rim. Notch sides are part of outer, so their rims come from this call.
            AddRimQuadsFB(vertices, normals, uvs, triangles, outer, backOuter, halfD, wallW, wallH);

            // Rim quads for each hole boundary (inner opening edge).
            for (int h = 0; h < holes.Count; h++)
            {
                // Hole rims use the unclamped outline for both the front and back loops.
                AddRimQuadsFB(vertices, normals, uvs, triangles, holes[h], holes[h], halfD, wallW, wallH);
            }

            var mesh = new Mesh();
            mesh.name = "CutoutWall";
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// If the outline has an edge lying on one of the outer wall edges, splice its chain
        /// into the outer ring so the cut becomes part of the silhouette rather than a hole.
        /// </summary>
        private static bool TrySpliceNotch(List<Vector2> outer, List<Vector2> outline, float halfW, float halfH)
        {
            int n = outline.Count;
            // An outline with fewer than 3 points goes to the hole list, and BridgeHoles skips it
            // there.
            if (n < 3) return false;

            // Walk consecutive pairs: when both endpoints sit on the same outer edge
            // (within tolerance), we have a notch on that edge.
            for (int i = 0; i < n; i++)
            {
                Vector2 a = outline[i];
                Vector2 b = outline[(i + 1) % n];
                int axis = -1; // 0 = vertical edge (fixed x), 1 = horizontal edge (fixed y)
                // Both ends of one outline edge must lie on the same wall edge. For example, a 1×2
                // door at Y = -0.5 in a 4×3 wall has its bottom edge on y = -1.5 and qualifies.
                if (Mathf.Abs(a.x - -halfW) < BoundaryEps && Mathf.Abs(b.x - -halfW) < BoundaryEps) axis = 0;
                else if (Mathf.Abs(a.x - halfW) < BoundaryEps && Mathf.Abs(b.x - halfW) < BoundaryEps) axis = 0;
                else if (Mathf.Abs(a.y - -halfH) < BoundaryEps && Mathf.Abs(b.y - -halfH) < BoundaryEps) axis = 1;
                else if (Mathf.Abs(a.y - halfH) < BoundaryEps && Mathf.Abs(b.y - halfH) < BoundaryEps) axis = 1;
                if (axis < 0) continue;

                // Rotate the chain so it starts at endpoint b and ends at endpoint a,
                // visiting each outline vertex exactly once.
                var chain = new List<Vector2>(n);
                // The chain runs from b around to a, which drops the segment a→b that lies on the
                // wall edge. For that door, edge 0 (BL→BR) gives the chain BR, TR, TL, BL.
                int k = (i + 1) % n;
                while (true)
                {
                    chain.Add(outline[k]);
                    if (k == i) break;
                    k = (k + 1) % n;
                }
                if (SpliceChain(outer, chain, axis)) return true;
                // Only the first outline edge found on the boundary is tried. If that splice
                // fails, no other edge is checked.
                return false; // edge matched but the chain isn't a clean notch — leave as hole
            }
            return false;
        }

        /// <summary>
        /// Inserts the notch chain into the outer ring after the host edge that covers it.
        /// The chain is reversed before insertion if it runs opposite to the host edge's direction.
        /// </summary>
        private static bool SpliceChain(List<Vector2> outer, List<Vector2> chain, int axis)
        {
            // axis = 0 -> host edge is vertical (left or right), chain measured along Y
            // axis = 1 -> host edge is horizontal (top or bottom), chain measured along X
            float Proj(Vector2 v) => axis == 1 ? v.x : v.y;
            int m = outer.Count;
            float chainStart = Proj(chain[0]);
            float chainEnd = Proj(chain[chain.Count - 1]);
            float chainMin = Mathf.Min(chainStart, chainEnd);
            float chainMax = Mathf.Max(chainStart, chainEnd);

            for (int j = 0; j < m; j++)
            {
                Vector2 a = outer[j];
                Vector2 b = outer[(j + 1) % m];

                // Find the outer edge that contains our notch range (along the same fixed-axis value).
                bool sameFixed = axis == 1
                    ? (Mathf.Abs(a.y - chain[0].y) < BoundaryEps && Mathf.Abs(b.y - chain[0].y) < BoundaryEps)
                    : (Mathf.Abs(a.x - chain[0].x) < BoundaryEps && Mathf.Abs(b.x - chain[0].x) < BoundaryEps);
                if (!sameFixed) continue;

                float aProj = Proj(a);
                float bProj = Proj(b);
                // The counter-clockwise ring runs the bottom and right edges in increasing
                // direction and the top and left edges in decreasing direction; either can host
                // the notch. Zero-length edges cannot.
                if (bProj == aProj) continue;

                // The chain's span along the edge must fit inside the host edge within
                // BoundaryEps. In the door example -0.5..0.5 fits inside -2..2.
                bool covers = Mathf.Min(aProj, bProj) - BoundaryEps <= chainMin && chainMax <= Mathf.Max(aProj, bProj) + BoundaryEps;
                if (!covers) continue;

                // Pick chain order so it runs the same way as the host edge.
                List<Vector2> insertion = (chainStart <= chainEnd) == (aProj < bProj) ? chain : Reversed(chain);
                // In the door example the reversed chain BL, TL, TR, BR goes in after (-2,-1.5),
                // which carves the notch while the ring stays counter-clockwise. When the host is
                // the closing edge, appending puts the chain between the last and first vertex.
                int insertAt = (j + 1) % m;
                if (insertAt == 0)
                    outer.AddRange(insertion);
                else
                    outer.InsertRange(insertAt, insertion);
                return true;
            }
            return false;
        }

        private static List<Vector2> Reversed(List<Vector2> src)
        {
            var dst = new List<Vector2>(src);
            dst.Reverse();
            return dst;
        }

        private static List<Vector2> InsetX(List<Vector2> poly, float maxAbsX)
        {
            var result = new List<Vector2>(poly.Count);
            foreach (var p in poly)
                result.Add(new Vector2(Mathf.Clamp(p.x, -maxAbsX, maxAbsX), p.y));
            return result;
        }

        /// <summary>
        /// Adds front-to-back side quads for one contour (wall boundary or one hole).
        /// The front loop sits at +halfD, the back loop at -halfD.
        /// </summary>
        private static void AddRimQuadsFB(
            List<Vector3> vertices,
            List<Vector3> normals,
            List<Vector2> uvs,
            List<int> triangles,
            List<Vector2> frontPoly,
            List<Vector2> backPoly,
            float halfD,
            float wallW,
            float wallH)
        {
            int count = frontPoly.Count;
            float accum = 0f;
            float total = 0f;
            for (int i = 0; i < count; i++)
                total += Vector2.Distance(frontPoly[i], frontPoly[(i + 1) % count]);
            // A zero-length contour would divide by zero. Using 1 instead leaves every U at 0.
            if (total < 1e-6f) total = 1f;

            for (int i = 0; i < count; i++)
            {
                int next = (i + 1) % count;
                Vector3 fTop = new Vector3(frontPoly[i].x, frontPoly[i].y, halfD);
                Vector3 fBot = new Vector3(frontPoly[next].x, frontPoly[next].y, halfD);
                Vector3 bTop = new Vector3(backPoly[i].x, backPoly[i].y, -halfD);
                Vector3 bBot = new Vector3(backPoly[next].x, backPoly[next].y, -halfD);

                float segLen = Vector2.Distance(frontPoly[i], frontPoly[next]);
                // U follows arc length around the contour from 0 to 1. On a 1×1 square the second
                // edge spans 0.25..0.5.
                float u0 = accum / total;
                float u1 = (accum + segLen) / total;
                accum += segLen;

                // Surface normal from the cross of the two edges leaving the front-top corner.
                Vector3 edgeA = bTop - fTop;
                Vector3 edgeB = bBot - fTop;
                Vector3 normal = Vector3.Cross(edgeA, edgeB).normalized;

                // Each edge gets its own four vertices, so normals are not shared across corners
                // and every rim quad shades flat.
                int b0 = vertices.Count;
                vertices.Add(fTop);      // 0: front-top
                vertices.Add(bTop);      // 1: back-top
                vertices.Add(bBot);      // 2: back-bottom
                vertices.Add(fBot);      // 3: front-bottom
                normals.Add(normal);
                normals.Add(normal);
                normals.Add(normal);
                normals.Add(normal);
                uvs.Add(new Vector2(u0, 1f));
                uvs.Add(new Vector2(u0, 0f));
                uvs.Add(new Vector2(u1, 0f));
                uvs.Add(new Vector2(u1, 1f));

                triangles.Add(b0);
                triangles.Add(b0 + 1);
                triangles.Add(b0 + 2);
                triangles.Add(b0);
                triangles.Add(b0 + 2);
                triangles.Add(b0 + 3);
            }
        }

        /// <summary>
        /// Triangulates <paramref name="outer"/> minus each <paramref name="holes"/> entry,
        /// returning indices into the vertex list of the bridged polygon (out <paramref name="outVerts"/>).
        /// Bridging fuses each hole into the outer ring with a duplicated segment so the
        /// ear-cutter sees a single polygon.
        /// </summary>
        private static List<int> Triangulate(List<Vector2> outer, List<List<Vector2>> holes, out List<Vector2> outVerts)
        {
            var outerDVec = new List<DVec>(outer.Count);
            foreach (var p in outer) outerDVec.Add(new DVec(p.x, p.y));

            var holesDVec = new List<List<DVec>>(holes.Count);
            foreach (var h in holes)
            {
                var hd = new List<DVec>(h.Count);
                foreach (var p in h) hd.Add(new DVec(p.x, p.y));
                holesDVec.Add(hd);
            }

            var bridged = BridgeHoles(outerDVec, holesDVec);
            outVerts = new List<Vector2>(bridged.Count);
            foreach (var p in bridged) outVerts.Add(new Vector2((float)p.x, (float)p.y));

            var indices = EarClip(bridged);

            // Sanity check: the triangulation should cover the full polygon (outer minus
            // holes). Missing area shows up as visible gaps in the wall faces.
            double expectedArea = PolyArea(outerDVec);
            foreach (var hole in holesDVec) expectedArea -= PolyArea(hole);
            double triArea = 0;
            for (int t = 0; t < indices.Count; t += 3)
            {
                var a = bridged[indices[t]]; var b = bridged[indices[t + 1]]; var c = bridged[indices[t + 2]];
                // Triangle area is half the absolute 2D cross product, which makes the sum
                // independent of winding.
                triArea += Math.Abs((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x)) * 0.5;
            }
            // For example, a 4×3 wall with a 1×1 window expects 11 m², and the warning fires when
            // the sum is off by more than 0.22. The indices are returned even when the warning
            // fires.
            if (expectedArea > 1e-6 && Math.Abs(triArea - expectedArea) > 0.02 * expectedArea)
            {
                Debug.LogWarning($"[DraviDor] CutoutMeshBuilder: incomplete wall triangulation " +
                                 $"({triArea:F3}/{expectedArea:F3} m²) — wall faces may have gaps");
            }
            return indices;
        }

        private static double PolyArea(List<DVec> pts)
        {
            // Shoelace sum. The absolute value taken below makes hole winding irrelevant to the
            // area.
            double area = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                area += a.x * b.y - b.x * a.y;
            }
            return Math.Abs(area) * 0.5;
        }

        /// <summary>
        /// Fuses each hole into the outer ring by duplicating one segment per hole, producing a
        /// single polygon. Holes are processed in ascending order of their leftmost x.
        /// Holes with fewer than 3 vertices are skipped.
        /// </summary>
        private static List<DVec> BridgeHoles(List<DVec> outer, List<List<DVec>> holes)
        {
            if (holes.Count == 0) return new List<DVec>(outer);

            var order = new List<int>(holes.Count);
            for (int i = 0; i < holes.Count; i++) order.Add(i);
            // Holes are bridged in order of their leftmost x, and each one joins the ring that
            // already contains the earlier ones. A later hole can therefore bridge to an earlier
            // hole's vertices.
            order.Sort((a, b) =>
            {
                double minA = double.MaxValue, minB = double.MaxValue;
                foreach (var p in holes[a]) if (p.x < minA) minA = p.x;
                foreach (var p in holes[b]) if (p.x < minB) minB = p.x;
                return minA.CompareTo(minB);
            });

            var cur = new List<DVec>(outer);
            foreach (int hi in order)
            {
                var h = holes[hi];
                if (h.Count < 3) continue;
                int ci = FindHoleBridge(cur, h, out int hVert);
                // When no crossing edge is found, the bridge falls back to ring vertex 0.
                if (ci < 0) ci = 0;

                // The new ring is cur[0..ci], then the hole from hVert all the way round back to
                // hVert, then cur[ci] again, then the rest. That adds h.Count + 2 vertices, so a
                // square ring plus a square hole gives 10.
                var next = new List<DVec>(cur.Count + h.Count + 2);
                for (int k = 0; k <= ci; k++) next.Add(cur[k]);
                for (int k = 0; k <= h.Count; k++) next.Add(h[(hVert + k) % h.Count]);
                next.Add(cur[ci]);
                for (int k = ci + 1; k < cur.Count; k++) next.Add(cur[k]);
                cur = next;
            }
            return cur;
        }

        private static double Orient(DVec a, DVec b, DVec c)
        {
            return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
        }

        /// <summary>
        /// True when <paramref name="target"/> lies inside the angle at polygon vertex i.
        /// Used to keep bridge vertices in usable regions.
        /// </summary>
        private static bool LocallyInside(List<DVec> poly, int i, DVec target)
        {
            int n = poly.Count;
            DVec a = poly[(i - 1 + n) % n];
            DVec b = poly[i];
            DVec c = poly[(i + 1) % n];
            // At a convex corner the target must lie left of both edges. At a reflex corner, left
            // of either edge is enough.
            if (Orient(a, b, c) >= 0)
                return Orient(b, c, target) >= 0 && Orient(a, b, target) >= 0;
            return Orient(b, c, target) >= 0 || Orient(a, b, target) >= 0;
        }

        /// <summary>
        /// Hole-bridge search: cast a horizontal ray from the hole's leftmost vertex toward -x
        /// and find the nearest crossing edge of <paramref name="poly"/>. Then pick the vertex
        /// nearest the ray inside the resulting triangle that is locally inside the contour.
        /// Returns the index of the bridge vertex inside <paramref name="poly"/> (or -1);
        /// <paramref name="holeVertIdx"/> receives the hole's leftmost vertex index.
        /// </summary>
        private static int FindHoleBridge(List<DVec> poly, List<DVec> hole, out int holeVertIdx)
        {
            holeVertIdx = 0;
            for (int i = 1; i < hole.Count; i++)
            {
                // Picks the leftmost hole vertex, and on equal x the lowest one.
                if (hole[i].x < hole[holeVertIdx].x ||
                   (hole[i].x == hole[holeVertIdx].x && hole[i].y < hole[holeVertIdx].y))
                    holeVertIdx = i;
            }

            double hx = hole[holeVertIdx].x;
            double hy = hole[holeVertIdx].y;

            // Walk polygon edges to find the crossing with the largest x not beyond hx
            // along the horizontal ray at hy, considering edges with a.y >= hy >= b.y.
            double bestDist = double.NegativeInfinity;
            int ci = -1;
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                DVec a = poly[i];
                DVec b = poly[j];
                // Only edges that fall through hy (a.y ≥ hy ≥ b.y) count. Horizontal edges are
                // skipped, which also avoids the zero division below.
                if (!(hy <= a.y && hy >= b.y) || b.y == a.y) continue;
                double x = a.x + (hy - a.y) * (b.x - a.x) / (b.y - a.y);
                if (x <= hx && x > bestDist)
                {
                    bestDist = x;
                    // The crossed edge's endpoint with the smaller x becomes the first bridge
                    // candidate.
                    ci = a.x < b.x ? i : j;
                    if (x == hx) return ci; // exact hit — trivial bridge
                }
            }
            if (ci < 0) return -1;

            // Among polygon vertices inside the triangle formed by the hole vertex, the ray
            // crossing and the candidate vertex, pick the one with the smallest angle to the ray
            // that is locally inside the contour. Among ties, prefer the larger x.
            double mx = poly[ci].x;
            double my = poly[ci].y;
            double tanMin = double.MaxValue;

            for (int i = 0; i < n; i++)
            {
                DVec p = poly[i];
                // Candidates must lie in x between the candidate vertex and the hole vertex. A
                // point at exactly hx is excluded, which keeps the division below nonzero.
                if (!(hx >= p.x && p.x >= mx && hx != p.x)) continue;

                DVec corner = hy < my ? new DVec(hx, hy) : new DVec(bestDist, hy);
                DVec edgePoint = hy < my ? new DVec(bestDist, hy) : new DVec(hx, hy);
                if (!PointInTriangle(p, corner, new DVec(mx, my), edgePoint)) continue;

                // t is the tangent of the angle between the leftward ray and the direction to p. A
                // smaller t means p lies closer to the ray.
                double t = Math.Abs(hy - p.y) / (hx - p.x);
                if (!LocallyInside(poly, i, new DVec(hx, hy))) continue;
                if (t < tanMin || (t == tanMin && p.x > poly[ci].x))
                {
                    ci = i;
                    tanMin = t;
                }
            }

            return ci;
        }

        /// <summary>
        /// Point-in-triangle test using orientation (cross-product sign).
        /// Returns true when p lies inside or on the boundary of triangle (a,b,c).
        /// </summary>
        private static bool PointInTriangle(DVec p, DVec a, DVec b, DVec c)
        {
            double cross1 = Orient(a, b, p);
            double cross2 = Orient(b, c, p);
            double cross3 = Orient(c, a, p);

            // The test accepts either winding: p counts as inside unless the signs disagree, so
            // points on an edge pass.
            bool hasNeg = (cross1 < 0) || (cross2 < 0) || (cross3 < 0);
            bool hasPos = (cross1 > 0) || (cross2 > 0) || (cross3 > 0);

            return !(hasNeg && hasPos);
        }

        private struct DVec
        {
            public double x;
            public double y;
            public DVec(double x, double y) { this.x = x; this.y = y; }
        }

        /// <summary>
        /// Ear-clipping triangulation of a simple polygon.
        ///
        /// Expects counter-clockwise winding: only corners with a positive cross product
        /// (left turns) are considered ears. Iterations are capped at n². Returned indices
        /// reference the input list order.
        /// </summary>
        private static List<int> EarClip(List<DVec> polygon)
        {
            var indices = new List<int>();
            int n = polygon.Count;
            if (n < 3) return indices;

            var idx = new List<int>(n);
            for (int i = 0; i < n; i++) idx.Add(i);

            // The n² cap bounds the loop. If it runs out, fewer triangles come back and the area
            // check in Triangulate logs a warning.
            int maxIterations = n * n;
            int iteration = 0;
            int cur = 0;

            while (idx.Count > 2 && iteration++ < maxIterations)
            {
                int m = idx.Count;
                // The double modulo keeps the index non-negative when cur is 0.
                int prev = idx[((cur - 1) % m + m) % m];
                int curr = idx[cur % m];
                int next = idx[(cur + 1) % m];

                DVec a = polygon[prev];
                DVec b = polygon[curr];
                DVec c = polygon[next];

                // This is the cross product of a→b and b→c. Collinear and reflex corners fall at
                // or below 1e-12 and are never clipped.
                double cross = (b.x - a.x) * (c.y - b.y) - (b.y - a.y) * (c.x - b.x);
                if (cross > 1e-12)
                {
                    bool isEar = true;
                    for (int j = 0; j < idx.Count; j++)
                    {
                        int ti = idx[j];
                        if (ti == prev || ti == curr || ti == next) continue;
                        DVec p = polygon[ti];
                        // Vertices coincident with prev/curr/next (hole-bridge seam duplicates)
                        // must not block a valid ear.
                        if (Distance2(p, a) < 1e-18 || Distance2(p, b) < 1e-18 || Distance2(p, c) < 1e-18) continue;
                        if (PointInTriangle(p, a, b, c)) { isEar = false; break; }
                    }

                    if (isEar)
                    {
                        indices.Add(prev);
                        indices.Add(curr);
                        indices.Add(next);
                        // After removal the successor shifts into the same slot, so cur %
                        // idx.Count continues from it.
                        idx.RemoveAt(cur % m);
                        if (idx.Count <= 2) break;
                        cur = cur % idx.Count;
                    }
                    else cur = (cur + 1) % idx.Count;
                }
                else cur = (cur + 1) % idx.Count;
            }

            return indices;
        }

        private static double Distance2(DVec a, DVec b)
        {
            double dx = a.x - b.x, dy = a.y - b.y;
            return dx * dx + dy * dy;
        }
    }
}
