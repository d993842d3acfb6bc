/*
 * Runs the app as Main starts it and drives its Bitkit connection paths end to end: WiFi and USB
 * handshakes, firmware and BIOS downloads and installs, repairs, console file transfers and debug
 * capture. Each run checks the board's flash.bin image, the log and the shown panels. The base App
 * supplies Board, Start, Until, Do, Find, Get, Log and the dir and data folders. Reply is
 * overridden so the flags badSys, longSys and dotted, set before Boot, alter the served update
 * files. The last two tests drive BKStreamManager alone through the in-memory Link, with no app or
 * board running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests.App
{
    // The app as Main starts it, with the board stand-in on loopback and stubs/server served here (the XMLs'
    // 127.0.0.1:8000 rewritten). Frames run back to back, so game-time timeouts pass quickly.
    [Collection("scene")]
    public class ConnectTests : global::App
    {
        /// <summary>
        /// Folder of the served update files; Served reads the same bytes the app downloads unless
        /// Reply changes them.
        /// </summary>
        static readonly string K9 = Root + "/stubs/server/bkm/updates/K9/";
        /// <summary>
        /// Started only by the USB test; Dispose kills it so the pseudo-terminal pair ends with the
        /// test.
        /// </summary>
        Process socat;
        /// <summary>
        /// Read by Reply on every served file, so each must be set before Boot for the first
        /// download to see it.
        /// </summary>
        bool badSys, longSys, dotted;
        /// <summary>
        /// Counts every sys.bin fetch, whether or not badSys corrupts it.
        /// </summary>
        int sysFetches;

        public override void Dispose()
        {
            socat?.Kill();
            base.Dispose();
        }

        /// <summary>
        /// Counts non-overlapping matches as split pieces minus one: for a Log of "a X b X",
        /// splitting on "X" gives 3 pieces, so the count is 2.
        /// </summary>
        int Count(string s) => Log.Split(s).Length - 1;
        static string Shown(string name) => Find(name).GetComponentInChildren<TMP_Text>().text;
        static string Cell(Transform t, int row, int i) => t.GetChild(row).GetComponentsInChildren<TMP_Text>()[i].text;
        /// <summary>
        /// Reports the panel Animator's isHidden flag.
        /// </summary>
        static bool Hidden(string name) => Get<Animator>(name).GetBool("isHidden");
        static BiosManager Bios => Get<BiosManager>("BiosManager");
        static BKManager BK => Get<BKManager>("BKManager");
        static string Label => Shown("MainConnectButton");
        static byte[] Served(string name) => File.ReadAllBytes(K9 + name);
        /// <summary>
        /// Reads 200 bytes at flash offset 1024 as ASCII; tests look for entries such as
        /// "sys=60:233" in it.
        /// </summary>
        string Prefs => Encoding.ASCII.GetString(Flash(1024, 200));
        byte[] Flash(int at, int n)
        {
            byte[] b = new byte[n];
            // ReadExactly throws if flash.bin ends before n bytes, so a short image fails the test
            // rather than comparing zeros.
            using (FileStream f = File.OpenRead(dir + "flash.bin")) { f.Position = at; f.ReadExactly(b); }
            return b;
        }

        protected override byte[] Reply(string file, byte[] b)
        {
            // The post-increment test holds for every non-negative count, so it only counts the
            // fetch. Flipping the low bit of byte 100 then changes the file's CRC-16.
            if (file.EndsWith("/sys.bin") && sysFetches++ >= 0 && badSys) b[100] ^= 1; // a wrong byte fails the crc
            if (file.EndsWith("/sys.bin") && longSys) b = LongSys;
            // The served list's crc text for sys.bin is "60,233"; swapping in LongSys's crc keeps
            // the longer file matching its list entry.
            if (file.EndsWith("/update-k9.xml") && longSys) b = Edit(b, "60,233", Crc(LongSys));
            // A dotted version makes the de-DE test parse "9.5" where the culture's decimal
            // separator is a comma.
            if (file.EndsWith("/update-k9.xml") && dotted) b = Edit(b, "app=\"10\"", "app=\"9.5\"");
            return b;
        }

        /// <summary>
        /// Round-trips through UTF-8 text and replaces every occurrence; when from is absent, the
        /// bytes come back unchanged.
        /// </summary>
        static byte[] Edit(byte[] b, string from, string to) => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(b).Replace(from, to));

        // sys.bin with its first 100 bytes again after it: not a whole number of 8192-byte reads
        static byte[] LongSys => Served("sys.bin").Concat(Served("sys.bin").Take(100)).ToArray();

        // The update list's crc text ("low,high" in decimal) of a file: CRC-16, polynomial 0x1021, from 0
        static string Crc(byte[] d)
        {
            int c = 0;
            foreach (byte x in d)
            {
                // Each byte is XORed into the high byte of the 16-bit register before its eight
                // shifts.
                c ^= x << 8;
                // c is never masked, so bits above 16 pile up and later shift out of the int.
                // Shifts and XORs never carry upward, and the 0x8000 test sees only bit 15, so the
                // low 16 bits stay exact.
                for (int i = 0; i < 8; i++) c = (c & 0x8000) != 0 ? c << 1 ^ 0x1021 : c << 1;
            }
            // Low byte first: a result of c = 0xE93C gives "60,233".
            return (c & 0xFF) + "," + (c >> 8 & 0xFF);
        }

        /// <summary>
        /// With files false the wait is left to the caller, for tests whose downloads fail or end
        /// another way.
        /// </summary>
        void Boot(bool files = true)
        {
            Board();
            Start();
            if (files) Until(() => Log.Contains("Firmware files downloaded."));
        }

        void Connect(bool wait = true)
        {
            // WiFi is the default connection, so pairing goes through WifiPanel; on a live link
            // the same Connect call disconnects instead.
            BK.Connect();
            BK.PairDevice(Find("WifiPanel"));
            // At the frame rate, as the ENQ after vn must be answered before the next frame's command.
            if (wait) Until(() => Label == "DISCONNECT" && Bios.IsConnected(), 33);
        }

        [Fact]
        public void WifiConnectFailsWithoutBoardThenHandshakesWithIt()
        {
            Boot();
            // The port is kept so a board restarted on it is one the app can reach again.
            int port = board.Port;
            board.Stop();
            // No wait here, since the handshake cannot succeed with the board stopped.
            Connect(false);
            Until(() => Label == "CONNECT");
            Assert.Equal("BITKIT CONNECTION FAILED", Get<Text>("StatusText").text);

            // Restarts the board on the saved port; the second Connect must then handshake and
            // read the board's cex.
            Board(null, port);
            Connect();
            Assert.Equal("BK2STANDIN000001", Get<ConfigManager>("ConfigManager").cex);
        }

        [Fact]
        public void DisconnectReconnectAndDroppedLink()
        {
            Boot();
            Connect();
            // Connect on a live link disconnects; the board logging "CMD: reset" shows the
            // disconnect reached it.
            BK.Connect();
            Until(() => Label == "CONNECT" && Log.Contains("CMD: reset"));
            Connect(); // a reconnect handshakes afresh (isBiosReady was left set, so a games query broke it)
            // The BIOS info row is filled again only if the reconnect ran the full handshake.
            Assert.Equal("8", Find("BiosInfo").GetComponentsInChildren<TMP_Text>()[1].text);
            // Stopping the board drops the link under the app, which must turn the button back to
            // CONNECT on its own.
            board.Stop();
            Until(() => Label == "CONNECT");
        }

        [Fact]
        public void UsbThroughSocatPseudoTerminal()
        {
            // socat joins two raw pseudo-terminals at dir+A and dir+B: the board serves on A and
            // the app opens B.
            socat = Process.Start("socat", $"pty,raw,echo=0,link={dir}A pty,raw,echo=0,link={dir}B");
            // SpinUntil gives up silently after 5000 ms, so a missing link shows up later as a
            // failed Boot or device lookup.
            SpinWait.SpinUntil(() => File.Exists(dir + "B"), 5000); // no frame before Main.Setup
            Boot();
            board.StartTty(dir + "A");
            Get<ConfigManager>("ConfigManager").SetConnection(2); // USB
            BK.Connect();
            Until(() => !Hidden("PairPanel"));
            Assert.Equal("Select the BitKit2 COM port", Shown("PairText"));
            // The device list shows the resolved pty path, not the link name, so the button is
            // found by that path.
            string pts = File.ResolveLinkTarget(dir + "B", true).FullName;
            BK.SelectDevice(Find("DeviceButtons").GetComponentsInChildren<TMP_Text>().First(t => t.text == pts).gameObject);
            BK.PairDevice(Find("ConnectButton"));
            Until(() => Label == "DISCONNECT", 33);
            // This log line only appears once the serial handshake has set the stream speed.
            Assert.Contains("Stream speed = SOH4", Log);
        }

        [Fact]
        public void FirmwareFilesFailTheirCrcTwiceThenFetchOnRefresh()
        {
            badSys = true;
            // Boot(false), as the firmware files never finish downloading here.
            Boot(false);
            Until(() => !Hidden("FirmMsgPanel"));
            // Two fetches means one retry after the first failed CRC; the message panel opens
            // after the second.
            Assert.Equal(2, sysFetches);
            Assert.False(Get<Button>("FirmButton").interactable || Get<Button>("BiosButton").interactable);
            // A failed download leaves PKGCache unset; only the successful refresh below writes
            // it.
            Assert.Equal("", PlayerPrefs.GetString("PKGCache", ""));
            badSys = false;
            Bios.Refresh();
            Until(() => Log.Contains("Firmware files downloaded."));
            Assert.Equal("12-3", PlayerPrefs.GetString("PKGCache", ""));
        }

        [Fact]
        public void FirmwareFileOfAnyLengthPassesItsCrc()
        {
            longSys = true;
            // LongSys is 100 bytes past a multiple of 8192, so the CRC must also take in the
            // trailing partial read.
            Boot(false);
            // Waits for either outcome so a CRC failure ends the wait and fails the assert below.
            Until(() => Log.Contains("Firmware files downloaded.") || Log.Contains("Failed CRC"));
            Assert.DoesNotContain("Failed CRC", Log);
            Assert.Equal(LongSys, File.ReadAllBytes(data + "/sys.bin"));
        }

        [Fact]
        public void CommaDecimalLocaleReadsDottedVersions()
        {
            // CurrentCulture belongs to the thread; the finally puts it back so de-DE does not
            // leak into later tests.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                dotted = true;
                Boot();
                Connect();
                // Under de-DE a culture-bound float parse treats "." as a group separator and
                // reads "9.5" as 95, so 9.5 shows the version was read with invariant rules.
                Assert.Equal(9.5f, Bios.appID);
                Assert.Equal("8", Find("BiosInfo").GetComponentsInChildren<TMP_Text>()[1].text);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void FirmwareUpdateWithCoreOptionsFilterAndWizard()
        {
            Boot();
            Connect();
            GameObject options = Find("OptionsPanel");
            Do("call FirmInfo/OptionsButton.onClick");
            // The second entry in the options list's item buttons; the name records which core it
            // is.
            GameObject core226 = options.transform.GetChild(0).GetChild(0).Find("Viewport").Find("ItemsButtons").GetChild(1).gameObject;
            core226.GetComponentInChildren<Toggle>().isOn = false; // its listener calls ToggleOption
            Do("call OptionsPanel/OKButton.onClick", "call WizardButton.onClick", // wizard off: every file is sent
               "call FirmInfo/UpdateButton.onClick");
            Until(() => !Hidden("InfoPanel"));
            Assert.Equal("Firmware update installed.", Shown("InfoPanel"));
            // The board records each written file with its crc pair in the flash prefs area.
            Assert.Contains("sys=60:233\nfpga=85:227\nc225=238:66", Prefs);
            Assert.Equal(new byte[] { 225, 255 }, Flash(0, 2));
            // Sectors are 64 KiB: 23 << 16 is byte 1507328, where sys.bin's first 8192 bytes must
            // be.
            Assert.Equal(Served("sys.bin"), Flash(23 << 16, 8192));

            Bios.CloseDialog(Find("InfoPanel"));
            Get<TMP_Dropdown>("InstallFilter").value = 2; // horizontal: core 225 left out
            Do("call WizardButton.onClick", "call FirmInfo/UpdateButton.onClick"); // wizard on: files whose crc the board holds are skipped
            Until(() => !Hidden("InfoPanel"));
            // With the wizard on, the two files whose crc the board already holds are skipped.
            Assert.Equal(2, Count("Skipping file - CRC Match"));
            Assert.Contains("Install filter Horizontal: skipping core 225", Log);
        }

        [Fact]
        public void BiosUpdateInstallsAndDropsTheLink()
        {
            Boot();
            Connect();
            Do("call BiosInfo/UpdateButton.onClick");
            // A BIOS install ends by dropping the link, so it waits for the info panel, the
            // CONNECT label and the board's receipt together.
            Until(() => !Hidden("InfoPanel") && Label == "CONNECT" && Log.Contains("board: received"));
            Assert.StartsWith("Bios update installed.", Shown("InfoPanel"));
            // The BIOS sits at sector 1, byte 65536.
            Assert.Equal(Served("bios.bin"), Flash(1 << 16, 8192));
        }

        [Fact]
        public void StalledBiosUploadIsAnErrorNotInstalled()
        {
            Boot();
            Connect();
            // With the local bios.bin gone the upload has nothing to send and stalls. The wait
            // takes either ending, then requires the error panel and no success panel.
            File.Delete(data + "/bios.bin");
            Do("call BiosInfo/UpdateButton.onClick");
            Until(() => Log.Contains("Update aborted.") || Log.Contains("Update finished."));
            Assert.False(Hidden("ErrorPanel"));
            Assert.True(Hidden("InfoPanel"));
        }

        [Fact]
        public void RepairGroupAndCoreFromLocalFile()
        {
            Boot();
            Connect();
            // The repair group writes sys.bin but leaves no fpga entry in the prefs.
            Bios.DoRepairScript(2);
            Until(() => Log.Contains("Update finished."));
            Assert.Equal(Served("sys.bin"), Flash(23 << 16, 8192));
            Assert.DoesNotContain("fpga=", Prefs);

            // A 100-byte file is refused by its size check before anything is sent, with the
            // message asserted below.
            File.WriteAllBytes(dir + "small.bin", new byte[100]);
            // The pattern i * 7 mod 256 makes a shifted or misplaced byte visible in the flash
            // compare.
            byte[] core = Enumerable.Range(0, 8000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(dir + "core.bin", core);
            Bios.DoRepairLocal(225);
            Do("pick " + dir + "small.bin");
            Assert.Equal("small.bin is 100 bytes, not a c225 file (8192 bytes).", Shown("InfoPanel"));
            Bios.DoRepairLocal(225);
            Do("pick " + dir + "core.bin");
            // Two "Update finished." lines cover the script repair and the local core repair.
            Until(() => Count("Update finished.") == 2);
            Assert.Contains("c225=local", Prefs);
            // Core 225 goes to sector 52, byte 52 << 16 = 3407872.
            Assert.Equal(core, Flash(52 << 16, 8000));
        }

        [Fact]
        public void ConsoleTerminalTextUploadDownloadAndPage()
        {
            Boot();
            Connect();
            Do("console cmd free");
            Until(() => Log.Contains("[0 used, 204 blocks free]"));
            // i ^ (i >> 8) makes every 256-byte page of the 64 KiB sector differ, so a page
            // written in the wrong place fails the compare.
            byte[] data = Enumerable.Range(0, 65536).Select(i => (byte)(i ^ i >> 8)).ToArray();
            File.WriteAllBytes(dir + "up.bin", data);
            // The command and the pick go in one Do, so the file dialog the command opens is
            // answered at once.
            Do("console cmd update-sector 60\npick " + dir + "up.bin");
            Until(() => !Bios.isUpdateRequest);
            Assert.Equal(data, Flash(60 << 16, 65536));
            Do("console cmd get-sector 60\npick " + dir + "down.bin");
            Until(() => File.Exists(dir + "down.bin"));
            Assert.Equal(data, File.ReadAllBytes(dir + "down.bin"));
            Do("console cmd get-page 4");
            Until(() => Log.Contains("00: 63 65 78 3D 42 4B")); // "cex=BK"
            // get-debug's reply is binary but opens no save dialog; the single Save counted below
            // is get-sector's.
            Do("console cmd get-debug"); // a binary reply, not a download
            Until(() => !Bios.isBiosRequest);
            Assert.Equal(1, Count("[file dialog] Save"));
        }

        [Fact]
        public void DebugDumpTraceAndMap()
        {
            Boot();
            Connect();
            DebugManager debug = Get<DebugManager>("DebugManager");
            Transform rows = Items("DebugList");
            debug.CaptureDebug();
            Until(() => !debug.doDebug);
            // A full capture fills 16 rows in the debug list.
            Assert.Equal(16, rows.childCount);
            Assert.Equal("10", Cell(rows, 1, 0));
            Assert.StartsWith("10 11 12", Cell(rows, 1, 1));
            Assert.Equal("PC $0000", Shown("PCText"));

            // Runs once with an address and once with an empty one; both must yield a 2550-byte
            // trace file.
            foreach (string address in new[] { "$1234", "" })
            {
                Get<TMP_InputField>("TraceAddress").text = address;
                debug.TraceDebug();
                Until(() => !debug.doTrace);
                Do("pick " + dir + "trace.bin");
                Assert.Equal(2550, new FileInfo(dir + "trace.bin").Length);
                File.Delete(dir + "trace.bin");
            }
            // $1234 in hex is 4660 in decimal, the argument the board logged.
            Assert.Contains("CMD: trace 4660", Log);
            // Only the run with an address logged a trace command with an argument.
            Assert.Equal(1, Count("CMD: trace "));

            debug.MapDebug();
            Until(() => !debug.doMap);
            Assert.Equal("0 used, 204 blocks free", Shown("MapStatusText"));
            Assert.Equal(14, rows.childCount); // blank row, then 13 ROM rows of the 204 game sectors
        }

        /// <summary>
        /// Records every frame the stream sends; it always reports connected and never has data to
        /// read.
        /// </summary>
        class Link : IComInterface
        {
            public List<byte[]> sent = new List<byte[]>();
            public void SetOnDataCallback(Action method) { }
            public void ScanDevices() { }
            public bool IsActiveScan() => false;
            public List<string> GetDeviceNames() => null;
            public void ConnectDevice(string name) { }
            public bool IsDeviceConnected() => true;
            public void Disconnect() { }
            public bool Available() => false;
            public byte[] Read() => null;
            public string ReadString() => null;
            /// <summary>
            /// Cloned so later changes to the passed array cannot alter the recorded frame.
            /// </summary>
            public void SendData(byte[] data) => sent.Add((byte[])data.Clone());
            public void SendString(string value) { }
            public void SendByte(byte value) => sent.Add(new[] { value });
        }

        [Fact]
        public void StreamIgnoresRepeatedCAndStartsEachReceiveClean()
        {
            byte[] data = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(dir + "f.bin", data);
            BKStreamManager s = new GameObject("S").AddComponent<BKStreamManager>();
            Link link = new Link();
            s.SetHelper(link);
            s.SetFilePath(dir + "f.bin");
            // Two 128-byte blocks: 256 bytes in two frames.
            s.blocks = 2;
            // Xmodem's packet number is static and shared, so it is reset before each stream.
            Xmodem.packet_number = 0;
            s.SendData(new[] { Xmodem.C });
            s.SendData(new[] { Xmodem.C });
            s.SendData(new[] { Xmodem.ACK });
            // Byte 3 of a frame is its first data byte, after the three header bytes, so 0 and 128
            // are the starts of the two frames.
            Assert.Equal(new byte[] { 0, 128 }, link.sent.Select(f => f[3])); // the second 'C' sends nothing

            s.StartReceive();
            s.ReceiveData(new byte[50]); // an aborted download's partial frame
            // A fresh StartReceive must drop the 50 bytes of the aborted download, or they would
            // prefix the data below.
            s.StartReceive();
            Xmodem.packet_number = 0;
            // The frames just sent are fed back as a download.
            foreach (byte[] frame in link.sent.ToArray()) s.ReceiveData(frame);
            s.ReceiveData(new[] { Xmodem.EOTRCV });
            // 256 bytes received, both frames, with the partial frame discarded.
            Assert.Equal(256, s.receivedBytes);
            Assert.Equal(data, BKStreamManager.sector.Take(256));
        }

        [Fact]
        public void StreamSendsEotWhenBlocksAreNotAWholeNumberOfFrames()
        {
            // 384 bytes = 3 blocks of 128, which is one 256-byte frame plus half of another.
            File.WriteAllBytes(dir + "f.bin", new byte[384]);
            BKStreamManager s = new GameObject("S").AddComponent<BKStreamManager>();
            Link link = new Link();
            s.SetHelper(link);
            s.SetFilePath(dir + "f.bin");
            s.blocks = 3;
            s.mode = 2; // 256-byte frames
            Xmodem.packet_number = 0;
            // Resets the static state left by earlier streams.
            Xmodem.state = -1;
            s.SendData(new[] { Xmodem.C });
            s.SendData(new[] { Xmodem.ACK });
            s.SendData(new[] { Xmodem.ACK });
            Assert.Equal(3, link.sent.Count);
            // The third send is the lone EOT after the two data frames; state 2 is where the
            // stream stands after sending it.
            Assert.Equal(new[] { Xmodem.EOTSEND }, link.sent[2]);
            Assert.Equal(2, Xmodem.state);
        }
    }
}
