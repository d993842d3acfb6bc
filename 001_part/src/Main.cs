// The app's start, in place of the Unity scene (which is not part of the project): the managers and interfaces on
// named objects, just the UI objects, children and templates the code looks up or binds, their wiring, then the
// player loop on standard input.
// Settings: --address A --port P (the board; default BKResources' WiFi address and port), --server URL (the update
// server's base; default the code's own), --data DIR (Application.persistentDataPath).
using System;
using Leguar.SegmentDisplay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

Main.Setup(args);
Player.Run(Console.In);

public static class Main
{
    static GameObject canvas, templates;

    /// <summary>Reads the settings and builds the scene; the player loop wakes it on its first frame.</summary>
    public static void Setup(string[] args)
    {
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            string v = args[i + 1];
            switch (args[i])
            {
                case "--address": BKResources.WiFiAddress = v; break;
                case "--port": BKResources.WiFiPort = int.Parse(v); break;
                case "--server": BKResources.SetServer(v); break;
                case "--data": Application.persistentDataPath = v; break;
                default: throw new ArgumentException("unknown setting " + args[i]);
            }
        }

        canvas = Add("Canvas", null, typeof(Canvas), typeof(CanvasScaler));
        templates = Add("Templates", canvas);

        // The managers. Components wake in the order they are added: BiosManager (which adds BKStreamManager)
        // before ConfigManager, whose Awake sets the link up through BKManager and BiosManager.ConfigHelper.
        GameObject ble = Add("BLEInterface", null, typeof(BLEInterface));
        GameObject serial = Add("SerialInterface", null, typeof(SerialInterface));
        GameObject tcp = Add("TCPInterface", null, typeof(TCPInterface));
        GameObject api = Add("APIManager", null, typeof(APIManager));
        BiosManager bios = Add("BiosManager", null, typeof(BiosManager)).GetComponent<BiosManager>();
        BKManager bk = Add("BKManager", null, typeof(BKManager)).GetComponent<BKManager>();
        ConfigManager config = Add("ConfigManager", null, typeof(ConfigManager)).GetComponent<ConfigManager>();
        DebugManager debug = Add("DebugManager", null, typeof(DebugManager)).GetComponent<DebugManager>();
        GameObject scores = Add("ScoresInterface", null, typeof(ScoresInterface));
        GameObject profile = Add("ProfileInterface", null, typeof(ProfileInterface));

        bk.bleInterface = ble; bk.serialInterface = serial; bk.tcpInterface = tcp;
        bk.biosManager = bios.gameObject; bk.apiManager = api; bk.configManager = config.gameObject;
        bk.scoresInterface = scores; bk.profileInterface = profile;
        bios.bkManager = bk.gameObject; bios.bleInterface = ble; bios.serialInterface = serial; bios.apiManager = api;
        bios.configManager = config.gameObject; bios.debugManager = debug.gameObject;
        config.bkManager = bk.gameObject;

