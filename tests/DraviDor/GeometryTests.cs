/*
 * Tests geometry builders directly, without a blueprint. Hand-made grids and primitive meshes
 * check mesh splitting along a polyline, winding and closure of unit primitives, face arrays,
 * lathe thickness, cutout decomposition and rims, and surface tiles on flipped and wedge faces.
 * Area sums the mesh triangles that pass a vertex test, so the rim and face areas of cut walls can
 * be measured.
 */
using System.Collections.Generic;
using System.Linq;
using DraviDor;
using UnityEngine;
using Xunit;

namespace DraviDorTests
{
    public class GeometryTests
    {
        [Fact]
        public void SplitterAddsVerticesWhereThePolylineCrossesTheGrid()
        {
            // 17×17 vertices, 16 m square, cells split along the LB–RT diagonal.
            const int g = 17;
            var verts = new Vector3[g * g];
            var normals = new Vector3[g * g];
            var uvs = new Vector2[g * g];
            for (int z = 0; z < g; z++)
                for (int x = 0; x < g; x++)
                {
                    verts[z * g + x] = new Vector3(x, 0, z);
                    normals[z * g + x] = Vector3.up;
                    uvs[z * g + x] = new Vector2(x / 16f, z / 16f);
                }
            var indices = new List<int>();
            for (int z = 0; z < g - 1; z++)
                for (int x = 0; x < g - 1; x++)
                {
                    int lb = z * g + x, lt = lb + g;
                    // Each cell becomes two triangles that share the lb to lt+1 diagonal, giving
                    // 16×16×2 = 512 triangles.
                    indices.AddRange(new[] { lb, lt, lt + 1, lb, lt + 1, lb + 1 });
                }
            // A straight line at z 7.5 that overshoots the grid on both sides, so it crosses every
            // column.
            var line = new[] { new List<Vector2> { new Vector2(-1, 7.5f), new Vector2(17, 7.5f) } };
            // Cell keys pack row and column as row << 16 | column. Only row 7, columns 0 to 15,
            // are listed, which are the cells the line passes through.
            var row7 = new HashSet<long>(Enumerable.Range(0, 16).Select(x => (7L << 16) | (long)x));

            // Passing no cell filter and passing exactly the crossed cells must give the same
            // split.
            foreach (var cells in new[] { null, row7 })
            {
                var r = GridMeshSplitter.SplitAlongPolylines(verts, normals, uvs, indices.ToArray(), g,
                    Matrix4x4.identity, line, cells);
                // 17 vertical edges and 16 diagonals are crossed at z = 7.5.
                Assert.Equal((33, 512, 576), (r.AddedVertexCount, r.OriginalTriCount, r.FinalTriCount));
                // New vertices are appended after the 289 originals and all lie on the line.
                Assert.All(r.Vertices.Skip(g * g), v => Assert.Equal(7.5f, v.z, 4));
                // The original vertices keep their values and order, so existing indices stay
                // valid.
                Assert.Equal(verts, r.Vertices.Take(g * g));
            }
        }

        [Fact]
        public void BasicPrimitivesAreClosedOutwardUnitMeshes()
        {
            // Built-in primitives are created without a component library.
            var types = new TypeResolver(null);
            foreach (var type in new[] { "wedge", "ramp_left", "ramp_right", "tetrahedron", "truncated_pyramid", "l_shape", "pitched_roof" })
            {
                var mesh = types.Create(type, type, null).GetComponent<MeshFilter>().sharedMesh;
                Vector3[] v = mesh.vertices, n = mesh.normals;
                int[] t = mesh.triangles;
                Vector3 area = Vector3.zero;
                for (int i = 0; i < t.Length; i += 3)
                {
                    var cross = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                    // A triangle's edge cross product must point the way its first vertex normal
                    // does, so no face is wound inward.
                    Assert.True(Vector3.Dot(cross, n[t[i]]) > 0f, type + " has a triangle facing inward");
                    area += cross;
                }
                // Summed area vectors cancel only on a closed surface.
                Assert.True(area.magnitude < 1e-4f, type + " is not closed");
                // Every primitive fills exactly a unit box, so width, height and depth can scale
                // it directly.
                Assert.Equal(Vector3.one, mesh.bounds.size);
            }
            // ramp_left is the left slice of a wedge: full height at +x.
            var ramp = types.Create("ramp_left", "r", null).GetComponent<MeshFilter>().sharedMesh.vertices;
            Assert.All(ramp.Where(p => p.y > 0f), p => Assert.Equal(0.5f, p.x));
        }

