/*
 * Splits an isosceles triangle, with its base at the bottom and its apex at the top, into
 * horizontal slices at every cutout's lower and upper edge. Each slice is split further into left
 * and right slope pieces and a middle rectangle, and the cutouts are removed from that rectangle.
 * Cutouts are first checked against the triangle, and the first one outside it ends the call with
 * an error and no segments. All coordinates are centred on the triangle's middle.
 */
using System.Collections.Generic;

namespace DraviDor
{
    /// <summary>
    /// Decomposes chip/cutout rectangles on an isosceles triangular cross-section
    /// into a union of simple primitive segments. Each horizontal slice of the
    /// triangle is at most one continuous span, which decomposes to ramp_left +
    /// cube + ramp_right. The apex slice is filled with a whole wedge. Cutouts
    /// overlapping a slice's middle span are sub-decomposed using CutoutDecomposer
    /// in the span-local frame.
    /// </summary>
    public static class WedgeCutoutDecomposer
    {
        /// <summary>
        /// Wedge is used only for the topmost slice; Cube pieces come from the middle rectangles
        /// and ramps from the slope margins.
        /// </summary>
        public enum SegmentType { Cube, Wedge, RampLeft, RampRight }

        /// <summary>
        /// X and Y give the piece's centre in the triangle's centred frame, and Width and Height
        /// give its full extent.
        /// </summary>
        public struct WedgeSegment
        {
            public SegmentType Type;
            public float X;
            public float Y;
            public float Width;
            public float Height;
        }

        public struct DecomposeResult
        {
            public bool IsError;
            public string Error;
            public List<WedgeSegment> Segments;
        }

        /// <summary>
        /// Tolerance for merging slice edges, for dropping slivers, and for boundary tests, where a
        /// corner up to 0.001 outside still counts as inside.
        /// </summary>
        private const float EPSILON = 0.001f;