        GameObject downloadPanel = Panel("DownloadPanel", canvas);
        Menu(bk, downloadPanel);
        Settings(config, downloadPanel);
        Updates(bios, bk);
        Debugging(debug);
        GameInterface games = Games(bk, bios, api, config);
        Homebrew(bk, bios, api, config, games.gameObject, bk.menu);
    }

    // The main menu: connect button, menu buttons, the pair and WiFi dialogs, sounds and the startup "2".
    static void Menu(BKManager bk, GameObject downloadPanel)
    {
        bk.menu = Add("Menu", canvas, typeof(CanvasGroup));
        bk.uploader = Add("Uploader", canvas);
        bk.uploader.SetActive(false);
        bk.connectButton = Button("MainConnectButton", bk.menu, "CONNECT");
        bk.buttons = Add("Buttons", bk.menu);
        bk.elements = new[] { Button("GamesButton", bk.buttons, "GAMES"), Button("UpdatesButton", bk.buttons, "UPDATES"),
            Button("SettingsButton", bk.buttons, "SETTINGS") };
        bk.adminButton = Add("AdminButton", bk.menu);
        bk.debugButton = Add("DebugMenuButton", bk.menu);
        bk.electric = Add("Electric", bk.menu);
        bk.number2 = Add("Number2", bk.menu, typeof(CanvasGroup));
        bk.number2.transform.localScale = new Vector3(167f, 167f, 1f);
        bk.number2.GetComponent<CanvasGroup>().alpha = 0f;
        bk.statusText = Add("StatusText", bk.menu, typeof(Text)).GetComponent<Text>();
        bk.downloadPanel = downloadPanel;
        bk.firmMsgPanel = Panel("FirmMsgPanel", canvas);
        Text("Message", bk.firmMsgPanel, "");

        bk.pairPanel = Panel("PairPanel", canvas);
        GameObject pairText = Add("PairText", bk.pairPanel);
        Text("Discovered", pairText, "");
        Text("NotFound", pairText, "");
        Button("ConnectButton", bk.pairPanel, "CONNECT");
        GameObject devices = Add("DeviceButtons", bk.pairPanel);
        GameObject device = Button("DevicePrefab", devices, "");
        device.GetComponent<Button>().onClick.AddListener(() => bk.SelectDevice(device));  // TODO: retarget to clone
        bk.wifiPanel = Panel("WifiPanel", canvas);
        Text("Message", bk.wifiPanel, "");
        Button("OKButton", bk.wifiPanel, "OK");

        foreach (string sound in new[] { "AudioConnected", "AudioError", "AudioDisconnected" })
            Add(sound, canvas, typeof(AudioSource));
    }

    // The settings page: version, sound, debug console, link choice, the screen size (disabled by the code).
    static void Settings(ConfigManager config, GameObject downloadPanel)
    {
        config.view = Add("SettingsView", canvas, typeof(CanvasGroup));
        config.versionText = Text("VersionText", config.view, "");
        config.downloadPanel = downloadPanel;
        config.elements = new[] { Button("BackButton", config.view, "BACK") };
        config.soundSetting = Add("SoundToggle", config.view, typeof(Toggle));
        config.soundSetting.GetComponent<Toggle>().onValueChanged.AddListener(config.SetSound);
        config.debugSetting = Add("DebugToggle", config.view, typeof(Toggle));
        config.debugSetting.GetComponent<Toggle>().onValueChanged.AddListener(config.EnableDebug);
        config.comSetting = Add("ComDropdown", config.view, typeof(TMP_Dropdown));
        config.comSetting.GetComponent<TMP_Dropdown>().onValueChanged.AddListener(config.SetConnection);
        config.screenSetting = Add("ScreenSlider", config.view, typeof(Slider));
        config.debugConsole = Add("DebugConsole", canvas);
        config.debugConsole.SetActive(false);
        // TODO AliasPanel (kit names and aliases, DragDrop items)
    }

    // The updates page: firmware and BIOS info, notes, cores (options), install filter and the dialogs.
    static void Updates(BiosManager bios, BKManager bk)
    {
        bios.view = Add("UpdatesView", canvas, typeof(CanvasGroup));
        Add("InstallFilter", bios.view, typeof(TMP_Dropdown));
        bios.scoresView = Add("ScoresView", canvas);
        bios.uploaderView = bk.uploader;
        bios.firmInfo = Info("FirmInfo", bios.view);
        bios.biosInfo = Info("BiosInfo", bios.view);
        bios.infoText = Text("InfoText", bios.view, "");
        bios.firmButton = Button("FirmButton", bios.view, "DOWNLOAD").GetComponent<Button>();
        bios.biosButton = Button("BiosButton", bios.view, "DOWNLOAD").GetComponent<Button>();
        bios.wizardButton = Button("WizardButton", bios.view, "").GetComponent<Button>();
        bios.elements = new[] { bios.firmButton.gameObject, bios.biosButton.gameObject, bios.wizardButton.gameObject };
        bios.firmInfoList = List("FirmInfoList", bios.view);
        Text("UpdatePrefab", templates, "");

        bios.updatePanel = Panel("UpdatePanel", canvas);
        Text("Title", bios.updatePanel, "");
        Text("Percent", Add("ProgressBar_Update", bios.updatePanel, typeof(Slider)), "");
        Text("Message", bios.updatePanel, "");
        bios.infoPanel = Panel("InfoPanel", canvas);
        Text("Message", bios.infoPanel, "");
        bios.errorPanel = Panel("ErrorPanel", canvas);
        Text("Message", bios.errorPanel, "");
        bios.connMsgPanel = Panel("ConnMsgPanel", canvas);
        Text("Message", bios.connMsgPanel, "");
        bios.biosPanel = Panel("BiosPanel", canvas);
        Text("Message", bios.biosPanel, "");
        bios.hssPanel = Panel("HSSPanel", canvas);
        Text("Percent", Add("ProgressBar_HSS", bios.hssPanel, typeof(Slider)), "");

        // OptionsPanel / child 0 holds the core list (child 0 of it) and the CheckAll and UncheckAll buttons.
        bios.optionsPanel = Panel("OptionsPanel", canvas);
        GameObject options = Add("Panel", bios.optionsPanel);
        List("Cores", options);
        Add("CheckAll", options, typeof(CanvasGroup));
        Add("UncheckAll", options, typeof(CanvasGroup));
        GameObject option = Text("OptionsPrefab", templates, "");
        Text("Id", option, "");
        Add("Toggle", option, typeof(Toggle));
        // TODO persistent listener ToggleOption(row)
    }

    // Firmware or BIOS info box: texts [0] title, [1] version, [2] status (with its background image), [3] the
    // button label; buttons [0] update, [1] options, [2] core repair.
    static GameObject Info(string name, GameObject parent)
    {
        GameObject info = Add(name, parent);
        Text("Title", info, name);
        Text("Version", info, "");
        Add("Background", Text("Status", info, ""), typeof(Image));
        Button("UpdateButton", info, "UPDATE").GetComponent<Button>().interactable = false;
        Button("OptionsButton", info, "OPTIONS");
        Button("RepairButton", info, "REPAIR").GetComponent<Button>().interactable = false;
        return info;
    }

    // The debug panel: capture, trace (with the map button and status beside it), the dump list and its row.
    static void Debugging(DebugManager debug)
    {
        GameObject panel = Add("DebugPanel", canvas);
        debug.debugPanel = panel;
        debug.debugButton = Button("CaptureButton", panel, "CAPTURE");
        debug.traceButton = Button("TraceButton", panel, "TRACE");
        Button("MapButton", panel, "MAP");
        Text("MapStatusText", panel, "");
        debug.traceAddrInput = Add("TraceAddress", panel, typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        debug.pcText = Text("PCText", panel, "").GetComponent<TMP_Text>();
        debug.debugList = List("DebugList", panel);
        Text("Id", Text("DebugPrefab", templates, ""), "");
    }

    // The games page: installed and available lists, remixes, game info, free space, counters and dialogs.
    static GameInterface Games(BKManager bk, BiosManager bios, GameObject api, ConfigManager config)
    {
        GameInterface games = Add("GameInterface", canvas, typeof(GameInterface)).GetComponent<GameInterface>();
        GameObject page = games.gameObject;
        games.bkManager = bk.gameObject; games.biosManager = bios.gameObject; games.apiManager = api;
        games.configManager = config.gameObject;
        games.installedView = Add("InstalledView", page, typeof(CanvasGroup));
        GameObject view = Add("ViewPanel", games.installedView);
        Add("CheckAll", view, typeof(CanvasGroup));
        Add("UncheckAll", view, typeof(CanvasGroup));
        games.installedList = List("InstalledList", games.installedView);
        games.installedText = Text("InstalledText", games.installedView, "");
        games.emptyText = Text("EmptyText", games.installedView, "");
        games.emptyText.AddComponent<CanvasGroup>();
        games.freeText = Text("FreeText", games.installedView, "");
        games.freeBar = Add("FreeBar", games.installedView, typeof(RectTransform));
        for (int i = 0; i < 4; i++) Add("Segment" + i, games.freeBar, typeof(Image));
        games.segmentRemove = Add("SegmentRemove", games.installedView, typeof(SegmentDisplay)).GetComponent<SegmentDisplay>();
        games.segmentAdd = Add("SegmentAdd", games.installedView, typeof(SegmentDisplay)).GetComponent<SegmentDisplay>();
        games.zipButton = Add("ZipButton", page, typeof(CanvasGroup));
        games.resetButton = Add("ResetButton", page, typeof(CanvasGroup));
        games.syncButton = Button("SyncButton", page, "SYNC");
        games.remixButton = Button("RemixButton", page, "REMIX");
        games.gameList = List("GameList", page);
        games.remixList = List("RemixList", page);
        games.elements = new[] { games.installedView, games.zipButton, games.resetButton };

        games.romsPanel = Panel("RomsPanel", canvas);
        GameObject roms = Add("Panel", games.romsPanel);
        Add("CheckAll", roms, typeof(CanvasGroup));
        Add("UncheckAll", roms, typeof(CanvasGroup));
        games.availableList = List("AvailableList", roms);
        games.addButton = Button("AddButton", roms, "ADD");
        games.progressPanel = Panel("ProgressPanel", canvas);
        Text("Title", games.progressPanel, "");
        Text("Percent", Add("ProgressBar_Games", games.progressPanel, typeof(Slider)), "");
        Text("Message", games.progressPanel, "");
        games.infoPanel = Panel("GamesInfoPanel", canvas);
        Text("Message", games.infoPanel, "");
        games.romInfoPanel = Panel("RomInfoPanel", canvas);
        games.romInfoList = List("RomInfoList", games.romInfoPanel);
        games.spaceErrorPanel = Panel("SpaceErrorPanel", canvas);
        Text("Message", games.spaceErrorPanel, "");

        foreach (string row in new[] { "InstalledPrefab", "AddedPrefab", "AvailablePrefab", "UnavailablePrefab" })
        {
            GameObject item = Text(row, templates, "");
            Text("Id", item, "");
            Add("Toggle", item, typeof(Toggle));
            // TODO persistent: toggle → OnOptionChanged(row), button → ToggleOption(row)
        }
        GameObject added = GameObject.Find("AddedPrefab");
        foreach (string b in new[] { "RemoveButton", "SortUpButton", "SortDownButton" }) Button(b, added, "");
        foreach (string row in new[] { "RomInfoPrefab", "MamePrefab", "RemixPrefab" })
            Text("Text", Text(row, templates, ""), "");
        return games;
    }

    // The homebrew page (shown by ShowHomebrew; it wakes then): slot list, dialogs, the name and picture panels.
    static void Homebrew(BKManager bk, BiosManager bios, GameObject api, ConfigManager config, GameObject gamesPage, GameObject menuPage)
    {
        GameObject page = Add("HomebrewInterface", canvas);
        page.SetActive(false);
        HomebrewInterface hb = page.AddComponent<HomebrewInterface>();
        hb.bkManager = bk.gameObject; hb.biosManager = bios.gameObject; hb.apiManager = api;
        hb.configManager = config.gameObject; hb.gamesPage = gamesPage; hb.menuPage = menuPage;
        hb.installedList = List("HomebrewList", page);
        hb.installedText = Text("InstalledText", page, "");
        hb.emptyText = Text("EmptyText", page, "");
        hb.emptyText.AddComponent<CanvasGroup>();
        hb.helpText = Add("HelpText", page, typeof(CanvasGroup));
        hb.zipButton = Button("ZipButton", page, "ADD");
        hb.zipButton.AddComponent<CanvasGroup>();
        hb.syncButton = Button("SyncButton", page, "SYNC");
        hb.elements = new[] { Add("ListView", page, typeof(CanvasGroup)) };
        hb.progressPanel = GameObject.Find("ProgressPanel");
        hb.infoPanel = Panel("HomebrewInfoPanel", canvas);
        Text("Message", hb.infoPanel, "");
        hb.spaceErrorPanel = Panel("HomebrewSpacePanel", canvas);
        Text("Message", hb.spaceErrorPanel, "");
        hb.addPanel = Panel("AddPanel", canvas);
        hb.previewImage = Add("PreviewImage", hb.addPanel, typeof(RectTransform), typeof(RawImage));
        hb.addNote = Text("AddNote", hb.addPanel, "");
        hb.namePanel = Panel("NamePanel", canvas);
        hb.nameInput = Add("NameInput", hb.namePanel, typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        hb.nameError = Text("NameError", hb.namePanel, "");

        GameObject row = Button("HomebrewPrefab", templates, "");
        Text("Id", row, "");
        Add("Toggle", row, typeof(Toggle));
        foreach (string b in new[] { "SortUpButton", "SortDownButton", "ScreenshotButton" }) Button(b, row, "");
    }

    static GameObject Add(string name, GameObject parent, params Type[] components)
    {
        GameObject go = new GameObject(name, components);
        if (parent != null) go.transform.SetParent(parent.transform, false);
        return go;
    }

    static GameObject Text(string name, GameObject parent, string text)
    {
        GameObject go = Add(name, parent, typeof(TMP_Text));
        go.GetComponent<TMP_Text>().text = text;
        return go;
    }

    // A button with its image and a label child.
    static GameObject Button(string name, GameObject parent, string label)
    {
        GameObject go = Add(name, parent, typeof(Image), typeof(Button));
        go.GetComponent<Button>().image = go.GetComponent<Image>();
        Text("Label", go, label);
        return go;
    }

    // A dialog: its Animator starts hidden, as the code reads "isHidden" back.
    static GameObject Panel(string name, GameObject parent)
    {
        GameObject go = Add(name, parent, typeof(Animator));
        go.GetComponent<Animator>().SetBool("isHidden", true);
        return go;
    }

    // A scrolled list: rows go into Viewport/ItemsButtons.
    static GameObject List(string name, GameObject parent)
    {
        GameObject go = Add(name, parent, typeof(ScrollRect));
        Add("ItemsButtons", Add("Viewport", go));
        return go;
    }
}
