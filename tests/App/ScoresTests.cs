using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>High scores and profile from the app's start (Main), with the board stand-in on loopback.</summary>
[Collection("scene")]
public class ScoresTests : App
{
    // A high-score record as HSSTable reads it: game id, initials, score (little-endian).
    static byte[] Record(byte game, string initials, uint score)
    {
        byte[] r = new byte[8];
        r[0] = game;
        Encoding.ASCII.GetBytes(initials).CopyTo(r, 1);
        BitConverter.GetBytes(score).CopyTo(r, 4);
        return r;
    }

    // The app started on a board whose high-score area (sector 48) holds these records, the rest erased; or on
    // no board (null). No update server: the scores need none, so games show by id.
    BKManager Start(byte[][] records)
    {
        if (records != null)
        {
            byte[] flash = new byte[49 * S];
            Array.Fill(flash, (byte)0xFF);
            for (int i = 0; i < records.Length; i++) records[i].CopyTo(flash, 48 * S + i * 256);
            Board(flash);
        }
        Start("http://127.0.0.1:1/");
        Do("wait 0.1");
        return Get<BKManager>("BKManager");
    }

    void Connect()
    {
        Do("call BKManager.Connect\ncall BKManager.PairDevice OKButton");
        Until(() => Get<BiosManager>("BiosManager").isBiosReady, Clock);
    }

    void ReadScores(BKManager bk)
    {
        Do("call BiosManager.DoHSSRequest");
        Until(() => bk.uploader.activeSelf);
    }

    static APIManager Api(BKManager bk) { return bk.apiManager.GetComponent<APIManager>(); }

    static string List(BKManager bk) { return bk.scoresInterface.GetComponent<ScoresInterface>().scoresText.GetComponent<TMPro.TMP_Text>().text; }

    [Fact]
    public void ReadingTheBoardsScoresShowsThemInTheUploader()
    {
        BKManager bk = Start(new[] { Record(10, "ABC", 12345), Record(99, "QQQ", 7) });
        Connect();
        ReadScores(bk);
        Assert.Equal("<scores><score game=\"10\" initials=\"ABC\" value=\"12345\" /><score game=\"99\" initials=\"QQQ\" value=\"7\" /></scores>",
            Api(bk).XmlScores.OuterXml);
        Assert.True(GameObject.Find("ScoresView") == null);
        Assert.True(bk.scoresInterface.transform.IsChildOf(bk.uploader.transform));
        Assert.Equal("10  ABC  12345\n99  QQQ  7", List(bk));

        // A cleared record (zero score) and erased ones (game 0xFF) hold no scores.
        bk = Start(new[] { new byte[8] });
        Connect();
        ReadScores(bk);
        Assert.Equal("<scores />", Api(bk).XmlScores.OuterXml);
        Assert.Equal("No high scores.", List(bk));
    }

    [Fact]
    public void TestScoresShowsTheCurrentTableInTheUploader()
    {
        BKManager bk = Start(null);
        Api(bk).hssTable.ParseRecord(Record(13, "XYZ", 900));
        Do("call BKManager.testScores");
        Assert.Equal("<scores test=\"1\"><score game=\"13\" initials=\"XYZ\" value=\"900\" /></scores>", Api(bk).XmlScores.OuterXml);
        Assert.False(bk.menu.activeSelf);
        Assert.True(bk.uploader.activeSelf);
        Assert.Equal("13  XYZ  900", List(bk));
    }

    [Fact]
    public void AtStartTheScoresListIsEmptyAndGameSyncWaitsForTheBoard()
    {
        BKManager bk = Start(new byte[0][]);
        Assert.Equal("No high scores.", List(bk));
        ProfileInterface profile = bk.profileInterface.GetComponent<ProfileInterface>();
        Button sync = profile.syncButton.GetComponent<Button>();
        Assert.False(sync.interactable);

        Connect();
        Do("call " + profile.name + ".OnEnable");
        Assert.True(sync.interactable);
    }

    [Fact]
    public void AKitAddedAgainAfterARestartIsKeptOnce()
    {
        Start(null);
        Do("call ConfigManager.SetNickname BK-1200");
        BKManager bk = Start(null);
        Do("call ConfigManager.SetNickname BK-1200");
        Assert.Equal(new[] { "BK1200" }, bk.configManager.GetComponent<ConfigManager>().GetBitkits());
    }
}
