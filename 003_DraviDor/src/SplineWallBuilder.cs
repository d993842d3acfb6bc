using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

namespace DraviDor {

/// <summary>
/// Converts a Unity Spline Container path into wall geometry.
/// Samples the spline into waypoints, then generates stones and capstones
/// along the resulting continuous multi-segment path.
/// </summary>
[RequireComponent(typeof(SplineContainer))]
public class SplineWallBuilder : MonoBehaviour {

    // ===== Constants =====

    const string GEOMETRY_CHILD = "_WallGeometry";

    // Stone width spread: actual width = stoneWidth * [min, max]
    const float WIDTH_SPREAD_MIN = 0.6f;
    /// <summary>
    /// With the default stoneWidth of 0.5, stones range from 0.3 to 0.7 m. This matches the ±40% in
    /// the tooltip.
    /// </summary>
    const float WIDTH_SPREAD_MAX = 1.4f;

    // Fixed gap between stones (meters).
    const float MORTAR_GAP = 0.03f;

    // Stagger offset (fraction of stone width).
    const float STAGGER_FRAC = 0.28f;

    // Vertical offset fractions relative to MORTAR_GAP.
    const float VGAP_MIN_FRAC = 0.17f;
    /// <summary>
    /// With MORTAR_GAP at 0.03 m, the vertical gap falls between about 0.005 and 0.025 m.
    /// </summary>
    const float VGAP_MAX_FRAC = 0.83f;

    // Capstone size fractions.
    const float CAP_WIDTH_MIN = 0.15f;
    const float CAP_WIDTH_MAX = 0.65f;
    const float CAP_HEIGHT_MIN = 0.06f;
    /// <summary>
    /// Height is lerped in the opposite direction to width, so long slabs (capShape 1) come out
    /// thinner (0.06 m) than square blocks (0.10 m).
    /// </summary>
    const float CAP_HEIGHT_MAX = 0.10f;
    /// <summary>
    /// A capOverhang of 1 gives an overhang of 0.15 m.
    /// </summary>
    const float CAP_OVERHANG_SCALE = 0.15f;
    const float CAP_VARIANCE_FRAC = 0.12f;

    // Spline sampling: maximum distance between samples (meters).
    const float SPLINE_SAMPLE_STEP = 0.05f;
    // Minimum samples regardless of spline length.
    const int MIN_SPLINE_SAMPLES = 20;

    // ===== Serialized fields — Inspector =====

    [Header("Wall")]
    [Tooltip("Height in meters")]
    public float wallHeight = 1f;
    [Tooltip("Stone thickness (Z depth)")]
    public float stoneDepth = 0.35f;
    [Tooltip("Vertical stone density — higher values produce more, shorter rows (e.g. thin slate)")]
    [Range(0.5f, 3f)]
    public float verticalDensity = 1f;

    [Header("Stones")]
    [Tooltip("Average stone width — actual stones vary ±40% around this value")]
    public float stoneWidth = 0.5f;
    [Tooltip("Mesh optimization — higher values reduce triangle count")]
    [Range(0f, 1f)]
    public float optimization = 0f;
    [Tooltip("Number of corner chips per stone")]
    [Range(0, 4)]
    public int chips = 3;
    [Tooltip("Chip intensity (0 = subtle, 1 = large hewn-stone)")]
    [Range(0f, 1f)]
    public float chipSize = 0.5f;
    [Tooltip("RNG seed (0 = derive from GameObject name)")]
    public int seed = 0;

    [Header("Capstones")]
    [Tooltip("Enable capstone layer on top of wall")]
    public bool enableCap = true;
    [Tooltip("Capstone shape (0 = square blocks, 1 = long rectangular slabs)")]
    [Range(0f, 1f)]
    public float capShape = 0.5f;
    [Tooltip("Capstone overhang beyond wall depth (0 = flush, 1 = pronounced)")]
    [Range(0f, 1f)]
    public float capOverhang = 0.3f;

    /// <summary>
    /// This is a const, so it is not serialized and every WallDef gets the same color.
    /// </summary>
    const string color = "gray";

