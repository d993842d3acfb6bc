using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

/// <summary>
/// Matches the files of an extracted ZIP against the manifest games.
/// </summary>
/// <remarks>
/// A game is looked for at the top of its own set (the folder named like its zip) and, when it has
/// a dir attribute, in that subfolder of any set (a merged set). A rom is found by one of its "|"
/// names when the file's CRC-32 is the rom's crc (or the rom has none), otherwise by a file of the
/// same place whose CRC-32 is the rom's crc. Filler roms ("=name") are not in the zip: they map to
/// "=name", which RomDecode reads from the downloaded filler.
/// </remarks>
public static class RomSetMatch
{
    public class Result
    {
        public XmlNode game;
        /// <summary>Every rom found.</summary>
        public bool complete;
        /// <summary>The folder is the game's own set, not a merged set holding it.</summary>
        public bool named;
        /// <summary>Rom name to file path; a missing rom maps its whole "|" name to "".</summary>
        public Hashtable files = new Hashtable();
        public List<string> missing = new List<string>();
    }

    /// <summary>
    /// The games found in the folder dirname, whose files are entries (relative name, "sub/file"
    /// one folder deep, to full path): every game with a rom found, and the game whose own set it
    /// is even when nothing of it is found.
    /// </summary>
    public static IEnumerable<Result> Match(XmlDocument manifest, string dirname, Dictionary<string, string> entries, Func<string, uint> crcOfPath)
    {
        Dictionary<string, uint> crcs = new Dictionary<string, uint>();
        Func<string, uint> crcOf = path =>
        {
            uint c;
            if (!crcs.TryGetValue(path, out c)) crcs[path] = c = crcOfPath(path);
            return c;
        };

        foreach (XmlNode game in manifest.SelectNodes("//manifest/game"))
        {
            Result r = new Result { game = game };
            r.named = game.Attributes["zip"] != null && game.Attributes["zip"].Value.Split('.')[0] == dirname;
            string dir = game.Attributes["dir"] != null ? game.Attributes["dir"].Value + "/" : null;
            if (!r.named && dir == null) continue;
            string prefix = r.named ? string.Empty : dir;

            int found = 0;
            foreach (XmlNode rom in game.SelectNodes("rom"))
            {
                string names = rom.Attributes["name"].Value;
                if (names.StartsWith("="))
                {
                    r.files[names.Substring(1)] = names;
                    continue;
                }
                uint? crc = rom.Attributes["crc"] != null ? uint.Parse(rom.Attributes["crc"].Value, NumberStyles.HexNumber) : (uint?)null;
                string key = null, path = null;
                foreach (string n in names.Split('|'))
                {
                    if (entries.TryGetValue(prefix + n, out path) && (crc == null || crcOf(path) == crc))
                    {
                        key = n;
                        break;
                    }
                }
                if (key == null && crc != null)
                {
                    foreach (KeyValuePair<string, string> e in entries)
                    {
                        if (e.Key.StartsWith(prefix) && e.Key.IndexOf('/', prefix.Length) < 0 && crcOf(e.Value) == crc)
                        {
                            key = names.Split('|')[0];
                            path = e.Value;
                            break;
                        }
                    }
                }
                if (key != null)
                {
                    r.files[key] = path;
                    found++;
                }
                else
                {
                    r.files[names] = string.Empty;
                    r.missing.Add(names);
                }
            }
            r.complete = found > 0 && r.missing.Count == 0;
            if (r.named || found > 0) yield return r;
        }
    }

    /// <summary>CRC-32 (the zip one: reflected polynomial 0xEDB88320).</summary>
    public static uint Crc32(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        return ~crc;
    }
}
