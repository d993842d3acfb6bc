/*
 * Matches folders of files against a small XML manifest with RomSetMatch, and checks each game's
 * result: which entries each file fills, what is missing, and whether the folder's own name chose
 * the game.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Xunit;

public class RomSetMatchTests
{
    /// <summary>
    /// A rom name may join two names with |, the =fill entry is a filler, and game 2 sits in
    /// directory jr.
    /// </summary>
    static readonly XmlDocument Manifest = Load(
        "<manifest><game id='1' zip='comet.zip'><rom name='c.1|c1.bin' crc='0000000a'/><rom name='c.2' crc='0000000b'/>" +
        "<rom name='=fill' crc='ffffffff'/></game>" +
        "<game id='2' zip='cometjr.zip' dir='jr'><rom name='j.1' crc='0000000c'/></game></manifest>");

    static XmlDocument Load(string xml) { XmlDocument d = new XmlDocument(); d.LoadXml(xml); return d; }

    // Each path's CRC-32 is given by the test, keyed by the path.
    static List<RomSetMatch.Result> Match(string dir, Dictionary<string, uint> files)
    {
        // Each file maps to "/r/" + its path, and the CRC callback strips those three characters
        // to look the CRC up in files.
        return RomSetMatch.Match(Manifest, dir, files.ToDictionary(f => f.Key, f => "/r/" + f.Key),
            p => files[p.Substring(3)]).ToList();
    }

    [Fact]
    public void OwnSetMatchesByNameAndCrcAndMapsTheFiller()
    {
        // c1.bin matches the second |-joined name with CRC 10 (0x0a), and the filler maps to
        // "=fill" under the key without =.
        RomSetMatch.Result r = Match("comet", new Dictionary<string, uint> { { "c1.bin", 10 }, { "c.2", 11 } }).Single();
        Assert.True(r.complete && r.named);
        Assert.Equal("/r/c1.bin", r.files["c1.bin"]);
        Assert.Equal("=fill", r.files["fill"]);
    }

    [Fact]
    public void WrongCrcIsMissingAndARenamedFileIsFoundByCrc()
    {
        // c.1 has the right name but CRC 99, so its entry is empty and listed as missing; "other"
        // has CRC 11 and fills c.2.
        RomSetMatch.Result r = Match("comet", new Dictionary<string, uint> { { "c.1", 99 }, { "other", 11 } }).Single();
        Assert.False(r.complete);
        Assert.Equal("", r.files["c.1|c1.bin"]);
        Assert.Equal(new[] { "c.1|c1.bin" }, r.missing);
        Assert.Equal("/r/other", r.files["c.2"]);
    }

    [Fact]
    public void MergedSetIsFoundInItsDirOfAnotherSet()
    {
        // Folder comet holds jr/j.1 with CRC 12, which completes game 2 through its dir rather
        // than its name.
        RomSetMatch.Result r = Match("comet", new Dictionary<string, uint> { { "jr/j.1", 12 } }).Single(m => m.complete);
        Assert.Equal("2", r.game.Attributes["id"].Value);
        Assert.False(r.named);
    }

    [Fact]
    public void ForeignFolderWithoutDirMatchesNothing()
    {
        // misc names no game and the files carry no dir, so no result comes back.
        Assert.Empty(Match("misc", new Dictionary<string, uint> { { "c.1", 10 }, { "c.2", 11 } }));
    }

    [Fact]
    public void Crc32IsTheZipOne()
    {
        // 0xCBF43926 is the standard CRC-32 check value for "123456789".
        Assert.Equal(0xCBF43926u, RomSetMatch.Crc32(System.Text.Encoding.ASCII.GetBytes("123456789")));
    }
}
