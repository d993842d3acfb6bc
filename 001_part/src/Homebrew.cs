using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using UnityEngine;

/// <summary>
/// Homebrew game import: matching manifest games against local files,
/// building packs and keeping per-cabinet slot settings.
/// </summary>
public static class Homebrew
{
    /// <summary>Flash sector of the screen picture.</summary>
    public const int ScreenSector = 47;
    public const int TitleLen = 16;
    /// <summary>Characters a title may hold.</summary>
    public const string TitleChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 .-+";

    /// <summary>
    /// Slot ids start at 186, and IsOffered only accepts ids below that.
    /// </summary>
    public static int SlotId(int k) { return 186 + k; }
    /// <summary>
    /// This is the byte offset of slot k's 8 KB picture within a 64 KB span: k = 0 gives 0, k = 1
    /// gives 8192 and k = 3 gives 24576.
    /// </summary>
    public static int ScreenOffset(int k) { return (120 + k) % 8 * 8192; }

    /// <summary>Force a title into what the font carries, uppercase, at most TitleLen characters.</summary>
    public static string CleanTitle(string title)
    {
        StringBuilder s = new StringBuilder();
        string u = (title == null ? string.Empty : title).ToUpperInvariant();
        for (int i = 0; i < u.Length; i++)
        {
            char c = u[i];
            // Characters outside TitleChars are dropped rather than replaced, and appending stops
            // at TitleLen.
            if (TitleChars.IndexOf(c) >= 0 && s.Length < TitleLen) s.Append(c);
        }
        // Trailing spaces are trimmed after the cut, so a title can end up shorter than TitleLen.
        // A null title gives an empty string.
        return s.ToString().TrimEnd();
    }

    /// <summary>True when the game's horz attribute is 1.</summary>
    public static bool IsHorizontal(XmlNode game)
    {
        return game != null && game.Attributes["horz"] != null && game.Attributes["horz"].Value == "1";
    }
    public static int GameId(XmlNode game)
    {
        // An id that does not parse counts as 0.
        int id; int.TryParse(game.Attributes["id"].Value, out id); return id;
    }
    public static string Title(XmlNode game)
    {
        // This falls back to the name attribute when there is no title.
        return game.Attributes["title"] == null ? game.Attributes["name"].Value : game.Attributes["title"].Value;
    }

    /// <summary>True if the game is marked active, none of its rom names is among the decoded names, and its id is below 186.</summary>
    public static bool IsOffered(XmlNode game)
    {
        if (game.Attributes["active"] == null || game.Attributes["active"].Value != "1") return false;
        foreach (XmlNode rom in game.SelectNodes("rom"))
        {
            // A game is withheld if any alternative name of any rom entry appears in the decoded
            // names.
            foreach (string n in rom.Attributes["name"].Value.Split('|'))
                if (Array.IndexOf(RomDecode.DecodedNames, n) >= 0) return false;
        }
        return GameId(game) < 186;
    }

    /// <summary>What turning a base's files into a pack would come to, for the game-state dialog.</summary>
    public class Match
    {
        public XmlNode game;
        public int found, required;
        public List<string> missing = new List<string>();
    }

    /// <summary>
    /// Every offerable game with at least one of its rom entries findable, best first (fewest missing, then most found).
    /// </summary>
    public static List<Match> FindBases(XmlDocument manifest, ICollection<string> files)
    {
        List<Match> all = new List<Match>();
        foreach (XmlNode game in manifest.SelectNodes("//manifest/game"))
        {
            if (!IsOffered(game)) continue;
            Match m = new Match { game = game };
            foreach (XmlNode rom in game.SelectNodes("rom"))
            {
                string names = rom.Attributes["name"].Value;
                // Entries starting with "=" are not files and are not required.
                if (names.StartsWith("=")) continue;
                m.required++;
                bool hit = false;
                foreach (string n in names.Split('|'))
                    if (files.Contains(n)) { hit = true; break; }
                // A missing entry is reported by its first alternative name.
                if (hit) m.found++; else m.missing.Add(names.Split('|')[0]);
            }
            if (m.required > 0 && m.found > 0) all.Add(m);
        }
        // Matches with the fewest missing come first, then those with the most found.
        all.Sort(delegate (Match a, Match b)
        {
            if (a.missing.Count != b.missing.Count) return a.missing.Count.CompareTo(b.missing.Count);
            return b.found.CompareTo(a.found);
        });
        return all;
    }

    /// <summary>
    /// LZ window bits from the game's packlz attribute (8..16), or 0 when
    /// the attribute is absent or out of range.
    /// </summary>
    public static int PackLZWindow(XmlNode game)
    {
        if (game == null || game.Attributes["packlz"] == null) return 0;
        int n;
        return int.TryParse(game.Attributes["packlz"].Value, out n) && n >= 8 && n <= 16 ? n : 0;
    }

