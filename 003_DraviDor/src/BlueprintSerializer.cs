/*
 * Converts a Blueprint object graph into text in two forms: an indented YAML document built line
 * by line, and a JSON string built from nested dictionaries and lists. ToYaml makes one
 * top-to-bottom pass over the blueprint into a single StringBuilder, writing the header scalars,
 * then the envelope, aliases, each component with its nested cutout, repeat, surface and wall
 * blocks, and finally the changelog. ToJson builds a root dictionary, hands each component to
 * ComponentToDict, and uses FloatArrayToList to turn float arrays into lists of doubles before
 * passing the whole tree to Json.Serialize. Both paths skip most fields that hold an empty string,
 * null, or a zero or negative number, so the output shows only values that were set. The two forms
 * do not carry exactly the same keys, so a change to one writer does not reach the other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DraviDor
{
    /// <summary>
    /// Serializes Blueprint objects to .spatial YAML format or JSON format.
    /// </summary>
    public static class BlueprintSerializer
    {
        /// <summary>
        /// Builds the YAML by hand with string interpolation instead of a YAML library, so
        /// indentation is the only structure: two spaces for top-level block members, four for
        /// component keys, six for nested entries. String values are written exactly as stored,
        /// with no quoting or escaping. Numbers go through F, so they never depend on the machine's
        /// locale.
        /// </summary>
        public static string ToYaml(Blueprint bp)
        {
            // One builder collects the whole document. AppendLine ends each line with
            // Environment.NewLine, so line endings follow the platform the code runs on.
            var sb = new StringBuilder();

            // Name and version are always written, even when empty. A null value interpolates as
            // an empty string and gives a bare "name: " line.
            sb.AppendLine($"name: {bp.Name}");
            sb.AppendLine($"version: {bp.Version}");
            // Optional header keys appear only when they hold text. An empty string and null are
            // both treated as unset.
            if (!string.IsNullOrEmpty(bp.Stylesheet))
                sb.AppendLine($"stylesheet: {bp.Stylesheet}");
            if (!string.IsNullOrEmpty(bp.ComponentsLibrary))
                sb.AppendLine($"components_library: {bp.ComponentsLibrary}");

            // Each top-level section is preceded by a blank line so the sections stand apart.
            sb.AppendLine();
            // The envelope header is written even when Envelope is null, which leaves the key with
            // no members beneath it.
            sb.AppendLine("envelope:");

            if (bp.Envelope != null)
            {
                var env = bp.Envelope;
                // Size is written only when it has at least three entries, and only the first
                // three are used. For example, {4, 3.5, 2} becomes "  size: [4, 3.5, 2]".
                if (env.Size != null && env.Size.Length >= 3)
                    sb.AppendLine($"  size: [{F(env.Size[0])}, {F(env.Size[1])}, {F(env.Size[2])}]");
                // "+Z" is treated as the default facing and is left out. Any other non-empty
                // value, such as "-X", is written. ToJson does the opposite and always writes
                // forward, using "+Z" when the value is null.
                if (!string.IsNullOrEmpty(env.Forward) && env.Forward != "+Z")
                    sb.AppendLine($"  forward: {env.Forward}");
                // Layers is always written, including zero, while layer height appears only when
                // it is positive.
                sb.AppendLine($"  layers: {env.Layers}");
                if (env.LayerHeight > 0f)
                    sb.AppendLine($"  layer_height: {F(env.LayerHeight)}");
            }

            // Aliases become one "key: value" line each, in the dictionary's enumeration order.
            // The section is skipped entirely when the dictionary is null or empty.
            if (bp.Aliases != null && bp.Aliases.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("aliases:");
                foreach (var kvp in bp.Aliases)
                    sb.AppendLine($"  {kvp.Key}: {kvp.Value}");
            }

            if (bp.Components != null && bp.Components.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("components:");

                foreach (var comp in bp.Components)
                {
                    // Type opens each YAML list item. Every later key for the same component is
                    // indented four spaces so it lines up under "type" within the same map.
                    sb.AppendLine($"  - type: {comp.Type}");

                    if (!string.IsNullOrEmpty(comp.Name))
                        sb.AppendLine($"    name: {comp.Name}");
                    if (!string.IsNullOrEmpty(comp.Anchor))
                        sb.AppendLine($"    anchor: {comp.Anchor}");
                    if (!string.IsNullOrEmpty(comp.Face))
                        sb.AppendLine($"    face: {comp.Face}");
                    if (!string.IsNullOrEmpty(comp.Relation))
                        sb.AppendLine($"    relation: {comp.Relation}");
                    if (!string.IsNullOrEmpty(comp.Position))
                        sb.AppendLine($"    position: {comp.Position}");
                    if (!string.IsNullOrEmpty(comp.Color))
                        sb.AppendLine($"    color: {comp.Color}");
                    // Dimensions are written only when greater than zero, so a zero or negative
                    // width reads back the same as one that was never set.
                    if (comp.Width > 0f)
                        sb.AppendLine($"    width: {F(comp.Width)}");
                    if (comp.Height > 0f)
                        sb.AppendLine($"    height: {F(comp.Height)}");
                    if (comp.Depth > 0f)
                        sb.AppendLine($"    depth: {F(comp.Depth)}");
                    if (comp.Margin > 0f)
                        sb.AppendLine($"    margin: {F(comp.Margin)}");
                    if (comp.Gap > 0f)
                        sb.AppendLine($"    gap: {F(comp.Gap)}");

                    // Repetition & Rotation
                    if (comp.Count > 0)
                        sb.AppendLine($"    count: {comp.Count}");
                    if (!string.IsNullOrEmpty(comp.Spacing))
                        sb.AppendLine($"    spacing: {comp.Spacing}");
                    // Offset is skipped when it has fewer than three entries or when all three are
                    // zero. For example, [0, 1.5, 0] is written as "offset: [0, 1.5, 0]", while
                    // [0, 0, 0] is omitted.
                    if (comp.Offset != null && comp.Offset.Length >= 3 &&
                        (comp.Offset[0] != 0f || comp.Offset[1] != 0f || comp.Offset[2] != 0f))
                        sb.AppendLine($"    offset: [{F(comp.Offset[0])}, {F(comp.Offset[1])}, {F(comp.Offset[2])}]");
                    if (comp.Rotations != null && comp.Rotations.Count > 0)
                    {
                        // A single rotation about Y is shortened to a bare number: Axis "Y" with
                        // Degrees 90 gives "rotation: 90". A single rotation about any other axis
                        // becomes an inline map such as "{axis: X, degrees: 45}". The doubled
                        // braces in the string produce literal braces.
                        if (comp.Rotations.Count == 1)
                        {
                            var r = comp.Rotations[0];
                            if (r.Axis == "Y")
                                sb.AppendLine($"    rotation: {F(r.Degrees)}");
                            else
                                sb.AppendLine($"    rotation: {{axis: {r.Axis}, degrees: {F(r.Degrees)}}}");
                        }
                        else
                        {
                            // Two or more rotations are written as an inline list of maps in their
                            // stored order, each one spelled out with axis and degrees, even when
                            // the axis is Y.
                            var parts = new List<string>();
                            foreach (var r in comp.Rotations)
                                parts.Add($"{{axis: {r.Axis}, degrees: {F(r.Degrees)}}}");
                            sb.AppendLine($"    rotation: [{string.Join(", ", parts)}]");
                        }
                    }
                    if (comp.Scale != null)
                    {
                        // A uniform scale is written as one number. Otherwise an inline map with
                        // the upper-case keys X, Y and Z is written.
                        if (comp.Scale.IsUniform)
                            sb.AppendLine($"    scale: {F(comp.Scale.Uniform)}");
                        else
                            sb.AppendLine($"    scale: {{X: {F(comp.Scale.X)}, Y: {F(comp.Scale.Y)}, Z: {F(comp.Scale.Z)}}}");
                    }

                    // Texture & UV
                    if (!string.IsNullOrEmpty(comp.Texture))
                        sb.AppendLine($"    texture: {comp.Texture}");
                    if (comp.TextureScale > 0f)
                        sb.AppendLine($"    texture_scale: {F(comp.TextureScale)}");
                    // "tile" is the UV mode left out as the default. Any other non-empty mode is
                    // written.
                    if (!string.IsNullOrEmpty(comp.UvMode) && comp.UvMode != "tile")
                        sb.AppendLine($"    uv_mode: {comp.UvMode}");

                    // Surface detail
                    if (comp.Chips > 0)
                        sb.AppendLine($"    chips: {comp.Chips}");
                    if (comp.ChipSize > 0f)
                        sb.AppendLine($"    chip_size: {F(comp.ChipSize)}");
                    if (comp.EdgeChips > 0f)
                        sb.AppendLine($"    edge_chips: {F(comp.EdgeChips)}");
                    if (!string.IsNullOrEmpty(comp.Edge))
                        sb.AppendLine($"    edge: {comp.Edge}");

                    // Shape params
                    if (comp.Segments > 0)
                        sb.AppendLine($"    segments: {comp.Segments}");
                    if (comp.Taper > 0f)
                        sb.AppendLine($"    taper: {F(comp.Taper)}");
                    if (comp.Pitch > 0f)
                        sb.AppendLine($"    pitch: {F(comp.Pitch)}");
                    if (comp.Sides > 0)
                        sb.AppendLine($"    sides: {comp.Sides}");
                    if (comp.Thickness > 0f)
                        sb.AppendLine($"    thickness: {F(comp.Thickness)}");
                    if (comp.Angle > 0f)
                        sb.AppendLine($"    angle: {F(comp.Angle)}");
                    if (!string.IsNullOrEmpty(comp.ArchShape))
                        sb.AppendLine($"    arch_shape: {comp.ArchShape}");

                    // Cutouts
                    if (comp.Cutouts != null && comp.Cutouts.Count > 0)
                    {
                        sb.AppendLine("    cutouts:");
                        foreach (var cutout in comp.Cutouts)
                        {
                            // A cutout with a positive count and a name prefix is written in grid
                            // form. Every other cutout uses the explicit x/y form. Each cutout
                            // sits on a single line built from several Append calls and ended at
                            // the AppendLine below.
                            if (cutout.Count > 0 && !string.IsNullOrEmpty(cutout.NamePrefix))
                            {
                                // Grid cutout format
                                sb.Append($"      - name_prefix: {cutout.NamePrefix}, count: {cutout.Count}, width: {F(cutout.Width)}, height: {F(cutout.Height)}");
                                // In grid form, y appears only when it is non-zero, and x is never
                                // written. The explicit form always writes both x and y, even when
                                // they are zero.
                                if (cutout.Y != 0f)
                                    sb.Append($", y: {F(cutout.Y)}");
                                if (!string.IsNullOrEmpty(cutout.Spacing))
                                    sb.Append($", spacing: {cutout.Spacing}");
                                // "rect" is the default shape and is not written. Segments appear
                                // only when they are positive.
                                if (!string.IsNullOrEmpty(cutout.Shape) && cutout.Shape != "rect")
                                    sb.Append($", shape: {cutout.Shape}");
                                if (cutout.Segments > 0)
                                    sb.Append($", segments: {cutout.Segments}");
                            }
                            else
                            {
                                sb.Append($"      - x: {F(cutout.X)}, y: {F(cutout.Y)}, width: {F(cutout.Width)}, height: {F(cutout.Height)}");
                                if (!string.IsNullOrEmpty(cutout.Name))
                                    sb.Append($", name: {cutout.Name}");
                                if (!string.IsNullOrEmpty(cutout.Shape) && cutout.Shape != "rect")
                                    sb.Append($", shape: {cutout.Shape}");
                                if (cutout.Segments > 0)
                                    sb.Append($", segments: {cutout.Segments}");
                                // Facet is written when it is zero or above, so a negative value
                                // means unset. The grid branch never writes facet to YAML, while
                                // ToJson writes it for both forms.
                                if (cutout.Facet >= 0)
                                    sb.Append($", facet: {cutout.Facet}");
                            }
                            // Ends the single line that the Append calls above built for this
                            // cutout.
                            sb.AppendLine();
                        }
                    }

                    // Repeat entries, one inline line each
                    if (comp.Repeat != null && comp.Repeat.Count > 0)
                    {
                        sb.AppendLine("    repeat:");
                        foreach (var rep in comp.Repeat)
                        {
                            // Each repeat entry collects only its set fields and joins them into
                            // one inline map. An entry with nothing set is written as "- {}" so
                            // the list item still parses as an empty map.
                            var parts = new List<string>();
                            if (!string.IsNullOrEmpty(rep.Name)) parts.Add($"name: {rep.Name}");
                            // The repeat offset needs at least three entries and is written even
                            // when they are all zero, unlike the component offset above. ToJson
                            // writes any non-null repeat offset, whatever its length.
                            if (rep.Offset != null && rep.Offset.Length >= 3) parts.Add($"offset: [{F(rep.Offset[0])}, {F(rep.Offset[1])}, {F(rep.Offset[2])}]");
                            if (!string.IsNullOrEmpty(rep.Color)) parts.Add($"color: {rep.Color}");
                            if (!string.IsNullOrEmpty(rep.Texture)) parts.Add($"texture: {rep.Texture}");
                            sb.AppendLine(parts.Count > 0 ? $"      - {string.Join(", ", parts)}" : "      - {}");
                        }
                    }

                    // Surface
                    if (comp.Surface != null)
                    {
                        sb.AppendLine("    surface:");
                        // Pattern, gap and protrusion are always written for a surface, whatever
                        // their values, and the remaining keys appear only when set. Tile height
                        // is also optional here, although ToJson always writes it.
                        sb.AppendLine($"      pattern: {comp.Surface.Pattern}");
                        if (!string.IsNullOrEmpty(comp.Surface.Face))
                            sb.AppendLine($"      face: {comp.Surface.Face}");
                        if (comp.Surface.TileWidth > 0f)
                            sb.AppendLine($"      tile_width: {F(comp.Surface.TileWidth)}");
                        if (comp.Surface.TileHeight > 0f)
                            sb.AppendLine($"      tile_height: {F(comp.Surface.TileHeight)}");
                        sb.AppendLine($"      gap: {F(comp.Surface.Gap)}");
                        if (comp.Surface.Overlap > 0f)
                            sb.AppendLine($"      overlap: {F(comp.Surface.Overlap)}");
                        sb.AppendLine($"      protrusion: {F(comp.Surface.Protrusion)}");
                        if (comp.Surface.Margin > 0f)
                            sb.AppendLine($"      margin: {F(comp.Surface.Margin)}");
                        // Grid origin uses a non-zero test rather than a positive one, so negative
                        // origins are kept.
                        if (comp.Surface.GridOrigin != 0f)
                            sb.AppendLine($"      grid_origin: {F(comp.Surface.GridOrigin)}");
                        if (comp.Surface.Stagger > 0f)
                            sb.AppendLine($"      stagger: {F(comp.Surface.Stagger)}");
                        if (!string.IsNullOrEmpty(comp.Surface.Color))
                            sb.AppendLine($"      color: {comp.Surface.Color}");
                        // Texture names are joined with ", " inside brackets to form an inline
                        // YAML list, with no quoting.
                        if (comp.Surface.Textures != null && comp.Surface.Textures.Length > 0)
                            sb.AppendLine($"      textures: [{string.Join(", ", comp.Surface.Textures)}]");
                        if (comp.Surface.TextureScaleMin > 0f)
                            sb.AppendLine($"      texture_scale_min: {F(comp.Surface.TextureScaleMin)}");
                        if (comp.Surface.TextureScaleMax > 0f)
                            sb.AppendLine($"      texture_scale_max: {F(comp.Surface.TextureScaleMax)}");
                        // Zero is treated as "no seed", so a seed of exactly 0 is never written.
                        if (comp.Surface.Seed != 0)
                            sb.AppendLine($"      seed: {comp.Surface.Seed}");
                        if (comp.Surface.Chips > 0)
                            sb.AppendLine($"      chips: {comp.Surface.Chips}");
                        if (comp.Surface.ChipSize > 0f)
                            sb.AppendLine($"      chip_size: {F(comp.Surface.ChipSize)}");
                        if (comp.Surface.EdgeChips > 0f)
                            sb.AppendLine($"      edge_chips: {F(comp.Surface.EdgeChips)}");
                    }

                    // Wall
                    if (comp.Wall != null)
                    {
                        // Stone width range, gap and vertical gap range are always written for a
                        // wall. The other wall keys depend on being positive, non-zero or
                        // non-empty.
                        sb.AppendLine("    wall:");
                        var w = comp.Wall;
                        sb.AppendLine($"      stone_width_min: {F(w.StoneWidthMin)}");
                        sb.AppendLine($"      stone_width_max: {F(w.StoneWidthMax)}");
                        if (w.StoneDepth > 0f)
                            sb.AppendLine($"      stone_depth: {F(w.StoneDepth)}");
                        if (w.RowCount > 0)
                            sb.AppendLine($"      row_count: {w.RowCount}");
                        sb.AppendLine($"      gap: {F(w.Gap)}");
                        sb.AppendLine($"      vertical_gap_min: {F(w.VerticalGapMin)}");
                        sb.AppendLine($"      vertical_gap_max: {F(w.VerticalGapMax)}");
                        if (w.Stagger > 0f)
                            sb.AppendLine($"      stagger: {F(w.Stagger)}");
                        if (w.Chips > 0)
                            sb.AppendLine($"      chips: {w.Chips}");
                        if (w.ChipSize > 0f)
                            sb.AppendLine($"      chip_size: {F(w.ChipSize)}");
                        if (!string.IsNullOrEmpty(w.Color))
                            sb.AppendLine($"      color: {w.Color}");
                        if (w.Textures != null && w.Textures.Length > 0)
                            sb.AppendLine($"      textures: [{string.Join(", ", w.Textures)}]");
                        if (w.TextureScaleMin > 0f)
                            sb.AppendLine($"      texture_scale_min: {F(w.TextureScaleMin)}");
                        if (w.TextureScaleMax > 0f)
                            sb.AppendLine($"      texture_scale_max: {F(w.TextureScaleMax)}");
                        if (w.Seed != 0)
                            sb.AppendLine($"      seed: {w.Seed}");
                        // When a cap is present, all four of its values are written, including
                        // zeros.
                        if (w.Cap != null)
                        {
                            sb.AppendLine("      cap:");
                            sb.AppendLine($"        height: {F(w.Cap.Height)}");
                            sb.AppendLine($"        width: {F(w.Cap.Width)}");
                            sb.AppendLine($"        overhang: {F(w.Cap.Overhang)}");
                            sb.AppendLine($"        variance: {F(w.Cap.Variance)}");
                        }
                    }

                    // Staircase
                    if (comp.Steps > 0)
                        sb.AppendLine($"    steps: {comp.Steps}");
                    if (!string.IsNullOrEmpty(comp.Direction))
                        sb.AppendLine($"    direction: {comp.Direction}");

                    // Spline
                    if (!string.IsNullOrEmpty(comp.Spline))
                        sb.AppendLine($"    spline: {comp.Spline}");
                    if (!string.IsNullOrEmpty(comp.Profile))
                        sb.AppendLine($"    profile: {comp.Profile}");
                    // Profile points are read as pairs, and only the first two entries of each
                    // array are used. For example, {0,1} and {0.5,1.2} become "[[0, 1], [0.5,
                    // 1.2]]".
                    if (comp.ProfilePoints != null && comp.ProfilePoints.Count > 0)
                    {
                        var pts = new List<string>();
                        foreach (var pp in comp.ProfilePoints)
                            pts.Add($"[{F(pp[0])}, {F(pp[1])}]");
                        sb.AppendLine($"    profile_points: [{string.Join(", ", pts)}]");
                    }
                    if (comp.SmoothProfile)
                        sb.AppendLine("    smooth_profile: true");
                    // Path points are read as triples, and only the first three entries of each
                    // array are used.
                    if (comp.Path != null && comp.Path.Count > 0)
                    {
                        var pts = new List<string>();
                        foreach (var p in comp.Path)
                            pts.Add($"[{F(p[0])}, {F(p[1])}, {F(p[2])}]");
                        sb.AppendLine($"    path: [{string.Join(", ", pts)}]");
                    }
                    // Smoothing is on unless it is turned off, so "smooth" is written only when
                    // false. "closed" below is written only when true.
                    if (!comp.Smooth)
                        sb.AppendLine("    smooth: false");
                    // Align "follow" is left out as the default, compared without regard to case,
                    // so "Follow" is also omitted. ToJson writes any non-empty align value.
                    if (!string.IsNullOrEmpty(comp.Align) && !comp.Align.Equals("follow", StringComparison.OrdinalIgnoreCase))
                        sb.AppendLine($"    align: {comp.Align}");
                    if (comp.Closed)
                        sb.AppendLine("    closed: true");

                    // Generic parameters (e.g., rings)
                    if (comp.Parameters != null)
                    {
                        // Extra parameters are written as additional keys at component level,
                        // after all named fields. A double is narrowed to float and formatted with
                        // F, so precision beyond float is lost. Int, long, string and bool are
                        // written directly. Values of any other type, such as float or a list, are
                        // silently skipped.
                        foreach (var kvp in comp.Parameters)
                        {
                            if (kvp.Value is double dVal)
                                sb.AppendLine($"    {kvp.Key}: {F((float)dVal)}");
                            else if (kvp.Value is int iVal)
                                sb.AppendLine($"    {kvp.Key}: {iVal}");
                            else if (kvp.Value is long lVal)
                                sb.AppendLine($"    {kvp.Key}: {lVal}");
                            else if (kvp.Value is string sVal)
                                sb.AppendLine($"    {kvp.Key}: {sVal}");
                            else if (kvp.Value is bool bVal)
                                sb.AppendLine($"    {kvp.Key}: {(bVal ? "true" : "false")}");
                        }
                    }
                }
            }

            // The changelog is written only to YAML. ToJson has no changelog key.
            if (bp.Changelog != null && bp.Changelog.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("changelog:");
                foreach (var entry in bp.Changelog)
                {
                    sb.AppendLine($"  - version: {entry.Version}");
                    if (!string.IsNullOrEmpty(entry.Description))
                        sb.AppendLine($"    description: {entry.Description}");
                }
            }

            // The result ends with a line break, because every line, including the last, comes
            // from AppendLine.
            return sb.ToString();
        }

        /// <summary>
        /// Builds a tree of Dictionary&lt;string, object&gt; and List&lt;object&gt; that mirrors
        /// the YAML layout. Every float is widened to double before insertion. The finished tree is
        /// serialized in a single call at the end.
        /// </summary>
        public static string ToJson(Blueprint bp)
        {
            var dict = new Dictionary<string, object>();
            dict["name"] = bp.Name;
            dict["version"] = bp.Version;
            if (!string.IsNullOrEmpty(bp.Stylesheet))
                dict["stylesheet"] = bp.Stylesheet;
            if (!string.IsNullOrEmpty(bp.ComponentsLibrary))
                dict["components_library"] = bp.ComponentsLibrary;

            if (bp.Envelope != null)
            {
                var envDict = new Dictionary<string, object>();
                if (bp.Envelope.Size != null)
                    envDict["size"] = FloatArrayToList(bp.Envelope.Size);
                // Only a null forward value falls back to "+Z". An empty string is kept as it is.
                envDict["forward"] = bp.Envelope.Forward ?? "+Z";
                envDict["layers"] = bp.Envelope.Layers;
                if (bp.Envelope.LayerHeight > 0f)
                    envDict["layer_height"] = (double)bp.Envelope.LayerHeight;
                dict["envelope"] = envDict;
            }

            if (bp.Aliases != null && bp.Aliases.Count > 0)
            {
                // The aliases are copied into a fresh dictionary so the tree contains only
                // Dictionary<string, object> values.
                var aliasDict = new Dictionary<string, object>();
                foreach (var kvp in bp.Aliases)
                    aliasDict[kvp.Key] = kvp.Value;
                dict["aliases"] = aliasDict;
            }

            if (bp.Components != null && bp.Components.Count > 0)
            {
                var compList = new List<object>();
                foreach (var comp in bp.Components)
                {
                    // Each component becomes its own dictionary through ComponentToDict, and list
                    // order follows the blueprint's component order.
                    compList.Add(ComponentToDict(comp));
                }
                dict["components"] = compList;
            }

            // The assembled dictionaries and lists are handed to Json.Serialize, which produces
            // the final text.
            return Json.Serialize(dict);
        }

        /// <summary>
        /// Produces one component's JSON map using mostly the same skip-if-default rules as ToYaml.
        /// Because each key is set through the indexer, a later assignment with the same key
        /// replaces an earlier one. That matters for the generic parameters copied in at the end.
        /// </summary>
        private static Dictionary<string, object> ComponentToDict(BlueprintComponent comp)
        {
            var dict = new Dictionary<string, object>();
            dict["type"] = comp.Type;
            if (!string.IsNullOrEmpty(comp.Name)) dict["name"] = comp.Name;
            if (!string.IsNullOrEmpty(comp.Anchor)) dict["anchor"] = comp.Anchor;
            if (!string.IsNullOrEmpty(comp.Face)) dict["face"] = comp.Face;
            if (!string.IsNullOrEmpty(comp.Relation)) dict["relation"] = comp.Relation;
            if (!string.IsNullOrEmpty(comp.Position)) dict["position"] = comp.Position;
            if (!string.IsNullOrEmpty(comp.Color)) dict["color"] = comp.Color;
            if (!string.IsNullOrEmpty(comp.Texture)) dict["texture"] = comp.Texture;
            if (comp.TextureScale > 0f) dict["texture_scale"] = (double)comp.TextureScale;
            if (!string.IsNullOrEmpty(comp.UvMode) && comp.UvMode != "tile") dict["uv_mode"] = comp.UvMode;

            if (comp.Width > 0f) dict["width"] = (double)comp.Width;
            if (comp.Height > 0f) dict["height"] = (double)comp.Height;
            if (comp.Depth > 0f) dict["depth"] = (double)comp.Depth;
            if (comp.Margin > 0f) dict["margin"] = (double)comp.Margin;
            if (comp.Gap > 0f) dict["gap"] = (double)comp.Gap;

            // Repetition & Rotation
            if (comp.Count > 0) dict["count"] = comp.Count;
            if (!string.IsNullOrEmpty(comp.Spacing)) dict["spacing"] = comp.Spacing;
            if (comp.Offset != null && comp.Offset.Length >= 3 &&
                (comp.Offset[0] != 0f || comp.Offset[1] != 0f || comp.Offset[2] != 0f))
                dict["offset"] = FloatArrayToList(comp.Offset);
            if (comp.Rotations != null && comp.Rotations.Count > 0)
            {
                // Unlike YAML, a single rotation is always a map with axis and degrees, even about
                // Y. Two or more rotations become a list of such maps.
                if (comp.Rotations.Count == 1)
                {
                    var r = comp.Rotations[0];
                    dict["rotation"] = new Dictionary<string, object> { ["axis"] = r.Axis, ["degrees"] = (double)r.Degrees };
                }
                else
                {
                    var list = new List<object>();
                    foreach (var r in comp.Rotations)
                        list.Add(new Dictionary<string, object> { ["axis"] = r.Axis, ["degrees"] = (double)r.Degrees });
                    dict["rotation"] = list;
                }
            }
            if (comp.Scale != null)
            {
                // A uniform scale is stored as a plain number, otherwise as a map with the keys X,
                // Y and Z.
                if (comp.Scale.IsUniform)
                    dict["scale"] = (double)comp.Scale.Uniform;
                else
                    dict["scale"] = new Dictionary<string, object>
                    {
                        ["X"] = (double)comp.Scale.X,
                        ["Y"] = (double)comp.Scale.Y,
                        ["Z"] = (double)comp.Scale.Z
                    };
            }

            // Surface detail
            if (comp.Chips > 0) dict["chips"] = comp.Chips;
            if (comp.ChipSize > 0f) dict["chip_size"] = (double)comp.ChipSize;
            if (comp.EdgeChips > 0f) dict["edge_chips"] = (double)comp.EdgeChips;
            if (!string.IsNullOrEmpty(comp.Edge)) dict["edge"] = comp.Edge;

            // Shape params
            if (comp.Segments > 0) dict["segments"] = comp.Segments;
            if (comp.Taper > 0f) dict["taper"] = (double)comp.Taper;
            if (comp.Pitch > 0f) dict["pitch"] = (double)comp.Pitch;
            if (comp.Sides > 0) dict["sides"] = comp.Sides;
            if (comp.Thickness > 0f) dict["thickness"] = (double)comp.Thickness;
            if (comp.Angle > 0f) dict["angle"] = (double)comp.Angle;

            if (!string.IsNullOrEmpty(comp.ArchShape)) dict["arch_shape"] = comp.ArchShape;
            if (comp.Steps > 0) dict["steps"] = comp.Steps;
            if (!string.IsNullOrEmpty(comp.Direction)) dict["direction"] = comp.Direction;
            if (!string.IsNullOrEmpty(comp.Spline)) dict["spline"] = comp.Spline;
            if (!string.IsNullOrEmpty(comp.Profile)) dict["profile"] = comp.Profile;

            // Each profile point becomes a two-element list of doubles taken from its first two
            // entries.
            if (comp.ProfilePoints != null && comp.ProfilePoints.Count > 0)
            {
                var list = new List<object>();
                foreach (var pp in comp.ProfilePoints)
                    list.Add(new List<object> { (double)pp[0], (double)pp[1] });
                dict["profile_points"] = list;
            }

            if (comp.SmoothProfile) dict["smooth_profile"] = true;

            // Each path point becomes a three-element list of doubles taken from its first three
            // entries.
            if (comp.Path != null && comp.Path.Count > 0)
            {
                var list = new List<object>();
                foreach (var p in comp.Path) 
                    list.Add(new List<object> { (double)p[0], (double)p[1], (double)p[2] });
                dict["path"] = list;
            }

            // Stored only when it differs from the defaults: smooth when false, and closed below
            // when true.
            if (!comp.Smooth) dict["smooth"] = false;
            if (!string.IsNullOrEmpty(comp.Align)) 
                dict["align"] = comp.Align;
            if (comp.Closed) dict["closed"] = true;

            // Cutouts
            if (comp.Cutouts != null && comp.Cutouts.Count > 0)
            {
                var list = new List<object>();
                foreach (var cutout in comp.Cutouts)
                {
                    var cDict = new Dictionary<string, object>();
                    // The grid form uses the same test as YAML. Shape, segments and facet are
                    // added after the branch, so both forms can carry them.
                    if (cutout.Count > 0 && !string.IsNullOrEmpty(cutout.NamePrefix))
                    {
                        cDict["name_prefix"] = cutout.NamePrefix;
                        cDict["count"] = cutout.Count;
                        cDict["width"] = (double)cutout.Width;
                        cDict["height"] = (double)cutout.Height;
                        // Grid-form y is stored only when non-zero. The explicit form always
                        // stores x, y, width and height.
                        if (cutout.Y != 0f) cDict["y"] = (double)cutout.Y;
                        if (!string.IsNullOrEmpty(cutout.Spacing)) cDict["spacing"] = cutout.Spacing;
                    }
                    else
                    {
                        cDict["x"] = (double)cutout.X;
                        cDict["y"] = (double)cutout.Y;
                        cDict["width"] = (double)cutout.Width;
                        cDict["height"] = (double)cutout.Height;
                        if (!string.IsNullOrEmpty(cutout.Name)) cDict["name"] = cutout.Name;
                    }
                    if (!string.IsNullOrEmpty(cutout.Shape) && cutout.Shape != "rect") cDict["shape"] = cutout.Shape;
                    if (cutout.Segments > 0) cDict["segments"] = cutout.Segments;
                    // A facet of zero or more is kept, and a negative value means unset.
                    if (cutout.Facet >= 0) cDict["facet"] = cutout.Facet;
                    list.Add(cDict);
                }
                dict["cutouts"] = list;
            }

            // Repeat entries
            if (comp.Repeat != null && comp.Repeat.Count > 0)
            {
                var list = new List<object>();
                foreach (var rep in comp.Repeat)
                {
                    // A repeat entry with no fields set becomes an empty map.
                    var rDict = new Dictionary<string, object>();
                    if (!string.IsNullOrEmpty(rep.Name)) rDict["name"] = rep.Name;
                    // Any non-null offset is converted in full, whatever its length or values.
                    if (rep.Offset != null) rDict["offset"] = FloatArrayToList(rep.Offset);
                    if (!string.IsNullOrEmpty(rep.Color)) rDict["color"] = rep.Color;
                    if (!string.IsNullOrEmpty(rep.Texture)) rDict["texture"] = rep.Texture;
                    list.Add(rDict);
                }
                dict["repeat"] = list;
            }

            // Surface
            if (comp.Surface != null)
            {
                // Pattern, tile height, gap and protrusion are always present in the surface map.
                // The other keys are added only when set.
                var sDict = new Dictionary<string, object>
                {
                    ["pattern"] = comp.Surface.Pattern,
                    ["tile_height"] = (double)comp.Surface.TileHeight,
                    ["gap"] = (double)comp.Surface.Gap,
                    ["protrusion"] = (double)comp.Surface.Protrusion
                };
                if (!string.IsNullOrEmpty(comp.Surface.Face)) sDict["face"] = comp.Surface.Face;
                if (comp.Surface.TileWidth > 0f) sDict["tile_width"] = (double)comp.Surface.TileWidth;
                if (comp.Surface.Overlap > 0f) sDict["overlap"] = (double)comp.Surface.Overlap;
                if (comp.Surface.Margin > 0f) sDict["margin"] = (double)comp.Surface.Margin;
                if (comp.Surface.GridOrigin != 0f) sDict["grid_origin"] = (double)comp.Surface.GridOrigin;
                if (comp.Surface.Stagger > 0f) sDict["stagger"] = (double)comp.Surface.Stagger;
                if (!string.IsNullOrEmpty(comp.Surface.Color)) sDict["color"] = comp.Surface.Color;
                if (comp.Surface.Textures != null && comp.Surface.Textures.Length > 0)
                {
                    // Texture names are copied into a List<object> so they fit the generic tree.
                    var texList = new List<object>();
                    foreach (var t in comp.Surface.Textures) texList.Add(t);
                    sDict["textures"] = texList;
                }
                if (comp.Surface.TextureScaleMin > 0f) sDict["texture_scale_min"] = (double)comp.Surface.TextureScaleMin;
                if (comp.Surface.TextureScaleMax > 0f) sDict["texture_scale_max"] = (double)comp.Surface.TextureScaleMax;
                if (comp.Surface.Seed != 0) sDict["seed"] = comp.Surface.Seed;
                if (comp.Surface.Chips > 0) sDict["chips"] = comp.Surface.Chips;
                if (comp.Surface.ChipSize > 0f) sDict["chip_size"] = (double)comp.Surface.ChipSize;
                if (comp.Surface.EdgeChips > 0f) sDict["edge_chips"] = (double)comp.Surface.EdgeChips;
                dict["surface"] = sDict;
            }

            // Wall
            if (comp.Wall != null)
            {
                var w = comp.Wall;
                // The five stone and gap values are always present in the wall map. The others
                // follow the same positive, non-zero or non-empty rules as in YAML.
                var wDict = new Dictionary<string, object>
                {
                    ["stone_width_min"] = (double)w.StoneWidthMin,
                    ["stone_width_max"] = (double)w.StoneWidthMax,
                    ["gap"] = (double)w.Gap,
                    ["vertical_gap_min"] = (double)w.VerticalGapMin,
                    ["vertical_gap_max"] = (double)w.VerticalGapMax
                };
                if (w.StoneDepth > 0f) wDict["stone_depth"] = (double)w.StoneDepth;
                if (w.RowCount > 0) wDict["row_count"] = w.RowCount;
                if (w.Stagger > 0f) wDict["stagger"] = (double)w.Stagger;
                if (w.Chips > 0) wDict["chips"] = w.Chips;
                if (w.ChipSize > 0f) wDict["chip_size"] = (double)w.ChipSize;
                if (!string.IsNullOrEmpty(w.Color)) wDict["color"] = w.Color;
                if (w.Textures != null && w.Textures.Length > 0)
                {
                    var texList = new List<object>();
                    foreach (var t in w.Textures) texList.Add(t);
                    wDict["textures"] = texList;
                }
                if (w.TextureScaleMin > 0f) wDict["texture_scale_min"] = (double)w.TextureScaleMin;
                if (w.TextureScaleMax > 0f) wDict["texture_scale_max"] = (double)w.TextureScaleMax;
                if (w.Seed != 0) wDict["seed"] = w.Seed;
                if (w.Cap != null)
                {
                    // When a cap exists, all four of its values are stored, including zeros.
                    wDict["cap"] = new Dictionary<string, object>
                    {
                        ["height"] = (double)w.Cap.Height,
                        ["width"] = (double)w.Cap.Width,
                        ["overhang"] = (double)w.Cap.Overhang,
                        ["variance"] = (double)w.Cap.Variance
                    };
                }
                dict["wall"] = wDict;
            }

            // Generic Parameters (e.g., rings)
            if (comp.Parameters != null)
            {
                // Parameters are copied as they are, without type filtering or conversion. They
                // are added last, so a key such as "count" replaces the value set earlier.
                foreach (var kvp in comp.Parameters)
                {
                    dict[kvp.Key] = kvp.Value;
                }
            }

            return dict;
        }

        /// <summary>
        /// Widens every float to double and keeps every entry, so an empty array gives an empty
        /// list. Callers check for null before calling.
        /// </summary>
        private static List<object> FloatArrayToList(float[] arr)
        {
            var list = new List<object>();
            for (int i = 0; i < arr.Length; i++)
                list.Add((double)arr[i]);
            return list;
        }

        /// <summary>Format float invariantly, without decimals when it is a whole number.</summary>
        private static string F(float val)
        {
            // Casting to int truncates, so the value is a whole number exactly when the truncated
            // value equals the original. 3f becomes "3" and 2.5f becomes "2.5". -0.5f truncates to
            // 0, so it falls through to "G" and becomes "-0.5". The invariant culture keeps "." as
            // the decimal separator on every machine.
            if (val == (int)val) return val.ToString("F0", CultureInfo.InvariantCulture);
            return val.ToString("G", CultureInfo.InvariantCulture);
        }
    }
}