        [Fact]
        public void ArrayPlacerSpacesItemsEvenlyOrByGap()
        {
            // A 6×2 front face centred at (0, 1, 0), facing +z.
            var face = FaceResolver.Resolve(new Vector3(0, 1, 0), new Vector3(6, 2, 0.2f), Vector3.forward, FaceResolver.Face.Front);

            var even = ArrayPlacer.DistributeOnFace(face, 3, 0.4f, 0.1f, "even");
            // Positions are rounded to millimetres before comparing, to absorb float error.
            Assert.Equal(new[] { -1.6f, 0f, 1.6f }, even.Positions.Select(p => Mathf.Round(p.x * 1000) / 1000));
            // Items stay at the face centre's height, with z rounding to 0.
            Assert.All(even.Positions, p => Assert.Equal((1f, 0f), (p.y, Mathf.Round(p.z * 1000) / 1000)));

            // A numeric spacing string is the gap between items: two 0.4-wide items with a 0.2 gap
            // have centres 0.6 apart, at -0.3 and 0.3.
            var gap = ArrayPlacer.DistributeOnFace(face, 2, 0.4f, 0f, "0.2");
            Assert.Equal(new[] { -0.3f, 0.3f }, gap.Positions.Select(p => Mathf.Round(p.x * 1000) / 1000));
            // A count of zero comes back as an error result rather than an exception.
            Assert.True(ArrayPlacer.DistributeOnFace(face, 0, 0.4f, 0f, "even").IsError);
        }

        [Fact]
        public void ConeNormalsFollowTheSlopeAndTwoPointLatheCanBeHollow()
        {
            var cone = new TypeResolver(null).Create("cone", "c", null).GetComponent<MeshFilter>().sharedMesh;
            Vector3[] v = cone.vertices, n = cone.normals;
            int[] t = cone.triangles;
            for (int i = 0; i < t.Length; i += 3)
                Assert.True(Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).normalized, n[t[i]]) > 0.999f);

