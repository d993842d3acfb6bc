/*
 * Round-trips data through PackLZ at several window sizes, and checks its header, its sector
 * padding and that bad streams give null.
 */
using System;
using System.Linq;
using Xunit;

namespace AppTests
{
    public class PackLZTests
    {
        static byte[] Sample()
        {
            // Runs of a short repeating pattern between stretches of noise.
            var data = new byte[100000];
            var rng = new Random(1);
            // Where i % 251 is below 120, the byte follows (i / 7) % 13, which repeats every 91
            // bytes; elsewhere it is seeded noise, so the sample is the same on every run.
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(i % 251 < 120 ? (i / 7) % 13 : rng.Next(256));
            return data;
        }

        [Fact]
        public void CompressedStreamUnpacksToTheInputAndPadsToSectors()
        {
            var data = Sample();
            var packed = PackLZ.Compress(data, 16);
            Assert.True(packed.Length < data.Length * 6 / 10);
            // The stream starts with BZ, byte 1 and the window argument, 16.
            Assert.Equal(new byte[] { (byte)'B', (byte)'Z', 1, 16 }, packed.Take(4));
            Assert.Equal(data, PackLZ.Decompress(packed));

            // The data is padded with 0xFF up to the sector size; that is one sector here, since
            // the packed stream is no longer than one.
            var padded = PackLZ.PadToSectors(packed);
            Assert.Equal(PackLZ.SectorSize, padded.Length);
            Assert.All(padded.Skip(packed.Length), b => Assert.Equal(0xFF, b));
            // The padding after the end of the stream is ignored.
            Assert.Equal(data, PackLZ.Decompress(padded));
            // Empty input stays empty instead of taking a sector.
            Assert.Empty(PackLZ.PadToSectors(new byte[0]));
        }

        [Fact]
        public void SmallWindowKeepsOffsetsInRange()
        {
            var data = Sample();
            // The round trip must hold at window 8, and empty input unpacks to an empty array.
            var packed = PackLZ.Compress(data, 8);
            Assert.Equal(data, PackLZ.Decompress(packed));
            Assert.Empty(PackLZ.Decompress(PackLZ.Compress(new byte[0], 12)));
        }

        [Fact]
        public void LargeWindowKeepsOffsetsInSixteenBits()
        {
            // A block of noise repeated 70000 bytes later, farther than 16 bits reach.
            var noise = new byte[70000];
            // Seed 2 fixes the noise; the 1000 repeated bytes start 70000 bytes after their
            // source, beyond 65535.
            new Random(2).NextBytes(noise);
            var data = noise.Concat(noise.Take(1000)).ToArray();
            Assert.Equal(data, PackLZ.Decompress(PackLZ.Compress(data, 17)));
        }

        [Fact]
        public void BadStreamsGiveNull()
        {
            var packed = PackLZ.Compress(Sample(), 16);
            var badMagic = (byte[])packed.Clone();
            badMagic[0] = (byte)'X';
            Assert.Null(PackLZ.Decompress(badMagic));
            // A stream cut to half its length also gives null.
            Assert.Null(PackLZ.Decompress(packed.Take(packed.Length / 2).ToArray()));
            // A window smaller than the one used to pack makes the far offsets invalid.
            var smallWindow = (byte[])packed.Clone();
            smallWindow[3] = 4;
            Assert.Null(PackLZ.Decompress(smallWindow));
        }
    }
}
