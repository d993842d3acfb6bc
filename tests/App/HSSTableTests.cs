/*
 * Parses 256-byte high-score records into an HSSTable and checks the scores XML it produces, with
 * and without the test flag.
 */
using System.Xml;
using Xunit;

public class HSSTableTests
{
    /// <summary>
    /// A zero-filled 256-byte record that starts with the given bytes.
    /// </summary>
    static byte[] Record(params byte[] head)
    {
        byte[] r = new byte[256];
        head.CopyTo(r, 0);
        return r;
    }

    [Fact]
    public void RecordsBecomeScoresAndErasedOnesAreSkipped()
    {
        HSSTable t = new HSSTable();
        // The score bytes are read little-endian: 0x3039 = 12345.
        t.ParseRecord(Record(7, (byte)'A', (byte)'B', (byte)'C', 0x39, 0x30, 0, 0));
        // Game byte 0xFF marks an erased record, so no score element appears despite the nonzero
        // score.
        t.ParseRecord(Record(0xFF, (byte)'X', (byte)'Y', (byte)'Z', 1, 0, 0, 0));
        XmlDocument x = t.GetScoresXml(false);
        Assert.Equal("<scores><score game=\"7\" initials=\"ABC\" value=\"12345\" /></scores>", x.OuterXml);
    }

    [Fact]
    public void ResetClearsAndTestTableIsMarked()
    {
        HSSTable t = new HSSTable();
        t.ParseRecord(Record(7, (byte)'A', (byte)'B', (byte)'C', 1, 0, 0, 0));
        t.ResetScores();
        // After the reset the table is empty, and passing true adds the test attribute.
        Assert.Equal("<scores test=\"1\" />", t.GetScoresXml(true).OuterXml);
    }
}
