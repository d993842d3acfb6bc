/*
 * Tests scene-level jobs beyond blueprint building. These are the SpatialResolver command methods,
 * which take argument dictionaries and return a content list of text plus an isError flag;
 * SplineWallBuilder; PathTerrainCarver; the optimization pipeline; and mesh chipping,
 * consolidation and decimation. Args builds the command arguments, and Text and Parsed read
 * results back, parsing JSON text when a command returns data. Each test destroys the objects it
 * created at the end.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DraviDor;
using UnityEngine;
using UnityEngine.Splines;
using Xunit;

namespace DraviDorTests
{
    /// <summary>Scene jobs: spatial commands, spline wall, path carving, optimization.</summary>
    public class SceneTests
    {
        /// <summary>
        /// Reads alternating key and value pairs, so it expects an even number of arguments with a
        /// string in each key slot.
        /// </summary>
        static Dictionary<string, object> Args(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        /// <summary>
        /// A command result's first content entry holds its text.
        /// </summary>
        static string Text(Dictionary<string, object> r) =>
            (string)((Dictionary<string, object>)((List<object>)r["content"])[0])["text"];

        /// <summary>
        /// Numbers in the parsed text come back as long or double, so tests cast to those types.
        /// </summary>
        static Dictionary<string, object> Parsed(Dictionary<string, object> r) =>
            (Dictionary<string, object>)Json.Parse(Text(r));

        /// <summary>
        /// Knots are given in the object's local space; the container turns them into world
        /// positions through the object's transform.
        /// </summary>
        static SplineContainer Spline(GameObject go, params Vector3[] knots)
        {
            var sc = go.AddComponent<SplineContainer>();
            foreach (var k in knots) sc.Spline.Add(new BezierKnot(k));
            return sc;
        }

        /// <summary>
        /// Starts from the first renderer's bounds so the box is not stretched toward the origin.
        /// The transform must therefore have at least one renderer.
        /// </summary>
        static Bounds RenderBounds(Transform t)
        {
            var rs = t.GetComponentsInChildren<Renderer>();
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            return b;
        }

        /// <summary>
        /// A stylesheet with a single colour, so the test controls exactly what that name resolves
        /// to.
        /// </summary>
        static Stylesheet Sheet(string color, Color preview)
        {
            var sheet = ScriptableObject.CreateInstance<Stylesheet>();
            sheet.colors.Add(new Stylesheet.ColorEntry { name = color, previewColor = preview });
            return sheet;
        }

        // Serialized fields, set as the inspector would.
        static void SetField(object o, string field, object value) =>
            o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);

        [Fact]
        public void SpatialCommandsCreatePlaceQueryAndAdjust()
        {
            var root = new GameObject("spatial_root");
            var res = new SpatialResolver(root.transform, null);

            // A 4×3×4 envelope with two layers reports its four anchors.
            Assert.EndsWith("anchors: layer_0, layer_1, top, base", Text(res.CreateEnvelope(
                Args("size", new List<object> { 4.0, 3.0, 4.0 }, "layers", 2L))));
            res.CreatePrimitive(Args("type", "cube", "name", "box"));
            // The top anchor is at y 3, so a unit cube on top of it is centred at 3.5.
            Assert.EndsWith("at (0.00, 3.50, 0.00)", Text(res.PlaceRelative(Args("object", "box", "anchor", "top", "relation", "on-top-of"))));
            var m = Parsed(res.Measure(Args("from", "box", "to", "top")));
            // The box centre is 0.5 above the top anchor, so delta_y is -0.5.
            Assert.Equal((0.5, -0.5), ((double)m["distance"], (double)m["delta_y"]));
            Assert.EndsWith("(1.00, 3.50, 0.00)", Text(res.MoveRelative(Args("object", "box", "x", 1.0))));
            res.SetMaterial(Args("object", "box", "color", "red"));
            Assert.Equal(Color.red, root.transform.Find("box").GetComponent<Renderer>().sharedMaterial.color);

            // box2 overlaps box by 0.5 m in x.
            res.CreatePrimitive(Args("type", "cube", "name", "box2"));
            // box2 is centred at x 0.5 and spans 0 to 1; box at x 1 spans 0.5 to 1.5.
            res.PlaceRelative(Args("object", "box2", "anchor", "top", "offset", new List<object> { 0.5, 0.0, 0.0 }));
            // Empty arguments check the whole scene.
            var check = Parsed(res.CheckPlacement(Args()));
            Assert.Equal("warnings", check["status"]);
            Assert.Contains("overlap: 0.500", (string)((Dictionary<string, object>)((List<object>)check["warnings"])[0])["message"]);

            // A 0.2 m post against the inside of the front face, slid to its left edge.
            res.CreatePrimitive(Args("type", "cube", "name", "post", "width", 0.2, "height", 1.5, "depth", 0.2));
            res.PlaceOnFace(Args("object", "post", "anchor", "layer_0", "face", "front", "position", "left"));
            // The front face is at z 2, so the 0.2 post sits at 1.9. Its left edge gives x -2 +
            // 0.1 = -1.9, and half its height puts it at y 0.75. Unity's Vector3 == allows a tiny
            // tolerance.
            Assert.True(root.transform.Find("post").position == new Vector3(-1.9f, 0.75f, 1.9f));

            res.CreateGroup(Args("name", "porch"));
            res.Adjust(Args("object", "box2", "width", 2.0, "color", "blue", "rotation", 90L));
            // Width 2 rotated 90 degrees about y ends up along z, giving (1, 1, 2).
            Assert.True(res.PlacedObjects["box2"].Bounds.size == new Vector3(1, 1, 2));
            var scene = Parsed(res.GetSceneObjects());
            // The anchor count matches the four anchors the envelope listed.
            Assert.Equal((4L, 4L), ((long)scene["object_count"], (long)scene["anchor_count"]));
            // Next to box's right face (x 1.5), a unit crate touches it: centre x 2.
            res.CreatePrimitive(Args("type", "cube", "name", "crate"));
            Assert.EndsWith("at (2.00, 3.50, 0.00)", Text(res.PlaceRelative(Args("object", "crate", "anchor", "box", "relation", "next-to", "face", "right"))));

            var missing = res.MoveRelative(Args("object", "ghost", "x", 1.0));
            // A missing object comes back as an error result rather than an exception.
            Assert.True((bool)missing["isError"]);
            Assert.Equal("Object not found: ghost", Text(missing));
            Assert.Equal("Unknown type: nonsense", Text(res.CreatePrimitive(Args("type", "nonsense"))));
            Object.DestroyImmediate(root);
        }

        [Fact]
        public void SplineWallFollowsTheWorldSplineAndClears()
        {
            // The builder sits at (10, 0, 0) turned 90°, so its local +x runs along world −z.
            var go = new GameObject("spline_wall");
            go.transform.position = new Vector3(10, 0, 0);
            go.transform.rotation = Quaternion.Euler(0, 90, 0);
            Spline(go, Vector3.zero, new Vector3(3, 0, 0), new Vector3(3, 0, 3));
            var wall = go.AddComponent<SplineWallBuilder>();
            // A fixed seed makes the stone layout repeat from run to run.
            wall.seed = 1;
            wall.chips = 0;
            // Without caps, the wall's top is the plain wall height of 1.
            wall.enableCap = false;

            // Returns the number of stones; one child and one placed object exist per stone.
            int n = wall.GenerateWall(Sheet("gray", new Color(0.4f, 0.4f, 0.4f)), null);
            var geo = go.transform.Find("_WallGeometry");
            Assert.Equal((n, n), (geo.childCount, wall.GetLastResolver().PlacedObjects.Count));
            // World spline: (10,0,0) → (13,0,0) → (13,0,−3), stones 0.35 deep.
            var b = RenderBounds(geo);
            // Each bound allows up to 0.5 past the spline's world extent, room for stones 0.35
            // deep.
            Assert.InRange(b.min.x, 9.5f, 10f);
            Assert.InRange(b.max.x, 13f, 13.5f);
            Assert.InRange(b.min.z, -3.5f, -3f);
            Assert.InRange(b.max.z, 0f, 0.5f);
            Assert.Equal(1f, b.max.y, 2);
            // Stone colours come from the stylesheet passed in.
            Assert.All(geo.GetComponentsInChildren<Renderer>(), r => Assert.Equal(new Color(0.4f, 0.4f, 0.4f), r.sharedMaterial.color));

            // Explicit WallDef with capstones, and full optimization.
            var def = wall.BuildWallDef();
            def.Cap = new CapDef { Height = 0.08f, Width = 0.4f, Overhang = 0.05f, Variance = 0.05f };
            int capped = wall.GenerateWall(null, null, def, 1f);
            geo = go.transform.Find("_WallGeometry");
            // The geometry object is fetched again, and its child count equals the new total. The
            // previous stones are therefore replaced, not added to.
            Assert.True(capped > n && capped == geo.childCount);
            Assert.InRange(RenderBounds(geo).max.y, 1.05f, 1.15f);

            // Scaled 2×, the spline doubles to (10,0,0) → (10,0,−6) → (16,0,−6); the stones keep their size.
            go.transform.localScale = new Vector3(2, 2, 2);
            wall.GenerateWall(null, null);
            b = RenderBounds(go.transform.Find("_WallGeometry"));
            // The spline scales with the object but the stones do not: the top stays at 1, not 2.
            Assert.Equal(1f, b.max.y, 2);
            Assert.InRange(b.max.x, 16f, 16.1f);
            wall.GenerateWall(null, null, def, 1f);
            Assert.InRange(RenderBounds(go.transform.Find("_WallGeometry")).max.y, 1.05f, 1.15f);

            // ClearGeometry also drops the last resolver, so later reads cannot reach the
            // destroyed objects.
            Assert.True(wall.HasGeometry());
            wall.ClearGeometry();
            Assert.False(wall.HasGeometry() || wall.GetLastResolver() != null);
            Object.DestroyImmediate(go);
        }

        [Fact]
        public void CarvingLowersTheGridAlongTheSplineAndRestores()
        {
            // A flat 17×17 grid, 16 m square, placed at (−4, 1, 0); the path crosses its middle row.
            const int g = 17;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int z = 0; z < g; z++)
                for (int x = 0; x < g; x++)
                {
                    verts.Add(new Vector3(x, 0, z));
                    uvs.Add(new Vector2(x, z) / (g - 1));
                }
            for (int z = 0; z < g - 1; z++)
                for (int x = 0; x < g - 1; x++)
                {
                    int lb = z * g + x, lt = lb + g;
                    tris.AddRange(new[] { lb, lt, lt + 1, lb, lt + 1, lb + 1 });
                }
            var grid = new Mesh { name = "grid" };
            grid.SetVertices(verts);
            grid.SetUVs(0, uvs);
            grid.SetTriangles(tris, 0);
            grid.RecalculateNormals();
            grid.RecalculateBounds();
            var terrain = new GameObject("terrain");
            // World x -4 to 12 and z 0 to 16 at height 1.
            terrain.transform.position = new Vector3(-4, 1, 0);
            var filter = terrain.AddComponent<MeshFilter>();
            filter.sharedMesh = grid;
            var collider = terrain.AddComponent<MeshCollider>();
            collider.sharedMesh = grid;

            var path = new GameObject("path");
            // The path runs at world y 1 along z 8, which is the grid's middle row, local z 8.
            Spline(path, new Vector3(-4, 1, 8), new Vector3(4, 1, 8), new Vector3(12, 1, 8));
            var carver = path.AddComponent<PathTerrainCarver>();
            // The target mesh is a private serialized field, so it is set by reflection.
            SetField(carver, "targetMesh", filter);

            // Returns a new mesh without touching the source, which the checks below confirm.
            var carved = carver.ComputeCarve();
            Assert.Equal("grid_carved", carved.name);
            // Added vertices are appended to the original 289.
            Assert.Equal(g * g + carver.AddedVertices, carved.vertexCount);
            // The floor is 0.15 below the spline; the whole centre row lies on it.
            Assert.Equal(-0.15f, carved.vertices.Min(v => v.y), 4);
            // Exactly 17 vertices lie on the floor, which is the centre row.
            Assert.Equal(g, carved.vertices.Count(v => Mathf.Abs(v.y + 0.15f) < 1e-4f));
            Assert.Equal(1f, carved.colors.Max(c => c.r), 3); // red 1 on the centreline
            Assert.Equal(verts, grid.vertices);
            Assert.False(carver.IsCarved);

            // Applying swaps both the filter's and the collider's mesh.
            carver.ApplyCarvedMesh(carved);
            Assert.True(carver.IsCarved);
            Assert.Same(carved, collider.sharedMesh);
            // Restore puts the original mesh back and zeroes the carve counters.
            carver.Restore();
            Assert.False(carver.IsCarved);
            Assert.Same(grid, filter.sharedMesh);
            Assert.Equal((0, 0, 0f), (carver.AddedVertices, carver.AddedTriangles, carver.LastCarveTime));

            int hash = carver.ComputeCarveHash();
            SetField(carver, "pathWidth", 2f);
            // Changing pathWidth changes the hash, so the hash covers the carve settings.
            Assert.NotEqual(hash, carver.ComputeCarveHash());
            Object.DestroyImmediate(terrain);
            Object.DestroyImmediate(path);
        }

        [Fact]
        public void OptimizingABuiltSceneLeavesTheSourceAlone()
        {
            var root = new GameObject("opt_site");
            var res = new SpatialResolver(root.transform, null);
            res.CreateEnvelope(Args("size", new List<object> { 6.0, 3.0, 6.0 }));
            res.CreatePrimitive(Args("type", "torus", "name", "ring", "segments", 24L));
            res.PlaceRelative(Args("object", "ring", "anchor", "top"));
            res.CreatePrimitive(Args("type", "cube", "name", "box"));
            res.PlaceRelative(Args("object", "box", "anchor", "base", "position", "left"));
            res.SetMaterial(Args("object", "box", "color", "red"));
            var wallGo = new GameObject("wall");
            wallGo.transform.SetParent(root.transform, false);
            Spline(wallGo, new Vector3(-3, 0, 3), new Vector3(3, 0, 3));
            var wall = wallGo.AddComponent<SplineWallBuilder>();
            wall.seed = 3;
            wall.chips = 0;
            wall.enableCap = false;
            int stones = wall.GenerateWall(null, null);

            // Names and world positions of every transform, in hierarchy order, to prove the
            // source is left as it was.
            var before = root.GetComponentsInChildren<Transform>().Select(t => (t.name, t.position)).ToList();
            // A prefab path is given, but outside the editor the result reports it as unsaved,
            // with a warning.
            var r = OptimizationPipeline.Run(root.transform, "Assets/Out/OptSite.prefab",
                Sheet("red", new Color(0.7f, 0.1f, 0.1f)), res.PlacedObjects, null, 0.5f);

            Assert.True(r.Success, r.Error);
            // The wall's stones merge into one mesh; the ring and the box stay single.
            Assert.Equal((stones + 2, 3, 1), (r.OriginalMeshCount, r.ConsolidatedMeshCount, r.MaterialsAssigned));
            // Three meshes are decimated, one for each consolidated mesh.
            Assert.Equal(3, r.DecimatedMeshes);
            Assert.True(r.VerticesAfterDecimation < r.VerticesBeforeDecimation);
            // The wall runs from x -3 to 3, so the total width is 6 to one decimal.
            Assert.Equal(6f, r.BoundsSize.x, 1);
            Assert.Null(r.PrefabPath);
            Assert.Contains("Prefab save is only available in the editor", r.Warnings);

            Assert.Equal(before, root.GetComponentsInChildren<Transform>().Select(t => (t.name, t.position)));
            // The source box keeps its own Color.red rather than the sheet's red.
            Assert.Equal(Color.red, root.transform.Find("box").GetComponent<Renderer>().sharedMaterial.color);
            // No object named after the prefab is left in the scene.
            Assert.Null(GameObject.Find("OptSite"));

            var empty = new GameObject("opt_empty");
            Assert.Equal("Build root is empty -- nothing to optimize",
                OptimizationPipeline.Run(empty.transform, null, null, null).Error);
            Object.DestroyImmediate(root);
            Object.DestroyImmediate(empty);
        }

        [Fact]
        public void ChippingKeepsSubmeshesBigMeshesAndClosedBevels()
        {
            // A cube whose last three faces use a second material keeps both submeshes.
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var filter = go.GetComponent<MeshFilter>();
            var cube = filter.sharedMesh;
            var twoMaterials = Object.Instantiate(cube);
            twoMaterials.subMeshCount = 2;
            // Unity's cube has 12 triangles; the first 18 indices are its first three faces, and
            // the rest form submesh 1.
            twoMaterials.SetTriangles(cube.triangles.Take(18).ToArray(), 0);
            twoMaterials.SetTriangles(cube.triangles.Skip(18).ToArray(), 1);
            filter.sharedMesh = twoMaterials;
            MeshChipper.ApplyToGameObject(go, 8, 1);
            Assert.Equal(2, filter.sharedMesh.subMeshCount);
            // Submesh 1 may gain triangles from chipping but loses none of its original 18
            // indices.
            Assert.True(filter.sharedMesh.GetTriangles(1).Length >= 18);

            // A flat grid of 22,050 triangles comes out with 66,150 vertices, past 16-bit indices.
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // 106×106 = 11,236 shared vertices.
            for (int z = 0; z <= 105; z++)
                for (int x = 0; x <= 105; x++) verts.Add(new Vector3(x, 0, z));
            for (int i = 0; i < 106 * 105; i++)
                if (i % 106 < 105) tris.AddRange(new[] { i, i + 106, i + 1, i + 1, i + 106, i + 107 });
            var grid = new Mesh();
            grid.SetVertices(verts);
            grid.SetNormals(verts.Select(v => Vector3.up).ToList());
            grid.SetTriangles(tris, 0);
            MeshChipper.Apply(grid, 1, 1);
            // 66,150 = 22,050 × 3, so each triangle gets its own three vertices. That is more than
            // 16-bit indices can address, hence UInt32.
            Assert.Equal(66150, grid.vertexCount);
            Assert.Equal(UnityEngine.Rendering.IndexFormat.UInt32, grid.indexFormat);

            // Large bevels on every edge leave no edge used by one triangle only (corners to 1 mm).
            var bevelled = Object.Instantiate(cube);
            MeshChipper.Apply(bevelled, 0, 1, 1f, 1f);
            // Positions are rounded to millimetres so vertices split at the same point count as
            // one.
            var keys = bevelled.vertices.Select(v => (Mathf.RoundToInt(v.x * 1000), Mathf.RoundToInt(v.y * 1000), Mathf.RoundToInt(v.z * 1000))).ToArray();
            var corners = bevelled.triangles;
            // i - i % 3 + (i + 1) % 3 is the next corner of the same triangle; for example, corner
            // 5 pairs with corner 3. Each edge is stored with its endpoints in order, and an edge
            // seen once borders a hole, so zero means closed.
            Assert.Equal(0, Enumerable.Range(0, corners.Length)
                .Select(i => (keys[corners[i]], keys[corners[i - i % 3 + (i + 1) % 3]]))
                .GroupBy(e => e.Item1.CompareTo(e.Item2) < 0 ? e : (e.Item2, e.Item1))
                .Count(g => g.Count() == 1));
            Object.DestroyImmediate(go);
        }

        [Fact]
        public void ConsolidatingMixedColoursKeepsTheParentInPlace()
        {
            var red = new Material(Shader.Find("Standard")) { color = Color.red };
            var blue = new Material(Shader.Find("Standard")) { color = Color.blue };
            // Non-cube parts get a MeshRenderer but no MeshFilter.
            GameObject Part(string name, Transform parent, Vector3 local, Material m, bool cube = true)
            {
                var go = cube ? GameObject.CreatePrimitive(PrimitiveType.Cube) : new GameObject();
                if (!cube) go.AddComponent<MeshRenderer>();
                go.name = name;
                go.transform.SetParent(parent, false);
                go.transform.localPosition = local;
                go.GetComponent<Renderer>().sharedMaterial = m;
                return go;
            }
            var root = new GameObject("cons_root");
            // A red cube with its own renderer, a red child and two blue children.
            var hut = Part("hut", root.transform, new Vector3(5, 0, 0), red);
            Part("hut_red", hut.transform, Vector3.right, red);
            Part("hut_blue_a", hut.transform, Vector3.up, blue);
            Part("hut_blue_b", hut.transform, Vector3.up * 2, blue);
            // The first red renderer of this one has no mesh filter.
            var shed = new GameObject("shed");
            shed.transform.SetParent(root.transform, false);
            Part("shed_lamp", shed.transform, Vector3.zero, red, false);
            var shedRed = Part("shed_red_a", shed.transform, Vector3.right, red);
            Part("shed_red_b", shed.transform, Vector3.left, red);
            Part("shed_blue", shed.transform, Vector3.up, blue);

            MeshConsolidator.Consolidate(root.transform);
            // Consolidation keeps hut and shed as the root's only children.
            Assert.Equal(2, root.transform.childCount);
            Assert.Equal(new Vector3(5, 0, 0), hut.transform.position);
            // 48 vertices are two Unity cubes of 24: hut's own red cube and hut_red merged onto
            // hut.
            Assert.Equal(48, hut.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            // hut at x 5 with a red child at x 6 spans x 4.5 to 6.5. The blue parts at y 1 and 2
            // stretch y from -0.5 to 2.5, so the centre is (5.5, 1, 0).
            Assert.Equal(new Vector3(5.5f, 1f, 0f), RenderBounds(hut.transform).center);
            // shed_lamp has no mesh filter, so the shed's red meshes are gathered onto shed_red_a:
            // 24 + 24 = 48.
            Assert.Equal(48, shedRed.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            Object.DestroyImmediate(root);
        }

        [Fact]
        public void DecimatingAPlaneReachesItsTarget()
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Plane);
            var plane = go.GetComponent<MeshFilter>().sharedMesh;
            // 200 triangles at a quarter keep 50, and a mesh without normals decimates too.
            Assert.Equal(50, MeshDecimator.DecimateMesh(plane, 0.25f).triangles.Length / 3);
            Assert.Equal(50, MeshDecimatorUV.DecimateMesh(plane, 0.25f).triangles.Length / 3);
            // A copy with no normals must reach the same 50.
            var bare = new Mesh { vertices = plane.vertices, triangles = plane.triangles };
            Assert.Equal(50, MeshDecimator.DecimateMesh(bare, 0.25f).triangles.Length / 3);
            Object.DestroyImmediate(go);
        }
    }
}
