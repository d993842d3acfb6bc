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
                    indices.AddRange(new[] { lb, lt, lt + 1, lb, lt + 1, lb + 1 });
                }
            var line = new[] { new List<Vector2> { new Vector2(-1, 7.5f), new Vector2(17, 7.5f) } };
            var row7 = new HashSet<long>(Enumerable.Range(0, 16).Select(x => (7L << 16) | (long)x));

            foreach (var cells in new[] { null, row7 })
            {
                var r = GridMeshSplitter.SplitAlongPolylines(verts, normals, uvs, indices.ToArray(), g,
                    Matrix4x4.identity, line, cells);
                // 17 vertical edges and 16 diagonals are crossed at z = 7.5.
                Assert.Equal((33, 512, 576), (r.AddedVertexCount, r.OriginalTriCount, r.FinalTriCount));
                Assert.All(r.Vertices.Skip(g * g), v => Assert.Equal(7.5f, v.z, 4));
                Assert.Equal(verts, r.Vertices.Take(g * g));
            }
        }

        [Fact]
        public void BasicPrimitivesAreClosedOutwardUnitMeshes()
        {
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
                    Assert.True(Vector3.Dot(cross, n[t[i]]) > 0f, type + " has a triangle facing inward");
                    area += cross;
                }
                Assert.True(area.magnitude < 1e-4f, type + " is not closed");
                Assert.Equal(Vector3.one, mesh.bounds.size);
            }
            // ramp_left is the left slice of a wedge: full height at +x.
            var ramp = types.Create("ramp_left", "r", null).GetComponent<MeshFilter>().sharedMesh.vertices;
            Assert.All(ramp.Where(p => p.y > 0f), p => Assert.Equal(0.5f, p.x));
        }

        [Fact]
        public void ArrayPlacerSpacesItemsEvenlyOrByGap()
        {
            var face = FaceResolver.Resolve(new Vector3(0, 1, 0), new Vector3(6, 2, 0.2f), Vector3.forward, FaceResolver.Face.Front);

            var even = ArrayPlacer.DistributeOnFace(face, 3, 0.4f, 0.1f, "even");
            Assert.Equal(new[] { -1.6f, 0f, 1.6f }, even.Positions.Select(p => Mathf.Round(p.x * 1000) / 1000));
            Assert.All(even.Positions, p => Assert.Equal((1f, 0f), (p.y, Mathf.Round(p.z * 1000) / 1000)));

            var gap = ArrayPlacer.DistributeOnFace(face, 2, 0.4f, 0f, "0.2");
            Assert.Equal(new[] { -0.3f, 0.3f }, gap.Positions.Select(p => Mathf.Round(p.x * 1000) / 1000));
            Assert.True(ArrayPlacer.DistributeOnFace(face, 0, 0.4f, 0f, "even").IsError);
        }
    }
}
