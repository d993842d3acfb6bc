using System;
using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    /// <summary>
    /// A stylesheet defining the visual language for blueprint rendering.
    /// Maps semantic color/texture names to material slot positions or UV regions.
    /// Stylesheets are swappable — same blueprint renders with different visual identity.
    /// </summary>
    [CreateAssetMenu(fileName = "NewStylesheet", menuName = "DraviDor/Stylesheet")]
    public class Stylesheet : ScriptableObject
    {
        /// <summary>
        /// Each entry carries both the shared-material fields (slot, uvRect) and its own material,
        /// so a stylesheet can serve either approach.
        /// </summary>
        [Serializable]
        public class ColorEntry
        {
            /// <summary>Semantic color name as referenced in blueprint XML.</summary>
            public string name;
            /// <summary>Preview color for stylesheet author UX.</summary>
            public Color previewColor = Color.gray;
            /// <summary>Slot index within a shared batch material (for UV-based batch approach).</summary>
            public int slot;
            /// <summary>UV atlas region within a shared batch material.</summary>
            public Rect uvRect;
            /// <summary>Individual material asset for this color (used by the per-color material approach).</summary>
            public Material individualMaterial;
        }

        [Serializable]
        public class TextureEntry
        {
            /// <summary>Semantic texture name as referenced in blueprint XML.</summary>
            public string name;
            /// <summary>Tiled UV rect within the shared tileset texture.</summary>
            public Rect tileRect;
            /// <summary>Default scale applied over the blueprint scale. &lt; 1.0 = coarser detail.</summary>
            public float defaultScale = 1f;
        }

        [Serializable]
        public class DefaultEntry
        {
            public string role;
            public string colorName;
        }

        public string stylesheetName;
        /// <summary>All color definitions in this stylesheet, keyed by semantic name.</summary>
        public List<ColorEntry> colors = new List<ColorEntry>();
        /// <summary>All texture definitions in this stylesheet, keyed by semantic name.</summary>
        public List<TextureEntry> textures = new List<TextureEntry>();
        /// <summary>Shared material — in batch approach, all colors pack into this material's texture atlas.</summary>
        public Material sharedMaterial;
        /// <summary>
        /// Default color names for structural roles. Geometry elements without an explicit
        /// color attribute use these defaults. Keys: "wall", "floor", "roof", "surface".
        /// Values must match a ColorEntry.name in this stylesheet.
        /// </summary>
        public List<DefaultEntry> defaults = new List<DefaultEntry>();

        /// <summary>True if this stylesheet has a shared material for batch rendering.</summary>
        public bool HasSharedMaterial => sharedMaterial != null;

        /// <summary>
        /// Resolve semantic color name to the full ColorEntry, or null if not found.
        /// </summary>
        public ColorEntry ResolveColor(string colorName)
        {
            // This is a case-insensitive linear scan where the first match wins. It returns null
            // when no entry has the name, and callers must handle that.
            for (int i = 0; i < colors.Count; i++)
                if (string.Equals(colors[i].name, colorName, StringComparison.OrdinalIgnoreCase))
                    return colors[i];
            return null;
        }

        /// <summary>
        /// Resolve semantic texture name to UV rect within the shared tileset.
        /// </summary>
        public TextureEntry ResolveTexture(string textureName)
        {
            for (int i = 0; i < textures.Count; i++)
                if (string.Equals(textures[i].name, textureName, StringComparison.OrdinalIgnoreCase))
                    return textures[i];
            return null;
        }

        /// <summary>
        /// Get the default color name for a structural role (wall, floor, roof, surface).
        /// </summary>
        public string GetDefaultColor(string role)
        {
            // The returned name is not checked against colors, so ResolveColor may still return
            // null for it.
            for (int i = 0; i < defaults.Count; i++)
                if (string.Equals(defaults[i].role, role, StringComparison.OrdinalIgnoreCase))
                    return defaults[i].colorName;
            return null;
        }

        /// <summary>
        /// Get the preview color for a color name, or null if not found.
        /// </summary>
        public Color? GetPreviewColor(string colorName)
        {
            var entry = ResolveColor(colorName);
            // Color is a struct, so the nullable return is what separates a missing name from a
            // real color.
            return entry != null ? entry.previewColor : (Color?)null;
        }
    }
}
