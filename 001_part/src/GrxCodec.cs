/*
 * Converts arbitrary RGBA pictures into 8 KB .GRX blocks and back, and renders blocks as preview
 * textures. Convert resamples the source to 144x112, picks a palette with ChoosePalette, maps each
 * pixel to its nearest entry and packs the result with Encode. It then runs Decode on the block it
 * just built, so the returned seen image is exactly what the block holds. Encode and Decode share
 * the tile layout constants and must stay exact inverses of each other.
 */
using UnityEngine;

/// <summary>
/// .GRX picture blocks: a 144x112 picture of 4-bit colour indices, packed
/// into an 8 KB block as four bitplanes of 252 8x8 tiles, followed by a
/// 16-entry RGB332 palette.
/// </summary>
public static class GrxCodec
{
    /// <summary>
    /// Four bitplanes of Plane (2048) bytes each: 4 x 2048 = 8192.
    /// </summary>
    public const int BlockSize = 8192;

    /// <summary>
    /// Both sizes are fixed whatever horz is; horz only changes whether each tile plane is rotated
    /// in Encode and Decode.
    /// </summary>
    public static int Width(bool horz) { return 144; }
    public static int Height(bool horz) { return 112; }

    /// <summary>
    /// Red sits in the low 3 bits, green in bits 3..5 and blue in the top 2, each stretched to
    /// 0..255; for example 0x07 gives (255,0,0,255) and 0xC0 gives (0,0,255,255).
    /// </summary>
    public static Color32 ToColor(byte c)
    {
        return new Color32((byte)Mathf.RoundToInt((c & 7) * 255f / 7),
                           (byte)Mathf.RoundToInt(((c >> 3) & 7) * 255f / 7),
                           (byte)Mathf.RoundToInt((c >> 6) * 255f / 3), 255);
    }

    /// <summary>
    /// Inverse of ToColor: rounds each 0..255 channel to 8, 8 or 4 levels and packs them in the
    /// same bit positions.
    /// </summary>
    public static byte ToRgb332(int r, int g, int b)
    {
        return (byte)((Mathf.RoundToInt(b * 3f / 255) << 6) | (Mathf.RoundToInt(g * 7f / 255) << 3)
                      | Mathf.RoundToInt(r * 7f / 255));
    }

    /// <summary>Rotate one tile plane a quarter turn, in place.</summary>
    private static void TileRot(byte[] t)
    {
        // A separate buffer is needed because every output row reads one bit from every input row.
        var n = new byte[8];
        // Output row 7-row collects bit row of each input byte, with input row col landing in bit
        // col; four calls return the tile to where it started.
        for (int row = 0; row < 8; row++)
        {
            int v = 0;
            for (int col = 0; col < 8; col++)
                v |= ((t[col] >> row) & 1) << col;
            n[7 - row] = (byte)v;
        }
        System.Array.Copy(n, t, 8);
    }

    /// <summary>
    /// Tiles = 14 x 18 = 252, and 252 tiles x 8 bytes = 2016 per plane, so the palette at PalOfs
    /// fills the 16 spare bytes after plane 0's tiles.
    /// </summary>
    const int Plane = 2048, TilesW = 14, TilesH = 18, Tiles = TilesW * TilesH, PalOfs = 2016;
    /// <summary>
    /// Plane n stores the pixel bit PlaneValue[n]: plane 0 holds value bit 1 and plane 1 holds bit
    /// 0.
    /// </summary>
    static readonly int[] PlaneValue = { 0x02, 0x01, 0x04, 0x08 };

    /// <summary>Pack a 144x112 seen image (0..15 per pixel) into the page.</summary>
    public static byte[] Encode(byte[] seen, byte[] palette, bool horz)
    {
        int w = Width(horz);
        // src is the seen image turned a quarter and mirrored, laid out as 144 rows of 112, so the
        // tile grid is 14 tiles wide and 18 tall.
        var src = new byte[144 * 112];
        for (int x = 0; x < 144; x++)
            for (int y = 0; y < 112; y++)
                src[x * 112 + y] = seen[y * w + (143 - x)];
        var block = new byte[BlockSize];
        var t = new byte[8];
        for (int tile = 0; tile < Tiles; tile++)
        {
            int ty = tile / TilesW, tx = tile % TilesW;
            for (int plane = 0; plane < 4; plane++)
            {
                for (int y = 0; y < 8; y++)
                {
                    int row = 0;
                    for (int x = 0; x < 8; x++)
                        if ((src[(ty * 8 + y) * 112 + tx * 8 + x] & PlaneValue[plane]) != 0) row |= 0x80 >> x;
                    t[y] = (byte)row;
                }
                // Horizontal pages store each 8x8 tile plane rotated; Decode undoes this with
                // three more turns.
                if (horz) TileRot(t);
                // Within a plane, tile n occupies bytes n*8 .. n*8+7.
                System.Array.Copy(t, 0, block, plane * Plane + tile * 8, 8);
            }
        }
        // A null or short palette leaves the remaining slots at 0.
        for (int i = 0; i < 16; i++) block[PalOfs + i] = palette != null && i < palette.Length ? palette[i] : (byte)0;
        return block;
    }

