/*
 * Compresses a byte array into an eight-byte header and a run of sequences, each holding literal
 * bytes and then a back-reference; decodes that format; and pads a stream to whole 64 KiB sectors.
 * Compress scans positions and finds back-references through chains keyed on each position's exact
 * four bytes: head maps that value to its newest position and prev links each position to the one
 * before. Emit writes each sequence and Decompress reads it back, returning null on any malformed
 * input.
 */
using System;
using System.Collections.Generic;

public static class PackLZ
{
    /// <summary>
    /// Header: 'B', 'Z', version 1, window log, then the raw length as little-endian 32 bits.
    /// </summary>
    public const int HeaderSize = 8;
    public const int SectorSize = 0x10000;

    /// <summary>
    /// Match lengths are stored minus MinMatch; no match covers the last LastLiterals bytes or
    /// starts in the last MfLimit; Chain caps candidates tried per search.
    /// </summary>
    private const int MinMatch = 4;
    private const int LastLiterals = 5;
    private const int MfLimit = 12;
    private const int Chain = 64;

    public static byte[] Compress(byte[] data, int windowLog)
    {
        var c = new MatchState
        {
            data = data,
            n = data.Length,
            // Offsets are written in 16 bits, so a larger window is held to 65535.
            maxOff = (1 << Math.Min(windowLog, 16)) - 1
        };
        // For n = 100, matches start before 88 and end by 95; when n < 12 FindMatch finds nothing
        // and all input becomes literals.
        c.matchEnd = c.n - LastLiterals;
        c.matchStart = c.n - MfLimit;
        c.head = new Dictionary<int, int>();
        c.prev = new int[c.n];

        var output = new List<byte>(c.n / 2 + 64);
        output.Add((byte)'B');
        output.Add((byte)'Z');
        output.Add(1);
        output.Add((byte)windowLog);
        output.Add((byte)c.n);
        output.Add((byte)(c.n >> 8));
        output.Add((byte)(c.n >> 16));
        output.Add((byte)(c.n >> 24));

        int pos = 0;
        int anchor = 0;
        while (pos < c.n)
        {
            int bestLen = FindMatch(pos, out int bestOff, ref c);
            if (bestLen == 0)
            {
                // Even unmatched positions are indexed so later searches can reach them.
                InsertHash(pos, ref c);
                pos++;
                continue;
            }
            // Lazy matching: if the next position offers a longer match, emit current
            // byte as a literal and try again there.
            InsertHash(pos, ref c);
            // One-step lazy check; anchor stays put, so the skipped byte joins the next literal
            // run.
            if (pos + 1 < c.n && FindMatch(pos + 1, out _, ref c) > bestLen)
            {
                pos++;
                continue;
            }
            Emit(output, c.data, anchor, pos - anchor, bestLen, bestOff);
            // pos is already indexed; only the positions inside the match are added here.
            for (int i = pos + 1; i < pos + bestLen; i++)
                InsertHash(i, ref c);
            pos += bestLen;
            anchor = pos;
        }
        // The closing sequence holds only the remaining literals, with no offset, which the
        // decoder ends on.
        Emit(output, c.data, anchor, c.n - anchor, 0, 0);
        return output.ToArray();
    }

    public static byte[] Decompress(byte[] stream)
    {
        if (stream.Length < HeaderSize || stream[0] != 'B' || stream[1] != 'Z' || stream[2] != 1)
            return null;
        int maxOff = (1 << Math.Min((int)stream[3], 16)) - 1;
        int rawLen = stream[4] | (stream[5] << 8) | (stream[6] << 16) | (stream[7] << 24);
        var output = new byte[rawLen];
        int op = 0;
        int ip = HeaderSize;
        try
        {
            while (true)
            {
                int token = stream[ip++];
                int ll = token >> 4;
                // A nibble of 15 means extension bytes follow.
                if (ll == 15) ll += ReadLength(stream, ref ip);
                Array.Copy(stream, ip, output, op, ll);
                ip += ll;
                op += ll;
                // The stream ends straight after the literals of the last sequence.
                if (op >= rawLen) break;
                int offset = stream[ip] | (stream[ip + 1] << 8);
                ip += 2;
                int ml = token & 0xF;
                if (ml == 15) ml += ReadLength(stream, ref ip);
                ml += MinMatch;
                if (offset == 0 || offset > maxOff || offset > op || op + ml > rawLen)
                    return null;
                // Copying byte by byte lets a match overlap its own output: offset 1 with ml 6
                // repeats the previous byte six times.
                for (int i = 0; i < ml; i++)
                {
                    output[op] = output[op - offset];
                    op++;
                }
            }
        }
        catch (Exception) { return null; }
        return op == rawLen ? output : null;
    }