    [Tooltip("Stylesheet for atlas textures and color tinting")]
    public Stylesheet stylesheet = null;

    [Tooltip("First texture from stylesheet (stones randomly pick from pool)")]
    public string texture1 = "";
    [Tooltip("Second texture from stylesheet (leave empty for single texture)")]
    public string texture2 = "";
    [Tooltip("Minimum texture UV scale")]
    public float textureScaleMin = 2f;
    [Tooltip("Maximum texture UV scale")]
    public float textureScaleMax = 4f;

    // ===== Serialized fields — Editor state (persisted) =====

    [HideInInspector]
    public string lastExportFolder = "";

    /// <summary>
    /// This is set on each generation and cleared by ClearGeometry. It feeds GetLastResolver.
    /// </summary>
    SpatialResolver lastResolver;

    // ===== Public API =====

    /// <summary>
    /// Build a WallDef from the builder's current inspector source.
    /// </summary>
    public WallDef BuildWallDef() {
        float sMin = stoneWidth * WIDTH_SPREAD_MIN;
        float sMax = stoneWidth * WIDTH_SPREAD_MAX;
        // Rows always span the full wall height — verticalDensity only controls stone size.
        // Derive row count from stone height (0.75 × width) to keep stones proportional.
        float stoneHeight = stoneWidth * 0.75f / verticalDensity;
        // With stoneWidth 0.5 and verticalDensity 1, stoneHeight is 0.375, so a 1 m wall gets
        // RoundToInt(2.67) = 3 rows. Max keeps at least one row when the wall is under half a
        // stone tall.
        int rowCount = Mathf.Max(1, Mathf.RoundToInt(wallHeight / stoneHeight));
        float gap = MORTAR_GAP;
        float vGapMin = gap * VGAP_MIN_FRAC;
        float vGapMax = gap * VGAP_MAX_FRAC;
        // With stoneWidth 0.5, the stagger is 0.14 m.
        float stagger = stoneWidth * STAGGER_FRAC;
        var wallDef = new WallDef {
            StoneWidthMin = sMin,
            StoneWidthMax = sMax,
            StoneDepth = stoneDepth,
            RowCount = rowCount,
            Gap = gap,
            VerticalGapMin = vGapMin,
            VerticalGapMax = vGapMax,
            Stagger = stagger,
            Chips = chips,
            ChipSize = chipSize,
            Color = color,
            Textures = BuildTexturePool(),
            TextureScaleMin = textureScaleMin,
            TextureScaleMax = textureScaleMax,
            Seed = seed,
        };
        // With capstones disabled, Cap is left unset.
        if (enableCap) {
            // capShape 0.5 gives width 0.40, height 0.08 and variance 0.048.
            float capWidth = Mathf.Lerp(CAP_WIDTH_MIN, CAP_WIDTH_MAX, capShape);
            float capHeight = Mathf.Lerp(CAP_HEIGHT_MAX, CAP_HEIGHT_MIN, capShape);
            float capOverhangValue = capOverhang * CAP_OVERHANG_SCALE;
            wallDef.Cap = new CapDef {
                Height = capHeight,
                Width = capWidth,
                Overhang = capOverhangValue,
                Variance = capWidth * CAP_VARIANCE_FRAC,
            };
        }
        return wallDef;
    }

    /// <summary>
    /// Build the texture pool array from the two texture fields.
    /// Returns null if both are empty (untextured), or an array with 1-2 entries.
    /// </summary>
    private string[] BuildTexturePool() {
        var list = new List<string>(2);
        if (!string.IsNullOrEmpty(texture1)) list.Add(texture1);
        if (!string.IsNullOrEmpty(texture2)) list.Add(texture2);
        // Both fields empty gives null, not an empty array, to mark the wall as untextured.
        return list.Count > 0 ? list.ToArray() : null;
    }

