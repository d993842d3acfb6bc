using SimpleFileBrowser;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Bit Kit Manager messages and state
/// </summary>
public class BKResources {

    // Every server URL is formed here from serverURL, which the app's start may set.
    public static string serverURL = "https://dalmeto.example/";
    public static string manifestURL { get { return serverURL + "bkm/updates/K9/manifest.xml"; } }
    public static string updateURL { get { return serverURL + "bkm/updates/K9/update-k9.xml"; } }
    public static string betaURL { get { return serverURL + "bkm/updates/K9/update-beta.xml"; } }
    public static string configURL { get { return serverURL + "bkm/updates/K9/config.bin"; } }
    public static string recoveryURL { get { return serverURL + "bkm/updates/K9/COBRAZ80_MIN.bin"; } }
    public static string binURL { get { return serverURL + "bkm/updates/K9/bin/"; } }
    public static string remixURL { get { return serverURL + "bkm/remix/"; } }
    public const string version = "BitKit2 Manager v10";
    public const string email = "support@dalmeto.example";
    public const float AppVersion = 10;

    // BIOS
    public const int SectorSize = 512;                      // sector size in bytes
    /// <summary>
    /// 3 sectors make 1536 bytes.
    /// </summary>
    public const int ConfigSize = SectorSize * 3;           // sectors 224-226 (+525-527)
    /// <summary>
    /// 10 sectors plus 4 bytes make 5124 bytes.
    /// </summary>
    public const int CoreSize = SectorSize * 10 + 4;        // sectors 173-182 MIN
    /// <summary>
    /// 21 sectors plus 440 bytes make 11192 bytes.
    /// </summary>
    public const int BiosSize = SectorSize * 21 + 440;      // sectors 171-191 STD
    /// <summary>
    /// 13 sectors make 6656 bytes.
    /// </summary>
    public const int SysSize = SectorSize * 13;             // sectors 228-240

    public const int HomebrewFirst = 186;                   // sector of first game/hmebrew
    public const int HomebrewSlots = 4;                     // four slots in first 2MB page
    public const int HomebrewGrxFirst = 120;                // graphics sector index

    // General
    public const int INIT = -1;

    // com methods
    public const int ComMethodBluetoothLE = 0;
    public const int ComMethodSerial = 1;
    public const int ComMethodWiFi = 2;

    public const float ComConnectTimeout = 10.0f;
    public const float ComAck1Timeout = 5.0f;
    public const float ComAck2Timeout = 10.0f;
    public const int ComUpdateTimeout = 1050;

    public const string ComConnect = "CONNECT";
    public const string ComDisconnect = "DISCONNECT";
    public const string ComSearch = "Searching...";
    public const string ComConnecting = "Connecting...";
    public const string ComWinDiscovered = "Select the BitKit2 COM port";
    public const string ComBleDiscovered = "Discovered N BITKIT(s)";
    public const string ComFailed = "BITKIT CONNECTION FAILED";
    public const string ComTimeout = "BITKIT CONNECTION TIMEOUT";
    public const string ComAckNak = "CONNECTION ERROR, TRY AGAIN";
    public const string ComBiosVersion = "Bios % update available";
    public const string ComLoadData = "Internet connection not found.\n\nCheck settings and restart app";
    public const string ComNetwork = "Internet connection not found.\n\nCheck settings and click OK";

    // WiFi
    public static int WiFiPort = 80;                        // set by the app's start
    public const string WiFiDeviceName = "BitKit2 WiFi";
    public static string WiFiAddress = "192.168.4.1";       // set by the app's start
    public const string WiFiConnect1 = "Open your WiFi settings, and switch to the BitKit2 WiFi network.\n\nLook for the Wifi name ";
    public const string WiFiConnect2 = "that matches\nyour BitKit2 serial (e.g. BK-1200)\n\nClick OK when ready to Connect\n";
    public const string WiFiNoInternet1 = "Internet access is not available while\nconnected to BitKit2 WiFi.\n\n";
    public const string WiFiNoInternet2 = "Click Disconnect button on\nthe Menu screen, and try again.";
    public const string WiFiUpload1 = "Open your WiFi settings, and switch\nback to Internet WiFi.\n\n";
    public const string WiFiUpload2 = "Click OK when ready\n";

