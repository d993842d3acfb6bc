using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using Xunit;

// The scene is global, so these run alone, one after another.
[CollectionDefinition("scene", DisableParallelization = true)]
public class SceneCollection { }

/// <summary>The app's jobs from its start (Main), driven by the user's typed actions.</summary>
[Collection("scene")]
public class StartTests : IDisposable
{
    // stubs/server on a loopback port; the update XMLs' target URLs name port 8000, so they are pointed here.
    static readonly string Server = Serve();
    readonly string data = Path.Combine(Path.GetTempPath(), "start-tests-" + Guid.NewGuid().ToString("N"));

    static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static string Serve()
    {
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "server"))) root = Path.GetDirectoryName(root);
        root = Path.Combine(root, "stubs", "server");
        string url = "http://127.0.0.1:" + FreePort() + "/";
        HttpListener http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext c = http.GetContext();
                string file = Path.Combine(root, c.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(file))
                {
                    byte[] body = File.ReadAllBytes(file);
                    if (file.EndsWith(".xml")) body = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(body).Replace("http://127.0.0.1:8000/", url));
                    c.Response.OutputStream.Write(body, 0, body.Length);
                }
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return url;
    }

    void Start(string server)
    {
        Player.Reset();
        Main.Setup(new[] { "--address", "127.0.0.1", "--port", "1", "--server", server, "--data", data });
    }

    // Runs the typed actions; returns what was printed.
    static string Run(string actions)
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try { Player.Run(new StringReader(actions)); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    static T Get<T>(string name) { return GameObject.Find(name).GetComponent<T>(); }

    static string Texts(string name)
    {
        return string.Join(",", Array.ConvertAll(GameObject.Find(name).GetComponentsInChildren<TMP_Text>(), t => t.text));
    }

    public void Dispose()
    {
        Player.Reset();
        try { Directory.Delete(data, true); } catch (IOException) { }
    }

    [Fact]
    public void MainScreenLoadsTheUpdateListAndManifestOrSaysTheInternetIsMissing()
    {
        Start(Server);
        string shown = Run("wait 0.5\nshow MainConnectButton\nshow FirmInfoList\nshow GameList\nshow BiosPanel");
        Assert.Contains("Label  \"CONNECT\"", shown);
        Assert.Contains("UpdatePrefab(Clone)  \"Release 12: system and FPGA files.\"", shown);
        Assert.Contains("MamePrefab(Clone)  \"orbit.zip\"", shown);
        Assert.Contains("BiosPanel  isHidden", shown);

        Start("http://127.0.0.1:" + FreePort() + "/");
        shown = Run("wait 0.5\nshow BiosPanel");
        Assert.DoesNotContain("isHidden", shown);
        Assert.Contains("Internet connection not found.\\n\\nCheck settings and restart app", shown);
    }

    [Fact]
    public void SettingsAreKeptAcrossARestart()
    {
        Start(Server);
        Run("call ComDropdown.value 2\ncall SoundToggle.isOn false\ncall ConfigManager.SetNickname BK-1200\ncall DebugToggle.isOn true");
        Assert.True(GameObject.Find("DebugConsole") != null);

        Start(Server);
        Run("wait 0.2");
        ConfigManager config = Get<ConfigManager>("ConfigManager");
        Assert.Equal(BKResources.ComMethodSerial, config.GetComMethod());
        Assert.Equal(2, Get<TMP_Dropdown>("ComDropdown").value);
        Assert.False(Get<UnityEngine.UI.Toggle>("SoundToggle").isOn);
        Assert.Equal(0f, AudioListener.volume);
        Assert.Equal("BK-1200", config.nickname);
        // The code turns the debug console off at every start.
        Assert.False(Get<UnityEngine.UI.Toggle>("DebugToggle").isOn);
        Assert.True(GameObject.Find("DebugConsole") == null);
    }

    [Fact]
    public void TestFatShowsTheConnectedScreenAndConnectLeavesIt()
    {
        Start(Server);
        Run("wait 0.2\nconsole testfat h");
        Assert.Equal("DISCONNECT", Texts("MainConnectButton"));
        Assert.Equal("DRIFT,12,ORBIT,13", Texts("InstalledList"));

        Run("call BKManager.Connect");
        Assert.Equal("CONNECT", Texts("MainConnectButton"));
        Assert.Equal("", Texts("InstalledList"));
        Assert.False(Get<BiosManager>("BiosManager").isTestMode);
    }

    [Fact]
    public void KitsDraggedOntoAliasesAddAndRemoveThem()
    {
        Application.persistentDataPath = data;
        PlayerPrefs.SetString("Bitkits", "BK-1200|BK-1300");
        Start(Server);
        const string second = "BitkitList/Viewport/ItemsButtons/#1";
        Run("call AliasList/Viewport.OnDrop KitPrefab(Clone)");
        Assert.Equal("BK1200", Texts("AliasList"));
        Run("call AliasPrefab(Clone).OnDrop " + second);
        Assert.Equal("BK1300", Texts("AliasList"));
        Run("call AliasList/Viewport.OnDrop KitPrefab(Clone)");
        Assert.Equal("BK1300,BK1200", Texts("AliasList"));
        Run("call BitkitList/Viewport.OnDrop " + second);
        Assert.Equal("BK1200", Texts("AliasList"));
    }
}
