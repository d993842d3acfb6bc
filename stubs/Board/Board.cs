// Stand-in for the game board: serves the board's side of the app's link (TCP on 127.0.0.1, or a
// serial line through a pseudo-terminal), with its flash kept in memory and saved to a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>The link as the project's Xmodem class writes to it.</summary>
public interface IComInterface
{
    void SendByte(byte b);
    void SendData(byte[] data);
}

namespace Board
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string flash = null, tty = null, version = "8.4";
            int port = -1;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--flash") flash = args[i + 1];
                else if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--tty") tty = args[i + 1];
                else if (args[i] == "--version") version = args[i + 1];
            }
            if (flash == null || (port < 0 && tty == null))
            {
                Console.Error.WriteLine("usage: Board --flash FILE [--port N] [--tty PATH] [--version 8.4]");
                return 2;
            }

            BoardServer board = new BoardServer(flash, version);
            if (port >= 0)
            {
                board.Start(port);
                Console.WriteLine("board: listening on 127.0.0.1:" + board.Port);
            }
            if (tty != null)
            {
                board.StartTty(tty);
                Console.WriteLine("board: serving " + tty);
            }
            ManualResetEventSlim stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            board.Stop();
            return 0;
        }
    }

    /// <summary>
    /// The board: flash, prefs and debug state, and the links. One TCP client is served at a time;
    /// a tty path is opened again whenever its far end goes away.
    /// Flash layout, in 64 KB sectors (the file holds sector n at byte n * 65536):
    ///   0       tables: FAT (bytes 0-254, one id each, 0xFF empty), owner id of sector n at
    ///           256 + n (0xFF free), prefs as "key=value\n" text from 1024 up to the first 0xFF
    ///   1-22    bios (update-bios)      23-35  sys (update-sys)      36-46  fpga (update-fpga)
    ///   47      homebrew screenshots    48     high scores (get-hss)  49-51  config (update-config, get-config)
    ///   52-255  games and cores, whole sectors each (save, erase, format; free, cat, map)
    /// </summary>
    public class BoardServer
    {
        public const int SectorSize = 0x10000;
        public const int SectorCount = 256;
        const int OwnersAt = 256, PrefsAt = 1024, FirstGame = 52, HssSector = 48;

        internal readonly object gate = new object(); // one command or byte at a time
        readonly byte[] flash = new byte[SectorCount * SectorSize];
        readonly Dictionary<string, string> prefs = new Dictionary<string, string>();
        readonly string path, version;
        int pc, traceStatus, dumpPage; // debug state: gr's PC, trace-status flags, gd's next page
        volatile bool running = true;
        TcpListener listener;
        TcpClient client;
        Thread tcpThread;

        public int Port { get; private set; }

        public BoardServer(string flashPath, string biosVersion)
        {
            path = flashPath;
            version = biosVersion;
            Array.Fill(flash, (byte)0xFF);
            if (File.Exists(path))
            {
                using (FileStream fs = File.OpenRead(path))
                {
                    for (int at = 0, n = 1; at < flash.Length && n > 0; at += n) n = fs.Read(flash, at, flash.Length - at);
                }
            }
            int end = Array.IndexOf(flash, (byte)0xFF, PrefsAt, SectorSize - PrefsAt);
            string text = Encoding.UTF8.GetString(flash, PrefsAt, (end < 0 ? SectorSize : end) - PrefsAt);
            foreach (string kv in text.Split('\n'))
            {
                int eq = kv.IndexOf('=');
                if (eq > 0) prefs[kv.Substring(0, eq)] = kv.Substring(eq + 1);
            }
            if (!prefs.ContainsKey("cex")) prefs["cex"] = "BK2STANDIN000001";
            if (!prefs.ContainsKey("pkg")) prefs["pkg"] = "0";
            Save();
        }

        /// <summary>Serves TCP on 127.0.0.1; port 0 takes a free port, read back from Port.</summary>
        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            tcpThread = new Thread(() =>
            {
                try
                {
                    while (running)
                    {
                        using (client = listener.AcceptTcpClient())
                        {
                            client.NoDelay = true; // each echo leaves as its own chunk
                            Console.WriteLine("board: client connected");
                            new Session(this, client.GetStream(), client.GetStream()).Run();
                            Console.WriteLine("board: client gone");
                        }
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }) { IsBackground = true };
            tcpThread.Start();
        }

        /// <summary>Serves a tty (one end of a socat pseudo-terminal pair) or any file path.</summary>
        public void StartTty(string ttyPath)
        {
            new Thread(() =>
            {
                while (running)
                {
                    try
                    {
                        using (FileStream rd = new FileStream(ttyPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
                        using (FileStream wr = new FileStream(ttyPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
                        {
                            new Session(this, rd, wr).Run();
                        }
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    Thread.Sleep(500);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            running = false;
            listener?.Stop();
            client?.Close();
            tcpThread?.Join(2000);
        }

        internal void Save()
        {
            byte[] text = Encoding.UTF8.GetBytes(string.Concat(Pairs()));
            Array.Fill(flash, (byte)0xFF, PrefsAt, SectorSize - PrefsAt);
            Array.Copy(text, 0, flash, PrefsAt, Math.Min(text.Length, SectorSize - PrefsAt));
            File.WriteAllBytes(path, flash);
        }

        IEnumerable<string> Pairs()
        {
            foreach (KeyValuePair<string, string> kv in prefs) yield return kv.Key + "=" + kv.Value + "\n";
        }

        internal void Execute(string line, Session link)
        {
            Console.WriteLine("board: " + line);
            int sp = line.IndexOf(' ');
            string name = sp < 0 ? line : line.Substring(0, sp);
            string rest = sp < 0 ? string.Empty : line.Substring(sp + 1).Trim();
            string[] args = rest.Split(',');
            int a0 = Arg(args, 0), a1 = Arg(args, 1);

            switch (name)
            {
                case "vn": link.Text("BitKit Bios " + version + "-stand-in"); return;
                case "get-pref":
                    string value;
                    link.Text(prefs.TryGetValue(rest, out value) ? value : string.Empty);
                    return;
                case "set-pref":
                    int comma = rest.IndexOf(',');
                    if (comma > 0)
                    {
                        prefs[rest.Substring(0, comma)] = rest.Substring(comma + 1);
                        Save();
                    }
                    link.Text(string.Empty);
                    return;
                case "get-fat": link.Binary(Bytes(0, 255)); return;
                case "free": link.Text(FreeText()); return;
                case "cat": link.Text(Catalogue()); return;
                case "erase":
                    Erase(a0);
                    Save();
                    link.Text(string.Empty);
                    return;
                case "format":
                    for (int i = 0; i < 255; i++) if (flash[i] < 224) Erase(flash[i]);
                    Save();
                    link.Text(string.Empty);
                    return;
                case "save":
                    Erase(a0);
                    int[] to = a0 >= 0 && a0 < 255 ? Allocate(a0, Math.Max(1, a1)) : null;
                    Save();
                    if (to == null) link.Text("Not enough free blocks");
                    else link.Upload(to);
                    return;
                case "update-sector":
                    if (a0 < 0 || a0 >= SectorCount) link.Text("Bad sector");
                    else link.Upload(new int[] { a0 });
                    return;
                case "update-bios": link.Upload(Range(1, 22)); return;
                case "update-sys": link.Upload(Range(23, 13)); return;
                case "update-fpga": link.Upload(Range(36, 11)); return;
                case "update-config": link.Upload(Range(49, 3)); return;
                case "get-sector":
                    if (a0 < 0 || a0 >= SectorCount) link.Text("Bad sector");
                    else link.Download(new int[] { a0 });
                    return;
                case "get-hss": link.Download(new int[] { HssSector }); return;
                case "get-config": link.Download(Range(49, 3)); return;
                case "get-page":
                    if (a0 < 0 || a0 >= SectorCount * 256) link.Text("Bad page");
                    else link.Binary(Bytes(a0 * 256, 256));
                    return;
                case "gd":
                case "get-debug":
                    // a made-up RAM: byte j of page p is p + j
                    byte[] ram = new byte[256];
                    for (int j = 0; j < 256; j++) ram[j] = (byte)(dumpPage + j);
                    dumpPage = (dumpPage + 1) % 256;
                    link.Binary(ram);
                    return;
                case "gr":
                case "get-reg":
                    dumpPage = 0; // the page dump starts again after the registers
                    link.Binary(new byte[] { (byte)(pc >> 8), (byte)pc });
                    return;
                case "trace":
                    pc = a0;
                    traceStatus = 2; // recording; the next status read reports it finished
                    link.Text(string.Empty);
                    return;
                case "trace-status":
                    link.Binary(new byte[] { (byte)traceStatus });
                    if (traceStatus == 2) traceStatus = 1;
                    return;
                case "map": link.Text(MapText()); return;
                case "":
                case "spi-init":
                case "spi-close":
                case "reset":
                    link.Text(string.Empty);
                    return;
                default: link.Text("Unknown command " + name); return;
            }
        }

        static int Arg(string[] args, int i)
        {
            int v;
            return i < args.Length && int.TryParse(args[i].Trim(), out v) ? v : -1;
        }

        static int[] Range(int first, int count)
        {
            int[] r = new int[count];
            for (int i = 0; i < count; i++) r[i] = first + i;
            return r;
        }

        byte[] Bytes(int at, int count)
        {
            byte[] b = new byte[count];
            Array.Copy(flash, at, b, 0, count);
            return b;
        }

        List<int> FreeSectors()
        {
            List<int> free = new List<int>();
            for (int s = FirstGame; s < SectorCount; s++) if (flash[OwnersAt + s] == 0xFF) free.Add(s);
            return free;
        }

        string FreeText()
        {
            int free = FreeSectors().Count;
            return (SectorCount - FirstGame - free) + " used, " + free + " blocks free";
        }

        int SizeOf(int id)
        {
            int n = 0;
            for (int s = FirstGame; s < SectorCount; s++) if (flash[OwnersAt + s] == id) n++;
            return n;
        }

        void Erase(int id)
        {
            if (id < 0 || id >= 255) return;
            for (int i = 0; i < 255; i++) if (flash[i] == id) flash[i] = 0xFF;
            for (int s = FirstGame; s < SectorCount; s++)
            {
                if (flash[OwnersAt + s] != id) continue;
                flash[OwnersAt + s] = 0xFF;
                Array.Fill(flash, (byte)0xFF, s * SectorSize, SectorSize);
            }
        }

        /// <summary>Enters id in the first empty FAT entry and gives it the lowest free sectors.</summary>
        int[] Allocate(int id, int count)
        {
            List<int> free = FreeSectors();
            int slot = Array.IndexOf(flash, (byte)0xFF, 0, 255);
            if (free.Count < count || slot < 0) return null;
            flash[slot] = (byte)id;
            int[] to = free.GetRange(0, count).ToArray();
            foreach (int s in to) flash[OwnersAt + s] = (byte)id;
            return to;
        }

        string Catalogue()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 255; i++)
            {
                int id = flash[i];
                if (id == 0xFF) continue;
                char type = id >= 224 ? 'S' : id >= 186 && id <= 189 ? 'H' : 'G';
                if (sb.Length > 0) sb.Append("\n\r");
                sb.Append("ID: " + id.ToString("X2") + ", TYPE: " + type + ", SIZE: " + SizeOf(id).ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>Rows of 16 game sectors, "SSS:" then each owner id or "..", then the free line.</summary>
        string MapText()
        {
            StringBuilder sb = new StringBuilder();
            for (int s = FirstGame; s < SectorCount; s++)
            {
                if ((s - FirstGame) % 16 == 0) sb.Append(s == FirstGame ? "" : "\n\r").Append(s.ToString("X3")).Append(':');
                int owner = flash[OwnersAt + s];
                sb.Append(' ').Append(owner == 0xFF ? ".." : owner.ToString("X2"));
            }
            return sb.Append("\n\r").Append(FreeText()).ToString();
        }

        internal void Clear(int[] sectors)
        {
            foreach (int s in sectors) Array.Fill(flash, (byte)0xFF, s * SectorSize, SectorSize);
        }

        /// <summary>Copies between a run of bytes and the listed sectors, seen end to end; past the last sector nothing is copied.</summary>
        internal void Copy(int[] sectors, int offset, byte[] data, int at, int count, bool write)
        {
            for (int i = 0; i < count && offset + i < sectors.Length * SectorSize; i++)
            {
                int f = sectors[(offset + i) / SectorSize] * SectorSize + (offset + i) % SectorSize;
                if (write) flash[f] = data[at + i];
                else data[at + i] = flash[f];
            }
        }
    }

    /// <summary>
    /// One open link: echoes each byte in the byte-by-byte mode, runs each command line and carries
    /// XMODEM uploads (the board receives) and downloads (the board sends).
    /// </summary>
    class Session : IComInterface
    {
        const int Gap = 100; // ms between writes that must reach the app as separate chunks
        enum Mode { Command, Upload, Download }

        readonly BoardServer board;
        readonly Stream input, output;
        readonly object writeLock = new object();
        readonly List<byte> line = new List<byte>();
        readonly List<byte> rx = new List<byte>(); // upload frame being received
        bool echo = true; // per-character echo until the app sends ENQ
        volatile Mode mode = Mode.Command;
        volatile bool frameSeen; // upload: a frame has started arriving, so no more 'C'
        int uploads; // upload count, so an old 'C' sender stops
        int[] sectors; // upload target or download source
        int frames, offset; // frames taken (upload) or acknowledged (download); bytes taken
        bool started, eotSent; // download

        public Session(BoardServer board, Stream input, Stream output)
        {
            this.board = board;
            this.input = input;
            this.output = output;
        }

        public void Run()
        {
            byte[] buf = new byte[4096];
            try
            {
                for (int n; (n = input.Read(buf, 0, buf.Length)) > 0; )
                {
                    lock (board.gate)
                    {
                        for (int i = 0; i < n; i++) OnByte(buf[i]);
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            mode = Mode.Command;
        }

        public void SendByte(byte b)
        {
            SendData(new byte[] { b });
        }

        public void SendData(byte[] data)
        {
            lock (writeLock)
            {
                try
                {
                    output.Write(data, 0, data.Length);
                    output.Flush();
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }

        void Send(string text)
        {
            SendData(Encoding.UTF8.GetBytes(text));
        }

        internal void Text(string body)
        {
            Send(body + "\n\r>");
        }

        /// <summary>Two leading bytes (LF CR), the payload, then LF CR '>'.</summary>
        internal void Binary(byte[] payload)
        {
            byte[] reply = new byte[payload.Length + 5];
            reply[0] = 0x0A;
            reply[1] = 0x0D;
            payload.CopyTo(reply, 2);
            reply[reply.Length - 3] = 0x0A;
            reply[reply.Length - 2] = 0x0D;
            reply[reply.Length - 1] = (byte)'>';
            SendData(reply);
        }

        internal void Upload(int[] target)
        {
            board.Clear(target);
            sectors = target;
            frames = 0;
            offset = 0;
            rx.Clear();
            frameSeen = false;
            mode = Mode.Upload;
            Send("Xmodem file receive\n\r");
            int upload = ++uploads;
            // 'C' a frame's time after the reply, then every 3 s (at most 10 times) until a frame
            // starts arriving; never once one has.
            new Thread(() =>
            {
                for (int i = 0; i < 10; i++)
                {
                    Thread.Sleep(i == 0 ? Gap : 3000);
                    lock (board.gate)
                    {
                        if (mode != Mode.Upload || frameSeen || upload != uploads) return;
                        SendByte(Xmodem.C);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        internal void Download(int[] source)
        {
            sectors = source;
            frames = 0;
            started = false;
            eotSent = false;
            mode = Mode.Download;
            Send("Start Xmodem file transfer\n\r");
        }

        void OnByte(byte b)
        {
            if (mode == Mode.Upload && UploadByte(b)) return;
            if (mode == Mode.Download && DownloadByte(b)) return;

            if (b == 0x0F || b == 0x05)
            {
                // handshake: 0x0F keeps the per-character echo, ENQ turns to single writes
                echo = b == 0x0F;
                line.Clear();
                Send("\n\r>");
                return;
            }
            if (echo) SendByte(b);
            if (b != 0x0A)
            {
                if (b != 0x0D) line.Add(b);
                return;
            }
            string cmd = Encoding.UTF8.GetString(line.ToArray()).Trim();
            line.Clear();
            if (echo) Thread.Sleep(Gap); // the reply must come in a later chunk than the LF echo
            board.Execute(cmd, this);
        }

        /// <summary>Takes one byte of an upload; false when the byte ends it and is a command byte.</summary>
        bool UploadByte(byte b)
        {
            if (rx.Count == 0)
            {
                if (b == Xmodem.EOTSEND)
                {
                    frameSeen = true;
                    mode = Mode.Command;
                    SendByte(Xmodem.ACK);
                    board.Save();
                    Console.WriteLine("board: received " + offset + " bytes");
                    Thread.Sleep(Gap); // the prompt must be a chunk of its own after the EOT's ACK
                    Text(string.Empty);
                    return true;
                }
                // headers 1, 2, 3 carry 128, 256, 512 bytes (Xmodem.Send)
                if (b < 1 || b > 3)
                {
                    mode = Mode.Command;
                    return false;
                }
            }
            frameSeen = true;
            rx.Add(b);
            int size = 128 << (rx[0] - 1);
            if (rx.Count < size + 5) return true;

            byte[] f = rx.ToArray();
            rx.Clear();
            bool good = f[1] == (byte)(255 - f[2]) && Xmodem.Crc16(f, 3, size) == (f[size + 3] << 8 | f[size + 4]);
            if (good && f[1] == (byte)(frames + 1))
            {
                board.Copy(sectors, offset, f, 3, size, true);
                offset += size;
                frames++;
            }
            else if (!good || f[1] != (byte)frames)
            {
                SendByte(Xmodem.NAK);
                return true;
            }
            SendByte(Xmodem.ACK); // a repeat of the last frame is acknowledged again, not stored
            return true;
        }

        /// <summary>Takes one byte of a download; false when the byte ends it and is a command byte.</summary>
        bool DownloadByte(byte b)
        {
            if (b != Xmodem.C && b != Xmodem.ACK && b != Xmodem.NAK)
            {
                mode = Mode.Command;
                return false;
            }
            if (b == Xmodem.C)
            {
                // only the first 'C' starts the transfer; the app repeats it every 2 s until data comes
                if (!started)
                {
                    started = true;
                    SendFrame();
                }
            }
            else if (started && eotSent)
            {
                if (b == Xmodem.ACK) mode = Mode.Command;
                else SendByte(Xmodem.EOTRCV);
            }
            else if (started)
            {
                if (b == Xmodem.ACK) frames++;
                if (frames == sectors.Length * BoardServer.SectorSize / 128)
                {
                    eotSent = true;
                    SendByte(Xmodem.EOTRCV);
                }
                else SendFrame();
            }
            return true;
        }

        /// <summary>Frame number "frames" of the download as the app's Xmodem frames it: SOH, 128 bytes.</summary>
        void SendFrame()
        {
            byte[] chunk = new byte[128];
            board.Copy(sectors, frames * 128, chunk, 0, 128, false);
            Xmodem.packet_number = frames;
            Xmodem.Send(this, chunk, 1, 1);
        }
    }
}
