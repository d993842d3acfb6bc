/*
 * Builds a house Blueprint from a dictionary of optional overrides. Generate first resolves and
 * clamps the parameters into a ResolvedParams value, then hands that same value to each Add method
 * in a fixed order: envelope, foundation, each story, roof, then the optional porch, back feature
 * and chimney. The methods communicate only through the components and aliases they add to the
 * Blueprint, and many components anchor to names that an earlier call created. That makes both the
 * call order and the exact name strings load-bearing. Window and door cutouts are added to a wall
 * before the frames and panels that anchor to them by name.
 */
using System; using System.Collections.Generic; using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Procedural house generator: configurable footprint, stories,
    /// windows, doors, porch and roof. Produces a complete Blueprint
    /// from ~14 parameters.
    /// </summary>
    public class HouseFactory : IFactory
    {
        /// <summary>
        /// Advertised parameter list with defaults, option lists and min/max ranges. ResolveParams
        /// reads the same keys with the same defaults and clamps to the same ranges, so a change
        /// here must be repeated there. The string option lists are not checked against incoming
        /// values anywhere in this class.
        /// </summary>
        private static readonly List<FactoryParam> paramDefs = new List<FactoryParam>
        {
            new FactoryParam("width",        ParamType.Float, 8f,  "Building footprint width (X axis) in meters", 6f, 14f),
            new FactoryParam("depth",        ParamType.Float, 9f,  "Building footprint depth (Z axis) in meters", 6f, 14f),
            new FactoryParam("stories",      ParamType.Int,   1,  "Number of floors", 1f, 2f),
            new FactoryParam("story_height", ParamType.Float, 3.3f, "Per-story height in meters", 2.5f, 4.5f),
            new FactoryParam("wall_color",   ParamType.String, "cream",    "Exterior wall color", null, null,
                new[] { "cream", "white", "sage_green", "light_blue", "yellow", "beige" }),
            new FactoryParam("trim_color",   ParamType.String, "white",    "Trim color (columns, beams, railings)", null, null,
                new[] { "white", "cream", "light_gray" }),
            new FactoryParam("door_color",   ParamType.String, "red",      "Front door color", null, null,
                new[] { "red", "blue", "dark_gray", "brown", "green" }),
            new FactoryParam("roof_color",   ParamType.String, "dark_gray", "Roof panel + ridge color", null, null,
                new[] { "dark_gray", "brown", "dark_red", "dark_blue" }),
            new FactoryParam("front_windows", ParamType.Int, 4, "Per-story front window count", 0f, 8f),
            new FactoryParam("back_windows",  ParamType.Int, 2, "Per-story back window count",  0f, 6f),
            new FactoryParam("side_windows",  ParamType.Int, 2, "Per-side per-story window count", 0f, 4f),
            new FactoryParam("porch_style", ParamType.String, "full", "Porch style", null, null,
                new[] { "full", "deck", "none" }),
            new FactoryParam("back_feature", ParamType.String, "stairs", "Back access feature", null, null,
                new[] { "stairs", "patio", "none" }),
            new FactoryParam("chimney", ParamType.Bool, true, "Include chimney and cap"),
        };

        /// <summary>
        /// Identifier that IFactory exposes for this generator; Parameters returns the shared
        /// static list itself.
        /// </summary>
        public string Name => "house";
        public string Description => "Residential house with configurable stories, windows, porch, roof, and chimney. Generates a complete blueprint from ~14 parameters.";
        public IReadOnlyList<FactoryParam> Parameters => paramDefs;

        /// <summary>
        /// Walls are centered half a thickness inside the footprint edge, so for depth 9 the front
        /// wall center sits at z 4.375.
        /// </summary>
        private const float WallThickness = 0.25f;
        /// <summary>
        /// Used as a height, as the base offset of every story and, in AddChimney, as the chimney's
        /// width and depth.
        /// </summary>
        private const float FoundationHeight = 0.6f;
        private const float FoundationOverhang = 0.5f;
        private const float FloorSlabHeight = 0.1f;
        private const float WindowWidth = 1.0f;
        private const float WindowHeight = 1.1f;
        private const float WindowYOffset = 0.2f;          // Offset from wall center
        private const float SideWindowWidth = 0.9f;
        private const float SideWindowHeight = 1.2f;
        private const float DoorWidth = 1.2f;
        private const float DoorHeight = 2.25f;
        private const float WindowFrameOversize = 0.08f;
        private const float WindowFrameRail = 0.04f;
        /// <summary>
        /// Distance that front window frames and door panels are pushed from their cutout along Z;
        /// back-wall items use the negated value.
        /// </summary>
        private const float WindowFrameZOffset = 0.143f;
        /// <summary>
        /// X push for side-wall window frames, negative on the left wall and positive on the right.
        /// </summary>
        private const float SideWindowFrameXOffset = 0.129f;
        private const float PorchDepth = 2.0f;
        private const float PorchColumnSize = 0.15f;
        private const float PorchColumnHeight = 2.5f;
        private const float PorchBeamSize = 0.15f;
        private const float PorchRoofThickness = 0.10f;
        private const float RailingHeight = 0.70f;
        private const float StairWidth = 1.0f;
        private const float StairDepth = 0.9f;

        /// <summary>
        /// A null overrides dictionary is treated as empty, so every parameter falls back to its
        /// default.
        /// </summary>
        public Blueprint Generate(Dictionary<string, object> overrides)
        {
            // Clamping happens inside ResolveParams, so every later method can rely on in-range
            // sizes and counts.
            var p = ResolveParams(overrides ?? new Dictionary<string, object>());
            var bp = new Blueprint { Name = "House", Version = 1, Stylesheet = "spatial_atlas" };

            AddEnvelope(bp, p);
            AddFoundation(bp, p);
            // Stories is clamped to 1 or 2, so this adds one or two sets of floor and walls, each
            // named with its own suffix.
            for (int story = 0; story < p.Stories; story++)
                AddStory(bp, p, story);
            // Must run after AddStory, because the gables anchor to the top story's front_wall or
            // back_wall name.
            AddGableRoof(bp, p);
            // Only the exact string "none" skips the porch. Any other value, including one outside
            // the option list, still builds the deck and stairs.
            if (p.PorchStyle != "none")
                AddPorch(bp, p);
            // Any value other than "none" calls AddBackFeature, which adds nothing for values
            // other than "stairs" or "patio".
            if (p.BackFeature != "none")
                AddBackFeature(bp, p);
            if (p.Chimney)
                AddChimney(bp, p);

            return bp;
        }

        /// <summary>
        /// Parameter bundle computed once by ResolveParams. Being a struct, it is passed by value
        /// to each Add method, so those methods cannot change what later ones see.
        /// </summary>
        private struct ResolvedParams
        {
            public float Width, Depth, StoryHeight;
            public int Stories;
            public string WallColor, TrimColor, DoorColor, RoofColor;
            public int FrontWindows, BackWindows, SideWindows;
            public string PorchStyle;
            public string BackFeature;
            public bool Chimney;
            /// <summary>
            /// Derived sizes: wall height per story, total height of foundation plus walls, and the
            /// gable rise.
            /// </summary>
            public float WallHeight, EnvelopeHeight, GableHeight;
            /// <summary>
            /// Centers of the front/back walls along Z and of the left/right walls along X, each
            /// inset half a wall thickness.
            /// </summary>
            public float WallZFront, WallZBack;
            public float WallXLeft, WallXRight;
        }

        private ResolvedParams ResolveParams(Dictionary<string, object> overrides)
        {
            // Each value falls back to the same default as paramDefs when the key is missing.
            var p = new ResolvedParams
            {
                Width = ConversionHelpers.GetFloat(overrides, "width", 8f),
                Depth = ConversionHelpers.GetFloat(overrides, "depth", 9f),
                Stories = ConversionHelpers.GetInt(overrides, "stories", 1),
                StoryHeight = ConversionHelpers.GetFloat(overrides, "story_height", 3.3f),
                WallColor = ConversionHelpers.GetString(overrides, "wall_color", "cream"),
                TrimColor = ConversionHelpers.GetString(overrides, "trim_color", "white"),
                DoorColor = ConversionHelpers.GetString(overrides, "door_color", "red"),
                RoofColor = ConversionHelpers.GetString(overrides, "roof_color", "dark_gray"),
                FrontWindows = ConversionHelpers.GetInt(overrides, "front_windows", 4),
                BackWindows = ConversionHelpers.GetInt(overrides, "back_windows", 2),
                SideWindows = ConversionHelpers.GetInt(overrides, "side_windows", 2),
                PorchStyle = ConversionHelpers.GetString(overrides, "porch_style", "full"),
                BackFeature = ConversionHelpers.GetString(overrides, "back_feature", "stairs"),
                Chimney = ConversionHelpers.GetBool(overrides, "chimney", true),
            };

            // Clamped ranges match paramDefs, for example width 20 becomes 14 and stories 0
            // becomes 1.
            p.Width = Mathf.Clamp(p.Width, 6f, 14f);
            p.Depth = Mathf.Clamp(p.Depth, 6f, 14f);
            p.Stories = Mathf.Clamp(p.Stories, 1, 2);
            p.StoryHeight = Mathf.Clamp(p.StoryHeight, 2.5f, 4.5f);
            p.FrontWindows = Mathf.Clamp(p.FrontWindows, 0, 8);
            p.BackWindows = Mathf.Clamp(p.BackWindows, 0, 6);
            p.SideWindows = Mathf.Clamp(p.SideWindows, 0, 4);

            // Each story loses 0.3 m to wall height, so the default 3.3 gives 3.0 m walls.
            p.WallHeight = p.StoryHeight - 0.3f;
            // For example, 2 stories of 3.0 m walls give 0.6 + 6.0 = 6.6 m.
            p.EnvelopeHeight = FoundationHeight + p.Stories * p.WallHeight;
            // The gable rise is a quarter of the width: 8 m gives 2 m. With width clamped to 6–14,
            // the rise stays between 1.5 and 3.5 m.
            p.GableHeight = p.Width * WallThickness;

            // For depth 9 this gives 4.375 and -4.375; for width 8, WallXLeft/Right are -3.875 and
            // 3.875.
            p.WallZFront = p.Depth / 2f - WallThickness / 2f;
            p.WallZBack = -(p.Depth / 2f - WallThickness / 2f);
            p.WallXLeft = -(p.Width / 2f - WallThickness / 2f);
            p.WallXRight = p.Width / 2f - WallThickness / 2f;

            return p;
        }

        // ===== GEOMETRY =====

        private void AddEnvelope(Blueprint bp, ResolvedParams p)
        {
            // The envelope spans foundation plus all walls but not the roof. LayerHeight divides
            // that total by Stories, so one story with 3.0 m walls yields a single 3.6 m layer.
            bp.Envelope = new BlueprintEnvelope
            {
                Size = new[] { p.Width, p.EnvelopeHeight, p.Depth },
                Forward = "+Z",
                Layers = p.Stories,
                LayerHeight = p.EnvelopeHeight / p.Stories
            };

            // Roof panels, ridge cap and chimney all anchor to "eave", so this alias must exist
            // before those components are resolved.
            bp.Aliases["eave"] = "top";
            // Floor aliases depend on story count: one story gets main_floor, two stories get
            // ground_floor and second_floor.
            if (p.Stories == 1)
                bp.Aliases["main_floor"] = "layer_0";
            else
            {
                bp.Aliases["ground_floor"] = "layer_0";
                bp.Aliases["second_floor"] = "layer_1";
            }
        }

        private void AddFoundation(Blueprint bp, ResolvedParams p)
        {
            // The overhang is added once to the full width and depth, so the foundation extends
            // 0.25 m past each wall face: 8 x 9 becomes 8.5 x 9.5.
            bp.Components.Add(new BlueprintComponent
            {
                Name = "foundation", Type = "cube", Anchor = "base",
                Relation = "on-top-of", Width = p.Width + FoundationOverhang, Height = FoundationHeight, Depth = p.Depth + FoundationOverhang,
                Color = "gray"
            });
        }

        /// <summary>
        /// Adds one story's floor slab and four walls. The suffix keeps names unique across
        /// stories, and the top story's names are what AddGableRoof looks up.
        /// </summary>
        private void AddStory(Blueprint bp, ResolvedParams p, int story)
        {
            // Story 0 has no suffix and story 1 gets "_2", giving names such as front_wall and
            // front_wall_2.
            string suffix = (story == 0) ? "" : $"_{story + 1}";
            // Position center: foundation top + (story index + 0.5) * wall height
            float storyY = FoundationHeight + story * p.WallHeight + p.WallHeight / 2f;
            // Only the ground story gets doors; this flag is passed as hasDoor to both front and
            // back walls.
            bool isGround = (story == 0);

            // Floor slab: first story anchors to foundation;
            // upper stories float above the walls below.
            if (story > 0)
            {
                // The upper slab is placed by an absolute Y offset from base. With 3.0 m walls its
                // center is 0.6 + 3.0 + 0.05 = 3.65, so the 0.1 m slab rests on top of the lower
                // walls.
                bp.Components.Add(new BlueprintComponent
                {
                    Name = $"floor{suffix}", Type = "cube", Anchor = "base",
                    Relation = "centered-on", Width = p.Width - WallThickness + 0.15f, Height = 0.1f, Depth = p.Depth - WallThickness + 0.15f,
                    Offset = new[] { 0f, FoundationHeight + story * p.WallHeight + 0.05f, 0f },
                    Color = "gray"
                });
            }
            else
            {
                // The ground slab stacks on the foundation by name, so AddFoundation must have run
                // first. Its size is the footprint less 0.1 m, for example 7.9 x 8.9.
                bp.Components.Add(new BlueprintComponent
                {
                    Name = "floor", Type = "cube", Anchor = "foundation",
                    Relation = "on-top-of", Width = p.Width - WallThickness + 0.15f, Height = 0.1f, Depth = p.Depth - WallThickness + 0.15f,
                    Color = "gray"
                });
            }

            // Front/back walls with windows
            AddWall(bp, p, story, "front", p.Width, p.WallHeight, WallThickness,
                new[] { 0f, storyY, p.WallZFront }, p.FrontWindows, isGround, true, suffix);
            // Both front and back walls pass alignForDoor as true on every story, so upper-story
            // windows also leave the central door gap open.
            AddWall(bp, p, story, "back", p.Width, p.WallHeight, WallThickness,
                new[] { 0f, storyY, p.WallZBack }, p.BackWindows, isGround, true, suffix);

            // Side walls with windows
            AddSideWall(bp, p, story, "left", WallThickness, p.WallHeight, p.Depth,
                new[] { p.WallXLeft, storyY, 0f }, p.SideWindows, suffix);
            // Side walls are thin along X and run the full depth, so their window positions are
            // computed along the depth.
            AddSideWall(bp, p, story, "right", WallThickness, p.WallHeight, p.Depth,
                new[] { p.WallXRight, storyY, 0f }, p.SideWindows, suffix);
        }

        /// <summary>
        /// Builds one front or back wall: a cube with door and window cutouts, then a frame per
        /// window and a panel for the door. Frames and panels anchor to cutout names built from the
        /// same prefix and suffix, so those name formats must stay identical in both places.
        /// </summary>
        private void AddWall(Blueprint bp, ResolvedParams p, int story, string side, float width, float height,
            float depth, float[] offset, int windowCount, bool hasDoor, bool alignForDoor, string suffix)
        {
            // Any side other than "front" is treated as the back wall, with the bw prefix, no
            // frame rotation and negative Z offsets.
            bool isFront = side == "front";
            string windowPrefix = isFront ? "fw" : "bw";
            string wallName = side + "_wall" + suffix;

            var cutouts = new List<CutoutDef>();

            // With default 3.0 m walls, the door center sits at local Y -0.375, placing its bottom
            // edge at the wall bottom.
            if (hasDoor)
            {
                float doorLocalY = -(height / 2f - DoorHeight / 2f); // Door sits on wall bottom
                cutouts.Add(new CutoutDef
                {
                    Name = windowPrefix + suffix + "_door", X = 0, Y = doorLocalY,
                    Width = DoorWidth, Height = DoorHeight
                });
            }

            // Passes the 1.7 m door clearance, so the door cutout keeps 0.85 m clear on each side
            // of center.
            if (windowCount > 0)
            {
                var windowPositions = ComputeWindowPositions(width, windowCount, alignForDoor, 1.7f);
                // ComputeWindowPositions may return fewer positions than requested when they do
                // not fit. Reassigning the count keeps the later frame loop in step with the
                // cutouts actually created.
                windowCount = windowPositions.Length;
                for (int w = 0; w < windowCount; w++)
                {
                    cutouts.Add(new CutoutDef
                    {
                        Name = $"{windowPrefix}{suffix}_win_{w}", X = windowPositions[w], Y = WindowYOffset,
                        Width = WindowWidth, Height = WindowHeight
                    });
                }
            }

            // A null Cutouts value is stored when there are no openings, rather than an empty
            // list.
            bp.Components.Add(new BlueprintComponent
            {
                Name = wallName, Type = "cube", Anchor = "base",
                Relation = "centered-on", Face = side, Width = width, Height = height, Depth = depth,
                Offset = offset, Color = p.WallColor,
                Cutouts = cutouts.Count > 0 ? cutouts : null
            });

            // Window frames + panes
            for (int w = 0; w < windowCount; w++)
            {
                // Must match the cutout name built above, or the frame's anchor will not resolve.
                string cutoutName = $"{windowPrefix}{suffix}_win_{w}";
                float frameOffsetZ = isFront ? WindowFrameZOffset : -WindowFrameZOffset;
                // Front frames are turned 180 degrees about Y; back frames keep their default
                // orientation.
                List<RotationSpec> frameRots = isFront
                    ? new List<RotationSpec> { new RotationSpec { Axis = "Y", Degrees = 180f } }
                    : null;

                bp.Components.Add(new BlueprintComponent
                {
                    Name = $"{windowPrefix}{suffix}_wf_{w}", Type = "window_frame", Anchor = cutoutName,
                    Relation = "centered-on", Width = WindowWidth + WindowFrameOversize, Height = WindowHeight + WindowFrameOversize,
                    Offset = new[] { 0f, 0f, frameOffsetZ },
                    Rotations = frameRots,
                    Parameters = new Dictionary<string, object> { { "rail", WindowFrameRail } }
                });
            }

            // Door panel
            if (hasDoor)
            {
                // Same name as the door cutout added earlier in this method.
                string doorCutout = windowPrefix + suffix + "_door";
                float panelOffsetZ = isFront ? WindowFrameZOffset : -WindowFrameZOffset;
                // The front door uses the door_panel type and the configured color; the back door
                // is a door_panel_solid in dark_gray.
                string panelType = isFront ? "door_panel" : "door_panel_solid";
                string panelColor = isFront ? p.DoorColor : "dark_gray";
                List<RotationSpec> panelRots = isFront
                    ? new List<RotationSpec> { new RotationSpec { Axis = "Y", Degrees = 180f } }
                    : null;

                bp.Components.Add(new BlueprintComponent
                {
                    Name = $"{side}_door{suffix}", Type = panelType, Anchor = doorCutout,
                    Relation = "centered-on", Offset = new[] { 0f, 0f, panelOffsetZ },
                    Rotations = panelRots,
                    Color = panelColor
                });
            }
        }

        /// <summary>
        /// Builds a left or right wall with evenly spaced window cutouts and a frame for each.
        /// Frames are rotated ±90 degrees about Y and pushed outward along X according to the side.
        /// </summary>
        private void AddSideWall(Blueprint bp, ResolvedParams p, int story, string side, float width, float height,
            float depth, float[] offset, int windowCount, string suffix)
        {
            // Any side other than "left" is treated as the right wall.
            bool isLeft = side == "left";
            string windowPrefix = isLeft ? "lw" : "rw";
            string wallName = side + "_wall" + suffix;

            var cutouts = new List<CutoutDef>();
            if (windowCount > 0)
            {
                // The loop indexes the result with the requested count. This lines up because
                // ComputeSideWindowPositions returns exactly count entries.
                var windowPositions = ComputeSideWindowPositions(depth, windowCount);
                for (int w = 0; w < windowCount; w++)
                {
                    cutouts.Add(new CutoutDef
                    {
                        Name = $"{windowPrefix}{suffix}_win_{w}", X = windowPositions[w], Y = 0,
                        Width = SideWindowWidth, Height = SideWindowHeight
                    });
                }
            }

            // Same cube layout as AddWall, with Face set to left or right.
            bp.Components.Add(new BlueprintComponent
            {
                Name = wallName, Type = "cube", Anchor = "base",
                Relation = "centered-on", Face = side, Width = width, Height = height, Depth = depth,
                Offset = offset, Color = p.WallColor,
                Cutouts = cutouts.Count > 0 ? cutouts : null
            });

            for (int w = 0; w < windowCount; w++)
            {
                string cutoutName = $"{windowPrefix}{suffix}_win_{w}";
                // Left frames move toward -X and rotate +90 degrees, right frames the opposite, so
                // each faces outward from its wall.
                float frameOffsetX = isLeft ? -SideWindowFrameXOffset : SideWindowFrameXOffset;
                float frameRotY = isLeft ? 90f : -90f;

                // Frame size is the 0.9 x 1.2 side cutout plus 0.08, giving 0.98 x 1.28.
                bp.Components.Add(new BlueprintComponent
                {
                    Name = $"{windowPrefix}{suffix}_wf_{w}", Type = "window_frame", Anchor = cutoutName,
                    Relation = "centered-on", Width = SideWindowWidth + WindowFrameOversize, Height = SideWindowHeight + WindowFrameOversize,
                    Offset = new[] { frameOffsetX, 0f, 0.011f },
                    Rotations = new List<RotationSpec> { new RotationSpec { Axis = "Y", Degrees = frameRotY } },
                    Parameters = new Dictionary<string, object> { { "rail", WindowFrameRail } }
                });
            }
        }

        /// <summary>
        /// Adds the two gable wedges on the top-story front and back walls, optional gable windows
        /// on the front, two sloped roof panels and a ridge cap anchored at "eave". Every roof
        /// dimension derives from half the width and the gable rise.
        /// </summary>
        private void AddGableRoof(Blueprint bp, ResolvedParams p)
        {
            float gableHeight = p.GableHeight;
            // Matches AddStory's suffix for the highest story: "" for one story, "_2" for two.
            string storySuffix = (p.Stories == 1) ? "" : $"_{p.Stories}";

            // Gable faces (wedges) on top of front/back walls
            var gableCutouts = new List<CutoutDef>();
            // Because the rise is width times 0.25 and width is at least 6, it is at least 1.5 m
            // here. The two gable windows are therefore added at every clamped width.
            if (gableHeight >= 1.5f)
            {
                // The windows sit 0.6 m either side of the gable center and 0.3 m below it, each
                // 0.65 x 0.715.
                gableCutouts.Add(new CutoutDef { Name = "gable_win_l", X = -DoorWidth / 2f, Y = -0.3f, Width = 0.65f, Height = 0.715f });
                gableCutouts.Add(new CutoutDef { Name = "gable_win_r", X = DoorWidth / 2f, Y = -0.3f, Width = 0.65f, Height = 0.715f });
            }

            // Only the front gable carries cutouts; the back gable is solid.
            bp.Components.Add(new BlueprintComponent
            {
                Name = "front_gable", Type = "wedge", Anchor = "front_wall" + storySuffix,
                Relation = "on-top-of", Width = p.Width, Height = gableHeight, Depth = WallThickness,
                Color = p.WallColor,
                Cutouts = gableCutouts.Count > 0 ? gableCutouts : null
            });

            // Anchors to the top story's back wall, so it sits at the same height as the front
            // gable.
            bp.Components.Add(new BlueprintComponent
            {
                Name = "back_gable", Type = "wedge", Anchor = "back_wall" + storySuffix,
                Relation = "on-top-of", Width = p.Width, Height = gableHeight, Depth = WallThickness,
                Color = p.WallColor
            });

            // Frames are added after the front gable so their anchors, the gable cutout names,
            // already exist. Their size is each cutout plus the 0.08 frame oversize: 0.73 x 0.795.
            if (gableHeight >= 1.5f)
            {
                bp.Components.Add(new BlueprintComponent
                {
                    Name = "gable_win_l_wf", Type = "window_frame", Anchor = "gable_win_l",
                    Relation = "centered-on", Width = 0.73f, Height = 0.795f,
                    Offset = new[] { 0f, 0f, WindowFrameZOffset },
                    Rotations = new List<RotationSpec> { new RotationSpec { Axis = "Y", Degrees = 180f } },
                    Parameters = new Dictionary<string, object> { { "rail", WindowFrameRail } }
                });
                bp.Components.Add(new BlueprintComponent
                {
                    Name = "gable_win_r_wf", Type = "window_frame", Anchor = "gable_win_r",
                    Relation = "centered-on", Width = 0.73f, Height = 0.795f,
                    Offset = new[] { 0f, 0f, WindowFrameZOffset },
                    Rotations = new List<RotationSpec> { new RotationSpec { Axis = "Y", Degrees = 180f } },
                    Parameters = new Dictionary<string, object> { { "rail", WindowFrameRail } }
                });
            }

            // Roof panels (slanted faces)
            float halfW = p.Width / 2f;
            // For width 8, halfW is 4 and slopeH is 2.
            float slopeH = gableHeight;
            // Slope length plus 0.36 m of overhang: sqrt(16 + 4) + 0.36 ≈ 4.83 m for width 8.
            float panelLength = Mathf.Sqrt(halfW * halfW + slopeH * slopeH) + 0.36f;
            // Roof pitch in degrees; for width 8, atan2(2, 4) ≈ 26.57.
            float panelAngle = Mathf.Atan2(slopeH, halfW) * Mathf.Rad2Deg;
            // Panels run the full depth plus 0.6 m, for example 9.6 m for depth 9.
            float panelDepth = p.Depth + FoundationHeight;
            float panelThickness = 0.15f;
            // Each panel's center is offset 55% of the half-width from the ridge line and 40.25%
            // of the rise above the eave: 2.2 m and 0.805 m for width 8.
            float panelCenterOffset = halfW * 0.55f;
            float panelYOffset = slopeH * 0.4025f;

            // The left panel is shifted toward -X and tilted by +panelAngle about Z; the right
            // panel mirrors both.
            bp.Components.Add(new BlueprintComponent
            {
                Name = "roof_left", Type = "cube", Anchor = "eave",
                Relation = "on-top-of", Width = panelLength, Height = panelThickness, Depth = panelDepth,
                Offset = new[] { -panelCenterOffset, panelYOffset, 0f },
                Rotations = new List<RotationSpec> { new RotationSpec { Axis = "Z", Degrees = panelAngle } },
                Color = p.RoofColor
            });

            bp.Components.Add(new BlueprintComponent
            {
                Name = "roof_right", Type = "cube", Anchor = "eave",
                Relation = "on-top-of", Width = panelLength, Height = panelThickness, Depth = panelDepth,
                Offset = new[] { panelCenterOffset, panelYOffset, 0f },
                Rotations = new List<RotationSpec> { new RotationSpec { Axis = "Z", Degrees = -panelAngle } },
                Color = p.RoofColor
            });

            // The cap sits 0.1 m below the full rise, 1.9 m above the eave for width 8, along the
            // whole panel depth.
            bp.Components.Add(new BlueprintComponent
            {
                Name = "ridge_cap", Type = "cube", Anchor = "eave",
                Relation = "on-top-of", Width = 0.3f, Height = 0.12f, Depth = panelDepth,
                Offset = new[] { 0f, gableHeight - 0.1f, 0f },
                Color = p.RoofColor
            });
        }

        /// <summary>
        /// Adds the porch deck and front stairs for every style that reaches here. Only "full" adds
        /// the four columns, beams, roof and railings. Columns and railings are placed
        /// symmetrically about X with a central gap over the stairs.
        /// </summary>
        private void AddPorch(Blueprint bp, ResolvedParams p)
        {
            // For width 8: porch width 6.9, deck center 5.5 m forward of center, outer columns at
            // ±3.2, inner columns at ±1.088.
            float porchWidth = p.Width - 1.1f;
            float frontWallZ = p.Depth / 2f + PorchDepth / 2f;
            float colOffsetX = porchWidth / 2f - WallThickness;
            float innerCol = colOffsetX * 0.34f;

            // Porch deck
            bp.Components.Add(new BlueprintComponent
            {
                Name = "porch_deck", Type = "cube", Anchor = "base", Relation = "on-top-of",
                Width = porchWidth, Height = FoundationHeight, Depth = PorchDepth,
                Offset = new[] { 0f, 0f, frontWallZ },
                Color = "gray"
            });

            // Front stairs
            bp.Components.Add(new BlueprintComponent
            {
                Name = "front_stairs", Type = "stairs", Anchor = "base", Relation = "on-top-of",
                Width = 1.0f, Height = FoundationHeight, Depth = StairDepth,
                Steps = 3, Direction = "backward",
                Offset = new[] { 0f, 0f, frontWallZ + PorchDepth / 2f + StairDepth / 2f },
                Color = "gray"
            });

            // The "deck" option, like any value other than "full" and "none", stops after the deck
            // and stairs.
            if (p.PorchStyle == "full")
            {
                // Deck-relative Z that puts the column faces flush with the deck's front edge: 1.0
                // - 0.075 = 0.925.
                float colY = PorchDepth / 2f - PorchColumnSize / 2f;

                // Columns along the front edge of the deck
                bp.Components.Add(new BlueprintComponent
                {
                    Name = "porch_col", Type = "cube", Anchor = "porch_deck", Relation = "on-top-of",
                    Width = PorchColumnSize, Height = PorchColumnHeight, Depth = PorchColumnSize,
                    Repeat = new List<RepeatEntry>
                    {
                        new RepeatEntry { Offset = new[] { -colOffsetX, 0f, colY } },
                        new RepeatEntry { Offset = new[] { -innerCol, 0f, colY } },
                        new RepeatEntry { Offset = new[] { innerCol, 0f, colY } },
                        new RepeatEntry { Offset = new[] { colOffsetX, 0f, colY } },
                    },
                    Color = p.TrimColor
                });

                // Front beam
                float beamY = PorchColumnHeight - PorchBeamSize;
                // The beam top lines up with the column tops: 2.5 - 0.15 = 2.35.
                bp.Components.Add(new BlueprintComponent
                {
                    Name = "porch_beam_front", Type = "cube", Anchor = "porch_deck", Relation = "on-top-of",
                    Width = porchWidth, Height = PorchBeamSize, Depth = PorchBeamSize,
                    Offset = new[] { 0f, beamY, colY },
                    Color = p.TrimColor
                });

                // Side beams
                bp.Components.Add(new BlueprintComponent
                {
                    Name = "porch_beam_left", Type = "cube", Anchor = "porch_deck", Relation = "on-top-of",
                    Width = PorchBeamSize, Height = PorchBeamSize, Depth = PorchDepth - PorchBeamSize,
                    Offset = new[] { -colOffsetX, beamY, -0.075f },
                    Color = p.TrimColor
                });
                // Side beams run 1.85 m from the front beam back toward the house at the outer
                // column positions.
                bp.Components.Add(new BlueprintComponent
                {
                    Name = "porch_beam_right", Type = "cube", Anchor = "porch_deck", Relation = "on-top-of",
                    Width = PorchBeamSize, Height = PorchBeamSize, Depth = PorchDepth - PorchBeamSize,
                    Offset = new[] { colOffsetX, beamY, -0.075f },
                    Color = p.TrimColor
                });

                // Porch roof
                bp.Components.Add(new BlueprintComponent
                {
                    Name = "porch_roof", Type = "cube", Anchor = "porch_col_0", Relation = "on-top-of",
                    Width = porchWidth, Height = PorchRoofThickness, Depth = PorchDepth + 0.2f,
                    Offset = new[] { colOffsetX, 0f, -PorchDepth / 2f },
                    Color = p.RoofColor
                });

                // Railings
                float railSpacing = colOffsetX - innerCol;
                // Each front rail fills the span between an outer and an inner column: 2.112 m
                // long, centered at ±2.144 for width 8.
                float railCenter = (colOffsetX + innerCol) / 2f;

                // The two front rails share one component through Repeat, leaving the center open
                // above the stairs.
                bp.Components.Add(new BlueprintComponent
                {
                    Name = "rail_front", Type = "railing", Anchor = "porch_deck", Relation = "on-top-of",
                    Width = railSpacing, Height = RailingHeight,
                    Repeat = new List<RepeatEntry>
                    {
                        new RepeatEntry { Name = "rail_fl", Offset = new[] { -railCenter, 0.15f, colY } },
                        new RepeatEntry { Name = "rail_fr", Offset = new[] { railCenter, 0.15f, colY } },
                    },
                    Color = p.TrimColor
                });

                // Side rails are rotated 90 degrees about Y so their width runs along the porch
                // depth, at the outer column positions.
                float railLength = PorchDepth - 0.15f;
                // Both side rails are one component with two Repeat entries, named rail_left and
                // rail_right.
                bp.Components.Add(new BlueprintComponent
                {
                    Name = "rail_side", Type = "railing", Anchor = "porch_deck", Relation = "on-top-of",
                    Width = railLength, Height = RailingHeight,
                    Rotations = new List<RotationSpec> { new RotationSpec { Axis = "Y", Degrees = 90f } },
                    Repeat = new List<RepeatEntry>
                    {
                        new RepeatEntry { Name = "rail_left", Offset = new[] { -colOffsetX, 0.15f, -0.075f } },
                        new RepeatEntry { Name = "rail_right", Offset = new[] { colOffsetX, 0.15f, -0.075f } },
                    },
                    Color = p.TrimColor
                });
            }
        }

        /// <summary>
        /// Adds back stairs or a patio behind the back wall. It is called only when BackFeature is
        /// not "none", and it adds nothing for unrecognized values.
        /// </summary>
        private void AddBackFeature(Blueprint bp, ResolvedParams p)
        {
            // Z center for the back stairs: -(4.5 + 0.45 + 0.25) = -5.2 for depth 9.
            float stairWallZ = -(p.Depth / 2f + StairDepth / 2f + WallThickness);

            // The back stairs use Direction "forward", the opposite of the front stairs.
            if (p.BackFeature == "stairs")
            {
                bp.Components.Add(new BlueprintComponent
                {
                    Name = "back_stairs", Type = "stairs", Anchor = "base", Relation = "on-top-of",
                    Width = StairWidth, Height = FoundationHeight, Depth = StairDepth,
                    Steps = 3, Direction = "forward",
                    Offset = new[] { 0f, 0f, stairWallZ },
                    Color = "gray"
                });
            }
            else if (p.BackFeature == "patio")
            {
                // The patio is 70% of the width and 30% of the depth, centered 0.15 m beyond the
                // back footprint edge: 5.6 x 2.7 at z -6.0 for an 8 x 9 house.
                float patioWidth = p.Width * 0.7f;
                float patioDepth = p.Depth * 0.3f;
                float patioZ = -(p.Depth / 2f + patioDepth / 2f + 0.15f);
                bp.Components.Add(new BlueprintComponent
                {
                    Name = "back_patio", Type = "cube", Anchor = "base", Relation = "on-top-of",
                    Width = patioWidth, Height = 0.42f, Depth = patioDepth,
                    Offset = new[] { 0f, 0f, patioZ },
                    Color = "gray"
                });
            }
        }

        /// <summary>
        /// Adds a chimney box anchored at "eave" and a cap that stacks on it by name, so the
        /// chimney must be added first.
        /// </summary>
        private void AddChimney(Blueprint bp, ResolvedParams p)
        {
            // The chimney is 1.5 m tall. chimneyY takes the foundation height, 0.6, and is used
            // for the chimney's width and depth.
            float chimneyHeight = 1.5f;
            float chimneyY = FoundationHeight;

            // For an 8 x 9 house the chimney is placed at x 1.52, y 0.65, z -2.16 relative to the
            // eave, on the right and back part of the roof.
            bp.Components.Add(new BlueprintComponent
            {
                Name = "chimney", Type = "cube", Anchor = "eave", Relation = "on-top-of",
                Width = chimneyY, Height = chimneyHeight, Depth = chimneyY,
                Offset = new[] { p.Width * 0.19f, chimneyHeight / 2f - 0.1f, -p.Depth * 0.24f },
                Color = "gray"
            });

            // The cap is 0.1 m wider than the chimney on each axis and 0.08 m thick.
            bp.Components.Add(new BlueprintComponent
            {
                Name = "chimney_cap", Type = "cube", Anchor = "chimney", Relation = "on-top-of",
                Width = chimneyY + 0.1f, Height = WindowFrameOversize, Depth = chimneyY + 0.1f,
                Color = "gray"
            });
        }

        // ===== HELPERS =====

        private float[] ComputeWindowPositions(float wallWidth, int count, bool hasDoor, float doorClearance)
        {
            // Returns an empty array for zero windows, so callers add no cutouts or frames.
            if (count == 0) return Array.Empty<float>();

            float spacing;
            float[] positions = new float[count];

            // Without the door split, windows are spaced evenly with equal end gaps: width 8 and
            // count 3 give spacing 2 and positions -2, 0 and 2.
            if (!hasDoor)
            {
                spacing = wallWidth / (count + 1);
                for (int i = 0; i < count; i++)
                    positions[i] = spacing * (i + 1) - wallWidth / 2f;
            }
            else
            {
                // Split windows: half on left, half on right of center door. Each half spans from
                // the wall edge to the edge of the door clearance, with equal gaps between windows.
                // A half takes only as many windows as fit with at least a frame's oversize in
                // every gap: two at width 8, one at width 6.
                int leftCount = count / 2;
                // Odd counts put the extra window on the right before the fit cap applies.
                int rightCount = count - leftCount;

                float halfW = wallWidth / 2f;
                float clear = doorClearance / 2f;
                // Number of windows that fit in one half. For width 8: floor((4 - 0.85 - 0.08) /
                // 1.08) = 2; for width 14: 5.
                int fit = Mathf.FloorToInt((halfW - clear - WindowFrameOversize) / (WindowWidth + WindowFrameOversize));
                leftCount = Mathf.Min(leftCount, fit);
                rightCount = Mathf.Min(rightCount, fit);
                // The array is resized to the capped total, so it can be shorter than count.
                positions = new float[leftCount + rightCount];
                // For width 8 and four windows, spacing is (4 - 0.85 + 1) / 3 ≈ 1.383, giving
                // -3.117, -1.733, 1.733 and 3.117.
                float leftSpacing = (halfW - clear + WindowWidth) / (leftCount + 1);
                for (int i = 0; i < leftCount; i++)
                    positions[i] = -halfW - WindowWidth / 2f + leftSpacing * (i + 1);

                // The right half uses its own spacing because its count can differ from the left
                // when the requested count is odd.
                float rightSpacing = (halfW - clear + WindowWidth) / (rightCount + 1);
                for (int i = 0; i < rightCount; i++)
                    positions[leftCount + i] = clear - WindowWidth / 2f + rightSpacing * (i + 1);
            }

            return positions;
        }

        /// <summary>
        /// Spreads count positions evenly over the middle half of the wall depth, leaving a quarter
        /// of the depth as margin at each end.
        /// </summary>
        private float[] ComputeSideWindowPositions(float wallDepth, int count)
        {
            if (count == 0) return Array.Empty<float>();

            float[] positions = new float[count];
            float margin = wallDepth * 0.25f;
            float usableDepth = wallDepth - 2f * margin;
            // For depth 9 and two windows, usable depth is 4.5, spacing 4.5, and positions are
            // -2.25 and 2.25. With one window the spacing is 0 and it sits at startZ.
            float spacing = count > 1 ? usableDepth / (count - 1) : 0f;
            float startZ = -usableDepth / 2f;

            for (int i = 0; i < count; i++)
                positions[i] = startZ + i * spacing;

            return positions;
        }
    }
}
