// The app's start, in place of the Unity scene (which is not part of the project): the managers and interfaces on
// named objects, just the UI objects, children and templates the code looks up or binds, their wiring, then the
// player loop on standard input.
// Settings: --address A --port P (the board; default BKResources' WiFi address and port), --server URL (the update
// server's base; default the code's own), --data DIR (Application.persistentDataPath).
using System;
using Leguar.SegmentDisplay;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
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
                case "--server": BKResources.serverURL = v.TrimEnd('/') + "/"; break;
                case "--data": Application.persistentDataPath = v; break;
                default: throw new ArgumentException("unknown setting " + args[i]);
            }
        }

        canvas = Add("Canvas", null, typeof(Canvas), typeof(CanvasScaler));
        // Rows and other templates the code finds by name: they must stay active.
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
        ProfileInterface profile = Add("ProfileInterface", null, typeof(ProfileInterface)).GetComponent<ProfileInterface>();

        bk.bleInterface = ble; bk.serialInterface = serial; bk.tcpInterface = tcp; bk.biosManager = bios.gameObject;
        bk.apiManager = api; bk.configManager = config.gameObject;
        bk.profileInterface = profile.gameObject;
        bios.bkManager = bk.gameObject; bios.bleInterface = ble; bios.serialInterface = serial; bios.apiManager = api;
        bios.configManager = config.gameObject; bios.debugManager = debug.gameObject;
        config.bkManager = bk.gameObject;
        profile.biosManager = bios.gameObject;

        GameObject downloadPanel = Panel("DownloadPanel", canvas);
        Text("Message", downloadPanel, "");
        Menu(bk, downloadPanel);
        Settings(config, downloadPanel);
        Updates(bios, bk);
        // The scores list is the uploader's: it refreshes when the uploader is shown.
        ScoresInterface scores = bk.uploader.AddComponent<ScoresInterface>();
        scores.apiManager = api;
        scores.scoresText = Text("ScoresText", bk.uploader, "");
        bk.scoresInterface = bk.uploader;
        GameObject profileView = Add("ProfileView", canvas);
        profile.syncButton = Button("ProfileSyncButton", profileView, "SYNC");
        Debugging(debug);
        GameInterface games = Games(bk, bios, api, config);
        Homebrew(bk, bios, api, config, games);
    }

    // The main menu: connect button, menu buttons, the pair and WiFi dialogs, sounds and the startup "2".
    static void Menu(BKManager bk, GameObject downloadPanel)
    {
        bk.menu = Add("Menu", canvas, typeof(CanvasGroup));
        bk.uploader = Add("Uploader", canvas);
        bk.uploader.SetActive(false);
        bk.connectButton = Button("MainConnectButton", bk.menu, "CONNECT", bk.Connect);
        bk.buttons = Add("Buttons", bk.menu);
        bk.elements = new[] { Button("GamesButton", bk.buttons, "GAMES"), Button("UpdatesButton", bk.buttons, "UPDATES"),
            Button("SettingsButton", bk.buttons, "SETTINGS") };
        bk.adminButton = Add("AdminButton", bk.menu);
        bk.debugButton = Add("DebugButton", bk.menu);
        bk.electric = Add("Electric", bk.menu);
        bk.number2 = Add("Number2", bk.menu, typeof(CanvasGroup));
        bk.number2.transform.localScale = new Vector3(167f, 167f, 1f);   // shrinks by 2.75 a frame for 60 frames
        bk.number2.GetComponent<CanvasGroup>().alpha = 0f;
        bk.statusText = Add("StatusText", bk.menu, typeof(Text)).GetComponent<Text>();
        bk.downloadPanel = downloadPanel;
        bk.firmMsgPanel = Panel("FirmMsgPanel", canvas);
        Text("Message", bk.firmMsgPanel, "Firmware files could not be downloaded.");

        bk.pairPanel = Panel("PairPanel", canvas);
        GameObject pairText = Add("PairText", bk.pairPanel);
        Text("Discovered", pairText, "");
        Text("NotFound", pairText, "No board found.");
        GameObject pair = Button("ConnectButton", bk.pairPanel, "CONNECT");
        pair.GetComponent<Button>().onClick.AddPersistentListener<GameObject>(bk.PairDevice, pair);
        GameObject devices = Add("DeviceButtons", bk.pairPanel);
        GameObject device = Button("DevicePrefab", templates, "");
        device.GetComponent<Button>().onClick.AddPersistentListener<GameObject>(bk.SelectDevice, device);
        bk.wifiPanel = Panel("WifiPanel", canvas);
        Text("Message", bk.wifiPanel, "");
        GameObject ok = Button("OKButton", bk.wifiPanel, "OK");
        ok.GetComponent<Button>().onClick.AddPersistentListener<GameObject>(bk.PairDevice, ok);

        foreach (string sound in new[] { "AudioConnected", "AudioError", "AudioDisconnected" })
            Add(sound, canvas, typeof(AudioSource));
    }

    // The settings page: version, sound, debug console, link choice, screen size (the code disables it), and the
    // kit aliases: kits are dragged from BitkitList onto AliasList (its Viewport adds, an alias item takes the name)
    // or back onto BitkitList (removes).
    static void Settings(ConfigManager config, GameObject downloadPanel)
    {
        config.view = Add("SettingsView", canvas, typeof(CanvasGroup));
        config.versionText = Text("VersionText", config.view, "");
        config.downloadPanel = downloadPanel;
        config.elements = new[] { Button("BackButton", config.view, "BACK") };
        config.soundSetting = Add("SoundToggle", config.view, typeof(Toggle));
        config.soundSetting.GetComponent<Toggle>().onValueChanged.AddPersistentListener(config.SetSound);
        config.debugSetting = Add("DebugToggle", config.view, typeof(Toggle));
        config.debugSetting.GetComponent<Toggle>().onValueChanged.AddPersistentListener(config.EnableDebug);
        config.comSetting = Add("ComDropdown", config.view, typeof(TMP_Dropdown));
        config.comSetting.GetComponent<TMP_Dropdown>().onValueChanged.AddPersistentListener(config.SetConnection);
        config.screenSetting = Add("ScreenSlider", config.view, typeof(Slider));
        config.debugConsole = Add("DebugConsole", canvas);
        config.debugConsole.SetActive(false);

        GameObject panel = Add("AliasPanel", config.view, typeof(AliasPanel));
        AliasPanel aliases = panel.GetComponent<AliasPanel>();
        GameObject aliasView = Drag(List("AliasList", panel).transform.Find("Viewport").gameObject, panel);
        aliases.aliasList = aliasView.transform.Find("ItemsButtons").gameObject;
        aliases.aliasPrefab = Drag(Text("AliasPrefab", templates, ""), panel);
        GameObject kitView = Drag(List("BitkitList", panel).transform.Find("Viewport").gameObject, panel);
        aliases.configManager = config.gameObject;
        aliases.kitList = kitView.transform.Find("ItemsButtons").gameObject;
        aliases.kitPrefab = Drag(Text("KitPrefab", templates, ""), panel);
    }

    // The updates page: firmware and BIOS info, notes, cores (options), install filter and the dialogs.
    static void Updates(BiosManager bios, BKManager bk)
    {
        bios.view = Add("UpdatesView", canvas, typeof(CanvasGroup));
        Add("InstallFilter", bios.view, typeof(TMP_Dropdown));
        bios.scoresView = Add("ScoresView", canvas);
        bios.uploaderView = bk.uploader;
        bios.firmInfo = Info("FirmInfo", bios);
        bios.biosInfo = Info("BiosInfo", bios);
        bios.infoText = Text("InfoText", bios.view, "");
        bios.firmButton = Button("FirmButton", bios.view, "DOWNLOAD").GetComponent<Button>();
        bios.biosButton = Button("BiosButton", bios.view, "DOWNLOAD").GetComponent<Button>();
        bios.wizardButton = Button("WizardButton", bios.view, "WIZARD", bios.ToggleWizardMode).GetComponent<Button>();
        bios.elements = new[] { bios.firmButton.gameObject, bios.biosButton.gameObject, bios.wizardButton.gameObject };
        bios.firmInfoList = List("FirmInfoList", bios.view);
        Text("UpdatePrefab", templates, "");

        bios.updatePanel = ProgressPanel("UpdatePanel", "ProgressBar_Update");
        bios.infoPanel = Panel("InfoPanel", canvas);
        Text("Message", bios.infoPanel, "");
        bios.errorPanel = Panel("ErrorPanel", canvas);
        Text("Message", bios.errorPanel, "");
        bios.connMsgPanel = Panel("ConnMsgPanel", canvas);
        Text("Message", bios.connMsgPanel, "Connection lost.");
        bios.biosPanel = Panel("BiosPanel", canvas);
        Text("Message", bios.biosPanel, "");
        bios.hssPanel = Panel("HSSPanel", canvas);
        Text("Percent", Add("ProgressBar_HSS", bios.hssPanel, typeof(Slider)), "");

        // OptionsPanel's first child holds the core list (its own first child) and CheckAll and UncheckAll. OK keeps
        // the choice, cancel restores it.
        bios.optionsPanel = Panel("OptionsPanel", canvas);
        GameObject options = Add("Panel", bios.optionsPanel);
        List("Cores", options);
        Button("CheckAll", options, "ALL", () => bios.ToggleOptions(true)).AddComponent<CanvasGroup>();
        Button("UncheckAll", options, "NONE", () => bios.ToggleOptions(false)).AddComponent<CanvasGroup>();
        Button("OKButton", bios.optionsPanel, "OK", () => bios.CloseDialog(bios.optionsPanel));
        Button("CancelButton", bios.optionsPanel, "CANCEL", () => bios.CancelDialog(bios.optionsPanel));
        GameObject option = Row("OptionsPrefab");
        option.GetComponentInChildren<Toggle>().onValueChanged.AddPersistentListener<GameObject>(bios.ToggleOption, option);
    }

    // A firmware or BIOS box: texts [0] title, [1] version, [2] status (over its image), [3] the update button's
    // label; buttons [0] update, [1] options (the firmware's cores), [2] core repair (the code enables the
    // firmware's [0] and [2]).
    static GameObject Info(string name, BiosManager bios)
    {
        bool firm = name == "FirmInfo";
        GameObject info = Add(name, bios.view);
        Text("Title", info, firm ? "FIRMWARE" : "BIOS");
        Text("Version", info, "");
        Add("Background", Text("Status", info, ""), typeof(Image));
        Button("UpdateButton", info, "UPDATE", () => bios.DoUpdateScript(!firm)).GetComponent<Button>().interactable = !firm;
        Button("OptionsButton", info, "OPTIONS", firm ? () => bios.OpenDialog(bios.optionsPanel) : (UnityAction)null);
        Button("RepairButton", info, "REPAIR").GetComponent<Button>().interactable = false;
        return info;
    }

    // The debug panel: capture, trace (with the map button and status beside it), the dump list and its row.
    static void Debugging(DebugManager debug)
    {
        debug.debugPanel = Add("DebugPanel", canvas);
        debug.debugButton = Button("CaptureButton", debug.debugPanel, "CAPTURE", debug.CaptureDebug);
        debug.traceButton = Button("TraceButton", debug.debugPanel, "TRACE", debug.TraceDebug);
        Button("MapButton", debug.debugPanel, "MAP");
        Text("MapStatusText", debug.debugPanel, "");
        debug.traceAddrInput = Add("TraceAddress", debug.debugPanel, typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        debug.pcText = Text("PCText", debug.debugPanel, "").GetComponent<TMP_Text>();
        debug.debugList = List("DebugList", debug.debugPanel);
        Text("Bytes", Text("DebugPrefab", templates, ""), "");
    }

    // The games page: installed and available lists, remixes, game info, free space, counters and dialogs.
    static GameInterface Games(BKManager bk, BiosManager bios, GameObject api, ConfigManager config)
    {
        GameObject page = Add("GameInterface", canvas, typeof(GameInterface));
        GameInterface games = page.GetComponent<GameInterface>();
        games.bkManager = bk.gameObject; games.biosManager = bios.gameObject; games.apiManager = api;
        games.configManager = config.gameObject;
        games.installedView = Add("InstalledView", page, typeof(CanvasGroup));
        GameObject view = Add("ViewPanel", games.installedView);
        Button("CheckAll", view, "ALL", () => games.ToggleInstalledGames(true)).AddComponent<CanvasGroup>();
        Button("UncheckAll", view, "NONE", () => games.ToggleInstalledGames(false)).AddComponent<CanvasGroup>();
        games.installedList = List("InstalledList", games.installedView);
        games.installedText = Text("InstalledText", games.installedView, "");
        games.emptyText = Text("EmptyText", games.installedView, "");
        games.emptyText.AddComponent<CanvasGroup>();
        games.freeText = Text("FreeText", games.installedView, "");
        games.freeBar = Add("FreeBar", games.installedView, typeof(RectTransform));
        for (int i = 0; i < 4; i++) Add("Segment" + i, games.freeBar, typeof(Image));
        games.segmentRemove = Add("SegmentRemove", games.installedView, typeof(SegmentDisplay)).GetComponent<SegmentDisplay>();
        games.segmentAdd = Add("SegmentAdd", games.installedView, typeof(SegmentDisplay)).GetComponent<SegmentDisplay>();
        games.syncButton = Button("SyncButton", page, "SYNC", games.SyncGames);
        games.zipButton = Button("ZipButton", page, "ZIP", games.AddZip);
        games.zipButton.AddComponent<CanvasGroup>();
        games.resetButton = Add("ResetButton", page, typeof(CanvasGroup));
        games.remixButton = Button("RemixButton", page, "REMIX");
        games.gameList = List("GameList", page);
        games.remixList = List("RemixList", page);
        games.elements = new[] { games.installedView, games.zipButton, games.resetButton };

        games.romsPanel = Panel("RomsPanel", canvas);
        GameObject roms = Add("Panel", games.romsPanel);
        Button("CheckAll", roms, "ALL", () => games.ToggleAvailableGames(true)).AddComponent<CanvasGroup>();
        Button("UncheckAll", roms, "NONE", () => games.ToggleAvailableGames(false)).AddComponent<CanvasGroup>();
        games.availableList = List("AvailableList", roms);
        games.addButton = Button("AddButton", roms, "ADD", games.AddGames);
        Button("CloseButton", games.romsPanel, "CLOSE", () => games.CloseDialog(games.romsPanel));
        games.progressPanel = ProgressPanel("ProgressPanel", "ProgressBar_Games");
        games.infoPanel = Panel("GamesInfoPanel", canvas);
        Text("Message", games.infoPanel, "");
        games.romInfoPanel = Panel("RomInfoPanel", canvas);
        games.romInfoList = List("RomInfoList", games.romInfoPanel);
        Button("CloseButton", games.romInfoPanel, "CLOSE", () => games.CloseDialog(games.romInfoPanel));
        games.spaceErrorPanel = Panel("SpaceErrorPanel", canvas);
        Text("Message", games.spaceErrorPanel, "The board does not have enough free space for these games.");

        // Rows: clicking one toggles (or selects) it; its toggle reports the change.
        foreach (string name in new[] { "InstalledPrefab", "AddedPrefab", "AvailablePrefab", "UnavailablePrefab" })
        {
            // An unavailable row opens its details and has no toggle: it cannot be added. An added row has none
            // either: clicking selects it and shows its buttons.
            bool unavailable = name == "UnavailablePrefab", toggle = !unavailable && name != "AddedPrefab";
            GameObject row = Row(name, toggle);
            row.GetComponent<Button>().onClick.AddPersistentListener<GameObject>(
                unavailable ? games.ShowUnavailableDetails : games.ToggleOption, row);
            if (toggle)
                row.GetComponentInChildren<Toggle>().onValueChanged.AddPersistentListener<GameObject>(games.OnOptionChanged, row);
            if (name != "AddedPrefab") continue;
            GameObject remove = Button("RemoveButton", row, "X"), up = Button("SortUpButton", row, "^"), down = Button("SortDownButton", row, "v");
            remove.GetComponent<Button>().onClick.AddPersistentListener<GameObject>(games.RemoveOption, row);
            up.GetComponent<Button>().onClick.AddPersistentListener<GameObject>(games.SortUpOption, row);
            down.GetComponent<Button>().onClick.AddPersistentListener<GameObject>(games.SortDownOption, row);
            foreach (GameObject b in new[] { remove, up, down }) b.SetActive(false);
        }
        Text("Text", Text("RomInfoPrefab", templates, ""), "");
        Text("Description", Text("MamePrefab", templates, ""), "");
        GameObject remix = Row("RemixPrefab");
        remix.GetComponent<Button>().onClick.AddPersistentListener<GameObject>(games.DownloadRemix, remix);
        return games;
    }

    // The homebrew page, shown by the games page's HOMEBREW button (it wakes then): slot list, the ways back, dialogs,
    // the name and picture panels; the menu's GAMES button shows the games page. Its rows are wired by the code.
    static void Homebrew(BKManager bk, BiosManager bios, GameObject api, ConfigManager config, GameInterface games)
    {
        GameObject page = Add("HomebrewInterface", canvas);
        page.SetActive(false);
        HomebrewInterface hb = page.AddComponent<HomebrewInterface>();
        hb.bkManager = bk.gameObject; hb.biosManager = bios.gameObject; hb.apiManager = api;
        hb.configManager = config.gameObject; hb.gamesPage = games.gameObject; hb.menuPage = bk.menu;
        hb.installedList = List("HomebrewList", page);
        hb.installedText = Text("InstalledText", page, "");
        hb.emptyText = Text("EmptyText", page, "");
        hb.emptyText.AddComponent<CanvasGroup>();
        hb.helpText = Add("HelpText", page, typeof(CanvasGroup));
        hb.zipButton = Button("ZipButton", page, "ADD", hb.AddZip);
        hb.zipButton.AddComponent<CanvasGroup>();
        hb.syncButton = Button("SyncButton", page, "SYNC", hb.Sync);
        Button("GamesButton", page, "GAMES", hb.ShowGames);
        Button("MenuButton", page, "MENU", hb.ShowMenu);
        Button("HomebrewButton", games.gameObject, "HOMEBREW", hb.ShowHomebrew);   // the page's way in, from the games page
        bk.elements[0].GetComponent<Button>().onClick.AddPersistentListener(hb.ShowGames);
        hb.elements = new[] { hb.installedList };
        hb.installedList.AddComponent<CanvasGroup>();
        hb.progressPanel = games.progressPanel;   // one progress dialog for both pages
        hb.infoPanel = Panel("HomebrewInfoPanel", canvas);
        Text("Message", hb.infoPanel, "");
        hb.spaceErrorPanel = Panel("HomebrewSpacePanel", canvas);
        Text("Message", hb.spaceErrorPanel, "The board does not have enough free space for these homebrew games.");
        hb.addPanel = Panel("AddPanel", canvas);
        hb.previewImage = Add("PreviewImage", hb.addPanel, typeof(RectTransform), typeof(RawImage));
        hb.addNote = Text("AddNote", hb.addPanel, "");
        Button("PictureButton", hb.addPanel, "PICTURE", hb.ChoosePicture);
        Button("OKButton", hb.addPanel, "OK", hb.ConfirmAdd);
        Button("CancelButton", hb.addPanel, "CANCEL", hb.CancelAdd);
        hb.namePanel = Panel("NamePanel", canvas);
        hb.nameInput = Add("NameInput", hb.namePanel, typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        hb.nameError = Text("NameError", hb.namePanel, "");
        Button("OKButton", hb.namePanel, "OK", hb.SubmitName);
        Button("CancelButton", hb.namePanel, "CANCEL", hb.CancelName);

        GameObject row = Row("HomebrewPrefab");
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
        GameObject go = Add(name, parent, typeof(RectTransform), typeof(TMP_Text));
        go.GetComponent<TMP_Text>().text = text;
        return go;
    }

    // A button: its image, and a label; a click calls the handler, if one is given.
    static GameObject Button(string name, GameObject parent, string label, UnityAction click = null)
    {
        GameObject go = Add(name, parent, typeof(Image), typeof(Button));
        Text("Label", go, label);
        if (click != null) go.GetComponent<Button>().onClick.AddPersistentListener(click);
        return go;
    }

    // A list row template: a button showing texts [0] title and [1] id, with a toggle.
    static GameObject Row(string name, bool toggle = true)
    {
        GameObject go = Add(name, templates, typeof(Image), typeof(Button));
        Text("Title", go, "");
        Text("Id", go, "");
        if (toggle) Add("Toggle", go, typeof(Toggle));
        return go;
    }

    // A dialog: its Animator starts hidden, as the code reads "isHidden" back.
    static GameObject Panel(string name, GameObject parent)
    {
        GameObject go = Add(name, parent, typeof(Animator));
        go.GetComponent<Animator>().SetBool("isHidden", true);
        return go;
    }

    // A progress dialog: title, a bar with its percent text, and a message.
    static GameObject ProgressPanel(string name, string bar)
    {
        GameObject go = Panel(name, canvas);
        Text("Title", go, "");
        Text("Percent", Add(bar, go, typeof(Slider)), "");
        Text("Message", go, "");
        return go;
    }

    // A scrolled list: its rows go into Viewport/ItemsButtons.
    static GameObject List(string name, GameObject parent)
    {
        GameObject go = Add(name, parent, typeof(ScrollRect));
        Add("ItemsButtons", Add("Viewport", go));
        return go;
    }

    // A kit or alias item (or list area) that can be dragged and dropped on.
    static GameObject Drag(GameObject go, GameObject aliasPanel)
    {
        go.AddComponent<CanvasGroup>();
        go.AddComponent<DragDrop>().settingsPanel = aliasPanel;
        return go;
    }
}
