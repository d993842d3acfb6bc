using System;
using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Tracks live spatial adjustments (refine) and applies them back to blueprint.
    /// The refine tool changes position on live GameObjects. This class notices
    /// and lets you apply those changes as blueprint deltas.
    /// </summary>
    public class RefineTracker
    {
        public struct ComponentRef
        {
            public int ComponentIndex;
            /// <summary>
            /// -1 means the object comes from the component itself. Apply only treats values &gt;=
            /// 0 as indices into Repeat.
            /// </summary>
            public int RepeatIndex;

            public ComponentRef(int componentIndex, int repeatIndex = -1)
            {
                ComponentIndex = componentIndex;
                RepeatIndex = repeatIndex;
            }
        }

        public struct ChangeReport
        {
            public string ObjectName;
            public bool PositionChanged;
            public bool ScaleChanged;
            public bool RotationChanged;
            public Vector3 PositionDelta;
            public Vector3 ScaleDelta;
        }

        public struct TransformDelta
        {
            public Vector3 PositionDelta;
            public Vector3 NewScale;
            public Quaternion NewRotation;
            public bool HasPosition;
            public bool HasScale;
            public bool HasRotation;
        }

        public struct TransformSnapshot
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
        }

        Blueprint activeBlueprint;
        /// <summary>
        /// Object name to blueprint component, as supplied by the caller.
        /// </summary>
        Dictionary<string, ComponentRef> nameToComponent = new Dictionary<string, ComponentRef>();
        /// <summary>
        /// Per-object transform that DetectChanges diffs against. Only objects captured here are
        /// ever checked.
        /// </summary>
        Dictionary<string, TransformSnapshot> baselines = new Dictionary<string, TransformSnapshot>();
        /// <summary>
        /// Changes accumulated since the last Apply, keyed by object name.
        /// </summary>
        Dictionary<string, TransformDelta> deltas = new Dictionary<string, TransformDelta>();

        public bool HasActiveBlueprint => activeBlueprint != null;
        public Blueprint ActiveBlueprint => activeBlueprint;

        /// <summary>
        /// Set the active blueprint and initialize from resolved objects.
        /// The caller should resolve the blueprint first to get the placed objects.
        /// </summary>
        public void SetActiveBlueprint(Blueprint bp, Dictionary<string, ComponentRef> mapping)
        {
            activeBlueprint = bp;
            // The caller's dictionary is kept by reference, so Clear() empties it too. A null
            // mapping makes Apply skip every delta.
            nameToComponent = mapping ?? new Dictionary<string, ComponentRef>();
            // Baselines are left as they are. CaptureBaselines replaces them.
            deltas.Clear();
        }

        /// <summary>
        /// Snapshot current transform state of all placed objects as baseline.
        /// Call this right after blueprint_resolve so we have something to diff against.
        /// </summary>
        public void CaptureBaselines(SpatialResolver resolver)
        {
            baselines.Clear();
            foreach (var kvp in resolver.PlacedObjects)
            {
                var obj = kvp.Value;
                // Objects without a GameObject get no baseline and are never checked by
                // DetectChanges.
                if (obj.GameObject == null) continue;
                var t = obj.GameObject.transform;
                baselines[kvp.Key] = new TransformSnapshot
                {
                    Position = t.position,
                    Rotation = t.rotation,
                    Scale = t.localScale
                };
            }
        }

        /// <summary>
        /// Refine a single object directionally (left/right/up/down/closer/further)
        /// with an amount in meters. Moves the live GameObject AND accumulates a delta.
        /// </summary>
        public Vector3 Refine(string objectName, string direction, float amount, SpatialResolver resolver)
        {
            if (!resolver.PlacedObjects.TryGetValue(objectName, out var obj))
                throw new ArgumentException($"Object not found: {objectName}");
            if (obj.GameObject == null)
                throw new ArgumentException($"Object has no GameObject: {objectName}");

            var faceRect = ResolveFaceRect(obj);

            // Direction -> world-space movement
            var movement = MapDirectionToWorld(direction, amount, faceRect);

            // Apply to the live GameObject
            var t = obj.GameObject.transform;
            var before = t.position;
            t.position = GridSnap.Snap(t.position + movement, resolver.GridSize);
            var moved = t.position - before;

            // Track the delta for later blueprint application
            var existing = deltas.TryGetValue(objectName, out var d) ? d : new TransformDelta();
            existing.PositionDelta += moved;
            existing.HasPosition = true;
            deltas[objectName] = existing;

            // Shifting the baseline by the refine move keeps DetectChanges from counting this
            // move a second time, while earlier moves it has not seen yet still count.
            if (baselines.ContainsKey(objectName))
            {
                var bl = baselines[objectName];
                bl.Position += moved; // shift baseline by the refined move
                baselines[objectName] = bl;
            }

            // Re-bake bounds so subsequent ops (align/measure/validate) see the
            // post-refine geometry instead of the stale pre-refine value.
            resolver.RefreshBounds(objectName);

            return t.position;
        }

        /// <summary>
        /// Compare live object transforms against baselines. Returns what changed.
        /// Accumulates deltas for any changes found.
        /// </summary>
        public List<ChangeReport> DetectChanges(SpatialResolver resolver)
        {
            var reports = new List<ChangeReport>();
            // Shared by position and scale, and compared squared: 0.001² = 1e-6. A drift of
            // (0.0005, 0, 0) is ignored.
            var posigThreshold = 0.001f; // ~1mm in float precision

            foreach (var kvp in baselines)
            {
                string name = kvp.Key;
                var baseline = kvp.Value;

                if (!resolver.PlacedObjects.TryGetValue(name, out var obj))
                    continue;
                if (obj.GameObject == null) continue;

                var t = obj.GameObject.transform;
                var report = new ChangeReport { ObjectName = name };
                bool anyChange = false;

                // Position
                var posigDelta = t.position - baseline.Position;
                if (posigDelta.sqrMagnitude > posigThreshold * posigThreshold)
                {
                    report.PositionChanged = true;
                    report.PositionDelta = posigDelta;
                    anyChange = true;

                    var ex = deltas.TryGetValue(name, out var ed) ? ed : new TransformDelta();
                    // Adds to any delta recorded by Refine. Refine already shifted the baseline by
                    // its own move, so only the other moves are added.
                    ex.PositionDelta += posigDelta;
                    ex.HasPosition = true;
                    deltas[name] = ex;
                }

                // Scale
                var scaleDelta = t.localScale - baseline.Scale;
                if (scaleDelta.sqrMagnitude > posigThreshold * posigThreshold)
                {
                    report.ScaleChanged = true;
                    report.ScaleDelta = scaleDelta;
                    anyChange = true;

                    var ex = deltas.TryGetValue(name, out var ed) ? ed : new TransformDelta();
                    // Scale is stored as the absolute new value, not summed. A later change
                    // overwrites it.
                    ex.NewScale = t.localScale;
                    ex.HasScale = true;
                    deltas[name] = ex;
                }

                // Rotation
                if (Quaternion.Angle(t.rotation, baseline.Rotation) > 0.1f) // 0.1 degree threshold
                {
                    report.RotationChanged = true;
                    anyChange = true;

                    var ex = deltas.TryGetValue(name, out var ed) ? ed : new TransformDelta();
                    ex.NewRotation = t.rotation;
                    ex.HasRotation = true;
                    deltas[name] = ex;
                }

                if (anyChange)
                    reports.Add(report);
            }

            // Update baselines to match current state (so we don't double-count)
            foreach (var report in reports)
            {
                if (resolver.PlacedObjects.TryGetValue(report.ObjectName, out var obj))
                {
                    if (obj.GameObject != null)
                    {
                        var t = obj.GameObject.transform;
                        baselines[report.ObjectName] = new TransformSnapshot
                        {
                            Position = t.position,
                            Rotation = t.rotation,
                            Scale = t.localScale
                        };

                        // Re-bake bounds for the changed object so subsequent
                        // ops see the post-change geometry.
                        resolver.RefreshBounds(report.ObjectName);
                    }
                }
            }

            return reports;
        }

        /// <summary>
        /// Apply accumulated transform deltas to the blueprint.
        /// Returns a new Blueprint with refined values.
        /// The live scene already has the changes — this just persists them to the blueprint structure.
        /// </summary>
        public Blueprint Apply()
        {
            if (activeBlueprint == null)
                throw new InvalidOperationException("No active blueprint");

            // Deep clone the original blueprint via serialize + reparse.
            var json = BlueprintSerializer.ToJson(activeBlueprint);
            var cloneResult = BlueprintParser.Parse(json);
            if (cloneResult.IsError)
                throw new InvalidOperationException($"Failed to clone blueprint: {cloneResult.Error}");
            var bp = cloneResult.Blueprint;

            foreach (var kvp in deltas)
            {
                var name = kvp.Key;
                var delta = kvp.Value;

                // Deltas for names with no mapping are skipped here, yet still removed by the
                // Clear below.
                if (!nameToComponent.TryGetValue(name, out var cref))
                    continue;

                if (cref.ComponentIndex < 0 || cref.ComponentIndex >= bp.Components.Count)
                    continue;

                var comp = bp.Components[cref.ComponentIndex];

                // If this came from a repeat, modify the repeat entry
                if (cref.RepeatIndex >= 0)
                {
                    if (comp.Repeat != null && cref.RepeatIndex < comp.Repeat.Count)
                    {
                        var rep = comp.Repeat[cref.RepeatIndex];
                        // Set offset to position delta (relative to region start)
                        // Since position was changed in world coords, the repeat offset needs
                        // to account for the component's base offset too
                        if (delta.HasPosition)
                        {
                            // For repeated items, we modify their individual offset
                            var existingOffset = rep.Offset ?? comp.Offset ?? new float[] { 0, 0, 0 };
                            rep.Offset = new float[]
                            {
                                existingOffset[0] + delta.PositionDelta.x,
                                existingOffset[1] + delta.PositionDelta.y,
                                existingOffset[2] + delta.PositionDelta.z
                            };
                        }
                    }
                    continue;
                }

                // Non-repeat: modify the component directly
                if (delta.HasPosition)
                {
                    var existing = comp.Offset ?? new float[] { 0, 0, 0 };
                    comp.Offset = new float[]
                    {
                        existing[0] + delta.PositionDelta.x,
                        existing[1] + delta.PositionDelta.y,
                        existing[2] + delta.PositionDelta.z
                    };
                }

                if (delta.HasScale)
                {
                    // Scale changes on the live object map to size changes in blueprint
                    comp.Width = delta.NewScale.x;
                    comp.Height = delta.NewScale.y;
                    comp.Depth = delta.NewScale.z;
                }

                if (delta.HasRotation)
                {
                    // Convert quaternion to euler angles for blueprint rotation specs
                    var euler = delta.NewRotation.eulerAngles;
                    // Replace all rotation specs with the new Euler rotation
                    var newRotations = new List<RotationSpec>();
                    // Unity Euler angles compose as Y, then X, then Z in local space, the order the
                    // resolver applies the specs in.
                    if (Mathf.Abs(euler.y) > 0.1f) newRotations.Add(new RotationSpec { Axis = "Y", Degrees = euler.y });
                    if (Mathf.Abs(euler.x) > 0.1f) newRotations.Add(new RotationSpec { Axis = "X", Degrees = euler.x });
                    if (Mathf.Abs(euler.z) > 0.1f) newRotations.Add(new RotationSpec { Axis = "Z", Degrees = euler.z });
                    // An identity rotation leaves no axes and clears Rotations to null.
                    comp.Rotations = newRotations.Count > 0 ? newRotations : null;
                }
            }

            // Reset deltas - they're now baked into the blueprint
            deltas.Clear();

            // Later Apply calls clone this refined blueprint, so further deltas add onto the new
            // offsets.
            activeBlueprint = bp;
            return bp;
        }

        /// <summary>
        /// Get current pending deltas for reporting.
        /// </summary>
        public Dictionary<string, object> GetPendingDeltas()
        {
            var result = new Dictionary<string, object>();
            foreach (var kvp in deltas)
            {
                var d = kvp.Value;
                var entry = new Dictionary<string, object>();
                if (d.HasPosition)
                    entry["position_delta"] = new Dictionary<string, object>
                    {
                        ["x"] = Math.Round(d.PositionDelta.x, 4),
                        ["y"] = Math.Round(d.PositionDelta.y, 4),
                        ["z"] = Math.Round(d.PositionDelta.z, 4)
                    };
                if (d.HasScale)
                    entry["new_scale"] = new Dictionary<string, object>
                    {
                        ["x"] = Math.Round(d.NewScale.x, 4),
                        ["y"] = Math.Round(d.NewScale.y, 4),
                        ["z"] = Math.Round(d.NewScale.z, 4)
                    };
                if (d.HasRotation)
                {
                    var e = d.NewRotation.eulerAngles;
                    entry["new_rotation"] = new Dictionary<string, object>
                    {
                        ["x"] = Math.Round(e.x, 2),
                        ["y"] = Math.Round(e.y, 2),
                        ["z"] = Math.Round(e.z, 2)
                    };
                }
                // Each stored delta has at least one flag set, so no entry is empty.
                result[kvp.Key] = entry;
            }
            return result;
        }

        /// <summary>
        /// Does the tracker have any pending deltas to apply?
        /// </summary>
        public bool HasPendingDeltas => deltas.Count > 0;

        /// <summary>
        /// Clear everything - active blueprint, baselines, deltas.
        /// </summary>
        public void Clear()
        {
            activeBlueprint = null;
            nameToComponent.Clear();
            baselines.Clear();
            deltas.Clear();
        }

        FaceResolver.FaceRect ResolveFaceRect(SpatialResolver.PlacedObject placed)
        {
            var anchorCenter = placed.PlacedAnchorCenter;
            var anchorSize = placed.PlacedAnchorSize;
            var anchorForward = placed.PlacedAnchorForward;
            // A null face name is treated as "front".
            var face = FaceResolver.ParseFace(placed.PlacedFaceName ?? "front");

            // Below 0.001 squared length, meaning every side under about 0.03, the anchor counts
            // as unset. The object's own bounds and world forward are used instead.
            if (anchorSize.sqrMagnitude < 0.001f)
            {
                anchorCenter = placed.Bounds.center;
                anchorSize = placed.Bounds.size;
                anchorForward = Vector3.forward;
            }

            return FaceResolver.Resolve(anchorCenter, anchorSize, anchorForward, face);
        }

        /// <summary>
        /// Map a human direction name to a world-space movement vector.
        /// Directions are relative to whatever face the object is placed against.
        /// </summary>
        static Vector3 MapDirectionToWorld(string direction, float amount, FaceResolver.FaceRect faceRect)
        {
            // Matching is case-insensitive and culture-independent. A null direction throws here.
            switch (direction.ToLowerInvariant())
            {
                case "right": return faceRect.Right * amount;
                case "left": return -faceRect.Right * amount;
                case "up": return faceRect.Up * amount;
                case "down": return -faceRect.Up * amount;
                // "further" moves along the face normal and "closer" against it. A negative amount
                // reverses any direction.
                case "further": return faceRect.Normal * amount;
                case "closer": return -faceRect.Normal * amount;
                default: throw new ArgumentException($"Unknown direction: {direction}. Use: left, right, up, down, closer, further");
            }
        }
    }
}
