using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Pure logic for spreading N equal items in a row across a face (the array-on-face
    /// relation). Companion to CurvePlacer, and spaced like the cutout arrays in
    /// BlueprintBuilder.ExpandCutoutArrays.
    /// </summary>
    public static class ArrayPlacer
    {
        public struct ArrayResult
        {
            /// <summary>World-space item centres, left to right along the face's Right axis.</summary>
            public List<Vector3> Positions;
            public string Error;
            public bool IsError => !string.IsNullOrEmpty(Error);
        }

        /// <summary>
        /// spacing: "even" (default) splits the free width into count+1 equal gaps; a number is the
        /// gap between items in metres. Either way the row is centred on the face, and a row wider
        /// than the face runs past its edges with no gap. Points sit at the face centre's height,
        /// on the face plane, moved by inset against the face normal (positive = into the anchor).
        /// </summary>
        public static ArrayResult DistributeOnFace(FaceResolver.FaceRect face, int count,
            float itemWidth, float inset, string spacing)
        {
            if (count <= 0)
                return new ArrayResult { Error = "Count must be > 0" };

            float gap;
            if (!string.IsNullOrEmpty(spacing) && spacing != "even" &&
                float.TryParse(spacing, NumberStyles.Float, CultureInfo.InvariantCulture, out float explicitGap))
            {
                gap = explicitGap;
            }
            else
            {
                gap = (face.Width - itemWidth * count) / (count + 1);
                if (gap < 0f) gap = 0f;
            }

            // Example: face 4 m, 3 items of 0.4 m, even → gap 0.7, centres at -1.1, 0, 1.1.
            float startX = -(itemWidth * count + gap * (count - 1)) * 0.5f + itemWidth * 0.5f;
            Vector3 rowCenter = face.Center - face.Normal * inset;
            var positions = new List<Vector3>(count);
            for (int i = 0; i < count; i++)
                positions.Add(rowCenter + face.Right * (startX + i * (itemWidth + gap)));

            return new ArrayResult { Positions = positions };
        }
    }
}