    // updates
    public const string UpdatesButtonUpdate = "UPDATE";
    public const string UpdatesButtonReinstall = "RE-INSTALL";
    public const string UpdatesFirmUpdate = "New firmware update (%) is available.";
    public const string UpdatesFirmReinstall = "Firmware is up to date.";
    public const string UpdatesBiosUpdate = "New Bios update (%) is available.";
    public const string UpdatesBiosReinstall = "Bios is up to date.";
    public const string UpdatesFirmUpdated = "Firmware update installed.";
    public const string UpdatesBiosUpdated = "Bios update installed. Please\nexit and restart app.\n";
    public const string UpdatesDownloadTitle = "Downloading update files";
    public const string UpdatesDownloading = "Please wait...";
    public const string UpdatesUploadTitle = "Installing update (keep app open)";
    public const string UpdatesBiosUpload = "Uploading bios...";
    public const string UpdatesAppVersion = "App version (%) is available\nfrom dalmeto.example/downloads\n\nFirmware update and High Score uploading disabled.\n";
    public const string UpdatesAppExpired = "Please update BitKit2 app to enable firmware update.\n";
    public const string UpdatesBiosExpired = "Please update Bios to enable firmware update.\n";
    public const string UpdatesSendError = "Error uploading data.\n\nReboot BitKit2 and restart app,\nthen try the update again.\n";

    // 0=start/full #1=vert #2=horizontal
    public const int InstallFull = 0;
    public const int InstallVertical = 1;
    public const int InstallHorizontal = 2;
    public static readonly string[] InstallFilterNames = { "Full Install", "Vertical", "Horizontal" };

    // games/homebrew
    public const string GamesInitMsg = "Preparing game database...";
    public const string GamesSyncMsg = "Syncing games (keep app open)";
    public const string GamesPrepareMsg = "Preparing games...";
    public const string GamesRemoveMsg = "Removing games...";
    public const string GamesCheckMsg = "Checking free space...";
    public const string GamesDownloadMsg = "Downloading files...";
    public const string GamesDuplicateMsg = "Game(s) have already been added/installed";
    public const string GamesNoRomsMsg = "No matching romset(s) found.";
    public const string GamesFinished = "Game list has been synced!";
    public const string GamesNotBuilt = "Not installed (files could not be prepared): ";
    public const string GamesLoadTitle = "Select ZIP file(s)";
    public const string GamesLoadButton = "Select";
    public const string GamesEmpty = "No games installed.";
    public const string GamesNoConnect = "Connect to see installed games.";
    public const string HomebrewEmpty = "No homebrew installed.";
    public const string HomebrewNoConnect = "Connect to see installed homebrew.";
    // homebrew sync phase labels
    public const string HomebrewReadMsg = "Reading homebrew...";
    public const string HomebrewSyncMsg = "Syncing homebrew\n(keep app open)";
    public const string HomebrewCheckMsg = "Checking free space...";
    public const string HomebrewRemoveMsg = "Removing homebrew...";
    public const string HomebrewNamesMsg = "Updating menu names...";
    public const string HomebrewFinished = "Homebrew list has been synced!";
    public const string HomebrewTooBig = "This game is larger than a game slot (48 sectors).";
    public const string HomebrewError = "Homebrew sync failed. Check the connection and try again.";

    // high scores
    public const string HSSBitKitID = "BitKit ID not found.\n\nPlease contact support@dalmeto.example";
    public const string HSSAppExpired = "Please update BitKit2 app to enable High Score uploading.";
    public const string HSSNotConnected = "Connect to the BitKit2 to upload high scores.";

