/*
 * Turns dictionary commands into scene edits and text results: it creates primitives and groups,
 * places them against envelope anchors or other registered objects, and reports, measures, checks
 * and adjusts them. Created or externally supplied objects go into a name-keyed registry whose
 * cached world Bounds drive the placement maths and collision checks, so each command that moves,
 * rotates or scales an object recomputes that cache afterwards. Anchor lookups try the
 * EnvelopeBuilder's anchors first and fall back to the registry. PlaceRelative runs relation
 * offset, position hint, explicit offset, grid snap, then rotation and scale; PlaceOnFace follows
 * the same order without the explicit offset. Each command method returns the same content-list
 * dictionary, with isError set only by ErrorResult.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Resolves spatial placement commands: create, place, query, measure, check, adjust.
    /// Manages an internal registry of placed objects and envelope anchors.
    /// Supports headless mode with virtual anchors (no GameObject needed).
    /// </summary>
    public class SpatialResolver
    {
        // Internal state
        private readonly Dictionary<string, PlacedObject> placedObjects = new Dictionary<string, PlacedObject>();
        /// <summary>
        /// Parent of every primitive and group made here and the root passed to the envelope build;
        /// placement writes world positions, so this Transform's own pose never enters the
        /// placement maths.
        /// </summary>
        private readonly Transform buildRoot;
        private readonly EnvelopeBuilder envelopeBuilder;
        private readonly TypeResolver typeResolver;
        /// <summary>
        /// Optional; when it is null, SetMaterial resolves colour names through ParseColor alone.
        /// </summary>
        private readonly Stylesheet stylesheet;

        /// <summary>Primitive types that support grout/mosaic chipping.</summary>
        private static readonly HashSet<string> chipSupportedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "cube", "wedge", "ramp_left", "ramp_right", "truncated_pyramid", "l_shape", "stairs", "ngon_prism",
        };

        /// <summary>
        /// Matching ignores case because the set uses OrdinalIgnoreCase, so "Cube" and "NGON_PRISM"
        /// both qualify; any type outside the set, such as "sweep", gets no chipping.
        /// </summary>
        private static bool IsChipSupported(string type)
        {
            return chipSupportedTypes.Contains(type);
        }
        /// <summary>
        /// Read-only view into the placed objects registry.
        /// </summary>
        public IReadOnlyDictionary<string, PlacedObject> PlacedObjects => placedObjects;

        /// <summary>Gets the envelope builder for spec management.</summary>
        public EnvelopeBuilder EnvelopeBuilder => envelopeBuilder;

        /// <summary>
        /// Grid snap size for placement coordinates. 0 = no snapping.
        /// </summary>
        public float GridSize { get; set; }

        /// <summary>
        /// Refreshes the cached Bounds for a single placed object after its Transform has
        /// been mutated externally. No-op if the object isn't registered.
        /// </summary>
        public void RefreshBounds(string objectName)
        {
            // Only the cached Bounds changes; the stored placement context stays as it was.
            // CheckPlacement, and placement against this object as an anchor, read that cache, so
            // a Transform moved by other code should be followed by this call.
            if (placedObjects.TryGetValue(objectName, out var po))
            {
                po.Bounds = CalculateBounds(po.GameObject);
            }
        }

        /// <summary>
        /// Exposes the instance built in the constructor, the same one CreatePrimitive asks to
        /// build shapes.
        /// </summary>
        public TypeResolver TypeResolver => typeResolver;

        /// <summary>
        /// The ComponentLibrary goes only into the TypeResolver; the stylesheet may be null.
        /// </summary>
        public SpatialResolver(Transform buildRoot, ComponentLibrary componentLibrary, Stylesheet stylesheet = null)
        {
            this.buildRoot = buildRoot;
            // Each resolver owns its own EnvelopeBuilder, so anchors made through CreateEnvelope
            // are seen only by this resolver, and they are searched before registry names in every
            // anchor lookup here.
            this.envelopeBuilder = new EnvelopeBuilder();
            this.typeResolver = new TypeResolver(componentLibrary);
            this.stylesheet = stylesheet;
        }

        // =====================================================================
        // Envelope
        // =====================================================================

        /// <summary>
        /// Creates an envelope from a spec dictionary.
        /// </summary>
        public Dictionary<string, object> CreateEnvelope(Dictionary<string, object> args)
        {
            // No try/catch surrounds these calls, so anything they throw reaches the caller
            // instead of becoming an ErrorResult.
            var spec = EnvelopeBuilder.ParseSpec(args);
            envelopeBuilder.Build(spec, buildRoot);

            var anchorNames = new List<object>();
            // The message lists every anchor the builder holds after the build, in the
            // dictionary's enumeration order.
            foreach (var kv in envelopeBuilder.Anchors)
            {
                anchorNames.Add(kv.Key);
            }

            return SuccessResult("Envelope created: " + spec.LayerCount + " layers, size " + spec.Size + ", anchors: " + string.Join(", ", anchorNames));
        }

        // =====================================================================
        // Building
        // =====================================================================

        /// <summary>
        /// Creates a primitive shape in the scene.
        /// </summary>
        public Dictionary<string, object> CreatePrimitive(Dictionary<string, object> args)
        {
            string type = ConversionHelpers.GetString(args, "type", "cube");
            // The name defaults to the type, and the registry overwrites on equal names, so two
            // unnamed cubes both register as "cube"; only the second stays tracked while the first
            // GameObject remains in the scene.
            string name = ConversionHelpers.GetString(args, "name", type);
            float width = ConversionHelpers.GetFloat(args, "width", 1f);
            float height = ConversionHelpers.GetFloat(args, "height", 1f);
            float depth = ConversionHelpers.GetFloat(args, "depth", 1f);
            string edge = ConversionHelpers.GetString(args, "edge", null);
            // Zero and null values are handed on unchanged to the TypeResolver instead of being
            // replaced with defaults at this level.
            int segments = ConversionHelpers.GetInt(args, "segments", 0);
            float taper = ConversionHelpers.GetFloat(args, "taper", 0f);
            float pitch = ConversionHelpers.GetFloat(args, "pitch", 0f);
            int sides = ConversionHelpers.GetInt(args, "sides", 0);
            float thickness = ConversionHelpers.GetFloat(args, "thickness", 0f);
            float angle = ConversionHelpers.GetFloat(args, "angle", 0f);
            string archShape = ConversionHelpers.GetString(args, "arch_shape", null);
            string profile = ConversionHelpers.GetString(args, "profile", null);
            bool smooth = ConversionHelpers.GetBool(args, "smooth", true);
            // Both parsers return null for a missing key, a non-list value, or fewer than two
            // usable points.
            List<UnityEngine.Vector3> path = ParsePathArg(args);
            UnityEngine.Vector2[] profilePoints = ParseProfilePointsArg(args);
            bool smoothProfile = ConversionHelpers.GetBool(args, "smooth_profile", false);
            int steps = ConversionHelpers.GetInt(args, "steps", 0);
            string direction = ConversionHelpers.GetString(args, "direction", null);

            // Grout/mosaic chipping
            int chips = ConversionHelpers.GetInt(args, "chips", 0);
            // chips and edge_chips decide whether chipping runs below; chip_size and chip_taper
            // are only passed through to MeshChipper, with a taper of 0.5 when none is given.
            float chipSize = ConversionHelpers.GetFloat(args, "chip_size", 0f);
            float edgeChips = ConversionHelpers.GetFloat(args, "edge_chips", 0f);
            float chipTaper = ConversionHelpers.GetFloat(args, "chip_taper", 0.5f);

            // Depth is not among these parameters; it reaches the object only through the
            // localScale set below, while Width and Height go both into these parameters and into
            // the scale.
            var parameters = new TypeResolver.PrimitiveParams
            {
                Segments = segments,
                Taper = taper,
                Pitch = pitch,
                Sides = sides,
                Profile = profile,
                ProfilePoints = profilePoints,
                SmoothProfile = smoothProfile,
                Path = path,
                Smooth = smooth,
                Width = width,
                Height = height,
                Steps = steps,
                Direction = direction,
                Thickness = thickness,
                Edge = edge,
                Angle = angle,
                ArchShape = archShape
            };
            // The struct is passed by readonly reference (in), so Create cannot change this copy.
            GameObject go = typeResolver.Create(type, name, buildRoot, in parameters);

            // A null result stops the call before scaling or registering, so the registry is
            // untouched and nothing is chipped.
            if (go == null)
            {
                return ErrorResult("Unknown type: " + type);
            }

            // Sweep keeps its own scale; all other types get the requested size.
            if (!type.Equals("sweep", StringComparison.OrdinalIgnoreCase))
            {
                // The scale is set before RegisterObject so the cached Bounds already reflect it;
                // width 2, height 1 and depth 3 give a localScale of (2, 1, 3).
                go.transform.localScale = new Vector3(width, height, depth);
            }

            // Apply grout/mosaic chipping for supported types
            if (chips > 0 || edgeChips > 0f)
            {
                // Chipping needs both a positive request and a type from chipSupportedTypes; a
                // request on any other type is dropped without a message.
                if (IsChipSupported(type))
                {
                    // The name's hash code serves as the seed, so objects with equal names get
                    // equal seeds within one process.
                    MeshChipper.ApplyToGameObject(go, chips, name.GetHashCode(), chipSize, edgeChips, chipTaper);
                }
            }

            // Registration comes after scaling and chipping so the cached Bounds cover the final
            // mesh.
            RegisterObject(name, go);

            // The message reports the requested size even for a sweep, whose scale was left alone.
            return SuccessResult("Created " + type + " '" + name + "' (" + width + "x" + height + "x" + depth + ")");
        }

        /// <summary>
        /// Creates an empty group GameObject as a transform parent.
        /// </summary>
        public Dictionary<string, object> CreateGroup(Dictionary<string, object> args)
        {
            // Groups default to the name "group", so unnamed groups replace one another in the
            // registry.
            string name = ConversionHelpers.GetString(args, "name", "group");

            var go = new GameObject(name);
            // worldPositionStays is false, so the new object keeps its default local transform and
            // sits at buildRoot's origin.
            go.transform.SetParent(buildRoot, false);
            // A group has no Renderer of its own, so its cached Bounds come from child renderers,
            // or from a unit box at its position while it has none; children added later need
            // RefreshBounds.
            RegisterObject(name, go);

            return SuccessResult("Created group '" + name + "'");
        }

        // =====================================================================
        // Placement - THE CORE ACTION
        // =====================================================================

        /// <summary>
        /// Places an object relative to an anchor or another object.
        /// Relations: "on-top-of", "next-to", "inside", "centered-on", "flush-with", "at-end-of"
        /// </summary>
        public Dictionary<string, object> PlaceRelative(Dictionary<string, object> args)
        {
            string objName = ConversionHelpers.GetString(args, "object", null);
            string anchorName = ConversionHelpers.GetString(args, "anchor", null);
            // The relation defaults to "on-top-of" and is matched case-insensitively in the switch
            // below.
            string relation = ConversionHelpers.GetString(args, "relation", "on-top-of");
            string face = ConversionHelpers.GetString(args, "face", null);
            string position = ConversionHelpers.GetString(args, "position", null);
            // gap is added along the placement direction by on-top-of, flush-with and next-to; the
            // other relations ignore it.
            float gap = ConversionHelpers.GetFloat(args, "gap", 0f);

            // The object check runs before the anchor check, so a call missing both reports only
            // the missing object.
            if (objName == null)
            {
                return ErrorResult("Missing 'object' parameter");
            }

            if (anchorName == null)
            {
                return ErrorResult("Missing 'anchor' parameter");
            }

            // A virtual anchor has no GameObject, and Unity's overloaded null test is also true
            // for destroyed objects, so both are reported as not found and never moved.
            if (!placedObjects.TryGetValue(objName, out var po) || po.GameObject == null)
            {
                return ErrorResult("Object not found: " + objName);
            }

            // Resolve anchor center, size, and orientation
            Vector3 anchorCenter;
            Vector3 anchorSize;
            // Only envelope anchors supply an orientation; a registered object used as an anchor
            // keeps world +Z, which then drives faces, position hints and the stored context.
            Vector3 forward = Vector3.forward;

            // Envelope anchors win over registry entries with the same name.
            if (envelopeBuilder.Anchors.TryGetValue(anchorName, out var anchor))
            {
                anchorCenter = anchor.Center;
                anchorSize = anchor.Size;
                forward = anchor.Forward;
            }
            else if (placedObjects.TryGetValue(anchorName, out var anchorObj))
            {
                // A registry anchor is its cached world-aligned box, possibly a virtual anchor's
                // synthesized one, and is only as current as that entry's last bounds refresh.
                anchorCenter = anchorObj.Bounds.center;
                anchorSize = anchorObj.Bounds.size;
            }
            else
            {
                return ErrorResult("Anchor not found: " + anchorName);
            }

            // The object's size is its cached world box, so a rotated object contributes its
            // enlarged box rather than its local dimensions.
            Vector3 objSize = po.Bounds.size;
            Vector3 targetPos = anchorCenter;

            // Calculate target position based on relation
            switch (relation.ToLowerInvariant())
            {
                case "on-top-of":
                    // Stacks the object's center above the anchor's top along world up: anchor
                    // center y 1 and height 2, object height 0.5 and gap 0 give y = 1 + 1 + 0.25 =
                    // 2.25, with x and z left at the anchor's center.
                    targetPos = anchorCenter + Vector3.up * (anchorSize.y * 0.5f + objSize.y * 0.5f + gap);
                    break;

                case "flush-with":
                    if (!string.IsNullOrEmpty(face))
                    {
                        // The center is pushed from the face center along the face normal by half
                        // the object's extent on that normal plus gap, so an axis-aligned object
                        // ends at the face; for normal (0, 0, 1) and an object 0.4 deep the offset
                        // is 0.2.
                        var flushFace = FaceResolver.Resolve(anchorCenter, anchorSize, forward, FaceResolver.ParseFace(face));
                        targetPos = flushFace.Center + flushFace.Normal * (GetDepthAlongNormal(objSize, flushFace.Normal) * 0.5f + gap);
                    }
                    // If no face specified, stay at anchor center
                    break;

                case "next-to":
                    // With a face this uses the same offset as flush-with. Without one it ignores
                    // forward and moves along world +X: anchor width 4, object width 1 and gap 0
                    // shift the center 2.5, so the two boxes meet.
                    if (!string.IsNullOrEmpty(face))
                    {
                        var nextFace = FaceResolver.Resolve(anchorCenter, anchorSize, forward, FaceResolver.ParseFace(face));
                        float objNormalSize = GetDepthAlongNormal(objSize, nextFace.Normal);
                        targetPos = nextFace.Center + nextFace.Normal * (objNormalSize * 0.5f + gap);
                    }
                    else
                    {
                        // Default: place to the right
                        targetPos = anchorCenter + Vector3.right * (anchorSize.x * 0.5f + objSize.x * 0.5f + gap);
                    }
                    break;

                case "centered-on":
                    // centered-on and inside both put the object's center on the anchor's center
                    // with no size check, so an object larger than the anchor extends past it.
                    targetPos = anchorCenter;
                    break;

                case "inside":
                    targetPos = anchorCenter;
                    break;

                case "at-end-of":
                    if (!string.IsNullOrEmpty(face))
                    {
                        var endFace = FaceResolver.Resolve(anchorCenter, anchorSize, forward, FaceResolver.ParseFace(face));
                        // The object's center lands on the face center, so half of it lies beyond
                        // the face; without a face the target stays at the anchor center, and gap
                        // is ignored either way.
                        targetPos = endFace.Center;
                    }
                    break;

                default:
                    // An unknown relation returns before anything is written, so the object keeps
                    // its position, rotation and placement context.
                    return ErrorResult("Unknown relation: " + relation);
            }

            // Apply position hint (left, right, back-left, etc.)
            if (!string.IsNullOrEmpty(position))
            {
                // The hint shifts by quarter sizes of the anchor on top of the relation's result;
                // see ApplyPosition.
                targetPos = ApplyPosition(targetPos, anchorCenter, anchorSize, forward, position);
            }

            // Apply offset after positioning
            if (args.TryGetValue("offset", out var offsetObj) && offsetObj is System.Collections.IList offsetArr && offsetArr.Count >= 3)
            {
                // The offset is in world units and comes after the hint but before snapping, so it
                // is rounded by the grid too; a value that is not a list of at least three entries
                // is ignored.
                targetPos += new Vector3(ConversionHelpers.ToFloat(offsetArr[0]), ConversionHelpers.ToFloat(offsetArr[1]), ConversionHelpers.ToFloat(offsetArr[2]));
            }

            // Snap to grid for clean coordinates
            targetPos = GridSnap.Snap(targetPos, GridSize);

            // Apply position
            po.GameObject.transform.position = targetPos;

            // Apply rotation
            ApplyRotation(po.GameObject, args);
            // Rotation and scale come after the position is set and both build on the current
            // transform, so repeating a placement with rotation 90 leaves the object turned 180
            // degrees.
            ApplyScale(po.GameObject, args);

            // Update bounds
            po.Bounds = CalculateBounds(po.GameObject);

            // Track placement context so the anchor can be re-resolved later
            po.PlacedAnchorName = anchorName;
            // PlacedFaceName may be null here because face is optional for this method, and the
            // stored forward is world +Z whenever the anchor came from the registry.
            po.PlacedFaceName = face;
            po.PlacedAnchorCenter = anchorCenter;
            po.PlacedAnchorSize = anchorSize;
            po.PlacedAnchorForward = forward;

            // The coordinates shown are the snapped world position, with two decimals each.
            return SuccessResult(
                "Placed '" + objName + "' " + relation + " '" + anchorName + "' at " +
                "(" + targetPos.x.ToString("F2") + ", " + targetPos.y.ToString("F2") + ", " + targetPos.z.ToString("F2") + ")"
            );
        }

        /// <summary>
        /// Places an object on a face of an anchor/structure.
        /// </summary>
        public Dictionary<string, object> PlaceOnFace(Dictionary<string, object> args)
        {
            string objName = ConversionHelpers.GetString(args, "object", null);
            string anchorName = ConversionHelpers.GetString(args, "anchor", null);
            // The face defaults to "front" and is parsed by FaceResolver; unlike PlaceRelative,
            // this method takes no relation, gap or offset.
            string face = ConversionHelpers.GetString(args, "face", "front");
            float inset = ConversionHelpers.GetFloat(args, "inset", 0f);

            if (objName == null)
            {
                return ErrorResult("Missing 'object' parameter");
            }

            if (anchorName == null)
            {
                return ErrorResult("Missing 'anchor' parameter");
            }

            if (!placedObjects.TryGetValue(objName, out var po) || po.GameObject == null)
            {
                return ErrorResult("Object not found: " + objName);
            }

            // Resolve anchor
            Vector3 anchorCenter;
            Vector3 anchorSize;
            Vector3 forward = Vector3.forward;

            if (envelopeBuilder.Anchors.TryGetValue(anchorName, out var anchor))
            {
                anchorCenter = anchor.Center;
                anchorSize = anchor.Size;
                forward = anchor.Forward;
            }
            else if (placedObjects.TryGetValue(anchorName, out var anchorObj))
            {
                anchorCenter = anchorObj.Bounds.center;
                anchorSize = anchorObj.Bounds.size;
            }
            else
            {
                return ErrorResult("Anchor not found: " + anchorName);
            }

            FaceResolver.Face parsedFace = FaceResolver.ParseFace(face);
            FaceResolver.FaceRect faceRect = FaceResolver.Resolve(anchorCenter, anchorSize, forward, parsedFace);
            // GetDepthAlongNormal takes the object's extent along the face normal from its cached
            // world size.
            float depth = GetDepthAlongNormal(po.Bounds.size, faceRect.Normal);
            // The object moves from the face center against the normal by half its depth plus the
            // inset: depth 0.2 and inset 0.1 give an offset of 0.2, and with inset 0 one side of
            // an axis-aligned object lies on the face plane, on the side opposite to flush-with's
            // result.
            Vector3 targetPos = faceRect.Center - faceRect.Normal * (inset + depth * 0.5f);

            // Apply position hint
            string position = ConversionHelpers.GetString(args, "position", null);
            if (!string.IsNullOrEmpty(position))
            {
                // On a face the hint slides only along the face's Right axis; "center" and unknown
                // hints leave the target unchanged.
                targetPos = ApplyPositionOnFace(targetPos, faceRect, po.Bounds.size, position);
            }

            // Snap to grid for clean coordinates
            targetPos = GridSnap.Snap(targetPos, GridSize);

            // As in PlaceRelative, rotation and scale follow the move and build on the current
            // transform, and the cache is refreshed after them.
            po.GameObject.transform.position = targetPos;
            ApplyRotation(po.GameObject, args);
            ApplyScale(po.GameObject, args);
            po.Bounds = CalculateBounds(po.GameObject);

            // Track placement context
            po.PlacedAnchorName = anchorName;
            // The stored face is never null here because of the "front" default.
            po.PlacedFaceName = face;
            po.PlacedAnchorCenter = anchorCenter;
            po.PlacedAnchorSize = anchorSize;
            po.PlacedAnchorForward = forward;

            return SuccessResult("Placed '" + objName + "' on " + face + " face of '" + anchorName + "'");
        }

        // =====================================================================
        // Utilities
        // =====================================================================

        /// <summary>
        /// Returns all objects and anchors as a JSON scene snapshot.
        /// </summary>
        public Dictionary<string, object> GetSceneObjects()
        {
            // Each listed object gets bounds recomputed live from its GameObject instead of the
            // cache, so objects moved by other code show current sizes here even without
            // RefreshBounds.
            var objList = new List<object>();
            foreach (var kv in placedObjects)
            {
                var po = kv.Value;
                // Virtual anchors and destroyed objects are left out of the list.
                if (po.GameObject == null) continue;

                var bounds = CalculateBounds(po.GameObject);
                // Rotation is reported as Unity Euler angles in degrees, each in the 0 to 360
                // range.
                Vector3 euler = po.GameObject.transform.eulerAngles;
                objList.Add(new Dictionary<string, object>
                {
                    ["name"] = po.Name,
                    ["position"] = FormatVector3(po.GameObject.transform.position),
                    ["rotation"] = FormatVector3(euler),
                    ["size"] = FormatVector3(bounds.size),
                    ["color"] = po.Color ?? ""
                });
            }

            var anchorList = new List<object>();
            // Envelope anchors are listed separately, with center, size and whether the builder
            // marked them as a surface.
            foreach (var kv in envelopeBuilder.Anchors)
            {
                var anchor = kv.Value;
                anchorList.Add(new Dictionary<string, object>
                {
                    ["name"] = anchor.Name,
                    ["center"] = FormatVector3(anchor.Center),
                    ["size"] = FormatVector3(anchor.Size),
                    ["is_surface"] = anchor.IsSurface
                });
            }

            // object_count is the raw registry count, so it can exceed the length of objects when
            // virtual anchors or destroyed objects are registered.
            var result = new Dictionary<string, object>
            {
                ["object_count"] = placedObjects.Count,
                ["anchor_count"] = envelopeBuilder.Anchors.Count,
                ["objects"] = objList,
                ["anchors"] = anchorList
            };

            return new Dictionary<string, object>
            {
                ["content"] = new List<object>
                {
                    new Dictionary<string, object>
                    {
                        // The snapshot is serialized into a JSON string and carried as the text of
                        // one content item rather than as nested dictionaries.
                        ["type"] = "text",
                        ["text"] = Json.Serialize(result)
                    }
                }
            };
        }

        /// <summary>
        /// Measures distance between two points.
        /// Points can be anchors or object names.
        /// </summary>
        public Dictionary<string, object> Measure(Dictionary<string, object> args)
        {
            string fromName = ConversionHelpers.GetString(args, "from", null);
            string toName = ConversionHelpers.GetString(args, "to", null);

            // Both names are required; there is no default endpoint.
            if (fromName == null || toName == null)
            {
                return ErrorResult("Missing 'from' or 'to' parameter");
            }

            // ResolvePosition falls back to the world origin for unknown names, so a misspelled
            // name still yields a result measured from or to (0, 0, 0) instead of an error.
            Vector3 from = ResolvePosition(fromName);
            Vector3 to = ResolvePosition(toName);

            // Real objects are measured by transform position and anchors by center; from (0, 0,
            // 0) to (3, 4, 0) gives distance 5 with delta_x 3 and delta_y 4, each rounded to three
            // decimals.
            float distance = Vector3.Distance(from, to);
            Vector3 delta = to - from;

            return new Dictionary<string, object>
            {
                ["content"] = new List<object>
                {
                    new Dictionary<string, object>
                    {
                        ["type"] = "text",
                        ["text"] = Json.Serialize(new Dictionary<string, object>
                        {
                            ["from"] = fromName,
                            ["to"] = toName,
                            ["distance"] = Math.Round(distance, 3),
                            ["delta_x"] = Math.Round(delta.x, 3),
                            ["delta_y"] = Math.Round(delta.y, 3),
                            ["delta_z"] = Math.Round(delta.z, 3)
                        })
                    }
                }
            };
        }

        /// <summary>
        /// Checks placement for collisions and floating warnings.
        /// </summary>
        public Dictionary<string, object> CheckPlacement(Dictionary<string, object> args)
        {
            // Without an "object" argument every registered name is checked; a given name that is
            // not registered is skipped, so the result is "ok".
            string targetName = ConversionHelpers.GetString(args, "object", null);
            var warnings = new List<object>();
            // Holds order-independent pair keys so a pair found while checking one name is not
            // reported again when the other name is checked.
            var seenCollisions = new HashSet<string>();
            var namesToCheck = targetName != null ? new string[] { targetName } : new List<string>(placedObjects.Keys).ToArray();

            foreach (var name in namesToCheck)
            {
                if (!placedObjects.TryGetValue(name, out var po)) continue;
                // Entries without a live GameObject, including virtual anchors, are never checked
                // themselves.
                if (po.GameObject == null) continue;

                // Check overlaps with all other objects
                foreach (var kv in placedObjects)
                {
                    if (kv.Key == name) continue;
                    // They are also skipped as the other side of a collision, though they still
                    // count as support in the floating check below.
                    if (kv.Value.GameObject == null) continue;

                    // The key puts the smaller name first under string.Compare, so "wall" against
                    // "door" and "door" against "wall" both give "door|wall".
                    string key = string.Compare(name, kv.Key) < 0 ? name + "|" + kv.Key : kv.Key + "|" + name;
                    if (seenCollisions.Contains(key)) continue;

                    // Overlaps come from the cached world-aligned Bounds on each axis; see
                    // GetOverlap.
                    float overlapX = GetOverlap(po.Bounds.min.x, po.Bounds.max.x, kv.Value.Bounds.min.x, kv.Value.Bounds.max.x);
                    float overlapY = GetOverlap(po.Bounds.min.y, po.Bounds.max.y, kv.Value.Bounds.min.y, kv.Value.Bounds.max.y);
                    float overlapZ = GetOverlap(po.Bounds.min.z, po.Bounds.max.z, kv.Value.Bounds.min.z, kv.Value.Bounds.max.z);

                    // Small threshold to account for floating-point precision in procedural geometry
                    const float overlapThreshold = 0.02f;
                    // All three axes must overlap by more than 0.02, so boxes that only touch or
                    // meet within that margin are not reported.
                    if (overlapX > overlapThreshold && overlapY > overlapThreshold && overlapZ > overlapThreshold)
                    {
                        // The reported volume is the product of the three overlaps: 0.5 by 0.5 by
                        // 0.1 gives 0.025, while 0.5 by 0.5 by 0.01 is not reported because z
                        // falls under the threshold.
                        float overlapVol = overlapX * overlapY * overlapZ;
                        warnings.Add(new Dictionary<string, object>
                        {
                            ["type"] = "collision",
                            ["object"] = name,
                            ["with"] = kv.Key,
                            ["message"] = string.Format("'{0}' overlaps with '{1}' (overlap: {2:F3} cubic meters)", name, kv.Key, overlapVol)
                        });
                        seenCollisions.Add(key);
                    }
                }

                // Check if floating (objects with min Y > 0.15 that don't contact any surface)
                if (po.Bounds.min.y > 0.15f)
                {
                    // Support starts false and is set by the first anchor or object that passes a
                    // test; objects whose bottom is at or below 0.15 skip this block and are never
                    // flagged.
                    bool supported = false;

                    // Check against anchors
                    foreach (var kv in envelopeBuilder.Anchors)
                    {
                        var anchor = kv.Value;
                        // An anchor supports the object when the object's bottom lies within 0.15
                        // of the anchor's vertical span: an anchor centered at y 1.5 and 3 tall
                        // spans 0 to 3, so a bottom from -0.15 to 3.15 counts, whatever the
                        // horizontal distance.
                        float anchorTopY = anchor.Center.y + anchor.Size.y * 0.5f;
                        float anchorBottomY = anchor.Center.y - anchor.Size.y * 0.5f;

                        // Object bottom is near anchor top or bottom (within tolerance)
                        if (Mathf.Abs(po.Bounds.min.y - anchorTopY) < 0.15f ||
                            Mathf.Abs(po.Bounds.min.y - anchorBottomY) < 0.15f ||
                            (po.Bounds.min.y >= anchorBottomY - 0.15f && po.Bounds.min.y <= anchorTopY + 0.15f))
                        {
                            supported = true;
                            break;
                        }
                    }

                    // Check against other objects
                    if (!supported)
                    {
                        // Other registry entries support the object only when their top is within
                        // 0.15 of its bottom, again regardless of x and z; virtual anchors take
                        // part through their synthesized Bounds.
                        foreach (var kv in placedObjects)
                        {
                            if (kv.Key == name) continue;
                            float otherMaxY = kv.Value.Bounds.max.y;

                            // Object bottom near other object's top (within 0.15m)
                            if (Mathf.Abs(otherMaxY - po.Bounds.min.y) < 0.15f)
                            {
                                supported = true;
                                break;
                            }
                        }
                    }

                    // Only an elevated object with no support gets a floating warning, which
                    // reports its bottom height.
                    if (!supported)
                    {
                        warnings.Add(new Dictionary<string, object>
                        {
                            ["type"] = "floating",
                            ["object"] = name,
                            ["message"] = string.Format("'{0}' appears to be floating (Y={1:F2}, no support detected)", name, po.Bounds.min.y)
                        });
                    }
                }
            }

            // Status is "ok" only with no warnings at all; collision and floating warnings are
            // counted together.
            string status = warnings.Count == 0 ? "ok" : "warnings";
            return new Dictionary<string, object>
            {
                ["content"] = new List<object>
                {
                    new Dictionary<string, object>
                    {
                        ["type"] = "text",
                        ["text"] = Json.Serialize(new Dictionary<string, object>
                        {
                            ["status"] = status,
                            ["warning_count"] = warnings.Count,
                            ["warnings"] = warnings
                        })
                    }
                }
            };
        }

        /// <summary>
        /// Adjusts properties of an existing object.
        /// </summary>
        public Dictionary<string, object> Adjust(Dictionary<string, object> args)
        {
            string objName = ConversionHelpers.GetString(args, "object", null);
            if (objName == null)
            {
                return ErrorResult("Missing 'object' parameter");
            }

            // Destroyed objects and virtual anchors are rejected, since the changes below need a
            // live transform.
            if (!placedObjects.TryGetValue(objName, out var po) || po.GameObject == null)
            {
                return ErrorResult("Object not found: " + objName);
            }

            // Sizes set localScale directly rather than multiplying, and only the given axes
            // change: a scale of (1, 2, 1) with width 3 becomes (3, 2, 1).
            if (args.ContainsKey("width") || args.ContainsKey("height") || args.ContainsKey("depth"))
            {
                Vector3 currentScale = po.GameObject.transform.localScale;
                if (args.ContainsKey("width"))
                {
                    currentScale.x = ConversionHelpers.GetFloat(args, "width", currentScale.x);
                }

                if (args.ContainsKey("height"))
                {
                    currentScale.y = ConversionHelpers.GetFloat(args, "height", currentScale.y);
                }

                if (args.ContainsKey("depth"))
                {
                    currentScale.z = ConversionHelpers.GetFloat(args, "depth", currentScale.z);
                }

                po.GameObject.transform.localScale = currentScale;
            }

            if (args.ContainsKey("color"))
            {
                // These four values are only stored on the record, nothing reaches the renderer
                // here, and a present key always overwrites the stored value, whereas SetMaterial
                // skips empty ones.
                po.Color = ConversionHelpers.GetString(args, "color", null);
            }

            if (args.ContainsKey("texture"))
            {
                po.Texture = ConversionHelpers.GetString(args, "texture", null);
            }

            if (args.ContainsKey("texture_scale"))
            {
                po.TextureScale = ConversionHelpers.GetFloat(args, "texture_scale", 0f);
            }

            if (args.ContainsKey("uv_mode"))
            {
                po.UvMode = ConversionHelpers.GetString(args, "uv_mode", null);
            }

            // Rotation and scale arguments run after the size change, so scale multiplies the new
            // size: width 2 with scale 3 ends at x = 6.
            ApplyRotation(po.GameObject, args);
            ApplyScale(po.GameObject, args);
            po.Bounds = CalculateBounds(po.GameObject);

            return SuccessResult("Adjusted '" + objName + "'");
        }

        /// <summary>
        /// Moves an object by axis-named distances relative to its current position.
        /// x = left/right, y = up/down, z = forward/back. Use negative values to reverse.
        /// </summary>
        public Dictionary<string, object> MoveRelative(Dictionary<string, object> args)
        {
            string objName = ConversionHelpers.GetString(args, "object", null);
            if (objName == null)
            {
                return ErrorResult("Missing 'object' parameter");
            }

            if (!placedObjects.TryGetValue(objName, out var po) || po.GameObject == null)
            {
                return ErrorResult("Object not found: " + objName);
            }

            // Missing axes default to 0, so only the named directions move; the deltas are along
            // world axes, not along the object's own rotated axes.
            float xDelta = ConversionHelpers.GetFloat(args, "x", 0f);
            float yDelta = ConversionHelpers.GetFloat(args, "y", 0f);
            float zDelta = ConversionHelpers.GetFloat(args, "z", 0f);

            Vector3 currentPos = po.GameObject.transform.position;
            Vector3 newPos = currentPos + new Vector3(xDelta, yDelta, zDelta);
            // The grid applies to the resulting position, not to the delta.
            newPos = GridSnap.Snap(newPos, GridSize);
            po.GameObject.transform.position = newPos;
            po.Bounds = CalculateBounds(po.GameObject);
            // The message uses the position read back from the transform after the write.
            newPos = po.GameObject.transform.position;

            return SuccessResult(
                "Moved '" + objName + "' to (" +
                newPos.x.ToString("F2") + ", " +
                newPos.y.ToString("F2") + ", " +
                newPos.z.ToString("F2") + ")"
            );
        }

        /// <summary>
        /// Sets color or texture on an object's material.
        /// Preserves existing color if only texture is provided; preserves texture if only color is provided.
        /// </summary>
        public Dictionary<string, object> SetMaterial(Dictionary<string, object> args)
        {
            string objName = ConversionHelpers.GetString(args, "object", null);
            string color = ConversionHelpers.GetString(args, "color", null);
            string texture = ConversionHelpers.GetString(args, "texture", null);
            float textureScale = ConversionHelpers.GetFloat(args, "texture_scale", 0f);
            // A missing texture_scale reads as 0, which the update below treats as not given.
            string uvMode = ConversionHelpers.GetString(args, "uv_mode", null);

            if (objName == null)
            {
                return ErrorResult("Missing 'object' parameter");
            }

            // Only registration is checked here; the GameObject check comes at the renderer step.
            if (!placedObjects.TryGetValue(objName, out var po))
            {
                return ErrorResult("Object not found: " + objName);
            }

            // Update stored values (preserve existing values if not provided)
            if (!string.IsNullOrEmpty(color))
            {
                // Empty or missing values keep the stored ones, so this method cannot clear a
                // stored colour or texture.
                po.Color = color;
            }

            if (!string.IsNullOrEmpty(texture))
            {
                po.Texture = texture;
            }

            // A scale of zero or below leaves the stored scale unchanged.
            if (textureScale > 0f)
            {
                po.TextureScale = textureScale;
            }

            if (!string.IsNullOrEmpty(uvMode))
            {
                po.UvMode = uvMode;
            }

            // Apply color to renderer material
            if (!string.IsNullOrEmpty(color) && po.GameObject != null)
            {
                var rend = po.GameObject.GetComponent<Renderer>();
                // An object without its own Renderer, such as a group, or without a GameObject, such
                // as a virtual anchor, only has the colour stored.
                // A stylesheet colour wins when it resolves; otherwise ParseColor is used.
                if (rend != null)
                {
                    // Resolve from stylesheet if available
                    Color c = stylesheet != null
                        ? stylesheet.GetPreviewColor(color) ?? ParseColor(color)
                        : ParseColor(color);
                    // Copying the shared material gives this renderer its own material, so other
                    // objects that share the original keep their colour. Later colours reuse that
                    // copy while the renderer still shows it.
                    var mat = po.ColorMaterial != null && rend.sharedMaterial == po.ColorMaterial
                        ? po.ColorMaterial
                        : new Material(rend.sharedMaterial);
                    mat.color = c;
                    rend.material = mat;
                    po.ColorMaterial = mat;
                }
            }

            // When only a texture is given, color is null and the message shows empty quotes,
            // since C# concatenates null as an empty string.
            string message = "Set color '" + color + "' on '" + objName + "'";
            if (!string.IsNullOrEmpty(texture))
            {
                message += " with texture '" + texture + "'";
            }

            return SuccessResult(message);
        }

        /// <summary>
        /// Clears all registered objects.
        /// </summary>
        public void Clear()
        {
            // Only the registry is emptied; GameObjects stay in the scene and the
            // EnvelopeBuilder's anchors are untouched.
            placedObjects.Clear();
        }

        /// <summary>
        /// Registers an existing GameObject as a placed object.
        /// </summary>
        public void RegisterExternalObject(string name, GameObject go)
        {
            // Takes the same path as objects created here, so an existing entry with that name is
            // replaced and the bounds come from the object's current renderers.
            RegisterObject(name, go);
        }

        /// <summary>
        /// Registers a virtual anchor (such as "architrave_with_cutout"). The anchor has no backing
        /// GameObject; its Bounds is synthesized from center+size so downstream placement logic
        /// (PlaceRelative against the anchor) works unchanged.
        /// For virtual anchors that represent an envelope with a cutout, cutoutHostDepth is the
        /// full envelope depth and cutoutLocalWidth/Height are the local hole dimensions.
        /// </summary>
        public void RegisterVirtualAnchor(
            string name,
            Vector3 center,
            Vector3 size,
            float cutoutHostDepth = 0f,
            float cutoutLocalWidth = 0f,
            float cutoutLocalHeight = 0f)
        {
            // Unlike RegisterObject, PlacedAnchorForward stays at its zero default here, and
            // colour, texture and placement fields stay empty.
            var po = new PlacedObject
            {
                Name = name,
                GameObject = null,
                Bounds = new Bounds(center, size),
                CutoutHostDepth = cutoutHostDepth,
                CutoutLocalWidth = cutoutLocalWidth,
                CutoutLocalHeight = cutoutLocalHeight,
            };
            // An existing entry with the same name, real or virtual, is replaced without warning.
            placedObjects[name] = po;
        }

        /// <summary>
        /// Removes a placed object by name.
        /// </summary>
        public void UnregisterObject(string name)
        {
            // Only the registry entry goes; the GameObject, if any, stays in the scene, and
            // removing an unknown name does nothing.
            placedObjects.Remove(name);
        }

        // =====================================================================
        // Internal helpers
        // =====================================================================

        private void RegisterObject(string name, GameObject go)
        {
            // Bounds are cached at registration; later transform changes need RefreshBounds or one
            // of the commands here that recompute them.
            var po = new PlacedObject
            {
                Name = name,
                GameObject = go,
                Bounds = CalculateBounds(go),
                // Default to world +Z for objects that have not been placed against an anchor yet.
                PlacedAnchorForward = Vector3.forward
            };
            // The indexer replaces any existing entry with the same name, dropping its colour,
            // material copy and placement context.
            placedObjects[name] = po;
        }

        /// <summary>
        /// Lookup order matches placement: envelope anchors first, then registry entries, using the
        /// transform position of a live object and the cached bounds center of a virtual or
        /// destroyed one.
        /// </summary>
        private Vector3 ResolvePosition(string name)
        {
            if (envelopeBuilder.Anchors.TryGetValue(name, out var anchor))
            {
                return anchor.Center;
            }

            if (placedObjects.TryGetValue(name, out var obj))
            {
                return obj.GameObject != null ? obj.GameObject.transform.position : obj.Bounds.center;
            }

            // Unknown names resolve to the origin instead of signalling failure, so Measure always
            // returns a result.
            return Vector3.zero;
        }

        private static Bounds CalculateBounds(GameObject go)
        {
            // Renderer.bounds is the world-space axis-aligned box, so rotation enlarges it and it
            // matches positions written in world space.
            var rend = go.GetComponent<Renderer>();
            if (rend != null)
            {
                return rend.bounds;
            }

            // Fallback: use transform position and scale
            Vector3 pos = go.transform.position;
            Vector3 scale = go.transform.localScale;

            // Try to get children bounds
            var children = go.GetComponentsInChildren<Renderer>();
            // Without its own renderer the object takes the union of every renderer below it, as
            // for a group with children.
            if (children.Length > 0)
            {
                Bounds combined = children[0].bounds;
                for (int i = 1; i < children.Length; i++)
                {
                    combined.Encapsulate(children[i].bounds);
                }

                return combined;
            }

            // The last fallback is a box at the world position sized by localScale alone, so a
            // fresh group with no children gives a 1 by 1 by 1 box.
            return new Bounds(pos, scale);
        }

        private static float GetDepthAlongNormal(Vector3 size, Vector3 normal)
        {
            // Projects the size onto the normal and drops the sign: size (2, 3, 4) with normal (0,
            // 0, 1) or (0, 0, -1) gives 4 either way.
            return Mathf.Abs(Vector3.Dot(size, normal));
        }

        private static float GetOverlap(float minA, float maxA, float minB, float maxB)
        {
            // Intervals [0, 2] and [1, 3] overlap by 1; disjoint intervals give a negative value
            // clamped to 0, and touching ones give exactly 0.
            float overlap = Mathf.Min(maxA, maxB) - Mathf.Max(minA, minB);
            return Mathf.Max(0f, overlap);
        }

        private Vector3 ApplyPosition(Vector3 pos, Vector3 anchorCenter, Vector3 anchorSize, Vector3 forward, string position)
        {
            // right is the horizontal perpendicular of forward; for forward (0, 0, 1) it is (1, 0,
            // 0). Offsets use the anchor's x size along right and its z size along forward, each
            // times a quarter.
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;

            switch (position.ToLowerInvariant())
            {
                case "center": return pos;
                // With an anchor 4 wide, "left" moves the target 1 along -right; "front-right"
                // with depth 2 adds 1 along right and 0.5 along forward. Unknown hints change
                // nothing.
                case "left": return pos - right * (anchorSize.x * 0.25f);
                case "right": return pos + right * (anchorSize.x * 0.25f);
                case "back-left": return pos - right * (anchorSize.x * 0.25f) - forward * (anchorSize.z * 0.25f);
                case "back-right": return pos + right * (anchorSize.x * 0.25f) - forward * (anchorSize.z * 0.25f);
                case "front-left": return pos - right * (anchorSize.x * 0.25f) + forward * (anchorSize.z * 0.25f);
                case "front-right": return pos + right * (anchorSize.x * 0.25f) + forward * (anchorSize.z * 0.25f);
                default: return pos;
            }
        }

        private Vector3 ApplyPositionOnFace(Vector3 pos, FaceResolver.FaceRect face, Vector3 objectSize, string position)
        {
            switch (position.ToLowerInvariant())
            {
                case "center": return pos;
                // The object slides along the face's Right axis until its edge meets the face
                // edge: face width 4 and object extent 1 along Right give a shift of 4 * 0.5 - 1 *
                // 0.5 = 1.5, leaving its outer edge 2 from the center.
                case "left": return pos - face.Right * (face.Width * 0.5f - Mathf.Abs(Vector3.Dot(objectSize, face.Right)) * 0.5f);
                case "right": return pos + face.Right * (face.Width * 0.5f - Mathf.Abs(Vector3.Dot(objectSize, face.Right)) * 0.5f);
                default: return pos;
            }
        }

        private static void ApplyRotation(GameObject go, Dictionary<string, object> args)
        {
            // Handle multiple rotations (array)
            if (args.TryGetValue("rotations", out var rotList) && rotList is System.Collections.IList rotations)
            {
                // Entries are applied in list order in the object's local space, so later
                // rotations turn about axes already moved by earlier ones; entries that are not
                // dictionaries are skipped.
                foreach (var rot in rotations)
                {
                    if (!(rot is Dictionary<string, object> rotDict))
                    {
                        continue;
                    }
                    
                    ApplySingleRotation(go, rotDict);
                }
                
                return; // Don't apply single rotation if multiple rotations were used
            }

            // Handle single rotation
            if (!args.ContainsKey("rotation"))
            {
                return;
            }

            // Support both number (degrees around Y) and object (axis + degrees)
            object rotObj = args["rotation"];
            
            // If it's a number, rotate around Y
            if (rotObj is int || rotObj is double || rotObj is long)
            {
                // Only a boxed int, long or double counts as a number; a float or a string matches
                // neither this test nor the dictionary test, so the rotation is ignored.
                float degrees = ConversionHelpers.ToFloat(rotObj);
                // Rotate adds to the current orientation in local space instead of setting an
                // absolute angle.
                go.transform.Rotate(Vector3.up, degrees, Space.Self);
                return;
            }

            // If it's an object with axis and degrees
            if (!(rotObj is Dictionary<string, object> rotDict2))
            {
                return;
            }
            
            ApplySingleRotation(go, rotDict2);
        }

        private static void ApplySingleRotation(GameObject go, Dictionary<string, object> rotDict)
        {
            // A missing axis means Y; an axis value that is not a string becomes null through the
            // as cast and also falls to Y below. A missing degrees value gives a 0-degree turn.
            string axisStr = rotDict.ContainsKey("axis") ? rotDict["axis"] as string : "Y";
            float degrees = rotDict.ContainsKey("degrees") ? ConversionHelpers.ToFloat(rotDict["degrees"]) : 0f;

            // Axis letters match regardless of case; anything other than X or Z, including Y,
            // selects Vector3.up.
            Vector3 axis = axisStr?.ToUpperInvariant() switch
            {
                "X" => Vector3.right,
                "Z" => Vector3.forward,
                _ => Vector3.up
            };

            go.transform.Rotate(axis, degrees, Space.Self);
        }

        private static void ApplyScale(GameObject go, Dictionary<string, object> args)
        {
            if (!args.ContainsKey("scale"))
            {
                return;
            }

            // Support both number (uniform scale) and object (per-axis scale)
            object scaleObj = args["scale"];
            
            // If it's a number, apply uniform scale
            if (scaleObj is int || scaleObj is double || scaleObj is long)
            {
                // A uniform number multiplies the current localScale, so scale 2 on (1, 3, 1)
                // gives (2, 6, 2); the same numeric types as in ApplyRotation are recognised.
                float uniformScale = ConversionHelpers.ToFloat(scaleObj);
                go.transform.localScale *= uniformScale;
                return;
            }

            // If it's an object with per-axis scale
            if (!(scaleObj is Dictionary<string, object> scaleDict))
            {
                return;
            }
            
            Vector3 currentScale = go.transform.localScale;
            // Per-axis factors also multiply, only the keys X, Y and Z are looked up, and an axis
            // not given keeps its current value.
            if (scaleDict.ContainsKey("X"))
            {
                currentScale.x *= ConversionHelpers.ToFloat(scaleDict["X"]);
            }

            if (scaleDict.ContainsKey("Y"))
            {
                currentScale.y *= ConversionHelpers.ToFloat(scaleDict["Y"]);
            }

            if (scaleDict.ContainsKey("Z"))
            {
                currentScale.z *= ConversionHelpers.ToFloat(scaleDict["Z"]);
            }

            go.transform.localScale = currentScale;
        }

        private static Color ParseColor(string colorName)
        {
            // Names are matched after lower-casing, so "Dark_Red" gives (0.6, 0, 0), and any
            // unrecognised name becomes magenta; SetMaterial only calls this with a non-empty
            // string.
            return colorName.ToLowerInvariant() switch
            {
                "red" => Color.red,
                "dark_red" => new Color(0.6f, 0f, 0f),
                "blue" => Color.blue,
                "green" => Color.green,
                "white" => Color.white,
                "black" => Color.black,
                "gray" => Color.gray,
                "dark_gray" => new Color(0.3f, 0.3f, 0.3f),
                "light_gray" => new Color(0.7f, 0.7f, 0.7f),
                "cream" => new Color(1f, 0.95f, 0.8f),
                "brown" => new Color(0.6f, 0.3f, 0.1f),
                "yellow" => Color.yellow,
                "orange" => new Color(1f, 0.5f, 0f),
                _ => Color.magenta
            };
        }

        private static string FormatVector3(Vector3 v)
        {
            // Formats each component with two decimals in the current culture, for example (1.00,
            // 2.50, -0.25) in an English culture.
            return "(" + v.x.ToString("F2") + ", " + v.y.ToString("F2") + ", " + v.z.ToString("F2") + ")";
        }

        private static List<Vector3> ParsePathArg(Dictionary<string, object> args)
        {
            // A missing or non-list "path" yields null, which CreatePrimitive passes on as no
            // path.
            if (!args.TryGetValue("path", out object raw))
            {
                return null;
            }

            var list = raw as System.Collections.IList;
            if (list == null)
            {
                return null;
            }

            var result = new List<Vector3>();
            foreach (object entry in list)
            {
                // An entry counts as a point when it is a list of at least three numbers, extra
                // values ignored, or already a Vector3; anything else is skipped silently.
                if (entry is System.Collections.IList pair && pair.Count >= 3)
                {
                    result.Add(new Vector3(
                        ConversionHelpers.ToFloat(pair[0]),
                        ConversionHelpers.ToFloat(pair[1]),
                        ConversionHelpers.ToFloat(pair[2])));
                }
                else if (entry is Vector3 v)
                {
                    result.Add(v);
                }
            }

            // Fewer than two usable points give null: [[0,0,0],[0,1,0]] yields two points, while a
            // single point or a list with no valid entries gives null.
            return result.Count >= 2 ? result : null;
        }

        private static Vector2[] ParseProfilePointsArg(Dictionary<string, object> args)
        {
            if (!args.TryGetValue("profile_points", out object raw))
            {
                return null;
            }

            var list = raw as System.Collections.IList;
            if (list == null)
            {
                return null;
            }

            var result = new List<Vector2>();
            foreach (object entry in list)
            {
                // Only lists of at least two values become points, with the first two read as x
                // and y.
                if (entry is System.Collections.IList pair && pair.Count >= 2)
                {
                    result.Add(new Vector2(
                        ConversionHelpers.ToFloat(pair[0]),
                        ConversionHelpers.ToFloat(pair[1])));
                }
            }

            // As with paths, at least two points are needed, otherwise null is returned and the
            // resolver receives no profile points.
            return result.Count >= 2 ? result.ToArray() : null;
        }

        private static Dictionary<string, object> SuccessResult(string message)
        {
            // Successful results carry one text item and no isError key at all rather than isError
            // set to false.
            return new Dictionary<string, object>
            {
                ["content"] = new List<object>
                {
                    new Dictionary<string, object>
                    {
                        ["type"] = "text",
                        ["text"] = message
                    }
                }
            };
        }

        private static Dictionary<string, object> ErrorResult(string message)
        {
            // Errors share the same content shape with isError true, so the message text is always
            // the first content item.
            return new Dictionary<string, object>
            {
                ["isError"] = true,
                ["content"] = new List<object>
                {
                    new Dictionary<string, object>
                    {
                        ["type"] = "text",
                        ["text"] = message
                    }
                }
            };
        }

        /// <summary>
        /// Represents an object placed in the scene with its bounds and properties.
        /// </summary>
        public class PlacedObject
        {
            /// <summary>
            /// The registry key and Name are the same string for each entry created by this class.
            /// </summary>
            public string Name;
            /// <summary>
            /// Null for virtual anchors; Unity also treats a destroyed object as null, and the
            /// commands here check that before moving anything.
            /// </summary>
            public GameObject GameObject;
            /// <summary>
            /// World-space axis-aligned box cached at registration and after each move made here;
            /// for a virtual anchor it is the synthesized center-and-size box.
            /// </summary>
            public Bounds Bounds;
            /// <summary>
            /// These are stored values; of them, only a colour given to SetMaterial is ever applied
            /// to the renderer by this class.
            /// </summary>
            public string Color;
            public string Texture;
            public float TextureScale;
            public string UvMode;
            /// <summary>The material copy SetMaterial gave this object's renderer.</summary>
            public Material ColorMaterial;

            // Original placement context — used to re-resolve this object's position
            // after an anchor moves.
            public string PlacedAnchorName;
            /// <summary>
            /// Copies of the anchor's values at the last placement, not live references; they stay
            /// unchanged when the anchor later moves or when MoveRelative shifts the object.
            /// </summary>
            public string PlacedFaceName;
            public Vector3 PlacedAnchorCenter;
            public Vector3 PlacedAnchorSize;
            public Vector3 PlacedAnchorForward;

            // Cutout host info: non-zero for virtual anchors registered with a cutout.
            public float CutoutHostDepth;   // envelope depth along surface normal (e.g. wall thickness)
            public float CutoutLocalWidth;  // hole extent along surface width
            public float CutoutLocalHeight; // hole extent along surface height
        }
    }
}
