/*
 * Checks GrxCodec's picture pipeline. Convert on a generated 288×112 image must give a block of
 * BlockSize bytes, a crop fraction, a palette and a per-pixel index map (seen) that Decode
 * reproduces exactly. Encode and Decode must also invert each other in both orientations.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace AppTests
{
    public class GrxCodecTests
    {
        [Fact]
        public void ConvertCropsQuantisesAndPacksAPicture()
        {
            // 288×112, bottom-up: left half pure red, right half a blue ramp.
            int w = 288, h = 112;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = x < 144 ? new Color32(255, 0, 0, 255) : new Color32(0, 0, (byte)(y * 2), 255);

            var res = GrxCodec.Convert(px, w, h, false, new GrxCodec.Options());
            Assert.Equal(GrxCodec.BlockSize, res.block.Length);
            // Half of the width is cut: 288 columns cropped to 144.
            Assert.Equal(0.5f, res.cutFraction);
            Assert.Equal(0, res.palette[0]);
            // The centred crop keeps source columns 72..215, so the output's left half is red.
            Assert.Equal(0x07, res.palette[res.seen[0]]);
            byte right = res.palette[res.seen[143]];
            Assert.True(right != 0 && (right & 0x3F) == 0, "right half should be pure blue");
            Assert.Equal(res.seen, GrxCodec.Decode(res.block, false, out var palette));
            Assert.Equal(res.palette, palette);
        }

        [Fact]
        public void EncodeAndDecodeAreInverseInBothOrientations()
        {
            // i * 7 % 16 uses all 16 palette indices across the 144×112 pixels.
            var seen = Enumerable.Range(0, 144 * 112).Select(i => (byte)(i * 7 % 16)).ToArray();
            var pal = Enumerable.Range(0, 16).Select(i => (byte)(i * 13)).ToArray();
            var flat = GrxCodec.Encode(seen, pal, false);
            var turned = GrxCodec.Encode(seen, pal, true);
            // The orientations must lay the same pixels out differently.
            Assert.NotEqual(flat, turned);
            foreach (var (block, horz) in new[] { (flat, false), (turned, true) })
            {
                Assert.Equal(seen, GrxCodec.Decode(block, horz, out var back));
                Assert.Equal(pal, back);
            }
        }
    }
}
