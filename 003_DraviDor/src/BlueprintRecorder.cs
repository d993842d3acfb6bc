/*
 * Builds a Blueprint from dictionaries of tool-call arguments, turning each call into envelope
 * settings or a BlueprintComponent. Create calls are parked in a name-keyed pending map and merged
 * into the next placement of the same object name, which then removes the entry. Placement,
 * array-on-face and array-on-path calls each append one component, and each first starts a session
 * named "Unnamed" if none is active. RecordColor and MergeCreateInfo only edit the newest
 * component with a matching name, and do nothing while no session exists. Export returns the live
 * Blueprint that later calls keep changing.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DraviDor
{
    /// <summary>
    /// Records MCP tool calls as a blueprint spec during a recording session.
    /// Captures placement primitives and builder macros as-is (high-level),
    /// plus envelope and create calls for context.
    /// </summary>
    public class BlueprintRecorder
    {
        /// <summary>
        /// Null means no active session; IsRecording and every Record method test this field.
        /// </summary>
        private Blueprint recording;
        private int componentIndex;

        // Accumulates info from create_primitive/create_builder calls
        // so we can merge it into the subsequent place/build component.
        private struct PendingCreate
        {
            /// <summary>
            /// A zero or null field means the create call did not supply that value. When merged,
            /// only positive numbers and non-empty strings are copied, while Type is always copied.
            /// </summary>
            public string Type;
            public string Name;
            public float Width, Height, Depth;
            public int Steps;
            public string Direction;
            public int Chips;
            public float ChipSize;
            public float EdgeChips;
        }

        /// <summary>
        /// Keyed by object name, so a second create with the same name replaces the first. An entry
        /// stays here until a placement with that name consumes it, or until Clear runs.
        /// </summary>
        private readonly Dictionary<string, PendingCreate> pendingCreates = new Dictionary<string, PendingCreate>();

        public bool IsRecording
        {
            get { return recording != null; }
        }

        /// <summary>
        /// Start a new recording session.
        /// </summary>
        public void StartRecording(string name = "Unnamed")
        {
            // Replaces any earlier blueprint without touching pendingCreates, so creates recorded
            // before a restart can still merge into placements made after it.
            recording = new Blueprint { Name = name };
            componentIndex = 0;
        }

        /// <summary>
        /// Clear any in-progress recording.
        /// </summary>
        public void Clear()
        {
            recording = null;
            componentIndex = 0;
            // Unlike StartRecording, this also discards creates that were never matched by a
            // placement.
            pendingCreates.Clear();
        }

        /// <summary>
        /// Record a create_envelope call.
        /// </summary>
        public void RecordEnvelope(Dictionary<string, object> args)
        {
            if (recording == null)
            {
                // Lets an envelope call open a session implicitly, using the default name.
                StartRecording();
            }

            var env = new BlueprintEnvelope();

            // Missing keys fall back to a forward of "+Z", one layer and a layer height of 0.
            env.Forward = ConversionHelpers.GetString(args, "forward", "+Z");
            env.Layers = ConversionHelpers.GetInt(args, "layers", 1);
            env.LayerHeight = ConversionHelpers.GetFloat(args, "layer_height", 0f);

            object sizeObj;
            if (args.TryGetValue("size", out sizeObj))
            {
                // Only list values are read; a size of any other type leaves Size unset.
                var sizeList = sizeObj as IList;
                if (sizeList != null)
                {
                    // Always three entries: extra items are ignored and missing ones stay 0, so
                    // [4, 2] becomes [4, 2, 0].
                    env.Size = new float[3];
                    for (int i = 0; i < Math.Min(3, sizeList.Count); i++)
                    {
                        env.Size[i] = ConversionHelpers.ToFloat(sizeList[i]);
                    }
                }
            }

            // Replaces any envelope from an earlier call, so the last envelope call wins.
            recording.Envelope = env;

            // Extract aliases
            object aliasObj;
            if (args.TryGetValue("aliases", out aliasObj))
            {
                var aliasDict = aliasObj as Dictionary<string, object>;
                if (aliasDict != null)
                {
                    foreach (var kvp in aliasDict)
                    {
                        // Merges into the existing alias map, overwriting equal keys; a null value
                        // is stored as an empty string. An aliases value that is not a
                        // string-keyed dictionary is ignored.
                        recording.Aliases[kvp.Key] = kvp.Value?.ToString() ?? "";
                    }
                }
            }
        }

        /// <summary>
        /// Record a create_primitive or create_builder call.
        /// We store the info to merge into the subsequent place component.
        /// </summary>
        public void RecordCreate(Dictionary<string, object> args)
        {
            string name = ConversionHelpers.GetString(args, "name", null);
            // Without a name the create could never be matched to a placement, so it is dropped.
            // This method does not start a session.
            if (string.IsNullOrEmpty(name)) return;

            // Indexer assignment rather than Add, so repeating a name overwrites the earlier entry
            // instead of throwing.
            pendingCreates[name] = new PendingCreate
            {
                Type = ConversionHelpers.GetString(args, "type", "cube"),
                Name = name,
                Width = ConversionHelpers.GetFloat(args, "width", 0f),
                Height = ConversionHelpers.GetFloat(args, "height", 0f),
                Depth = ConversionHelpers.GetFloat(args, "depth", 0f),
                Steps = ConversionHelpers.GetInt(args, "steps", 0),
                Direction = ConversionHelpers.GetString(args, "direction", null),
                Chips = ConversionHelpers.GetInt(args, "chips", 0),
                ChipSize = ConversionHelpers.GetFloat(args, "chip_size", 0f),
                EdgeChips = ConversionHelpers.GetFloat(args, "edge_chips", 0f),
            };
        }

        /// <summary>
        /// Record a placement call (place, place_on_top_of, place_stacked,
        /// place_on_face, or place_in_line).
        /// </summary>
        public void RecordPlacement(string toolName, Dictionary<string, object> args)
        {
            if (recording == null)
            {
                StartRecording();
            }

            var comp = new BlueprintComponent();
            comp.Name = ConversionHelpers.GetString(args, "object", null);
            comp.Anchor = ConversionHelpers.GetString(args, "anchor", null);
            comp.Face = ConversionHelpers.GetString(args, "face", null);
            comp.Position = ConversionHelpers.GetString(args, "position", null);

            // Infer relation from tool name
            if (toolName == "place_on_face")
            {
                // For place_on_face the relation is fixed, and any relation argument is ignored.
                comp.Relation = "on-face";
            }
            else
            {
                // All other placement tools take the relation argument, defaulting to on-top-of.
                comp.Relation = ConversionHelpers.GetString(args, "relation", "on-top-of");
            }

            comp.Gap = ConversionHelpers.GetFloat(args, "gap", 0f);

            // Offset
            object offsetObj;
            if (args.TryGetValue("offset", out offsetObj))
            {
                var offsetList = offsetObj as IList;
                if (offsetList != null)
                {
                    // Same three-slot rule as the envelope size: [1] gives [1, 0, 0].
                    comp.Offset = new float[3];
                    for (int i = 0; i < Math.Min(3, offsetList.Count); i++)
                    {
                        comp.Offset[i] = ConversionHelpers.ToFloat(offsetList[i]);
                    }
                }
            }

            // Rotations
            object rotsObj;
            // When "rotations" holds a list, the single "rotation" key is not read at all, even if
            // the list yields no usable entries.
            var rotsList = args.TryGetValue("rotations", out rotsObj) ? rotsObj as IList : null;
            if (rotsList != null)
            {
                var specs = new List<RotationSpec>();
                foreach (var item in rotsList)
                {
                    // Entries that are not dictionaries are skipped silently.
                    var rotDict = item as Dictionary<string, object>;
                    if (rotDict != null)
                    {
                        specs.Add(new RotationSpec
                        {
                            Axis = ConversionHelpers.GetString(rotDict, "axis", "Y"),
                            Degrees = ConversionHelpers.GetFloat(rotDict, "degrees", 0f),
                        });
                    }
                }
                // An all-invalid or empty list leaves Rotations unset instead of storing an empty
                // list.
                if (specs.Count > 0) comp.Rotations = specs;
            }
            else
            {
                // Single rotation fallback
                object rotObj;
                if (args.TryGetValue("rotation", out rotObj))
                {
                    // A dictionary form gives one rotation whose axis defaults to Y and degrees to
                    // 0.
                    var rotDict = rotObj as Dictionary<string, object>;
                    if (rotDict != null)
                    {
                        comp.Rotations = new List<RotationSpec>
                        {
                            new RotationSpec
                            {
                                Axis = ConversionHelpers.GetString(rotDict, "axis", "Y"),
                                Degrees = ConversionHelpers.GetFloat(rotDict, "degrees", 0f),
                            }
                        };
                    }
                    else
                    {
                        // A bare number is taken as degrees about Y, so 90 becomes one Y rotation
                        // of 90; 0 is treated as no rotation.
                        float deg = ConversionHelpers.ToFloat(rotObj);
                        if (deg != 0f)
                        {
                            comp.Rotations = new List<RotationSpec>
                            {
                                new RotationSpec { Axis = "Y", Degrees = deg }
                            };
                        }
                    }
                }
            }

            // Scale
            object scaleObj;
            if (args.TryGetValue("scale", out scaleObj))
            {
                var scaleDict = scaleObj as Dictionary<string, object>;
                if (scaleDict != null)
                {
                    // Uppercase keys win, then lowercase, then 1, so {"x": 2} yields X=2, Y=1,
                    // Z=1.
                    comp.Scale = new ScaleSpec
                    {
                        X = ConversionHelpers.GetFloat(scaleDict, "X", ConversionHelpers.GetFloat(scaleDict, "x", 1f)),
                        Y = ConversionHelpers.GetFloat(scaleDict, "Y", ConversionHelpers.GetFloat(scaleDict, "y", 1f)),
                        Z = ConversionHelpers.GetFloat(scaleDict, "Z", ConversionHelpers.GetFloat(scaleDict, "z", 1f)),
                    };
                }
                else
                {
                    // A plain number means uniform scale; 0 is treated as absent so it cannot
                    // collapse the object.
                    float uni = ConversionHelpers.ToFloat(scaleObj);
                    if (uni != 0f)
                    {
                        comp.Scale = new ScaleSpec { Uniform = uni };
                    }
                }
            }

            // Inset (for on-face stacking)
            if (args.ContainsKey("inset"))
            {
                // Stored as the raw argument value without conversion, so whatever type the caller
                // sent is kept.
                comp.Parameters["inset"] = args["inset"];
            }

            // Merge create info if available
            if (!string.IsNullOrEmpty(comp.Name) && pendingCreates.TryGetValue(comp.Name, out var pending))
            {
                // Type is copied unconditionally, so a create with no type sets "cube"; sizes and
                // builder values only override when positive or non-empty.
                comp.Type = pending.Type;
                if (pending.Width > 0f) comp.Width = pending.Width;
                if (pending.Height > 0f) comp.Height = pending.Height;
                if (pending.Depth > 0f) comp.Depth = pending.Depth;
                if (pending.Steps > 0) comp.Steps = pending.Steps;
                if (!string.IsNullOrEmpty(pending.Direction)) comp.Direction = pending.Direction;
                if (pending.Chips > 0) comp.Chips = pending.Chips;
                if (pending.ChipSize > 0f) comp.ChipSize = pending.ChipSize;
                if (pending.EdgeChips > 0f) comp.EdgeChips = pending.EdgeChips;
                // Removing the entry means a later placement of the same name gets no create data
                // unless another create call precedes it.
                pendingCreates.Remove(comp.Name);
            }

            // A placement is appended even without a matching create, in which case this method
            // leaves its Type and sizes unset.
            recording.Components.Add(comp);
            componentIndex++;
        }

        /// <summary>
        /// Record a create_array_on_face call.
        /// This is already a high-level primitive, so we record it directly.
        /// </summary>
        public void RecordArray(Dictionary<string, object> args)
        {
            if (recording == null)
            {
                StartRecording();
            }

            var comp = new BlueprintComponent();
            // Arrays read the item_* keys and never consult pendingCreates, so create data for the
            // same name stays pending.
            comp.Name = ConversionHelpers.GetString(args, "item_name", null);
            comp.Type = ConversionHelpers.GetString(args, "item_type", "cube");
            comp.Anchor = ConversionHelpers.GetString(args, "anchor", null);
            // Face defaults to front here, and the relation is fixed regardless of the arguments.
            comp.Face = ConversionHelpers.GetString(args, "face", "front");
            comp.Relation = "array-on-face";
            comp.Count = ConversionHelpers.GetInt(args, "count", 1);
            comp.Spacing = ConversionHelpers.GetString(args, "spacing", "even");
            comp.Width = ConversionHelpers.GetFloat(args, "item_width", 0f);
            comp.Height = ConversionHelpers.GetFloat(args, "item_height", 0f);
            comp.Depth = ConversionHelpers.GetFloat(args, "item_depth", 0f);
            comp.Color = ConversionHelpers.GetString(args, "color", null);
            comp.Texture = ConversionHelpers.GetString(args, "texture", null);
            comp.TextureScale = ConversionHelpers.GetFloat(args, "texture_scale", 0f);
            comp.UvMode = ConversionHelpers.GetString(args, "uv_mode", null);

            // Inset is copied raw, as for single placements.
            if (args.ContainsKey("inset"))
            {
                comp.Parameters["inset"] = args["inset"];
            }

            recording.Components.Add(comp);
            componentIndex++;
        }

        /// <summary>
        /// Record a create_array_on_path call.
        /// </summary>
        public void RecordArrayOnPath(Dictionary<string, object> args)
        {
            if (recording == null)
            {
                StartRecording();
            }

            var comp = new BlueprintComponent();
            comp.Name = ConversionHelpers.GetString(args, "item_name", null);
            comp.Type = ConversionHelpers.GetString(args, "item_type", "cube");
            // Unlike array-on-face, the anchor defaults to "base" and no face is recorded.
            comp.Anchor = ConversionHelpers.GetString(args, "anchor", "base");
            comp.Relation = "array-on-path";
            comp.Count = ConversionHelpers.GetInt(args, "count", 1);
            comp.Spacing = ConversionHelpers.GetString(args, "spacing", null);
            comp.Width = ConversionHelpers.GetFloat(args, "item_width", 0f);
            comp.Height = ConversionHelpers.GetFloat(args, "item_height", 0f);
            comp.Depth = ConversionHelpers.GetFloat(args, "item_depth", 0f);
            comp.Color = ConversionHelpers.GetString(args, "color", null);
            comp.Texture = ConversionHelpers.GetString(args, "texture", null);
            comp.TextureScale = ConversionHelpers.GetFloat(args, "texture_scale", 0f);
            comp.UvMode = ConversionHelpers.GetString(args, "uv_mode", null);
            comp.Align = ConversionHelpers.GetString(args, "align", null);
            comp.Closed = ConversionHelpers.GetBool(args, "closed", false);

            // Smooth can be bool or "auto" string
            object smoothObj;
            if (args.TryGetValue("smooth", out smoothObj))
            {
                // A boolean is used directly.
                if (smoothObj is bool)
                {
                    comp.Smooth = (bool)smoothObj;
                }
                else
                {
                    string s = smoothObj as string;
                    // Any string except "false" (any case) means true, so "auto" and "yes" give
                    // true and "FALSE" gives false. Values of other types leave Smooth unset.
                    if (s != null) comp.Smooth = !s.Equals("false", StringComparison.OrdinalIgnoreCase);
                }
            }

            // Path is an array of [x,y,z] arrays
            object pathObj;
            if (args.TryGetValue("path", out pathObj))
            {
                var pathList = pathObj as IList;
                if (pathList != null)
                {
                    comp.Path = new List<float[]>();
                    foreach (var pt in pathList)
                    {
                        var ptArr = pt as IList;
                        // Points need at least three entries; shorter ones are skipped and entries
                        // beyond the third are ignored, so [1, 2] is dropped and [1, 2, 3, 4]
                        // becomes [1, 2, 3].
                        if (ptArr != null && ptArr.Count >= 3)
                        {
                            float[] point = new float[3];
                            for (int i = 0; i < 3; i++)
                            {
                                point[i] = ConversionHelpers.ToFloat(ptArr[i]);
                            }
                            comp.Path.Add(point);
                        }
                    }
                    // A path with no valid points is stored as null rather than an empty list.
                    if (comp.Path.Count == 0) comp.Path = null;
                }
            }

            // Rotation (singular or object)
            object rotObj;
            // Only the singular "rotation" key is read for path arrays; a "rotations" list is not
            // looked at here.
            if (args.TryGetValue("rotation", out rotObj))
            {
                var rotDict = rotObj as Dictionary<string, object>;
                if (rotDict != null)
                {
                    comp.Rotations = new List<RotationSpec>
                    {
                        new RotationSpec
                        {
                            Axis = ConversionHelpers.GetString(rotDict, "axis", "Y"),
                            Degrees = ConversionHelpers.GetFloat(rotDict, "degrees", 0f),
                        }
                    };
                }
                else
                {
                    // As with placements, a bare number becomes a Y rotation and 0 is discarded.
                    float deg = ConversionHelpers.ToFloat(rotObj);
                    if (deg != 0f)
                    {
                        comp.Rotations = new List<RotationSpec>
                        {
                            new RotationSpec { Axis = "Y", Degrees = deg }
                        };
                    }
                }
            }

            recording.Components.Add(comp);
            componentIndex++;
        }

        /// <summary>
        /// Record a set_appearance call by updating the most recent component
        /// that matches the given object name.
        /// </summary>
        public void RecordColor(string objectName, string color, string texture = null, float textureScale = 0f, string uvMode = null)
        {
            // Appearance calls outside a session are ignored rather than starting one.
            if (recording == null) return;

            // Searching from the end updates only the newest component with this name; earlier
            // ones with the same name keep their appearance.
            for (int i = recording.Components.Count - 1; i >= 0; i--)
            {
                if (recording.Components[i].Name == objectName)
                {
                    // Color is always overwritten, even with null, while texture, scale and UV
                    // mode change only when supplied.
                    recording.Components[i].Color = color;
                    if (!string.IsNullOrEmpty(texture)) recording.Components[i].Texture = texture;
                    // A scale of 0 or less counts as not supplied.
                    if (textureScale > 0f) recording.Components[i].TextureScale = textureScale;
                    if (!string.IsNullOrEmpty(uvMode)) recording.Components[i].UvMode = uvMode;
                    // Stops after the first match, so exactly one component changes, or none if
                    // the name is absent.
                    return;
                }
            }
        }

        /// <summary>
        /// Record create info (type + size) to merge later.
        /// The create_primitive/create_builder tools might be called separately
        /// from placement, so we store it directly on the blueprint.
        /// Called after RecordCreate to merge into the matching component.
        /// </summary>
        public void MergeCreateInfo(string objectName, string type, float width, float height, float depth)
        {
            if (recording == null) return;

            // Same backward search as RecordColor: only the newest component with this name is
            // updated.
            for (int i = recording.Components.Count - 1; i >= 0; i--)
            {
                if (recording.Components[i].Name == objectName)
                {
                    // Type is always overwritten, even with null; a size of 0 or less leaves the
                    // current size in place.
                    recording.Components[i].Type = type;
                    if (width > 0f) recording.Components[i].Width = width;
                    if (height > 0f) recording.Components[i].Height = height;
                    if (depth > 0f) recording.Components[i].Depth = depth;
                    return;
                }
            }
        }

        /// <summary>
        /// Export the recording.
        /// </summary>
        public Blueprint Export()
        {
            // Returns null when no session is active, and otherwise the same instance the recorder
            // keeps editing, so later calls change what the caller holds.
            return recording;
        }
    }
}
