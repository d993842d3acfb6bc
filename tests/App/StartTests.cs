/*
 * Starts the app, often more than once per test, and checks its start-up jobs: the update list and
 * manifest from the server or an offline message, settings surviving a restart, the testfat view,
 * and dragging kits to and from the alias list.
 */
using System;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>The app's jobs from its start (Main), driven by the user's typed actions.</summary>
[Collection("scene")]
public class StartTests : App
{
    static string Texts(string name)
    {
        // All TMP texts under the named object joined with commas, for example
        // "DRIFT,12,ORBIT,13".
        return string.Join(",", Array.ConvertAll(Find(name).GetComponentsInChildren<TMP_Text>(), t => t.text));
    }

    [Fact]
    public void MainScreenLoadsTheUpdateListAndManifestOrSaysTheInternetIsMissing()
    {
        Start();
        string shown = Do("wait 0.5\nshow MainConnectButton\nshow FirmInfoList\nshow GameList\nshow BiosPanel");
        Assert.Contains("Label  \"CONNECT\"", shown);
        Assert.Contains("UpdatePrefab(Clone)  \"Release 12: system and FPGA files.\"", shown);
        Assert.Contains("MamePrefab(Clone)  \"orbit.zip\"", shown);
        Assert.Contains("BiosPanel  isHidden", shown);

        // Pointed at a loopback port from FreePort, the start reaches no server, and the BIOS
        // panel shows the no-internet message.
        Start("http://127.0.0.1:" + FreePort() + "/");
        shown = Do("wait 0.5\nshow BiosPanel");
        Assert.DoesNotContain("isHidden", shown);
        // The shown text keeps the newlines escaped as \n.
        Assert.Contains("Internet connection not found.\\n\\nCheck settings and restart app", shown);
    }

    [Fact]
    public void SettingsAreKeptAcrossARestart()
    {
        Start();
        // ComDropdown value 2 selects the serial method, as checked after the restart.
        Do("call ComDropdown.value 2\ncall SoundToggle.isOn false\ncall ConfigManager.SetNickname BK-1200\ncall DebugToggle.isOn true");
        Assert.True(GameObject.Find("DebugConsole") != null);

        Start();
        Do("wait 0.2");
        ConfigManager config = Get<ConfigManager>("ConfigManager");
        Assert.Equal(BKResources.ComMethodSerial, config.GetComMethod());
        Assert.Equal(2, Get<TMP_Dropdown>("ComDropdown").value);
        Assert.False(Get<UnityEngine.UI.Toggle>("SoundToggle").isOn);
        // With sound off, the listener volume is 0 after the restart.
        Assert.Equal(0f, AudioListener.volume);
        Assert.Equal("BK-1200", config.nickname);
        // The code turns the debug console off at every start.
        Assert.False(Get<UnityEngine.UI.Toggle>("DebugToggle").isOn);
        Assert.True(GameObject.Find("DebugConsole") == null);
    }

    [Fact]
    public void TestFatShowsTheConnectedScreenAndConnectLeavesIt()
    {
        Start();
        // The testfat console command with argument h shows the connected screen and an installed
        // list without a board.
        Do("wait 0.2\nconsole testfat h");
        Assert.Equal("DISCONNECT", Texts("MainConnectButton"));
        Assert.Equal("DRIFT,12,ORBIT,13", Texts("InstalledList"));

        // Connect here disconnects: the button reads CONNECT again, the installed list empties and
        // test mode ends.
        Do("call BKManager.Connect");
        Assert.Equal("CONNECT", Texts("MainConnectButton"));
        Assert.Equal("", Texts("InstalledList"));
        Assert.False(Get<BiosManager>("BiosManager").isTestMode);
    }

    [Fact]
    public void KitsDraggedOntoAliasesAddAndRemoveThem()
    {
        // Kits are stored with a dash and shown without it, as BK1200.
        PlayerPrefs.SetString("Bitkits", "BK-1200|BK-1300");
        Start();
        const string second = "BitkitList/Viewport/ItemsButtons/#1";
        // Dropping the first kit on the alias list adds it.
        Do("call AliasList/Viewport.OnDrop KitPrefab(Clone)");
        Assert.Equal("BK1200", Texts("AliasList"));
        // A kit dropped on an alias replaces that alias.
        Do("call AliasPrefab(Clone).OnDrop " + second);
        Assert.Equal("BK1300", Texts("AliasList"));
        // Dropped on the list again, the first kit goes after BK1300.
        Do("call AliasList/Viewport.OnDrop KitPrefab(Clone)");
        Assert.Equal("BK1300,BK1200", Texts("AliasList"));
        // Dropping a kit back on the kit list removes it from the aliases.
        Do("call BitkitList/Viewport.OnDrop " + second);
        Assert.Equal("BK1200", Texts("AliasList"));

        // With dragging off for every kit, none of these three drops changes the aliases.
        foreach (DragDrop kit in Items("BitkitList").GetComponentsInChildren<DragDrop>()) kit.dragable = false;   // locked kits
        Do("call AliasList/Viewport.OnDrop " + second, "call AliasPrefab(Clone).OnDrop " + second, "call BitkitList/Viewport.OnDrop KitPrefab(Clone)");
        Assert.Equal("BK1200", Texts("AliasList"));
    }
}
