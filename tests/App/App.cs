extern alias board;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using Xunit;
using BoardServer = board::Board.BoardServer;

// The scene is global, so these run alone, one after another.
[CollectionDefinition("scene", DisableParallelization = true)]
public class SceneCollection { }

/// <summary>The app's job tests' plumbing: a temporary folder (the app's data in data/), the update server
/// replacement, the board stand-in on loopback, the app as Main starts it, typed actions with what they print.</summary>
public abstract class App : IDisposable
{
    protected const int S = 0x10000;
    protected const int Clock = 0; // Until's pace: frames paced to the clock, 0.1 s of game time a step
    protected static readonly string Root = FindRoot();
    protected readonly string dir = Directory.CreateTempSubdirectory("app").FullName + "/", data;
    protected BoardServer board;
    readonly TextWriter stdout = Console.Out, log;
    readonly StringWriter text = new StringWriter();
    HttpListener http;

    // Standard output (the app's and the board's) is kept for the whole test.
    protected App()
    {
        data = Application.persistentDataPath = Directory.CreateDirectory(dir + "data").FullName;
        log = TextWriter.Synchronized(text);
        Console.SetOut(log);
    }

    public virtual void Dispose()
    {
        Player.Reset();
        board?.Stop();
        http?.Close();
        Console.SetOut(stdout);
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    static string FindRoot()
    {
        string d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "Program.sln"))) d = Path.GetDirectoryName(d);
        return d;
    }

    protected static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Serves a folder (stubs/server unless named) on loopback in place of the last one; the XMLs' target URLs name
    // port 8000, so they are pointed here. Returns the base URL.
    protected string Serve(string root = null)
    {
        root = root ?? Root + "/stubs/server";
        string url = "http://127.0.0.1:" + FreePort() + "/";
        http?.Close();
        HttpListener h = http = new HttpListener();
        h.Prefixes.Add(url);
        h.Start();
        new Thread(() =>
        {
            try
            {
                for (HttpListenerContext c; (c = h.GetContext()) != null; c.Response.Close())
                {
                    string f = root + c.Request.Url.AbsolutePath;
                    byte[] b = File.Exists(f) ? File.ReadAllBytes(f) : null;
                    if (f.EndsWith(".xml") && b != null) b = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(b).Replace("http://127.0.0.1:8000/", url));
                    b = Reply(f, b);
                    c.Response.StatusCode = b == null ? 404 : 200;
                    c.Response.OutputStream.Write(b ?? new byte[0]);
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        return url;
    }

    // What the server sends for a file (null: not found).
    protected virtual byte[] Reply(string file, byte[] body) { return body; }

    // A flash image: the ids in the first FAT entries and sectors from 52, a core (225) on all but the free sectors.
    protected static byte[] Seed(int free, params byte[] ids)
    {
        byte[] f = Enumerable.Repeat((byte)0xFF, 256 * S).ToArray();
        ids.Concat(new byte[] { 225 }).ToArray().CopyTo(f, 0);
        for (int s = 52; s < 256 - free; s++) f[256 + s] = s - 52 < ids.Length ? ids[s - 52] : (byte)225;
        return f;
    }

    // The board stand-in on loopback in place of the last one, on dir/flash.bin (written first if given).
    protected void Board(byte[] flash = null, int port = 0)
    {
        board?.Stop();
        if (flash != null) File.WriteAllBytes(dir + "flash.bin", flash);
        board = new BoardServer(dir + "flash.bin", "8.4");
        board.Start(port);
    }

    // The app as Main starts it: on the board if one runs (else port 1), with this server (else stubs/server).
    protected void Start(string server = null)
    {
        Player.Reset();
        Main.Setup(new[] { "--address", "127.0.0.1", "--port", (board?.Port ?? 1).ToString(), "--server", server ?? Serve(), "--data", data });
    }

    protected string Log { get { lock (log) return text.ToString(); } }

    // Runs the user's typed actions; returns what was printed meanwhile.
    protected string Do(params string[] lines)
    {
        int from = Log.Length;
        Player.Run(new StringReader(string.Join("\n", lines)));
        return Log.Substring(from);
    }

    // Frames until done: paced to the clock (the handshake's timeouts count game time), or pace ms apart.
    protected static void Until(Func<bool> done, int pace = 1)
    {
        for (Stopwatch sw = Stopwatch.StartNew(); !done(); )
        {
            Assert.True(sw.Elapsed.TotalSeconds < 90, "timed out");
            if (pace == Clock) Player.Wait(0.1f);
            else { Player.Frame(); Thread.Sleep(pace); }
        }
    }

    // An object by its path: the first of the name in the scene, then its children by name.
    protected static GameObject Find(string path)
    {
        string[] p = path.Split('/');
        Transform t = GameObject.Find(p[0]).transform;
        foreach (string c in p.Skip(1)) t = t.Find(c);
        return t.gameObject;
    }

    protected static T Get<T>(string path) { return Find(path).GetComponent<T>(); }
    protected static string Text(string path) { return Get<TMP_Text>(path).text; }
    protected static Transform Items(string list) { return Find(list + "/Viewport/ItemsButtons").transform; }

    // The titles (first texts) of a list's rows, in screen order.
    protected static string[] Rows(string list)
    {
        Transform items = Items(list);
        return Enumerable.Range(0, items.childCount).Select(i => items.GetChild(i).GetComponentsInChildren<TMP_Text>()[0].text).ToArray();
    }
}
