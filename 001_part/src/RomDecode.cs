using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

/// <summary>
/// Appends the roms of a game, one after the other, to its bundle, and keeps the filler
/// bookkeeping. A filler rom ("=name" in the manifest) is not in the game's zip: it is the file
/// name.bin downloaded into the data folder, or, for a zeropad name, zeros made here.
/// </summary>
public static class RomDecode
{
    /// <summary>
    /// Rom names whose data needs a decode before it goes into a bundle. The callers leave the
    /// decode open, so the plainest rule holds: none does, and every rom is copied as it is.
    /// </summary>
    public static string[] DecodedNames = new string[0];

    /// <summary>Expected CRC-32 (the manifest rom crc, hex) of each downloaded filler, by name.</summary>
    public static Dictionary<string, string> fillerCrcs = new Dictionary<string, string>();

    /// <summary>
    /// Fillers made here instead of downloaded: name to the size the bundle is padded up to with
    /// zeros (9999: the first 64 KB block).
    /// </summary>
    public static Dictionary<string, long> zeropad = new Dictionary<string, long>() { { "9999", 65536L } };

    /// <summary>
    /// True when the filler file exists and its CRC-32 is the one the manifest gives; a filler
    /// without a crc in the manifest only needs to exist.
    /// </summary>
    public static bool IsFillerValid(string path, string basename)
    {
        if (!File.Exists(path)) return false;
        string crc;
        if (!fillerCrcs.TryGetValue(basename, out crc)) return true;
        return RomSetMatch.Crc32(File.ReadAllBytes(path)) == uint.Parse(crc, NumberStyles.HexNumber);
    }

    /// <summary>
    /// Starts a new bundle. Plain copying keeps no state from one rom to the next, so there is
    /// nothing to clear.
    /// </summary>
    public static void Reset()
    {
    }

    /// <summary>
    /// Appends one rom to the bundle at targetPath. source is the rom's file, or "=name" for a
    /// filler. romName is the rom's name, or empty where the caller has none to give.
    /// </summary>
    public static void Decode(string source, string targetPath, string romName, string gameName)
    {
        byte[] data;
        long size;
        if (source.StartsWith("=") && zeropad.TryGetValue(source.Substring(1), out size))
        {
            data = new byte[Math.Max(0L, size - new FileInfo(targetPath).Length)];
        }
        else if (source.StartsWith("="))
        {
            data = File.ReadAllBytes(Path.Combine(Application.persistentDataPath, source.Substring(1) + ".bin"));
        }
        else
        {
            data = File.ReadAllBytes(source);
        }
        using (FileStream f = new FileStream(targetPath, FileMode.Append)) f.Write(data, 0, data.Length);
    }
}