    /// <summary>Unpack a page into its 0..15 seen image.</summary>
    public static byte[] Decode(byte[] block, bool horz, out byte[] palette)
    {
        var src = new byte[144 * 112];
        var t = new byte[8];
        for (int tile = 0; tile < Tiles; tile++)
        {
            int ty = tile / TilesW, tx = tile % TilesW;
            for (int plane = 0; plane < 4; plane++)
            {
                System.Array.Copy(block, plane * Plane + tile * 8, t, 0, 8);
                // Three quarter turns undo the one made in Encode.
                if (horz) { TileRot(t); TileRot(t); TileRot(t); }
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                        if ((t[y] & (0x80 >> x)) != 0) src[(ty * 8 + y) * 112 + tx * 8 + x] |= (byte)PlaneValue[plane];
            }
        }
        palette = new byte[16];
        System.Array.Copy(block, PalOfs, palette, 0, 16);
        int w = Width(horz), h = Height(horz);
        var img = new byte[w * h];
        // Reverses the transpose and mirror done at the top of Encode.
        for (int x = 0; x < 144; x++)
            for (int y = 0; y < 112; y++)
                img[y * w + (143 - x)] = src[x * 112 + y];
        return img;
    }

    /// <summary>Conversion options.</summary>
    public class Options
    {
        /// <summary>
        /// fit letterboxes the whole source; otherwise the source covers the page and panX/panY
        /// (clamped to 0..1, 0.5 centred) choose which part is kept.
        /// </summary>
        public bool fit;
        public bool sharp;
        public bool dither;
        public float panX = .5f;
        public float panY = .5f;
    }

    /// <summary>
    /// cutFraction is the share of the source area cropped away; sourceColours counts distinct
    /// resampled colours.
    /// </summary>
    public class Result
    {
        public byte[] block;
        public byte[] seen;
        public byte[] palette;
        public int sourceColours;
        public float cutFraction;
    }

    /// <summary>Resample, quantise to a 4-bit palette and pack.</summary>
    /// <param name="src">Source pixels, bottom-up as Unity textures are.</param>
    public static Result Convert(Color32[] src, int srcW, int srcH, bool horz, Options o)
    {
        int w = Width(horz), h = Height(horz);
        var res = new Result();
        float scale, offX = 0, offY = 0, startX, startY;
        // Fit example: a 288x224 source gives scale 0.5 and offsets of 0; a 144x224 source gives
        // scale 0.5 and offX 36, leaving black side bars.
        if (o.fit)
        {
            scale = Mathf.Min(w / (float)srcW, h / (float)srcH);
            offX = (w - srcW * scale) / 2;
            offY = (h - srcH * scale) / 2;
            startX = startY = 0;
            res.cutFraction = 0;
        }
        else
        {
            scale = Mathf.Max(w / (float)srcW, h / (float)srcH);
            float cw = w / scale, ch = h / scale;
            startX = (srcW - cw) * Mathf.Clamp01(o.panX);
            startY = (srcH - ch) * Mathf.Clamp01(o.panY);
            // Cover example: a 200x112 source gives scale 1 and cw 144, so startX = 56 x 0.5 = 28
            // and cutFraction = 1 - 144/200 = 0.28.
            res.cutFraction = 1 - cw * ch / (srcW * (float)srcH);
        }

        var rgb = new Vector3[w * h];
        var distinct = new System.Collections.Generic.HashSet<int>();
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // [u,u2) x [v,v2) is the source rectangle covered by output pixel (x,y); pixels
                // wholly outside the source stay black.
                float u = (x - offX) / scale + startX, v = (y - offY) / scale + startY;
                float u2 = (x + 1 - offX) / scale + startX, v2 = (y + 1 - offY) / scale + startY;
                Vector3 c = Vector3.zero;
                if (u2 > 0 && v2 > 0 && u < srcW && v < srcH)
                {
                    // sharp takes the single source pixel under the footprint's centre.
                    if (o.sharp) c = Sample(src, srcW, srcH, (int)((u + u2) / 2), (int)((v + v2) / 2));
                    else
                    {
                        // Each source pixel is weighted by how much of it the footprint overlaps.
                        float area = 0;
                        for (int sy = Mathf.Max(0, (int)v); sy < Mathf.Min(srcH, Mathf.CeilToInt(v2)); sy++)
                        {
                            float wy = Mathf.Min(v2, sy + 1) - Mathf.Max(v, sy);
                            for (int sx = Mathf.Max(0, (int)u); sx < Mathf.Min(srcW, Mathf.CeilToInt(u2)); sx++)
                            {
                                float wgt = wy * (Mathf.Min(u2, sx + 1) - Mathf.Max(u, sx));
                                c += Sample(src, srcW, srcH, sx, sy) * wgt;
                                area += wgt;
                            }
                        }
                        // Dividing by the whole footprint rather than by area blends edge pixels
                        // that hang off the source toward black.
                        if (area > 0) c /= (u2 - u) * (v2 - v);
                    }
                }
                rgb[y * w + x] = c;
                // Channels are truncated to integers and packed as 0xRRGGBB for counting.
                distinct.Add(((int)c.x << 16) | ((int)c.y << 8) | (int)c.z);
            }
        res.sourceColours = distinct.Count;

