/*
 * Drives the app's games page end to end: filler files at start, the games the board holds and its
 * free space, and adding ROM sets from ZIPs. It also covers marking removals, reordering, syncing
 * to the board and reading back its flash, remix downloads, test mode and a board lost mid-sync.
 * The constructor builds all ZIPs under dir/zips before each test. Most actions go through Do with
 * text commands (call, pick, wait, show, console), whose printed output it returns. The local Boot
 * and Connect wait on shown panel text rather than log lines.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The games page from the app's start, with the board stand-in on loopback, the server replacement and ROM ZIPs made
// here to match its manifest (each rom file holds its first name in ASCII).
[Collection("scene")]
public class GamesTests : App
{
    /// <summary>
    /// Row and Avail end in "#" so a row index is appended: Row + "2" is the third installed row.
    /// </summary>
    const string G = "call GameInterface.", Row = "InstalledList/Viewport/ItemsButtons/#", Avail = "RomsPanel/Panel/AvailableList/Viewport/ItemsButtons/#";
    readonly string zips;

    public GamesTests()
    {
        zips = Directory.CreateDirectory(Path.Combine(dir, "zips")).FullName;
        Zip("orbit.zip", "orbit.rom");
        // "comet1.bin=comet.1a" stores the rom comet.1a under the entry name comet1.bin, so
        // matching must go by content.
        Zip("solo/comet.zip", "comet1.bin=comet.1a", "comet.2a");
        // comet.zip also holds the cometjr files in a subfolder, giving two sets from one ZIP.
        Zip("comet.zip", "comet.1a", "comet.2a", "cometjr/cometjr.1a=cometjr.1a", "cometjr/cometjr.2a=cometjr.2a");
        Zip("drift.zip", "drift.a");
        // Only the inner drift.zip holds drift.b; the top-level drift.zip lacks it and stays
        // incomplete.
        Zip("inner/drift.zip", "drift.a", "drift.b");
        // pack.zip wraps the complete inner drift.zip whole, as a ZIP inside a ZIP.
        using (ZipArchive a = ZipFile.Open(Z("pack.zip"), ZipArchiveMode.Create)) a.CreateEntryFromFile(Z("inner/drift.zip"), "drift.zip");
        // No entry matches any rom, for the no-match message.
        Zip("junk.zip", "readme.txt=nothing");
    }

    [Fact]
    public void FillersAreFetchedAtStartWhenMissingOrInvalidAndKept()
    {
        string fill = Path.Combine(data, "fill.bin");
        Boot();
        Until(() => File.Exists(fill), Clock);
        // The downloaded filler must match its known CRC-32.
        Assert.Equal(0xb83afff4u, RomSetMatch.Crc32(File.ReadAllBytes(fill)));
        Assert.Contains("Preparing game database", Text("ProgressPanel/Title"));

        // A second start with a valid filler keeps it and shows no download title.
        Boot();                                    // valid: kept, no download dialog
        Assert.Equal("", Text("ProgressPanel/Title"));
        // A one-byte filler is invalid, so the next start fetches the 1024-byte file again.
        File.WriteAllBytes(fill, new byte[] { 1 });
        Boot();                                    // invalid: fetched again
        Until(() => new FileInfo(fill).Length == 1024, Clock);

        File.Delete(fill);
        // A server root holding only the manifest makes fill.bin answer 404; the failed download
        // must leave no file behind.
        string bare = Path.Combine(dir, "bare/bkm/updates/K9");
        Directory.CreateDirectory(bare);
        File.Copy(Path.Combine(Root, "stubs/server/bkm/updates/K9/manifest.xml"), Path.Combine(bare, "manifest.xml"));
        Assert.Contains("Download failed: fill.bin (404", Boot(Serve(Path.Combine(dir, "bare"))));
        Assert.False(File.Exists(fill));
    }

    [Fact]
    public void InstalledGamesAndFreeSpaceAndRefresh()
    {
        Board(Seed(102, 10, 13));
        Boot();
        Connect();
        Assert.Equal("(2)", Text("InstalledText"));
        Assert.Equal(new[] { "COMET", "ORBIT" }, Rows("InstalledList"));
        // Two games on the board leave 50% free: two of the four bar segments yellow.
        Assert.Equal("50% FREE", Text("FreeText"));
        GameInterface gi = GameObject.Find("GameInterface").GetComponent<GameInterface>();
        Assert.Equal(new[] { gi.segmentYellow, gi.segmentYellow, gi.segmentOff, gi.segmentOff },
            GameObject.Find("FreeBar").GetComponentsInChildren<Image>(true).Select(i => i.color));

        // Unchecking an installed row marks it for removal, counted as "01".
        Do("call " + Row + "0/Toggle.isOn 0");
        Assert.Equal("01", Segment("SegmentRemove"));
        // Refresh queries the board again and clears the removal marks.
        string shown = Do(G + "Refresh", "wait 0.5");
        Assert.Contains("CMD: get-fat", shown);
        Assert.Contains("CMD: free", shown);
        Assert.Equal("00", Segment("SegmentRemove"));
        Assert.Equal(new[] { "COMET", "ORBIT" }, Rows("InstalledList"));
    }

    [Fact]
    public void AddGamesFromZipFiles()
    {
        Board(Seed(204));
        Boot();
        Connect();
        Do(AddZip("orbit.zip"));
        Assert.Equal(new[] { "ORBIT" }, Rows("InstalledList"));          // one complete set: added at once

        Do(AddZip("comet.zip drift.zip"));
        // comet.zip yields COMET and COMET JR; DRIFT is listed but, lacking drift.b, cannot be
        // added.
        Assert.Equal(new[] { "COMET", "COMET JR", "DRIFT" }, Rows("RomsPanel/Panel/AvailableList"));
        Do("call RomsPanel/Panel/UncheckAll.onClick");
        Assert.DoesNotContain("[x]", Shown("AvailableList"));
        Assert.False(Get<Button>("AddButton").interactable);             // the added ORBIT row is not an available one
        // An unavailable row cannot be added.
        Do("call RomsPanel/Panel/CheckAll.onClick", G + "ShowUnavailableDetails " + Avail + "2");
        Assert.Equal(new[] { "drift.b is missing (drift.zip)" }, Rows("RomInfoList"));
        // 1 means the missing-file list opens scrolled to its top.
        Assert.Equal(1f, GameObject.Find("RomInfoList").GetComponent<ScrollRect>().verticalNormalizedPosition);
        Do("call RomInfoPanel/CloseButton.onClick", G + "AddGames");
        // AddGames adds the checked available sets, leaving DRIFT out.
        Assert.Equal(new[] { "ORBIT", "COMET", "COMET JR" }, Rows("InstalledList"));

        Do(AddZip("drift.zip"));       // one incomplete set: its missing files
        Assert.Equal(new[] { "drift.b is missing (drift.zip)" }, Rows("RomInfoList"));
        // pack.zip's nested drift.zip carries drift.b, so DRIFT is now complete.
        Do("call RomInfoPanel/CloseButton.onClick", AddZip("pack.zip"));
        Assert.Equal(new[] { "ORBIT", "COMET", "COMET JR", "DRIFT" }, Rows("InstalledList"));
        Do(AddZip("orbit.zip"));
        Assert.Equal("Game(s) have already been added/installed", Text("GamesInfoPanel/Message"));
        Do(G + "CloseDialog GamesInfoPanel", AddZip("junk.zip"));
        Assert.Equal("No matching romset(s) found.", Text("GamesInfoPanel/Message"));
        // Four sets added in all: ORBIT, COMET, COMET JR and DRIFT.
        Assert.Equal("04", Segment("SegmentAdd"));
    }

    [Fact]
    public void MarkRemovalsAndOrderAdditions()
    {
        Board(Seed(200, 10, 13));
        Boot();
        Connect();
        Do(AddZip("pack.zip"), AddZip("comet.zip"));
        // The two installed rows come first, then additions in the order they were added.
        Assert.Equal(new[] { "COMET", "ORBIT", "DRIFT", "COMET JR" }, Rows("InstalledList"));
        Assert.Equal("02", Segment("SegmentAdd"));
        Assert.Equal(Color.green, Title(2).color);                       // added rows: green, buttons when selected
        Assert.DoesNotContain("RemoveButton", Shown(Row + "2"));

        Do("call " + Row + "1/Toggle.isOn 0");
        Assert.Equal("01", Segment("SegmentRemove"));
        // UncheckAll marks both installed rows; CheckAll then ToggleOption on ORBIT leaves one
        // mark.
        Do("call InstalledView/ViewPanel/UncheckAll.onClick");
        Assert.Equal("02", Segment("SegmentRemove"));
        Do("call InstalledView/ViewPanel/CheckAll.onClick", G + "ToggleOption " + Row + "1");
        Assert.Equal("01", Segment("SegmentRemove"));

        // Selecting row 2 then SortDown swaps DRIFT with COMET JR.
        Do("call " + Row + "2.onClick", "call " + Row + "2/SortDownButton.onClick");
        Assert.Equal(new[] { "COMET", "ORBIT", "COMET JR", "DRIFT" }, Rows("InstalledList"));
        Assert.Contains("RemoveButton  button", Shown(Row + "3"));        // the selected DRIFT, moved down
        // Moving DRIFT back up and removing it drops one addition, leaving "01".
        Do("call " + Row + "3/SortUpButton.onClick", "call " + Row + "3.onClick", "call " + Row + "3/RemoveButton.onClick");
        Assert.Equal(new[] { "COMET", "ORBIT", "DRIFT" }, Rows("InstalledList"));
        Assert.Equal("01", Segment("SegmentAdd"));

        Do(AddZip("comet.zip"));                                         // ORBIT stays marked when the list is redrawn
        Assert.Equal(new[] { "COMET", "ORBIT", "DRIFT", "COMET JR" }, Rows("InstalledList"));
        Assert.False(Items("InstalledList").GetChild(1).GetComponentInChildren<Toggle>().isOn);
        Assert.Equal("01", Segment("SegmentRemove"));
    }

    [Fact]
    public void SyncBundlesChecksSpaceFormatsUploadsAndTheBoardHoldsTheGames()
    {
        Board(Seed(1, 13));
        Boot();
        Connect();
        Do(AddZip("solo/comet.zip"), AddZip("pack.zip"));
        // Two sets to add with room for one, so the space error opens and the progress stays
        // hidden.
        Do(G + "SyncGames", "wait 0.3");                      // two to add, one free
        Assert.Contains("isHidden", Shown("ProgressPanel"));
        Assert.DoesNotContain("isHidden", Shown("SpaceErrorPanel"));
        Assert.Contains("not have enough free space", Shown("SpaceErrorPanel"));

        int from = Log.Length;
        // Marking row 0 for removal frees room, so the second sync goes through.
        Do(G + "CloseDialog SpaceErrorPanel", "call " + Row + "0/Toggle.isOn 0", G + "SyncGames");
        Slider bar = Get<Slider>("ProgressBar_Games");
        float removed = -1;
        Until(() =>                                                         // frames as fast as the link goes
        {
            // Records the highest bar value seen while removing.
            if (Text("ProgressPanel/Message") == "Removing games...") removed = Math.Max(removed, bar.value);
            return Text("GamesInfoPanel/Message").Contains("synced");
        });
        Assert.Equal("Game list has been synced!", Text("GamesInfoPanel/Message"));
        Assert.Equal(1f, removed);                                           // format 0 is the one removal command
        // Lets the last commands reach the log before it is read.
        Do("wait 0.5");
        string sync = Log.Substring(from);
        foreach (string c in new[] { "CMD: cat", "CMD: format 0", "CMD: save 10,1", "CMD: save 12,1", "CMD: spi-close" })
            Assert.Contains(c, sync);
        Assert.Contains("PackLZ: drift 65536 ->", sync);

        byte[] f = File.ReadAllBytes(dir + "flash.bin");
        // The first flash bytes hold the board's table entries written by the sync.
        Assert.Equal(new byte[] { 10, 225, 12, 255 }, f.Take(4));
        // comet's two rom files back to back, then erased 0xFF bytes.
        byte[] comet = Encoding.ASCII.GetBytes("comet.1acomet.2a").Concat(Enumerable.Repeat((byte)0xFF, 1024)).ToArray();
        // Offsets are found from 256 + 52, and subtracting 256 gives the sector each game's id was
        // found for. If 10 sits at byte 309, at is 53 and comet is compared at 53 * S.
        int at = Array.IndexOf(f, (byte)10, 256 + 52) - 256, dz = Array.IndexOf(f, (byte)12, 256 + 52) - 256;
        Assert.Equal(comet, f.Skip(at * S).Take(comet.Length));
        // drift is stored compressed, its packed file filling S bytes at its sector.
        Assert.Equal(File.ReadAllBytes(Path.Combine(data, "bin/drift.bz")), f.Skip(dz * S).Take(S));

        // Connect on a live link disconnects, clearing the list; reconnecting reads the games back
        // from the board.
        Do("call BKManager.Connect", "wait 1.5");                            // disconnect and connect again
        Assert.Empty(Rows("InstalledList"));
        Connect();
        Assert.Equal(new[] { "COMET", "DRIFT" }, Rows("InstalledList"));
    }

    [Fact]
    public void DescriptionsAndRemixDownloadDisabledOnWiFi()
    {
        Board(Seed(204));
        Boot();
        Assert.Equal(new[] { "comet.zip", "cometjr.zip", "drift.zip", "orbit.zip" }, Rows("GameList"));
        Assert.Contains("\"Race through the drift.\"", Shown("GameList"));
        Assert.Equal(new[] { "comet-remix.zip" }, Rows("RemixList"));
        Assert.True(GameObject.Find("RemixButton").GetComponent<Button>().interactable);
        string saved = Path.Combine(dir, "mine.zip");
        Do(G + "DownloadRemix RemixList/Viewport/ItemsButtons/#0", "pick " + saved);
        Until(() => File.Exists(saved), Clock);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Root, "stubs/server/bkm/remix/comet-remix.zip")), File.ReadAllBytes(saved));
        Connect();
        // The remix download stays enabled until a WiFi connection is made.
        Assert.False(GameObject.Find("RemixButton").GetComponent<Button>().interactable);
    }

    [Fact]
    public void TestModeSyncOnlyLogs()
    {
        Boot();
        Do("console testfat hv", "call " + Row + "0/Toggle.isOn 0");
        Assert.Equal(new[] { "COMET", "COMET JR", "DRIFT", "ORBIT" }, Rows("InstalledList"));
        // Test mode logs what it would add and remove but sends nothing.
        Assert.Contains("Test mode: no sync (0 to add: , 1 to remove: 10)", Do(G + "SyncGames"));
        Assert.Contains("isHidden", Shown("ProgressPanel"));
    }

    [Fact]
    public void ABoardLostDuringASyncClosesTheProgress()
    {
        Board(Seed(100, 13));
        Boot();
        Connect();
        Do(AddZip("solo/comet.zip"), G + "SyncGames");
        Until(() => Log.Contains("CMD: save 10"));                            // the board goes mid-upload
        // The port is kept so the board can come back where the app looks for it.
        int port = board.Port;
        board.Stop();
        // Within a second of losing the board the progress panel must close.
        Assert.Contains("ProgressPanel  isHidden", Do("wait 1", "show ProgressPanel"));

        Board(null, port);
        Connect();
        Assert.True(Get<CanvasGroup>("InstalledView").interactable);
        Assert.Equal(new[] { "ORBIT", "COMET" }, Rows("InstalledList"));                // what the board holds
    }

    // --- the app and the inputs

    // Starts the app and waits for the fillers; returns what it printed meanwhile.
    string Boot(string server = null)
    {
        Start(server);
        int from = Log.Length;
        // Gives the app a moment to start before the progress panel is checked.
        Do("wait 0.2");
        Until(() => Shown("ProgressPanel").Contains("ProgressPanel  isHidden"), Clock);   // fillers in
        return Log.Substring(from);
    }

    void Connect()
    {
        Do("call BKManager.Connect", "call BKManager.PairDevice WifiPanel/OKButton");
        // FreeText fills only after the handshake and games query finish.
        Until(() => Text("FreeText") != "", Clock);
    }

    string Shown(string path) { return Do("show " + path); }
    /// <summary>
    /// Takes the first quoted part of the show output, such as "04".
    /// </summary>
    string Segment(string name) { return Shown(name).Split('"')[1]; }
    static TMPro.TMP_Text Title(int row) { return Items("InstalledList").GetChild(row).GetComponentsInChildren<TMPro.TMP_Text>()[0]; }

    string Z(string name) { return Path.Combine(zips, name); }
    /// <summary>
    /// Builds a two-line Do script: click the ZIP button, then pick the full paths. "comet.zip
    /// drift.zip" becomes a pick of both under zips.
    /// </summary>
    string AddZip(string names) { return "call GameInterface/ZipButton.onClick\npick " + string.Join(" ", names.Split(' ').Select(Z)); }

    // A ZIP of rom files "entry=rom" (or "rom"), each holding the rom's name.
    void Zip(string name, params string[] roms)
    {
        // Creates subfolders for names such as "solo/comet.zip".
        Directory.CreateDirectory(Path.GetDirectoryName(Z(name)));
        using (ZipArchive a = ZipFile.Open(Z(name), ZipArchiveMode.Create))
            foreach (string r in roms)
                using (StreamWriter w = new StreamWriter(a.CreateEntry(r.Split('=')[0]).Open())) w.Write(r.Split('=').Last());
    }
}
