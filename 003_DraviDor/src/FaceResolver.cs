using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Maps cardinal face names to surface positions on an object's bounding box.
    /// Each face exposes a 2D mounting plane for attaching cantenae, hooks, volutes, etc.
    /// </summary>
    public static class FaceResolver
    {
        /// <summary>
        /// Face directions are relative to the frame built in Resolve. They match world axes only
        /// when forward is +Z, where Right comes out as +X.
        /// </summary>
        public enum Face
        {
            Front,   // +Z / forward
            Back,    // -Z / backward
            Left,    // -X
            Right,   // +X
            Top,     // +Y
            Bottom   // -Y
        }

        /// <summary>
        /// A resolved face surface with a world-space position and local 2D coordinate system.
        /// u/v range from 0 to 1 across the face.
        /// </summary>
        public struct FaceRect
        {
            /// <summary>Center of the face in world space.</summary>
            public Vector3 Center;

            /// <summary>Outward-pointing normal of the face (away from the object).</summary>
            public Vector3 Normal;

            /// <summary>Local right direction (+u axis) in world space.</summary>
            public Vector3 Right;

            /// <summary>Local up direction (+v axis) in world space.</summary>
            public Vector3 Up;

            /// <summary>Width of the face surface.</summary>
            public float Width;

            /// <summary>Height of the face surface.</summary>
            public float Height;

            /// <summary>
            /// Get a world-space point at normalized (u, v) coordinates.
            /// u: 0 = left edge, 1 = right edge (along Right axis).
            /// v: 0 = bottom edge, 1 = top edge (along Up axis).
            /// </summary>
            public Vector3 PointAt(float u, float v)
            {
                // (0.5, 0.5) is Center. Inputs are not clamped, so values outside 0..1 land beyond
                // the face. Example: Width 2, Height 1, u = 1, v = 0 gives Center + Right·1 −
                // Up·0.5.
                return Center
                    + Right * (u - 0.5f) * Width
                    + Up * (v - 0.5f) * Height;
            }
        }

        /// <summary>
        /// Parse a face name string into a Face enum value.
        /// Defaults to Front if the name is unrecognized.
        /// </summary>
        public static Face ParseFace(string faceName)
        {
            // Null, empty and unknown names all become Front with no warning, so a typo quietly
            // resolves to the front face.
            if (string.IsNullOrEmpty(faceName))
                return Face.Front;

            // Matching ignores case: "TOP" and "Top" both give Face.Top.
            switch (faceName.ToLowerInvariant())
            {
                case "front":  return Face.Front;
                case "back":   return Face.Back;
                case "left":   return Face.Left;
                case "right":  return Face.Right;
                case "top":    return Face.Top;
                case "bottom": return Face.Bottom;
                default:       return Face.Front;
            }
        }

        /// <summary>
        /// Resolve a face of an oriented bounding box into a FaceRect.
        /// </summary>
        /// <param name="center">World-space center of the bounding box.</param>
        /// <param name="size">World-space size (full extents) of the bounding box.</param>
        /// <param name="forward">World-space forward direction of the object (transform.forward).</param>
        /// <param name="face">Which face to resolve.</param>
        public static FaceRect Resolve(Vector3 center, Vector3 size, Vector3 forward, Face face)
        {
            // Build the object's local coordinate frame
            Vector3 objForward = forward.normalized;
            // Up starts as world +Y, and Right = Cross(up, forward) keeps only forward's
            // horizontal heading. Example: forward +Z gives Right +X, and forward +X gives Right
            // −Z.
            Vector3 objUp = Vector3.up;
            Vector3 objRight = Vector3.Cross(objUp, objForward).normalized;

            // If forward is parallel to up, fall back to a stable right
            if (objRight.sqrMagnitude < 0.001f)
            {
                // Cross gives (near) zero when forward is vertical, and normalized then returns a
                // zero vector. Here Up is rebuilt from forward instead. Example: forward +Y gives
                // Up = Cross(+Y, +X) = −Z.
                objRight = Vector3.right;
                // Recompute up from right
                objUp = Vector3.Cross(objForward, objRight).normalized;
            }

            // Since face positions use object-aligned axes with the bounding box extent,
            // compute the dimension along each object axis for proper face width/height.
            // Project the bounding box size onto the object axes.
            float widthExtent = Mathf.Abs(Vector3.Dot(objRight, Vector3.right)) * size.x
                              + Mathf.Abs(Vector3.Dot(objRight, Vector3.up)) * size.y
                              + Mathf.Abs(Vector3.Dot(objRight, Vector3.forward)) * size.z;

            float heightExtent = Mathf.Abs(Vector3.Dot(objUp, Vector3.right)) * size.x
                               + Mathf.Abs(Vector3.Dot(objUp, Vector3.up)) * size.y
                               + Mathf.Abs(Vector3.Dot(objUp, Vector3.forward)) * size.z;

            // Each extent sums the box size along each world axis, weighted by how much that axis
            // lines up with the object axis. Example: size (2, 1, 4) with forward +X gives width
            // 4, height 1, depth 2.
            float depthExtent = Mathf.Abs(Vector3.Dot(objForward, Vector3.right)) * size.x
                              + Mathf.Abs(Vector3.Dot(objForward, Vector3.up)) * size.y
                              + Mathf.Abs(Vector3.Dot(objForward, Vector3.forward)) * size.z;

            switch (face)
            {
                case Face.Front:
                    return new FaceRect
                    {
                        Center = center + objForward * (depthExtent * 0.5f),
                        Normal = objForward,
                        Right = objRight,
                        Up = objUp,
                        Width = widthExtent,
                        Height = heightExtent
                    };

                case Face.Back:
                    return new FaceRect
                    {
                        Center = center - objForward * (depthExtent * 0.5f),
                        Normal = -objForward,
                        Right = -objRight,
                        Up = objUp,
                        Width = widthExtent,
                        Height = heightExtent
                    };

                // Side faces span the depth, so Width comes from depthExtent rather than
                // widthExtent.
                case Face.Left:
                    return new FaceRect
                    {
                        Center = center - objRight * (widthExtent * 0.5f),
                        Normal = -objRight,
                        Right = objForward,
                        Up = objUp,
                        Width = depthExtent,
                        Height = heightExtent
                    };

                case Face.Right:
                    return new FaceRect
                    {
                        Center = center + objRight * (widthExtent * 0.5f),
                        Normal = objRight,
                        Right = -objForward,
                        Up = objUp,
                        Width = depthExtent,
                        Height = heightExtent
                    };

                // On Top, v runs toward the object's front, so v = 1 is the front edge. Bottom
                // flips this with −objForward.
                case Face.Top:
                    return new FaceRect
                    {
                        Center = center + objUp * (heightExtent * 0.5f),
                        Normal = objUp,
                        Right = objRight,
                        Up = objForward,
                        Width = widthExtent,
                        Height = depthExtent
                    };

                case Face.Bottom:
                    return new FaceRect
                    {
                        Center = center - objUp * (heightExtent * 0.5f),
                        Normal = -objUp,
                        Right = objRight,
                        Up = -objForward,
                        Width = widthExtent,
                        Height = depthExtent
                    };

                // Only reached by an int cast to Face outside the six named values.
                default:
                    // Fallback to front
                    return Resolve(center, size, forward, Face.Front);
            }
        }
    }
}
