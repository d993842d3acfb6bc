using System.Collections.Generic;

namespace DraviDor
{
    // ========== BLUEPRINT ==========
    // Root model — the entire structure definition

    public class Blueprint
    {
        /// <summary>
        /// Starts at 1 for a new blueprint. ChangelogEntry carries its own Version number alongside
        /// each description.
        /// </summary>
        public int Version = 1;
        public string Name;
        public string Stylesheet;
        public string ComponentsLibrary;
        public BlueprintEnvelope Envelope;
        public Dictionary<string, string> Aliases;
        public List<BlueprintComponent> Components;
        public List<ChangelogEntry> Changelog;

        /// <summary>
        /// The collections are created up front so callers can append without null checks. Envelope
        /// is not created, so it stays null until assigned.
        /// </summary>
        public Blueprint()
        {
            // The default comparer makes alias keys case-sensitive. Add throws on a duplicate key,
            // while the indexer overwrites silently.
            Aliases = new Dictionary<string, string>();
            Components = new List<BlueprintComponent>();
            Changelog = new List<ChangelogEntry>();
        }
    }

    // ========== ENVELOPE ==========
    // Virtual bounding box — layered synthesis space

    public class BlueprintEnvelope
    {
        /// <summary>
        /// Height is the third element here, unlike the [x, y, z] order used by Offset.
        /// </summary>
        public float[] Size;       // [width, depth, height]
        public string Forward;     // "+X", "-X", "+Z", "-Z"
        public int Layers;
        public float LayerHeight;
    }

    // ========== BLUEPRINT COMPONENT ==========
    // Unified definition — same schema in blueprints and inline

    public class BlueprintComponent
    {
        // Identity
        public string Name;
        public string Type;

        // Transform & anchoring
        public string Anchor;           // registered anchor name
        public string Face;             // "top", "north", "south", "east", "west"
        public string Relation;         // "on", "in", "adjacent", "centered"
        public string Position;         // "north", "center", compass composites ("northeast", "center-north", "self-center"), etc.
        public string Color;            // hex string or named color
        public string Texture;          // texture alias or path (e.g., "stone", "grass")
        public float TextureScale;      // feature size in meters (e.g., 0.3 = one tile per 30cm)
        public string UvMode;           // "surface" (default) or "planar" (wall-style top-down UVs)
        public float[] Offset;          // [x, y, z] local-space offset
        public float Gap;             // gap between component and faceted surface (m)
        public int Count;             // batch expansion count
        public string Spacing;        // "even", "random", or numeric string

        // Basic shapes
        public float Width;
        public float Height;
        public float Depth;
        public float Margin;

        // Transform (object, not string — LLM sends structured values)
        public List<RotationSpec> Rotations;

        // Scale — uniform or per-axis (mutually exclusive)
        public ScaleSpec Scale;

        // Cutouts
        public List<CutoutDef> Cutouts;

        // Surface generator
        public SurfaceDef Surface;
        public WallDef Wall;

        // Stair generator
        public int Steps;
        public string Direction;  // "+X", "-X", "+Z", "-Z"
        public int Chips;
        public float ChipSize;
        public float EdgeChips;
        public string Edge;
        public int Segments;

        // Path-root generator
        public List<float[]> Path;       // [[x,y,z], ...] in local space
        public string Spline;            // "centripetal" (default), "uniform", "chordal"
        public bool Closed;              // last CP connects back to first
        public string Profile;           // shape preset: "round", "rock", "boulder", "square", "flat", "laser"
        public List<float[]> ProfilePoints; // [[x,y], ...] custom profile overrides preset
        public string Align;             // "surface" = banked; else horizontal follow
        /// <summary>
        /// The initializer turns smoothing on for any component built through the constructor. It
        /// stays on unless explicitly set to false.
        /// </summary>
        public bool Smooth = true;       // smooth shading on path roots
        public bool SmoothProfile;       // lath 3D smoothing (corrugation fix)
        public List<RepeatEntry> Repeat; // sub-components to scatter along root path

        // Wedge/Arch parameters
        public float Taper;           // taper pitch (Height - Width) for wedge
        public float Pitch;           // rise per repeat for cyclinders
        public int Sides;             // polygon sides (default 8 = octagon)
        public float Thickness;       // wedge thickness / stair tread depth
        public float Angle;           // arch angle in degrees (default 180)
        public string ArchShape;      // arch: "semicircle" (default) or "parabola"