    // admin
    public const string AdminSetupMsg = "Running setup commands...";

}

/// <summary>
/// Drives connect, scan, pair and disconnect, polling the active com helper every frame and dimming
/// the menu while dialogs are open.
/// </summary>
public class BKManager : MonoBehaviour
{
    // user interface objects
    public GameObject bleInterface;
    public GameObject serialInterface;
    public GameObject tcpInterface;
    public GameObject biosManager;
    public GameObject apiManager;
    public GameObject configManager;
    public GameObject scoresInterface;
    public GameObject profileInterface;
    public GameObject menu;
    public GameObject help;
    public GameObject uploader;
    public GameObject pairPanel;
    public GameObject wifiPanel;
    public GameObject connectButton;
    public GameObject buttons;
    public GameObject hssButton;
    public GameObject adminButton;
    public GameObject debugButton;
    public GameObject versionText;
    public GameObject electric;
    public GameObject number2;
    public GameObject downloadPanel;
    public GameObject firmMsgPanel;
    public Sprite connectImage;
    public Sprite disconnectImage;
    public Text statusText;

    // objects that will be toggled when dialogs are shown
    public GameObject[] elements;

    // internals
    private GameObject prefab;
    private GameObject deviceContainer;
    private bool ack;
    private int deviceCount;
    private bool isScanning;
    private bool isConnecting;
    private bool isTestMode;
    private bool isDownloadDialog;
    private string errorMsg;
    private float timeout;
    private int lastWidth;
    private int lastHeight;
    private float resizeTime;
    private string deviceName = "";
    private IComInterface helper;
    private List<GameObject> deviceButtons = new List<GameObject>();

    private int animate2 = 60;  // non-zero will do animation

    /// <summary>
    /// Called at app startup
    /// </summary>
    /// <remarks>
    /// Setup the UI and other init activities
    /// </remarks>
    public void Start()
    {
        // Per-frame timings depend on this rate: animate2 = 60 frames lasts about two seconds.
        Application.targetFrameRate = 30;

        menu.SetActive(true);
        electric.SetActive(true);
        Debug.unityLogger.logEnabled = true;

        // disable buttons
        adminButton.SetActive(false);
        debugButton.SetActive(false);

        // cache UI elements
        prefab = GameObject.Find("DevicePrefab");
        deviceContainer = GameObject.Find("DeviceButtons");
        connectButton.GetComponent<Button>().image.overrideSprite = connectImage;
        // Device buttons stay disabled until StartOutput enables them.
        ToggleButtons(false);

        // refresh scores on startup
        scoresInterface.GetComponent<ScoresInterface>().RefreshScores();

        // refresh game sync availability on startup
        profileInterface.GetComponent<ProfileInterface>().OnEnable();

        // Seeding the last size keeps the startup size from being treated as a resize.
        lastWidth = Screen.width;
        lastHeight = Screen.height;

        Debug.Log("BKManager Started.");
    }

