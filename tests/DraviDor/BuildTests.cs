/*
 * Builds blueprints end to end and checks the scene they produce. Parse wraps component JSON in a
 * fixed 8×3×6 envelope. Build turns the blueprint into GameObjects under a fresh Root, using
 * BlueprintBuilder and a SpatialResolver fed by the JSON-loaded library and the shared stylesheet.
 * Small helpers read transforms, bounds and material colours back and compare them within 0.01.
 * The refine tests drive a RefineTracker in a fixed order: set the active blueprint with the
 * build's name mapping, capture baselines, move things, then Apply and rebuild from the refined
 * blueprint to show the moves survive.
 */
using System;
using System.IO;
using System.Linq;
using DraviDor;
using UnityEngine;
using UnityEngine.Splines;
using Xunit;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace DraviDorTests
{
    /// <summary>Builds with the shipped library and stylesheet, and refine.</summary>
    public class BuildTests
    {
        /// <summary>
        /// xUnit constructs a new instance of the class for every test, so Player.Reset runs before
        /// each test.
        /// </summary>
        public BuildTests() { Player.Reset(); }

        /// <summary>
        /// Creates an empty asset of the requested type, then overwrites its serialized fields from
        /// the named JSON file in the Data folder next to the test binaries. A missing file makes
        /// File.ReadAllText throw, which fails the test.
        /// </summary>
        static T Load<T>(string file) where T : ScriptableObject
        {
            T asset = ScriptableObject.CreateInstance<T>();
            JsonUtility.FromJsonOverwrite(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", file)), asset);
            return asset;
        }
        /// <summary>
        /// Static, so the stylesheet is loaded once and shared by every test. Build hands it to
        /// each resolver, and C reads colours from it, so expected and built colours come from the
        /// same sheet.
        /// </summary>
        static readonly Stylesheet Sheet = Load<Stylesheet>("spatial_atlas.json");

        /// <summary>
        /// Each call makes a new Root object and loads a new library instance. Builds therefore
        /// share only the stylesheet. The resolver is returned so tests can read PlacedObjects and
        /// TypeResolver, while the builder's result, with its warnings, object count and name
        /// mapping, comes out through the out parameter.
        /// </summary>
        static SpatialResolver Build(Blueprint bp, out BlueprintBuilder.BuildResult result)
        {
            var root = new GameObject("Root").transform;
            var res = new SpatialResolver(root, Load<ComponentLibrary>("default_library.json"), Sheet);
            result = new BlueprintBuilder(res, root).Build(bp);
            return res;
        }

        // Components without a type are cubes.
        static Blueprint Parse(string components) =>
            BlueprintParser.Parse(("{'envelope':{'size':[8,3,6]},'components':[" + components + "]}").Replace('\'', '"')).Blueprint;

        /// <summary>
        /// Looks up the placed object by its blueprint name, including generated names such as
        /// post_0 or shutter_2, and returns its transform.
        /// </summary>
        static Transform T(SpatialResolver res, string name) => res.PlacedObjects[name].GameObject.transform;
        /// <summary>
        /// .Value unwraps the stylesheet lookup, so expected colours are the sheet's preview
        /// colours rather than fixed values.
        /// </summary>
        static Color C(string name) => Sheet.GetPreviewColor(name).Value;
        /// <summary>
        /// Reads the colour of the transform's own renderer only; children are not searched.
        /// </summary>
        static Color Col(Transform t) => t.GetComponent<Renderer>().sharedMaterial.color;
        /// <summary>
        /// Accepts a value within 0.01 either side; for example, a want of 2.1 passes for anything
        /// from 2.09 to 2.11.
        /// </summary>
        static void Near(float want, float got) => Assert.InRange(got, want - 0.01f, want + 0.01f);
        /// <summary>
        /// Compares the length of the difference vector, so the 0.01 tolerance covers all three
        /// axes together, and the message shows both vectors.
        /// </summary>
        static void Near(Vector3 want, Vector3 got) => Assert.True((want - got).magnitude < 0.01f, $"{want} != {got}");

        /// <summary>
        /// One blueprint covers plain cubes, rectangular and circular cutouts, a face-mounted
        /// sphere, repeats with per-copy overrides and a type no resolver knows.
        /// </summary>
        [Fact]
        public void BuildsPrimitivesCutoutsRepeatsAndUnknownType()
        {
            var bp = Parse(@"{'name':'slab','anchor':'base','relation':'on-top-of','width':8,'height':0.2,'depth':6},
 {'name':'wall','anchor':'slab','relation':'on-top-of','width':6,'height':2.5,'depth':0.2,'offset':[0,0,2],'color':'cream',
  'cutouts':[{'name':'door','x':0,'y':-0.35,'width':1,'height':1.8},{'name_prefix':'win','count':2,'width':0.8,'height':0.8,'y':0.5}]},
 {'name':'round_wall','anchor':'slab','relation':'on-top-of','width':3,'height':2,'depth':0.2,'offset':[0,0,-2],
  'cutouts':[{'name':'porthole','y':0.2,'width':0.8,'height':0.8,'shape':'circle','segments':12}]},
 {'name':'lamp','type':'sphere','anchor':'wall','relation':'on-face','face':'front','position':'right','width':0.2,'height':0.2,'depth':0.2},
 {'name':'post','anchor':'slab','relation':'on-top-of','width':0.2,'height':2,'depth':0.2,'color':'brown',
  'repeat':[{'offset':[-3.5,0,2.5]},{'name':'post_b','offset':[3.5,0,2.5],'color':'dark_gray'}]},
 {'name':'gizmo','type':'flux_capacitor','anchor':'slab','relation':'on-top-of'}");
            var res = Build(bp, out var r);
            var check = BlueprintValidator.Validate(bp, res.TypeResolver);

            // The blueprint must validate with no errors and exactly one warning, while the
            // builder's own warning list stays empty.
            Assert.Equal((0, 1), (check.ErrorCount, check.WarningCount));
            Assert.Empty(r.Warnings);
            // The component with the flux_capacitor type produces no object in the scene.
            Assert.Null(GameObject.Find("gizmo"));
            // The slab sits on base with height 0.2, so its top at y 0.2 shows that base is at y
            // 0.
            Near(0.2f, res.PlacedObjects["slab"].Bounds.max.y);
            // on-face: flush with the wall's front face (z 2.1), at its right edge.
            var lamp = res.PlacedObjects["lamp"].Bounds;
            Near(2.1f, lamp.max.z);
            // The wall is 6 wide and centred at x 0, so its right edge is at x 3 and the lamp's
            // right side must meet it.
            Near(3f, lamp.max.x);
            // Plates around the openings, a carved mesh around the porthole.
            var plates = T(res, "wall").GetComponentsInChildren<Renderer>().Select(p => p.bounds).ToList();
            // The wall's renderers must number more than four.
            Assert.True(plates.Count > 4);
            // The names win_0 and win_1 come from name_prefix win with count 2.
            foreach (var c in new[] { "door", "win_0", "win_1" }.Select(h => res.PlacedObjects[h].Bounds.center))
                Assert.DoesNotContain(plates, p => Vector3.Max(p.min, Vector3.Min(p.max, c)) == c);
            // Single throws unless exactly one mesh filter under round_wall holds a mesh, which is
            // the carved wall piece.
            var mf = T(res, "round_wall").GetComponentsInChildren<MeshFilter>().Single(f => f.sharedMesh != null);
            // Vertices are moved into world space so they can be compared with the porthole's
            // world bounds.
            var v = mf.sharedMesh.vertices.Select(p => mf.transform.TransformPoint(p)).ToArray();
            var hub = res.PlacedObjects["porthole"].Bounds.center;
            var t = mf.sharedMesh.triangles;
            for (int i = 0; i < t.Length; i += 3)
                Assert.True(Vector2.Distance((v[t[i]] + v[t[i + 1]] + v[t[i + 2]]) / 3f, hub) > 0.35f);
            // The first repeat has no name of its own and becomes post_0 at offset (-3.5, 0, 2.5).
            // Its y is the slab top 0.2 plus half the post's height of 2, giving 1.2.
            Near(new Vector3(-3.5f, 1.2f, 2.5f), T(res, "post_0").position);
            // The second repeat overrides both the name (post_b) and the base component's brown
            // with dark_gray.
            Assert.Equal(C("dark_gray"), Col(T(res, "post_b")));
        }

        [Fact]
        public void BuildsArraysPathWallSurfaceAndCompound()
        {
            // A spline on a moved object (its EvaluatePosition is in world space).
            var pathGo = new GameObject("Lanterns");
            // The object is moved so that a spline evaluated in local space would put lanterns
            // near x 0 and 3 instead of the expected 10 and 13.
            pathGo.transform.position = new Vector3(10, 0, 0);
            var spline = pathGo.AddComponent<SplineContainer>().Spline;
            foreach (var x in new[] { 0f, 1.5f, 3f }) spline.Add(new BezierKnot(new Vector3(x, 0, 0)));
            // The lantern component has no anchor. Its spline field names the Lanterns object
            // created above, and the stones component follows an inline path with a seeded wall
            // generator.
            var bp = Parse(@"{'name':'slab','anchor':'base','relation':'on-top-of','width':8,'height':0.2,'depth':6},
 {'name':'shed','anchor':'slab','relation':'on-top-of','width':3,'height':2,'depth':0.2,'offset':[0,0,-2],'color':'cream'},
 {'name':'shutter','anchor':'shed','relation':'array-on-face','face':'front','count':3,'width':0.4,'height':0.9,'depth':0.05},
 {'name':'pot','anchor':'slab','relation':'array-on-path','count':4,'path':[[-3,0.3,-1],[0,0.3,0],[3,0.3,-1]],'width':0.3,'height':0.4,'depth':0.3},
 {'name':'lantern','relation':'array-on-path','count':2,'spline':'Lanterns','width':0.2,'height':0.2,'depth':0.2},
 {'name':'stones','anchor':'base','relation':'on-top-of','height':1.0,'path':[[-4,0,4],[0,0,5],[4,0,4]],'wall':{'seed':1},'color':'gray'},
 {'name':'siding','anchor':'slab','relation':'on-top-of','width':2,'height':1,'depth':0.2,'offset':[-3,0,0],'surface':{'tile_width':0.4,'tile_height':0.2,'seed':3,'color':'white'}},
 {'name':'frame','type':'window_frame','anchor':'shed','relation':'on-face','face':'front','width':0.88,'height':0.88}");
            var res = Build(bp, out var r);

            Assert.Empty(r.Warnings);
            var xs = Enumerable.Range(0, 3).Select(i => T(res, "shutter_" + i).position).ToList();
            // The shed is centred at z -2 and is 0.2 deep, so its front face is at -1.9. The
            // 0.05-deep shutters must be centred within 0.05 of that face.
            Assert.All(xs, p => Assert.InRange(p.z, -1.95f, -1.85f));
            // Equal spacing means the gap from shutter 0 to 1 matches the gap from 1 to 2.
            Near(xs[1].x - xs[0].x, xs[2].x - xs[1].x);
            // The first and last of the four pots land on the path's end points in x and z.
            Near(new Vector3(-3, 0.4f, -1), T(res, "pot_0").position);
            Near(new Vector3(3, 0.4f, -1), T(res, "pot_3").position);
            // The lanterns take the world positions of the spline's ends: local knots 0 and 3 plus
            // the object's x offset of 10.
            Near(10f, T(res, "lantern_0").position.x);
            Near(13f, T(res, "lantern_1").position.x);
            var stones = T(res, "stones").GetComponentsInChildren<Renderer>().Select(s => s.bounds).ToList();
            Assert.True(stones.Count > 20);
            // The stone path runs from x -4 to 4 and the wall is 1.0 high. Stone centres may stray
            // 0.5 past the ends, and tops may rise to 1.2.
            Assert.All(stones, s => { Assert.InRange(s.center.x, -4.5f, 4.5f); Assert.InRange(s.max.y, 0f, 1.2f); });
            var tiles = GameObject.Find("siding_tiles").GetComponentsInChildren<Renderer>();
            Assert.True(tiles.Length > 10);
            // The siding is 0.2 deep at z 0, so its front face is at 0.1, and every tile must
            // start between that face and 0.05 in front of it.
            Assert.All(tiles, t => Assert.InRange(t.bounds.min.z, 0.09f, 0.15f));
            var parts = T(res, "frame").GetComponentsInChildren<Renderer>();
            // A window_frame builds five renderers. Four are white, and the fifth, which must be
            // last in child order, is light blue.
            Assert.Equal(5, parts.Length);
            Assert.Equal(4, parts.Count(p => p.sharedMaterial.color == C("white")));
            Assert.Equal(C("light_blue"), parts[4].sharedMaterial.color);
        }

        /// <summary>
        /// Uses the house factory's output directly, so these checks cover the factory and the
        /// builder together.
        /// </summary>
        [Fact]
        public void BuildsTheHouseInItsColours()
        {
            var bp = FactoryRegistry.Get("house").Generate(new D
                { ["width"] = 6.0, ["wall_color"] = "sage_green", ["door_color"] = "blue", ["trim_color"] = "light_gray" });
            var res = Build(bp, out var r);

            Assert.Empty(r.Warnings);
            // Only a lower bound is asserted, so changes to detail counts do not break the test.
            Assert.True(r.ObjectCount > 150);
            // Every renderer under front_wall, including the plates left around its openings,
            // takes the wall_color option.
            Assert.All(T(res, "front_wall").GetComponentsInChildren<Renderer>(), w => Assert.Equal(C("sage_green"), w.sharedMaterial.color));
            foreach (var frame in bp.Components.Where(c => c.Type == "window_frame"))
                Assert.Equal(5, T(res, frame.Name).GetComponentsInChildren<Renderer>().Length);
            Assert.Equal(C("blue"), Col(T(res, "front_door").GetChild(0)));
            // The back door stays dark gray, so door_color reaches only the front door's first
            // child.
            Assert.Equal(C("dark_gray"), Col(T(res, "back_door").GetChild(0)));
            foreach (var rail in new[] { "rail_fl", "rail_left" })
                Assert.All(T(res, rail).GetComponentsInChildren<Renderer>(), p => Assert.Equal(C("light_gray"), p.sharedMaterial.color));
            // Front windows keep clear of the door (at width 6 they overlapped it).
            var cuts = bp.Components.Single(c => c.Name == "front_wall").Cutouts;
            // cuts[0] is taken to be the door. Each window's centre must be at least half the two
            // widths away from it in x; for example, a 1-wide door and a 0.8-wide window need
            // centres 0.9 apart.
            foreach (var w in cuts.Skip(1))
                Assert.True(Mathf.Abs(w.X - cuts[0].X) >= (w.Width + cuts[0].Width) / 2f, w.Name);
            // Stairs rise toward the deck or house they serve.
            foreach (var name in new[] { "front_stairs", "back_stairs" })
            {
                var t = T(res, name);
                // Vertices above local y 0.49 are taken as the top step. Their world z values are
                // averaged.
                var top = t.GetComponent<MeshFilter>().sharedMesh.vertices.Where(p => p.y > 0.49f).Average(p => t.TransformPoint(p).z);
                // The top must be nearer z 0 than the stairs' origin is, so the flight climbs
                // toward the middle of the site.
                Assert.True(Mathf.Abs(top) < Mathf.Abs(t.position.z), name);
            }
        }

        /// <summary>
        /// Refine moves by direction, hand moves found by DetectChanges, and repeat overrides must
        /// all survive into a rebuilt blueprint.
        /// </summary>
        [Fact]
        public void RefinedBlueprintRebuildsWhereObjectsMoved()
        {
            // The second post repeat carries a texture override. It must still be there after
            // Apply rewrites the blueprint.
            var bp = Parse(@"{'name':'slab','anchor':'base','relation':'on-top-of','width':4,'height':0.2,'depth':4},
 {'name':'post','anchor':'slab','relation':'on-top-of','width':0.2,'height':1,'depth':0.2,
  'repeat':[{'offset':[-1.5,0,0]},{'offset':[1.5,0,0],'texture':'wood'}]},
 {'name':'box','anchor':'slab','relation':'on-top-of','width':0.5,'height':0.5,'depth':0.5}");
            var res = Build(bp, out var r);
            var tracker = new RefineTracker();
            // The tracker needs the build's name mapping to relate placed names such as post_1
            // back to blueprint components.
            tracker.SetActiveBlueprint(bp, r.NameMapping);
            // Baselines must be captured before any move, because DetectChanges measures later
            // poses against them.
            tracker.CaptureBaselines(res);

            // Refine returns the new world position. post_1 starts at the slab top 0.2 plus half
            // its height of 1, which is 0.7, so moving up 0.25 gives the 0.95 checked below.
            var post = tracker.Refine("post_1", "up", 0.25f, res);
            // An unknown direction throws rather than returning a result.
            Assert.Throws<ArgumentException>(() => tracker.Refine("box", "sideways", 1f, res));
            var box = T(res, "box");
            box.position += new Vector3(0.5f, 0, 0.25f);
            // These edits bypass the tracker, as a hand move in the scene would; only
            // DetectChanges can see them.
            box.rotation = Quaternion.Euler(20, 30, 0);
            var changes = tracker.DetectChanges(res);
            // Pending deltas are read before Apply, because Apply empties them, as the
            // HasPendingDeltas check confirms.
            var pending = tracker.GetPendingDeltas();
            var refined = tracker.Apply();

            Assert.Equal(0.95f, post.y, 3);
            Assert.True(changes.Single().ObjectName == "box" && changes[0].PositionChanged && changes[0].RotationChanged);
            // Deltas are nested dictionaries: object name, then position_delta, then an axis
            // holding a double.
            Assert.Equal(0.25, ((D)((D)pending["post_1"])["position_delta"])["y"]);
            Assert.False(tracker.HasPendingDeltas);
            Assert.Equal("wood", refined.Components[1].Repeat[1].Texture);
            // The box pose is saved now because Build creates new objects, so the old transform
            // cannot be reused for comparison.
            var want = (box.position, box.rotation);
            // Rebuilds from the refined blueprint alone under a fresh root. Matching poses prove
            // the blueprint carries the moves.
            res = Build(refined, out _);
            Near(post, T(res, "post_1").position);
            Near(want.position, T(res, "box").position);
            // Rotation is compared by angle, allowing half a degree.
            Assert.True(Quaternion.Angle(want.rotation, T(res, "box").rotation) < 0.5f);
        }

        /// <summary>
        /// A hand move made before a grid-snapped Refine must not be lost when both are applied.
        /// </summary>
        [Fact]
        public void RefineOnAGridKeepsEarlierMovesAndTheSnappedMove()
        {
            var bp = Parse(@"{'name':'slab','anchor':'base','relation':'on-top-of','width':4,'height':0.2,'depth':4},
 {'name':'box','anchor':'slab','relation':'on-top-of','width':0.5,'height':0.5,'depth':0.5}");
            var res = Build(bp, out var r);
            var tracker = new RefineTracker();
            tracker.SetActiveBlueprint(bp, r.NameMapping);
            tracker.CaptureBaselines(res);

            var box = T(res, "box");
            // The box starts at x 0, y 0.45 (slab top 0.2 plus half of 0.5); this hand move puts
            // it at x 0.3.
            box.position += new Vector3(0.3f, 0, 0);
            res.GridSize = 0.5f;
            // With a 0.5 grid, x 0.3 snaps to 0.5 and y 0.45 + 0.1 = 0.55 snaps to 0.5, giving
            // (0.5, 0.5, 0).
            var moved = tracker.Refine("box", "up", 0.1f, res);
            // The pending delta holds only the refine step from the current pose: x 0.3 to 0.5 is
            // 0.2, and y 0.45 to 0.5 is 0.05.
            var pending = (D)((D)tracker.GetPendingDeltas()["box"])["position_delta"];
            // DetectChanges runs after Refine so the earlier 0.3 hand move is also recorded. The
            // rebuild lands at x 0.5 only if both moves are applied.
            tracker.DetectChanges(res);
            res = Build(tracker.Apply(), out _);

            Near(new Vector3(0.5f, 0.5f, 0), moved);
            Assert.Equal((0.2, 0.05), ((double)pending["x"], (double)pending["y"]));
            Near(moved, T(res, "box").position);
        }

        /// <summary>
        /// Checks winding and closure on the hollow prism and the stairs' first half.
        /// </summary>
        [Fact]
        public void HollowPrismAndStairsAreClosedAndFaceOut()
        {
            var prism = new TypeResolver(null).Create("ngon_prism", "p", null, new TypeResolver.PrimitiveParams { Sides = 6, Thickness = 0.1f })
                .GetComponent<MeshFilter>().sharedMesh;
            // Four steps; the second argument is false.
            var stairs = StairsMeshBuilder.BuildMesh(4, false);
            // The stairs' second half is the reversed copy that makes them double-sided.
            foreach (var (m, count) in new[] { (prism, prism.triangles.Length), (stairs, stairs.triangles.Length / 2) })
            {
                var v = m.vertices; var n = m.normals; var t = m.triangles;
                var area = Vector3.zero;
                for (int i = 0; i < count; i += 3)
                {
                    // The cross product of two edges points out of the triangle's front side and
                    // has length twice its area.
                    var c = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                    // The front side must agree with the first vertex's normal, so triangles face
                    // the way their normals say.
                    Assert.True(Vector3.Dot(c, n[t[i]]) > 0f);
                    area += c;
                }
                // For a closed surface, the area vectors cancel. A sum near zero means no hole is
                // left open.
                Assert.True(area.magnitude < 1e-4f);
            }
        }
    }
}