    /// <summary>
    /// Generate wall geometry by sampling the SplineContainer and walking the path.
    /// Also resolves atlas material assignment.
    /// Returns number of stone GameObjects generated (for diagnostics).
    /// </summary>
    public int GenerateWall(Stylesheet stylesheet, ComponentLibrary componentLibrary, bool resolveMaterials = true) {
        // Clearing first makes a regeneration replace the old stones instead of stacking on them.
        // It also means the early returns below leave the wall empty.
        ClearGeometry();

        var container = GetComponent<SplineContainer>();
        if (container == null || container.Spline == null || container.Spline.Count < 2) {
            Debug.LogWarning("[SplineWallBuilder] SplineContainer needs at least 2 knots");
            return 0;
        }

        var geoRoot = new GameObject(GEOMETRY_CHILD);
        // The geometry root sits at this builder and turns with it, but undoes its scale: stones
        // are laid out from world-space samples in world metres.
        geoRoot.transform.SetParent(this.transform, false);
        geoRoot.transform.localPosition = Vector3.zero;
        geoRoot.transform.localRotation = Quaternion.identity;
        var builderScale = this.transform.lossyScale;
        geoRoot.transform.localScale = new Vector3(1f / builderScale.x, 1f / builderScale.y, 1f / builderScale.z);

        // --- Sample spline into waypoints ---
        float totalLength = container.CalculateLength();
        // A 3 m spline gives CeilToInt(3 / 0.05) = 60 samples. A 0.5 m spline would give 10, which
        // is raised to 20.
        int sampleCount = Mathf.Max(MIN_SPLINE_SAMPLES, Mathf.CeilToInt(totalLength / SPLINE_SAMPLE_STEP));

        var waypoints = new List<Vector3>(sampleCount + 1);
        // The loop includes i == sampleCount, so t = 0 and t = 1 are both sampled, giving
        // sampleCount + 1 waypoints. Spacing follows the spline's parameter t, so segment lengths
        // are measured below rather than assumed equal.
        for (int i = 0; i <= sampleCount; i++) {
            float t = (float)i / sampleCount;
            var local = (Vector3)container.EvaluatePosition(t);
            waypoints.Add(local);
        }

        if (waypoints.Count < 2) return 0;

        // Compute cumulative path lengths
        float[] pathLengths = new float[waypoints.Count];
        pathLengths[0] = 0f;
        // pathLengths[i] is the polyline distance from the first waypoint to waypoint i.
        for (int i = 1; i < waypoints.Count; i++) {
            pathLengths[i] = pathLengths[i - 1] + (waypoints[i] - waypoints[i - 1]).magnitude;
        }
        float totalWallLength = pathLengths[waypoints.Count - 1];
        // This stops when every sample coincides, such as when all knots sit on one point.
        if (totalWallLength < 0.000001f) return 0;

        SweepMeshBuilder.ComputeFrames(waypoints, out var tangents, out var widthDirs, out var faceNormals);

        var resolver = new SpatialResolver(geoRoot.transform, componentLibrary, stylesheet);
        lastResolver = resolver;

        var wallDef = BuildWallDef();

        string wallName = this.gameObject.name;
        // wallHeight and stoneDepth are passed separately from wallDef.
        int generated = StoneWallBuilder.GenerateOnPath(
            waypoints, pathLengths, tangents, widthDirs, faceNormals, // path
            wallHeight, stoneDepth, // shared wall parameters
            wallDef, geoRoot.transform, // mode-specific definition + output
            resolver, // resolver
            wallName); // identification
        // Optimization runs after all stones exist, since it works over the whole geometry tree.
        WallMeshOptimizer.Optimize(geoRoot.transform, optimization);

        // This is the stylesheet parameter, which shadows the serialized field. Materials are
        // resolved last, after optimization, from the resolver's placed objects.
        if (resolveMaterials && stylesheet != null) {
            MaterialResolver.Resolve(geoRoot.transform, stylesheet, resolver.PlacedObjects);
        }

        return generated;
    }