    /// <summary>
    /// Called to refresh the UI
    /// </summary>
    public void Update()
    {
        // limit app resize to 16:9
        if (Screen.width != lastWidth || Screen.height != lastHeight) {
            // A resize is applied only after the size has differed for over a second, so a window
            // drag is not fought frame by frame.
            resizeTime += Time.deltaTime;
            if (resizeTime > 1)
            {
                lastWidth = Screen.width;
                lastHeight = Screen.height;
                // Integer arithmetic truncates: a width of 1366 gives 12294 / 16 = 768.
                var height = lastWidth * 9 / 16;
                Screen.SetResolution(lastWidth, height, false);
            }
        } else
        {
            resizeTime = 0;
        }

        // hide electrician ladder when a dialog is open
        if (menu.activeSelf && menu.GetComponent<CanvasGroup>().alpha > 0.1f)
            electric.SetActive(true);
        else
            electric.SetActive(false);

        // animate the 2 at startup
        if (animate2 != 0) {
            DoAnimate2();
            animate2--;
        }

        // test for scan start-up and completion
        if (!isScanning)
        {
            // Helper is dereferenced every frame, so SetComMethod must run before the first
            // Update.
            isScanning = helper.IsActiveScan();
        }
        else if (isScanning && !helper.IsActiveScan())
        {
            // Completion is detected as the change from an active scan to an inactive one, so
            // OnScanComplete runs once per scan.
            OnScanComplete();
        }

        // test for successful connection
        if (isConnecting && helper.IsDeviceConnected())
        {
            OnConnected();
        }
        else if (isConnecting)
        {
            timeout += Time.deltaTime;
            if (timeout > BKResources.ComConnectTimeout)
            {
                OnConnectionFailed();
            }
        }

        // report failure if the link drops
        if (ack && !isTestMode && !helper.IsDeviceConnected())
        {
            OnConnectionFailed();
        }

        // hide other dialogs while firmware download dialog on screen
        if (!downloadPanel.GetComponent<Animator>().GetBool("isHidden") || !firmMsgPanel.GetComponent<Animator>().GetBool("isHidden"))
        {
            DisableElements();
            isDownloadDialog = true;
            return;
        }

        // This flag makes EnableElements run once when the download panels close, instead of every
        // frame overriding dialogs that dimmed the menu.
        if (isDownloadDialog) {
            isDownloadDialog = false;
            EnableElements();
        }
    }
    /// <summary>
    /// Retrieves the active com method instance
    /// </summary>
    /// <returns>instance</returns>
    public IComInterface GetComInstance()
    {
        return helper;
    }

    /// <summary>
    /// Sets the com method used for bit kit communication
    /// </summary>
    /// <param name="method">
    /// com method index
    /// </param>
    public void SetComMethod(int method)
    {
        // An unknown index leaves the current helper unchanged, but BiosManager is still
        // reconfigured.
        switch (method)
        {
            case BKResources.ComMethodBluetoothLE:
                helper = bleInterface.GetComponent<BLEInterface>().GetInstance();
                break;
            case BKResources.ComMethodSerial:
                helper = serialInterface.GetComponent<SerialInterface>().GetInstance();
                break;
            case BKResources.ComMethodWiFi:
                helper = tcpInterface.GetComponent<TCPInterface>().GetInstance();
                break;
        }

        // update bios for this method
        biosManager.GetComponent<BiosManager>().ConfigHelper();
    }

    /// <summary>
    /// Set serial port speed when connected via usb
    /// </summary>
    /// <param name="speed"></param>
    public void SetComSpeed(int speed)
    {
    }

    /// <summary>
    /// Returns TRUE if connected via WiFi
    /// </summary>
    public bool IsWiFiConnected()
    {
        if (helper.IsDeviceConnected() && helper is TCPInterface)
            return true;
        return false;
    }

    /// <summary>
    /// Initiates the link to the bit kit
    /// </summary>
    public void Connect()
    {
        // if scanning return
        if (isScanning || biosManager.GetComponent<BiosManager>().isACKRequest)
            return;

        // exit test mode if it's on
        if (isTestMode)
        {
            EndTestMode();
            return;
        }

        statusText.text = string.Empty;
        // The same button toggles: connected means disconnect.
        if (helper.IsDeviceConnected())
        {
            // disconnect
            StartCoroutine(biosManager.GetComponent<BiosManager>().ResetConnection());
        }
        else
        {
            // connect
            ack = false;
            deviceName = string.Empty;
            // Default message shown by OnConnectionFailed when the attempt ends without an ACK.
            errorMsg = BKResources.ComFailed;
            // Re-enabled by StartOutput, OnConnectionFailed or the pair and search dialogs.
            connectButton.GetComponent<Button>().interactable = false;

            // for wifi just show connect dialog
            if (configManager.GetComponent<ConfigManager>().GetComMethod() == BKResources.ComMethodWiFi)
            {
                // WiFi has no scan; the user joins the device network by hand, then PairDevice
                // connects by fixed name.
                ShowWifiDialog();
            } else
                StartScan();
        }
    }

