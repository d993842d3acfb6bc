/*
 * Turns a compiled blueprint into GameObjects under one build root, sending every create, place
 * and material call through a shared SpatialResolver whose PlacedObjects registry is keyed by
 * object name. Build clears the previous result, creates the envelope, then builds components
 * strictly in blueprint order, so each one can anchor to envelope zones or to names registered by
 * the components before it. Each component goes to a repeat, array, compound or single-object
 * builder. A single object may then be replaced by cutout segments, a carved mesh, per-facet slabs
 * or a stone wall, rebuilt under the same name so later anchors find the replacement. Named
 * cutouts are registered as virtual anchors, and a name-to-component mapping is collected for
 * refine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;

namespace DraviDor
{
    /// <summary>
    /// Translates a compiled Blueprint AST into actual Unity scene objects.
    /// Manages the envelope, all primitives, and hole cutting.
    /// </summary>
    public class BlueprintBuilder
    {
        /// <summary>
        /// Every create, place, material and lookup goes through this resolver. Its PlacedObjects
        /// registry, keyed by name, is how later components find earlier ones and how the
        /// post-processing steps swap a placeholder for its replacement.
        /// </summary>
        private readonly SpatialResolver resolver;
        /// <summary>
        /// Owns the whole build: ClearBuild destroys all of its children, and every replacement
        /// group created in this class is parented to it.
        /// </summary>
        private readonly Transform buildRoot; // parent GameObject for the entire build
        /// <summary>
        /// Replaced with a new dictionary at the start of each Build and handed out in BuildResult,
        /// so a caller holding an earlier result keeps that result's mapping. Builders write to it
        /// only when they are given a non-negative component index.
        /// </summary>
        private Dictionary<string, RefineTracker.ComponentRef> nameMapping;

        /// <summary>
        /// Only stores the two collaborators; no scene state is touched until Build runs.
        /// </summary>
        public BlueprintBuilder(SpatialResolver resolver, Transform buildRoot)
        {
            this.resolver = resolver;
            this.buildRoot = buildRoot;
        }

        /// <summary>
        /// Build a complete scene from a Blueprint AST.
        /// Clears the existing build root (if any) and creates a fresh hierarchy.
        /// </summary>
        public BuildResult Build(Blueprint bp)
        {
            var warnings = new List<string>();

            // A fresh mapping for each build, so names from a previous blueprint never leak into
            // the refine lookup.
            nameMapping = new Dictionary<string, RefineTracker.ComponentRef>();

            // Clear existing build: destroy meshes we own, then all children.
            ClearBuild();
            // Order matters here. Owned meshes and child objects are removed before the resolver
            // is cleared. The envelope is then created before any component, because components
            // resolve their anchors against envelope zones and against objects placed earlier in
            // this same loop.
            resolver.Clear();

            // Create envelope
            var envelopeArgs = BuildEnvelopeArgs(bp);
            resolver.CreateEnvelope(envelopeArgs);

            int totalObjects = 0;

            // Components are built strictly in blueprint order, so a component can only anchor to
            // envelope zones or to names registered by the components before it.
            for (int i = 0; i < bp.Components.Count; i++)
            {
                var comp = bp.Components[i];
                // Only a null name is replaced. For a cube at index 3 the default is "cube_3".
                // Repeat and array builders derive their item names from this base name.
                string name = comp.Name ?? $"{comp.Type}_{i}";

                ComponentResult result = BuildComponent(comp, name, i);
                // A failed component becomes a warning such as "Component 2 (door): Anchor not
                // found: wall" and the loop moves on, so one bad component does not stop the rest
                // of the build.
                if (result.IsError)
                {
                    warnings.Add($"Component {i} ({name}): {result.Error}");
                    continue;
                }
                totalObjects += result.Count;
            }

            // Success is set to true on every path through Build and Error is left unset, so
            // failures show up only as Warnings. ObjectCount is the sum of the counts that each
            // builder reports.
            return new BuildResult
            {
                Success = true,
                ObjectCount = totalObjects,
                Warnings = warnings,
                NameMapping = nameMapping,
            };
        }

        /// <summary>
        /// Removes the previous build in two steps: first the generated meshes still referenced by
        /// MeshFilters under the root, then every child GameObject. The meshes must go first, while
        /// their filters can still be found.
        /// </summary>
        private void ClearBuild()
        {
            // Destroy meshes we generated inside this build root, so reusable meshes
            // owned by other systems are left alone.
            DestroyOwnedMeshes(buildRoot);

            // Walks the children from last to first, because DestroyImmediate removes a child at
            // once and would shift the indices of a forward walk, skipping every other child.
            for (int i = buildRoot.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(buildRoot.GetChild(i).gameObject);
            }
        }

        /// <summary>
        /// Destroy generated "_chipped" mesh assets anywhere under <paramref name="root"/>.
        /// </summary>
        public static void DestroyOwnedMeshes(Transform root)
        {
            // Destroying a GameObject does not destroy the Mesh asset its filter references, so
            // generated meshes are destroyed here explicitly. The "_chipped" name suffix marks
            // them, as on the MiteredFacet_chipped mesh built below, and meshes with other names
            // are left alone. GetComponentsInChildren without the includeInactive flag only visits
            // active objects.
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh != null && mf.sharedMesh.name.EndsWith("_chipped"))
                {
                    UnityEngine.Object.DestroyImmediate(mf.sharedMesh);
                }
            }
        }

        /// <summary>
        /// Packs the envelope spec into the loosely typed dictionary the resolver takes, with
        /// floats widened to double and vectors sent as object lists. Optional keys are left out
        /// when unset, so the resolver's own defaults apply.
        /// </summary>
        private Dictionary<string, object> BuildEnvelopeArgs(Blueprint bp)
        {
            var args = new Dictionary<string, object>();
            // Size is sent only when it has at least three entries. Extra entries are ignored, and
            // fewer than three drop the key entirely.
            if (bp.Envelope.Size != null && bp.Envelope.Size.Length >= 3)
            {
                args["size"] = new List<object>
                {
                    (double)bp.Envelope.Size[0],
                    (double)bp.Envelope.Size[1],
                    (double)bp.Envelope.Size[2],
                };
            }
            // Layers is sent even when it is zero, while layer_height needs a positive value and
            // forward a non-empty string.
            args["layers"] = bp.Envelope.Layers;
            if (bp.Envelope.LayerHeight > 0)
                args["layer_height"] = (double)bp.Envelope.LayerHeight;
            if (!string.IsNullOrEmpty(bp.Envelope.Forward))
                args["forward"] = bp.Envelope.Forward;

            // Forward aliases from the blueprint.
            if (bp.Aliases != null && bp.Aliases.Count > 0)
            {
                // Copies the aliases into a fresh dictionary of object values, so the resolver
                // gets the same untyped shape as the other arguments.
                var aliasArgs = new Dictionary<string, object>();
                foreach (var kvp in bp.Aliases)
                    aliasArgs[kvp.Key] = kvp.Value;
                args["aliases"] = aliasArgs;
            }
            return args;
        }

        /// <summary>
        /// Outcome of one component: either an error message, which Build turns into a warning, or
        /// the number of scene objects created.
        /// </summary>
        private struct ComponentResult
        {
            public bool IsError;
            public string Error;
            public int Count;
        }

        /// <summary>
        /// Result of a build. NameMapping maps build names back to their AST positions
        /// (component index, optional repeat sub-index) for refine.
        /// </summary>
        public struct BuildResult
        {
            public bool Success;
            public int ObjectCount;
            public List<string> Warnings;
            public string Error;
            /// <summary>
            /// The same dictionary instance as the builder's nameMapping for this build. Repeat
            /// entries map to (component index, repeat index) and other components to (component
            /// index, -1).
            /// </summary>
            public Dictionary<string, RefineTracker.ComponentRef> NameMapping;
        }

        /// <summary>
        /// Chooses the build path for one component. Spline resolution runs first and writes into
        /// comp, so a repeat expansion copies the sampled Path. After that, repeat takes priority
        /// over any relation, then come the two array relations, and everything else builds as a
        /// single object.
        /// </summary>
        private ComponentResult BuildComponent(BlueprintComponent comp, string name, int index)
        {
            // Spline/Path resolution: if spline is set, resolve path from referenced game object.
            if (!string.IsNullOrEmpty(comp.Spline) && (comp.Path == null || comp.Path.Count == 0))
                ResolveSplinePath(comp);

            // Repeat: expand and build multiple objects from same spec
            if (comp.Repeat != null && comp.Repeat.Count > 0)
            {
                return BuildRepeatComponent(comp, name, index);
            }

            // Array: repeat with positioning logic
            string relation = comp.Relation?.ToLowerInvariant() ?? "";

            if (relation == "array-on-face")
            {
                return BuildArrayComponent(comp, name);
            }

            if (relation == "array-on-path")
            {
                return BuildArrayPathComponent(comp, name);
            }

            return BuildSingleComponent(comp, name, index);
        }

        /// <summary>
        /// Creates one primitive, places it, colours it and records its mapping, then may replace
        /// it with a cutout, stone wall or tile build. compIndex is -1 for repeat entries, so their
        /// mapping is recorded by the repeat loop rather than here.
        /// </summary>
        private ComponentResult BuildSingleComponent(BlueprintComponent comp, string name, int compIndex = -1)
        {
            // Check if this is a compound component (struts, boards, etc.)
            var resolution = resolver.TypeResolver.Resolve(comp.Type);
            // Compound types from the component library skip everything below and expand into a
            // group of child objects instead.
            if (resolution.Type == TypeResolver.ResolvedType.CompoundComponent)
            {
                return BuildCompoundComponent(comp, name, resolution.CompoundDef, compIndex);
            }

            float w = comp.Width;
            float h = comp.Height;
            float d = comp.Depth;

            // flush-with: take missing width/height from the target face.
            string relLower0 = comp.Relation?.ToLowerInvariant() ?? "";
            // For flush-with, a zero width or height is taken from the anchor face: on a 4 x 3
            // face, width 0 and height 2 becomes 4 x 2. If the face cannot be resolved the zeros
            // stay, and zero sizes are not sent to CreatePrimitive.
            if (relLower0 == "flush-with" && !string.IsNullOrEmpty(comp.Face) && (w == 0 || h == 0))
            {
                var faceRef = ResolveFaceRect(comp.Anchor, comp.Face);
                if (faceRef.HasValue)
                {
                    if (w == 0) w = faceRef.Value.Width;
                    if (h == 0) h = faceRef.Value.Height;
                }
            }

            // Margin around an anchor: size from the anchor's cutout dims (or bounds) plus margin.
            if (comp.Margin > 0 && w == 0 && h == 0 && resolver.PlacedObjects.TryGetValue(comp.Anchor, out var marginTarget))
            {
                // Apply margin on top of cutout local dims (actual hole opening).
                w = marginTarget.CutoutLocalWidth > 0f
                    ? marginTarget.CutoutLocalWidth + 2f * comp.Margin
                    : marginTarget.Bounds.size.x + 2f * comp.Margin;
                // Margin sizing runs only when both width and height are zero and the anchor is a
                // registered object. Each dimension grows by twice the margin: a cutout 1.2 wide
                // with margin 0.1 gives 1.4. When the anchor has no cutout dimensions, its world
                // bounds are used instead.
                h = marginTarget.CutoutLocalHeight > 0f
                    ? marginTarget.CutoutLocalHeight + 2f * comp.Margin
                    : marginTarget.Bounds.size.y + 2f * comp.Margin;
            }

            // Unspecified depth centered on a cutout: use the host wall's depth so the
            // box spans the full opening.
            if (d == 0 && relLower0 == "centered-on"
                && resolver.PlacedObjects.TryGetValue(comp.Anchor, out var depthTarget)
                && depthTarget.GameObject == null && depthTarget.CutoutHostDepth > 0)
            {
                // Applies only to centered-on with depth 0 and an anchor entry that has no
                // GameObject but reports a host depth. For a host depth of 0.35, the new box
                // becomes 0.35 deep and spans the whole opening. RegisterCutoutAnchors passes the
                // wall depth when it registers named cutouts.
                d = depthTarget.CutoutHostDepth;
            }

            // Only positive numbers and non-empty strings are sent, so an unset field leaves the
            // choice to the resolver's primitive factory. Type and name are always present, and
            // name is the key the object is registered under.
            var createArgs = new Dictionary<string, object>
            {
                ["type"] = comp.Type,
                ["name"] = name,
            };
            if (w > 0) createArgs["width"] = (double)w;
            if (h > 0) createArgs["height"] = (double)h;
            if (d > 0) createArgs["depth"] = (double)d;
            if (comp.Chips > 0) createArgs["chips"] = comp.Chips;
            if (comp.ChipSize > 0) createArgs["chip_size"] = (double)comp.ChipSize;
            if (comp.EdgeChips > 0) createArgs["edge_chips"] = (double)comp.EdgeChips;
            if (!string.IsNullOrEmpty(comp.Edge)) createArgs["edge"] = comp.Edge;
            if (comp.Segments > 0) createArgs["segments"] = comp.Segments;
            if (comp.Taper > 0) createArgs["taper"] = (double)comp.Taper;
            if (comp.Pitch > 0) createArgs["pitch"] = (double)comp.Pitch;
            if (comp.Sides > 0) createArgs["sides"] = comp.Sides;
            if (comp.Thickness > 0) createArgs["thickness"] = (double)comp.Thickness;
            if (comp.Angle > 0) createArgs["angle"] = (double)comp.Angle;
            if (!string.IsNullOrEmpty(comp.ArchShape)) createArgs["arch_shape"] = comp.ArchShape;
            if (comp.Steps > 0) createArgs["steps"] = comp.Steps;
            if (!string.IsNullOrEmpty(comp.Direction)) createArgs["direction"] = comp.Direction;
            if (!string.IsNullOrEmpty(comp.Profile)) createArgs["profile"] = comp.Profile;

            // Profile-points polygon (for `polygon` primitive type).
            if (comp.ProfilePoints != null && comp.ProfilePoints.Count > 0)
            {
                // Each profile point sends its first two coordinates; each path point below sends
                // three. Shorter point arrays would fail on indexing.
                var ppArg = new List<object>();
                foreach (var p in comp.ProfilePoints)
                    ppArg.Add(new List<object> { (double)p[0], (double)p[1] });
                createArgs["profile_points"] = ppArg;
            }
            if (comp.SmoothProfile) createArgs["smooth_profile"] = true;
            // Sweep path (for `sweep` primitive):
            //   path: [[x,y,z], [x,y,z], ...]
            if (comp.Path != null && comp.Path.Count > 0)
            {
                var pathArg = new List<object>();
                foreach (var p in comp.Path)
                    pathArg.Add(new List<object> { (double)p[0], (double)p[1], (double)p[2] });
                createArgs["path"] = pathArg;
            }
            // Smooth is sent only as an explicit false; when it is true the key is omitted.
            // ResolveSplinePath sets Smooth to false, so a sampled spline arrives here already
            // dense.
            if (!comp.Smooth) createArgs["smooth"] = false; // explicit opt-out of smoothing

            // The lookups by name that follow expect CreatePrimitive to have registered the new
            // object in PlacedObjects under name.
            resolver.CreatePrimitive(createArgs);

            // Place via the appropriate relation
            string relLower = comp.Relation?.ToLowerInvariant() ?? "";
            // on-face and flush-with with a face go through PlaceOnFace. on-top-of, every other
            // relation, and on-face or flush-with without a face go through PlaceRelative.
            if (relLower == "on-face" || relLower == "flush-with" || relLower == "on-top-of")
            {
                if (!string.IsNullOrEmpty(comp.Face))
                {
                    if (relLower == "on-face" || relLower == "flush-with")
                    {
                        // Use PlaceOnFace which respects relation semantics
                        var faceArgs = BuildPlaceOnFaceArgs(comp, name);
                        resolver.PlaceOnFace(faceArgs);

                        // Apply offset if specified (X/Y/Z nudge)
                        if (comp.Offset != null && comp.Offset.Length >= 3
                            && (comp.Offset[0] != 0 || comp.Offset[1] != 0 || comp.Offset[2] != 0)
                            && resolver.PlacedObjects.TryGetValue(name, out var po)
                            && po.GameObject != null)
                        {
                            var offsetObj = po.GameObject;
                            // PlaceOnFace args carry no offset, so a non-zero offset is added here
                            // in world units and the result is snapped to the grid. For example,
                            // an offset of (0, 0.5, 0) lifts the object half a unit before
                            // snapping. RefreshBounds keeps the registered bounds in step with the
                            // moved transform.
                            offsetObj.transform.position = GridSnap.Snap(
                                offsetObj.transform.position + new Vector3(comp.Offset[0], comp.Offset[1], comp.Offset[2]),
                                resolver.GridSize);
                            resolver.RefreshBounds(name);
                        }
                    }
                    else
                    {
                        // on-top-of with face: use PlaceRelative on top
                        var relArgs = BuildPlaceRelativeArgs(comp, name);
                        resolver.PlaceRelative(relArgs);
                    }
                }
                else
                {
                    var relArgs = BuildPlaceRelativeArgs(comp, name);
                    resolver.PlaceRelative(relArgs);
                }
            }
            else
            {
                var relArgs = BuildPlaceRelativeArgs(comp, name);
                resolver.PlaceRelative(relArgs);
            }

            // Set color/texture
            if (!string.IsNullOrEmpty(comp.Color))
            {
                // Material is applied only when a colour is given, so a texture without a colour
                // is never applied here.
                resolver.SetMaterial(BuildSetMaterialArgs(name, comp.Color, comp.Texture, comp.TextureScale, comp.UvMode));
            }

            // Record name→AST mapping for refine.
            if (compIndex >= 0 && nameMapping != null)
                nameMapping[name] = new RefineTracker.ComponentRef(compIndex, -1);

            // count starts at the single placed primitive. Cutout and stone-wall builders replace
            // it with their own totals because they destroy the primitive; the surface overlay
            // keeps the primitive and adds its tiles.
            int count = 1;

            // Surface override: exterior wall tiles on a plain cube or wedge.
            // Cutout path already handles surface generation internally, so skip it there.
            if (comp.Cutouts != null && comp.Cutouts.Count > 0)
            {
                // Wedges and n-gon prisms have their own cutout handling.
                if (comp.Type == "wedge")
                    count = ApplyWedgeCutouts(comp, name);
                else if (comp.Type == "ngon_prism")
                    count = ApplyNgonCutouts(comp, name);
                else
                    count = ApplyCutouts(comp, name);
            }
            else if (comp.Wall != null && string.Equals(comp.Type, "cube", StringComparison.OrdinalIgnoreCase))
            {
                // Procedural stone wall path (level + path forms; mortar gap layout).
                count = ApplyStoneWall(comp, name);
            }
            else if (comp.Surface != null)
            {
                // This type check is case-sensitive, while the stone wall check above ignores
                // case. A Surface on any type other than cube or wedge produces no tiles.
                if (comp.Type == "cube" || comp.Type == "wedge")
                {
                    count += ApplySurfacePlainWall(comp, name);
                }
            }

            return new ComponentResult { Count = count };
        }

        // ==================================================================
        // Compound component: expand into multiple child GameObjects
        // ==================================================================

        private ComponentResult BuildCompoundComponent(BlueprintComponent comp, string name, ComponentLibrary.CompoundComponentDef def, int compIndex = -1)
        {
            // 1. Resolve parameters
            var resolvedParams = CompoundExpander.ResolveParams(def, comp);
            // Missing width and height default to 1 and depth to 0.03. These totals size the
            // placement shell and are passed to every child's metric and position calculation.
            float totalW = resolvedParams.ContainsKey("width") ? resolvedParams["width"] : 1f;
            float totalH = resolvedParams.ContainsKey("height") ? resolvedParams["height"] : 1f;
            float totalD = resolvedParams.ContainsKey("depth") ? resolvedParams["depth"] : 0.03f;

            // 2. Create parent as a plain cube (invisible bounding shell for placement)
            var createArgs = new Dictionary<string, object>
            {
                ["type"] = "cube",
                ["name"] = name,
                ["width"] = (double)totalW,
                ["height"] = (double)totalH,
                ["depth"] = (double)totalD,
            };
            // A plain cube of the total size is created only so the standard placement code can
            // position it. Its pose is captured afterwards and the cube itself is discarded.
            resolver.CreatePrimitive(createArgs);

            // 3. Place relative to anchor
            string relLower = comp.Relation?.ToLowerInvariant() ?? "";
            // Same placement choice and offset nudge as in BuildSingleComponent, applied to the
            // placeholder cube.
            if (relLower == "on-face" || relLower == "flush-with" || relLower == "on-top-of")
            {
                if (!string.IsNullOrEmpty(comp.Face))
                {
                    if (relLower == "on-face" || relLower == "flush-with")
                    {
                        resolver.PlaceOnFace(BuildPlaceOnFaceArgs(comp, name));

                        // Apply offset if specified (X/Y/Z nudge)
                        if (comp.Offset != null && comp.Offset.Length >= 3
                            && (comp.Offset[0] != 0 || comp.Offset[1] != 0 || comp.Offset[2] != 0)
                            && resolver.PlacedObjects.TryGetValue(name, out var po)
                            && po.GameObject != null)
                        {
                            var offsetObj = po.GameObject;
                            offsetObj.transform.position = GridSnap.Snap(
                                offsetObj.transform.position + new Vector3(comp.Offset[0], comp.Offset[1], comp.Offset[2]),
                                resolver.GridSize);
                            resolver.RefreshBounds(name);
                        }
                    }
                    else
                    {
                        resolver.PlaceRelative(BuildPlaceRelativeArgs(comp, name));
                    }
                }
                else
                {
                    resolver.PlaceRelative(BuildPlaceRelativeArgs(comp, name));
                }
            }
            else
            {
                resolver.PlaceRelative(BuildPlaceRelativeArgs(comp, name));
            }

            // Get the parent's world position/rotation for child positioning
            if (!resolver.PlacedObjects.TryGetValue(name, out var parent) || parent.GameObject == null)
                return new ComponentResult { IsError = true, Error = "Failed to place compound component" };

            // The pose is captured before the cube is destroyed. The shell below takes this
            // position and rotation, so children laid out in local space land where the cube was.
            var parentPos = parent.GameObject.transform.position;
            var parentRot = parent.GameObject.transform.rotation;

            // Destroy the placeholder cube mesh — children provide the visuals
            UnityEngine.Object.DestroyImmediate(parent.GameObject);
            // Unregistering frees the name. It is registered again for the empty shell only after
            // all children exist, so the name never points at the destroyed cube.
            resolver.UnregisterObject(name);

            // Create empty GameObject at the same position as the parent
            // (children are parented to this shell for hierarchy organization)
            var parentGo = new GameObject(name);
            // SetParent with worldPositionStays false, followed by setting the world position and
            // rotation, places the shell correctly whatever transform buildRoot has.
            parentGo.transform.SetParent(buildRoot, false);
            parentGo.transform.position = parentPos;
            parentGo.transform.rotation = parentRot;

            // Track child GameObjects by index for parent/child hierarchy
            int createdCount = 0;
            // One slot per child definition, holding the first instance of a repeated child. Slots
            // stay null for children the type resolver could not create, and the hierarchy pass
            // skips those.
            var childGameObjects = new GameObject[def.children.Count];

            // Pre-resolve string params (for color_param, texture_param)
            var resolvedStrings = CompoundExpander.ResolveStringParams(def, comp);

            // 4. Create child components
            for (int ci = 0; ci < def.children.Count; ci++)
            {
                var child = def.children[ci];

                // Check for repeated child (repeat_x/y/z param → tiled intermediate)
                var repeat = CompoundExpander.ParseRepeatParams(child.repeatParams, resolvedParams);
                // A child without repeat parameters is built exactly once.
                int repeatCount = repeat.HasValue ? repeat.Value.Count : 1;

                for (int ri = 0; ri < repeatCount; ri++)
                {
                    // Repeated children are named "_child_{ci}_{ri}" and single ones
                    // "_child_{ci}"; for example, the third copy of child 1 of "shelf" is
                    // "shelf_child_1_2".
                    string childName = repeatCount > 1
                        ? $"{name}_child_{ci}_{ri}"
                        : $"{name}_child_{ci}";

                    var metrics = CompoundExpander.ParseChildMetrics(
                        child.additionalParams, resolvedParams,
                        totalW, totalH, totalD);

                    string childType = child.type ?? "cube";
                    var childGo = resolver.TypeResolver.Create(childType, childName, parentGo.transform);
                    // A child the resolver cannot create is skipped: it is not registered,
                    // coloured or counted.
                    if (childGo == null)
                        continue;

                    // Children are sized through local scale, so metric values are in the shell's
                    // local units.
                    childGo.transform.localScale = new Vector3(metrics.Width, metrics.Height, metrics.Depth);

                    var childLocalPos = CompoundExpander.ComputeChildPosition(
                        child.position, totalW, totalH, metrics.Width, metrics.Height, metrics.Offset);

                    // Position each repeated child along its repeat axis, offset from center.
                    if (repeat.HasValue)
                    {
                        // Spreads the copies symmetrically about the computed position. With 3
                        // copies and stride 0.5, center is 1 and the offsets are -0.5, 0 and 0.5
                        // along the repeat axis.
                        float center = (repeatCount - 1) * 0.5f;
                        float along = (ri - center) * repeat.Value.Stride;
                        childLocalPos[repeat.Value.Axis] += along;
                    }

                    childGo.transform.localPosition = childLocalPos;

                    // Cache the first child of each repeated group as the parent for parent_child lookups.
                    if (ri == 0)
                        childGameObjects[ci] = childGo;

                    // Each child is registered under its own name, so later components and refine
                    // can address individual parts.
                    resolver.RegisterExternalObject(childName, childGo);

                    // Per-child material selection. alt-color fires on odd indices when set.
                    string childColorRaw = child.color;
                    // colorAlt replaces the colour on odd copies (1, 3, ...) of a repeated child,
                    // but only when it resolves to a non-empty colour.
                    if (repeat.HasValue && ri % 2 == 1 && !string.IsNullOrEmpty(child.colorAlt)
                        && !string.IsNullOrEmpty(CompoundExpander.ResolveColor(child.colorAlt, resolvedStrings)))
                    {
                        childColorRaw = child.colorAlt;
                    }
                    string resolvedColor = CompoundExpander.ResolveColor(childColorRaw, resolvedStrings);
                    // Fallback order is the child's resolved colour, then the component's colour;
                    // texture follows the same order. With no colour at all there is no material
                    // call.
                    if (string.IsNullOrEmpty(resolvedColor))
                        resolvedColor = comp.Color;
                    string resolvedTexture = CompoundExpander.ResolveTexture(child.texture, resolvedStrings);
                    if (string.IsNullOrEmpty(resolvedTexture))
                        resolvedTexture = comp.Texture;
                    if (!string.IsNullOrEmpty(resolvedColor))
                    {
                        resolver.SetMaterial(BuildSetMaterialArgs(
                            childName, resolvedColor, resolvedTexture,
                            comp.TextureScale, comp.UvMode));
                    }

                    createdCount++;
                }
            }

            // 4b. Establish parent/child hierarchy for children with parent_child references
            for (int ci = 0; ci < def.children.Count; ci++)
            {
                // The hierarchy pass runs after all children exist, so a child can reference a
                // later sibling. worldPositionStays true keeps each child exactly where it was
                // placed.
                int parentIdx = def.children[ci].parentChild;
                if (parentIdx < 0 || parentIdx >= childGameObjects.Length || parentIdx == ci)
                    continue; // no reference, out of range, or self-reference (safety)
                if (childGameObjects[ci] == null || childGameObjects[parentIdx] == null)
                    continue;

                childGameObjects[ci].transform.SetParent(childGameObjects[parentIdx].transform, true);
            }

            // 5. Register the parent GameObject under its name
            resolver.RegisterExternalObject(name, parentGo);

            // 6. Set material on parent too (for PlacedObject.Color tracking)
            if (!string.IsNullOrEmpty(comp.Color))
            {
                // SetMaterial addresses the object by name, so this call must follow the shell's
                // registration above.
                resolver.SetMaterial(BuildSetMaterialArgs(name, comp.Color, comp.Texture, comp.TextureScale, comp.UvMode));
            }

            // Record name mapping for refine
            if (compIndex >= 0 && nameMapping != null)
                nameMapping[name] = new RefineTracker.ComponentRef(compIndex, -1);

            // Counts the created children only, not the shell.
            return new ComponentResult { Count = createdCount };
        }

        // ==================================================================
        // Repeat expansion: generate N components from a repeat list
        // ==================================================================

        private ComponentResult BuildRepeatComponent(BlueprintComponent comp, string baseName, int compIndex = -1)
        {
            // Builds each repeat entry as a component of its own through BuildComponent, so an
            // entry can take any path, including arrays or compounds.
            int builtCount = 0;

            for (int i = 0; i < comp.Repeat.Count; i++)
            {
                var entry = comp.Repeat[i];

                // Build synthetic BlueprintComponent for this repeat entry
                string entryName = entry.Name ?? $"{baseName}_{i}";

                // The copy inherits every field from the parent, with per-entry name, colour,
                // texture and offset taking priority. Repeat is cleared so BuildComponent does not
                // expand it again.
                var expanded = new BlueprintComponent
                {
                    Name = entryName,
                    Type = comp.Type,
                    Anchor = comp.Anchor,
                    Face = comp.Face,
                    Relation = comp.Relation,
                    Position = comp.Position,
                    Color = entry.Color ?? comp.Color,
                    Texture = entry.Texture ?? comp.Texture,
                    TextureScale = comp.TextureScale,
                    UvMode = comp.UvMode,
                    Gap = comp.Gap,
                    Count = comp.Count,
                    Spacing = comp.Spacing,
                    Width = comp.Width,
                    Height = comp.Height,
                    Depth = comp.Depth,
                    Margin = comp.Margin,
                    Rotations = comp.Rotations,
                    Scale = comp.Scale,
                    Cutouts = comp.Cutouts,
                    Surface = comp.Surface,
                    Wall = comp.Wall,
                    Steps = comp.Steps,
                    Direction = comp.Direction,
                    Chips = comp.Chips,
                    ChipSize = comp.ChipSize,
                    EdgeChips = comp.EdgeChips,
                    Segments = comp.Segments,
                    Taper = comp.Taper,
                    Pitch = comp.Pitch,
                    Sides = comp.Sides,
                    Profile = comp.Profile,
                    Path = comp.Path,
                    Smooth = comp.Smooth,
                    Spline = comp.Spline,
                    Align = comp.Align,
                    Closed = comp.Closed,
                    Edge = comp.Edge,
                    ProfilePoints = comp.ProfilePoints,
                    SmoothProfile = comp.SmoothProfile,
                    Thickness = comp.Thickness,
                    Angle = comp.Angle,
                    ArchShape = comp.ArchShape,
                    Repeat = null, // clear repeat for sub-component

                    // Apply per-entry offset (Repeat schema: [{name?, color?, offset?, texture?}]).
                    Offset = entry.Offset ?? comp.Offset,
                };

                // Copy parameters
                foreach (var kvp in comp.Parameters)
                    expanded.Parameters[kvp.Key] = kvp.Value;

                // Index -1 keeps the inner builders from recording the entry without its repeat
                // position. The mapping is written below with both indices, and only for entries
                // that built.
                var result = BuildComponent(expanded, entryName, -1);
                if (!result.IsError)
                {
                    builtCount += result.Count;
                    // Record name→AST (with repeat index) for refine
                    if (compIndex >= 0 && nameMapping != null)
                        nameMapping[entryName] = new RefineTracker.ComponentRef(compIndex, i);
                }
            }

            // Failed entries are dropped without a message: their errors are not returned, and
            // this result is never an error.
            return new ComponentResult { Count = builtCount };
        }

        // ==================================================================
        // Array expansion: multiple items positioned across a face
        // ==================================================================

        private ComponentResult BuildArrayComponent(BlueprintComponent comp, string baseName)
        {
            // Rejected before any object is created.
            if (comp.Count <= 0)
                return new ComponentResult { IsError = true, Error = "array-on-face requires count > 0" };

            var arrayArgs = new Dictionary<string, object>
            {
                ["item_type"] = comp.Type,
                ["item_name"] = baseName,
                ["anchor"] = comp.Anchor,
                ["face"] = comp.Face ?? "front",
                ["count"] = comp.Count,
            };
            if (comp.Width > 0) arrayArgs["item_width"] = (double)comp.Width;
            if (comp.Height > 0) arrayArgs["item_height"] = (double)comp.Height;
            if (comp.Depth > 0) arrayArgs["item_depth"] = (double)comp.Depth;
            if (!string.IsNullOrEmpty(comp.Spacing)) arrayArgs["spacing"] = comp.Spacing;
            if (!string.IsNullOrEmpty(comp.Color)) arrayArgs["color"] = comp.Color;
            if (comp.Parameters.TryGetValue("inset", out var insetVal))
                arrayArgs["inset"] = insetVal;

            // Resolve face rect from anchor
            Vector3 anchorCenter = Vector3.zero;
            Vector3 anchorSize = Vector3.zero;
            Vector3 anchorForward = Vector3.forward;

            // Envelope zones are tried before placed objects, and only a zone supplies a forward
            // direction; otherwise Vector3.forward is used. An anchor that is neither fails the
            // whole array.
            if (resolver.EnvelopeBuilder.Anchors.TryGetValue(comp.Anchor, out var zone))
            {
                anchorCenter = zone.Center;
                anchorSize = zone.Size;
                anchorForward = zone.Forward;
            }
            else if (resolver.PlacedObjects.TryGetValue(comp.Anchor, out var placed))
            {
                anchorCenter = placed.Bounds.center;
                anchorSize = placed.Bounds.size;
            }
            else
            {
                return new ComponentResult { IsError = true, Error = "Anchor not found: " + comp.Anchor };
            }

            var face = FaceResolver.ParseFace(comp.Face ?? "front");
            var faceRect = FaceResolver.Resolve(anchorCenter, anchorSize, anchorForward, face);

            // Compute spacing
            float itemW = comp.Width > 0 ? comp.Width : 1f;
            // Item defaults are 1 x 1 x 0.1. Only the width goes to the placer for spacing; height
            // and depth only size the primitive.
            float itemH = comp.Height > 0 ? comp.Height : 1f;
            float itemD = comp.Depth > 0 ? comp.Depth : 0.1f;

            // The inset parameter is accepted as double, int or long; any other type leaves it at
            // 0.
            float inset = 0f;
            if (comp.Parameters.TryGetValue("inset", out var insetO))
            {
                if (insetO is double iDbl) inset = (float)iDbl;
                else if (insetO is int iInt) inset = iInt;
                else if (insetO is long iLng) inset = iLng;
            }

            // Delegate to ArrayPlacer
            var arrayResult = ArrayPlacer.DistributeOnFace(faceRect, comp.Count, itemW, inset,
                comp.Spacing ?? "even");
            // An error from the placer becomes this component's error, and no items are created.
            if (arrayResult.IsError)
                return new ComponentResult { IsError = true, Error = arrayResult.Error };

            // Create each item
            for (int i = 0; i < arrayResult.Positions.Count; i++)
            {
                string itemName = $"{baseName}_{i}";
                var createArgs = new Dictionary<string, object>
                {
                    ["type"] = comp.Type,
                    ["name"] = itemName,
                    ["width"] = (double)itemW,
                    ["height"] = (double)itemH,
                    ["depth"] = (double)itemD,
                };
                if (comp.Chips > 0) createArgs["chips"] = comp.Chips;
                if (comp.ChipSize > 0) createArgs["chip_size"] = (double)comp.ChipSize;
                if (comp.EdgeChips > 0) createArgs["edge_chips"] = (double)comp.EdgeChips;

                resolver.CreatePrimitive(createArgs);

                // Override position to the snapped array position
                if (resolver.PlacedObjects.TryGetValue(itemName, out var po))
                {
                    // Each item is created at the resolver's default placement and then moved to
                    // its grid-snapped array position. Bounds are refreshed so later components
                    // anchored to an item see where it ends up.
                    var snapped = GridSnap.Snap(arrayResult.Positions[i], resolver.GridSize);
                    po.GameObject.transform.position = snapped;
                    resolver.RefreshBounds(itemName);

                    if (!string.IsNullOrEmpty(comp.Color))
                    {
                        // Texture, scale and UV mode are stored on the registry entry as well as
                        // passed to SetMaterial.
                        po.Color = comp.Color;
                        po.Texture = comp.Texture;
                        po.TextureScale = comp.TextureScale;
                        po.UvMode = comp.UvMode;
                        resolver.SetMaterial(BuildSetMaterialArgs(
                            itemName, comp.Color, comp.Texture, comp.TextureScale, comp.UvMode));
                    }
                }
            }

            // Reports the requested count.
            return new ComponentResult { Count = comp.Count };
        }

        // ==================================================================
        // Array on path: N items distributed along a 3D curve
        // ==================================================================

        private ComponentResult BuildArrayPathComponent(BlueprintComponent comp, string baseName)
        {
            // Both checks run before any object exists: at least one item and a path of two or
            // more control points.
            if (comp.Count <= 0)
                return new ComponentResult { IsError = true, Error = "array-on-path requires count > 0" };
            if (comp.Path == null || comp.Path.Count < 2)
                return new ComponentResult { IsError = true, Error = "array-on-path requires path with >= 2 points" };

            // Resolve anchor position (for relative path offsets)
            var anchorCenter = Vector3.zero;
            // Path points are offsets from the anchor, using a zone centre first and then a placed
            // object's bounds centre. With no anchor, or an unknown one, they are world positions;
            // an unknown anchor is not an error here.
            if (!string.IsNullOrEmpty(comp.Anchor))
            {
                if (resolver.EnvelopeBuilder.Anchors.TryGetValue(comp.Anchor, out var zone))
                    anchorCenter = zone.Center;
                else if (resolver.PlacedObjects.TryGetValue(comp.Anchor, out var placed))
                    anchorCenter = placed.Bounds.center;
            }

            // Convert float[][] path to Vector3[] with anchor offset applied
            var controlPoints = new List<Vector3>(comp.Path.Count);
            for (int i = 0; i < comp.Path.Count; i++)
            {
                var pt = comp.Path[i];
                controlPoints.Add(anchorCenter + new Vector3(pt[0], pt[1], pt[2]));
            }

            // Delegate to CurvePlacer
            var curveResult = CurvePlacer.DistributeOnPath(
                controlPoints, comp.Count, comp.Smooth, comp.Closed,
                comp.Spacing ?? "even", comp.Align ?? "follow");
            if (curveResult.IsError)
                return new ComponentResult { IsError = true, Error = curveResult.Error };

            // Resolve item dimensions
            float itemW = comp.Width > 0 ? comp.Width : 1f;
            float itemH = comp.Height > 0 ? comp.Height : 1f;
            // Item defaults are 1 x 1 x 1 here, unlike the 0.1 default depth of array-on-face.
            float itemD = comp.Depth > 0 ? comp.Depth : 1f;

            // Pre-compute alignment mode
            bool followAlign = string.IsNullOrEmpty(comp.Align)
                || comp.Align.Equals("follow", StringComparison.OrdinalIgnoreCase);
            // An empty or missing Align means follow. Any value other than follow or radial turns
            // path alignment off and leaves only the rotation offset.
            bool radialAlign = !string.IsNullOrEmpty(comp.Align)
                && comp.Align.Equals("radial", StringComparison.OrdinalIgnoreCase);

            // Compute rotation offset from component rotations
            var rotOffset = Quaternion.identity;
            if (comp.Rotations != null)
            {
                foreach (var rotSpec in comp.Rotations)
                {
                    Vector3 axisVec;
                    // Axis names are case-insensitive, and anything other than X, Y or Z rotates
                    // about Y.
                    switch (rotSpec.Axis.ToUpperInvariant())
                    {
                        case "X": axisVec = Vector3.right; break;
                        case "Y": axisVec = Vector3.up; break;
                        case "Z": axisVec = Vector3.forward; break;
                        default: axisVec = Vector3.up; break;
                    }
                    // Each rotation is multiplied on the left, so it applies after the ones before
                    // it: X 90 followed by Y 45 yields Y45 * X90.
                    rotOffset = Quaternion.AngleAxis(rotSpec.Degrees, axisVec) * rotOffset;
                }
            }

            // Create each item
            for (int i = 0; i < curveResult.Placements.Count; i++)
            {
                string itemName = $"{baseName}_{i}";
                var placement = curveResult.Placements[i];

                var createArgs = new Dictionary<string, object>
                {
                    ["type"] = comp.Type,
                    ["name"] = itemName,
                    ["width"] = (double)itemW,
                    ["height"] = (double)itemH,
                    ["depth"] = (double)itemD,
                };
                // Items receive this subset of the component's shape fields, each only when set.
                if (comp.Segments > 0) createArgs["segments"] = comp.Segments;
                if (comp.Chips > 0) createArgs["chips"] = comp.Chips;
                if (comp.ChipSize > 0) createArgs["chip_size"] = (double)comp.ChipSize;
                if (comp.EdgeChips > 0) createArgs["edge_chips"] = (double)comp.EdgeChips;
                if (comp.Sides > 0) createArgs["sides"] = comp.Sides;
                if (comp.Taper > 0) createArgs["taper"] = (double)comp.Taper;
                if (comp.Thickness > 0) createArgs["thickness"] = (double)comp.Thickness;
                if (comp.Angle > 0) createArgs["angle"] = (double)comp.Angle;
                if (!string.IsNullOrEmpty(comp.ArchShape)) createArgs["arch_shape"] = comp.ArchShape;
                if (!string.IsNullOrEmpty(comp.Profile)) createArgs["profile"] = comp.Profile;

                // Profile-points polygon.
                if (comp.ProfilePoints != null && comp.ProfilePoints.Count > 0)
                {
                    var ppArg = new List<object>();
                    foreach (var p in comp.ProfilePoints)
                        ppArg.Add(new List<object> { (double)p[0], (double)p[1] });
                    createArgs["profile_points"] = ppArg;
                }
                if (comp.SmoothProfile) createArgs["smooth_profile"] = true;

                resolver.CreatePrimitive(createArgs);

                // Override position and orientation
                if (resolver.PlacedObjects.TryGetValue(itemName, out var po))
                {
                    // The sampled position is snapped to the resolver grid before it is used.
                    var snapped = GridSnap.Snap(placement.Position, resolver.GridSize);
                    po.GameObject.transform.position = snapped;

                    // Apply path alignment rotation
                    if ((followAlign || radialAlign) && placement.Tangent.sqrMagnitude > 0.001f)
                    {
                        // A tangent with squared length of 0.001 or less (length about 0.03) is
                        // treated as missing, and the item falls back to the rotation offset
                        // alone. Follow looks along the tangent with the binormal as up; radial
                        // looks along the binormal with the normal as up.
                        Vector3 fwd = radialAlign ? placement.Binormal : placement.Tangent;
                        Vector3 up = radialAlign ? placement.Normal : placement.Binormal;

                        var alignRot = Quaternion.LookRotation(fwd, up);
                        // rotOffset is applied in the item's own frame, before the path alignment.
                        po.GameObject.transform.rotation = alignRot * rotOffset;
                    }
                    else if (rotOffset != Quaternion.identity)
                    {
                        po.GameObject.transform.rotation = rotOffset;
                    }

                    // Refreshed only after both position and rotation are final, so the registered
                    // bounds match the rotated item.
                    resolver.RefreshBounds(itemName);

                    // Apply color if specified
                    if (!string.IsNullOrEmpty(comp.Color))
                    {
                        po.Color = comp.Color;
                        po.Texture = comp.Texture;
                        po.TextureScale = comp.TextureScale;
                        po.UvMode = comp.UvMode;
                        resolver.SetMaterial(BuildSetMaterialArgs(
                            itemName, comp.Color, comp.Texture, comp.TextureScale, comp.UvMode));
                    }
                }
            }

            return new ComponentResult { Count = comp.Count };
        }

        // ==================================================================
        // Spline path resolution: sample a SplineContainer into a path array
        // ==================================================================

        private void ResolveSplinePath(BlueprintComponent comp)
        {
            // Find the game object by name in the current scene
            var go = GameObject.Find(comp.Spline);
            // GameObject.Find searches by name and only returns active objects. Each failure below
            // logs a warning and leaves comp unchanged, so the component builds with its original
            // empty Path.
            if (go == null)
            {
                Debug.LogWarning($"[DraviDor] Spline GameObject '{comp.Spline}' not found in scene");
                return;
            }

            var container = go.GetComponent<SplineContainer>();
            if (container == null)
            {
                Debug.LogWarning($"[DraviDor] GameObject '{comp.Spline}' has no SplineContainer component");
                return;
            }

            // Only the container's main Spline is read, and it needs at least two knots.
            var spline = container.Spline;
            if (spline == null || spline.Count < 2)
            {
                Debug.LogWarning($"[DraviDor] SplineContainer '{comp.Spline}' has fewer than 2 knots");
                return;
            }

            // Resolve anchor position for relative path offsets
            Vector3 anchorCenter = Vector3.zero;
            if (!string.IsNullOrEmpty(comp.Anchor))
            {
                if (resolver.EnvelopeBuilder.Anchors.TryGetValue(comp.Anchor, out var zone))
                    anchorCenter = zone.Center;
                else if (resolver.PlacedObjects.TryGetValue(comp.Anchor, out var placed))
                    anchorCenter = placed.Bounds.center;
            }

            // Sample the spline into a fixed number of points covering the full curve length.
            float totalLength = container.CalculateLength();
            // One sample per 5 cm of curve, with a minimum of 20 intervals: a 3 m spline gives 60
            // intervals and a 0.5 m spline gives 20. The loop runs i from 0 to targetSamples
            // inclusive, so it yields one more point than intervals.
            int targetSamples = Mathf.Max(20, Mathf.CeilToInt(totalLength / 0.05f)); // ~5cm resolution

            var path = new List<float[]>(targetSamples + 1);
            // The list is attached to comp before it is filled, so the blueprint component itself
            // is changed. A later build of the same blueprint finds Path non-empty and skips
            // sampling.
            comp.Path = path;
            for (int i = 0; i <= targetSamples; i++)
            {
                // t is normalised over the whole container, running from 0 at the start to 1 at
                // the end.
                float t = (float)i / targetSamples;
                float3 pos = container.EvaluatePosition(t);

                // EvaluatePosition already returns world space (the spline object's transform applied)
                Vector3 worldPos = (Vector3)pos;

                // Apply anchor as the origin
                Vector3 offset = worldPos - anchorCenter;

                // Points are stored relative to the anchor centre, which array-on-path and the
                // stone wall add back when they read Path.
                path.Add(new float[] { offset.x, offset.y, offset.z });
            }

            // Disable smooth — we already have a dense sample from the spline
            comp.Smooth = false;

            // Match closed state from spline
            comp.Closed = spline.Closed;
        }

        // ==================================================================
        // Arg builders
        // ==================================================================

        private Dictionary<string, object> BuildPlaceRelativeArgs(BlueprintComponent comp, string name)
        {
            // Packs relation placement for PlaceRelative: object, anchor and relation are always
            // sent; face, position and gap only when set. Offset is sent whenever it has three
            // entries, even if all three are zero.
            var args = new Dictionary<string, object>
            {
                ["object"] = name,
                ["anchor"] = comp.Anchor,
                ["relation"] = comp.Relation,
            };
            if (!string.IsNullOrEmpty(comp.Face)) args["face"] = comp.Face;
            if (!string.IsNullOrEmpty(comp.Position)) args["position"] = comp.Position;
            if (comp.Gap > 0) args["gap"] = (double)comp.Gap;
            if (comp.Offset != null && comp.Offset.Length >= 3)
                args["offset"] = new List<object> { (double)comp.Offset[0], (double)comp.Offset[1], (double)comp.Offset[2] };

            // Rotations keep their list order and are sent as axis/degrees dictionaries.
            if (comp.Rotations != null && comp.Rotations.Count > 0)
            {
                var rotArgs = new List<object>();
                foreach (var r in comp.Rotations)
                    rotArgs.Add(new Dictionary<string, object>
                    {
                        ["axis"] = r.Axis,
                        ["degrees"] = (double)r.Degrees,
                    });
                args["rotations"] = rotArgs;
            }
            if (comp.Scale != null)
            {
                // Scale is sent as a single number when uniform, or otherwise as an X/Y/Z
                // dictionary with upper-case keys.
                if (comp.Scale.IsUniform)
                    args["scale"] = (double)comp.Scale.Uniform;
                else
                    args["scale"] = new Dictionary<string, object>
                    {
                        ["X"] = (double)comp.Scale.X,
                        ["Y"] = (double)comp.Scale.Y,
                        ["Z"] = (double)comp.Scale.Z,
                    };
            }
            return args;
        }

        private Dictionary<string, object> BuildPlaceOnFaceArgs(BlueprintComponent comp, string name)
        {
            // Face placement args carry no relation, gap or offset; the callers apply the offset
            // themselves after PlaceOnFace. The inset parameter passes through with whatever type
            // it was parsed as.
            var args = new Dictionary<string, object>
            {
                ["object"] = name,
                ["anchor"] = comp.Anchor,
                ["face"] = comp.Face,
            };
            if (!string.IsNullOrEmpty(comp.Position)) args["position"] = comp.Position;
            if (comp.Parameters.TryGetValue("inset", out var insetArg))
                args["inset"] = insetArg;

            if (comp.Rotations != null && comp.Rotations.Count > 0)
            {
                var rotArgs = new List<object>();
                foreach (var r in comp.Rotations)
                    rotArgs.Add(new Dictionary<string, object>
                    {
                        ["axis"] = r.Axis,
                        ["degrees"] = (double)r.Degrees,
                    });
                args["rotations"] = rotArgs;
            }
            if (comp.Scale != null)
            {
                if (comp.Scale.IsUniform)
                    args["scale"] = (double)comp.Scale.Uniform;
                else
                    args["scale"] = new Dictionary<string, object>
                    {
                        ["X"] = (double)comp.Scale.X,
                        ["Y"] = (double)comp.Scale.Y,
                        ["Z"] = (double)comp.Scale.Z,
                    };
            }
            return args;
        }

        // ==================================================================
        // Surface override: exterior wall tiles on plain cube or wedge
        // ==================================================================

        private int ApplySurfacePlainWall(BlueprintComponent comp, string name)
        {
            // Returns 0 tiles when the primitive is not registered. The primitive itself stays in
            // the scene either way.
            if (!resolver.PlacedObjects.TryGetValue(name, out var placedObj))
                return 0;

            var go = placedObj.GameObject;
            var wallPos = go.transform.position;
            var wallRot = go.transform.rotation;
            // Local scale stands in for size here, which matches a unit primitive scaled to its
            // dimensions. Unlike the cutout paths, this uses the object's own rotation through
            // ComputeRotatedFace rather than the anchor's forward.
            var localScale = go.transform.localScale;

            // Surface.Face takes priority over the component face; with neither, the front face is
            // used.
            string faceName = comp.Surface?.Face ?? comp.Face ?? "front";
            var face = FaceResolver.ParseFace(faceName);

            ComputeRotatedFace(wallRot, localScale, face,
                out var faceRight, out var faceUp, out var faceNormal,
                out float wallW, out float wallH, out float wallDepth);

            // Tiles go under a separate "_tiles" group that is not registered, so the wall keeps
            // its name and the tiles add only to ObjectCount.
            var wallParent = new GameObject(name + "_tiles");
            wallParent.transform.SetParent(buildRoot, false);
            wallParent.transform.position = wallPos;

            // Null is passed where the cutout paths pass their cutout rectangles, since this wall
            // has none. The last flag tells the overlay whether it is covering a wedge.
            return SurfaceOverlay.Generate(
                wallW, wallH,
                null,
                comp.Surface, wallPos,
                faceRight, faceUp, faceNormal,
                wallDepth, wallParent.transform, resolver,
                comp.Type == "wedge");
        }

        // ==================================================================
        // Stone wall path: castle-stone wall with mortar-gap layout
        // ==================================================================

        private int ApplyStoneWall(BlueprintComponent comp, string name)
        {
            // A path with at least two points selects the path form; otherwise the level form
            // replaces the placed cube where it stands.
            if (comp.Path != null && comp.Path.Count >= 2)
            {
                return ApplyStoneWallOnPath(comp, name);
            }

            if (!resolver.PlacedObjects.TryGetValue(name, out var placedObj))
                return 0;

            var go = placedObj.GameObject;
            var wallPos = go.transform.position;

            // Level form: derive face from anchor's forward + face name.
            var anchorForward = Vector3.forward;
            if (!string.IsNullOrEmpty(comp.Anchor) &&
                resolver.EnvelopeBuilder.Anchors.TryGetValue(comp.Anchor, out var zone))
            {
                anchorForward = zone.Forward;
            }

            var face = FaceResolver.ParseFace(comp.Face ?? "front");
            // The face frame comes from the world bounds and the anchor zone's forward. An anchor
            // that is not a zone leaves forward at +Z.
            var faceRect = FaceResolver.Resolve(wallPos, placedObj.Bounds.size, anchorForward, face);
            var faceRight = faceRect.Right;
            var faceUp = faceRect.Up;
            var faceNormal = faceRect.Normal;
            float wallWidth = faceRect.Width;
            float wallHeight = faceRect.Height;

            // Stone depth from the wall spec, else the placeholder cube's depth.
            float stoneDepth = comp.Wall.StoneDepth > 0f ? comp.Wall.StoneDepth : Mathf.Abs(Vector3.Dot(placedObj.Bounds.size, faceNormal));

            // The placeholder cube is destroyed only after its position and bounds have been read.
            // Without a stone depth in the spec, the cube's extent along the face normal is used
            // instead, e.g. 0.3 for a 4 x 3 x 0.3 cube faced front.
            UnityEngine.Object.DestroyImmediate(go);
            resolver.UnregisterObject(name);

            var wallParent = new GameObject(name);
            wallParent.transform.SetParent(buildRoot, false);
            wallParent.transform.position = wallPos;

            int count = StoneWallBuilder.Generate(
                wallWidth, wallHeight, stoneDepth,
                comp.Wall, wallPos, faceRight, faceUp, faceNormal,
                wallParent.transform, resolver, name);

            // Registered after generation, so the name resolves to the whole stone group for later
            // anchors and for the material call below.
            resolver.RegisterExternalObject(name, wallParent);

            if (!string.IsNullOrEmpty(comp.Color))
            {
                resolver.SetMaterial(BuildSetMaterialArgs(
                    name, comp.Color, comp.Texture, comp.TextureScale, comp.UvMode));
            }

            return count;
        }

        /// <summary>
        /// Builds a wall along a polyline. The placeholder is destroyed and unregistered first, so
        /// an early return of 0 below leaves nothing registered under the name.
        /// </summary>
        private int ApplyStoneWallOnPath(BlueprintComponent comp, string name)
        {
            // Path form: destroy the placeholder cube, build the wall along the path.
            if (resolver.PlacedObjects.TryGetValue(name, out var placedObj))
            {
                if (placedObj.GameObject != null)
                    UnityEngine.Object.DestroyImmediate(placedObj.GameObject);
                resolver.UnregisterObject(name);
            }

            // Resolve anchor for relative path offsets (consistent with array-on-path).
            var anchorCenter = Vector3.zero;
            if (!string.IsNullOrEmpty(comp.Anchor))
            {
                if (resolver.EnvelopeBuilder.Anchors.TryGetValue(comp.Anchor, out var zone))
                    anchorCenter = zone.Center;
                else if (resolver.PlacedObjects.TryGetValue(comp.Anchor, out var anchorObj))
                    anchorCenter = anchorObj.Bounds.center;
            }

            var rawPath = new List<Vector3>(comp.Path.Count);
            for (int i = 0; i < comp.Path.Count; i++)
            {
                var pt = comp.Path[i];
                // Path points are anchor-relative, as in array-on-path.
                rawPath.Add(anchorCenter + new Vector3(pt[0], pt[1], pt[2]));
            }

            // Optional Catmull-Rom smoothing (matches `sweep` primitive's smooth flag).
            var path = comp.Smooth
                ? (comp.Closed
                    ? CurvePlacer.CatmullRomInterpolateClosed(rawPath, 8)
                    : SweepMeshBuilder.CatmullRomInterpolate(rawPath, 8))
                : (comp.Closed ? ClosedPolyline(rawPath) : new List<Vector3>(rawPath));

            // Smooth and Closed choose between Catmull-Rom interpolation (open or closed) and
            // straight segments, with the first point appended to close the loop. Fewer than two
            // resulting points builds nothing.
            if (path.Count < 2)
                return 0;

            // Cumulative arc-length
            var totalLength = new float[path.Count];
            totalLength[0] = 0f;
            // Cumulative length at each point: for points (0,0,0), (3,4,0) and (3,4,12) the array
            // is 0, 5, 17. A total below 1e-6 means all points coincide, and nothing is built.
            for (int i = 1; i < path.Count; i++)
                totalLength[i] = totalLength[i - 1] + (path[i] - path[i - 1]).magnitude;
            if (totalLength[path.Count - 1] < 1e-6f)
                return 0;

            // One tangent, normal and binormal per path point, passed with the lengths to the
            // stone generator.
            SweepMeshBuilder.ComputeFrames(path, out var tangents, out var normals, out var binormals);

            // Defaults when height/depth are not given.
            float height = comp.Height > 0f ? comp.Height : 1.0f;
            // Height defaults to 1. Stone depth prefers the wall spec, then the component depth,
            // then 0.35.
            float stoneDepth = comp.Wall.StoneDepth > 0f
                ? comp.Wall.StoneDepth
                : (comp.Depth > 0f ? comp.Depth : 0.35f);

            // Parent transform sits at the path's middle point.
            var parentPos = path[path.Count / 2];

            // The group's pivot is the middle sample: index 2 of 5 points, or index 3 of 6.
            var wallParent = new GameObject(name);
            wallParent.transform.SetParent(buildRoot, false);
            wallParent.transform.position = parentPos;

            int count = StoneWallBuilder.GenerateOnPath(
                path, totalLength, tangents, normals, binormals,
                height, stoneDepth, comp.Wall,
                wallParent.transform, resolver, name);

            resolver.RegisterExternalObject(name, wallParent);

            if (!string.IsNullOrEmpty(comp.Color))
            {
                resolver.SetMaterial(BuildSetMaterialArgs(
                    name, comp.Color, comp.Texture, comp.TextureScale, comp.UvMode));
            }

            return count;
        }

        // Build a closed-loop polyline from an open control-point list (no Catmull-Rom smoothing).
        private static List<Vector3> ClosedPolyline(List<Vector3> controlPoints)
        {
            // Copies the points and repeats the first one at the end, so [A, B, C] becomes [A, B,
            // C, A]. This needs at least one point, and the caller always has at least two.
            var loop = new List<Vector3>(controlPoints);
            loop.Add(controlPoints[0]);
            return loop;
        }

        // ==================================================================
        // Cut holes: carve through parent, create fill panels
        // ==================================================================

        private int ApplyCutouts(BlueprintComponent comp, string name)
        {
            // Expand cutout arrays across the actual face width
            if (comp.Cutouts.Count > 0)
            {
                // The face width comes from the placed primitive's world bounds and the anchor
                // zone's forward. If the primitive is not registered, the width stays 0 and evenly
                // spaced cutout arrays get a gap of 0, packing them edge to edge at the centre.
                float faceWidth = 0f;
                if (resolver.PlacedObjects.TryGetValue(name, out var placedForResolve))
                {
                    var anchorForward = Vector3.forward;
                    if (!string.IsNullOrEmpty(comp.Anchor) &&
                        resolver.EnvelopeBuilder.Anchors.TryGetValue(comp.Anchor, out var resolveZone))
                    {
                        anchorForward = resolveZone.Forward;
                    }
                    var resolveFace = FaceResolver.ParseFace(comp.Face ?? "front");
                    var resolveRect = FaceResolver.Resolve(
                        placedForResolve.GameObject.transform.position,
                        placedForResolve.Bounds.size,
                        anchorForward, resolveFace);
                    faceWidth = resolveRect.Width;
                }
                // Expansion rewrites comp.Cutouts in place, so everything that reads it
                // afterwards, including RegisterCutoutAnchors, sees the expanded, individually
                // named entries.
                ExpandCutoutArrays(comp.Cutouts, faceWidth);
            }

            // Check for non-rect cutout shapes — use mesh-based approach
            bool hasNonRectCutouts = false;
            for (int i = 0; i < comp.Cutouts.Count; i++)
            {
                var shape = comp.Cutouts[i].Shape;
                // A null, empty or "rect" shape counts as rectangular. A single cutout with any
                // other shape sends the whole wall to the mesh builder.
                if (!string.IsNullOrEmpty(shape) && shape != "rect")
                {
                    hasNonRectCutouts = true;
                    break;
                }
            }

            if (!hasNonRectCutouts)
            {
                return ApplyCutoutsDecompose(comp, name);
            }

            return ApplyCutoutsMesh(comp, name);
        }

        private int ApplyCutoutsDecompose(BlueprintComponent comp, string name)
        {
            // Rectangular holes are handled by splitting the wall into solid box segments around
            // the openings rather than by cutting a mesh.
            if (!resolver.PlacedObjects.TryGetValue(name, out var placedObj))
                return 0;

            var wallPos = placedObj.GameObject.transform.position;

            // Forward determines face orientation
            var anchorForward = Vector3.forward;
            if (!string.IsNullOrEmpty(comp.Anchor) &&
                resolver.EnvelopeBuilder.Anchors.TryGetValue(comp.Anchor, out var zone))
            {
                anchorForward = zone.Forward;
            }

            var face = FaceResolver.ParseFace(comp.Face ?? "front");
            var faceRect = FaceResolver.Resolve(wallPos, placedObj.Bounds.size, anchorForward, face);
            var faceRight = faceRect.Right;
            var faceUp = faceRect.Up;
            var faceNormal = faceRect.Normal;
            float wallWidth = faceRect.Width;
            float wallHeight = faceRect.Height;

            // Depth is the bounds extent along the face normal. The absolute value keeps it
            // positive for faces whose normal points along a negative axis.
            float wallDepth = Mathf.Abs(Vector3.Dot(placedObj.Bounds.size, faceNormal));

            var cutoutRects = new List<CutoutDecomposer.CutoutRect>(comp.Cutouts.Count);
            for (int i = 0; i < comp.Cutouts.Count; i++)
            {
                var c = comp.Cutouts[i];
                cutoutRects.Add(new CutoutDecomposer.CutoutRect
                {
                    X = c.X,
                    Y = c.Y,
                    Width = c.Width,
                    Height = c.Height,
                    Name = c.Name,
                });
            }

            // Decompose into segments
            var segments = CutoutDecomposer.Decompose(wallWidth, wallHeight, cutoutRects);

            // Delete the parent (will be replaced by segments)
            UnityEngine.Object.DestroyImmediate(placedObj.GameObject);
            // The primitive is destroyed and unregistered so the segment group can take over its
            // name.
            resolver.UnregisterObject(name);

            // Create a parent GameObject to hold segments
            var parentGo = new GameObject(name);
            parentGo.transform.SetParent(buildRoot, false);
            parentGo.transform.position = wallPos;

            // Create each segment as a thin plate
            string color = comp.Color;
            for (int i = 0; i < segments.Count; i++)
            {
                var seg = segments[i];
                string segName = $"{name}_seg_{i}";

                // Create cube geometry directly
                var segGo = GameObject.CreatePrimitive(PrimitiveType.Cube);
                segGo.name = segName;
                segGo.transform.SetParent(parentGo.transform, false);

                // Segments get no rotation; FaceLocalToWorldScale turns the face width, height and
                // wall depth into a world-axis scale.
                segGo.transform.localScale = FaceLocalToWorldScale(
                    seg.Width, seg.Height, wallDepth,
                    faceRight, faceUp, faceNormal);

                // seg.X and seg.Y are offsets of the segment centre from the wall centre, in face
                // coordinates.
                Vector3 segCenter = wallPos + faceRight * seg.X + faceUp * seg.Y;
                segGo.transform.position = segCenter;

                resolver.RegisterExternalObject(segName, segGo);

                if (!string.IsNullOrEmpty(color))
                {
                    resolver.SetMaterial(BuildSetMaterialArgs(segName, color, comp.Texture, comp.TextureScale, comp.UvMode));
                }
            }

            // Surface override: generate tile overlay on exterior faces
            int overlayCount = 0;
            if (comp.Surface != null)
            {
                // The overlay is given the cutout rectangles and adds its tiles to the same group,
                // and its count is included in the return value.
                overlayCount = SurfaceOverlay.Generate(
                    wallWidth, wallHeight,
                    cutoutRects, comp.Surface, wallPos,
                    faceRight, faceUp, faceNormal,
                    wallDepth, parentGo.transform, resolver, false);
            }

            // Named cutouts become virtual anchors, so later components can attach to the
            // openings.
            RegisterCutoutAnchors(comp, name, wallPos, faceRight, faceUp, faceNormal, wallDepth);

            // The group is registered only after its segments and anchors exist; its colour is
            // applied after registration.
            resolver.RegisterExternalObject(name, parentGo);

            // Set color on the parent too
            if (!string.IsNullOrEmpty(color))
            {
                resolver.SetMaterial(BuildSetMaterialArgs(name, color, comp.Texture, comp.TextureScale, comp.UvMode));
            }

            return segments.Count + overlayCount;
        }

        /// <summary>
        /// Non-rectangular holes are handled by replacing the primitive with one mesh that has the
        /// holes cut in, held by a wrapper oriented to the face.
        /// </summary>
        private int ApplyCutoutsMesh(BlueprintComponent comp, string name)
        {
            if (!resolver.PlacedObjects.TryGetValue(name, out var placedObj))
                return 0;

            var wallPos = placedObj.GameObject.transform.position;

            // Forward determines face orientation
            var anchorForward = Vector3.forward;
            if (!string.IsNullOrEmpty(comp.Anchor) &&
                resolver.EnvelopeBuilder.Anchors.TryGetValue(comp.Anchor, out var zone))
            {
                anchorForward = zone.Forward;
            }

            var face = FaceResolver.ParseFace(comp.Face ?? "front");
            var faceRect = FaceResolver.Resolve(wallPos, placedObj.Bounds.size, anchorForward, face);
            var faceRight = faceRect.Right;
            var faceUp = faceRect.Up;
            var faceNormal = faceRect.Normal;
            float faceWidth = faceRect.Width;
            float faceHeight = faceRect.Height;

            float wallDepth = Mathf.Abs(Vector3.Dot(placedObj.Bounds.size, faceNormal));

            // Build CutoutShape list for the mesh builder
            var shapeCutouts = new List<CutoutMeshBuilder.CutoutShape>(comp.Cutouts.Count);
            for (int i = 0; i < comp.Cutouts.Count; i++)
            {
                var c = comp.Cutouts[i];
                shapeCutouts.Add(new CutoutMeshBuilder.CutoutShape
                {
                    X = c.X,
                    Y = c.Y,
                    Width = c.Width,
                    Height = c.Height,
                    Shape = c.Shape,
                    Segments = c.Segments,
                    Name = c.Name,
                });
            }

            // Save wall material
            string color = comp.Color;
            string texture = comp.Texture;

            // Generate cutout mesh
            var cutMesh = CutoutMeshBuilder.Build(
                faceWidth, faceHeight, wallDepth,
                shapeCutouts, 0f); // wallMargin = 0, cutouts already in face-local space

            // Orientation: LookRotation(normal, up) maps Z→normal, Y→up
            var wallRotation = Quaternion.LookRotation(faceNormal, faceUp);

            // Delete parent (mesh replaces it)
            UnityEngine.Object.DestroyImmediate(placedObj.GameObject);
            resolver.UnregisterObject(name);

            // Create wrapper GameObject for material
            var wallGo = new GameObject(name);
            wallGo.transform.SetParent(buildRoot, false);
            // Position and rotation go on the wrapper. The mesh child keeps an identity local
            // transform, so the mesh's face frame follows the wrapper.
            wallGo.transform.position = wallPos;
            wallGo.transform.rotation = wallRotation;

            // Child GameObject for mesh renderer
            string meshChildName = name + "_mesh";
            var meshGo = new GameObject(meshChildName);
            meshGo.transform.SetParent(wallGo.transform, false);

            var mf = meshGo.AddComponent<MeshFilter>();
            mf.sharedMesh = cutMesh;

            var mr = meshGo.AddComponent<MeshRenderer>();
            // Each wall gets its own Standard-shader material instance before the resolver applies
            // colour; Standard is a built-in render pipeline shader.
            mr.sharedMaterial = new Material(Shader.Find("Standard"));

            // The mesh child is registered under its own name so SetMaterial can reach its
            // renderer; the wrapper itself has no renderer.
            resolver.RegisterExternalObject(meshChildName, meshGo);

            // Set material
            if (!string.IsNullOrEmpty(color))
            {
                resolver.SetMaterial(BuildSetMaterialArgs(meshChildName, color, texture, comp.TextureScale, comp.UvMode));
            }

            RegisterCutoutAnchors(comp, name, wallPos, faceRight, faceUp, faceNormal, wallDepth);

            resolver.RegisterExternalObject(name, wallGo);

            if (!string.IsNullOrEmpty(color))
            {
                resolver.SetMaterial(BuildSetMaterialArgs(name, color, texture, comp.TextureScale, comp.UvMode));
            }

            return 1; // single mesh object
        }

        /// <summary>
        /// Rebuilds an n-sided prism as one slab per facet, so that cutouts can be carved into
        /// individual facets. Every facet is rebuilt whether or not it has cutouts, and the
        /// returned count is the number of facets.
        /// </summary>
        private int ApplyNgonCutouts(BlueprintComponent comp, string name)
        {
            if (!resolver.PlacedObjects.TryGetValue(name, out var placedObj))
                return 0;

            var ngonPos = placedObj.GameObject.transform.position;
            // Sides default to 6 and height to the bounds height.
            int sides = comp.Sides > 0 ? comp.Sides : 6;
            float ngonH = comp.Height > 0f ? comp.Height : placedObj.Bounds.size.y;

            // Apothem from the smaller footprint dimension; clamp thickness to it.
            float ngonW2 = comp.Width > 0f ? comp.Width : placedObj.Bounds.size.x;
            float ngonD2 = comp.Depth > 0f ? comp.Depth : placedObj.Bounds.size.z;
            // Half the smaller footprint side enters the facet formulas below as the radius R: a 2
            // x 2 footprint gives R = 1. Thickness defaults to 0.25 and is capped at 80% of R.
            float apothem = Mathf.Min(ngonW2, ngonD2) * 0.5f;
            float thickness = comp.Thickness > 0f ? comp.Thickness : 0.25f;
            thickness = Mathf.Min(thickness, apothem * 0.8f);

            // Facet geometry: half the central angle per side, facet distance and width.
            float apex = 3.14159265f / sides;
            // R·cos(π/n) is the distance from the centre to a facet and 2R·sin(π/n) is the facet
            // width: for six sides and R = 1 these are about 0.866 and 1.0. The slab centre sits
            // half a thickness inside, at 0.741 for thickness 0.25.
            float outerR = apothem * Mathf.Cos(apex);
            float outerW = 2f * apothem * Mathf.Sin(apex);
            float centerR = outerR - thickness * 0.5f; // midpoint of the facet slab

            // Group cutouts by facet index
            var facetCutouts = new Dictionary<int, List<CutoutMeshBuilder.CutoutShape>>();
            for (int i = 0; i < comp.Cutouts.Count; i++)
            {
                var c = comp.Cutouts[i];
                // Negative facet indices go to facet 0 and larger ones wrap around, so facet 7 on
                // a hexagon lands on facet 1.
                int facet = c.Facet >= 0 ? c.Facet % sides : 0;
                if (!facetCutouts.TryGetValue(facet, out var list))
                {
                    list = new List<CutoutMeshBuilder.CutoutShape>();
                    facetCutouts[facet] = list;
                }
                list.Add(new CutoutMeshBuilder.CutoutShape
                {
                    X = c.X,
                    Y = c.Y,
                    Width = c.Width,
                    Height = c.Height,
                    Shape = c.Shape,
                    Segments = c.Segments,
                    Name = c.Name,
                });
            }

            // Destroy the parent prism
            UnityEngine.Object.DestroyImmediate(placedObj.GameObject);
            resolver.UnregisterObject(name);

            var parentGo = new GameObject(name);
            parentGo.transform.SetParent(buildRoot, false);
            parentGo.transform.position = ngonPos;

            string color = comp.Color;
            int count = 0;

            for (int fi = 0; fi < sides; fi++)
            {
                // Facet normals point halfway between vertex directions. For six sides, facet 0
                // faces 30° from +X in the XZ plane and facet 1 faces 90°, which is +Z.
                float angle = (fi + 0.5f) / sides * 3.14159265f * 2f;
                Vector3 normal = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 facetPos = ngonPos + normal * centerR;
                // LookRotation turns the slab's +Z outward along the normal, matching the outer
                // face of the mitered mesh.
                Quaternion facetRot = Quaternion.LookRotation(normal, Vector3.up);

                string facetName = $"{name}_facet_{fi}";
                facetCutouts.TryGetValue(fi, out var cutoutsForFacet);

                // Miter inset: the inner edge of each facet is shortened by thickness*tan(apex)
                // so adjacent facets meet cleanly.
                float miterInset = thickness * Mathf.Tan(apex);

                // miterInset is thickness·tan(π/n), which is 0.144 for thickness 0.25 on a
                // hexagon.
                if (cutoutsForFacet == null)
                {
                    // No cutouts — mitered facet slab.
                    float innerHalfW = outerW * 0.5f - miterInset;
                    // The inner half-width has a floor of 0.01, so a thick slab on a many-sided
                    // prism never inverts. With outer width 1, a hexagon gives 0.5 − 0.144 =
                    // 0.356.
                    if (innerHalfW < 0.01f) innerHalfW = 0.01f;

                    var cutMesh = BuildMiteredFacetMesh(outerW * 0.5f, innerHalfW, ngonH, thickness);

                    var wallGo = new GameObject(facetName);
                    wallGo.transform.SetParent(parentGo.transform, false);
                    wallGo.transform.position = facetPos;
                    wallGo.transform.rotation = facetRot;

                    var mf = wallGo.AddComponent<MeshFilter>();
                    mf.sharedMesh = cutMesh;

                    var mr = wallGo.AddComponent<MeshRenderer>();
                    // Each facet gets its own mesh and its own material instance.
                    mr.sharedMaterial = new Material(Shader.Find("Standard"));

                    resolver.RegisterExternalObject(facetName, wallGo);

                    if (!string.IsNullOrEmpty(color))
                    {
                        resolver.SetMaterial(BuildSetMaterialArgs(facetName, color, comp.Texture, comp.TextureScale, comp.UvMode));
                    }

                    count++;
                }
                else
                {
                    // Mesh-based cutout approach: one slab mesh per facet with the cutouts
                    // carved in, using the miter inset as the wall margin.
                    var cutMesh = CutoutMeshBuilder.Build(
                        outerW, ngonH, thickness,
                        cutoutsForFacet, miterInset);

                    // Here the miter inset is passed to the builder as its wall margin instead of
                    // shaping the slab, and the full facet width is used.
                    var wallGo = new GameObject(facetName);
                    wallGo.transform.SetParent(parentGo.transform, false);
                    wallGo.transform.position = facetPos;
                    wallGo.transform.rotation = facetRot;

                    var mf = wallGo.AddComponent<MeshFilter>();
                    mf.sharedMesh = cutMesh;

                    var mr = wallGo.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = new Material(Shader.Find("Standard"));

                    resolver.RegisterExternalObject(facetName, wallGo);

                    if (!string.IsNullOrEmpty(color))
                    {
                        resolver.SetMaterial(BuildSetMaterialArgs(facetName, color, comp.Texture, comp.TextureScale, comp.UvMode));
                    }

                    count++;
                }

                // Register per-facet anchor at each cutout center
                if (cutoutsForFacet != null)
                {
                    // Cross(up, normal) gives the same right axis as the facet's LookRotation, so
                    // a cutout's X runs along the facet; a normal of +X gives right = −Z.
                    var faceRight = Vector3.Cross(Vector3.up, normal);
                    for (int ci = 0; ci < cutoutsForFacet.Count; ci++)
                    {
                        var c = cutoutsForFacet[ci];
                        if (!string.IsNullOrEmpty(c.Name))
                        {
                            var anchorPos = facetPos + faceRight * c.X + Vector3.up * c.Y;
                            var anchorScale = FaceLocalToWorldScale(
                                c.Width, c.Height, thickness,
                                faceRight, Vector3.up, normal);
                            // Anchors take the slab thickness as host depth and are placed
                            // relative to the slab centre, not the prism centre.
                            resolver.RegisterVirtualAnchor(c.Name, anchorPos, anchorScale, thickness, c.Width, c.Height);
                        }
                    }
                }
            }

            resolver.RegisterExternalObject(name, parentGo);

            if (!string.IsNullOrEmpty(color))
            {
                resolver.SetMaterial(BuildSetMaterialArgs(name, color, comp.Texture, comp.TextureScale, comp.UvMode));
            }

            return count;
        }

        // Build a mitered facet slab: the outer face (+Z) spans outerHalfW on each side,
        // the inner face (-Z) spans innerHalfW, joined by four side faces.
        private static Mesh BuildMiteredFacetMesh(float outerHalfW, float innerHalfW, float height, float thickness)
        {
            // Local frame: X runs across the facet, Y up and Z through the thickness. The outer
            // ring sits at +hz and the inner ring at −hz.
            float hz = thickness * 0.5f;
            float hy = height * 0.5f;

            // Outer ring (facet plane)
            Vector3 pO_BL = new Vector3(-outerHalfW, -hy, hz);
            Vector3 pO_BR = new Vector3( outerHalfW, -hy, hz);
            Vector3 pO_TL = new Vector3(-outerHalfW,  hy, hz);
            Vector3 pO_TR = new Vector3( outerHalfW,  hy, hz);

            // Inner ring
            Vector3 pI_BL = new Vector3(-innerHalfW, -hy, -hz);
            Vector3 pI_BR = new Vector3( innerHalfW, -hy, -hz);
            Vector3 pI_TL = new Vector3(-innerHalfW,  hy, -hz);
            Vector3 pI_TR = new Vector3( innerHalfW,  hy, -hz);

            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var tris = new List<int>();
            var uv = new List<Vector2>();

            // Derives each face normal from the winding of its first three corners, so the corner
            // order in each call below decides which way that face points.
            void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                Vector3 nn = Vector3.Cross(b - a, c - a).normalized;
                BeveledPrimitives.AddQuad(v, n, tris, uv, a, b, c, d, nn);
            }

            AddQuad(pO_BL, pO_BR, pO_TR, pO_TL);          // outer face
            AddQuad(pI_BR, pI_BL, pI_TL, pI_TR);          // inner face (reversed so it faces -Z)

            // Side faces
            AddQuad(pO_TL, pO_TR, pI_TR, pI_TL);          // top side
            AddQuad(pO_BL, pI_BL, pI_BR, pO_BR);          // bottom side
            AddQuad(pO_BL, pO_TL, pI_TL, pI_BL);          // left side
            AddQuad(pO_BR, pI_BR, pI_TR, pO_TR);          // right side

            var mesh = new Mesh();
            // The _chipped suffix marks the mesh for DestroyOwnedMeshes on the next build.
            mesh.name = "MiteredFacet_chipped";
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            // Normals come from the quads, so only the bounds need recalculating.
            mesh.RecalculateBounds();
            return mesh;
        }

        private void RegisterCutoutAnchors(
            BlueprintComponent comp, string name,
            Vector3 wallPos,
            Vector3 faceRight, Vector3 faceUp, Vector3 faceNormal,
            float wallDepth)
        {
            // Only named cutouts become anchors. Each sits at the wall centre plus its face
            // offsets and gets a world-axis scale, the host depth, and its own width and height; a
            // cutout at X 1.5 sits 1.5 along faceRight from the centre.
            for (int i = 0; i < comp.Cutouts.Count; i++)
            {
                var c = comp.Cutouts[i];
                if (!string.IsNullOrEmpty(c.Name))
                {
                    var anchorPos = wallPos + faceRight * c.X + faceUp * c.Y;
                    var anchorScale = FaceLocalToWorldScale(
                        c.Width, c.Height, wallDepth, faceRight, faceUp, faceNormal);
                    resolver.RegisterVirtualAnchor(
                        c.Name, anchorPos, anchorScale, wallDepth,
                        c.Width, c.Height);
                }
            }
        }

        // ==================================================================
        // Wedge cutout handling (parametric decomposition)
        // ==================================================================

        private int ApplyWedgeCutouts(BlueprintComponent comp, string name)
        {
            if (!resolver.PlacedObjects.TryGetValue(name, out var placedObj))
                return 0;

            // Wedge walls are split by a wedge-aware decomposition into box, wedge and ramp
            // pieces.
            var wedgePos = placedObj.GameObject.transform.position;
            var anchorForward = Vector3.forward;
            if (!string.IsNullOrEmpty(comp.Anchor) &&
                resolver.EnvelopeBuilder.Anchors.TryGetValue(comp.Anchor, out var zone))
            {
                anchorForward = zone.Forward;
            }
            var face = FaceResolver.ParseFace(comp.Face ?? "front");
            var faceRect = FaceResolver.Resolve(wedgePos, placedObj.Bounds.size, anchorForward, face);
            var faceRight = faceRect.Right;
            var faceUp = faceRect.Up;
            var faceNormal = faceRect.Normal;

            // Wedge dimensions: prefer explicit, fall back to bounds
            float wedgeW = comp.Width > 0 ? comp.Width : faceRect.Width;
            float wedgeH = comp.Height > 0 ? comp.Height : faceRect.Height;
            // Explicit dimensions take priority over the bounds-based face size; depth falls back
            // to the extent along the face normal.
            float wedgeDepth = comp.Depth > 0 ? comp.Depth : Mathf.Abs(Vector3.Dot(placedObj.Bounds.size, faceNormal));

            // Expand cutout arrays first
            ExpandCutoutArrays(comp.Cutouts, wedgeW);

            // Build CutoutRect list for WedgeCutoutDecomposer
            var cutoutRects = new List<CutoutDecomposer.CutoutRect>(comp.Cutouts.Count);
            for (int i = 0; i < comp.Cutouts.Count; i++)
            {
                var c = comp.Cutouts[i];
                cutoutRects.Add(new CutoutDecomposer.CutoutRect
                {
                    X = c.X, Y = c.Y, Width = c.Width, Height = c.Height, Name = c.Name,
                });
            }

            var result = WedgeCutoutDecomposer.Decompose(wedgeW, wedgeH, cutoutRects);
            // On a decomposition error the wedge is left as built and counted as one object, and
            // the error is logged rather than returned.
            if (result.IsError)
            {
                Debug.LogWarning($"[DraviDor] Wedge cutout error on '{name}': {result.Error}");
                return 1; // fall through to original wedge
            }

            // Destroy the wedge mesh, create parent GO
            UnityEngine.Object.DestroyImmediate(placedObj.GameObject);
            resolver.UnregisterObject(name);

            var parentGo = new GameObject(name);
            parentGo.transform.SetParent(buildRoot, false);
            parentGo.transform.position = wedgePos;

            string color = comp.Color;
            var tr = resolver.TypeResolver;

            for (int i = 0; i < result.Segments.Count; i++)
            {
                var seg = result.Segments[i];
                string segName = $"{name}_seg_{i}";

                GameObject segGo;
                switch (seg.Type)
                {
                    case WedgeCutoutDecomposer.SegmentType.Cube:
                        // Rectangle segment — plain cube primitive
                        segGo = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        segGo.name = segName;
                        segGo.transform.SetParent(parentGo.transform, false);
                        // Box pieces, like rectangular segments, are scaled in world axes without
                        // rotation.
                        segGo.transform.localScale = FaceLocalToWorldScale(
                            seg.Width, seg.Height, wedgeDepth,
                            faceRight, faceUp, faceNormal);
                        segGo.transform.position = wedgePos + faceRight * seg.X + faceUp * seg.Y;
                        break;

                    case WedgeCutoutDecomposer.SegmentType.Wedge:
                        // Right-angle wedge
                        segGo = tr.Create("wedge", segName, parentGo.transform);
                        // Sloped pieces are rotated into the face frame and scaled along their own
                        // axes, unlike the world-axis scale used for boxes.
                        segGo.transform.rotation = Quaternion.LookRotation(faceNormal, faceUp);
                        segGo.transform.localScale = new Vector3(seg.Width, seg.Height, wedgeDepth);
                        segGo.transform.position = wedgePos + faceRight * seg.X + faceUp * seg.Y;
                        break;

                    case WedgeCutoutDecomposer.SegmentType.RampLeft:
                        // Ramp higher on left
                        segGo = tr.Create("ramp_left", segName, parentGo.transform);
                        segGo.transform.rotation = Quaternion.LookRotation(faceNormal, faceUp);
                        segGo.transform.localScale = new Vector3(seg.Width, seg.Height, wedgeDepth);
                        segGo.transform.position = wedgePos + faceRight * seg.X + faceUp * seg.Y;
                        break;

                    case WedgeCutoutDecomposer.SegmentType.RampRight:
                        // Ramp higher on right
                        segGo = tr.Create("ramp_right", segName, parentGo.transform);
                        segGo.transform.rotation = Quaternion.LookRotation(faceNormal, faceUp);
                        segGo.transform.localScale = new Vector3(seg.Width, seg.Height, wedgeDepth);
                        segGo.transform.position = wedgePos + faceRight * seg.X + faceUp * seg.Y;
                        break;

                    default:
                        // A segment of an unknown type gets no object, registration or material.
                        continue;
                }

                resolver.RegisterExternalObject(segName, segGo);

                if (!string.IsNullOrEmpty(color))
                {
                    resolver.SetMaterial(BuildSetMaterialArgs(segName, color, comp.Texture, comp.TextureScale, comp.UvMode));
                }
            }

            // Surface override on wedge cutouts
            int overlayCount = 0;
            if (comp.Surface != null)
            {
                // The overlay is given the cutout rectangles and the wedge flag.
                overlayCount = SurfaceOverlay.Generate(
                    wedgeW, wedgeH,
                    cutoutRects, comp.Surface, wedgePos,
                    faceRight, faceUp, faceNormal,
                    wedgeDepth, parentGo.transform, resolver, true);
            }

            RegisterCutoutAnchors(comp, name, wedgePos, faceRight, faceUp, faceNormal, wedgeDepth);

            resolver.RegisterExternalObject(name, parentGo);

            if (!string.IsNullOrEmpty(color))
            {
                resolver.SetMaterial(BuildSetMaterialArgs(name, color, comp.Texture, comp.TextureScale, comp.UvMode));
            }

            return result.Segments.Count + overlayCount;
        }

        // ==================================================================
        // Helpers: face rect resolution for missing dimensions
        // ==================================================================

        private FaceResolver.FaceRect? ResolveFaceRect(string anchorName, string faceName)
        {
            // Returns null when the anchor or face is missing, or when the anchor is neither an
            // envelope zone nor a placed object. Only zones contribute a forward direction; placed
            // objects use +Z with their world bounds.
            if (string.IsNullOrEmpty(anchorName) || string.IsNullOrEmpty(faceName))
                return null;

            Vector3 anchorCenter, anchorSize;
            var anchorForward = Vector3.forward;

            if (resolver.EnvelopeBuilder.Anchors.TryGetValue(anchorName, out var zone))
            {
                anchorCenter = zone.Center;
                anchorSize = zone.Size;
                anchorForward = zone.Forward;
            }
            else if (resolver.PlacedObjects.TryGetValue(anchorName, out var placed))
            {
                anchorCenter = placed.Bounds.center;
                anchorSize = placed.Bounds.size;
            }
            else
                return null;

            var face = FaceResolver.ParseFace(faceName);
            return FaceResolver.Resolve(anchorCenter, anchorSize, anchorForward, face);
        }

        // ==================================================================
        // Material args
        // ==================================================================

        private static Dictionary<string, object> BuildSetMaterialArgs(
            string objectName,
            string color,
            string texture = null,
            float textureScale = 0f,
            string uvMode = null)
        {
            // Object and colour are always sent. Texture, a positive texture scale and UV mode are
            // sent only when set.
            var args = new Dictionary<string, object>
            {
                ["object"] = objectName,
                ["color"] = color,
            };
            if (!string.IsNullOrEmpty(texture)) args["texture"] = texture;
            if (textureScale > 0) args["texture_scale"] = (double)textureScale;
            if (!string.IsNullOrEmpty(uvMode)) args["uv_mode"] = uvMode;
            return args;
        }

        // ==================================================================
        // Cutout array expansion and face helpers
        // ==================================================================

        /// <summary>
        /// Expand cutout entries with Count &gt; 0 into N individual named cutouts.
        /// Names: "{name_prefix}_{i}", distributed across the wall with gaps.
        /// Spacing: "even" or a meter value.
        /// </summary>
        private static void ExpandCutoutArrays(List<CutoutDef> cutouts, float wallWidth)
        {
            // Walk backwards so insertions don't shift indices we haven't processed yet
            for (int ci = cutouts.Count - 1; ci >= 0; ci--)
            {
                var c = cutouts[ci];
                // Entries with a Count of 0 or less are single cutouts and stay as they are.
                if (c.Count <= 0)
                    continue;

                // Names come from NamePrefix, then Name, then "cutout", with the index appended:
                // prefix "win" with count 3 gives win_0, win_1 and win_2.
                string prefix = c.NamePrefix ?? c.Name ?? "cutout";
                float width = c.Width;
                int count = c.Count;

                float gap;
                if (!string.IsNullOrEmpty(c.Spacing) && c.Spacing != "even" &&
                    float.TryParse(c.Spacing, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float explicitSpacing))
                {
                    // A spacing that parses as an invariant-culture number is used as the gap
                    // between neighbours; "even" or text that does not parse gives even spacing.
                    gap = explicitSpacing;
                }
                else
                {
                    float totalWidth = width * count;
                    // Even spacing leaves equal gaps at both ends and between cutouts: wall 10,
                    // width 1 and count 3 gives gap 7/4 = 1.75. If the cutouts together are wider
                    // than the wall, the gap is clamped to 0 and they are packed edge to edge.
                    gap = (wallWidth - totalWidth) / (count + 1);
                    if (gap < 0f) gap = 0f;
                }

                // Start X: center of first cutout
                float startX = -(width * count + gap * (count - 1)) * 0.5f + width * 0.5f;

                // Replace this cutout with N cutouts
                cutouts.RemoveAt(ci);

                // The group is centred on X 0, starting from startX. With the numbers above the
                // span is 3 + 2·1.75 = 6.5, startX is −2.75, and the centres are −2.75, 0 and
                // 2.75. Inserting from index ci after RemoveAt puts the expanded entries in the
                // original's place, in order.
                for (int i = 0; i < count; i++)
                {
                    float cx = startX + i * (width + gap);
                    // Copies take Y, size, shape and segments from the template; their own Count
                    // is left at its default.
                    cutouts.Insert(ci + i, new CutoutDef
                    {
                        Name = $"{prefix}_{i}",
                        X = cx,
                        Y = c.Y,
                        Width = c.Width,
                        Height = c.Height,
                        Shape = c.Shape,
                        Segments = c.Segments,
                    });
                }
            }
        }

        /// <summary>
        /// Convert local-axis dimensions to world-aligned scale.
        /// </summary>
        public static Vector3 FaceLocalToWorldScale(
            float w, float h, float d,
            Vector3 faceRight, Vector3 faceUp, Vector3 faceNormal)
        {
            // Each world axis gets the three sizes weighted by how much each face axis points
            // along it. For right (0,0,1), up (0,1,0) and normal (−1,0,0) with w 2, h 3 and d 0.2,
            // the result is (0.2, 3, 2). Absolute values turn negative axes into positive scales.
            return new Vector3(
                Mathf.Abs(faceRight.x) * w + Mathf.Abs(faceUp.x) * h + Mathf.Abs(faceNormal.x) * d,
                Mathf.Abs(faceRight.y) * w + Mathf.Abs(faceUp.y) * h + Mathf.Abs(faceNormal.y) * d,
                Mathf.Abs(faceRight.z) * w + Mathf.Abs(faceUp.z) * h + Mathf.Abs(faceNormal.z) * d);
        }

        /// <summary>
        /// Compute a rotated face's axis frame and dimensions from an object's rotation and local scale.
        /// </summary>
        public static void ComputeRotatedFace(
            Quaternion rot, Vector3 localSize, FaceResolver.Face face,
            out Vector3 faceRight, out Vector3 faceUp, out Vector3 faceNormal,
            out float width, out float height, out float depth)
        {
            // Default face-local bases per face (same convention as FaceResolver)
            Vector3 right, up, normal;
            // Each face picks a base frame and decides which local size becomes width, height and
            // depth. For Top, width is the Z size, height the X size and depth the Y size. For
            // Left with size (4, 3, 0.2), width is 0.2, height 3 and depth 4.
            switch (face)
            {
                case FaceResolver.Face.Front:
                    right = Vector3.right; up = Vector3.up; normal = Vector3.forward;
                    width = localSize.x; height = localSize.y; depth = localSize.z;
                    break;
                case FaceResolver.Face.Back:
                    right = Vector3.left; up = Vector3.up; normal = Vector3.back;
                    width = localSize.x; height = localSize.y; depth = localSize.z;
                    break;
                case FaceResolver.Face.Left:
                    right = Vector3.forward; up = Vector3.up; normal = Vector3.left;
                    width = localSize.z; height = localSize.y; depth = localSize.x;
                    break;
                case FaceResolver.Face.Right:
                    right = Vector3.back; up = Vector3.up; normal = Vector3.right;
                    width = localSize.z; height = localSize.y; depth = localSize.x;
                    break;
                case FaceResolver.Face.Top:
                    right = Vector3.forward; up = Vector3.right; normal = Vector3.up;
                    width = localSize.z; height = localSize.x; depth = localSize.y;
                    break;
                case FaceResolver.Face.Bottom:
                    right = Vector3.forward; up = Vector3.left; normal = Vector3.down;
                    width = localSize.z; height = localSize.x; depth = localSize.y;
                    break;
                // An unrecognised face uses the front frame.
                default:
                    right = Vector3.right; up = Vector3.up; normal = Vector3.forward;
                    width = localSize.x; height = localSize.y; depth = localSize.z;
                    break;
            }
            // Only the axes are rotated into world space; the sizes stay in local units. With a
            // 90° turn about Y, the front normal becomes +X.
            faceRight = rot * right;
            faceUp = rot * up;
            faceNormal = rot * normal;
        }
    }
}
