using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

/// <summary>
/// The game manifest and the high scores read from the board.
/// </summary>
/// <remarks>
/// A high-score record is one 256-byte page of the board's score area; its format is the
/// plainest one: byte 0 is the game id, bytes 1-3 the player's initials (ASCII) and bytes 4-7 the
/// score (unsigned, little-endian); the rest of the page is unused. An erased page, with 0xFF as
/// its game id, or a cleared one, with a zero score, holds no score.
/// </remarks>
public class HSSTable
{
    public XmlDocument manifest = new XmlDocument();
    public bool isManifestValid;

    private class Score
    {
        public int game;
        public string initials;
        public uint value;
    }

    private List<Score> scores = new List<Score>();

    public XmlNode GetGameByID(int id)
    {
        return GetGameByID(id.ToString());
    }

    public XmlNode GetGameByID(string id)
    {
        return manifest.SelectSingleNode("//manifest/game[@id=\"" + id + "\"]");
    }

    public void ResetScores()
    {
        scores.Clear();
    }

    public void ParseRecord(byte[] record)
    {
        uint value = BitConverter.ToUInt32(new byte[] { record[4], record[5], record[6], record[7] }, 0);
        if (record[0] == 0xFF || value == 0) return;
        scores.Add(new Score
        {
            game = record[0],
            initials = Encoding.ASCII.GetString(record, 1, 3),
            value = value
        });
    }

    /// <summary>
    /// The scores as &lt;scores&gt; with one &lt;score game initials value&gt; per record. A test
    /// table (the debug button's) is marked test="1".
    /// </summary>
    public XmlDocument GetScoresXml(bool test)
    {
        XmlDocument doc = new XmlDocument();
        XmlElement root = doc.CreateElement("scores");
        if (test) root.SetAttribute("test", "1");
        doc.AppendChild(root);
        foreach (Score s in scores)
        {
            XmlElement e = doc.CreateElement("score");
            e.SetAttribute("game", s.game.ToString());
            e.SetAttribute("initials", s.initials);
            e.SetAttribute("value", s.value.ToString());
            root.AppendChild(e);
        }
        return doc;
    }
}