    /// <summary>
    /// Basic intiial connect logic or completes the pair dialog connection
    /// </summary>
    /// <param name="btn">
    /// The connect button
    /// </param>
    public void PairDevice(GameObject btn)
    {
        // for wifi choose device
        if (configManager.GetComponent<ConfigManager>().GetComMethod() == BKResources.ComMethodWiFi)
        {
            deviceName = BKResources.WiFiDeviceName;
        }

        // if no device name scan for first device
        if (deviceName.Equals(string.Empty))
        {
            btn.GetComponent<Button>().interactable = false;
            StartScan();
            return;
        }

        // close the pair or wifi dialog
        if (configManager.GetComponent<ConfigManager>().GetComMethod() != BKResources.ComMethodWiFi)
        {
            CloseDialog(pairPanel);
        }
        else
            CloseDialog(wifiPanel);

        connectButton.GetComponentInChildren<TMP_Text>().text = BKResources.ComConnecting;
        connectButton.GetComponent<Button>().interactable = false;
        helper.ConnectDevice(deviceName);
        // Set after ConnectDevice; Update then polls for the link and fails it after
        // ComConnectTimeout seconds.
        isConnecting = true;
        Debug.Log("Connecting: " + deviceName);
    }

    /// <summary>
    /// Called when user selects a device
    /// </summary>
    /// <param name="obj">
    /// The device button clicked
    /// </param>
    public void SelectDevice(GameObject obj)
    {
        // The button label holds the scanned device name set in OnScanComplete.
        deviceName = obj.GetComponentInChildren<TMP_Text>().text;
    }

    /// <summary>
    /// Called when communications are established
    /// </summary> 
    public void StartOutput()
    {
        connectButton.GetComponentInChildren<TMP_Text>().text = BKResources.ComDisconnect;
        connectButton.GetComponent<Button>().image.overrideSprite = disconnectImage;
        connectButton.GetComponent<Button>().image.color = Color.red;
        connectButton.GetComponent<Button>().interactable = true;
        ToggleButtons(true);
        // Ack drives both the drop check in Update and the sound chosen in OnConnectionFailed.
        ack = true;
        GameObject.Find("AudioConnected").GetComponentInChildren<AudioSource>().Play();
    }

    /// <summary>
    /// Test function to start test mode
    /// </summary>
    public void StartTestMode()
    {
        // switch to test mode icons
        isTestMode = true;
        // Test mode shows the connected UI without a device.
        StartOutput();
    }

    /// <summary>
    /// Test function to end test mode
    /// </summary>
    public void EndTestMode()
    {
        isTestMode = false;
        biosManager.GetComponent<BiosManager>().EndTestMode();
        // Ack is true here after StartTestMode, so this plays the disconnect sound rather than the
        // error.
        OnConnectionFailed();
    }

    /// <summary>
    /// Used to enable dialogs (shows panel)
    /// </summary>
    /// <param name="obj">
    /// Dialog object
    /// </param>
    public void OpenDialog(GameObject obj)
    {
        DisableElements();
        obj.GetComponent<Animator>().SetBool("isHidden", false);
    }

    /// <summary>
    /// Hides a dialog box
    /// </summary>
    /// <param name="obj">
    /// The dialog object
    /// </param>
    public void CloseDialog(GameObject obj)
    {
        obj.GetComponent<Animator>().SetBool("isHidden", true);
        EnableElements();
        // Only the pair panel restores the label, since StartScan may have set it to the searching
        // text.
        if (obj.name.Equals("PairPanel"))
            connectButton.GetComponentInChildren<TMP_Text>().text = BKResources.ComConnect;
    }

