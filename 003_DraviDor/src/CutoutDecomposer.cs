/*
 * Splits a wall, centred on the origin, into axis-aligned rectangles that cover everything outside
 * the rectangular cutouts. Every cutout edge, clamped to the wall and de-duplicated, becomes a
 * grid line. Each grid cell is tested against the cutouts by its centre. Each row is then scanned,
 * and every unbroken run of open cells becomes one Segment. Rows are not merged vertically.
 */
using System.Collections.Generic;

namespace DraviDor
{
    /// <summary>
    /// Decomposes a wall with rectangular cutouts into minimal non-overlapping rectangles.
    /// Grid decomposition via coordinate compression: collect all edges, enumerate cells,
    /// discard cells inside any cutout, then merge horizontal strips.
    /// No UnityEngine.Object API -- safe to call on background threads.
    /// </summary>
    public static class CutoutDecomposer
    {
        /// <summary>
        /// X and Y are the cutout's centre in the wall's centred frame, with Width and Height as
        /// full extents.
        /// </summary>
        public struct CutoutRect
        {
            public float X, Y, Width, Height;
            public string Name;
        }

        /// <summary>
        /// Uses the same convention as CutoutRect: a centre plus full size.
        /// </summary>
        public struct Segment
        {
            public float X, Y, Width, Height;
        }

        /// <summary>
        /// Edges closer than this count as one, and cutouts are shrunk by this much before the
        /// inside test.
        /// </summary>
        private const float EPSILON = 0.001f;

        public static List<Segment> Decompose(float wallWidth, float wallHeight, List<CutoutRect> cutouts)
        {
            float hw = wallWidth * 0.5f;
            float hh = wallHeight * 0.5f;

            // The wall spans -hw..hw and -hh..hh, so these bounds always form the outer grid
            // lines.
            var xEdges = new List<float> { -hw, hw };
            var yEdges = new List<float> { -hh, hh };

            for (int i = 0; i < cutouts.Count; i++)
            {
                var co = cutouts[i];
                float chw = co.Width * 0.5f;
                float chh = co.Height * 0.5f;
                // Edges beyond the wall are pulled onto its bounds, so no cell lies outside it.
                AddEdge(xEdges, System.Math.Clamp(co.X - chw, -hw, hw));
                AddEdge(xEdges, System.Math.Clamp(co.X + chw, -hw, hw));
                AddEdge(yEdges, System.Math.Clamp(co.Y - chh, -hh, hh));
                AddEdge(yEdges, System.Math.Clamp(co.Y + chh, -hh, hh));
            }

            xEdges.Sort();
            yEdges.Sort();

            int xCells = xEdges.Count - 1;
            int yCells = yEdges.Count - 1;

            // Mark cells that are inside any cutout
            bool[,] solid = new bool[yCells, xCells];
            for (int row = 0; row < yCells; row++)
            {
                float cellCy = (yEdges[row] + yEdges[row + 1]) * 0.5f;
                for (int col = 0; col < xCells; col++)
                {
                    float cellCx = (xEdges[col] + xEdges[col + 1]) * 0.5f;
                    // Testing only the centre is enough because every cutout edge is a grid line,
                    // so no cutout boundary crosses a cell's interior.
                    solid[row, col] = IsInsideAnyCutout(cellCx, cellCy, cutouts);
                }
            }

            // Merge horizontal strips for each row
            var segments = new List<Segment>();
            for (int row = 0; row < yCells; row++)
            {
                int runStart = -1;
                // The extra step at col == xCells always reads as not open, which closes a run
                // that reaches the right edge. For example, a 4×2 wall with a 2×1 cutout at the
                // origin gives two 1×1 segments in the middle row and one 4×0.5 segment in each
                // outer row.
                for (int col = 0; col <= xCells; col++)
                {
                    bool isSolid = col < xCells && !solid[row, col];
                    if (isSolid && runStart < 0)
                    {
                        runStart = col;
                    }
                    else if (!isSolid && runStart >= 0)
                    {
                        float sx = xEdges[runStart];
                        float ex = xEdges[col];
                        float sy = yEdges[row];
                        float ey = yEdges[row + 1];
                        segments.Add(new Segment
                        {
                            X = (sx + ex) * 0.5f,
                            Y = (sy + ey) * 0.5f,
                            Width = ex - sx,
                            Height = ey - sy
                        });
                        runStart = -1;
                    }
                }
            }

            return segments;
        }

        private static void AddEdge(List<float> edges, float value)
        {
            for (int i = 0; i < edges.Count; i++)
            {
                // This is a linear scan, so building the edge lists grows quadratically with the
                // cutout count.
                if (Abs(edges[i] - value) < EPSILON) return;
            }
            edges.Add(value);
        }

        private static bool IsInsideAnyCutout(float px, float py, List<CutoutRect> cutouts)
        {
            for (int i = 0; i < cutouts.Count; i++)
            {
                var co = cutouts[i];
                float chw = co.Width * 0.5f;
                float chh = co.Height * 0.5f;
                if (px > co.X - chw + EPSILON && px < co.X + chw - EPSILON &&
                    py > co.Y - chh + EPSILON && py < co.Y + chh - EPSILON)
                    return true;
            }
            return false;
        }

        private static float Abs(float v) => v < 0 ? -v : v;
    }
}
