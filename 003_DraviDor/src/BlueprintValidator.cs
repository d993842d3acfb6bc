/*
 * Checks a parsed Blueprint before anything is built and gathers every problem as an error or
 * warning record instead of stopping at the first one. Validate first checks the envelope, then
 * builds a case-insensitive set of anchor names from the envelope layers, "top", "base" and any
 * aliases. It walks the components in list order, checks each field against fixed word sets and
 * cross-field rules, and adds the anchor names each component and its cutouts provide once that
 * component's own anchor has been checked. A component can therefore only reference anchors set up
 * before it. Error and Warning build the records, and the final tally turns them into counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Validates a structured Blueprint: anchor chains, field values, and connectivity.
    /// Catches issues before instantiation so agents get clear error messages for self-correction.
    /// </summary>
    public static class BlueprintValidator
    {
        /// <summary>
        /// One finding, pinned to a component index and a field path such as "cutouts[2].facet" or
        /// "rotation[0].axis". The tally in Validate counts only the exact string "error" as an
        /// error and treats any other severity as a warning.
        /// </summary>
        public struct ValidationIssue
        {
            public string Severity; // "error" or "warning"
            /// <summary>
            /// Alias problems also use -1, because aliases are checked before any component.
            /// </summary>
            public int ComponentIndex; // -1 for envelope-level issues
            public string Field; // which field caused the issue
            public string Message;
            public string Suggestion; // optional fix suggestion
        }

        /// <summary>
        /// Summary returned by Validate. ErrorCount and WarningCount are counted from Issues at the
        /// end of Validate, and HasErrors is true exactly when ErrorCount is above zero.
        /// </summary>
        public struct ValidationResult
        {
            public List<ValidationIssue> Issues;
            public bool HasErrors;
            public int ErrorCount;
            public int WarningCount;
        }

        /// <summary>
        /// Relation names compare case-insensitively. Some relations carry extra rules in Validate:
        /// on-face and array-on-face need a face, and array-on-face and array-on-path need a
        /// positive count.
        /// </summary>
        private static readonly HashSet<string> ValidRelations = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "on-top-of", "flush-with", "next-to", "centered-on", "inside", "at-end-of",
            "on-face", "array-on-face", "array-on-path"
        };

        /// <summary>
        /// An unknown face is reported as an error, while an unknown position (below) is only a
        /// warning.
        /// </summary>
        private static readonly HashSet<string> ValidFaces = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "front", "back", "left", "right", "top", "bottom"
        };

        private static readonly HashSet<string> ValidPositions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "center", "left", "right", "back-left", "back-right", "front-left", "front-right"
        };

        /// <summary>
        /// Align modes are checked only when the relation is array-on-path. An align value on any
        /// other relation is not checked.
        /// </summary>
        private static readonly HashSet<string> ValidAlignModes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "follow", "fixed", "radial"
        };

        /// <summary>
        /// The check ignores case, so lower-case "x" is accepted as a valid rotation axis.
        /// </summary>
        private static readonly HashSet<string> ValidAxes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "X", "Y", "Z"
        };

        /// <summary>
        /// An unrecognised uv_mode produces a warning, never an error.
        /// </summary>
        private static readonly HashSet<string> ValidUvModes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "tile", "trim", "decal"
        };

        /// <summary>
        /// Validate a blueprint. Optionally pass a TypeResolver for prefab/component validation.
        /// </summary>
        public static ValidationResult Validate(Blueprint bp, TypeResolver typeResolver = null)
        {
            // Every check appends to this one list, so one call reports all problems at once and
            // callers can fix them in a single pass.
            var issues = new List<ValidationIssue>();

            // 1. Envelope validation
            if (bp.Envelope == null)
            {
                // With no envelope, no layer, "top" or "base" anchors get registered. Every alias
                // and every first component anchor will then also fail as unknown.
                issues.Add(Error(-1, "envelope", "Blueprint has no envelope defined",
                    "Add an envelope section with size and layers"));
            }
            else
            {
                // Only the first three entries are checked, so a size array longer than three
                // passes this step.
                if (bp.Envelope.Size == null || bp.Envelope.Size.Length < 3)
                {
                    issues.Add(Error(-1, "envelope.size", "Envelope size must have 3 values [width, height, depth]", null));
                }
                else
                {
                    for (int i = 0; i < 3; i++)
                    {
                        // Zero counts as invalid. For example, size [2, 0, 3] gives one error on
                        // field "envelope.size[1]".
                        if (bp.Envelope.Size[i] <= 0f)
                            issues.Add(Error(-1, $"envelope.size[{i}]", $"Envelope size dimension {i} must be positive, got {bp.Envelope.Size[i]}", null));
                    }
                }

                // Zero or negative layers give an error, and the anchor loop below then adds no
                // layer anchors.
                if (bp.Envelope.Layers <= 0)
                    issues.Add(Error(-1, "envelope.layers", "Envelope must have at least 1 layer", "Set layers to 1 or more"));
            }

            // Build known anchor set
            var knownAnchors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (bp.Envelope != null)
            {
                // Layers = 3 registers layer_0, layer_1 and layer_2. "top" and "base" are added
                // whatever the layer count is.
                for (int i = 0; i < bp.Envelope.Layers; i++)
                    knownAnchors.Add($"layer_{i}");
                knownAnchors.Add("top");
                knownAnchors.Add("base");
            }

            // Add aliases
            if (bp.Aliases != null)
            {
                // An alias can only point at envelope anchors or at aliases already added earlier
                // in the enumeration, because no component names exist yet. A bad alias is not
                // registered, so later references to it also fail.
                foreach (var kvp in bp.Aliases)
                {
                    if (!knownAnchors.Contains(kvp.Value))
                        issues.Add(Error(-1, "aliases", $"Alias '{kvp.Key}' points to unknown anchor '{kvp.Value}'",
                            $"Valid anchors: {string.Join(", ", knownAnchors)}"));
                    else
                        knownAnchors.Add(kvp.Key);
                }
            }

            // 2. Component validation — walk in order, track anchors as we go
            var componentNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Order matters here. Component i's anchor is checked against names registered by the
            // envelope, aliases and components 0 to i-1, and its own names are added only further
            // down in this same iteration.
            for (int i = 0; i < bp.Components.Count; i++)
            {
                var c = bp.Components[i];

                // Type check
                if (string.IsNullOrEmpty(c.Type))
                    issues.Add(Error(i, "type", "Component type is required", null));

                // Type resolution check (if resolver available)
                if (typeResolver != null && !string.IsNullOrEmpty(c.Type))
                {
                    // Type resolution only runs when a resolver is passed in, and an unresolved
                    // type is a warning, not an error.
                    var resolved = typeResolver.Resolve(c.Type);
                    if (resolved.Type == TypeResolver.ResolvedType.Unknown)
                    {
                        issues.Add(Warning(i, "type", $"Type '{c.Type}' not found as compound, primitive, or prefab",
                            "Check spelling or ensure the prefab/component exists"));
                    }
                }

                // Anchor check
                if (string.IsNullOrEmpty(c.Anchor))
                {
                    issues.Add(Error(i, "anchor", "Component must specify an anchor", null));
                }
                else if (!knownAnchors.Contains(c.Anchor))
                {
                    // The listed anchors are the ones known at this point in the walk, so the list
                    // grows as later components are reached.
                    issues.Add(Error(i, "anchor",
                        $"Anchor '{c.Anchor}' not found. Known anchors: {string.Join(", ", knownAnchors)}",
                        "Reference an envelope layer, alias, or previously defined component"));
                }

                // Relation check
                if (string.IsNullOrEmpty(c.Relation))
                {
                    // Each missing or unknown relation reports the full set of valid relation
                    // names as its suggestion.
                    issues.Add(Error(i, "relation", "Component must specify a relation",
                        $"Valid relations: {string.Join(", ", ValidRelations)}"));
                }
                else if (!ValidRelations.Contains(c.Relation))
                {
                    issues.Add(Error(i, "relation", $"Unknown relation '{c.Relation}'",
                        $"Valid relations: {string.Join(", ", ValidRelations)}"));
                }

                // Face validation
                if (!string.IsNullOrEmpty(c.Face) && !ValidFaces.Contains(c.Face))
                {
                    // An empty face is allowed here. Whether a face is required is decided by the
                    // relation check that follows.
                    issues.Add(Error(i, "face", $"Unknown face '{c.Face}'",
                        $"Valid faces: {string.Join(", ", ValidFaces)}"));
                }

                // on-face requires face
                if (string.Equals(c.Relation, "on-face", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(c.Relation, "array-on-face", StringComparison.OrdinalIgnoreCase))
                {
                    // Applies to both on-face and array-on-face, compared without regard to case.
                    if (string.IsNullOrEmpty(c.Face))
                        issues.Add(Error(i, "face", $"Relation '{c.Relation}' requires a face", "Specify face: front, back, left, right, top, or bottom"));
                }

                // Position validation
                if (!string.IsNullOrEmpty(c.Position) && !ValidPositions.Contains(c.Position))
                {
                    // Positions outside the set are only warned about, so building can still go
                    // ahead.
                    issues.Add(Warning(i, "position", $"Unknown position '{c.Position}'",
                        $"Valid positions: {string.Join(", ", ValidPositions)}"));
                }

                // array-on-face requires count > 0
                if (string.Equals(c.Relation, "array-on-face", StringComparison.OrdinalIgnoreCase) && c.Count <= 0)
                    issues.Add(Error(i, "count", "array-on-face requires count > 0", "Specify count: N"));

                // Spline/path validation
                if (!string.IsNullOrEmpty(c.Spline) && c.Path != null && c.Path.Count > 0)
                    issues.Add(Warning(i, "spline", "Both 'spline' and 'path' specified — 'spline' takes precedence",
                        "Remove 'path' when using 'spline'"));

                // Array-along-path needs three things: a positive count, some path source, and
                // (optionally) a valid align mode.
                if (string.Equals(c.Relation, "array-on-path", StringComparison.OrdinalIgnoreCase))
                {
                    if (c.Count <= 0)
                        issues.Add(Error(i, "count", "array-on-path requires count > 0", "Specify count: N"));

                    // A spline reference on its own is enough. Without one, the path needs at
                    // least two points; a single point fails.
                    if ((c.Path == null || c.Path.Count < 2) && string.IsNullOrEmpty(c.Spline))
                        issues.Add(Error(i, "path", "array-on-path requires a path with at least 2 points or a spline reference",
                            "Add path: [[x,y,z], ...] or spline: \"name\""));

                    if (!string.IsNullOrEmpty(c.Align) && !ValidAlignModes.Contains(c.Align))
                    {
                        // Unknown align modes are errors only inside array-on-path; see the word
                        // set above.
                        issues.Add(Error(i, "align", $"Unknown align mode '{c.Align}'",
                            $"Valid modes: {string.Join(", ", ValidAlignModes)}"));
                    }
                }

                // Angle validation
                if (c.Angle != 0f)
                {
                    // An angle of 0 skips all angle checks and means a full sweep. A value of
                    // exactly 360 passes both range checks with no warning.
                    if (c.Angle < 0f || c.Angle > 360f)
                        issues.Add(Warning(i, "angle", $"angle {c.Angle} outside 0-360 range", "Use degrees between 0 (full) and 360"));

                    // Warn if angle set on non-partial-capable types
                    if (c.Angle > 0f && c.Angle < 360f)
                    {
                        // The type comparison ignores case, so "Torus" with angle 180 produces no
                        // warning. A null type becomes the empty string and is warned about.
                        string typeLower = c.Type != null ? c.Type.ToLowerInvariant() : "";
                        bool partialCapable = typeLower == "torus" || typeLower == "tube" || typeLower == "lathe";
                        if (!partialCapable)
                            issues.Add(Warning(i, "angle", $"angle has no effect on type '{c.Type}'",
                                "Only torus, tube, and lathe support partial angles"));
                    }
                }

                // Arch shape validation
                if (!string.IsNullOrEmpty(c.ArchShape))
                {
                    // arch_shape set on any type other than arch is only a warning, and the shape
                    // value itself is then not checked.
                    if (!string.Equals(c.Type, "arch", StringComparison.OrdinalIgnoreCase))
                        issues.Add(Warning(i, "arch_shape", $"arch_shape has no effect on type '{c.Type}'",
                            "Only arch supports arch_shape"));
                    else
                    {
                        string shapeLower = c.ArchShape.ToLowerInvariant();
                        if (shapeLower != "semicircular" && shapeLower != "segmental" && shapeLower != "pointed" && shapeLower != "gothic")
                            issues.Add(Error(i, "arch_shape", $"Unknown arch_shape '{c.ArchShape}'",
                                "Valid: semicircular, segmental, pointed"));
                    }
                }

                // Profile points validation
                if (c.ProfilePoints != null && c.ProfilePoints.Count > 0)
                {
                    // Profile rules depend on type: lathe needs at least two points and sweep
                    // needs at least three. Range checks run only when the count is large enough.
                    bool isLathe = string.Equals(c.Type, "lathe", StringComparison.OrdinalIgnoreCase);
                    bool isSweep = string.Equals(c.Type, "sweep", StringComparison.OrdinalIgnoreCase);

                    if (!isLathe && !isSweep)
                    {
                        issues.Add(Warning(i, "profile_points", $"profile_points has no effect on type '{c.Type}'",
                            "Only sweep and lathe use custom profiles"));
                    }
                    else if (isLathe && c.ProfilePoints.Count < 2)
                    {
                        // Too few points is an error, and the range loop below is skipped for this
                        // component.
                        issues.Add(Error(i, "profile_points", "Lathe profile requires at least 2 points",
                            "Provide [[r, y], ...] with r 0-0.5, y -0.5-0.5, ordered bottom to top"));
                    }
                    else if (isSweep && c.ProfilePoints.Count < 3)
                    {
                        issues.Add(Error(i, "profile_points", "Sweep profile requires at least 3 points (closed cross-section)",
                            "Provide [[x, y], ...] in \u00b10.5 space"));
                    }
                    else
                    {
                        // Validate point ranges
                        foreach (var pt in c.ProfilePoints)
                        {
                            // Each point is read as [first, second]. Lathe points need a radius
                            // from 0 to 0.5 and a height from -0.5 to 0.5.
                            if (isLathe && (pt[0] < 0f || pt[0] > 0.5f || pt[1] < -0.5f || pt[1] > 0.5f))
                            {
                                issues.Add(Warning(i, "profile_points", $"Lathe profile point [{pt[0]}, {pt[1]}] outside normalized range (r 0-0.5, y -0.5-0.5)",
                                    "Points outside the range distort width/height scaling"));
                                // Only the first point out of range is reported, so one bad
                                // profile yields at most one warning.
                                break;
                            }
                            // Sweep points must lie inside the square from -0.5 to 0.5 on both
                            // axes. For example, [0.6, 0] triggers the warning.
                            if (isSweep && (pt[0] < -0.5f || pt[0] > 0.5f || pt[1] < -0.5f || pt[1] > 0.5f))
                            {
                                issues.Add(Warning(i, "profile_points", $"Sweep profile point [{pt[0]}, {pt[1]}] outside \u00b10.5 space",
                                    "Points outside the range distort width/height scaling"));
                                break;
                            }
                        }
                    }
                }

                // Rotation axis validation
                if (c.Rotations != null)
                {
                    for (int rj = 0; rj < c.Rotations.Count; rj++)
                    {
                        // Each bad rotation entry gets its own error, indexed by its position in
                        // the list.
                        if (!ValidAxes.Contains(c.Rotations[rj].Axis))
                        {
                            issues.Add(Error(i, $"rotation[{rj}].axis", $"Unknown rotation axis '{c.Rotations[rj].Axis}'",
                                "Valid axes: X, Y, Z"));
                        }
                    }
                }

                // Scale validation
                if (c.Scale != null && !c.Scale.IsUniform)
                {
                    // Only non-uniform scales are checked here. A uniform scale value is not
                    // checked for sign.
                    if (c.Scale.X <= 0f || c.Scale.Y <= 0f || c.Scale.Z <= 0f)
                        issues.Add(Warning(i, "scale", "Scale values should be positive", null));
                }

                // UV mode validation
                if (!string.IsNullOrEmpty(c.UvMode))
                {
                    // An unknown uv_mode and a missing texture are independent warnings, so one
                    // component can get both.
                    if (!ValidUvModes.Contains(c.UvMode))
                        issues.Add(Warning(i, "uv_mode", $"Unknown uv_mode '{c.UvMode}'",
                            $"Valid modes: {string.Join(", ", ValidUvModes)}"));

                    if (string.IsNullOrEmpty(c.Texture))
                        issues.Add(Warning(i, "uv_mode", "uv_mode is set but no texture specified — uv_mode only affects textured objects",
                            "Add a texture or remove uv_mode"));
                }

                // Determine component name for anchor registration
                string compName = c.Name;
                // Unnamed components get Type_index, for example "cube_4". A null type gives "_4".
                if (string.IsNullOrEmpty(compName))
                    compName = $"{c.Type}_{i}";

                // Duplicate name check
                if (componentNames.Contains(compName))
                    issues.Add(Warning(i, "name", $"Duplicate component name '{compName}'",
                        "Use unique names to avoid anchor reference ambiguity"));
                // Duplicate names are only warned about and still registered, so the name stays
                // usable as an anchor.
                componentNames.Add(compName);

                // Register what this component provides as an anchor
                // If repeat is specified, register each copy so downstream can reference them
                if (c.Repeat != null && c.Repeat.Count > 0)
                {
                    for (int ri = 0; ri < c.Repeat.Count; ri++)
                    {
                        // With repeat, only the copy names are registered and not the base name.
                        // An unnamed copy at index 1 of "pillar" becomes "pillar_1".
                        string copyName = c.Repeat[ri].Name ?? $"{compName}_{ri}";
                        knownAnchors.Add(copyName);
                    }
                }
                else if (string.Equals(c.Relation, "array-on-face", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(c.Relation, "array-on-path", StringComparison.OrdinalIgnoreCase))
                {
                    // Array relations register one name per element, not the base name. For
                    // example, "post" with count 3 gives post_0, post_1 and post_2, and a count of
                    // 0 or less registers nothing.
                    for (int ai = 0; ai < c.Count; ai++)
                        knownAnchors.Add($"{compName}_{ai}");
                }
                else
                {
                    // Single components register their own name, so later components can anchor to
                    // it.
                    knownAnchors.Add(compName);
                }

                // Cutout validation
                if (c.Cutouts != null && c.Cutouts.Count > 0 && !string.IsNullOrEmpty(c.Type))
                {
                    // These types get a warning that their cutouts are ignored. The cutout anchor
                    // loop further down still runs for them.
                    string cutTypeLower = c.Type.ToLowerInvariant();
                    if (cutTypeLower == "tetrahedron" || cutTypeLower == "arch" || cutTypeLower == "cone" ||
                        cutTypeLower == "truncated_pyramid" || cutTypeLower == "half_cylinder" ||
                        cutTypeLower == "l_shape" || cutTypeLower == "torus" ||
                        cutTypeLower == "dome" || cutTypeLower == "pitched_roof" || cutTypeLower == "rounded_cube" ||
                        cutTypeLower == "flanged_cylinder")
                    {
                        issues.Add(Warning(i, "cutouts", $"Cutouts are not supported on '{c.Type}' and will be ignored",
                            "Remove cutouts or use a cube, wedge, or ngon_prism instead"));
                    }

                    if (cutTypeLower == "ngon_prism")
                    {
                        // Zero or negative sides fall back to a hexagon of 6 sides for the facet
                        // checks.
                        int sides = c.Sides > 0 ? c.Sides : 6;
                        if (c.Width > 0f && c.Depth > 0f && Mathf.Abs(c.Width - c.Depth) > 0.001f)
                        {
                            issues.Add(Warning(i, "depth",
                                $"ngon_prism with cutouts uses a circular footprint — min(width, depth) becomes the diameter",
                                "Set width == depth for predictable facet placement"));
                        }

                        // A missing or non-positive width or depth counts as 1, and the smaller of
                        // the two becomes the footprint diameter.
                        float diameter = Mathf.Min(c.Width > 0f ? c.Width : 1f, c.Depth > 0f ? c.Depth : 1f);
                        // Facet width is the chord of one side: 2 × radius × sin(π / sides). For
                        // example, diameter 2 with 6 sides gives 2 × 1 × 0.5 = 1.
                        float facetWidth = 2f * (diameter * 0.5f) * Mathf.Sin(Mathf.PI / sides);
                        for (int ci = 0; ci < c.Cutouts.Count; ci++)
                        {
                            var cut = c.Cutouts[ci];
                            // Only the upper bound is checked here. Facets at index sides or above
                            // are errors, so with 6 sides, facet 6 fails.
                            if (cut.Facet >= sides)
                            {
                                issues.Add(Error(i, $"cutouts[{ci}].facet",
                                    $"facet {cut.Facet} out of range for {sides} sides (0-{sides - 1})",
                                    null));
                            }
                            // The cutout's half-extent from the facet centre must fit in half the
                            // facet width. With facet width 1, x = 0.3 and width 0.6 give 0.3 +
                            // 0.3 = 0.6 > 0.5, so a warning is raised.
                            if (Mathf.Abs(cut.X) + cut.Width * 0.5f > facetWidth * 0.5f)
                            {
                                issues.Add(Warning(i, $"cutouts[{ci}]",
                                    $"Cutout extends beyond its facet (facet width ≈ {facetWidth:F2})",
                                    "Reduce width or x, increase sides/diameter"));
                            }
                        }
                    }
                    else
                    {
                        for (int ci = 0; ci < c.Cutouts.Count; ci++)
                        {
                            // A facet of 0 or more on a type other than ngon_prism is warned
                            // about. Negative facet values pass without a warning.
                            if (c.Cutouts[ci].Facet >= 0)
                            {
                                issues.Add(Warning(i, $"cutouts[{ci}].facet",
                                    "facet only applies to ngon_prism cutouts",
                                    null));
                            }
                        }
                    }
                }

                // Cutout validation and array expansion
                if (c.Cutouts != null)
                {
                    // This second loop runs for every type, including ones whose cutouts were
                    // flagged as ignored, and also when Type is empty.
                    for (int ci = 0; ci < c.Cutouts.Count; ci++)
                    {
                        var cut = c.Cutouts[ci];
                        // A count above zero marks an array cutout. Any other cutout is treated as
                        // a single cutout.
                        if (cut.Count > 0)
                        {
                            // Array cutout
                            if (cut.Width <= 0f)
                                issues.Add(Error(i, $"cutouts[{ci}].width", "Array cutout requires width > 0", null));
                            if (string.IsNullOrEmpty(cut.NamePrefix) && string.IsNullOrEmpty(cut.Name))
                                issues.Add(Warning(i, $"cutouts[{ci}]", "Array cutout has no name_prefix — generated anchors will not be addressable",
                                    "Add name_prefix to reference cutouts as anchors"));
                            // Any non-zero x is flagged, since array positions are computed
                            // automatically.
                            if (cut.X != 0f)
                                issues.Add(Warning(i, $"cutouts[{ci}].x", "x is ignored on array cutouts (positions are auto-computed)",
                                    "Remove x or use individual cutouts"));
                            if (!string.IsNullOrEmpty(cut.Name) && !string.IsNullOrEmpty(cut.NamePrefix))
                                issues.Add(Warning(i, $"cutouts[{ci}]", "Both name and name_prefix set — name_prefix takes precedence for array expansion",
                                    null));

                            // Register expanded cutout anchor names
                            string prefix = cut.NamePrefix ?? cut.Name ?? "cutout";
                            // The prefix is chosen in this order: name_prefix, then name, then
                            // "cutout". For example, prefix "win" with count 2 registers win_0 and
                            // win_1, after the component's own anchors.
                            for (int ai = 0; ai < cut.Count; ai++)
                                knownAnchors.Add($"{prefix}_{ai}");
                        }
                        else if (!string.IsNullOrEmpty(cut.Name))
                        {
                            // A single named cutout registers its name. Unnamed single cutouts add
                            // no anchor.
                            knownAnchors.Add(cut.Name);
                        }
                    }
                }

                // Surface overlay validation
                if (c.Surface != null)
                {
                    // This comparison is exact and case-sensitive, unlike most other type checks
                    // in this method.
                    if (c.Type != "cube" && c.Type != "wedge")
                    {
                        issues.Add(Warning(i, "surface", $"Surface overlay only supported on 'cube' or 'wedge' type, got '{c.Type}'",
                            "Use cube or wedge for walls with surface overlay"));
                    }
                    // The error fires only when both tile_height and tile_width are zero or less.
                    // Either one being positive is enough.
                    if (c.Surface.TileHeight <= 0f && c.Surface.TileWidth <= 0f)
                    {
                        issues.Add(Error(i, "surface.tile_height", "Surface requires tile_height > 0 (or tile_width for vertical patterns)", null));
                    }
                    if (c.Surface.Protrusion <= 0f)
                    {
                        issues.Add(Warning(i, "surface.protrusion", "Surface protrusion should be > 0 for visible tiles",
                            "Set protrusion to 0.02-0.05"));
                    }
                }

                // Wall block validation
                if (c.Wall != null)
                {
                    // A wall on any type other than cube is an error. The remaining wall checks
                    // still run after it.
                    if (!string.Equals(c.Type, "cube", StringComparison.OrdinalIgnoreCase))
                        issues.Add(Error(i, "wall", $"Wall block only supported on 'cube' type, got '{c.Type}'",
                            "Use type: cube for stone walls"));

                    if (c.Wall.StoneWidthMin <= 0f)
                        issues.Add(Error(i, "wall.stone_width_min", "stone_width_min must be positive", null));
                    if (c.Wall.StoneWidthMax <= 0f)
                        issues.Add(Error(i, "wall.stone_width_max", "stone_width_max must be positive", null));
                    // Min above max is an error. Equal values are allowed.
                    if (c.Wall.StoneWidthMin > c.Wall.StoneWidthMax)
                        issues.Add(Error(i, "wall.stone_width_min", "stone_width_min must be <= stone_width_max", null));
                    if (c.Wall.VerticalGapMin > c.Wall.VerticalGapMax)
                        issues.Add(Error(i, "wall.vertical_gap_min", "vertical_gap_min must be <= vertical_gap_max", null));

                    // Setting wall together with surface or with cutouts is reported only as a
                    // warning.
                    if (c.Surface != null)
                        issues.Add(Warning(i, "wall", "wall and surface are mutually exclusive — wall takes precedence",
                            "Remove surface block when using wall"));
                    if (c.Cutouts != null && c.Cutouts.Count > 0)
                        issues.Add(Warning(i, "wall", "wall and cutouts are mutually exclusive — wall takes precedence",
                            "Remove cutouts when using wall"));

                    if (c.Wall.Cap != null)
                    {
                        // Cap height and width must be strictly positive, while an overhang of
                        // zero is accepted.
                        if (c.Wall.Cap.Height <= 0f)
                            issues.Add(Error(i, "wall.cap.height", "cap height must be positive", null));
                        if (c.Wall.Cap.Width <= 0f)
                            issues.Add(Error(i, "wall.cap.width", "cap width must be positive", null));
                        if (c.Wall.Cap.Overhang < 0f)
                            issues.Add(Warning(i, "wall.cap.overhang", "cap overhang should not be negative", null));
                    }

                    // Wall + path: path provides length, cube height provides height
                    // width is overridden by path arc length, so warn if both are specified
                    if ((c.Path != null && c.Path.Count >= 2 || !string.IsNullOrEmpty(c.Spline)) && c.Width > 0f)
                    {
                        issues.Add(Warning(i, "width", "width is ignored for wall + path — wall width is derived from path arc length",
                            "Remove width when using wall with path"));
                    }
                }

                // Margin validation — warn if margin used without implicit AABB reference
                if (c.Margin > 0f && c.Width > 0f && c.Height > 0f)
                {
                    // Margin is flagged only when both width and height are positive. If either
                    // one is missing, margin is not flagged.
                    issues.Add(Warning(i, "margin", "margin is ignored when width and height are both specified",
                        "Remove explicit width/height to use margin-based sizing"));
                }
            }

            // Count issues
            int errors = 0, warnings = 0;
            // Counts are taken once, after all checks, so they always match the Issues list that
            // is returned.
            foreach (var issue in issues)
            {
                if (issue.Severity == "error") errors++;
                else warnings++;
            }

            return new ValidationResult
            {
                Issues = issues,
                HasErrors = errors > 0,
                ErrorCount = errors,
                WarningCount = warnings
            };
        }

        /// <summary>
        /// Builds an "error" record. The severity string must match the exact value the tally in
        /// Validate checks for.
        /// </summary>
        private static ValidationIssue Error(int index, string field, string message, string suggestion)
        {
            return new ValidationIssue
            {
                Severity = "error",
                ComponentIndex = index,
                Field = field,
                Message = message,
                Suggestion = suggestion
            };
        }

        /// <summary>
        /// Builds a "warning" record. Warnings never set HasErrors.
        /// </summary>
        private static ValidationIssue Warning(int index, string field, string message, string suggestion)
        {
            return new ValidationIssue
            {
                Severity = "warning",
                ComponentIndex = index,
                Field = field,
                Message = message,
                Suggestion = suggestion
            };
        }
    }
}
