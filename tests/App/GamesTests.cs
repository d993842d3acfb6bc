extern alias board;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The games page from the app's start, with the board stand-in on loopback, the server replacement and ROM ZIPs made
// here to match its manifest (each rom file holds its first name in ASCII).
[Collection("scene")]
public class GamesTests : IDisposable
{
    const int S = 0x10000;
    const string G = "call GameInterface.", Row = "InstalledList/Viewport/ItemsButtons/#", Avail = "RomsPanel/Panel/AvailableList/Viewport/ItemsButtons/#";
    static readonly string Root = FindRoot();
    readonly string dir = Directory.CreateTempSubdirectory("games").FullName;
    readonly string flash, data, zips;
    board::Board.BoardServer boardServer;
    HttpListener http;
    string server;
    static readonly StringWriter log = new StringWriter();
    readonly TextWriter console = Console.Out;

    public GamesTests()
    {
        Console.SetOut(log);
        flash = Path.Combine(dir, "flash.bin");
        data = Directory.CreateDirectory(Path.Combine(dir, "data")).FullName;
        zips = Directory.CreateDirectory(Path.Combine(dir, "zips")).FullName;
        server = Serve(Path.Combine(Root, "stubs/server"));
        Zip("orbit.zip", "orbit.rom");
        Zip("solo/comet.zip", "comet1.bin=comet.1a", "comet.2a");
        Zip("comet.zip", "comet.1a", "comet.2a", "cometjr/cometjr.1a=cometjr.1a", "cometjr/cometjr.2a=cometjr.2a");
        Zip("drift.zip", "drift.a");
        Zip("inner/drift.zip", "drift.a", "drift.b");
        using (ZipArchive a = ZipFile.Open(Z("pack.zip"), ZipArchiveMode.Create)) a.CreateEntryFromFile(Z("inner/drift.zip"), "drift.zip");
        Zip("junk.zip", "readme.txt=nothing");
    }