    public void ShowDownloadError()
    {
        OpenDialog(firmMsgPanel);
    }

    public void testScores()
    {
        HSSTable hssTable = apiManager.GetComponent<APIManager>().hssTable;
        apiManager.GetComponent<APIManager>().XmlScores = hssTable.GetScoresXml(true);
        // Debugging
        Debug.Log(apiManager.GetComponent<APIManager>().XmlScores.OuterXml);
        
        menu.SetActive(false);
        uploader.SetActive(true);
    }

    // Start the scan process
    private void StartScan()
    {
        // don't show searching message if we are doing connect request
        if (!configManager.GetComponent<ConfigManager>().Paired)
            connectButton.GetComponentInChildren<TMP_Text>().text = BKResources.ComSearch;

        // remove any devices from the pair panel
        foreach (GameObject obj in deviceButtons)
        {
            UnityEngine.Object.Destroy(obj);
        }
        deviceButtons.Clear();

        // trigger the scan in background
        helper.ScanDevices();

        // Serial is marked as scanning here so Update reaches OnScanComplete even if the serial
        // helper never reports an active scan; other links are picked up by IsActiveScan.
        if (helper is SerialInterface)
            isScanning = true;

        Debug.Log("Started Scan...");
    }

    /// <summary>
    /// Called when scanning has completed
    /// </summary>
    private void OnScanComplete() {
        isScanning = false;
        deviceCount = 0;

        // populate the pair panel with scan results
        List<string> deviceNames = helper.GetDeviceNames();
        Debug.Log("Found " + deviceNames.Count + " device(s)");
        foreach (string name in deviceNames)
        {
            Debug.Log("Found: " + name);

            // create prefab clone and put it in list of scaned devices
            GameObject device = Instantiate(prefab) as GameObject;
            deviceButtons.Add(device);

            // temporarily add so disable works with container grid
            device.transform.SetParent(deviceContainer.transform, false);

            // show the device name
            device.GetComponentInChildren<TMP_Text>().text = name;

            // make the first device the default selection
            if (deviceName.Equals(string.Empty))
            {
                deviceName = name;
            }
            deviceCount++;
        }

        // show empty result message if we have nothing
        if (deviceButtons.Count == 0)
        {
            ShowSearchDialog();
            // Cleared so the next PairDevice call scans again.
            deviceName = string.Empty;
        }
        else
        {
            // show the pair panel
            ShowPairDialog();
        }

        // disable other UI elements
        DisableElements();
    }

    /// <summary>
    /// Called when connection is established with bitkit
    /// </summary>
    private void OnConnected()
    {
        try
        {
            Debug.Log("Connection Success");
            isConnecting = false;
		    biosManager.GetComponent<BiosManager>().DoACKRequest();
        } catch (Exception ex)
        {
            Debug.Log(ex.Message);
        }
    }

    /// <summary>
    /// Called when connection has failed
    /// </summary>
    public void OnConnectionFailed()
    {
        Debug.Log("Connection Failed");
        isConnecting = false;
        timeout = 0;

        connectButton.GetComponentInChildren<TMP_Text>().text = BKResources.ComConnect;
        connectButton.GetComponent<Button>().image.overrideSprite = connectImage;
        connectButton.GetComponent<Button>().image.color = Color.green;
        connectButton.GetComponent<Button>().interactable = true;
	    ToggleButtons(false);
        if (!ack) {
            // Without ack the attempt never completed: an ACK request in progress means the device
            // answered wrongly, otherwise errorMsg explains it.
            if (biosManager.GetComponent<BiosManager>().isACKRequest)
            {
                statusText.text = BKResources.ComAckNak;
            }
            else
            {
                statusText.text = errorMsg;
            }
            GameObject.Find("AudioError").GetComponentInChildren<AudioSource>().Play();
        }
        else
        {
		    GameObject.Find("AudioDisconnected").GetComponentInChildren<AudioSource>().Play();
        }
        // Cleared after choosing the message so the next attempt starts fresh.
        biosManager.GetComponent<BiosManager>().isACKRequest = false;
        biosManager.GetComponent<BiosManager>().isBiosReady = false;
        ack = false;
    }