            // A tube from a bottom and a top point: the inner wall sits one thickness in.
            var tube = LatheMeshBuilder.BuildMesh(new[] { new Vector2(0.3f, -0.5f), new Vector2(0.3f, 0.5f) }, 8, 0.05f);
            Assert.Contains(tube.vertices, p => Mathf.Abs(new Vector2(p.x, p.z).magnitude - 0.25f) < 1e-4f);
        }

        /// <summary>
        /// Adds half the cross-product length of each triangle whose three vertices all pass the
        /// test. Selecting vertices on one plane measures that face's area.
        /// </summary>
        static float Area(Mesh m, System.Func<Vector3, bool> on)
        {
            Vector3[] v = m.vertices;
            int[] t = m.triangles;
            float area = 0f;
            for (int i = 0; i < t.Length; i += 3)
                if (on(v[t[i]]) && on(v[t[i + 1]]) && on(v[t[i + 2]]))
                    area += Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).magnitude / 2f;
            return area;
        }

        [Fact]
        public void CutoutsOnOrPastTheWallEdgeStayInsideTheWall()
        {
            // A door reaching 0.1 below a 4×3 wall: the pieces fill the wall and no more.
            var segs = CutoutDecomposer.Decompose(4, 3, new List<CutoutDecomposer.CutoutRect>
                { new CutoutDecomposer.CutoutRect { X = 0, Y = -0.8f, Width = 1, Height = 1.6f } });
            // Every piece must stay within the wall's half sizes 2 and 1.5, with 1 mm slack.
            Assert.All(segs, s => Assert.True(Mathf.Abs(s.X) + s.Width / 2 < 2.001f && Mathf.Abs(s.Y) + s.Height / 2 < 1.501f));
            // The door spans y -1.6 to 0 but is clipped at the wall's bottom -1.5, removing 1×1.5.
            // That leaves 12 - 1.5 = 10.5.
            Assert.Equal(10.5f, segs.Sum(s => s.Width * s.Height), 3);

            // Notches cut from the top and from the left edge open the rim there (depth 0.2).
            var top = CutoutMeshBuilder.Build(4, 3, 0.2f, new List<CutoutMeshBuilder.CutoutShape>
                { new CutoutMeshBuilder.CutoutShape { X = 0, Y = 1, Width = 1, Height = 1 } });
            // The notch covers x -0.5 to 0.5 at the top, so the top rim keeps (4 - 1) × 0.2 = 0.6.
            Assert.Equal(0.6f, Area(top, p => p.y > 1.499f), 3);
            // The front face sits at z 0.1 for depth 0.2; the 1×1 notch leaves 12 - 1 = 11.
            Assert.Equal(11f, Area(top, p => p.z > 0.099f), 3);
            var left = CutoutMeshBuilder.Build(4, 3, 0.2f, new List<CutoutMeshBuilder.CutoutShape>
                { new CutoutMeshBuilder.CutoutShape { X = -1.5f, Y = 0, Width = 1, Height = 1 } });
            // The notch spans x -2 to -1 and y -0.5 to 0.5, so the left rim keeps (3 - 1) × 0.2 =
            // 0.4.
            Assert.Equal(0.4f, Area(left, p => p.x < -1.999f), 3);
            Assert.Equal(11f, Area(left, p => p.z > 0.099f), 3);
        }

        [Fact]
        public void OverlayKeepsFlippedCutoutsOpenAndFillsTheWedgeApex()
        {
            // A resolver with no component library, needed only to create the tile objects.
            var resolver = new SpatialResolver(new GameObject("Root").transform, null);
            var surface = new SurfaceDef { TileWidth = 0.5f, TileHeight = 0.3f, Gap = 0.02f, Protrusion = 0.02f, Seed = 1 };

            // A 4×3 face whose up points down: its cutout at (1, 0.5) lies at world (-1, 1).
            var face = new GameObject("face").transform;
            // The face is centred at (0, 1.5, 0) with right pointing to -x and up to -y. Cutout
            // (1, 0.5) therefore maps to x 0 - 1 = -1 and y 1.5 - 0.5 = 1.
            SurfaceOverlay.Generate(4, 3, new List<CutoutDecomposer.CutoutRect>
                { new CutoutDecomposer.CutoutRect { X = 1, Y = 0.5f, Width = 1, Height = 1 } }, surface,
                new Vector3(0, 1.5f, 0), Vector3.left, Vector3.down, Vector3.forward, 0.2f, face, resolver);
            var tiles = face.GetComponentsInChildren<Renderer>().Select(r => r.bounds).ToList();
            // Tests strict containment in world x and y among the tile bounds.
            bool Covered(float x, float y) => tiles.Any(b => b.min.x < x && x < b.max.x && b.min.y < y && y < b.max.y);
            Assert.False(Covered(-1, 1));
            // World (1, 2) is face-local (-1, -0.5), outside the cutout, so tiles must cover it.
            Assert.True(Covered(1, 2));

            // A 4×2 wedge from y 0 to 2: the last row ends at 1.9 and the short row above it
            // reaches the apex.
            var wedge = new GameObject("wedge").transform;
            SurfaceOverlay.Generate(4, 2, null, surface, new Vector3(0, 1, 0), Vector3.right, Vector3.up, Vector3.forward,
                0.2f, wedge, resolver, true);
            // The highest tile top must reach the wedge's apex at y 2 to within 0.001.
            Assert.Equal(2f, wedge.GetComponentsInChildren<Renderer>().Max(r => r.bounds.max.y), 3);
        }
    }
}
