/*
 * Turns a blueprint JSON string into a Blueprint object graph and reports failure as an error
 * string in a ParseResult instead of letting exceptions escape. Parse runs Json.Parse, requires an
 * object root with an "envelope" object, then fills top-level fields, aliases, components and
 * changelog in that order. Each component object goes through ParseComponent, which reads known
 * keys through ConversionHelpers, builds the nested lists and definitions, and copies any
 * unrecognized key into Parameters. ParseRotation and ParseScale accept several JSON shapes for
 * one property. Every method is static and keeps no state between calls, working only on the
 * dictionaries it is given.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DraviDor
{
    /// <summary>
    /// Parses blueprint JSON into typed Blueprint objects.
    /// </summary>
    public static class BlueprintParser
    {
        /// <summary>
        /// Every return path in Parse fills exactly one of the two fields: success sets only
        /// Blueprint, and each failure sets only Error, leaving Blueprint at its default of null.
        /// </summary>
        public struct ParseResult
        {
            public Blueprint Blueprint;
            public string Error;
            /// <summary>
            /// Failure is judged from the Error text alone, so a result whose Error is null or
            /// empty counts as success.
            /// </summary>
            public bool IsError => !string.IsNullOrEmpty(Error);
        }

        /// <summary>
        /// Parse a blueprint JSON string into a Blueprint object.
        /// </summary>
        public static ParseResult Parse(string json)
        {
            // Null and empty input return here before Json.Parse is called.
            if (string.IsNullOrEmpty(json))
                return new ParseResult { Error = "Empty blueprint string" };

            object root;
            // Any exception from Json.Parse becomes an error result carrying the exception
            // message, so malformed JSON never throws out of Parse.
            try
            {
                root = Json.Parse(json);
            }
            catch (Exception ex)
            {
                return new ParseResult { Error = "JSON parse error: " + ex.Message };
            }

            // The root must be a JSON object; a top-level array or scalar is rejected, and the
            // pattern also binds blueprintDict for the rest of the method.
            if (!(root is Dictionary<string, object> blueprintDict))
                return new ParseResult { Error = "Blueprint must be a JSON object" };

            // This second try covers all field mapping, so an exception thrown while reading or
            // converting any nested value also becomes an error result.
            try
            {
                var blueprint = new Blueprint();

                // Top-level fields
                blueprint.Name = ConversionHelpers.GetString(blueprintDict, "name", "Unnamed");
                // A missing version falls back to 1.
                blueprint.Version = ConversionHelpers.GetInt(blueprintDict, "version", 1);
                blueprint.Stylesheet = ConversionHelpers.GetString(blueprintDict, "stylesheet");
                blueprint.ComponentsLibrary = ConversionHelpers.GetString(blueprintDict, "components_library");

                // Envelope (required)
                if (blueprintDict.TryGetValue("envelope", out var envObj) && envObj is Dictionary<string, object> envDict)
                {
                    // An "envelope" key whose value is not an object is treated the same as a
                    // missing key and leads to the error below, and the partly filled blueprint is
                    // discarded.
                    blueprint.Envelope = ParseEnvelope(envDict);
                }
                else
                {
                    return new ParseResult { Error = "Blueprint requires an 'envelope' section" };
                }

                // Aliases
                if (blueprintDict.TryGetValue("aliases", out var aliasObj) && aliasObj is Dictionary<string, object> aliasDict)
                {
                    // Each alias value is stored as its ToString text and a null value becomes an
                    // empty string; an "aliases" value that is not an object is ignored without
                    // error.
                    foreach (var kvp in aliasDict)
                    {
                        blueprint.Aliases[kvp.Key] = kvp.Value?.ToString() ?? "";
                    }
                }

                // Components
                if (blueprintDict.TryGetValue("components", out var compObj) && compObj is IList compList)
                {
                    // An index loop is used so the position can be reported; a single non-object
                    // entry fails the whole parse, e.g. [ {...}, 5 ] returns "Component at index 1
                    // is not a valid object". A "components" value that is not a list is ignored
                    // and leaves the list empty.
                    for (int i = 0; i < compList.Count; i++)
                    {
                        if (compList[i] is Dictionary<string, object> compDict)
                        {
                            var comp = ParseComponent(compDict, i);
                            blueprint.Components.Add(comp);
                        }
                        else
                        {
                            return new ParseResult { Error = $"Component at index {i} is not a valid object" };
                        }
                    }
                }

                // Changelog
                if (blueprintDict.TryGetValue("changelog", out var clObj) && clObj is IList changelogList)
                {
                    // Unlike components, changelog entries that are not objects are skipped
                    // silently; missing version and description fall back to 0 and an empty
                    // string.
                    foreach (var entry in changelogList)
                    {
                        if (entry is Dictionary<string, object> clDict)
                        {
                            blueprint.Changelog.Add(new ChangelogEntry
                            {
                                Version = ConversionHelpers.GetInt(clDict, "version", 0),
                                Description = ConversionHelpers.GetString(clDict, "description", "")
                            });
                        }
                    }
                }

                // Reached only when the envelope was present and every component entry was an
                // object.
                return new ParseResult { Blueprint = blueprint };
            }
            catch (Exception ex)
            {
                return new ParseResult { Error = "Blueprint parse error: " + ex.Message };
            }
        }

        /// <summary>
        /// Fills the envelope with defaults of "+Z" for forward, 1 layer and a layer height of 0
        /// when those keys are absent.
        /// </summary>
        private static BlueprintEnvelope ParseEnvelope(Dictionary<string, object> dict)
        {
            var env = new BlueprintEnvelope
            {
                Forward = ConversionHelpers.GetString(dict, "forward", "+Z"),
                Layers = ConversionHelpers.GetInt(dict, "layers", 1),
                LayerHeight = ConversionHelpers.GetFloat(dict, "layer_height", 0f)
            };

            // Size is only assigned when "size" is a list; otherwise it keeps whatever value a new
            // BlueprintEnvelope has.
            if (dict.TryGetValue("size", out var sizeObj) && sizeObj is IList sizeList)
            {
                env.Size = new float[3];
                // Size always has three entries: extra list items are ignored and missing ones
                // stay 0, so [4, 2] gives [4, 2, 0].
                for (int i = 0; i < Math.Min(3, sizeList.Count); i++)
                {
                    env.Size[i] = ConversionHelpers.ToFloat(sizeList[i]);
                }
            }

            return env;
        }

        /// <summary>
        /// Maps one component object onto a BlueprintComponent; type falls back to "cube" and most
        /// numeric fields fall back to 0 when their key is absent.
        /// </summary>
        private static BlueprintComponent ParseComponent(Dictionary<string, object> dict, int index)
        {
            var comp = new BlueprintComponent
            {
                Name = ConversionHelpers.GetString(dict, "name"),
                Type = ConversionHelpers.GetString(dict, "type", "cube"),
                Anchor = ConversionHelpers.GetString(dict, "anchor"),
                Face = ConversionHelpers.GetString(dict, "face"),
                Relation = ConversionHelpers.GetString(dict, "relation"),
                Position = ConversionHelpers.GetString(dict, "position"),
                Color = ConversionHelpers.GetString(dict, "color"),
                Texture = ConversionHelpers.GetString(dict, "texture"),
                TextureScale = ConversionHelpers.GetFloat(dict, "texture_scale", 0f),
                UvMode = ConversionHelpers.GetString(dict, "uv_mode"),
                Gap = ConversionHelpers.GetFloat(dict, "gap", 0f),
                Count = ConversionHelpers.GetInt(dict, "count", 0),
                Spacing = ConversionHelpers.GetString(dict, "spacing"),
                Width = ConversionHelpers.GetFloat(dict, "width", 0f),
                Height = ConversionHelpers.GetFloat(dict, "height", 0f),
                Depth = ConversionHelpers.GetFloat(dict, "depth", 0f),
                Margin = ConversionHelpers.GetFloat(dict, "margin", 0f)
            };

            // Offset (float[3])
            if (dict.TryGetValue("offset", out var offsetObj) && offsetObj is IList offsetList)
            {
                // Same padding rule as the envelope size: a two-item offset [1, 2] becomes [1, 2,
                // 0], and items past the third are ignored.
                comp.Offset = new float[3];
                for (int i = 0; i < Math.Min(3, offsetList.Count); i++)
                {
                    comp.Offset[i] = ConversionHelpers.ToFloat(offsetList[i]);
                }
            }

            // Rotation (array of {Axis, Degrees} or single value)
            if (dict.TryGetValue("rotation", out var rotObj))
            {
                // The raw value of any JSON shape goes to ParseRotation, which can return null, so
                // Rotations may stay null even when the key exists.
                comp.Rotations = ParseRotation(rotObj);
            }

            // Scale (non-uniform)
            if (dict.TryGetValue("scale", out var scaleObj))
            {
                // ParseScale can also return null, for a scalar zero.
                comp.Scale = ParseScale(scaleObj);
            }

            // Step properties
            comp.Steps = ConversionHelpers.GetInt(dict, "steps", 0);
            comp.Direction = ConversionHelpers.GetString(dict, "direction");
            comp.Chips = ConversionHelpers.GetInt(dict, "chips", 0);
            comp.ChipSize = ConversionHelpers.GetFloat(dict, "chip_size", 0f);
            comp.EdgeChips = ConversionHelpers.GetFloat(dict, "edge_chips", 0f);

            // Smooth shape properties
            comp.Segments = ConversionHelpers.GetInt(dict, "segments", 0);
            comp.Taper = ConversionHelpers.GetFloat(dict, "taper", 0f);

            comp.Pitch = ConversionHelpers.GetFloat(dict, "pitch", 0f);

            // Cylinder/prism/ring/arch sides
            comp.Sides = ConversionHelpers.GetInt(dict, "sides", 0);

            // Extrusion2D properties
            comp.Thickness = ConversionHelpers.GetFloat(dict, "thickness", 0f);
            comp.Angle = ConversionHelpers.GetFloat(dict, "angle", 0f);
            comp.ArchShape = ConversionHelpers.GetString(dict, "arch_shape");
            comp.Profile = ConversionHelpers.GetString(dict, "profile");
            comp.SmoothProfile = ConversionHelpers.GetBool(dict, "smooth_profile", false);

            // Each point needs at least two items and only the first two are read; shorter entries
            // and non-lists are dropped, so [[0,1],[2],[3,4,5]] gives [[0,1],[3,4]].
            if (dict.TryGetValue("profile_points", out var ppObj) && ppObj is IList ppList)
            {
                comp.ProfilePoints = new List<float[]>();
                foreach (var p in ppList)
                {
                    if (p is IList pList && pList.Count >= 2)
                    {
                        comp.ProfilePoints.Add(new[]
                        {
                            ConversionHelpers.ToFloat(pList[0]),
                            ConversionHelpers.ToFloat(pList[1])
                        });
                    }
                }
                // An empty result collapses to null, so readers see null both when
                // "profile_points" is absent and when it holds no usable point.
                if (comp.ProfilePoints.Count == 0)
                    comp.ProfilePoints = null;
            }

            // Control flow properties
            if (dict.TryGetValue("smooth", out var smoothObj))
            {
                // A bool is used as is; a string is true unless it equals "false" in any letter
                // case, so "no" or "" give true; any other type, such as a number, leaves Smooth
                // unassigned.
                if (smoothObj is bool smoothBool)
                    comp.Smooth = smoothBool;
                else if (smoothObj is string smoothStr)
                    comp.Smooth = !smoothStr.Equals("false", StringComparison.OrdinalIgnoreCase);
            }
            comp.Spline = ConversionHelpers.GetString(dict, "spline");
            comp.Align = ConversionHelpers.GetString(dict, "align");
            comp.Closed = ConversionHelpers.GetBool(dict, "closed", false);
            comp.Edge = ConversionHelpers.GetString(dict, "edge");

            // Path points (control flow)
            if (dict.TryGetValue("path", out var pathObj) && pathObj is IList pathList)
            {
                comp.Path = new List<float[]>();
                foreach (var p in pathList)
                {
                    // Path points need at least three items and only x, y and z are read; shorter
                    // entries are dropped, and an empty result collapses to null just like profile
                    // points.
                    if (p is IList pList && pList.Count >= 3)
                    {
                        comp.Path.Add(new float[]
                        {
                            ConversionHelpers.ToFloat(pList[0]),
                            ConversionHelpers.ToFloat(pList[1]),
                            ConversionHelpers.ToFloat(pList[2])
                        });
                    }
                }
                if (comp.Path.Count == 0)
                    comp.Path = null;
            }

            // Cutouts
            if (dict.TryGetValue("cutouts", out var cutoutsObj) && cutoutsObj is IList cutoutsList)
            {
                // Non-object cutout entries are skipped, but unlike path and profile points the
                // list stays assigned even when empty; width and height fall back to 1 and facet
                // falls back to -1.
                comp.Cutouts = new List<CutoutDef>();
                foreach (var c in cutoutsList)
                {
                    if (c is Dictionary<string, object> cutDict)
                    {
                        comp.Cutouts.Add(new CutoutDef
                        {
                            Name = ConversionHelpers.GetString(cutDict, "name"),
                            NamePrefix = ConversionHelpers.GetString(cutDict, "name_prefix"),
                            Count = ConversionHelpers.GetInt(cutDict, "count", 0),
                            Spacing = ConversionHelpers.GetString(cutDict, "spacing"),
                            X = ConversionHelpers.GetFloat(cutDict, "x", 0f),
                            Y = ConversionHelpers.GetFloat(cutDict, "y", 0f),
                            Width = ConversionHelpers.GetFloat(cutDict, "width", 1f),
                            Height = ConversionHelpers.GetFloat(cutDict, "height", 1f),
                            Shape = ConversionHelpers.GetString(cutDict, "shape"),
                            Segments = ConversionHelpers.GetInt(cutDict, "segments", 0),
                            Facet = ConversionHelpers.GetInt(cutDict, "facet", -1)
                        });
                    }
                }
            }

            // Surface pattern definition
            if (dict.TryGetValue("surface", out var surfObj) && surfObj is Dictionary<string, object> surfDict)
            {
                // Surface defaults differ from the component's own: pattern "horizontal_strips",
                // tile height 0.35, gap 0.03 and protrusion 0.03.
                comp.Surface = new SurfaceDef
                {
                    Pattern = ConversionHelpers.GetString(surfDict, "pattern", "horizontal_strips"),
                    Face = ConversionHelpers.GetString(surfDict, "face"),
                    TileWidth = ConversionHelpers.GetFloat(surfDict, "tile_width", 0f),
                    TileHeight = ConversionHelpers.GetFloat(surfDict, "tile_height", 0.35f),
                    Gap = ConversionHelpers.GetFloat(surfDict, "gap", 0.03f),
                    Overlap = ConversionHelpers.GetFloat(surfDict, "overlap", 0f),
                    Protrusion = ConversionHelpers.GetFloat(surfDict, "protrusion", 0.03f),
                    Margin = ConversionHelpers.GetFloat(surfDict, "margin", 0f),
                    GridOrigin = ConversionHelpers.GetFloat(surfDict, "grid_origin", 0f),
                    Stagger = ConversionHelpers.GetFloat(surfDict, "stagger", 0f),
                    Color = ConversionHelpers.GetString(surfDict, "color"),
                    TextureScaleMin = ConversionHelpers.GetFloat(surfDict, "texture_scale_min", 0f),
                    TextureScaleMax = ConversionHelpers.GetFloat(surfDict, "texture_scale_max", 0f),
                    Seed = ConversionHelpers.GetInt(surfDict, "seed", 0),
                    Chips = ConversionHelpers.GetInt(surfDict, "chips", 0),
                    ChipSize = ConversionHelpers.GetFloat(surfDict, "chip_size", 0f),
                    EdgeChips = ConversionHelpers.GetFloat(surfDict, "edge_chips", 0f)
                };

                // Only string items are kept from "textures"; Textures is assigned only when at
                // least one string survives, so a list of numbers leaves it at the SurfaceDef
                // default.
                if (surfDict.TryGetValue("textures", out var stObj) && stObj is IList stList)
                {
                    var texArray = new List<string>();
                    foreach (var t in stList)
                    {
                        if (t is string ts) texArray.Add(ts);
                    }
                    if (texArray.Count > 0)
                        comp.Surface.Textures = texArray.ToArray();
                }
            }

            // Wall pattern definition
            if (dict.TryGetValue("wall", out var wallObj) && wallObj is Dictionary<string, object> wallDict)
            {
                // Wall fields use their own non-zero defaults, such as stone widths from 0.25 to
                // 0.75 and a stagger of 0.14, when keys are absent.
                comp.Wall = new WallDef
                {
                    StoneWidthMin = ConversionHelpers.GetFloat(wallDict, "stone_width_min", 0.25f),
                    StoneWidthMax = ConversionHelpers.GetFloat(wallDict, "stone_width_max", 0.75f),
                    StoneDepth = ConversionHelpers.GetFloat(wallDict, "stone_depth", 0f),
                    RowCount = ConversionHelpers.GetInt(wallDict, "row_count", 0),
                    Gap = ConversionHelpers.GetFloat(wallDict, "gap", 0.03f),
                    VerticalGapMin = ConversionHelpers.GetFloat(wallDict, "vertical_gap_min", 0.005f),
                    VerticalGapMax = ConversionHelpers.GetFloat(wallDict, "vertical_gap_max", 0.025f),
                    Stagger = ConversionHelpers.GetFloat(wallDict, "stagger", 0.14f),
                    Chips = ConversionHelpers.GetInt(wallDict, "chips", 0),
                    ChipSize = ConversionHelpers.GetFloat(wallDict, "chip_size", 0f),
                    Color = ConversionHelpers.GetString(wallDict, "color"),
                    TextureScaleMin = ConversionHelpers.GetFloat(wallDict, "texture_scale_min", 0f),
                    TextureScaleMax = ConversionHelpers.GetFloat(wallDict, "texture_scale_max", 0f),
                    Seed = ConversionHelpers.GetInt(wallDict, "seed", 0)
                };

                // Cap
                if (wallDict.TryGetValue("cap", out var capObj) && capObj is Dictionary<string, object> capDict)
                {
                    // A cap is created only when "cap" is an object, with defaults of height 0.08,
                    // width 0.4, overhang 0.02 and variance 0.05.
                    comp.Wall.Cap = new CapDef
                    {
                        Height = ConversionHelpers.GetFloat(capDict, "height", 0.08f),
                        Width = ConversionHelpers.GetFloat(capDict, "width", 0.4f),
                        Overhang = ConversionHelpers.GetFloat(capDict, "overhang", 0.02f),
                        Variance = ConversionHelpers.GetFloat(capDict, "variance", 0.05f)
                    };
                }

                // Same string-only filter as the surface textures, applied to the wall's own list.
                if (wallDict.TryGetValue("textures", out var wtObj) && wtObj is IList wtList)
                {
                    var texArray = new List<string>();
                    foreach (var t in wtList)
                    {
                        if (t is string ts) texArray.Add(ts);
                    }
                    if (texArray.Count > 0)
                        comp.Wall.Textures = texArray.ToArray();
                }
            }

            // Repeat entries
            if (dict.TryGetValue("repeat", out var repObj) && repObj is IList repList)
            {
                // Non-object repeat entries are skipped; a repeat offset follows the same
                // three-item padding rule as the component offset.
                comp.Repeat = new List<RepeatEntry>();
                foreach (var r in repList)
                {
                    if (r is Dictionary<string, object> repDict)
                    {
                        var entry = new RepeatEntry
                        {
                            Name = ConversionHelpers.GetString(repDict, "name"),
                            Color = ConversionHelpers.GetString(repDict, "color"),
                            Texture = ConversionHelpers.GetString(repDict, "texture")
                        };
                        if (repDict.TryGetValue("offset", out var rOffObj) && rOffObj is IList rOffList)
                        {
                            entry.Offset = new float[3];
                            for (int i = 0; i < Math.Min(3, rOffList.Count); i++)
                                entry.Offset[i] = ConversionHelpers.ToFloat(rOffList[i]);
                        }
                        comp.Repeat.Add(entry);
                    }
                }
            }

            // Collect known keys
            var knownKeys = new HashSet<string>
            {
                "name", "type", "anchor", "face", "relation", "position",
                "color", "texture", "texture_scale", "uv_mode",
                "gap", "count", "spacing", "width", "height", "depth", "offset",
                "rotation", "scale", "inset", "cutouts", "surface", "wall",
                "steps", "direction", "repeat", "chips", "chip_size", "edge_chips", "edge",
                "segments", "taper", "pitch", "sides", "thickness", "angle", "arch_shape",
                "profile", "profile_points", "smooth_profile",
                "path", "smooth", "spline", "align", "closed", "margin"
            };
            // "inset" is listed in knownKeys, so the loop below skips it; this explicit copy is
            // the only way its raw value reaches Parameters.
            if (dict.ContainsKey("inset"))
            {
                comp.Parameters["inset"] = dict["inset"];
            }
            // Store remaining unknown keys as parameters
            foreach (var kvp in dict)
            {
                // Every key not in knownKeys is copied with its raw parsed value, so an
                // unrecognized key such as "colour" lands in Parameters instead of causing an
                // error.
                if (!knownKeys.Contains(kvp.Key))
                {
                    comp.Parameters[kvp.Key] = kvp.Value;
                }
            }

            return comp;
        }

        /// <summary>
        /// Accepts three shapes: a list of {axis, degrees} objects, a single such object, or a bare
        /// number treated as degrees about Y.
        /// </summary>
        private static List<RotationSpec> ParseRotation(object obj)
        {
            if (obj is IList rotArray)
            {
                var list = new List<RotationSpec>();
                foreach (var r in rotArray)
                {
                    if (r is Dictionary<string, object> rotDict)
                    {
                        list.Add(new RotationSpec
                        {
                            Axis = ConversionHelpers.GetString(rotDict, "axis", "Y"),
                            Degrees = ConversionHelpers.GetFloat(rotDict, "degrees", 0f)
                        });
                    }
                }
                // A list whose entries are all non-objects yields null rather than an empty list;
                // in both object forms axis falls back to "Y" and degrees to 0.
                return list.Count > 0 ? list : null;
            }
            else if (obj is Dictionary<string, object> single)
            {
                return new List<RotationSpec>
                {
                    new RotationSpec
                    {
                        Axis = ConversionHelpers.GetString(single, "axis", "Y"),
                        Degrees = ConversionHelpers.GetFloat(single, "degrees", 0f)
                    }
                };
            }
            else
            {
                // Single float value — treat as Y rotation
                float deg = ConversionHelpers.ToFloat(obj);
                // A scalar of 0 means no rotation and yields null, while 90 gives a single Y
                // rotation of 90 degrees.
                if (deg != 0f)
                {
                    return new List<RotationSpec>
                    {
                        new RotationSpec { Axis = "Y", Degrees = deg }
                    };
                }
                return null;
            }
        }

        /// <summary>
        /// For an object, each axis reads the uppercase key, with the lowercase lookup passed as
        /// its fallback, and 1 as the final default, so a non-uniform scale only has to list the
        /// axes it changes.
        /// </summary>
        private static ScaleSpec ParseScale(object obj)
        {
            if (obj is Dictionary<string, object> scaleDict)
            {
                return new ScaleSpec
                {
                    X = ConversionHelpers.GetFloat(scaleDict, "X", ConversionHelpers.GetFloat(scaleDict, "x", 1f)),
                    Y = ConversionHelpers.GetFloat(scaleDict, "Y", ConversionHelpers.GetFloat(scaleDict, "y", 1f)),
                    Z = ConversionHelpers.GetFloat(scaleDict, "Z", ConversionHelpers.GetFloat(scaleDict, "z", 1f))
                };
            }
            // Any other value is converted as one uniform factor; zero yields null instead of a
            // zero-size scale.
            float uniform = ConversionHelpers.ToFloat(obj);
            if (uniform != 0f)
            {
                return new ScaleSpec { Uniform = uniform };
            }
            return null;
        }
    }
}
