using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// Moves a root's children so the root's pivot sits at the bottom centre of everything it
    /// renders, as an exported prefab expects, and reports the combined size.
    /// </summary>
    public static class PivotNormalizer
    {
        public struct PivotResult
        {
            /// <summary>World-space size of all renderers under the root; zero if there are none.</summary>
            public Vector3 BoundsSize;
        }

        public static PivotResult Normalize(Transform root)
        {
            var renderers = root.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return new PivotResult();

            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                bounds.Encapsulate(renderers[i].bounds);

            Vector3 pivot = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            Vector3 shift = root.position - pivot;
            for (int i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i);
                child.position = child.position + shift;
            }
            return new PivotResult { BoundsSize = bounds.size };
        }
    }
}