    /// <summary>
    /// Build a pack at path from the game's rom entries, in manifest order,
    /// through RomDecode; optionally LZ-packed, then padded with 0xFF to whole
    /// 64 KB blocks.  Returns the block count, or 0 when a file is missing or
    /// the packed data does not decode back.
    /// </summary>
    public static int BuildPack(XmlNode game, Hashtable files, string path)
    {
        // The pack starts as an empty file, and RomDecode is reset, before any entry is decoded
        // into it.
        if (File.Exists(path)) File.Delete(path);
        File.WriteAllBytes(path, new byte[0]);
        RomDecode.Reset();
        foreach (XmlNode rom in game.SelectNodes("rom"))
        {
            string name = rom.Attributes["name"].Value;
            if (name.StartsWith("="))
            {
                if (name.Substring(1) == "9999")
                {
                    // The 9999 entry is applied only while the pack is still under 64 KB.
                    if (new FileInfo(path).Length < 65536L)
                        RomDecode.Decode(name, path, "9999", game.Attributes["name"].Value);
                }
                else RomDecode.Decode(name, path, string.Empty, game.Attributes["name"].Value);
                continue;
            }
            // One per file set: the first of its "|" names that is present wins.
            string picked = null;
            string[] sets = name.Split('|');
            for (int i = 0; i < sets.Length; i++)
            {
                string pick = sets[i];
                if (files.ContainsKey(pick)) { picked = (string)files[pick]; break; }
            }
            // A missing file returns 0 and leaves the partly built pack at path.
            if (picked == null) return 0;
            RomDecode.Decode(picked, path, string.Empty, game.Attributes["name"].Value);
        }
        long len = new FileInfo(path).Length;
        // The pack is rounded up to whole 64 KB blocks, with at least one. For example, 70000
        // bytes gives 2 blocks and 61072 bytes of 0xFF padding.
        int blocks = (int)Math.Max(1L, (len + 65535L) / 65536L);
        int window = PackLZWindow(game);
        if (window > 0)
        {
            byte[] flat = File.ReadAllBytes(path);
            byte[] packed = PackLZ.Compress(flat, window); // pass the window attribute value (8..16), not a byte count
            // The packed form must decode back byte for byte before it replaces the pack. On
            // failure the unpacked file stays at path.
            byte[] check = PackLZ.Decompress(packed);
            if (check == null || !check.AsSpan().SequenceEqual(flat))
            {
                Debug.LogError("PackLZ: homebrew on " + game.Attributes["name"].Value + " does not decode back to its pack");
                return 0;
            }
            byte[] padded = PackLZ.PadToSectors(packed);
            File.WriteAllBytes(path, padded);
            return padded.Length / 65536;
        }
        long blksz = (long)blocks * 65536L;
        long extra = blksz - len;
        if (extra > 0L)
        {
            byte[] pad = new byte[extra];
            for (int n = 0; n < pad.Length; n++) pad[n] = 0xFF;
            using (FileStream f = new FileStream(path, FileMode.Append)) f.Write(pad, 0, pad.Length);
        }
        return blocks;
    }
    /// <summary>Where slot configurations and packs live between runs.</summary>
    public static string Dir
    {
        get
        {
            string dir = Path.Combine(Application.persistentDataPath, "homebrew");
            // The directory is created on every access, so callers can write into it directly.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>File-name key for a cabinet: its id cut to TitleLen characters, or "unknown".</summary>
    private static string DeviceKey(string cex)
    {
        if (string.IsNullOrEmpty(cex)) return "unknown";
        // Ids that share their first TitleLen characters share the same slot and pack files.
        return cex.Length <= Homebrew.TitleLen ? cex : cex.Substring(0, Homebrew.TitleLen);
    }

    /// <summary>Settings of one slot, kept between runs.</summary>
    [Serializable]
    public class LocalSlot
    {
        public int blocks;
        public bool fit, sharp, dither;
        public string title = string.Empty;
        public int baseId = -1;
        public string grx = string.Empty;
        public string image = string.Empty;
        public float panX = .5f, panY = .5f;
    }

    /// <summary>See <see cref="LocalSlot"/>.</summary>
    [Serializable]
    public class LocalCopy
    {
        /// <summary>
        /// There are always four slots, and LoadLocal replaces an array of any other length.
        /// </summary>
        public LocalSlot[] slots = new LocalSlot[4];
    }

    /// <summary>The slot settings saved for a cabinet, with every slot filled in.</summary>
    public static LocalCopy LoadLocal(string cex)
    {
        LocalCopy copy = null;
        string file = Path.Combine(Dir, "slots_" + DeviceKey(cex) + ".json");
        try { if (File.Exists(file)) copy = JsonUtility.FromJson<LocalCopy>(File.ReadAllText(file)); }
        catch (Exception e) { Debug.Log("Homebrew: local copy unreadable: " + e.Message); }
        // An unreadable file, or one without exactly four slots, is replaced by defaults.
        if (copy == null || copy.slots == null || copy.slots.Length != 4) copy = new LocalCopy();
        // Null entries are filled, so callers can use slots 0..3 without null checks.
        for (int k = 0; k < copy.slots.Length; k++) if (copy.slots[k] == null) copy.slots[k] = new LocalSlot();
        return copy;
    }

    public static void SaveLocal(string cex, LocalCopy copy)
    {
        // This overwrites the cabinet's whole file.
        File.WriteAllText(Path.Combine(Dir, "slots_" + DeviceKey(cex) + ".json"), JsonUtility.ToJson(copy, true));
    }

    public static string PackPath(string cex, int k)
    {
        return Path.Combine(Dir, "pack_" + DeviceKey(cex) + "_" + k + ".bin");
    }

}