    /// <summary>
    /// Called to toggle the buttons on/off
    /// </summary>
    /// <param name="enabled">
    /// Button state
    /// </param>
	private void ToggleButtons(bool enabled)
	{
        foreach (Button button in buttons.GetComponentsInChildren<Button>())
        {
            button.interactable = enabled;
        }
	}

    private void DisableElements()
    {
        foreach (GameObject obj in elements)
        {
            obj.GetComponent<Button>().interactable = false;
        }
        // Update compares against this alpha to hide the ladder.
        menu.GetComponent<CanvasGroup>().alpha = 0.1f;
    }

    private void EnableElements()
    {
        foreach (GameObject obj in elements)
        {
            obj.GetComponent<Button>().interactable = true;
        }
        menu.GetComponent<CanvasGroup>().alpha = 1f;
    }

    /// <summary>
    /// Show the pair dialog
    /// </summary>
    private void ShowPairDialog()
    {
        // show select pairing message
        GameObject pair = GameObject.Find("PairText");
        pair.GetComponentsInChildren<TMP_Text>()[0].color = new Color32(255, 220, 80, 255);
        pair.GetComponentsInChildren<TMP_Text>()[0].text = (helper is SerialInterface ? BKResources.ComWinDiscovered : BKResources.ComBleDiscovered).Replace("N", deviceCount.ToString());
        // Full colors here also restore the alpha ShowSearchDialog may have zeroed: opaque on the
        // first text, transparent on the second.
        GameObject.Find("PairText").GetComponentsInChildren<TMP_Text>()[1].color = new Color32(0, 0, 0, 0);
        GameObject button = GameObject.Find("ConnectButton").gameObject;
        button.GetComponentInChildren<TMP_Text>().text = BKResources.ComConnect;
        button.GetComponent<Button>().interactable = true;
        pairPanel.GetComponent<Animator>().SetBool("isHidden", false);
    }

    void ShowSearchDialog()
    {
        GameObject.Find("PairText").GetComponentsInChildren<TMP_Text>()[0].alpha = 0f;
        GameObject.Find("PairText").GetComponentsInChildren<TMP_Text>()[1].alpha = 1f;
        GameObject button = GameObject.Find("ConnectButton").gameObject;
        // With no device found the same button starts another scan through PairDevice.
        button.GetComponentInChildren<TMP_Text>().text = "SEARCH";
        button.GetComponent<Button>().interactable = true;
        pairPanel.GetComponent<Animator>().SetBool("isHidden", false);
    }

    /// <summary>
    /// Shows the wifi setup pannel
    /// </summary>
    private void ShowWifiDialog()
    {
        wifiPanel.GetComponentInChildren<TMP_Text>().text = BKResources.WiFiConnect1 + BKResources.WiFiConnect2;
        OpenDialog(wifiPanel);
    }

    private void DoAnimate2()
    {
        // shrinks the 2 down to size and fades it in
        var pos = number2.transform.localScale;
        pos.x -= 2.75f;
        pos.y -= 2.75f;
        // Scale shrinks by 2.75 per frame and stops at 2.
        if (pos.x < 2)
            pos.x = 2;
        if (pos.y < 2)
            pos.y = 2;
        number2.transform.localScale = pos;

        float alpha = number2.GetComponent<CanvasGroup>().alpha;
        // The small offset lets alpha grow from 0; each frame multiplies it by about 6: 0,
        // 0.00025, 0.00175, 0.011, 0.065, 0.39, then past 1 on the sixth frame.
        if (alpha < 1)
            alpha += 5.0f * (alpha + 0.00005f);
        number2.GetComponent<CanvasGroup>().alpha = alpha;
    }
}