    public void Dispose()
    {
        Player.Reset();
        boardServer?.Stop();
        http.Stop();
        Console.SetOut(console);
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    [Fact]
    public void FillersAreFetchedAtStartWhenMissingOrInvalidAndKept()
    {
        string fill = Path.Combine(data, "fill.bin");
        Start();
        Until(() => File.Exists(fill));
        Assert.Equal(0xb83afff4u, RomSetMatch.Crc32(File.ReadAllBytes(fill)));
        Assert.Contains("Preparing game database", Text("ProgressPanel/Title"));

        Start();                                   // valid: kept, no download dialog
        Assert.Equal("", Text("ProgressPanel/Title"));
        File.WriteAllBytes(fill, new byte[] { 1 });
        Start();                                   // invalid: fetched again
        Until(() => new FileInfo(fill).Length == 1024);

        File.Delete(fill);
        string bare = Path.Combine(dir, "bare/bkm/updates/K9");
        Directory.CreateDirectory(bare);
        File.Copy(Path.Combine(Root, "stubs/server/bkm/updates/K9/manifest.xml"), Path.Combine(bare, "manifest.xml"));
        server = Serve(Path.Combine(dir, "bare"));
        Assert.Contains("Download failed: fill.bin (404", Start());
        Assert.False(File.Exists(fill));
    }

    [Fact]
    public void InstalledGamesAndFreeSpaceAndRefresh()
    {
        Board(102, 10, 13);
        Start();
        Connect();
        Assert.Equal("(2)", Text("InstalledText"));
        Assert.Equal(new[] { "COMET", "ORBIT" }, Rows("InstalledList"));
        Assert.Equal("50% FREE", Text("FreeText"));
        GameInterface gi = GameObject.Find("GameInterface").GetComponent<GameInterface>();
        Assert.Equal(new[] { gi.segmentYellow, gi.segmentYellow, gi.segmentOff, gi.segmentOff },
            GameObject.Find("FreeBar").GetComponentsInChildren<Image>(true).Select(i => i.color));

        Do("call " + Row + "0/Toggle.isOn 0");
        Assert.Equal("01", Segment("SegmentRemove"));
        string shown = Do(G + "Refresh", "wait 0.5");
        Assert.Contains("CMD: get-fat", shown);
        Assert.Contains("CMD: free", shown);
        Assert.Equal("00", Segment("SegmentRemove"));
        Assert.Equal(new[] { "COMET", "ORBIT" }, Rows("InstalledList"));
    }

    [Fact]
    public void AddGamesFromZipFiles()
    {
        Board(204);
        Start();
        Connect();
        Do(AddZip("orbit.zip"));
        Assert.Equal(new[] { "ORBIT" }, Rows("InstalledList"));          // one complete set: added at once

        Do(AddZip("comet.zip drift.zip"));
        Assert.Equal(new[] { "COMET", "COMET JR", "DRIFT" }, Rows("RomsPanel/Panel/AvailableList"));
        Do(G + "ToggleAvailableGames 0");
        Assert.DoesNotContain("[x]", Shown("AvailableList"));
        // An unavailable row cannot be added.
        Do(G + "ToggleAvailableGames 1", G + "ShowUnavailableDetails " + Avail + "2");
        Assert.Equal(new[] { "drift.b is missing (drift.zip)" }, Rows("RomInfoList"));
        Assert.Equal(1f, GameObject.Find("RomInfoList").GetComponent<ScrollRect>().verticalNormalizedPosition);
        Do(G + "CloseDialog RomInfoPanel", G + "AddGames");
        Assert.Equal(new[] { "ORBIT", "COMET", "COMET JR" }, Rows("InstalledList"));

        Do(AddZip("drift.zip"));       // one incomplete set: its missing files
        Assert.Equal(new[] { "drift.b is missing (drift.zip)" }, Rows("RomInfoList"));
        Do(G + "CloseDialog RomInfoPanel", AddZip("pack.zip"));
        Assert.Equal(new[] { "ORBIT", "COMET", "COMET JR", "DRIFT" }, Rows("InstalledList"));
        Do(AddZip("orbit.zip"));
        Assert.Equal("Game(s) have already been added/installed", Text("GamesInfoPanel/Message"));
        Do(G + "CloseDialog GamesInfoPanel", AddZip("junk.zip"));
        Assert.Equal("No matching romset(s) found.", Text("GamesInfoPanel/Message"));
        Assert.Equal("04", Segment("SegmentAdd"));
    }

    [Fact]
    public void MarkRemovalsAndOrderAdditions()
    {
        Board(200, 10, 13);
        Start();
        Connect();
        Do(AddZip("pack.zip"), AddZip("comet.zip"));
        Assert.Equal(new[] { "COMET", "ORBIT", "DRIFT", "COMET JR" }, Rows("InstalledList"));
        Assert.Equal("02", Segment("SegmentAdd"));

        Do("call " + Row + "1/Toggle.isOn 0");
        Assert.Equal("01", Segment("SegmentRemove"));
        Do(G + "ToggleInstalledGames 0");
        Assert.Equal("02", Segment("SegmentRemove"));
        Do(G + "ToggleInstalledGames 1", G + "ToggleOption " + Row + "1");
        Assert.Equal("01", Segment("SegmentRemove"));

        Do(G + "ToggleOption " + Row + "2", G + "SortDownOption " + Row + "2");
        Assert.Equal(new[] { "COMET", "ORBIT", "COMET JR", "DRIFT" }, Rows("InstalledList"));
        Do(G + "SortUpOption " + Row + "3", G + "RemoveOption " + Row + "3");
        Assert.Equal(new[] { "COMET", "ORBIT", "DRIFT" }, Rows("InstalledList"));
        Assert.Equal("01", Segment("SegmentAdd"));
    }

    [Fact]
    public void SyncBundlesChecksSpaceFormatsUploadsAndTheBoardHoldsTheGames()
    {
        Board(1, 13);
        Start();
        Connect();
        Do(AddZip("solo/comet.zip"), AddZip("pack.zip"));
        Do(G + "SyncGames", "wait 0.3");                      // two to add, one free
        Assert.Contains("isHidden", Shown("ProgressPanel"));
        Assert.DoesNotContain("isHidden", Shown("SpaceErrorPanel"));

        int from = log.GetStringBuilder().Length;
        Do(G + "CloseDialog SpaceErrorPanel", "call " + Row + "0/Toggle.isOn 0", G + "SyncGames");
        Slider bar = GameObject.Find("ProgressBar_Games").GetComponent<Slider>();
        float removed = -1;
        for (int i = 0; i < 20000 && !Text("GamesInfoPanel/Message").Contains("synced"); i++)
        {
            Player.Frame();                                                 // as fast as the link goes
            Thread.Sleep(1);
            if (Text("ProgressPanel/Message") == "Removing games...") removed = Math.Max(removed, bar.value);
        }
        Assert.Equal("Game list has been synced!", Text("GamesInfoPanel/Message"));
        Assert.Equal(1f, removed);                                           // format 0 is the one removal command
        Do("wait 0.5");
        string sync = log.ToString().Substring(from);
        foreach (string c in new[] { "CMD: cat", "CMD: format 0", "CMD: save 10,1", "CMD: save 12,1", "CMD: spi-close" })
            Assert.Contains(c, sync);
        Assert.Contains("PackLZ: drift 65536 ->", sync);

        byte[] f = File.ReadAllBytes(flash);
        Assert.Equal(new byte[] { 10, 225, 12, 255 }, f.Take(4));
        byte[] comet = Encoding.ASCII.GetBytes("comet.1acomet.2a").Concat(Enumerable.Repeat((byte)0xFF, 1024)).ToArray();
        int at = Array.IndexOf(f, (byte)10, 256 + 52) - 256, dz = Array.IndexOf(f, (byte)12, 256 + 52) - 256;
        Assert.Equal(comet, f.Skip(at * S).Take(comet.Length));
        Assert.Equal(File.ReadAllBytes(Path.Combine(data, "bin/drift.bz")), f.Skip(dz * S).Take(S));

        Do("call BKManager.Connect", "wait 1.5");                            // disconnect and connect again
        Assert.Empty(Rows("InstalledList"));
        Connect();
        Assert.Equal(new[] { "COMET", "DRIFT" }, Rows("InstalledList"));
    }

    [Fact]
    public void DescriptionsAndRemixDownloadDisabledOnWiFi()
    {
        Board(204);
        Start();
        Assert.Equal(new[] { "comet.zip", "cometjr.zip", "drift.zip", "orbit.zip" }, Rows("GameList"));
        Assert.Contains("\"Race through the drift.\"", Shown("GameList"));
        Assert.Equal(new[] { "comet-remix.zip" }, Rows("RemixList"));
        Assert.True(GameObject.Find("RemixButton").GetComponent<Button>().interactable);
        string saved = Path.Combine(dir, "mine.zip");
        Do(G + "DownloadRemix RemixList/Viewport/ItemsButtons/#0", "pick " + saved);
        Until(() => File.Exists(saved));
        Assert.Equal(File.ReadAllBytes(Path.Combine(Root, "stubs/server/bkm/remix/comet-remix.zip")), File.ReadAllBytes(saved));
        Connect();
        Assert.False(GameObject.Find("RemixButton").GetComponent<Button>().interactable);
    }

    [Fact]
    public void TestModeSyncOnlyLogs()
    {
        Start();
        Do("console testfat hv", "call " + Row + "0/Toggle.isOn 0");
        Assert.Equal(new[] { "COMET", "COMET JR", "DRIFT", "ORBIT" }, Rows("InstalledList"));
        Assert.Contains("Test mode: no sync (0 to add: , 1 to remove: 10)", Do(G + "SyncGames"));
        Assert.Contains("isHidden", Shown("ProgressPanel"));
    }

    // --- the app, the board and the server

    string Start()
    {
        Player.Reset();
        Main.Setup(new[] { "--address", "127.0.0.1", "--port", (boardServer?.Port ?? 1).ToString(), "--server", server, "--data", data });
        int from = log.GetStringBuilder().Length;
        Do("wait 0.2");
        Until(() => Shown("ProgressPanel").Contains("ProgressPanel  isHidden"));   // fillers in
        return log.ToString().Substring(from);
    }

    void Connect()
    {
        Do("call BKManager.Connect", "call BKManager.PairDevice WifiPanel/OKButton");
        Until(() => Text("FreeText") != "");
    }

    // Seeds the flash: the games in the first FAT entries and sectors, a core (225) holding all but free sectors.
    void Board(int free, params byte[] games)
    {
        byte[] f = Enumerable.Repeat((byte)0xFF, 256 * S).ToArray();
        byte[] ids = games.Concat(new byte[] { 225 }).ToArray();
        Array.Copy(ids, f, ids.Length);
        for (int s = 52; s < 256 - free; s++) f[256 + s] = s - 52 < games.Length ? games[s - 52] : (byte)225;
        File.WriteAllBytes(flash, f);
        boardServer = new board::Board.BoardServer(flash, "8.4");
        boardServer.Start(0);
    }

    // Runs the user's actions; returns what the app and the board printed meanwhile.
    static string Do(params string[] lines)
    {
        int from = log.GetStringBuilder().Length;
        Player.Run(new StringReader(string.Join("\n", lines)));
        return log.ToString().Substring(from);
    }

    static void Until(Func<bool> done)
    {
        for (int i = 0; i < 100 && !done(); i++) Player.Wait(0.1f);
        Assert.True(done());
    }

    static string Shown(string path) { return Do("show " + path); }
    static string Text(string path) { return Find(path).GetComponent<TMP_Text>().text; }
    static string Segment(string name) { return Shown(name).Split('"')[1]; }

    static GameObject Find(string path)
    {
        string[] p = path.Split('/');
        Transform t = GameObject.Find(p[0]).transform;
        foreach (string c in p.Skip(1)) t = t.Find(c);
        return t.gameObject;
    }

    // The titles (first texts) of a list's rows, in screen order.
    static string[] Rows(string list)
    {
        Transform items = Find(list).transform.Find("Viewport").Find("ItemsButtons");
        return Enumerable.Range(0, items.childCount).Select(i => items.GetChild(i).GetComponentsInChildren<TMP_Text>()[0].text).ToArray();
    }

    string Z(string name) { return Path.Combine(zips, name); }
    string AddZip(string names) { return G + "AddZip\npick " + string.Join(" ", names.Split(' ').Select(Z)); }

    // A ZIP of rom files "entry=rom" (or "rom"), each holding the rom's name.
    void Zip(string name, params string[] roms)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Z(name)));
        using (ZipArchive a = ZipFile.Open(Z(name), ZipArchiveMode.Create))
            foreach (string r in roms)
                using (StreamWriter w = new StreamWriter(a.CreateEntry(r.Split('=')[0]).Open())) w.Write(r.Split('=').Last());
    }

    string Serve(string root)
    {
        http?.Stop();
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        HttpListener h = http = new HttpListener();
        h.Prefixes.Add("http://127.0.0.1:" + port + "/");
        h.Start();
        new Thread(() =>
        {
            try
            {
                while (h.IsListening)
                {
                    HttpListenerContext c = h.GetContext();
                    string file = Path.Combine(root, c.Request.Url.AbsolutePath.TrimStart('/'));
                    c.Response.StatusCode = File.Exists(file) ? 200 : 404;
                    if (File.Exists(file)) c.Response.OutputStream.Write(File.ReadAllBytes(file));
                    c.Response.Close();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        return "http://127.0.0.1:" + port + "/";
    }

    static string FindRoot()
    {
        string d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "Program.sln"))) d = Path.GetDirectoryName(d);
        return d;
    }
}
