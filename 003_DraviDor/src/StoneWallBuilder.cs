/*
 * Builds a dry-stone wall out of individually named stones, either on a flat rectangular face or
 * along a sampled path. Both public entry points work out a seed and a row count, then share
 * GenerateRows, which lays stones out in centred 2D wall coordinates and hands each one to an emit
 * delegate. The flat delegate maps those coordinates onto the face axes; the curved one samples a
 * path frame by arc length. An optional cap course follows the rows, and its indices continue from
 * the row count so that every generated name under the parent is distinct. Each stone is
 * registered with the resolver and given a material drawn from the same seeded random sequence.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    public static class StoneWallBuilder
    {
        private const float EPSILON = 0.001f;
        private const float ROW_HEIGHT_VARIATION = 0.1f;
        /// <summary>
        /// Ordinary stones take between 0.65 and 1.0 of their row's height, because 0.35 is added
        /// at random on top of this fraction.
        /// </summary>
        private const float STONE_HEIGHT_MIN_FRAC = 0.65f;
        private const float MIN_CHINK_GAP = 0.02f;
        private const float MIN_STONE_WIDTH = 0.08f;
        private const float TOP_CHINK_MIN_HEIGHT = 0.04f;
        /// <summary>
        /// Turns an average stone width into an estimated stone height when the row count is
        /// derived from wall height.
        /// </summary>
        public const float WIDTH_TO_HEIGHT_RATIO = 0.75f;
        private const float MIN_WEDGE_GAP = 0.015f;
        private const float POST_CHINK_MIN_WIDTH_FRAC = 0.8f;
        /// <summary>
        /// A stone placed right after a chink takes 0.9 to 1.0 of the row height and is at least
        /// 0.8 of the row height wide.
        /// </summary>
        private const float POST_CHINK_HEIGHT_MIN = 0.9f;
        private const float CHINK_WIDTH_BASE = 0.5f;
        private const float CHINK_WIDTH_RANGE = 0.4f;
        private const float WEDGE_WIDTH_FRAC = 0.92f;
        private const float WEDGE_DEPTH_FRAC = 0.6f;
        private const float WEDGE_CHIP_SIZE = 0.2f;
        private const float MIN_INNER_GAP = 0.003f;
        /// <summary>
        /// Added to the base seed so the cap course draws a different random sequence from any row.
        /// </summary>
        private const int CAP_SEED_OFFSET = 99991;
        private const int CAP_CHIPS = 2;
        private const float CAP_CHIP_SIZE = 0.3f;

        /// <summary>
        /// Receives a stone in centred wall-local coordinates, with x across and y up. A chip
        /// override below zero means the WallDef's Chips and ChipSize are used instead.
        /// </summary>
        private delegate void EmitStoneAction(
            int index,
            float centerX,
            float centerY,
            float width,
            float height,
            float depth,
            System.Random rng,
            int chipOverride,
            float chipSizeOverride);

        /// <summary>
        /// Generate a stone wall. Centered at wallPos, oriented with faceRight/faceUp/faceNormal.
        /// wallWidth/wallHeight are the rectangular extent in local wall space (post mode: arc length x height).
        /// </summary>
        public static int Generate(
            float wallWidth,
            float wallHeight,
            float stoneDepth,
            WallDef def,
            Vector3 wallPos,
            Vector3 faceRight,
            Vector3 faceUp,
            Vector3 faceNormal,
            Transform parent,
            SpatialResolver resolver,
            string parentName)
        {
            // A seed of 0 counts as unset, and the hash of parentName is used instead.
            int seed = def.Seed != 0 ? def.Seed : parentName.GetHashCode();

            // Example: StoneWidthMin 0.3 and StoneWidthMax 0.5 give an average width of 0.4 and a
            // height of 0.3, so a 1.2-high wall gets RoundToInt(4) = 4 rows. Max(1, …) keeps at
            // least one row for very short walls.
            float avgStoneHeight = (def.StoneWidthMin + def.StoneWidthMax) * 0.5f
                                   * WIDTH_TO_HEIGHT_RATIO;
            int rowCount = def.RowCount > 0
                ? def.RowCount
                : Mathf.Max(1, Mathf.RoundToInt(wallHeight / avgStoneHeight));

            // Face-local placement is the same algorithm as world-space — just
            // the emit delegate lifts (faceRight * localX + faceUp * localY).
            EmitStoneAction emitFlat = (int index, float cx, float cy, float w, float h, float d,
                System.Random rng, int chipOvr, float chipSzOvr) =>
                EmitStone(index, cx, cy, w, h, d, def, wallPos, faceRight, faceUp, faceNormal,
                    parent, resolver, parentName, rng, chipOvr, chipSzOvr);

            // The returned count is the next free stone index, which the cap course uses as its
            // starting index.
            int stoneIndex = GenerateRows(
                wallWidth, wallHeight, stoneDepth, rowCount, seed, def, emitFlat);

            if (def.Cap != null)
            {
                // The cap count is added on top, so the returned total covers both the row stones
                // and the cap stones.
                stoneIndex += GenerateFlatCapstones(
                    wallWidth, wallHeight, stoneDepth, def,
                    wallPos, faceRight, faceUp, faceNormal,
                    parent, resolver, parentName, stoneIndex);
            }

            return stoneIndex;
        }

        /// <summary>
        /// Generate a stone wall along a post's dense path.
        /// localX = arc distance from start, localY = vertical position.
        /// </summary>
        public static int GenerateOnPath(
            List<Vector3> densePoints,
            float[] arcLengths,
            Vector3[] tangents,
            Vector3[] normals,
            Vector3[] binormals,
            float wallHeight,
            float stoneDepth,
            WallDef def,
            Transform parent,
            SpatialResolver resolver,
            string parentName)
        {
            // arcLengths holds cumulative distances, so its last entry is the path length. A path
            // of near-zero length emits nothing.
            float totalArcLength = arcLengths[arcLengths.Length - 1];
            if (totalArcLength < EPSILON) return 0;

            // Arc length plays the role of wall width, so local x runs from -half to +half. The
            // curved emitter adds halfArcLen back to get the distance from the path start.
            float wallWidth = totalArcLength;
            float halfArcLen = wallWidth * 0.5f;
            // halfH is passed to the curved emitter as its vertical offset. A local y in [-halfH,
            // halfH] therefore becomes a height of 0 to wallHeight above the path point.
            float halfH = wallHeight * 0.5f;

            int seed = def.Seed != 0 ? def.Seed : parentName.GetHashCode();

            float avgStoneHeight = (def.StoneWidthMin + def.StoneWidthMax) * 0.5f
                                   * WIDTH_TO_HEIGHT_RATIO;
            int rowCount = def.RowCount > 0
                ? def.RowCount
                : Mathf.Max(1, Mathf.RoundToInt(wallHeight / avgStoneHeight));

            EmitStoneAction emitCurved = (int index, float cx, float cy, float w, float h, float d,
                System.Random rng, int chipOvr, float chipSzOvr) =>
                EmitStoneOnCurve(index, cx, cy, w, h, d,
                    halfArcLen, halfH, densePoints, arcLengths, tangents, normals, binormals,
                    def, parent, resolver, parentName, rng, chipOvr, chipSzOvr);

            int stoneIndex = GenerateRows(
                wallWidth, wallHeight, stoneDepth, rowCount, seed, def, emitCurved);

            if (def.Cap != null)
            {
                stoneIndex += GenerateCurvedCapstones(densePoints, arcLengths, tangents, normals,
                    binormals, wallHeight, stoneDepth, def, parent, resolver, parentName, stoneIndex);
            }

            return stoneIndex;
        }

        /// <summary>
        /// Masonry layout pass: rows of stones placed left-to-right with an odd-row stagger,
        /// plus optional chink stones filling the gap above each stone. Each row has its own
        /// seeded RNG, so the layout is identical for wall and post mode.
        /// </summary>
        private static int GenerateRows(
            float wallWidth,
            float wallHeight,
            float stoneDepth,
            int rowCount,
            int baseSeed,
            WallDef def,
            EmitStoneAction emitStone)
        {
            // Nominal row height. Every row except the last is scaled by a random factor within
            // ±10% of this value.
            float rowHeight = wallHeight / rowCount;
            float halfW = wallWidth * 0.5f;
            float halfH = wallHeight * 0.5f;
            int stoneIndex = 0;

            // Rows are filled bottom-up, starting at the wall's lower edge.
            float currentY = -halfH;

            for (int row = 0; row < rowCount; row++)
            {
                // Each row gets its own Random, seeded with the base seed plus row × 7919. A row's
                // layout therefore does not depend on how many draws earlier rows consumed.
                var rng = new System.Random(baseSeed + row * 7919);

                float rowH;
                if (row == rowCount - 1)
                {
                    // The last row takes whatever height remains, so the rows end exactly at the
                    // top edge. If jitter made the earlier rows overshoot, this value is zero or
                    // less and the row is skipped.
                    rowH = halfH - currentY;
                }
                else
                {
                    // Gives a factor in [0.9, 1.1].
                    float variation = 1f + ((float)(rng.NextDouble() * 2.0 - 1.0)
                                            * ROW_HEIGHT_VARIATION);
                    rowH = rowHeight * variation;
                }
                if (rowH < EPSILON) continue;

                float currentX = -halfW;
                // Only odd rows are shifted, and only by a Stagger wider than MIN_STONE_WIDTH.
                // That shift is filled by a single stone exactly Stagger wide at the left edge.
                float rowStagger = (row % 2 == 1) ? def.Stagger : 0f;
                // Set only after a chink is actually placed. It makes the next stone wider and
                // taller.
                bool prevWasPost = false;

                // Stagger offset at left edge for odd rows
                if (rowStagger > MIN_STONE_WIDTH)
                {
                    float offsetW = rowStagger;
                    float staggerHFrac = STONE_HEIGHT_MIN_FRAC
                                        + (float)rng.NextDouble() * 0.35f;
                    float staggerH = rowH * staggerHFrac;
                    float staggerY = currentY + staggerH * 0.5f;
                    float staggerX = currentX + offsetW * 0.5f;
                    emitStone(stoneIndex, staggerX, staggerY, offsetW, staggerH, stoneDepth,
                        rng, chipOverride: -1, chipSizeOverride: -1f);
                    stoneIndex++;
                    currentX += offsetW + def.Gap;
                }

                while (currentX < halfW - EPSILON)
                {
                    float remaining = halfW - currentX;
                    // A leftover narrower than MIN_STONE_WIDTH is left empty.
                    if (remaining < MIN_STONE_WIDTH) break;

                    float minW = def.StoneWidthMin;
                    float maxW = Mathf.Min(def.StoneWidthMax, remaining);
                    if (prevWasPost)
                    {
                        // After a chink, the width is pushed to at least 0.8 × row height. If that
                        // exceeds the space left, the next check pins the width to maxW.
                        minW = Mathf.Max(minW, rowH * POST_CHINK_MIN_WIDTH_FRAC);
                    }
                    if (minW > maxW) minW = maxW;
                    // The width is uniform between minW and maxW.
                    float stoneWidth = minW + (float)rng.NextDouble() * (maxW - minW);

                    float stoneHFrac = prevWasPost
                        ? POST_CHINK_HEIGHT_MIN + (float)rng.NextDouble() * 0.1f
                        : STONE_HEIGHT_MIN_FRAC + (float)rng.NextDouble() * 0.35f;
                    float stoneHeight = rowH * stoneHFrac;

                    // If this stone plus the gap would leave less than MIN_STONE_WIDTH before the
                    // right edge, it is stretched to reach the edge so no sliver remains. Example:
                    // halfW 1, currentX 0.5, width 0.4, gap 0.02 gives 0.92 ≥ 0.92, so the width
                    // becomes 0.5.
                    if (currentX + stoneWidth + def.Gap >= halfW - MIN_STONE_WIDTH)
                        stoneWidth = halfW - currentX;

                    // Vertical wobble for every stone except bottom-row stones flush
                    // with the left or right edge.
                    bool leftFlush = currentX <= -halfW + EPSILON;
                    // This repeats the edge test after any stretching, so a stone that was
                    // stretched always counts as flush with the right edge.
                    bool rightFlush = currentX + stoneWidth + def.Gap >= halfW - MIN_STONE_WIDTH;
                    // vGap lies between VerticalGapMin and VerticalGapMax. The wobble is then
                    // uniform within ±vGap.
                    float vGap = def.VerticalGapMin
                        + (float)rng.NextDouble() * (def.VerticalGapMax - def.VerticalGapMin);
                    float wobble = (row == 0 && (leftFlush || rightFlush))
                        ? 0f
                        : (float)(rng.NextDouble() * 2.0 - 1.0) * vGap;

                    // The stone's bottom sits at the row base, shifted up or down by the wobble.
                    float parentY = currentY + stoneHeight * 0.5f + wobble;

                    emitStone(stoneIndex, currentX + stoneWidth * 0.5f, parentY,
                        stoneWidth, stoneHeight, stoneDepth,
                        rng, chipOverride: -1, chipSizeOverride: -1f);
                    stoneIndex++;
                    prevWasPost = false;

                    // Chink filling the gap between the stone and the top of the row.
                    if (!def.SkipFillStones)
                    {
                        // This is the space between the top of this stone and the top of the row.
                        // The chink fills all of it.
                        float gapH = rowH - stoneHeight;
                        if (gapH > MIN_CHINK_GAP)
                        {
                            float chinkH = gapH;
                            float chinkY = currentY + stoneHeight + chinkH * 0.5f;
                            // The chink is 50% to 90% of the stone's width. Its centre shifts by
                            // at most a quarter of the leftover width, so it stays within the
                            // stone's span.
                            float chinkW = stoneWidth
                                * (CHINK_WIDTH_BASE + (float)rng.NextDouble() * CHINK_WIDTH_RANGE);
                            float chinkX = currentX + stoneWidth * 0.5f
                                + (float)(rng.NextDouble() - 0.5) * (stoneWidth - chinkW) * 0.5f;

                            // A chink is dropped on the top row of an uncapped wall when it is
                            // shorter than TOP_CHINK_MIN_HEIGHT. A chink whose top would rise
                            // above the wall is dropped too.
                            bool tooTallForTrim = row == rowCount - 1
                                                  && def.Cap == null
                                                  && chinkH < TOP_CHINK_MIN_HEIGHT;
                            if (!tooTallForTrim && chinkY + chinkH * 0.5f <= halfH + EPSILON)
                            {
                                emitStone(stoneIndex, chinkX, chinkY, chinkW, chinkH, stoneDepth,
                                    rng, chipOverride: -1, chipSizeOverride: -1f);
                                stoneIndex++;
                                prevWasPost = true;
                            }
                        }
                    }

                    // The cursor moves past the stone and its gap. Chinks take no horizontal space
                    // of their own.
                    currentX += stoneWidth + def.Gap;
                }

                // The next row starts where this row's height ends.
                currentY += rowH;
            }

            return stoneIndex;
        }

        // ------------------------------- Curved (post) emit ----------------------------

        private struct PathFrame
        {
            /// <summary>
            /// Path sample at one arc distance, with the three frame vectors blended and
            /// renormalised.
            /// </summary>
            public Vector3 Position, Tangent, Normal, Binormal;
        }

        private static PathFrame SampleFrame(
            float arcDist,
            List<Vector3> points,
            float[] arcLengths,
            Vector3[] tangents,
            Vector3[] normals,
            Vector3[] binormals)
        {
            float totalArc = arcLengths[arcLengths.Length - 1];
            // Distances outside the path snap to its ends.
            arcDist = Mathf.Clamp(arcDist, 0f, totalArc);

            // Binary search for the last segment whose start distance is at most arcDist. Capping
            // hi at Length-2 keeps seg+1 a valid index, so at least two samples are needed.
            // Example: {0,1,3,4} with 2.5 gives seg 1 and localT 0.75.
            int lo = 0, hi = arcLengths.Length - 2;
            while (lo < hi)
            {
                // The midpoint rounds up so that lo = mid always makes progress.
                int mid = (lo + hi + 1) / 2;
                if (arcLengths[mid] <= arcDist) lo = mid;
                else hi = mid - 1;
            }

            int seg = lo;
            float segLen = arcLengths[seg + 1] - arcLengths[seg];
            // A zero-length segment yields its start sample.
            float localT = segLen > 1e-6f ? (arcDist - arcLengths[seg]) / segLen : 0f;

            return new PathFrame
            {
                Position = Vector3.Lerp(points[seg], points[seg + 1], localT),
                Tangent = Vector3.Lerp(tangents[seg], tangents[seg + 1], localT).normalized,
                Normal = Vector3.Lerp(normals[seg], normals[seg + 1], localT).normalized,
                Binormal = Vector3.Lerp(binormals[seg], binormals[seg + 1], localT).normalized
            };
        }

        private static void ApplyMaterialToStone(
            string stoneName, WallDef def, SpatialResolver resolver, System.Random rng)
        {
            // A material is set only when the def has a colour. Texture and scale are added to it
            // when present.
            string color = def.Color;
            string tex = null;
            float scale = 0f;

            if (def.Textures != null && def.Textures.Length > 0)
                tex = def.Textures[rng.Next(def.Textures.Length)];
            // A scale is drawn only when both bounds are positive, uniform between them.
            if (def.TextureScaleMin > 0f && def.TextureScaleMax > 0f)
                scale = def.TextureScaleMin
                        + (float)rng.NextDouble() * (def.TextureScaleMax - def.TextureScaleMin);

            if (!string.IsNullOrEmpty(color))
            {
                var matArgs = new System.Collections.Generic.Dictionary<string, object>
                {
                    ["object"] = stoneName,
                    ["color"] = color
                };
                if (!string.IsNullOrEmpty(tex))
                    matArgs["texture"] = tex;
                if (scale > 0f)
                    matArgs["texture_scale"] = (double)scale;
                resolver.SetMaterial(matArgs);
            }
        }

        private static void EmitWedgeFillOnCurve(
            int index,
            float arcCenter,
            float innerWidth,
            float outerWidth,
            float height,
            float depth,
            float halfArcLen,
            float verticalOffset,
            Vector3 pathCenter,
            List<Vector3> densePoints,
            float[] arcLengths,
            Vector3[] tangents,
            Vector3[] normals,
            Vector3[] binormals,
            WallDef def,
            Transform parent,
            SpatialResolver resolver,
            string parentName,
            System.Random rng)
        {
            // arcCenter is a centred coordinate. Adding halfArcLen converts it to a distance from
            // the path start.
            PathFrame frame = SampleFrame(arcCenter + halfArcLen, densePoints,
                arcLengths, tangents, normals, binormals);

            string name = $"{parentName}_stone_{index}";
            // Unlike the cube stones, the wedge comes from the resolver's TypeResolver under the
            // type "wedge".
            var go = resolver.TypeResolver.Create("wedge", name, parent);

            // Both vectors are flattened to the horizontal. Inward is the side of the surface
            // normal that points toward the path centroid.
            Vector3 toCenter = pathCenter - frame.Position;
            toCenter.y = 0;
            Vector3 surfNormal = frame.Normal;
            surfNormal.y = 0;
            surfNormal.Normalize();
            Vector3 inward = Vector3.Dot(surfNormal, toCenter) > 0
                ? surfNormal : -surfNormal;
            // LookRotation(up, inward) points local z up and local y inward. In the scale below, x
            // is the width along the path, y is the depth and z is the height.
            go.transform.rotation = Quaternion.LookRotation(Vector3.up, inward);

            // The wedge's width is taken from the outer width and shrunk to 92%. Its depth is 60%
            // of the cap depth.
            float w = outerWidth * WEDGE_WIDTH_FRAC;
            float d = depth * WEDGE_DEPTH_FRAC;
            go.transform.localScale = new Vector3(w, d, height);

            // The wedge is shifted outward by half the unused depth.
            Vector3 inwardDir = -inward;
            float dOffset = (depth - d) * 0.5f;
            // With verticalOffset equal to halfH, the wedge is centred at wallHeight + height/2,
            // the same height as the cap stones it sits between.
            go.transform.position = frame.Position
                + Vector3.up * (2f * verticalOffset + height * 0.5f)
                + inwardDir * dOffset;

            // A wedge always gets exactly one chip, seeded from its name.
            MeshChipper.ApplyToGameObject(go, chipCount: 1,
                seed: name.GetHashCode(), chipScale: WEDGE_CHIP_SIZE);

            resolver.RegisterExternalObject(name, go);
            ApplyMaterialToStone(name, def, resolver, rng);
        }

        private static void EmitStoneOnCurve(
            int index,
            float localX,
            float localY,
            float width,
            float height,
            float depth,
            float halfArcLen,
            float verticalOffset,
            List<Vector3> densePoints,
            float[] arcLengths,
            Vector3[] tangents,
            Vector3[] normals,
            Vector3[] binormals,
            WallDef def,
            Transform parent,
            SpatialResolver resolver,
            string parentName,
            System.Random rng,
            int chipOverride = -1,
            float chipSizeOverride = -1f)
        {
            // localX is centred, so halfArcLen is added to turn it into a distance along the path.
            PathFrame frame = SampleFrame(localX + halfArcLen, densePoints,
                arcLengths, tangents, normals, binormals);

            string name = $"{parentName}_stone_{index}";
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The cube's collider is destroyed right away, so the stone is visual only.
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            go.name = name;
            // worldPositionStays is false, so the cube starts with an identity rotation relative
            // to the parent. Rotation and position are then set in world space.
            go.transform.SetParent(parent, false);

            // Local X = arc width (wide), local Y = chord height, local Z = wall thickness
            go.transform.localScale = new Vector3(width, height, depth);

            // LookRotation.z = surface normal keeps the outward face outward.
            Quaternion stoneRot = Quaternion.LookRotation(frame.Normal, Vector3.up);
            go.transform.rotation = stoneRot;
            // localY plus the offset gives the height above the sampled path point. There is no
            // sideways offset from the path.
            go.transform.position = frame.Position + Vector3.up * (localY + verticalOffset);

            // An override of zero or more wins over the def. Chipping happens only when the final
            // count is positive, and it is seeded from the stone's name rather than from rng.
            int chips = chipOverride >= 0 ? chipOverride : def.Chips;
            float chipSize = chipSizeOverride >= 0f ? chipSizeOverride : def.ChipSize;
            if (chips > 0)
            {
                MeshChipper.ApplyToGameObject(go, chipCount: chips,
                    seed: name.GetHashCode(), chipScale: chipSize);
            }

            resolver.RegisterExternalObject(name, go);
            ApplyMaterialToStone(name, def, resolver, rng);
        }

        // -------------------------------- Capstones --------------------------------

        private static int GenerateFlatCapstones(
            float wallWidth,
            float wallHeight,
            float stoneDepth,
            WallDef def,
            Vector3 wallPos,
            Vector3 faceRight,
            Vector3 faceUp,
            Vector3 faceNormal,
            Transform parent,
            SpatialResolver resolver,
            string parentName,
            int startIndex)
        {
            CapDef cap = def.Cap;
            float capH = cap.Height;
            float capW = cap.Width;
            // Overhang is added to both faces, so the cap is 2 × Overhang deeper than the wall.
            float capDepth = stoneDepth + cap.Overhang * 2f;

            float halfW = wallWidth * 0.5f;
            float halfH = wallHeight * 0.5f;

            // Row stones and caps share a base seed, but the caps get an offset stream of their
            // own.
            int capSeed = (def.Seed != 0 ? def.Seed : parentName.GetHashCode())
                          + CAP_SEED_OFFSET;
            var rng = new System.Random(capSeed);

            int capCount = 0;
            float currentX = -halfW;
            // A single course, filled left to right like a row. Each width is cap.Width ±
            // Variance, never below MIN_STONE_WIDTH.
            while (currentX < halfW - EPSILON)
            {
                float remaining = halfW - currentX;
                if (remaining < MIN_STONE_WIDTH) break;

                float widthJitter = (float)(rng.NextDouble() * 2.0 - 1.0) * cap.Variance;
                float cw = Mathf.Max(MIN_STONE_WIDTH, capW + widthJitter);

                // Same edge snap as the rows: if a sliver would remain, the cap runs to the edge.
                if (currentX + cw + def.Gap >= halfW - MIN_STONE_WIDTH)
                    cw = remaining;

                float cx = currentX + cw * 0.5f;
                // Caps sit directly on the wall's top edge.
                float cy = halfH + capH * 0.5f;

                // Cap stones use CAP_CHIPS and CAP_CHIP_SIZE in place of the def's chip settings.
                EmitStone(startIndex + capCount, cx, cy, cw, capH, capDepth, def,
                    wallPos, faceRight, faceUp, faceNormal, parent, resolver,
                    parentName, rng, chipOverride: CAP_CHIPS, chipSizeOverride: CAP_CHIP_SIZE);
                capCount++;

                currentX += cw + def.Gap;
            }

            return capCount;
        }

        private static int GenerateCurvedCapstones(
            List<Vector3> densePoints,
            float[] arcLengths,
            Vector3[] tangents,
            Vector3[] normals,
            Vector3[] binormals,
            float wallHeight,
            float stoneDepth,
            WallDef def,
            Transform parent,
            SpatialResolver resolver,
            string parentName,
            int startIndex)
        {
            float totalArcLength = arcLengths[arcLengths.Length - 1];
            if (totalArcLength < EPSILON) return 0;

            CapDef cap = def.Cap;
            float capH = cap.Height;
            float capW = cap.Width;
            float capDepth = stoneDepth + cap.Overhang * 2f;
            float halfArc = totalArcLength * 0.5f;
            float halfH = wallHeight * 0.5f;
            // Used as the vertical offset so caps land on top of the wall. Centred y halfH +
            // capH/2 becomes wallHeight + capH/2 above the path.
            float capOffset = halfH;

            int capSeed = (def.Seed != 0 ? def.Seed : parentName.GetHashCode())
                          + CAP_SEED_OFFSET;
            var rng = new System.Random(capSeed);

            int capCount = 0;
            float currentX = -halfArc;

            // Each cap's centre and width are recorded so the gaps between neighbours can be
            // filled afterwards.
            var capPlaced = new List<(float xCenter, float xWidth)>();

            while (currentX < halfArc - EPSILON)
            {
                float remaining = halfArc - currentX;
                if (remaining < MIN_STONE_WIDTH) break;

                float widthJitter = (float)(rng.NextDouble() * 2.0 - 1.0) * cap.Variance;
                float cw = Mathf.Max(MIN_STONE_WIDTH, capW + widthJitter);

                if (currentX + cw + def.Gap >= halfArc - MIN_STONE_WIDTH)
                    cw = remaining;

                float cx = currentX + cw * 0.5f;
                float cy = halfH + capH * 0.5f;

                EmitStoneOnCurve(startIndex + capCount, cx, cy, cw, capH, capDepth,
                    halfArc, capOffset, densePoints, arcLengths,
                    tangents, normals, binormals, def, parent, resolver, parentName, rng,
                    chipOverride: CAP_CHIPS, chipSizeOverride: CAP_CHIP_SIZE);
                capCount++;
                capPlaced.Add((cx, cw));

                currentX += cw + def.Gap;
            }

            // SkipFillStones turns off the gap wedges as well as the row chinks.
            if (def.SkipFillStones) return capCount;

            // The centroid of all path points is used only to decide which side of the path is
            // inward.
            Vector3 pathCenter = Vector3.zero;
            for (int j = 0; j < densePoints.Count; j++)
                pathCenter += densePoints[j];
            pathCenter /= densePoints.Count;

            // Each neighbouring pair of caps is examined; the first and last caps have no outer
            // neighbours.
            for (int ci = 0; ci < capPlaced.Count - 1; ci++)
            {
                float rightEdgeA = capPlaced[ci].xCenter + capPlaced[ci].xWidth * 0.5f;
                float leftEdgeB = capPlaced[ci + 1].xCenter
                                  - capPlaced[ci + 1].xWidth * 0.5f;
                float gapArcLen = leftEdgeB - rightEdgeA;
                if (gapArcLen < EPSILON) continue;

                PathFrame frameA = SampleFrame(capPlaced[ci].xCenter + halfArc, densePoints,
                    arcLengths, tangents, normals, binormals);
                PathFrame frameB = SampleFrame(capPlaced[ci + 1].xCenter + halfArc, densePoints,
                    arcLengths, tangents, normals, binormals);

                // The turn between the tangents at the two cap centres, in radians. Multiplied by
                // half the cap depth, it gives how far the caps' faces diverge across the bend.
                // Example: capDepth 0.5 and 10° (0.1745) give about 0.044.
                float angleDiff = Vector3.Angle(frameA.Tangent, frameB.Tangent) * Mathf.Deg2Rad;
                float innerEdgeWidth = capDepth * 0.5f * angleDiff;

                // Near-straight stretches give almost no spread and get no wedge.
                if (innerEdgeWidth < MIN_WEDGE_GAP) continue;

                // The inner width has a floor of MIN_INNER_GAP. The outer width adds the spread to
                // the arc gap.
                float innerW = Mathf.Max(MIN_INNER_GAP, gapArcLen - innerEdgeWidth);
                float outerW = gapArcLen + innerEdgeWidth;
                float gapArcCenter = (rightEdgeA + leftEdgeB) * 0.5f;

                EmitWedgeFillOnCurve(startIndex + capCount, gapArcCenter,
                    innerW, outerW, capH, capDepth, halfArc, capOffset, pathCenter,
                    densePoints, arcLengths, tangents, normals, binormals, def,
                    parent, resolver, parentName, rng);
                // Wedges are numbered after the caps and counted in the returned total.
                capCount++;
            }

            return capCount;
        }

        // ---------------------------- Shared emit ----------------------------

        /// <summary>
        /// Flat emit. Places a box stone on the wall face, mapping local X/Y onto
        /// faceRight/faceUp around wallPos.
        /// </summary>
        private static void EmitStone(
            int index,
            float localX,
            float localY,
            float width,
            float height,
            float depth,
            WallDef def,
            Vector3 wallPos,
            Vector3 faceRight,
            Vector3 faceUp,
            Vector3 faceNormal,
            Transform parent,
            SpatialResolver resolver,
            string parentName,
            System.Random rng,
            int chipOverride = -1,
            float chipSizeOverride = -1f)
        {
            // Uses the same naming scheme as the curved emitter.
            string name = $"{parentName}_stone_{index}";
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            go.name = name;
            go.transform.SetParent(parent, false);

            // The face-local size and the three face axes are turned into a localScale by
            // BlueprintBuilder.FaceLocalToWorldScale. No rotation is set on the cube.
            go.transform.localScale = BlueprintBuilder.FaceLocalToWorldScale(
                width, height, depth, faceRight, faceUp, faceNormal);
            // wallPos is the face centre. The stone is placed on the face plane with no offset
            // along faceNormal.
            go.transform.position = wallPos + faceRight * localX + faceUp * localY;

            // An override of zero or more replaces the def's chip settings. Chips are seeded from
            // the stone's name.
            int chips = chipOverride >= 0 ? chipOverride : def.Chips;
            float chipSize = chipSizeOverride >= 0f ? chipSizeOverride : def.ChipSize;
            if (chips > 0)
            {
                MeshChipper.ApplyToGameObject(go, chipCount: chips,
                    seed: name.GetHashCode(), chipScale: chipSize);
            }

            resolver.RegisterExternalObject(name, go);
            ApplyMaterialToStone(name, def, resolver, rng);
        }
    }
}
