using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Snaps world positions to a regular grid.
    /// </summary>
    public static class GridSnap
    {
        /// <summary>
        /// Round each component of pos to the nearest multiple of gridSize.
        /// If gridSize <= 0, returns pos unchanged.
        /// </summary>
        public static Vector3 Snap(Vector3 pos, float gridSize)
        {
            // A zero or negative size would divide by zero or flip signs, so the position is
            // passed through.
            if (gridSize <= 0f)
            {
                return pos;
            }

            // Mathf.Round sends halves to the even integer. With grid 0.5, x = 0.25 snaps to 0 and
            // x = 0.75 snaps to 1.
            return new Vector3(
                Mathf.Round(pos.x / gridSize) * gridSize,
                Mathf.Round(pos.y / gridSize) * gridSize,
                Mathf.Round(pos.z / gridSize) * gridSize
            );
        }
    }
}
