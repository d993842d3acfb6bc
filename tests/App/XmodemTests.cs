/*
 * Checks the Xmodem code built into the board assembly, reached through the board alias: frames
 * sent per mode, received frames acknowledged or refused, and the end of a transfer. Its state
 * lives in statics, so each test sets packet_number or state before acting.
 */
extern alias board;
using System.Collections.Generic;
using Xunit;
using X = board::Xmodem;

namespace Tests.App
{
    // The project's Xmodem.cs as the board stand-in compiles it; its statics are shared with a
    // board run in-process, hence the collection.
    [Collection("board")]
    public class XmodemTests
    {
        /// <summary>
        /// Records every byte or array sent, copying arrays so that later changes to the source
        /// leave the record as it was.
        /// </summary>
        class Link : board::IComInterface
        {
            public List<byte[]> sent = new List<byte[]>();
            public void SendByte(byte b) { sent.Add(new byte[] { b }); }
            public void SendData(byte[] data) { sent.Add((byte[])data.Clone()); }
        }

        static byte[] Payload(int n)
        {
            byte[] p = new byte[n];
            for (int i = 0; i < n; i++) p[i] = (byte)i;
            return p;
        }

        /// <summary>
        /// One mode-1 frame of the first 128 payload bytes, with the block number for packetNumber.
        /// </summary>
        static byte[] Frame(int packetNumber)
        {
            Link l = new Link();
            X.packet_number = packetNumber;
            X.Send(l, Payload(128), 1, 1);
            return l.sent[0];
        }

        /// <summary>
        /// The mode becomes the header byte, and the block number is packet_number / step + 1:
        /// 8/1+1 = 9, 8/2+1 = 5, 8/4+1 = 3.
        /// </summary>
        [Theory]
        [InlineData(1, 1, 0x01, 9, 0xE80A)]
        [InlineData(2, 2, 0x02, 5, 0x7E55)]
        [InlineData(3, 4, 0x03, 3, 0x40DA)]
        public void SendFramesHeaderBlockPayloadAndCrcPerMode(byte mode, int step, byte header, byte blk, int crc)
        {
            Link link = new Link();
            X.packet_number = 8; // 8 blocks of 128 bytes acknowledged so far
            X.Send(link, Payload(532), mode, step);

            byte[] f = Assert.Single(link.sent);
            // The header, the block number and its complement, 255 - blk.
            Assert.Equal(new byte[] { header, blk, (byte)(255 - blk) }, f[..3]);
            // The data is the first 128 × step bytes of the array passed in, followed by a
            // big-endian CRC.
            Assert.Equal(Payload(128 * step), f[3..^2]);
            Assert.Equal(crc, f[^2] << 8 | f[^1]);
        }

        [Fact]
        public void ReceiveFillsPageHalvesAndSkipsARepeat()
        {
            Link link = new Link();
            // Frames for counters 0 and 1 are built before the counter is reset to 0.
            byte[] first = Frame(0), second = Frame(1);
            X.packet_number = 0;

            X.Receive(link, first);
            Assert.Equal(0, X.packet);
            Assert.Equal(0, X.bank);
            // The same frame again is acknowledged, and bank moves to 1.
            X.Receive(link, first);
            Assert.Equal(1, X.bank);
            X.Receive(link, second);

            Assert.Equal(new[] { X.ACK, X.ACK, X.ACK }, link.sent.ConvertAll(s => s[0]));
            Assert.Equal(2, X.packet_number);
            Assert.Equal(1, X.packet);
            Assert.Equal(0, X.bank);
            // The second half of page holds the last frame's 128 bytes.
            Assert.Equal(Payload(128), X.page[128..]);
        }

        [Fact]
        public void ReceiveNaksABadCrc()
        {
            Link link = new Link();
            byte[] frame = Frame(0);
            // Byte 132 is the CRC's low byte in the 133-byte frame (3 header, 128 data, 2 CRC).
            frame[132] ^= 1;
            X.packet_number = 0;

            X.Receive(link, frame);

            Assert.Equal(X.NAK, Assert.Single(link.sent)[0]);
            // After the NAK, the counter stays where it was.
            Assert.Equal(0, X.packet_number);
            Assert.Equal(1, X.bank);
        }

        [Fact]
        public void EotIsAcknowledgedAndCompletes()
        {
            Link link = new Link();
            // State starts at 1; the end-of-transmission byte followed by a carriage return is
            // acknowledged and moves it to 2.
            X.state = 1;

            X.Receive(link, new byte[] { X.EOTRCV, 0x0D });

            Assert.Equal(X.ACK, Assert.Single(link.sent)[0]);
            Assert.Equal(2, X.state);
        }
    }
}