    /// <summary>
    /// Generate wall geometry with an explicit WallDef and optimization level,
    /// ignoring the builder's own inspector settings for stone shape parameters.
    /// Returns number of stone GameObjects generated (for diagnostics).
    /// </summary>
    public int GenerateWall(Stylesheet stylesheet, ComponentLibrary componentLibrary,
        WallDef wallDef, float optimizationOverride, bool resolveMaterials = true) {
        ClearGeometry();

        var container = GetComponent<SplineContainer>();
        // Unlike the other overload, this returns without logging a warning.
        if (container == null || container.Spline == null || container.Spline.Count < 2) {
            return 0;
        }

        var geoRoot = new GameObject(GEOMETRY_CHILD);
        geoRoot.transform.SetParent(this.transform, false);
        geoRoot.transform.localPosition = Vector3.zero;
        geoRoot.transform.localRotation = Quaternion.identity;
        var builderScale = this.transform.lossyScale;
        geoRoot.transform.localScale = new Vector3(1f / builderScale.x, 1f / builderScale.y, 1f / builderScale.z);

        float totalLength = container.CalculateLength();
        int sampleCount = Mathf.Max(MIN_SPLINE_SAMPLES, Mathf.CeilToInt(totalLength / SPLINE_SAMPLE_STEP));

        var waypoints = new List<Vector3>(sampleCount + 1);
        for (int i = 0; i <= sampleCount; i++) {
            float t = (float)i / sampleCount;
            var local = (Vector3)container.EvaluatePosition(t);
            waypoints.Add(local);
        }

        if (waypoints.Count < 2) return 0;

        float[] pathLengths = new float[waypoints.Count];
        pathLengths[0] = 0f;
        for (int i = 1; i < waypoints.Count; i++) {
            pathLengths[i] = pathLengths[i - 1] + (waypoints[i] - waypoints[i - 1]).magnitude;
        }
        float totalWallLength = pathLengths[waypoints.Count - 1];
        if (totalWallLength < 0.000001f) return 0;

        SweepMeshBuilder.ComputeFrames(waypoints, out var tangents, out var widthDirs, out var faceNormals);

        var resolver = new SpatialResolver(geoRoot.transform, componentLibrary, stylesheet);
        lastResolver = resolver;

        string wallName = this.gameObject.name;
        // wallHeight and stoneDepth still come from this component. Only the WallDef and the
        // optimization level are overridden.
        int generated = StoneWallBuilder.GenerateOnPath(
            waypoints, pathLengths, tangents, widthDirs, faceNormals,
            wallHeight, stoneDepth,
            wallDef, geoRoot.transform, // mode-specific definition + output (arbitrary WallDef)
            resolver, // resolver
            wallName); // identification
        WallMeshOptimizer.Optimize(geoRoot.transform, optimizationOverride);

        if (resolveMaterials && stylesheet != null) {
            MaterialResolver.Resolve(geoRoot.transform, stylesheet, resolver.PlacedObjects);
        }

        return generated;
    }

    /// <summary>
    /// Walk the geometry tree, destroy every GameObject's owned Mesh, then destroy
    /// the geometry root itself.
    /// </summary>
    public void ClearGeometry() {
        // Find matches only a direct child by name.
        var geoRoot = transform.Find(GEOMETRY_CHILD);
        if (geoRoot != null) {
            // Destroying a GameObject does not free the Mesh objects it references, so the owned
            // meshes are released first.
            BlueprintBuilder.DestroyOwnedMeshes(geoRoot);
            // DestroyImmediate removes the child now, so the new root created in the same call is
            // the only one Find and HasGeometry can see.
            DestroyImmediate(geoRoot.gameObject);
        }
        lastResolver = null;
    }

    /// <summary>
    /// Final cleanup when the SplineWallBuilder GameObject is destroyed —
    /// destroy every owned mesh on our geometry before tearing it down.
    /// </summary>
    void OnDestroy() {
        // Only the meshes need releasing here; the child GameObject is destroyed along with this
        // one.
        var geoRoot = transform.Find(GEOMETRY_CHILD);
        if (geoRoot != null) {
            BlueprintBuilder.DestroyOwnedMeshes(geoRoot);
        }
    }

    /// <summary>Returns the last resolver used for generation, or null if none.</summary>
    public SpatialResolver GetLastResolver() => lastResolver;

    /// <summary>Returns true if wall geometry exists.</summary>
    public bool HasGeometry() => transform.Find(GEOMETRY_CHILD) != null;
}

}
