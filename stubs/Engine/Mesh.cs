// Stand-in for the engine's meshes and rendering objects: Mesh, MeshFilter, Renderer, MeshRenderer, colliders,
// Material, Shader, Texture2D (with image decoding), Sprite, CombineInstance, Gizmos, and the primitive meshes.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public sealed partial class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector2[] m_UV = new Vector2[0];
        Color[] m_Colors = new Color[0];
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        Bounds m_Bounds;

        public IndexFormat indexFormat { get; set; }

        /// <summary>Array getters return copies; unset arrays are empty.</summary>
        public Vector3[] vertices { get { return (Vector3[])m_Vertices.Clone(); } set { m_Vertices = Copy(value); } }
        public Vector3[] normals { get { return (Vector3[])m_Normals.Clone(); } set { m_Normals = Copy(value); } }
        public Vector2[] uv { get { return (Vector2[])m_UV.Clone(); } set { m_UV = Copy(value); } }

        /// <summary>All submeshes' indices in order; setting makes a single submesh and recalculates the bounds.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in m_SubMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                // No check is made that every index is below vertexCount. Unity logs an error and
                // keeps the old triangles when an index points past the vertex array.
                m_SubMeshes = new List<int[]> { Copy(value) };
                RecalculateBounds();
            }
        }

        public int vertexCount { get { return m_Vertices.Length; } }
        public Bounds bounds { get { return m_Bounds; } set { m_Bounds = value; } }

        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set
            {
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
            }
        }

        static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

        public void SetVertices(List<Vector3> v) { m_Vertices = v.ToArray(); }
        public void SetNormals(List<Vector3> n) { m_Normals = n.ToArray(); }
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Channels other than 0 are silently ignored here. Unity stores separate UV sets for
            // the higher channels.
            if (channel == 0) m_UV = uvs.ToArray();
        }
        public void SetColors(Color[] c) { m_Colors = Copy(c); }
        public Color[] colors { get { return Copy(m_Colors); } }

        public void SetTriangles(List<int> tris, int submesh) { SetTriangles(tris.ToArray(), submesh); }
        public void SetTriangles(int[] tris, int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            m_SubMeshes[submesh] = Copy(tris);
            RecalculateBounds();
        }

        /// <summary>
        /// A bad submesh index throws from the list indexer in this stub. Unity logs that the
        /// submesh index is out of bounds and returns an empty array.
        /// </summary>
        public int[] GetTriangles(int submesh) { return (int[])m_SubMeshes[submesh].Clone(); }

        public void Clear()
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_UV = new Vector2[0];
            m_Colors = new Color[0];
            m_SubMeshes = new List<int[]> { new int[0] };
            m_Bounds = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(); return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Per-vertex normals: the area-weighted sum of the faces that use the vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        /// <summary>Joins the meshes (each instance's submesh, moved by its matrix when asked) into this one.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var cols = new List<Color>();
            var subs = new List<int[]>();
            var merged = new List<int>();
            bool anyNormals = false, anyUV = false, anyColors = false;
            foreach (CombineInstance ci in combine)
                if (ci.mesh != null)
                {
                    anyNormals |= ci.mesh.m_Normals.Length > 0;
                    anyUV |= ci.mesh.m_UV.Length > 0;
                    anyColors |= ci.mesh.m_Colors.Length > 0;
                }
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                int baseIndex = verts.Count, count = m.m_Vertices.Length;
                Matrix4x4 normalMatrix = ci.transform.inverse.transpose;
                for (int i = 0; i < count; i++)
                {
                    Vector3 v = m.m_Vertices[i];
                    verts.Add(useMatrices ? ci.transform.MultiplyPoint3x4(v) : v);
                    if (anyNormals)
                    {
                        Vector3 nm = i < m.m_Normals.Length ? m.m_Normals[i] : Vector3.zero;
                        norms.Add(useMatrices ? normalMatrix.MultiplyVector(nm).normalized : nm);
                    }
                    if (anyUV) uvs.Add(i < m.m_UV.Length ? m.m_UV[i] : Vector2.zero);
                    if (anyColors) cols.Add(i < m.m_Colors.Length ? m.m_Colors[i] : Color.white);
                }
                int[] src = m.m_SubMeshes[Math.Min(ci.subMeshIndex, m.m_SubMeshes.Count - 1)];
                var tris = new int[src.Length];
                for (int i = 0; i < src.Length; i++) tris[i] = src[i] + baseIndex;
                if (mergeSubMeshes) merged.AddRange(tris); else subs.Add(tris);
            }
            if (mergeSubMeshes) subs.Add(merged.ToArray());
            if (subs.Count == 0) subs.Add(new int[0]);
            m_Vertices = verts.ToArray();
            m_Normals = norms.ToArray();
            m_UV = uvs.ToArray();
            m_Colors = cols.ToArray();
            m_SubMeshes = subs;
            RecalculateBounds();
        }

        internal override Object CloneAsset()
        {
            var m = (Mesh)base.CloneAsset();
            m.m_SubMeshes = new List<int[]>();
            foreach (int[] s in m_SubMeshes) m.m_SubMeshes.Add((int[])s.Clone());
            m.m_Vertices = Copy(m_Vertices);
            m.m_Normals = Copy(m_Normals);
            m.m_UV = Copy(m_UV);
            m.m_Colors = Copy(m_Colors);
            return m;
        }
    }

    public partial struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// material returns the shared material itself in this stub. Unity's material gives the
        /// renderer its own instantiated copy on first access. Here, edits made through it reach
        /// every renderer that shares that material.
        /// </summary>
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }

        /// <summary>World-space box around the mesh bounds' eight corners moved by localToWorldMatrix.</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                Matrix4x4 m = transform.localToWorldMatrix;
                if (mf == null || mf.sharedMesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds b = mf.sharedMesh.bounds;
                Vector3 c = b.center, e = b.extents;
                var world = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return world;
            }
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class Collider : Component { }
    public partial class BoxCollider : Collider { }
    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        /// <summary>
        /// An unknown name creates and caches a new Shader, so Find never returns null in this
        /// stub. Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            Shader s;
            if (!s_Shaders.TryGetValue(name, out s)) s_Shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public partial class Material : Object
    {
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            name = source.name;
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1 }

    public partial class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    /// <summary>Pixels are kept row by row from the bottom row up, as the engine does.</summary>
    public sealed partial class Texture2D : Texture
    {
        internal Color32[] m_Pixels;
        public bool isReadable { get { return true; } }

        /// <summary>
        /// textureFormat and mipChain are ignored: pixels are always held as Color32 and no mipmaps
        /// exist. Unity honours the requested format and mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Resize(width, height); }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            m_Pixels = new Color32[w * h];
        }

        public Color32[] GetPixels32() { return (Color32[])m_Pixels.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available in the source array.");
            m_Pixels = (Color32[])colors.Clone();
        }
        /// <summary>
        /// Empty here, since m_Pixels is the only copy of the image. In Unity, Apply uploads the
        /// changed pixels to the GPU, and until then rendering does not see them.
        /// </summary>
        public void Apply() { }
    }

    public static partial class ImageConversion
    {
        /// <summary>Decodes PNG or JPG data into the texture (which takes the image's size); false when it cannot.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null) return false;
            int w = img.Width, h = img.Height;
            tex.Resize(w, h);
            byte[] p = img.Data;
            // decoded rows run top to bottom; the texture's run bottom to top
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    tex.m_Pixels[y * w + x] = new Color32(p[s], p[s + 1], p[s + 2], p[s + 3]);
                }
            return true;
        }
    }

    public sealed partial class Sprite : Object { }

    /// <summary>Editor drawing: nothing is drawn.</summary>
    public static partial class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }

    /// <summary>The built-in primitive meshes (a unit cube, sphere, capsule, cylinder; a 10x10 plane; a unit quad).</summary>
    internal static class Primitives
    {
        public static Mesh Build(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    // six flat faces, four vertices each
                    Vector3[] dirs = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
                    foreach (Vector3 d in dirs)
                    {
                        Vector3 up = Math.Abs(d.y) > 0.5f ? Vector3.forward : Vector3.up;
                        Vector3 right = Vector3.Cross(up, d);
                        Face(v, n, uv, t, d * 0.5f, right * 0.5f, up * 0.5f, d);
                    }
                    break;
                case PrimitiveType.Quad:
                    Face(v, n, uv, t, Vector3.zero, Vector3.right * 0.5f, Vector3.up * 0.5f, Vector3.back);
                    break;
                case PrimitiveType.Plane:
                    for (int z = 0; z <= 10; z++)
                        for (int x = 0; x <= 10; x++)
                        {
                            v.Add(new Vector3(5f - x, 0f, 5f - z));
                            n.Add(Vector3.up);
                            uv.Add(new Vector2(x / 10f, z / 10f));
                        }
                    for (int z = 0; z < 10; z++)
                        for (int x = 0; x < 10; x++)
                        {
                            int i = z * 11 + x;
                            t.AddRange(new[] { i, i + 11, i + 1, i + 1, i + 11, i + 12 });
                        }
                    break;
                case PrimitiveType.Sphere:
                    Lathe(v, n, uv, t, Arc(0f, 0.5f, -90f, 90f, 16));
                    break;
                case PrimitiveType.Capsule:
                    var profile = Arc(-0.5f, 0.5f, -90f, 0f, 8);
                    profile.AddRange(Arc(0.5f, 0.5f, 0f, 90f, 8));
                    Lathe(v, n, uv, t, profile);
                    break;
                case PrimitiveType.Cylinder:
                    Lathe(v, n, uv, t, new List<Vector2> { new Vector2(0.5f, -1f), new Vector2(0.5f, 1f) });
                    Disc(v, n, uv, t, -1f, Vector3.down);
                    Disc(v, n, uv, t, 1f, Vector3.up);
                    break;
            }
            var mesh = new Mesh { name = type == PrimitiveType.Cube ? "Cube" : type.ToString() };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            return mesh;
        }

        // A quad centred at c spanning +-r and +-u, facing dir (clockwise seen from the front).
        static void Face(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, Vector3 c, Vector3 r, Vector3 u, Vector3 dir)
        {
            int b = v.Count;
            v.Add(c - r - u); v.Add(c + r - u); v.Add(c - r + u); v.Add(c + r + u);
            uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f)); uv.Add(new Vector2(0f, 1f)); uv.Add(new Vector2(1f, 1f));
            for (int i = 0; i < 4; i++) n.Add(dir);
            if (Vector3.Dot(Vector3.Cross(r, u), dir) < 0f) t.AddRange(new[] { b, b + 3, b + 1, b + 3, b, b + 2 });
            else t.AddRange(new[] { b, b + 1, b + 3, b + 3, b + 2, b });
        }

        // Points (radius, height) on a circular arc about (0, cy), from angle a0 to a1 in degrees.
        static List<Vector2> Arc(float cy, float radius, float a0, float a1, int steps)
        {
            var p = new List<Vector2>();
            for (int i = 0; i <= steps; i++)
            {
                float a = (a0 + (a1 - a0) * i / steps) * Mathf.Deg2Rad;
                p.Add(new Vector2(radius * Mathf.Cos(a), cy + radius * Mathf.Sin(a)));
            }
            return p;
        }

        // Sweeps a (radius, height) profile, bottom to top, around the Y axis with smooth normals.
        static void Lathe(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, List<Vector2> profile)
        {
            const int seg = 24;
            int b = v.Count;
            for (int i = 0; i < profile.Count; i++)
            {
                Vector2 prev = profile[Math.Max(i - 1, 0)], next = profile[Math.Min(i + 1, profile.Count - 1)];
                Vector2 d = next - prev;
                for (int s = 0; s <= seg; s++)
                {
                    float a = 2f * Mathf.PI * s / seg;
                    Vector3 radial = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    v.Add(radial * profile[i].x + Vector3.up * profile[i].y);
                    n.Add((radial * d.y - Vector3.up * d.x).normalized);
                    uv.Add(new Vector2((float)s / seg, (float)i / (profile.Count - 1)));
                }
            }
            for (int i = 0; i < profile.Count - 1; i++)
                for (int s = 0; s < seg; s++)
                {
                    int a = b + i * (seg + 1) + s, c = a + seg + 1;
                    t.AddRange(new[] { a, c, a + 1, a + 1, c, c + 1 });
                }
        }

        static void Disc(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, float y, Vector3 dir)
        {
            const int seg = 24;
            int centre = v.Count;
            v.Add(new Vector3(0f, y, 0f)); n.Add(dir); uv.Add(new Vector2(0.5f, 0.5f));
            for (int s = 0; s <= seg; s++)
            {
                float a = 2f * Mathf.PI * s / seg;
                v.Add(new Vector3(0.5f * Mathf.Cos(a), y, 0.5f * Mathf.Sin(a)));
                n.Add(dir);
                uv.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a)));
            }
            for (int s = 0; s < seg; s++)
            {
                if (dir.y > 0f) t.AddRange(new[] { centre, centre + s + 2, centre + s + 1 });
                else t.AddRange(new[] { centre, centre + s + 1, centre + s + 2 });
            }
        }
    }
}