    public static byte[] PadToSectors(byte[] stream)
    {
        // Rounds up: 70000 bytes gives 2 sectors, the last 61072 bytes set to 0xFF; an empty
        // stream gives an empty array.
        int sectors = (stream.Length + SectorSize - 1) / SectorSize;
        var padded = new byte[sectors * SectorSize];
        Array.Copy(stream, padded, stream.Length);
        for (int i = stream.Length; i < padded.Length; i++)
            padded[i] = 0xFF;
        return padded;
    }

    private static void Emit(List<byte> output, byte[] data, int start, int ll, int matchLen, int offset)
    {
        // matchLen 30 stores 26: nibble 15, then an extension byte of 11 after the offset.
        int ml = matchLen == 0 ? 0 : matchLen - MinMatch;
        output.Add((byte)((Math.Min(ll, 15) << 4) | Math.Min(ml, 15)));
        if (ll >= 15) WriteLength(output, ll - 15);
        for (int i = 0; i < ll; i++) output.Add(data[start + i]);
        if (matchLen != 0)
        {
            output.Add((byte)offset);
            output.Add((byte)(offset >> 8));
            if (ml >= 15) WriteLength(output, ml - 15);
        }
    }

    private static void WriteLength(List<byte> output, int v)
    {
        // 300 writes 255, 45; exactly 255 writes 255, 0 so ReadLength still finds a terminator.
        while (v >= 255) { output.Add(255); v -= 255; }
        output.Add((byte)v);
    }

    private static int ReadLength(byte[] stream, ref int ip)
    {
        int total = 0;
        int v;
        do { v = stream[ip++]; total += v; } while (v == 255);
        return total;
    }

    private static int Read32(int i, ref MatchState c)
    {
        return c.data[i] | (c.data[i + 1] << 8) | (c.data[i + 2] << 16) | (c.data[i + 3] << 24);
    }

    private static void InsertHash(int i, ref MatchState c)
    {
        // The last three positions lack four bytes and are never indexed.
        if (i + MinMatch > c.n) return;
        int h = Read32(i, ref c);
        c.prev[i] = c.head.TryGetValue(h, out int last) ? last : -1;
        c.head[h] = i;
    }

    private static int FindMatch(int i, out int bestOff, ref MatchState c)
    {
        bestOff = 0;
        // Because matchStart is n - 12, Read32 here stays in bounds.
        if (i >= c.matchStart) return 0;
        // Matches may not run past matchEnd.
        int limit = c.matchEnd - i;
        int best = 0;
        int cand = c.head.TryGetValue(Read32(i, ref c), out int head) ? head : -1;
        for (int chain = 0; cand >= 0 && chain < Chain; chain++)
        {
            int off = i - cand;
            // Candidates only get older along the chain, so once one is out of the window all
            // later ones are.
            if (off > c.maxOff) break;
            int l = 0;
            while (l < limit && c.data[cand + l] == c.data[i + l]) l++;
            // A match reaching the limit cannot be beaten, so the search stops.
            if (l > best) { best = l; bestOff = off; if (l == limit) break; }
            cand = c.prev[cand];
        }
        if (best < MinMatch) { bestOff = 0; return 0; }
        return best;
    }

    /// <summary>
    /// Passed by ref so the scan, index and search share one set of fields.
    /// </summary>
    private struct MatchState
    {
        public byte[] data;
        public int n;
        public int[] prev;
        public Dictionary<int, int> head;
        public int matchStart;
        public int matchEnd;
        public int maxOff;
    }
}
