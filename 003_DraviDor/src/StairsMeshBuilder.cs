using System.Collections.Generic;
using UnityEngine;

namespace DraviDor {

/// <summary>
/// Procedural staircase mesh builder.
/// Generates closed stairs with a floor face and zigzag side profiles.
/// Width along X, total height 1 along Y, total run 1 along Z.
/// Uses flat (per-face) normals and UVs for a nice stylized look.
/// </summary>
public static class StairsMeshBuilder {

    /// <summary>
    /// Build a staircase mesh.
    /// forward=true: steps rise toward +Z.
    /// forward=false: mirrored along Z.
    /// Returns a double-sided mesh.
    /// </summary>
    public static Mesh BuildMesh(int steps, bool forward) {
        // Zero or negative step counts become a single block, which also keeps 1/steps finite.
        if (steps < 1) steps = 1;

        var verts = new List<Vector3>();
        var norms = new List<Vector3>();
        var tris = new List<int>();
        var uvs = new List<Vector2>();

        // Both steps equal 1/steps. The loops use runStep for Y and heightStep for Z, which gives
        // the intended shape only while the two are equal.
        float runStep = 1f / steps;
        float heightStep = 1f / steps;
        float halfW = 0.5f; // X extent: -0.5 to 0.5

        for (int i = 0; i < steps; i++) {
            // The mesh spans -0.5 to 0.5 on every axis. With 4 steps, step 0 has its tread at Y
            // -0.25 and runs from Z -0.5 to -0.25.
            float tread = -0.5f + (i + 1) * runStep; // Y of this tread
            float prevTread = -0.5f + i * runStep; // Y of previous tread
            float runBack = -0.5f + i * heightStep; // Z this step
            float runFront = -0.5f + (i + 1) * heightStep; // Z next step

            // Top face
            AddQuad(verts, norms, tris, uvs,
                new Vector3(-halfW, tread, runBack),
                new Vector3(-halfW, tread, runFront),
                new Vector3(halfW, tread, runFront),
                new Vector3(halfW, tread, runBack),
                Vector3.up);

            // Front riser
            AddQuad(verts, norms, tris, uvs,
                new Vector3(-halfW, prevTread, runBack),
                new Vector3(-halfW, tread, runBack),
                new Vector3(halfW, tread, runBack),
                new Vector3(halfW, prevTread, runBack),
                -Vector3.forward);
        }

        // Bottom face (floor)
        AddQuad(verts, norms, tris, uvs,
            new Vector3(-halfW, -0.5f, -0.5f),
            new Vector3(halfW, -0.5f, -0.5f),
            new Vector3(halfW, -0.5f, 0.5f),
            new Vector3(-halfW, -0.5f, 0.5f),
            Vector3.down);

        // Back face (full-height wall behind the top step)
        AddQuad(verts, norms, tris, uvs,
            new Vector3(halfW, -0.5f, 0.5f),
            new Vector3(halfW, 0.5f, 0.5f),
            new Vector3(-halfW, 0.5f, 0.5f),
            new Vector3(-halfW, -0.5f, 0.5f),
            Vector3.forward);

        // Sides follow the staircase profile (zigzag cut)
        for (int i = 0; i < steps; i++) {
            // Each side quad is a column from the floor up to its tread, so the steps columns
            // together trace the zigzag outline.
            float y0 = -0.5f + (i + 1) * runStep;
            float z0 = -0.5f + i * heightStep;
            float zn = -0.5f + (i + 1) * heightStep;

            // Right side (+X) — in local space this points toward +X
            AddQuad(verts, norms, tris, uvs,
                new Vector3(halfW, -0.5f, z0),
                new Vector3(halfW, y0, z0),
                new Vector3(halfW, y0, zn),
                new Vector3(halfW, -0.5f, zn),
                Vector3.right);

            // Left side (-X)
            AddQuad(verts, norms, tris, uvs,
                new Vector3(-halfW, -0.5f, zn),
                new Vector3(-halfW, y0, zn),
                new Vector3(-halfW, y0, z0),
                new Vector3(-halfW, -0.5f, z0),
                Vector3.left);
        }

        // Mirror along Z if backward facing
        if (!forward) {
            for (int i = 0; i < verts.Count; i++) {
                var v = verts[i]; v.z = -v.z; verts[i] = v;
            }
            for (int i = 0; i < norms.Count; i++) {
                var n = norms[i]; n.z = -n.z; norms[i] = n;
            }
            // Reverse winding to keep faces front-facing after mirror
            for (int i = 0; i < tris.Count; i += 3) {
                // Negating Z flips handedness. Swapping two indices restores the winding so faces
                // still point along their normals.
                int tmp = tris[i + 1]; tris[i + 1] = tris[i + 2]; tris[i + 2] = tmp;
            }
        }

        // Duplicate all verts with inverted normals for back faces (double-sided).
        // Copies must have negated normals so lighting/AO computes correctly for both sides.
        int baseVertCount = verts.Count;
        int baseTriCount = tris.Count;
        // Each step adds 16 vertices and the floor and back add 8, and the copy doubles the total.
        // Under the default 16-bit index format, 2047 steps is the most that fits: (16 × 2047 + 8)
        // × 2 = 65,520 vertices.
        for (int i = 0; i < baseVertCount; i++) {
            verts.Add(verts[i]);
            norms.Add(-norms[i]);
            uvs.Add(uvs[i]);
        }
        for (int i = 0; i < baseTriCount; i += 3) {
            tris.Add(tris[i] + baseVertCount);
            // Taking the indices in the order 0, 2, 1 reverses the winding, so each copy faces the
            // opposite way.
            tris.Add(tris[i + 2] + baseVertCount);
            tris.Add(tris[i + 1] + baseVertCount);
        }

        var mesh = new Mesh();
        mesh.name = "Stairs";
        mesh.SetVertices(verts);
        mesh.SetNormals(norms);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        // Normals are set explicitly rather than recalculated. Faces share no vertices, so each
        // quad keeps its flat normal.
        mesh.RecalculateBounds();
        return mesh;
    }

    static void AddQuad(List<Vector3> verts, List<Vector3> norms, List<int> tris,
                         List<Vector2> uvs,
                         Vector3 v0, Vector3 v1, Vector3 v2, Vector3 v3,
                         Vector3 normal) {
        int baseIdx = verts.Count;
        verts.Add(v0); verts.Add(v1); verts.Add(v2); verts.Add(v3);
        norms.Add(normal); norms.Add(normal); norms.Add(normal); norms.Add(normal);
        // UVs: simple mapping — each face gets 0-1 UVs
        uvs.Add(new Vector2(0, 0));
        uvs.Add(new Vector2(0, 1));
        uvs.Add(new Vector2(1, 1));
        uvs.Add(new Vector2(1, 0));
        // Winding comes from the corner order alone. The normal argument only affects lighting.
        tris.Add(baseIdx); tris.Add(baseIdx + 1); tris.Add(baseIdx + 2);
        tris.Add(baseIdx); tris.Add(baseIdx + 2); tris.Add(baseIdx + 3);
    }
}

}
