/*
 * Drives the app's homebrew page against a board on loopback whose seeded flash names cabinet HB7,
 * using ZIPs and a PNG that the constructor writes. Tests seed free space and slot ids with Board,
 * then Open starts the app, connects, waits for the BIOS and opens the page. Rows, Label and Items
 * read the list as shown. The tests compare that list, the logged board commands, the flash bytes
 * and the slots saved locally per cabinet with what each action should produce.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The homebrew page from the app's start, with the board stand-in on loopback, the server replacement and ZIPs and
// a PNG made here.
[Collection("scene")]
public class HomebrewTests : App
{
    /// <summary>
    /// This is the path prefix of the list's rows; a "#n" suffix addresses the n-th row, as in
    /// "#0/ScreenshotButton".
    /// </summary>
    const string List = "HomebrewInterface/HomebrewList/Viewport/ItemsButtons/";

    public HomebrewTests()
    {
        // Each entry's content is its own path (see Zip), so the unpacked pack later starts with
        // the text of the entries taken: roms/drift.a, then roms/drift.b.
        Zip("My_Drift_Hack!.zip", "roms/drift.a", "roms/drift.b", "__MACOSX/roms/._drift.a", "readme.txt");
        Zip("orbit_deluxe.zip", "orbit.rom");
        // One entry of 48 * S + 1 bytes, one byte more than the slot limit, which must be refused
        // with the 48-sector message.
        using (ZipArchive a = ZipFile.Open(Path.Combine(dir, "huge.zip"), ZipArchiveMode.Create))
            using (Stream s = a.CreateEntry("orbit.rom").Open()) s.Write(new byte[48 * S + 1]);
        File.WriteAllBytes(Path.Combine(dir, "shot.png"), Png());
    }

    [Fact]
    public void PageShowsTheBoardsSlotsWithTheLocalCopyAndLeaves()
    {
        // The local copy keyed by HB7 gives slot 0 a title and base id and slot 1 a title; slot
        // index i lines up with board id 186 + i, as the rows show.
        Homebrew.LocalCopy copy = Homebrew.LoadLocal("HB7");
        copy.slots[0].title = "ALPHA";
        copy.slots[0].baseId = 13;
        copy.slots[1].title = "NOT ON BOARD";
        Homebrew.SaveLocal("HB7", copy);
        // Board ids 186, 188 and 10; id 10 is not listed, and slot 187, absent from the board,
        // drops its local title NOT ON BOARD.
        Board(100, 186, 188, 10);
        Open();
        // 186 shows its local title, with base id 13 shown as ORBIT; 188 has no local title and
        // gets the default HOMEBREW 3, numbered 188 - 186 + 1.
        Assert.Equal(new[] { "ALPHA  (ORBIT)|186", "HOMEBREW 3|188" }, Rows());
        Assert.Equal("(2)", Text("HomebrewInterface/InstalledText"));
        // Nothing has changed yet, so there is nothing to sync.
        Assert.False(GameObject.Find("SyncButton").GetComponent<Button>().interactable);

        Do("call HomebrewInterface/GamesButton.onClick");
        Assert.NotNull(GameObject.Find("GameInterface"));
        Assert.Null(GameObject.Find("HomebrewInterface"));
        // Returning to the page and pressing its menu button leaves both the page and the game
        // list for the menu.
        Do("call GameInterface/HomebrewButton.onClick", "call HomebrewInterface/MenuButton.onClick");
        Assert.NotNull(GameObject.Find("Menu"));
        Assert.Null(GameObject.Find("HomebrewInterface"));
        Assert.Null(GameObject.Find("GameInterface"));
        Do("call Menu/Buttons/GamesButton.onClick");
        Assert.NotNull(GameObject.Find("GameInterface"));
    }

    [Fact]
    public void AddZipBuildsThePackedPackIntoAFreeSlotOrSaysItIsTooLarge()
    {
        // Only 186 is on the board, so the first free slot is 187, the second row.
        Board(100, 186);
        Open();
        Do("call HomebrewInterface/ZipButton.onClick", "pick " + Z("My_Drift_Hack!.zip"));
        // The title comes from the ZIP file name: underscores become spaces, the ! is dropped and
        // the text is upper-cased.
        Assert.Equal("MY DRIFT HACK  (DRIFT)|187", Rows()[1]);
        // Exactly one pack file is written in the homebrew folder under data.
        byte[] pack = File.ReadAllBytes(Directory.GetFiles(Path.Combine(data, "homebrew"), "pack*.bin").Single());
        Assert.Equal(S, pack.Length);
        byte[] raw = PackLZ.Decompress(pack);                                                        // =9999 pads to 64 KB
        // The two entries' contents follow in order, twelve characters each.
        Assert.Equal("roms/drift.aroms/drift.b", Encoding.ASCII.GetString(raw, 0, 24));
        Assert.Equal(S, raw.Length);

        Do("call HomebrewInterface/ZipButton.onClick", "pick " + Z("huge.zip"));
        // At 48 * S + 1 bytes the entry exceeds the slot by one byte, so the ZIP is refused and no
        // row is added.
        Assert.Equal("This game is larger than a game slot (48 sectors).", Text("HomebrewInfoPanel/Message"));
        Assert.Equal(2, Rows().Length);
    }

    [Fact]
    public void RenameKeepsOnlyTheCharactersTheNameFieldTakes()
    {
        Board(100);
        Open();
        // Renames row 0, the new orbit_deluxe slot, to a name containing !, _, ü and +.
        Do("call HomebrewInterface/ZipButton.onClick", "pick " + Z("orbit_deluxe.zip"), "call " + List + "#0.onClick",
           "call NameInput.text \"drift! pro_2 \u00fc+x\"", "call NamePanel/OKButton.onClick");
        // Worked example: "drift! pro_2 ü+x" loses !, _ and ü, keeps the spaces and +, and is
        // upper-cased to DRIFT PRO2 +X, followed by the two spaces before the base game.
        Assert.StartsWith("DRIFT PRO2 +X  ", Rows()[0]);

        // "!!!" has no character left after filtering, so OK is refused with the error text and
        // the panel stays open.
        Do("call " + List + "#0.onClick", "call NameInput.text !!!", "call NamePanel/OKButton.onClick");
        Assert.Equal("Letters, digits, space . - + only", Text("NamePanel/NameError"));
        Do("call NamePanel/CancelButton.onClick");
        // Cancel leaves the earlier name and hides the panel.
        Assert.StartsWith("DRIFT PRO2 +X  ", Rows()[0]);
        Assert.Contains("isHidden", Do("show NamePanel"));
    }

    [Fact]
    public void ScreenshotFromAPngIsConvertedAndPreviewed()
    {
        Board(100, 186);
        Open();
        // Opens the screenshot picker on row 0 and loads shot.png without confirming.
        Do("call " + List + "#0/ScreenshotButton.onClick", "call AddPanel/PictureButton.onClick", "pick " + Z("shot.png"));
        Texture2D preview = (Texture2D)GameObject.Find("PreviewImage").GetComponent<RawImage>().texture;
        // The 144-pixel-wide picture is previewed at three times its width, 432 pixels.
        Assert.Equal(144 * 3, preview.width);
        // The pixel at (72 * 3, 56 * 3), the scaled centre of the disc, must still be red.
        Color32 centre = preview.GetPixels32()[56 * 3 * preview.width + 72 * 3];
        Assert.True(centre.r > 150 && centre.g < 100 && centre.b < 100);
        Do("call AddPanel/CancelButton.onClick");
        // Cancelling leaves the slot as it was, so sync stays off.
        Assert.False(GameObject.Find("SyncButton").GetComponent<Button>().interactable);

        Do("call " + List + "#0/ScreenshotButton.onClick", "call AddPanel/PictureButton.onClick", "pick " + Z("shot.png"),
           "call AddPanel/OKButton.onClick");
        // Confirming marks the row green and enables sync.
        Assert.Equal(Color.green, Label(0).color);
        Assert.True(GameObject.Find("SyncButton").GetComponent<Button>().interactable);
    }

    [Fact]
    public void ReorderNewSlotsAndSwitchSlotsOff()
    {
        Board(100, 186);
        Open();
        // The two ZIPs take 187 and 188, after the installed 186.
        Do("call HomebrewInterface/ZipButton.onClick", "pick " + Z("My_Drift_Hack!.zip"), "call HomebrewInterface/ZipButton.onClick", "pick " + Z("orbit_deluxe.zip"));
        Assert.Equal(new[] { "186", "187", "188" }, Rows().Select(r => r.Split('|')[1]));
        // Moving the third row up swaps the titles of 187 and 188 while the ids stay in place.
        Do("call " + List + "#2/SortUpButton.onClick");
        Assert.Equal(new[] { "HOMEBREW 1|186", "ORBIT DELUXE  (ORBIT)|187", "MY DRIFT HACK  (DRIFT)|188" }, Rows());
        Assert.False(Items().GetChild(1).Find("SortUpButton").GetComponent<Button>().interactable);   // not past a game on the cart

        // Row 2 is the drift slot added here, and row 0 is the one already on the board.
        Do("call " + List + "#2/Toggle.isOn false", "call " + List + "#0/Toggle.isOn false");
        Assert.Equal(2, Rows().Length);                                                              // a new one goes
        Assert.Equal(Get<ConfigManager>("ConfigManager").redColor, Label(0).color);                  // an installed one is marked
        Do("call " + List + "#0/Toggle.isOn true");
        // Switching it back on restores the plain white label.
        Assert.Equal(Color.white, Label(0).color);
    }

    [Fact]
    public void SyncChecksSpaceWritesTheBoardAndARestartShowsTheSameSlots()
    {
        // With no free space and 186 installed, the first sync is refused for space; once 186 is
        // switched off, the second sync proceeds.
        Board(0, 186);
        Start();
        Do("call ComDropdown.value 1");                                                              // WiFi (fast), kept
        Open();
        Do("call HomebrewInterface/ZipButton.onClick", "pick " + Z("orbit_deluxe.zip"), "call " + List + "#1/ScreenshotButton.onClick",
           "call AddPanel/PictureButton.onClick", "pick " + Z("shot.png"), "call AddPanel/OKButton.onClick", "call HomebrewInterface/SyncButton.onClick", "wait 1");
        string space = Do("show HomebrewSpacePanel");                                                // no room: nothing written
        Assert.DoesNotContain("isHidden", space);
        Assert.Contains("not have enough free space", space);
        // The flash start is unchanged after the refused sync.
        Assert.Equal(new byte[] { 186, 225, 255 }, File.ReadAllBytes(dir + "flash.bin").Take(3));

        // Switching 186 off leads to "erase 186,1" in the next sync.
        Do("call HomebrewInterface.CloseDialog HomebrewSpacePanel", "call " + List + "#0/Toggle.isOn false");
        // Marks the log position, so only this sync's commands are compared.
        int from = Log.Length;
        Do("call HomebrewInterface/SyncButton.onClick");
        Until(() => Text("HomebrewInfoPanel/Message").Contains("synced"), Clock);
        string log = Log.Substring(from);
        Assert.Equal("Homebrew list has been synced!", Text("HomebrewInfoPanel/Message"));
        // Expected order: the free and cat queries, erasing 186, saving 187, the two prefs, sector
        // 47 fetched and updated between spi-init and spi-close, then get-fat.
        string[] cmds = { "free", "cat", "erase 186,1", "save 187,1", "set-pref kb1,0", "set-pref kb2,13-ORBIT DELUXE",
                          "spi-init", "get-sector 47", "spi-close", "update-sector 47", "spi-close", "get-fat" };
        Assert.Equal(cmds, log.Split('\n').Where(l => l.StartsWith("CMD: ")).Select(l => l.Substring(5).Trim()));

        byte[] f = File.ReadAllBytes(dir + "flash.bin");
        Homebrew.LocalSlot slot = Homebrew.LoadLocal("HB7").slots[1];
        Assert.Equal(new byte[] { 187, 225, 255 }, f.Take(3));
        // The prefs text sits at flash offset 1024, where Board wrote the cabinet name; kb2 joins
        // base id 13 and the title.
        Assert.Contains("kb1=0\nkb2=13-ORBIT DELUXE\n", Encoding.ASCII.GetString(f, 1024, 200));
        // The saved pack is expected at 52 * S, and the decoded grx 8192 bytes into sector 47.
        Assert.Equal(File.ReadAllBytes(Homebrew.PackPath("HB7", 1)), f.Skip(52 * S).Take(S));
        Assert.Equal(Convert.FromBase64String(slot.grx), f.Skip(47 * S + 8192).Take(8192));
        Assert.Equal(new[] { "ORBIT DELUXE", "13" }, new[] { slot.title, slot.baseId.ToString() });

        Do("call BKManager.Connect", "wait 1.5");                                                    // disconnect, start again
        Open();
        // After the reconnect, reopening reads the board again: only 187 remains, with its synced
        // title.
        Assert.Equal(new[] { "ORBIT DELUXE  (ORBIT)|187" }, Rows());
    }

    [Fact]
    public void ABoardLostDuringASyncClosesTheProgressAndTheBoardIsShownAgain()
    {
        Board(100, 186);
        Start();
        Do("call ComDropdown.value 1");
        Open();
        Do("call HomebrewInterface/ZipButton.onClick", "pick " + Z("orbit_deluxe.zip"), "call " + List + "#0/Toggle.isOn false",
           "call HomebrewInterface/SyncButton.onClick");
        Until(() => Log.Contains("CMD: save 187"));                                                  // the board goes mid-upload
        int port = board.Port;
        // Stopping the board mid-upload must end the sync, and a second later the progress panel
        // is hidden.
        board.Stop();
        Assert.Contains("ProgressPanel  isHidden", Do("wait 1", "show ProgressPanel"));

        // A board is brought back on the same port, and the app reconnects to it.
        base.Board(null, port);
        Do("call BKManager.Connect", "call BKManager.PairDevice WifiPanel/OKButton");
        Until(() => Get<BiosManager>("BiosManager").isBiosReady, Clock);
        Do("wait 0.3");
        // 187 shows the default HOMEBREW 2, not ORBIT DELUXE.
        Assert.Equal(new[] { "HOMEBREW 2|187" }, Rows());                                            // what the board holds
        // The list accepts input again once the lost sync is over.
        Assert.True(Get<CanvasGroup>("HomebrewInterface/HomebrewList").interactable);
    }

    // --- the app, the board, the inputs

    // The board on a seeded flash of cabinet HB7.
    void Board(int free, params byte[] ids)
    {
        // Writing "cex=HB7" at offset 1024 names the cabinet, which keys LoadLocal and PackPath as
        // HB7.
        byte[] f = Seed(free, ids);
        Encoding.ASCII.GetBytes("cex=HB7\n").CopyTo(f, 1024);
        base.Board(f);
    }

    // Starts the app, connects and opens the homebrew page.
    void Open()
    {
        Start();
        // Pairs through the WiFi panel and waits for the BIOS to report ready before the page
        // opens.
        Do("wait 0.3", "call BKManager.Connect", "call BKManager.PairDevice WifiPanel/OKButton");
        Until(() => Get<BiosManager>("BiosManager").isBiosReady, Clock);
        Do("call GameInterface/HomebrewButton.onClick", "wait 0.3");
    }

    static Transform Items() { return Items("HomebrewInterface/HomebrewList"); }
    static TMP_Text Label(int row) { return Items().GetChild(row).GetComponentsInChildren<TMP_Text>()[0]; }

    // Each row as "title (base game)|slot id", the markup dropped.
    static string[] Rows()
    {
        // For each row: the first TMP text with tags such as <color> removed, a |, then the second
        // text, the slot id.
        return Enumerable.Range(0, Items().childCount).Select(i => Items().GetChild(i).GetComponentsInChildren<TMP_Text>())
            .Select(t => Regex.Replace(t[0].text, "<[^>]*>", "") + "|" + t[1].text).ToArray();
    }

    string Z(string name) { return Path.Combine(dir, name); }

    // A ZIP whose files each hold their own name.
    void Zip(string name, params string[] files)
    {
        using (ZipArchive a = ZipFile.Open(Z(name), ZipArchiveMode.Create))
            foreach (string file in files)
                using (StreamWriter w = new StreamWriter(a.CreateEntry(file).Open())) w.Write(file);
    }

    // A 144 x 112 RGBA PNG: a red disc on transparent black.
    static byte[] Png()
    {
        // Raw image data: each of the 112 scanlines starts with filter byte 0, followed by 144
        // RGBA pixels.
        MemoryStream raw = new MemoryStream();
        // leaveOpen keeps raw usable after disposing the ZLib stream flushes it.
        using (ZLibStream z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            for (int y = 0; y < 112; y++)
            {
                z.WriteByte(0);
                // Points within radius 36 (36² = 1296) of (72, 56) are opaque red, and all others
                // are four zero bytes.
                for (int x = 0; x < 144; x++)
                    z.Write((x - 72) * (x - 72) + (y - 56) * (y - 56) < 1296 ? new byte[] { 220, 30, 30, 255 } : new byte[4]);
            }
        MemoryStream png = new MemoryStream();
        // The eight-byte PNG signature.
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        void Chunk(string type, byte[] body)
        {
            byte[] t = Encoding.ASCII.GetBytes(type).Concat(body).ToArray();
            // Length and CRC are written big-endian; reversing BitConverter's bytes assumes a
            // little-endian machine.
            png.Write(BitConverter.GetBytes(body.Length).Reverse().ToArray());
            png.Write(t);
            // The CRC-32 covers the type and body, not the length.
            png.Write(BitConverter.GetBytes(RomSetMatch.Crc32(t)).Reverse().ToArray());
        }
        // Width 144, height 112, bit depth 8, colour type 6 (RGBA), with default compression and
        // filter and no interlace.
        Chunk("IHDR", new byte[] { 0, 0, 0, 144, 0, 0, 0, 112, 8, 6, 0, 0, 0 });
        Chunk("IDAT", raw.ToArray());
        Chunk("IEND", new byte[0]);
        return png.ToArray();
    }
}