        // Named parameters (for reusable subassemblies, expanded by bindParameters)
        public Dictionary<string, object> Parameters;

        /// <summary>
        /// Only Parameters is created here. Rotations, Cutouts, Path, ProfilePoints, Repeat,
        /// Surface, Wall and Scale stay null when not supplied, so readers must null-check them.
        /// </summary>
        public BlueprintComponent()
        {
            Parameters = new Dictionary<string, object>();
        }
    }

    // ========== REPEAT ENTRY ==========

    public class RepeatEntry
    {
        public string Name;
        public float[] Offset;  // [x, y, z] offset from rootTransform origin
        public string Color;
        public string Texture;
    }

    // ========== ROTATION SPEC ==========
    // Structured rotation for LLM emission: {"axis": "y", "degrees": 45}

    public class RotationSpec
    {
        public string Axis;      // "x", "y", or "z"
        public float Degrees;    // rotation amount in degrees
    }

    // ========== SCALE SPEC ==========
    // Structured scale — either uniform or per-axis

    public class ScaleSpec
    {
        public float Uniform;     // single value for uniform scaling
        public float X;           // per-axis (0 = not specified)
        public float Y;
        public float Z;
        /// <summary>
        /// Uniform takes priority whenever it is nonzero, including negative values. A uniform
        /// scale of exactly 0 cannot be expressed; it falls through to the per-axis fields instead.
        /// </summary>
        public bool IsUniform { get { return Uniform != 0f; } }
    }

    // ========== CUTOUT DEFINITION ==========

    public class CutoutDef
    {
        public string Name;          // for self-referencing parent cutouts
        public float X;
        public float Y;
        public float Width;
        public float Height;
        public string Shape;
        public int Segments;
        public string NamePrefix;    // batch mode: children named prefix_0, prefix_1...
        public int Count;            // batch: how many children
        public string Spacing;       // batch: "even" or numeric string
        /// <summary>
        /// The -1 default means "all faces", so an unset cutout hits every face. Face 0 must be
        /// requested explicitly and is not the same as the default.
        /// </summary>
        public int Facet = -1;        // faceted solid: which face the cutout targets (-1 = all)
    }

    // ========== REUSABLE SINGLE-SHAPE DEFINITIONS ==========

    public class SurfaceDef
    {
        public string Pattern;           // "brick", "tile", "grid", "stack", "scatter", "gabion"
        public string Face;              // "top", "north", "south", "east", "west", "bottom"
        public float TileWidth;
        public float TileHeight;
        public float Gap;
        public float Overlap;            // expand tile outward
        public float Protrusion;
        public float Margin;             // inset boundary (m) — tiles stay this far from face edge
        public float GridOrigin;         // brick coordinate origin
        public float Stagger;            // brick stagger fraction (0-1)
        public string Color;
        public string[] Textures;       // array of texture aliases for random assignment
        public float TextureScaleMin;   // min TextureScale for variety
        public float TextureScaleMax;   // max TextureScale (0 = no variety)
        public int Seed;
        public int Chips;
        public float ChipSize;
        public float EdgeChips;
    }

    public class WallDef
    {
        public float StoneDepth;
        public int RowCount;
        public int Chips;
        public float ChipSize;
        public string Color;
        public string[] Textures;
        public float TextureScaleMin;
        public float TextureScaleMax;
        public int Seed;
        /// <summary>
        /// Stays null unless assigned, so the CapDef defaults only take effect once a cap object
        /// exists.
        /// </summary>
        public CapDef Cap;
        /// <summary>
        /// Min and Max form a range, 0.25 to 0.75 by default. Keep Min at or below Max when
        /// overriding either one.
        /// </summary>
        public float StoneWidthMin = 0.25f;
        public float StoneWidthMax = 0.75f;
        public float Gap = 0.03f;
        /// <summary>
        /// This is a second min/max pair, 0.005 to 0.025 by default, kept apart from the fixed Gap.
        /// </summary>
        public float VerticalGapMin = 0.005f;
        public float VerticalGapMax = 0.025f;
        public float Stagger = 0.14f;
        public bool SkipFillStones;      // true = cap only, no wall stones
    }

    public class CapDef
    {
        public float Height = 0.08f;
        public float Width = 0.4f;
        public float Overhang = 0.02f;
        public float Variance = 0.05f;
    }

    // ========== CHANGELOG ==========

    public class ChangelogEntry
    {
        public int Version;
        public string Description;
    }
}
