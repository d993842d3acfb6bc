/*
 * Turns a type name plus optional shape parameters into a new GameObject under a parent transform.
 * Create first matches the name against the custom shapes and passes each one to its mesh builder,
 * after replacing zero or negative parameters with per-shape defaults. Any other name goes through
 * Resolve, which looks in the component library first and then in the fixed set of Unity built-in
 * primitive names. Sweep, lathe and stairs objects get a MeshFilter and MeshRenderer here. Unknown
 * names, too-short sweep paths and failed mesh builds log a warning or return null, so callers
 * must handle a null result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DraviDor
{
    public class TypeResolver
    {
        /// <summary>
        /// Resolve returns only Primitive, CompoundComponent or Unknown; Create still has a case
        /// for Prefab.
        /// </summary>
        public enum ResolvedType { Primitive, CompoundComponent, Prefab, Unknown }

        /// <summary>
        /// Only the field that matches Type is filled in; all the other fields keep their default
        /// values.
        /// </summary>
        public struct Resolution
        {
            public ResolvedType Type;
            public PrimitiveType? Primitive;
            public ComponentLibrary.CompoundComponentDef CompoundDef;
            public GameObject PrefabAsset;
        }

        /// <summary>
        /// A zero, negative, null or empty field means "use the shape's default" to Create. Each
        /// shape reads only the fields that apply to it and ignores the rest.
        /// </summary>
        public struct PrimitiveParams
        {
            public int Segments;
            public float Taper;
            public float Pitch;
            public int Sides;
            public string Profile;
            public Vector2[] ProfilePoints;
            public bool SmoothProfile;
            public List<Vector3> Path;
            public bool Smooth;
            public float Width;
            public float Height;
            public int Steps;
            public string Direction;
            public float Thickness;
            public string Edge;
            public float Angle;
            public string ArchShape;

            /// <summary>
            /// Leaves everything except Smooth at zero or null, so every builder falls back to its
            /// own defaults. Smoothing stays on for sweeps that have three or more path points.
            /// </summary>
            public static PrimitiveParams Default => new PrimitiveParams { Smooth = true };
        }

        /// <summary>
        /// Matching ignores case, so "Cube" and "CUBE" both resolve. Six of these names map to a
        /// Unity PrimitiveType in ParsePrimitive; Create must handle the rest by name before it
        /// falls through to Resolve.
        /// </summary>
        private static readonly HashSet<string> PrimitiveTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "cube", "cylinder", "sphere", "plane", "capsule", "quad",
            "wedge", "ramp_left", "ramp_right",
            "tetrahedron", "arch", "cone", "truncated_pyramid", "half_cylinder",
            "l_shape", "torus", "tube", "dome", "dish", "pitched_roof", "ngon_prism",
            "rounded_cube", "chamfered_cube", "flanged_cylinder",
            "sweep", "lathe", "stairs"
        };

        public struct PrimitiveInfo
        {
            public string Name;
            public string Description;
            public bool SupportsCutouts;
            public string ExtraParams;
        }

        /// <summary>
        /// A descriptive table that Resolve and Create never read. Adding a primitive means
        /// updating this table, PrimitiveTypes and a branch in Create together. SupportsCutouts is
        /// true only for cube, wedge and ngon_prism.
        /// </summary>
        public static readonly PrimitiveInfo[] PrimitiveInfos = new PrimitiveInfo[]
        {
            new PrimitiveInfo { Name = "cube", Description = "Standard box", SupportsCutouts = true,
                ExtraParams = "chips, chip_size, edge_chips" },
            new PrimitiveInfo { Name = "cylinder", Description = "Vertical cylinder" },
            new PrimitiveInfo { Name = "sphere", Description = "Standard sphere" },
            new PrimitiveInfo { Name = "plane", Description = "Flat horizontal plane" },
            new PrimitiveInfo { Name = "capsule", Description = "Cylinder with hemispherical caps" },
            new PrimitiveInfo { Name = "quad", Description = "Single-sided flat quad" },
            new PrimitiveInfo { Name = "wedge", Description = "Symmetric triangular prism: ridge at top center, base at bottom (segments>0 for beveled edges)", SupportsCutouts = true,
                ExtraParams = "segments, chips, chip_size, edge_chips" },
            new PrimitiveInfo { Name = "ramp_left", Description = "Right-angle triangular prism: hypotenuse rises to the left (/ shape)",
                ExtraParams = "chips, chip_size, edge_chips" },
            new PrimitiveInfo { Name = "ramp_right", Description = "Right-angle triangular prism: hypotenuse rises to the right (\\ shape)",
                ExtraParams = "chips, chip_size, edge_chips" },
            new PrimitiveInfo { Name = "tetrahedron", Description = "Right-angle corner tetrahedron: 3 axis-aligned faces + 1 diagonal hypotenuse" },
            new PrimitiveInfo { Name = "arch", Description = "Flat bottom, vertical sides, curved top; extruded along Z. arch_shape: semicircular (default), segmental, pointed (gothic). thickness>0 = hollow archway ring (open bottom, legs to ground)",
                ExtraParams = "segments, arch_shape, thickness" },
            new PrimitiveInfo { Name = "cone", Description = "Circular base at bottom, apex at top",
                ExtraParams = "segments" },
            new PrimitiveInfo { Name = "truncated_pyramid", Description = "Square base tapering to smaller square at top (taper 0=apex, 0.5=default, 1=cube)",
                ExtraParams = "taper, chips, chip_size, edge_chips" },
            new PrimitiveInfo { Name = "half_cylinder", Description = "D-shaped cross section: flat face on one side, curved on the other; runs along Z",
                ExtraParams = "segments" },
            new PrimitiveInfo { Name = "l_shape", Description = "Two joined rectangular arms in XZ plane, extruded along Y",
                ExtraParams = "chips, chip_size, edge_chips" },
            new PrimitiveInfo { Name = "torus", Description = "Donut shape centered at origin, ring in XZ plane. angle<360 = partial arc with flat end caps (handles, bridge ribs)",
                ExtraParams = "segments, angle" },
            new PrimitiveInfo { Name = "tube", Description = "Hollow cylinder (wall thickness via taper: 0=solid, 0.7=default, 0.95=thin). angle<360 = curved wall arc with flat end walls",
                ExtraParams = "segments, taper, angle" },
            new PrimitiveInfo { Name = "dome", Description = "Hemisphere: flat base at bottom, curved dome on top",
                ExtraParams = "segments" },
            new PrimitiveInfo { Name = "dish", Description = "Parabolic dish: concave bowl facing up, solid double-sided shell with rim (satellite dishes, radar, reflectors)",
                ExtraParams = "segments" },
            new PrimitiveInfo { Name = "pitched_roof", Description = "Gable roof: rectangular base with ridge along Z at configurable pitch angle",
                ExtraParams = "pitch" },
            new PrimitiveInfo { Name = "ngon_prism", Description = "Regular N-sided polygon prism extruded along Y (hex columns, octagonal towers). thickness>0 = hollow mitered shell (normalized 0-0.4). In blueprints, supports per-facet cutouts (windows/doors in round towers) via cutout 'facet' field", SupportsCutouts = true,
                ExtraParams = "sides, thickness, chips, chip_size, edge_chips" },
            new PrimitiveInfo { Name = "rounded_cube", Description = "Box with beveled/filleted edges on all 12 edges and 8 corners (radius 10% of half-size)",
                ExtraParams = "segments" },
            new PrimitiveInfo { Name = "chamfered_cube", Description = "Box with a single edge chamfered (bevel with flat end caps). Edge: two face tokens joined by underscore, e.g. 'bottom_front'",
                ExtraParams = "segments, edge" },
            new PrimitiveInfo { Name = "flanged_cylinder", Description = "Pipe-style cylinder with wider flange discs at top and bottom (taper=body/flange ratio)",
                ExtraParams = "segments, taper" },
            new PrimitiveInfo { Name = "sweep", Description = "Profile extrusion along a curve path (moldings, railings, beams). Named profiles: circle, rectangle, half_circle, ogee, cove, quarter_round, crown, l_angle, i_beam — or custom via profile_points [[x,y],...] (closed loop, ±0.5)",
                ExtraParams = "segments, profile, profile_points, smooth_profile, path, smooth" },
            new PrimitiveInfo { Name = "lathe", Description = "Surface of revolution — rotate a 2D silhouette around Y axis. Named profiles: baluster, column, vase, cup, bollard, onion_dome, spire, finial, pot — or custom via profile_points [[r,y],...] (r 0-0.5, y -0.5-0.5, bottom to top). angle<360 = partial revolution (solid only)",
                ExtraParams = "segments, profile, profile_points, smooth_profile, thickness, angle" },
            new PrimitiveInfo { Name = "stairs", Description = "Staircase with configurable step count, ascending in +Z (forward) or -Z (backward)",
                ExtraParams = "steps, direction, chips, chip_size, edge_chips" },
        };

        /// <summary>
        /// May be null, in which case Resolve skips the component lookup and only built-in names
        /// can resolve.
        /// </summary>
        private readonly ComponentLibrary componentLibrary;

        public TypeResolver(ComponentLibrary library)
        {
            componentLibrary = library;
        }

        /// <summary>
        /// Returns the first match in this order: library component, then built-in primitive name.
        /// Anything else gives Unknown with no other field set.
        /// </summary>
        public Resolution Resolve(string typeName)
        {
            // Check components first (user definitions take priority)
            if (componentLibrary != null)
            {
                var compoundDef = componentLibrary.GetComponent(typeName);
                if (compoundDef != null)
                {
                    return new Resolution { Type = ResolvedType.CompoundComponent, CompoundDef = compoundDef };
                }
            }

            if (PrimitiveTypes.Contains(typeName))
            {
                // For custom names such as "torus", ParsePrimitive falls back to Cube. Create
                // never reaches that path, because it catches those names first.
                return new Resolution { Type = ResolvedType.Primitive, Primitive = ParsePrimitive(typeName) };
            }

            return new Resolution { Type = ResolvedType.Unknown };
        }

        public GameObject Create(string typeName, string objectName, Transform parent)
        {
            return Create(typeName, objectName, parent, PrimitiveParams.Default);
        }

        /// <summary>
        /// The name checks below run before Resolve. A library component that shares one of these
        /// names still gets the built-in shape here, even though Resolve would pick the component.
        /// </summary>
        public GameObject Create(string typeName, string objectName, Transform parent, in PrimitiveParams p)
        {
            // Copies the most-used fields into locals; `in` passes the struct by reference,
            // read-only.
            var (segments, taper, pitch, sides, profile) = (p.Segments, p.Taper, p.Pitch, p.Sides, p.Profile);

            if (typeName.Equals("wedge", StringComparison.OrdinalIgnoreCase))
            {
                // Zero or negative segments give the plain wedge; any positive count gives the
                // beveled version with that many bevel segments.
                if (segments <= 0)
                    return BasicPrimitives.CreateWedge(objectName, parent);
                return BeveledPrimitives.CreateBeveledWedge(objectName, parent, segments);
            }
            // ramp_left passes mirrored: true and ramp_right passes false; swapping them swaps the
            // slope direction of the two names.
            if (typeName.Equals("ramp_left", StringComparison.OrdinalIgnoreCase))
                return BasicPrimitives.CreateRamp(objectName, parent, mirrored: true);
            if (typeName.Equals("ramp_right", StringComparison.OrdinalIgnoreCase))
                return BasicPrimitives.CreateRamp(objectName, parent, mirrored: false);
            if (typeName.Equals("tetrahedron", StringComparison.OrdinalIgnoreCase))
                return BasicPrimitives.CreateTetrahedron(objectName, parent);
            // Each `x > 0 ? x : d` below substitutes a default. For example, segments 0 or -3
            // builds an 8-segment arch, while thickness and arch shape are passed through
            // unchanged.
            if (typeName.Equals("arch", StringComparison.OrdinalIgnoreCase))
                return CurvedPrimitives.CreateArch(objectName, parent, segments > 0 ? segments : 8, p.Thickness, p.ArchShape);
            if (typeName.Equals("cone", StringComparison.OrdinalIgnoreCase))
                return CurvedPrimitives.CreateCone(objectName, parent, segments > 0 ? segments : 8);
            // A taper of 0 is replaced by 0.5 here, so a value that is not positive can never
            // reach the builder.
            if (typeName.Equals("truncated_pyramid", StringComparison.OrdinalIgnoreCase))
                return BasicPrimitives.CreateTruncatedPyramid(objectName, parent, taper > 0f ? taper : 0.5f);
            if (typeName.Equals("half_cylinder", StringComparison.OrdinalIgnoreCase))
                return CurvedPrimitives.CreateHalfCylinder(objectName, parent, segments > 0 ? segments : 8);
            if (typeName.Equals("l_shape", StringComparison.OrdinalIgnoreCase))
                return BasicPrimitives.CreateLShape(objectName, parent);
            if (typeName.Equals("torus", StringComparison.OrdinalIgnoreCase))
                return CurvedPrimitives.CreateTorus(objectName, parent, segments > 0 ? segments : 8, p.Angle > 0 ? p.Angle : 360f);
            // Tube defaults are 16 segments, a 0.7 taper and a full 360-degree angle; an angle of
            // 0 or less also means a full ring.
            if (typeName.Equals("tube", StringComparison.OrdinalIgnoreCase))
                return CurvedPrimitives.CreateTube(objectName, parent, segments > 0 ? segments : 16, taper > 0 ? taper : 0.7f, p.Angle > 0 ? p.Angle : 360f);
            if (typeName.Equals("dome", StringComparison.OrdinalIgnoreCase))
                return CurvedPrimitives.CreateDome(objectName, parent, segments > 0 ? segments : 8);
            if (typeName.Equals("dish", StringComparison.OrdinalIgnoreCase))
                return CurvedPrimitives.CreateDish(objectName, parent, segments > 0 ? segments : 16);
            // A pitch of 0 or less becomes 35.
            if (typeName.Equals("pitched_roof", StringComparison.OrdinalIgnoreCase))
                return BasicPrimitives.CreatePitchedRoof(objectName, parent, pitch > 0f ? pitch : 35f);
            // Sides default to 6 (a hexagonal prism); thickness is passed raw, so 0 asks the
            // builder for a solid prism.
            if (typeName.Equals("ngon_prism", StringComparison.OrdinalIgnoreCase))
                return CurvedPrimitives.CreateNgonPrism(objectName, parent, sides > 0 ? sides : 6, p.Thickness);
            if (typeName.Equals("rounded_cube", StringComparison.OrdinalIgnoreCase))
                return BeveledPrimitives.CreateRoundedCube(objectName, parent, segments > 0 ? segments : 3);
            if (typeName.Equals("chamfered_cube", StringComparison.OrdinalIgnoreCase))
                return BeveledPrimitives.CreateChamferedCube(objectName, parent, segments > 0 ? segments : 3, p.Edge);
            if (typeName.Equals("flanged_cylinder", StringComparison.OrdinalIgnoreCase))
                return CurvedPrimitives.CreateFlangedCylinder(objectName, parent, segments > 0 ? segments : 16, taper > 0 ? taper : 0.6f);

            // These three build their own mesh and renderer in the private helpers below and can
            // return null.
            if (typeName.Equals("sweep", StringComparison.OrdinalIgnoreCase))
                return CreateSweep(objectName, parent, in p);
            if (typeName.Equals("lathe", StringComparison.OrdinalIgnoreCase))
                return CreateLathe(objectName, parent, in p);
            if (typeName.Equals("stairs", StringComparison.OrdinalIgnoreCase))
                return CreateStairs(objectName, parent, p.Steps, p.Direction);

            // Only names without a dedicated branch above reach this point: the six Unity
            // primitives, library components and unknown names.
            var resolution = Resolve(typeName);

            switch (resolution.Type)
            {
                case ResolvedType.Primitive:
                    // Value is safe to read here because Resolve always sets Primitive when Type
                    // is Primitive.
                    return CreatePrimitive(resolution.Primitive.Value, objectName, parent);

                case ResolvedType.Prefab:
                    // Resolve never sets PrefabAsset, so this case is not reached through the code
                    // shown.
                    return InstantiatePrefab(resolution.PrefabAsset, objectName, parent);

                case ResolvedType.CompoundComponent:
                    // Primary part is an empty container
                    var containerGo = new GameObject(objectName);
                    // Passing false keeps the new object's local transform as an identity under
                    // the parent. The compound's parts are not added here, so the caller gets an
                    // empty container.
                    containerGo.transform.SetParent(parent, false);
                    return containerGo;

                default:
                    // Logs the name and returns null instead of throwing, so the caller decides
                    // how to handle the miss.
                    Debug.LogWarning($"[DraviDor] Unknown type: {typeName}");
                    return null;
            }
        }

        /// <summary>
        /// Builds a Unity built-in mesh object, renames it and parents it without keeping its world
        /// position. It is then placed at the parent's origin.
        /// </summary>
        private static GameObject CreatePrimitive(PrimitiveType primitiveType, string name, Transform parent)
        {
            var go = GameObject.CreatePrimitive(primitiveType);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            return go;
        }

        /// <summary>
        /// Instantiate with a parent places the copy in the parent's local space, and the copy is
        /// then moved to the parent's origin.
        /// </summary>
        private static GameObject InstantiatePrefab(GameObject prefab, string name, Transform parent)
        {
            var go = GameObject.Instantiate(prefab, parent);
            go.name = name;
            go.transform.localPosition = Vector3.zero;
            return go;
        }

        /// <summary>
        /// Returns null, after a warning, when the path has fewer than two points; it also returns
        /// null without a warning when the mesh builder returns null. Width and height default to
        /// 1.
        /// </summary>
        private static GameObject CreateSweep(string name, Transform parent, in PrimitiveParams p)
        {
            // A sweep needs at least one path segment, which means two points.
            if (p.Path == null || p.Path.Count < 2)
            {
                Debug.LogWarning($"[DraviDor] Sweep '{name}' requires at least 2 path points");
                return null;
            }

            float width = p.Width > 0f ? p.Width : 1f;
            float height = p.Height > 0f ? p.Height : 1f;
            Vector2[] profile = ResolveProfile(in p, isLathe: false);

            // Optional spline smoothing over the waypoint path
            var effectivePath = (p.Smooth && p.Path.Count >= 3)
                ? SweepMeshBuilder.CatmullRomInterpolate(p.Path, 8)
                : new List<Vector3>(p.Path);

            // The profile and the path are passed together with the cross-section size. Smoothing
            // needs three or more points, so a two-point path is always used as given, and the
            // non-smoothed path is handed on as a new list.
            var mesh = SweepMeshBuilder.BuildMesh(profile, effectivePath, width, height);
            if (mesh == null) return null;

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // Every sweep, lathe and stairs object gets its own new Standard-shader material
            // instance.
            mr.sharedMaterial = new Material(Shader.Find("Standard"));

            return go;
        }

        /// <summary>
        /// Custom ProfilePoints win whenever there are at least two of them, optionally smoothed
        /// with the same factor of 6 for both modes. Otherwise the named profile comes from the
        /// lathe or the sweep builder.
        /// </summary>
        private static Vector2[] ResolveProfile(in PrimitiveParams p, bool isLathe)
        {
            if (p.ProfilePoints != null && p.ProfilePoints.Length >= 2)
            {
                if (!p.SmoothProfile)
                    return p.ProfilePoints;
                return ProfileUtil.Smooth(p.ProfilePoints, !isLathe, 6);
            }
            // The 12-segment default applies only to the lathe branch; the sweep branch gets
            // p.Segments unchanged.
            int segments = p.Segments > 0 ? p.Segments : (isLathe ? 12 : 0);
            return isLathe
                ? LatheMeshBuilder.GetProfile(p.Profile, segments)
                : SweepMeshBuilder.GetProfile(p.Profile, p.Segments);
        }

        private static GameObject CreateLathe(string name, Transform parent, in PrimitiveParams p)
        {
            // The revolution segment count defaults to 12, the same default that ResolveProfile
            // uses for lathe profile sampling.
            int segments = p.Segments > 0 ? p.Segments : 12;

            Vector2[] profile = ResolveProfile(in p, isLathe: true);

            // Thickness is passed raw and an angle of 0 or less becomes a full 360-degree
            // revolution. A null mesh from the builder ends creation with a null result.
            var mesh = LatheMeshBuilder.BuildMesh(
                profile, segments, p.Thickness,
                p.Angle > 0f ? p.Angle : 360f);
            if (mesh == null) return null;

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("Standard"));

            return go;
        }

        /// <summary>
        /// Unlike sweep and lathe, there is no null check on the built mesh before it is attached.
        /// </summary>
        private static GameObject CreateStairs(string name, Transform parent, int steps, string direction)
        {
            // Zero or negative steps become 6.
            int step = steps > 0 ? steps : 6;
            // Only "backward" (any case) selects -Z; null, empty or any other text ascends in +Z.
            bool forward = !string.Equals(direction, "backward", StringComparison.OrdinalIgnoreCase);

            var mesh = StairsMeshBuilder.BuildMesh(step, forward);

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("Standard"));

            return go;
        }

        /// <summary>
        /// Lower-cases with the invariant culture so that the switch matches names the same way the
        /// case-insensitive set does.
        /// </summary>
        private static PrimitiveType ParsePrimitive(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "cube": return PrimitiveType.Cube;
                case "sphere": return PrimitiveType.Sphere;
                case "cylinder": return PrimitiveType.Cylinder;
                case "capsule": return PrimitiveType.Capsule;
                case "plane": return PrimitiveType.Plane;
                case "quad": return PrimitiveType.Quad;
                // Every name in PrimitiveTypes other than these six lands here and maps to Cube.
                default: return PrimitiveType.Cube;
            }
        }
    }
}