        var cube = ChoosePalette(rgb);

        var pal = new Vector3[16];
        for (int i = 0; i < 16; i++)
        {
            // Palette entries are compared at the 8-bit levels ToColor gives, in the same space as
            // rgb.
            Color32 c = ToColor(cube[i]);
            pal[i] = new Vector3(c.r, c.g, c.b);
        }
        var seen = new byte[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                Vector3 c = rgb[y * w + x];
                if (o.dither)
                {
                    // Bayer4 values 0..15 give offsets from -22.5 (value 0) to +22.5 (value 15)
                    // levels per channel.
                    float d = (Bayer4[(y & 3) * 4 + (x & 3)] + .5f) / 16 - .5f;
                    c += new Vector3(d, d, d) * 48;
                }
                seen[y * w + x] = Nearest(pal, c);
            }
        res.block = Encode(seen, cube, horz);
        // seen comes from decoding the finished block, not from the pre-pack image.
        res.seen = Decode(res.block, horz, out res.palette);
        return res;
    }

    private static Vector3 Sample(Color32[] src, int w, int h, int x, int y)
    {
        // Rows are read bottom-up, and alpha premultiplies each channel against black.
        Color32 c = src[(h - 1 - Mathf.Clamp(y, 0, h - 1)) * w + Mathf.Clamp(x, 0, w - 1)];
        float a = c.a / 255f;
        return new Vector3(c.r * a, c.g * a, c.b * a);
    }

    private static byte Nearest(Vector3[] pal, Vector3 c)
    {
        int best = 0;
        float bd = float.MaxValue;
        for (int i = 0; i < pal.Length; i++)
        {
            Vector3 d = pal[i] - c;
            // Squared error weighted toward green, then red, then blue.
            float e = d.x * d.x * .30f + d.y * d.y * .59f + d.z * d.z * .11f;
            // Strict < keeps the lowest index on ties, so unused black slots resolve to slot 0.
            if (e < bd) { bd = e; best = i; }
        }
        return (byte)best;
    }

    /// <summary>One axis of an 8-bit level, from a packed colour.</summary>
    static int Channel(byte c, int axis)
    {
        Color32 p = ToColor(c);
        // Ranges are measured on 8-bit levels, so blue's 4 levels weigh the same as red and green.
        return axis == 0 ? p.r : axis == 1 ? p.g : p.b;
    }

    class Box
    {
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<byte, int>> items = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<byte, int>>();

        /// <summary>Spread of one axis over the box's colours.</summary>
        public int Range(int axis)
        {
            // The span between the lowest and highest level on one axis among the box's colours.
            int lo = 255, hi = 0;
            foreach (var kv in items)
            {
                int v = Channel(kv.Key, axis);
                lo = System.Math.Min(lo, v);
                hi = System.Math.Max(hi, v);
            }
            return hi - lo;
        }
    }

    /// <summary>
    /// Spend the block's 15 palette slots on the colours the picture actually
    /// uses: median cut over its non-black RGB332 colours, weighted by pixel
    /// count.  Slot 0 stays black.
    /// </summary>
    static byte[] ChoosePalette(Vector3[] rgb)
    {
        // Pixel counts per RGB332 colour; black is skipped because slot 0 is always black.
        var counts = new System.Collections.Generic.Dictionary<byte, int>();
        foreach (var p in rgb)
        {
            byte c = ToRgb332((int)p.x, (int)p.y, (int)p.z);
            if (c != 0) { counts.TryGetValue(c, out int n); counts[c] = n + 1; }
        }
        var boxes = new System.Collections.Generic.List<Box>();
        var used = new System.Collections.Generic.List<byte>();
        // With 15 or fewer colours, each one gets its own slot unchanged.
        if (counts.Count <= 15) used.AddRange(counts.Keys);
        else
        {
            var first = new Box();
            foreach (var kv in counts) first.items.Add(kv);
            boxes.Add(first);
            // Repeatedly splits the box with the widest single-channel spread until there are 15
            // boxes or none can be split.
            while (boxes.Count < 15)
            {
                Box worst = null;
                int axis = 0, best = -1;
                foreach (var b in boxes)
                {
                    // A one-colour box cannot be split.
                    if (b.items.Count < 2) continue;
                    for (int a = 0; a < 3; a++)
                    {
                        int r = b.Range(a);
                        if (r > best) { best = r; worst = b; axis = a; }
                    }
                }
                if (worst == null || best == 0) break;
                int ax = axis;
                // ax is a fresh local so the sort lambda captures its current value.
                worst.items.Sort((p, q) => Channel(p.Key, ax).CompareTo(Channel(q.Key, ax)));
                int total = 0;
                foreach (var kv in worst.items) total += kv.Value;
                // Split at the weighted median, keeping both halves non-empty; counts 5,1,1,1
                // (total 8) split after the first item, since 5 x 2 >= 8.
                int acc = 0, split = 1;
                for (int i = 0; i < worst.items.Count - 1; i++)
                {
                    acc += worst.items[i].Value;
                    split = i + 1;
                    if (acc * 2 >= total) break;
                }
                var rest = new Box();
                rest.items.AddRange(worst.items.GetRange(split, worst.items.Count - split));
                worst.items.RemoveRange(split, worst.items.Count - split);
                boxes.Add(rest);
            }
            foreach (var b in boxes)
            {
                float r = 0, g = 0, bl = 0;
                int n = 0;
                foreach (var kv in b.items)
                {
                    Color32 p = ToColor(kv.Key);
                    r += p.r * kv.Value;
                    g += p.g * kv.Value;
                    bl += p.b * kv.Value;
                    n += kv.Value;
                }
                // Each box becomes its count-weighted mean colour, requantised; black and
                // duplicates are dropped, so fewer than 15 colours may result.
                byte avg = ToRgb332((int)(r / n), (int)(g / n), (int)(bl / n));
                if (avg != 0 && !used.Contains(avg)) used.Add(avg);
            }
        }
        var palette = new byte[16];
        // Slot 0 stays black and any unfilled slots remain 0.
        for (int i = 0; i < used.Count && i < 15; i++) palette[i + 1] = used[i];
        return palette;
    }

    /// <summary>4x4 ordered-dither matrix.</summary>
    private static readonly int[] Bayer4 = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

    /// <summary>RGB image of the seen page for the status panel.</summary>
    public static Texture2D Preview(byte[] seen, byte[] palette, bool horz, int scale)
    {
        int w = Width(horz), h = Height(horz);
        // Point filtering keeps the scaled pixels as hard-edged squares.
        var tex = new Texture2D(w * scale, h * scale, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
        var px = new Color32[w * scale * h * scale];
        var sky = new Color32(0, 0, 0, 255);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Masking the index with 15 keeps the palette lookup within 16 entries.
                Color32 col = InCorner(x, y, w, h) ? sky : ToColor(palette[seen[y * w + x] & 15]);
                for (int sy = 0; sy < scale; sy++)
                    for (int sx = 0; sx < scale; sx++)
                        px[((h - 1 - y) * scale + (scale - 1 - sy)) * w * scale + x * scale + sx] = col;
            }
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    /// <summary>True on a block's rounded outer corner.</summary>
    private static bool InCorner(int x, int y, int w, int h)
    {
        // cx and cy run 1..4 inside the four-pixel border bands; pixels farther than radius 4 from
        // the corner's centre are cut. For example, (0,0) gives 32 > 16 and is cut, while (2,1)
        // gives 13 and is kept.
        int cx = x < 4 ? 4 - x : x >= w - 4 ? x - (w - 5) : 0;
        int cy = y < 4 ? 4 - y : y >= h - 4 ? y - (h - 5) : 0;
        return cx > 0 && cy > 0 && cx * cx + cy * cy > 16;
    }
}
