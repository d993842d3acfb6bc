using System;
using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Generates individual tile/board objects along a wall surface.
    /// Each object is parented to the wall for space compensation.
    /// No runtime splines — each tile is a normal object with its own Collider.
    /// </summary>
    public static class SurfaceOverlay
    {
        private const float EPSILON = 0.001f;

        /// <summary>
        /// Generate tile objects along a wall surface.
        /// Each object is parented to the wall for space compensation.
        /// Shingled tiles are tilted outward; all others are mounted flush.
        /// </summary>
        public static int Generate(
            float wallWidth, float wallHeight,
            List<CutoutDecomposer.CutoutRect> cutouts,
            SurfaceDef surface,
            Vector3 wallPos, Vector3 faceRight, Vector3 faceUp, Vector3 faceNormal,
            float wallDepth,
            Transform parent, SpatialResolver resolver,
            bool isWedge = false)
        {
            // --- Unpack surface fields ---
            float tileH = surface.TileHeight;
            float gap = surface.Gap;          // visible grout between neighbors
            float overlap = surface.Overlap;  // shingle overlap (negative gap)
            float margin = surface.Margin;
            float protrusion = surface.Protrusion;

            // Any overlap above EPSILON switches to shingle mode, and gap is then ignored between
            // rows. Gap still separates tiles within a row.
            bool shingle = overlap > EPSILON;

            // pitch = center-to-center distance between adjacent tiles
            float pitch = shingle ? (tileH - overlap) : (tileH + gap);

            // Gap between stacked rows: none when shingled.
            float firstRowTopGap = shingle ? 0f : gap;

            // Gap between tiles within a row
            float xGap = gap;

            // --- Subdivision config ---
            float tileW = surface.TileWidth;
            float row = surface.Stagger;
            bool subdivide = tileW > EPSILON;

            // With pitch at or below zero (for example overlap equal to tileH), the row loops
            // stepping by pitch would not advance, so nothing is built and 0 is returned.
            if (pitch <= EPSILON)
            {
                return 0;
            }

            // Seed 0 means "derive from the parent name". The sequence is consumed once per tile
            // in creation order, so reordering creation changes which texture and scale each tile
            // gets.
            System.Random rng = new System.Random(surface.Seed != 0
                ? surface.Seed
                : parent.name.GetHashCode());

            float halfW = wallWidth * 0.5f;
            float halfH = wallHeight * 0.5f;

            // Floor tiles face downward in world space, so faceUp points toward the ceiling.
            // Flip it so gap displacement goes away from the ceiling (into the room).
            if (Vector3.Dot(faceUp, Vector3.up) < -0.001f)
            {
                // Flipping both axes is a 180° turn about the normal, so handedness and the facing
                // direction of LookRotation are unchanged.
                faceUp = -faceUp;
                faceRight = -faceRight;
                // Cutouts are given in the unflipped frame, so they turn with it.
                cutouts = cutouts?.ConvertAll(c => new CutoutDecomposer.CutoutRect
                    { X = -c.X, Y = -c.Y, Width = c.Width, Height = c.Height, Name = c.Name });
            }

            // Local z follows faceNormal and local y follows faceUp, so a cube's scale is width ×
            // height × protrusion.
            Quaternion baseRot = Quaternion.LookRotation(faceNormal, faceUp);

            // --- Shingle math ---
            float tiltAngle = 0f;
            if (shingle && protrusion > EPSILON && tileH > EPSILON)
            {
                // Here sinθ = protrusion / tileH; Clamp01 keeps Asin defined when protrusion
                // exceeds tileH. Only whether this is above EPSILON is used; each tile recomputes
                // its angle from its row height.
                tiltAngle = Mathf.Asin(Mathf.Clamp01(protrusion / tileH));
            }

            // Check if this is a floor/ceiling surface (faceUp ≈ world Y)
            bool isFloorCeiling = Mathf.Abs(Vector3.Dot(faceUp, Vector3.up) - 1f) < 0.01f;

            float globalOrigin = surface.GridOrigin;
            // This is the wall centre's world coordinate along faceUp, which lets floor and
            // ceiling rows snap to the world-based GridOrigin.
            float centerUpOffset = Vector3.Dot(wallPos, faceUp);
            float wallUpMin = centerUpOffset - halfH;
            float wallUpMax = centerUpOffset + halfH;

            int objectIndex = 0;

            // =================================================================
            // Phase 1: Generate row positions along the wall's up axis
            //
            // Wall tiles: rows stacked from the bottom edge, centered on wall.
            //
            // Floor/ceiling tiles: rows snapped to the grid origin so tiles
            //   line up across walls.
            //
            // rowUpPositions hold (center, height) relative to centerUpOffset.
            // =================================================================
            float rowStartUp;   // center of first row
            int rowCount;
            float rowGapEpsilon = firstRowTopGap + EPSILON;
            var rowUpPositions = new List<Vector2>();

            if (isFloorCeiling)
            {
                // Find the grid-aligned bottom edge near wallUpMin, then count rows that fit.
                int lowestRow = Mathf.CeilToInt((wallUpMin - globalOrigin - tileH * 0.5f) / pitch);
                // The row value is kept as a row centre. Example: origin 0, tileH 0.3, pitch 0.32,
                // wallUpMin 1.0 gives ceil(2.656) = 3 and a first centre of 1.11. The loop below
                // corrects float rounding that leaves it under wallUpMin.
                float gridBottomEdge = globalOrigin + lowestRow * pitch + tileH * 0.5f;
                while (gridBottomEdge < wallUpMin - EPSILON)
                {
                    lowestRow += 1;
                    gridBottomEdge = globalOrigin + lowestRow * pitch + tileH * 0.5f;
                }

                rowCount = 0;
                float fitSpan = gridBottomEdge;
                // Rows are added while the next grid value is still below the wall top, so the
                // last row may extend past the wall.
                while (fitSpan < wallUpMax - EPSILON)
                {
                    rowCount++;
                    fitSpan += pitch;
                }

                rowStartUp = gridBottomEdge - centerUpOffset;

                for (int r = 0; r < rowCount; r++)
                    rowUpPositions.Add(new Vector2(rowStartUp + r * pitch, tileH));
            }
            else
            {
                // Rows stack from the wall bottom, and the top row is cut to the height left.
                // Example: height 2.5, tileH 0.3, gap 0.02 gives seven full rows and then a 0.26
                // top row centred at 1.12.
                rowStartUp = -halfH + tileH * 0.5f;
                rowCount = 0;
                float remaining = -halfH;
                while (remaining < halfH - EPSILON)
                {
                    float distanceFromTop = halfH - remaining;
                    float thisTileH = distanceFromTop < tileH - EPSILON
                        ? distanceFromTop : tileH;

                    rowUpPositions.Add(new Vector2(remaining + thisTileH * 0.5f, thisTileH));
                    rowCount++;
                    remaining += thisTileH + firstRowTopGap;
                }
            }

            // This is taken from the grid formula (rowStartUp, pitch, tileH), not from the actual
            // row list.
            float lastRowTop = rowStartUp + (rowCount - 1) * pitch + tileH * 0.5f;

            if (isWedge)
            {
                // Add a short top row for the ramp center to fill the triangle.
                // The short row height is determined by how much chord space is left.
                float rampStart = lastRowTop + firstRowTopGap;
                float rampHeight = halfH - rampStart;
                // A wedge top row is added only when it would be taller than one gap plus EPSILON.
                if (rampHeight > rowGapEpsilon)
                {
                    float rampCenter = (rampStart + halfH) * 0.5f;
                    rowUpPositions.Add(new Vector2(rampCenter, rampHeight));
                }
            }

            // =================================================================
            // Phase 2: Split rows at cutout edges and collect filler pieces
            // above and below cutouts
            // =================================================================
            var rampVariants = new List<Vector4>();

            if (cutouts != null && cutouts.Count > 0)
            {
                // Split rows around cutouts (only for gapped surfaces).
                if (!shingle)
                {
                    // Each cutout pass rebuilds the row list from the previous pass's output, so
                    // splits from several cutouts add up. Pieces of one split row abut with no gap
                    // between them. Example: a row from 0.0 to 0.3 with expTop 0.1 becomes 0.0–0.1
                    // and 0.1–0.3.
                    for (int ci = 0; ci < cutouts.Count; ci++)
                    {
                        var cut = cutouts[ci];
                        float expTop = cut.Y + cut.Height * 0.5f + margin;
                        float expBot = cut.Y - cut.Height * 0.5f - margin;

                        var newRows = new List<Vector2>(rowUpPositions.Count + 4);
                        for (int ri = 0; ri < rowUpPositions.Count; ri++)
                        {
                            float rCenter = rowUpPositions[ri].x;
                            float rHeight = rowUpPositions[ri].y;
                            float rTop = rCenter + rHeight * 0.5f;
                            float rBot = rCenter - rHeight * 0.5f;

                            // A cutout edge splits a row only when it falls strictly inside it by
                            // more than EPSILON. An edge lying on a row boundary leaves the row
                            // whole.
                            bool topCut = expTop > rBot + EPSILON && expTop < rTop - EPSILON;
                            bool botCut = expBot > rBot + EPSILON && expBot < rTop - EPSILON;

                            if (!topCut && !botCut)
                            {
                                newRows.Add(rowUpPositions[ri]);
                                continue;
                            }

                            // Collect sorted split points within this row
                            var splits = new List<float>();
                            if (botCut) splits.Add(expBot);
                            if (topCut) splits.Add(expTop);
                            splits.Sort();

                            float segBot = rBot;
                            for (int si = 0; si < splits.Count; si++)
                            {
                                float segH = splits[si] - segBot;
                                if (segH > EPSILON)
                                    newRows.Add(new Vector2(segBot + segH * 0.5f, segH));
                                segBot = splits[si];
                            }
                            float finalSegH = rTop - segBot;
                            if (finalSegH > EPSILON)
                                newRows.Add(new Vector2(segBot + finalSegH * 0.5f, finalSegH));
                        }

                        rowUpPositions = newRows;
                    }
                }

                // Compute horizontal ramp variant data per cutout
                for (int cvi = 0; cvi < cutouts.Count; cvi++)
                {
                    var cut = cutouts[cvi];
                    float expTop = cut.Y + cut.Height * 0.5f + margin;
                    float expBot = cut.Y - cut.Height * 0.5f - margin;
                    float rampLeft = cut.X - cut.Width * 0.5f - margin;
                    float rampRight = cut.X + cut.Width * 0.5f + margin;

                    // Top ramp: from cutout top up to the first row above it
                    if (!shingle)
                    {
                        // The ramp above a cutout runs from expTop to one gap below the lowest row
                        // bottom at or above it, capped at the wall top.
                        float topAbove = halfH;
                        for (int ri = 0; ri < rowUpPositions.Count; ri++)
                        {
                            float rBot = rowUpPositions[ri].x - rowUpPositions[ri].y * 0.5f;
                            if (rBot >= expTop - EPSILON && rBot < topAbove)
                                topAbove = rBot;
                        }
                        float rampTopEnd = Mathf.Min(topAbove - firstRowTopGap, halfH);
                        if (rampTopEnd - expTop > rowGapEpsilon)
                        {
                            float rh = rampTopEnd - expTop;
                            // Packed as (up centre, height, left, right) and unpacked in Phase 4.
                            rampVariants.Add(new Vector4(expTop + rh * 0.5f, rh, rampLeft, rampRight));
                        }
                    }

                    // Bottom ramp: from the first row below the cutout up to cutout bottom
                    if (!shingle)
                    {
                        float botBelow = -halfH;
                        for (int ri = 0; ri < rowUpPositions.Count; ri++)
                        {
                            float rTop = rowUpPositions[ri].x + rowUpPositions[ri].y * 0.5f;
                            // The ramp below mirrors the one above: from one gap over the highest
                            // row top at or below expBot, but not below the wall bottom, up to
                            // expBot.
                            if (rTop <= expBot + EPSILON && rTop > botBelow)
                                botBelow = rTop;
                        }
                        float rampBotStart = Mathf.Max(botBelow + firstRowTopGap, -halfH);
                        if (expBot - rampBotStart > rowGapEpsilon)
                        {
                            float rh = expBot - rampBotStart;
                            rampVariants.Add(new Vector4(rampBotStart + rh * 0.5f, rh, rampLeft, rampRight));
                        }
                    }
                }
            }

            // =================================================================
            // Phase 3: Generate tiles for each row
            //
            // Rows run along the wall's up axis; tiles within a row run
            // along the wall's right axis.
            // =================================================================
            for (int rowIdx = 0; rowIdx < rowUpPositions.Count; rowIdx++)
            {
                float upCenter = rowUpPositions[rowIdx].x;
                float uh = rowUpPositions[rowIdx].y;

                float rowTop = upCenter + uh * 0.5f;
                float rowBot = upCenter - uh * 0.5f;

                // Ramp tiles need a smaller half-width at the top (wedge taper).
                // width = startWidth * (bottomHeight - y) / wallHeight
                float halfWAtRowTop = halfW;
                if (isWedge)
                {
                    // The half-width shrinks linearly from halfW at the wall bottom to zero at the
                    // top. Example: width 4, height 2 gives a half-width of 2 at up -1, 1 at up 0
                    // and 0 at up 1. Rows reaching above the apex are skipped; a row ending at the
                    // apex gets no tiles, only its taper pieces.
                    halfWAtRowTop = halfW * Mathf.Max((halfH - rowTop) / wallHeight, 0f);
                    if (rowTop > halfH + EPSILON) continue; // row reaches above the apex
                }

                // Row spans the wall's horizontal width (or narrowed ramp width).
                float vMax = halfWAtRowTop;
                float vMin = -halfWAtRowTop;

                // --- Collect horizontal exclusions for this row ---
                var hExclusions = new List<Vector2>();
                if (cutouts != null)
                {
                    for (int ci = 0; ci < cutouts.Count; ci++)
                    {
                        var cut = cutouts[ci];
                        // Shingled rows are never split, so their vertical overlap test against
                        // the cutout uses no margin. The horizontal exclusion below always adds
                        // the margin.
                        float eTop = shingle ? 0f : margin;
                        float cTop = cut.Y + cut.Height * 0.5f + eTop;
                        float cBot = cut.Y - cut.Height * 0.5f - eTop;
                        // A row that merely touches the cutout's expanded band within EPSILON
                        // keeps its full width.
                        if (rowTop <= cBot + EPSILON || rowBot >= cTop - EPSILON)
                            continue;
                        hExclusions.Add(new Vector2(
                            cut.X - cut.Width * 0.5f - margin,
                            cut.X + cut.Width * 0.5f + margin));
                    }
                }

                // --- Subtract horizontal exclusions to get segment list ---
                var segments = SubtractIntervals(vMin, vMax, hExclusions);

                // Compute stagger offset: grid-relative row index → center
                int gridRowIdx = 0;
                // The index comes from the row's absolute position rather than its place in the
                // list, so the pieces of a split row and the ramp pieces at the same height get
                // the same stagger parity.
                if (subdivide && row > EPSILON)
                {
                    // Use grid position (ignoring segment splitting) for consistent stagger
                    gridRowIdx = Mathf.RoundToInt(
                        (centerUpOffset + upCenter - globalOrigin - tileH * 0.5f) / pitch);
                }

                // --- For each segment, subdivide into tiles ---
                for (int si = 0; si < segments.Count; si++)
                {
                    float segMin = segments[si].x;
                    float segMax = segments[si].y;
                    float segW = segMax - segMin;
                    if (segW < EPSILON) continue;

                    List<Vector2> spans;
                    if (subdivide)
                    {
                        // The grid is anchored at the full wall's left edge (-halfW), not at the
                        // segment, so tiles on both sides of a cutout, and on narrowed wedge rows,
                        // stay on one shared grid.
                        spans = SubdivideSpan(segMin, segMax, tileW, xGap, halfW,
                            gridRowIdx, row);
                    }
                    else
                    {
                        spans = new List<Vector2>(1);
                        spans.Add(new Vector2((segMin + segMax) * 0.5f, segW));
                    }

                    // --- Tile per span ---
                    for (int ti = 0; ti < spans.Count; ti++)
                    {
                        float tileVCenter = spans[ti].x;
                        float tileVWidth = spans[ti].y;

                        string childName = string.Format("{0}_tile_{1}",
                            parent.name, objectIndex);
                        GameObject tile = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        tile.name = childName;
                        tile.transform.SetParent(parent, false);

                        // The offsets keep each shingle's top edge at the row top and at flat-tile
                        // depth while the bottom edge swings out by uh·sinθ, which equals the
                        // protrusion when protrusion ≤ uh. Example: uh 0.2, protrusion 0.02 gives
                        // sinθ 0.1, so the bottom edge stands 0.02 further out.
                        if (shingle && tiltAngle > EPSILON)
                        {
                            // Shingled: tilt back from top, bottom edge protrudes outward.
                            float tiltAngleLocal = Mathf.Asin(
                                Mathf.Clamp01(protrusion / uh));
                            float cosT = Mathf.Cos(tiltAngleLocal);
                            float sinT = Mathf.Sin(tiltAngleLocal);

                            Quaternion local = Quaternion.AngleAxis(
                                -tiltAngleLocal * Mathf.Rad2Deg, Vector3.right);
                            tile.transform.rotation = baseRot * local;

                            tile.transform.localScale = new Vector3(
                                tileVWidth, uh, protrusion);
                            tile.transform.position = wallPos
                                + faceRight * tileVCenter
                                + faceUp * (upCenter + uh * 0.5f * (1f - cosT))
                                + faceNormal * (wallDepth * 0.5f + protrusion * 0.5f + uh * 0.5f * sinT);
                        }
                        else
                        {
                            // Flat mount: thin tiles or grid-mode tiles
                            tile.transform.rotation = baseRot;
                            tile.transform.localScale = new Vector3(
                                tileVWidth, uh, protrusion);
                            tile.transform.position = wallPos
                                + faceRight * tileVCenter
                                + faceUp * upCenter
                                + faceNormal * (wallDepth * 0.5f + protrusion * 0.5f);
                        }

                        // Edge chipping
                        if (surface.Chips > 0 || surface.EdgeChips > 0f)
                        {
                            MeshChipper.ApplyToGameObject(tile, surface.Chips,
                                childName.GetHashCode(), surface.ChipSize, surface.EdgeChips);
                        }

                        // The material call refers to the tile only by name, so the tile is
                        // registered first.
                        resolver.RegisterExternalObject(childName, tile);
                        ApplyMaterialToTile(childName, surface, resolver, rng);
                        // One counter runs through every phase, which keeps the names unique under
                        // the parent; it is also the return value.
                        objectIndex++;
                    }
                }

                // Wedge walls: fill the taper between the row's top width and
                // bottom width with a piece on each side.
                if (isWedge)
                {
                    // The taper is the half-width gained between the row top and the row bottom.
                    // Example: halfW 2, halfH 1, height 2, row from -1 to -0.7 gives 2 - 1.7 =
                    // 0.3, with the piece centred at ±1.85.
                    float taperW = halfW * Mathf.Max((halfH - rowBot) / wallHeight, 0f) - halfWAtRowTop;
                    if (taperW > EPSILON && segments.Count > 0)
                    {
                        TypeResolver typeRes = resolver.TypeResolver;
                        Quaternion rampRot = baseRot;
                        Vector3 rampHalfPos = wallPos
                            + faceUp * upCenter
                            + faceNormal * (wallDepth * 0.5f + protrusion * 0.5f);
                        if (shingle && tiltAngle > EPSILON)
                        {
                            float tiltLocal = Mathf.Asin(
                                Mathf.Clamp01(protrusion / uh));
                            float cosT = Mathf.Cos(tiltLocal);
                            float sinT = Mathf.Sin(tiltLocal);
                            Quaternion local = Quaternion.AngleAxis(
                                -tiltLocal * Mathf.Rad2Deg, Vector3.right);
                            rampRot = baseRot * local;
                            rampHalfPos = wallPos
                                + faceUp * (upCenter + uh * 0.5f * (1f - cosT))
                                + faceNormal * (wallDepth * 0.5f + protrusion * 0.5f
                                    + uh * 0.5f * sinT);
                        }

                        // Left piece: only when the leftmost segment reaches the row's left edge
                        if (Mathf.Abs(segments[0].x - vMin) < EPSILON)
                        {
                            string leftName = string.Format("{0}_tile_{1}", parent.name, objectIndex);
                            GameObject leftTile = typeRes.Create("ramp_left", leftName, parent);
                            leftTile.transform.rotation = rampRot;
                            leftTile.transform.localScale = new Vector3(
                                taperW, uh, protrusion);
                            leftTile.transform.position = rampHalfPos
                                + faceRight * -(halfWAtRowTop + taperW * 0.5f);

                            if (surface.Chips > 0 || surface.EdgeChips > 0f)
                            {
                                MeshChipper.ApplyToGameObject(leftTile, surface.Chips,
                                    leftName.GetHashCode(), surface.ChipSize, surface.EdgeChips);
                            }

                            resolver.RegisterExternalObject(leftName, leftTile);
                            ApplyMaterialToTile(leftName, surface, resolver, rng);
                            objectIndex++;
                        }

                        // Right piece: only when the rightmost segment reaches the row's right edge
                        if (Mathf.Abs(segments[segments.Count - 1].y - vMax) < EPSILON)
                        {
                            string rightName = string.Format("{0}_tile_{1}", parent.name, objectIndex);
                            GameObject rightTile = typeRes.Create("ramp_right", rightName, parent);
                            rightTile.transform.rotation = rampRot;
                            rightTile.transform.localScale = new Vector3(
                                taperW, uh, protrusion);
                            rightTile.transform.position = rampHalfPos
                                + faceRight * (halfWAtRowTop + taperW * 0.5f);

                            if (surface.Chips > 0 || surface.EdgeChips > 0f)
                            {
                                MeshChipper.ApplyToGameObject(rightTile, surface.Chips,
                                    rightName.GetHashCode(), surface.ChipSize, surface.EdgeChips);
                            }

                            resolver.RegisterExternalObject(rightName, rightTile);
                            ApplyMaterialToTile(rightName, surface, resolver, rng);
                            objectIndex++;
                        }
                    }
                }
            }

            // =================================================================
            // Phase 4: Generate horizontal ramp variant objects
            // =================================================================
            for (int rvi = 0; rvi < rampVariants.Count; rvi++)
            {
                float upCenter = rampVariants[rvi].x;
                float uh = rampVariants[rvi].y;
                float vLeft = rampVariants[rvi].z;
                float vRight = rampVariants[rvi].w;
                float vWidth = vRight - vLeft;
                if (vWidth < EPSILON || uh < EPSILON) continue;

                // Subdivide or use full span
                List<Vector2> rampSpans;
                if (subdivide)
                {
                    // Same grid-row formula as Phase 3, so ramp tiles share the stagger of the
                    // rows beside them.
                    int rampRowSeed = 0;
                    if (row > EPSILON)
                    {
                        rampRowSeed = Mathf.RoundToInt(
                            (centerUpOffset + upCenter - globalOrigin
                            - tileH * 0.5f) / pitch);
                    }
                    rampSpans = SubdivideSpan(vLeft, vRight, tileW, xGap,
                        halfW, rampRowSeed, row);
                }
                else
                {
                    rampSpans = new List<Vector2>(1);
                    rampSpans.Add(new Vector2((vLeft + vRight) * 0.5f, vWidth));
                }

                for (int rti = 0; rti < rampSpans.Count; rti++)
                {
                    float rtCenter = rampSpans[rti].x;
                    float rtWidth = rampSpans[rti].y;

                    string childName = string.Format("{0}_tile_{1}",
                        parent.name, objectIndex);
                    GameObject tile = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    tile.name = childName;
                    tile.transform.SetParent(parent, false);

                    // Ramp variants are always mounted flat; they are only produced for
                    // non-shingled surfaces.
                    tile.transform.rotation = baseRot;
                    tile.transform.localScale = new Vector3(rtWidth, uh, protrusion);
                    tile.transform.position = wallPos
                        + faceRight * rtCenter
                        + faceUp * upCenter
                        + faceNormal * (wallDepth * 0.5f + protrusion * 0.5f);

                    // Edge chipping
                    if (surface.Chips > 0 || surface.EdgeChips > 0f)
                    {
                        MeshChipper.ApplyToGameObject(tile, surface.Chips,
                            childName.GetHashCode(), surface.ChipSize, surface.EdgeChips);
                    }

                    resolver.RegisterExternalObject(childName, tile);
                    ApplyMaterialToTile(childName, surface, resolver, rng);
                    objectIndex++;
                }
            }

            return objectIndex;
        }

        /// <summary>
        /// Divide a span [spanMin, spanMax] into equal tiles of tileW, wall-centered.
        /// Each tile is sized so neighbors are xGap apart.
        /// </summary>
        private static List<Vector2> SubdivideSpan(
            float spanMin, float spanMax,
            float tileW, float xGap, float wallHalfW,
            int rowIndex, float stagger)
        {
            var spans = new List<Vector2>();
            float pitch = tileW + xGap;

            // Wall-absolute grid with optional row stagger
            float rowOffset = (rowIndex % 2 != 0) ? stagger * tileW : 0f;
            float wallMin = -wallHalfW + rowOffset;

            // First tile whose gap (if any) starts at or after spanMin
            int firstIdx = Mathf.FloorToInt((spanMin - wallMin + EPSILON) / pitch);
            float tileStart = wallMin + firstIdx * pitch;

            // Advance past any tile that ended before spanMin (inside a cutout gap
            // or before the segment boundary). Without this, a segment starting
            // mid-grid pulls in the previous tile, creating thin cut artifacts.
            while (tileStart + tileW <= spanMin + EPSILON)
            {
                tileStart += pitch;
            }

            while (tileStart < spanMax - EPSILON)
            {
                // Edge tiles are trimmed to the span, and slivers no wider than EPSILON are
                // dropped.
                float clStart = Mathf.Max(tileStart, spanMin);
                float clEnd = Mathf.Min(tileStart + tileW, spanMax);
                float clWidth = clEnd - clStart;
                if (clWidth > EPSILON)
                {
                    spans.Add(new Vector2(clStart + clWidth * 0.5f, clWidth));
                }
                tileStart += pitch;
            }
            return spans;
        }

        /// <summary>
        /// Subtract exclusion intervals from [min, max].
        /// Returns remaining sub-intervals as (start, end) pairs.
        /// </summary>
        private static List<Vector2> SubtractIntervals(
            float min, float max, List<Vector2> exclusions)
        {
            // Each exclusion is (left, right)
            var result = new List<Vector2>();
            if (exclusions.Count == 0)
            {
                result.Add(new Vector2(min, max));
                return result;
            }

            // Sorts the caller's list in place; callers pass a list built fresh for each row.
            exclusions.Sort(delegate(Vector2 a, Vector2 b) { return a.x.CompareTo(b.x); });

            float lastEnd = min;
            for (int i = 0; i < exclusions.Count; i++)
            {
                float eMin = exclusions[i].x;
                float eMax = exclusions[i].y;
                // Exclusions wholly outside [min, max] are skipped, and the rest are clipped to
                // it.
                if (eMax <= min || eMin >= max) continue;

                eMin = Mathf.Max(eMin, min);
                eMax = Mathf.Min(eMax, max);

                if (eMin > lastEnd + EPSILON)
                {
                    result.Add(new Vector2(lastEnd, eMin));
                }
                // Taking the max merges overlapping or nested exclusions. If they cover
                // everything, the result is empty.
                lastEnd = Mathf.Max(lastEnd, eMax);
            }

            if (lastEnd < max - EPSILON)
            {
                result.Add(new Vector2(lastEnd, max));
            }

            return result;
        }

        /// <summary>
        /// Apply the surface's default material (and optional per-tile textures)
        /// to a tile object by name reference.
        /// </summary>
        private static void ApplyMaterialToTile(string tileName, SurfaceDef surface,
            SpatialResolver resolver, System.Random rng)
        {
            // Per-tile texture/scale picked at random from the surface settings
            string color = surface.Color;
            string texture = null;
            float texScale = 0f;

            // Random draws happen even when no colour is set, so every tile advances the sequence
            // the same way.
            if (surface.Textures != null && surface.Textures.Length > 0)
            {
                texture = surface.Textures[rng.Next(surface.Textures.Length)];
            }
            // Both bounds must be positive; the value is drawn uniformly between them.
            if (surface.TextureScaleMin > 0f && surface.TextureScaleMax > 0f)
            {
                texScale = surface.TextureScaleMin
                    + (float)rng.NextDouble() * (surface.TextureScaleMax - surface.TextureScaleMin);
            }

            // With no colour, no material call is made, even if textures or a scale were picked.
            if (!string.IsNullOrEmpty(color))
            {
                var matArgs = new Dictionary<string, object>
                {
                    ["object"] = tileName,
                    ["color"] = color
                };
                if (!string.IsNullOrEmpty(texture))
                {
                    matArgs["texture"] = texture;
                }
                if (texScale > 0f)
                {
                    matArgs["texture_scale"] = (double)texScale;
                }
                resolver.SetMaterial(matArgs);
            }
        }
    }
}