        /// <summary>
        /// Example: a 2×2 wedge with a 0.4×0.4 cutout at (0,-0.5) gives the slices -1..-0.7,
        /// -0.7..-0.3 and -0.3..1. The last slice becomes one wedge 1.3 wide. With no cutouts, the
        /// single slice gives one wedge of the full width and height.
        /// </summary>
        public static DecomposeResult Decompose(float wedgeWidth, float wedgeHeight, List<CutoutDecomposer.CutoutRect> cutouts)
        {
            float halfW = wedgeWidth * 0.5f;
            float halfH = wedgeHeight * 0.5f;

            for (int i = 0; i < cutouts.Count; i++)
            {
                var cutout = cutouts[i];
                float hw = cutout.Width * 0.5f;
                float hh = cutout.Height * 0.5f;

                // Since the triangle is convex, a rectangle with all four corners inside lies
                // fully inside it.
                if (!IsInsideTriangle(cutout.X - hw, cutout.Y - hh, halfW, halfH) ||
                    !IsInsideTriangle(cutout.X + hw, cutout.Y - hh, halfW, halfH) ||
                    !IsInsideTriangle(cutout.X - hw, cutout.Y + hh, halfW, halfH) ||
                    !IsInsideTriangle(cutout.X + hw, cutout.Y + hh, halfW, halfH))
                {
                    return new DecomposeResult
                    {
                        IsError = true,
                        Error = $"Cutout '{cutout.Name ?? i.ToString()}' extends beyond triangle boundary"
                    };
                }
            }

            var segments = new List<WedgeSegment>();
            // Slice boundaries always include the base and the apex; AddEdge merges cutout edges
            // that lie within EPSILON of an existing one.
            var edges = new List<float> { -halfH, halfH };
            for (int cIdx = 0; cIdx < cutouts.Count; cIdx++)
            {
                var c = cutouts[cIdx];
                float hh = c.Height * 0.5f;
                AddEdge(edges, c.Y - hh);
                AddEdge(edges, c.Y + hh);
            }
            edges.Sort();

            for (int i = 0; i < edges.Count - 1; i++)
            {
                float yLow = edges[i];
                float yHigh = edges[i + 1];
                float sliceH = yHigh - yLow;
                // Guards against slivers from edges that are close together but not merged.
                if (sliceH < EPSILON) continue;

                float yCenter = (yLow + yHigh) * 0.5f;

                // Triangle half-widths at the slice's bottom and top; the top is narrower, because
                // the sides close in towards the apex.
                float leftLow = LeftX(yLow, halfW, halfH);
                float rightLow = RightX(yLow, halfW, halfH);
                float leftHigh = LeftX(yHigh, halfW, halfH);
                float rightHigh = RightX(yHigh, halfW, halfH);

                // Top slice: degenerates to a ridge line. Use the whole wedge fallback.
                if (Abs(yHigh - halfH) < EPSILON)
                {
                    // The topmost slice starts at the highest cutout edge, so no cutout reaches
                    // into it. It becomes one wedge that spans the slice's full bottom width.
                    float leftW = rightLow - leftLow;
                    if (leftW > EPSILON)
                    {
                        segments.Add(new WedgeSegment
                        {
                            Type = SegmentType.Wedge,
                            X = (leftLow + rightLow) * 0.5f,
                            Y = yCenter,
                            Width = leftW,
                            Height = sliceH
                        });
                    }
                    continue;
                }

                // Left ramp piece.
                float pieceLeftW = leftHigh - leftLow;
                // Fills the sloped margin between the left edge at the slice bottom and at the
                // slice top. In the example's middle slice that is x -0.85..-0.65, a piece 0.2
                // wide.
                if (pieceLeftW > EPSILON)
                {
                    segments.Add(new WedgeSegment
                    {
                        Type = SegmentType.RampLeft,
                        X = (leftLow + leftHigh) * 0.5f,
                        Y = yCenter,
                        Width = pieceLeftW,
                        Height = sliceH
                    });
                }

                // Right ramp piece.
                float pieceRightW = rightLow - rightHigh;
                // Mirror of the left piece: it runs from the top-right x out to the wider
                // bottom-right x.
                if (pieceRightW > EPSILON)
                {
                    segments.Add(new WedgeSegment
                    {
                        Type = SegmentType.RampRight,
                        X = (rightHigh + rightLow) * 0.5f,
                        Y = yCenter,
                        Width = pieceRightW,
                        Height = sliceH
                    });
                }

                // Rectangular cube filling the middle of the slice.
                float middleX0 = leftHigh;
                // The middle rectangle uses the slice's narrower top width, so together with the
                // two ramps it covers the whole slice. In the example it is -0.65..0.65, 1.3 wide.
                float middleX1 = rightHigh;
                float middleW = middleX1 - middleX0;
                if (middleW < EPSILON) continue;

                var activeCutouts = new List<CutoutDecomposer.CutoutRect>();
                for (int j = 0; j < cutouts.Count; j++)
                {
                    var c = cutouts[j];
                    float cw = c.Width * 0.5f;
                    float ch = c.Height * 0.5f;
                    float cLeft = c.X - cw;
                    float cRight = c.X + cw;
                    float cTop = c.Y - ch;
                    float cBottom = c.Y + ch;

                    // Skips cutouts that only touch or miss the middle rectangle. cTop holds the
                    // lower y edge and cBottom the upper, despite the names.
                    if (cRight <= middleX0 + EPSILON || cLeft >= middleX1 - EPSILON ||
                        cBottom <= yLow + EPSILON || cTop >= yHigh - EPSILON)
                        continue;

                    // Clips the cutout to the rectangle; only this clipped part is passed on to be
                    // subtracted.
                    float isectLeft = cLeft < middleX0 ? middleX0 : cLeft;
                    float isectRight = cRight > middleX1 ? middleX1 : cRight;
                    float isectBottom = cTop < yLow ? yLow : cTop;
                    float isectTop = cBottom > yHigh ? yHigh : cBottom;

                    float isectW = isectRight - isectLeft;
                    float isectH = isectTop - isectBottom;
                    if (isectW <= EPSILON || isectH <= EPSILON) continue;

                    // Convert from wedge-local coords to slice-local coords
                    // (origin at (middleCenterX, yCenter)).
                    float middleCenterX = (middleX0 + middleX1) * 0.5f;
                    // Shifts into a frame centred on the middle rectangle, which is the frame
                    // CutoutDecomposer works in. In the example the cutout maps to (0,0) with size
                    // 0.4×0.4.
                    float middleCenterY = yCenter;
                    activeCutouts.Add(new CutoutDecomposer.CutoutRect
                    {
                        X = (isectLeft + isectRight) * 0.5f - middleCenterX,
                        Y = (isectBottom + isectTop) * 0.5f - middleCenterY,
                        Width = isectW,
                        Height = isectH,
                        Name = c.Name
                    });
                }

                if (activeCutouts.Count > 0)
                {
                    // The pieces that come back are relative to the rectangle's centre and are
                    // shifted back into the triangle frame below.
                    var sub = CutoutDecomposer.Decompose(middleW, sliceH, activeCutouts);
                    float middleCenterX = (middleX0 + middleX1) * 0.5f;
                    for (int s = 0; s < sub.Count; s++)
                    {
                        var ds = sub[s];
                        segments.Add(new WedgeSegment
                        {
                            Type = SegmentType.Cube,
                            X = ds.X + middleCenterX,
                            Y = ds.Y + yCenter,
                            Width = ds.Width,
                            Height = ds.Height
                        });
                    }
                }
                else
                {
                    // With no overlapping cutout, the middle stays one solid cube piece.
                    segments.Add(new WedgeSegment
                    {
                        Type = SegmentType.Cube,
                        X = (middleX0 + middleX1) * 0.5f,
                        Y = yCenter,
                        Width = middleW,
                        Height = sliceH
                    });
                }
            }

            return new DecomposeResult { IsError = false, Segments = segments };
        }

        private static float LeftX(float y, float halfW, float halfH)
        {
            // Goes linearly from -halfW at the base (y=-halfH) to 0 at the apex (y=halfH); at y=0
            // it is -halfW/2.
            return -halfW * (halfH - y) / (2f * halfH);
        }

        private static float RightX(float y, float halfW, float halfH)
        {
            return halfW * (halfH - y) / (2f * halfH);
        }

        private static bool IsInsideTriangle(float px, float py, float halfW, float halfH)
        {
            // Points above or below the triangle by more than EPSILON are outside, whatever their
            // x.
            if (py < -halfH - EPSILON || py > halfH + EPSILON) return false;
            float left = LeftX(py, halfW, halfH);
            float right = RightX(py, halfW, halfH);
            return px >= left - EPSILON && px <= right + EPSILON;
        }

        /// <summary>
        /// Linear scan that keeps edges at least EPSILON apart; duplicate cutout edges add no extra
        /// slices.
        /// </summary>
        private static void AddEdge(List<float> edges, float value)
        {
            for (int i = 0; i < edges.Count; i++)
                if (Abs(edges[i] - value) < EPSILON) return;
            edges.Add(value);
        }

        private static float Abs(float v) => v < 0f ? -v : v;

    }
}
