using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using IngameDebugConsole;
using SimpleFileBrowser;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Drives the board link from Update: the handshake, the update list, file downloads, scripted
/// installs, high score reads and debug traffic, one request at a time.
/// </summary>
public class BiosManager : MonoBehaviour
{
    public XmlDocument xmlUpdate; // update xml file data
    public GameObject bkManager; // bk manager object
    public GameObject bleInterface; // ble interface object
    public GameObject serialInterface; // serial interface object
    public GameObject apiManager; // api manager
    public GameObject configManager; // config manager
    public GameObject debugManager; // debug manager
    public GameObject view; // main view
    public GameObject scoresView; // high score download view
    public GameObject uploaderView; // high score uploader view
    public GameObject firmInfo; // firmware info panel
    public GameObject biosInfo; // bios info panel
    public GameObject infoText; // info panel
    public Button firmButton; // download firmware files button
    public Button biosButton; // download bios files button
    public Button wizardButton; // toggle wizard button
    public GameObject updatePanel; // update in progress panel
    public GameObject infoPanel; // info panel
    public GameObject errorPanel; // error panel
    public GameObject connMsgPanel; // connection message panel
    public GameObject biosPanel; // bios update message panel
    public GameObject optionsPanel; // options panel
    public GameObject hssPanel; // hss update message panel
    public GameObject firmInfoList; // firmware info list
    public List<GameObject> firmInfoItems = new List<GameObject>(); // firmware info items
    public Sprite greenButton; // green button 
    public Sprite redButton; // red button
    public Sprite greenInfo; // green status text background
    public Sprite redInfo; // red status text background
    public Sprite wizardOn; // wizard mode on image
    public Sprite wizardOff; // wizard mode off image
    public GameObject[] elements; // list of game objects to disable during dim lcd
    public int updateID; // firmware update id 
    public int biosID; // firmware bios id
    public float appID; // bitkit app id
    public float bundleID; // bitkit bundle id
    public string pkgVersion; // package version string (parsed to updateID), set from get-pref pkg (bios 7.52)
    public int biosVersion; // bios version number
    private const string DefaultDownloadBar = "ProgressBar_Update"; // progress bar of the update panel
    private int downloadBlocks = 512; // blocks to expect - hss(512), config(1536)
    private string downloadBar = DefaultDownloadBar; // which progress bar might a download use
    public bool isWizardMode = true; // whether wizard mode is on
    public bool isBiosReady; // whether we got the boot info
    private Hashtable targets = new Hashtable(); // target files
    private Hashtable crcs = new Hashtable(); // target file crcs
    public bool isUpdateValid; // whether update file was loaded
    private List<string> keys = new List<string>(); // list of keys from the targets hashtable
    private List<string> failed = new List<string>(); // list of failed downloads
    private string cmdCRC = string.Empty; // crc for cmd sent
    private string cmdTarget = string.Empty; // target for cmd sent
    private string cmdUpdate = string.Empty; // current update command
    private int fileIndex; // current download file index
    private int downloaded; // count of downloaded files
    public bool isACKRequest; // set to true to wait for bios prompt
    public bool isBiosRequest; // whether we are waiting for a response 
    public bool isUpdateRequest; // flag waiting for xfer to send a file
    public bool isDownloadRequest; // flag waiting for xfer to download a file
    public bool isBiosUpdate; // whether we are doing a bios update
    private bool downloadKeepsPanel; // keep the active panel and state when the download starts
    private bool retryDownload; // flag to retry failed downloads
    private XmlNode _script; // updatescript xml node
    private XmlNode _xmlUpdate; // cached update.xml to reparse
    private XmlNodeList commands; // list of update script nodes
    private int cmdIndex; // update command index
    private int targetIdx; // curent download target index
    private int cmdGroup; // install only a specific core id or terminal group, or repair one slot
    private bool skipCRC; // repair forces a download even when the bios reports a crc match
    private string localTarget; // repair from local file: target id to flash
    private string localPath; // repair from local file: file path
    private int packet = -1; // last packet id
    public bool isFetchFirmware; // flag to go and download firmware files
    private bool isDownloading; // whether we are downloading a file
    private bool isFirmwareDownloaded; // has been flagged as done
    private bool isXMLDownloaded; // cached xml downloaded
    /// <summary>
    /// Shared by the version, bios, hss, update, download, debug and trace machines. -1 means idle
    /// and each machine's default case returns, so only one of them may be in flight at a time, and
    /// each must put it back to -1 when it is done.
    /// </summary>
    private int requestState = -1; // request state machine
    private int scriptState = -1; // update script state
    private bool isBiosUpdated; // whether bios is updated
    private int versionTries; // re-asks of the version line after a bad reply
    private string pkgCacheName = "PKGCache"; // player prefs key for package cache
    private float ackTime; // bios processing time
    private bool ackTimeout; // flag noise issue
    private float timer; // timeout cmd timer
    private int timeout; // update packet timeout
    // cmd request
    private byte[] cmdResponseData = new byte[276]; // buffer for binary responses: fat(260), page dump(261)
    private int binaryMinLen = 3; // replies shorter than this are not complete yet
    private bool isCMDRequest; // whether we sent cmd
    private bool isVersionRequest; // when sent after vn
    private bool isHSSRequest; // flag wheter we sent high scores
    private bool isDebugTerminal; // flag to use debug terminal
    private bool isPageDump; // flag a get-page dump for the console
    private bool isDebugRequest; // flag get debug stream
    private bool isBetaUpdate;  // flag to fetch beta relase
    private bool isBetaFetched; // flag fetch result
    private string downloadPath; // file path for the debug terminal save
    private string cmdString; // for 0x76 byte sender
    private string cmdResponse; // to hold the cmd response
    private byte[] cmdBuffer = new byte[1];// single byte buffer
    private bool isBinary; // flag cmd response data mode
    private List<GameObject> optionsButtons = new List<GameObject>(); // holds options toggles
    private List<string> optionIDS = new List<string>(); // holds and set core keys
    private List<string> coreIDS = new List<string>(); // holds user set core keys
    private HashSet<string> knownCoreIDS = new HashSet<string>(); // each xml's ids seen once, so the saved checkboxes survive a reload
    private bool cmdSent; // for 0x76 byte sender
    private int cmdIdx; // for 0x76 byte sender
    private bool isBios76; // flag 0x76 cmd version
    // binary reply lengths and trace states
    const int FatReplyLen = 260; // fat reply: 256 slots plus CR,LN,'>'
    const int PageReplyLen = 261; // page reply: 256 bytes plus CR,LN,'>'
    const int TracePages = 10; // trace dump: 10 sectors
    const int TracePageSize = 255; // bytes of record data per page
    const int DebugReplyLen = 260; // debug dump: SRAM page plus flags
    const int RegReplyLen = 7; // get-reg: 6 registers plus CR
    const int TraceStatusLen = 6; // get-trace status: flag byte plus CR,LN,'>'
    const float TracePollTime = 0.5f; // seconds between get-trace status polls
    /// <summary>
    /// Trace states start at 10 so they never match the 0 to 5 steps of the other machines, whose
    /// default cases do nothing while a trace is polling.
    /// </summary>
    const int TraceArm = 10; // arm-trace request state
    const int TracePoll = 11; // poll-trace request state
    const int TraceWait = 12; // waiting between polls
    const int TraceRewind = 13; // rewinding then dumping
    byte[] traceData = new byte[TracePages * TracePageSize]; // trace sectors read in sequence
    int tracePage; // sectors read so far
    float traceTimer; // sector/poll reply timeout
    float tracePollTimer; // seconds since the last poll
    private int readCnt; // array indexer
    private IComInterface helper; // com interface
    private BKStreamManager stream; // binary stream manager
    TMP_Dropdown installFilter; // install filter for vertical/horizontal games (bios 7.52)
    // user vars
    public bool isTestMode; // install cycle without a board, FAT taken from 'testfat'
    bool viewShown;
    private GameObject progressBar; // progress bar gameobject
    private bool isAppCurrent; // check that we are running current app version
    private void Reset()
    {
        isCMDRequest = false; // flag waiting for cmd complete
        isVersionRequest = false; // flag waiting for version request to complete
        isUpdateRequest = false; // flag waiting for xfer to send a file
        isBiosUpdate = false; // flag true when doing a firmware update
        isDownloading = false; // flag true when downloading a file
        isFetchFirmware = false; // flag true to go and download firmware files
        isFirmwareDownloaded = false; // flag firmware files have been downloaded
        retryDownload = false; // flag to retry failed downloads
        stream.isReceiveRequest = false; // flag true when waiting for stream to receive
        stream.isSendRequest = false; // flag true when waiting for stream to send
        ackTimeout = false;
        requestState = -1; // reset command state
        scriptState = -1; // reset script state
        cmdGroup = 0; // back to a full install

        if (stream.isSendError) return; // don't re-search on send errors        
        LoadUpdateXML();// load cached xml update from web, get versions and target files

        // check cache key and file existence, file list could have changed
        string key = PlayerPrefs.GetString(pkgCacheName, string.Empty);
        // Beta files are fetched once per beta switch. Release files are fetched whenever the
        // stored key differs from GetBundleID, for example "12-3".
        if ((isBetaUpdate) ? !isBetaFetched : !key.Equals(GetBundleID()))
        {
            isFetchFirmware = true;
        }
        else
        {
            bool missing = false;

            // Any single missing file refetches every target.
            foreach (string k in targets.Keys)
            {
                if (!FileBrowserHelpers.FileExists(GetTargetPath(k))) missing = true;
            }

            if (missing)
            {
                isFetchFirmware = true;
            }
            else
            {
                isFirmwareDownloaded = true;
            }
        }
    }

    private void Awake()
    {
        stream = gameObject.AddComponent<BKStreamManager>();
    }

    private void Start()
    {
        DebugLogConsole.AddCommand<bool>("beta", "Enable/Disable beta update", SetBetaUpdate);
        DebugLogConsole.AddCommand("path", "Displays temporary files path", DisplayPath);
        DebugLogConsole.AddCommand<int>("speed", "Set stream speed", SetStreamSpeed);
        DebugLogConsole.AddCommand<string>("cmd", "Execute terminal command", TerminalCmd);
        DebugLogConsole.AddCommand<string>("testfat", "Test mode without a board, canned FAT with h (horizontal), v (vertical) or hv games; Disconnect ends it", TestFat);
        Reset(); // preset flags        
        ToggleViewActions();

        installFilter = view.transform.Find("InstallFilter").GetComponent<TMP_Dropdown>();
        installFilter.ClearOptions();
        // Dropdown indices are the filter values used by CoreLabel and FilterKeepsCore.
        installFilter.AddOptions(new List<string>(BKResources.InstallFilterNames));
        installFilter.onValueChanged.AddListener(v =>
        {
            Debug.Log("Install filter: " + BKResources.InstallFilterNames[v]);
            // In test mode each filter change logs the install plan again.
            if (isTestMode) FilterPlan(true);
        });

        // check for app and alert
        if (appID > 10f)
        {
            biosPanel.GetComponentInChildren<TMP_Text>().text = ("App version (%) is available\nfrom dalmeto.com/downloads\n\nFirmware update and High Score uploading disabled.\n").Replace("%", "" + appID);
            bkManager.GetComponent<BKManager>().OpenDialog(biosPanel);
        }
        else
        {
            isAppCurrent = true;
        }
    }

    private void Update()
    {
        // While the prompt is awaited, nothing else runs this frame. After 5 seconds one CR/LF
        // pair is sent (ackTimeout keeps it to one); after 10 seconds the link is dropped and
        // reported as failed.
        if (isACKRequest)
        {
            ackTime += Time.deltaTime;
            timer += Time.deltaTime;

            if (ackTime > 5f && !ackTimeout) // extra processing time could mean dos prompt
            {
                Debug.Log("ACK TIMEOUT.. SENDING CR/LN");
                ackTimeout = true;
                helper.SendByte(13); // send CR/LF for <CR>
                helper.SendByte(0x0A);

            }else if (ackTime > 10f)
            {
                Debug.Log("ACK TIMEOUT");
                isACKRequest = false;
                ackTimeout = false;
                helper.Disconnect();
                bkManager.GetComponent<BKManager>().OnConnectionFailed();
            }

            return;
        }

        // SetInstallFilter runs once each time the main view becomes visible, not every frame.
        if (view.activeInHierarchy != viewShown)
        {
            viewShown = view.activeInHierarchy;
            if (viewShown) SetInstallFilter();
        }

        if (isVersionRequest)
        {
            DoVersionRequest();
        }

        if (isUpdateRequest)
        {
            DoUpdateRequest(string.Empty, string.Empty, 0, string.Empty);
        }

        if (isBiosRequest)
        {
            DoBiosRequest(string.Empty, false);
        }

        if (isFetchFirmware)
        {
            DownloadFirmwareFiles();
        }

        if (scriptState != -1)
        {
            // A board lost mid-script resets every flag, which also ends the script, and swaps the
            // progress dialog for the connection message.
            if (!helper.IsDeviceConnected())
            {
                Reset();
                CloseDialog(updatePanel);
                OpenDialog(connMsgPanel);
            }
            else
            {
                RunUpdateScript();
            }
        }

        if (isHSSRequest)
        {
            DoHSSRequest();

            // wait for packet of 0's responses
            if (requestState == 1 && Xmodem.state == -1)
            {
                if (timer > 2f)
                {
                    timer = 0f;
                    Xmodem.SendC(helper);
                }
                else
                {
                    timer += Time.deltaTime;
                }
            }
        }
        else if (isDownloadRequest)
        {
            DoDownloadRequest(string.Empty, string.Empty);

            // wait for packet of 0's responses
            if (requestState == 1 && Xmodem.state == -1)
            {
                if (timer > 2f)
                {
                    timer = 0f;
                    Xmodem.SendC(helper);
                }
                else
                {
                    timer += Time.deltaTime;
                }
            }
        }

        // doDebug stays true until DoDebugRequest has finished both of its commands, and that
        // method clears it.
        if (helper.IsDeviceConnected() && debugManager.GetComponent<DebugManager>().doDebug)
        {
            isDebugRequest = true;
            DoDebugRequest();            
        }

        if (helper.IsDeviceConnected() && debugManager.GetComponent<DebugManager>().doTrace)
        {
            DoTraceRequest();
        }        

        // check http
        if (!apiManager.GetComponent<APIManager>().hssTable.isManifestValid || isUpdateValid==false)
        {
            // The dialog opens only while hidden, so it is not reopened every frame.
            if (biosPanel.GetComponent<Animator>().GetBool("isHidden") == true)
            {
                biosPanel.GetComponentInChildren<TMP_Text>().text = "Internet connection not found.\n\nCheck settings and restart app";
                bkManager.GetComponent<BKManager>().OpenDialog(biosPanel);
            }
        }
        else if (configManager.GetComponent<ConfigManager>().GetComMethod() != 2)
        {
            if (Application.internetReachability == NetworkReachability.NotReachable && biosPanel.GetComponent<Animator>().GetBool("isHidden") == true)
            {
                biosPanel.GetComponentInChildren<TMP_Text>().text = "Internet connection not found.\n\nCheck settings and click OK";
                bkManager.GetComponent<BKManager>().OpenDialog(biosPanel);
            }
        }

        if (stream != null)
        {
            if (stream.isSendError && errorPanel.GetComponent<Animator>().GetBool("isHidden") == true)
            {
                errorPanel.GetComponentsInChildren<TMP_Text>()[0].text = "Error uploading data.\n\nReboot BitKit2 and restart app,\nthen try the update again.\n";
                OpenDialog(errorPanel);
            }
        }
    }

    // helper
    public void ConfigHelper()
    {
        helper = bkManager.GetComponent<BKManager>().GetComInstance();
        helper.SetOnDataCallback(OnDataReceived);
        stream.SetHelper(helper);
    }

    // core names, from the update xml when known
    public List<string> GetCoreNames()
    {
        List<string> list = new List<string>();
        foreach (GameObject g in optionsButtons)
        {
            TMP_Text[] childs = g.GetComponentsInChildren<TMP_Text>(true);
            XmlNode core = CoreNode(childs[1].text);
            list.Add(core != null ? core.Attributes["name"].Value : childs[0].text);
        }
        return list;
    }

    // toggle version labels and button colors
    void ToggleUpdateInfo()
    {
        // update texts
        int v = 0;
        // An empty or non-numeric pkg reply parses as 0 and shows an update.
        int.TryParse(pkgVersion, out v);
        firmInfo.GetComponentsInChildren<TMP_Text>()[1].text = "" + v;
        biosInfo.GetComponentsInChildren<TMP_Text>()[1].text = "" + biosVersion;

        // toggle firmware
        if (v >= this.updateID)
        {
            firmInfo.GetComponentsInChildren<TMP_Text>()[3].text = "RE-INSTALL";
            firmInfo.GetComponentsInChildren<TMP_Text>()[2].text = "Firmware is up to date.";
            firmInfo.GetComponentsInChildren<TMP_Text>()[2].GetComponentInChildren<Image>().sprite = greenInfo;
            firmInfo.GetComponentInChildren<Button>().image.sprite = greenButton;
        }
        else
        {
            firmInfo.GetComponentsInChildren<TMP_Text>()[3].text = "UPDATE";
            firmInfo.GetComponentsInChildren<TMP_Text>()[2].text = "New firmware update (%) is available.".Replace("%", "" + this.updateID);
            firmInfo.GetComponentsInChildren<TMP_Text>()[2].GetComponentInChildren<Image>().sprite = redInfo;
            firmInfo.GetComponentInChildren<Button>().image.sprite = redButton;
        }

        // toggle bios
        if (isBiosUpdated)
        {
            biosInfo.GetComponentsInChildren<TMP_Text>()[3].text = "RE-INSTALL";
            biosInfo.GetComponentsInChildren<TMP_Text>()[2].text = "Bios is up to date.";
            biosInfo.GetComponentsInChildren<TMP_Text>()[2].GetComponentInChildren<Image>().sprite = greenInfo;
            biosInfo.GetComponentInChildren<Button>().image.sprite = greenButton;
        }
        else
        {
            biosInfo.GetComponentsInChildren<TMP_Text>()[3].text = "UPDATE";
            biosInfo.GetComponentsInChildren<TMP_Text>()[2].text = "New Bios update (%) is available.".Replace("%", "" + biosID);
            biosInfo.GetComponentsInChildren<TMP_Text>()[2].GetComponentInChildren<Image>().sprite = redInfo;
            biosInfo.GetComponentInChildren<Button>().image.sprite = redButton;
        }

        // The firmware and core repair buttons are enabled only when both app and bios are
        // current; this method never disables them.
        if (isAppCurrent == false || isBiosUpdated == false)
        {
            if (!isAppCurrent)
            {
                infoText.GetComponentInChildren<TMP_Text>().text = "Please update BitKit2 app to enable firmware update.\n";
            }
            else
            {
                infoText.GetComponentInChildren<TMP_Text>().text = "Please update Bios to enable firmware update.\n";
            }
        }
        else
        {
            firmInfo.GetComponentsInChildren<Button>()[0].interactable = true; // firm update
            firmInfo.GetComponentsInChildren<Button>()[2].interactable = true; // core repair
            infoText.GetComponentInChildren<TMP_Text>().text = string.Empty;
        }
    }

    public void OpenDialog(GameObject obj)
    {
        if (obj.name.Contains("OptionsPanel"))
        {
            // re-show core buttons hidden by a previous filter
            foreach (GameObject g in optionsButtons) g.SetActive(true);

            // reset all
            foreach (GameObject go in optionsButtons)
            {
                go.GetComponentInChildren<Toggle>().isOn = false;
            }

            // match ids
            foreach (string id in coreIDS)
            {
                foreach (GameObject go in optionsButtons)
                {
                    if (go.GetComponentsInChildren<TMP_Text>()[1].text.Equals(id)) go.GetComponentInChildren<Toggle>().isOn = true;
                }
            }

            // write ids
            optionIDS.Clear();
            optionIDS.AddRange(coreIDS);

            // retitle cores with their rotation counts and hide any the install filter will skip
            foreach (GameObject go in optionsButtons)
            {
                TMP_Text[] opt = go.GetComponentsInChildren<TMP_Text>();
                XmlNode core = CoreNode(opt[1].text);
                if (core != null) opt[0].text = CoreLabel(core);
                // ToggleViewActions below counts only visible buttons, so it must run after this
                // loop.
                go.SetActive(FilterKeepsCore(core));
            }

            ToggleViewActions();
        }

        // Any dialog dims the main view and locks its buttons until CloseDialog.
        DisableElements();
        obj.GetComponent<Animator>().SetBool("isHidden", false);
    }

    public void CloseDialog(GameObject obj)
    {
        // preserve selections
        if (obj.name.Contains("OptionsPanel"))
        {
            coreIDS.Clear();
            foreach (string id in optionIDS)
            {
                coreIDS.Add(id);
            }
        }

        obj.GetComponent<Animator>().SetBool("isHidden", true);
        EnableElements();
    }
    
    public void CancelDialog(GameObject obj)
    {
        // preserve selections
        if (obj.name.Contains("OptionsPanel"))
        {
            // The working copy is restored from the saved list, so the commit in CloseDialog
            // writes back the unchanged selection.
            optionIDS.Clear();
            foreach (string id in coreIDS)
            {
                optionIDS.Add(id);
            }
        }

        CloseDialog(obj);
    }

    public void Refresh()
    {
        Reset();
        ToggleUpdateInfo();        
    }
    
    void UpdateProgressBar(float value, string msg1, string msg2)
    {
        updatePanel.GetComponentInChildren<Slider>().value = value;
        updatePanel.GetComponentsInChildren<TMP_Text>()[1].text = ((int)(value * 100)).ToString() + "%";
        // Empty messages leave the current texts in place.
        if (msg1 != string.Empty) updatePanel.GetComponentsInChildren<TMP_Text>()[0].text = msg1;
        if (msg2 != string.Empty) updatePanel.GetComponentsInChildren<TMP_Text>()[2].text = msg2;
    }

    private void DisableElements()
    {
        foreach (GameObject e in elements)
        {
            e.GetComponent<Button>().interactable = false;
        }
        if (installFilter != null) installFilter.interactable = false;

        view.GetComponent<CanvasGroup>().alpha = .1f;
    }

    public void EnableElements()
    {
        foreach (GameObject e in elements)
        {
            e.GetComponent<Button>().interactable = true;
        }
        if (installFilter != null) installFilter.interactable = true;

        view.GetComponent<CanvasGroup>().alpha = 1f;
    }

    private void DisableDim(bool disable)
    {
        if (disable)
        {
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
        }
        else
        {
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
        }
    }

    public void ToggleOption(GameObject option)
    {
        string k = option.GetComponentsInChildren<TMP_Text>()[1].text;
        bool v = option.GetComponentInChildren<Toggle>().isOn;

        if (optionIDS.Contains(k) && !v)
        {
            optionIDS.Remove(k);
        }
        else if (!optionIDS.Contains(k) & v)
        {
            optionIDS.Add(k);
        }

        ToggleViewActions();
    }

    public void ToggleOptions(bool on)
    {
        // skip cores the install filter leaves out
        foreach (GameObject go in optionsButtons)
        {
            // Only toggles still visible under the filter change.
            if (go.GetComponentInChildren<Toggle>() != null && go.activeSelf)
                go.GetComponentInChildren<Toggle>().isOn = on;
        }
    }

    // toggle wizard mode
    public void ToggleWizardMode()
    {
        isWizardMode = !isWizardMode;
        if (isWizardMode)
        {
            wizardButton.image.sprite = wizardOn;
        }
        else
        {
            wizardButton.image.sprite = wizardOff;
        }
    }

    // game title with the rotation count the filter applies to
    string CoreLabel(XmlNode core)
    {
        string title = core.Attributes["name"].Value;
        // Filter 0 shows the name unchanged.
        if (installFilter == null || installFilter.value == 0) return title;

        // 0 vertical, 1 horizontal (see BKResources.InstallFilterNames)
        XmlAttribute count = core.Attributes[installFilter.value == 1 ? "vgames" : "hgames"];
        int n;
        if (count == null || !int.TryParse(count.Value, out n)) return title;
        // Only a "(N game)" or "(N games)" part is rewritten; for example, "X (12 games)" with a
        // count of 1 becomes "X (1 game)". A missing or non-numeric count keeps the name.
        return Regex.Replace(title, @"\(\d+ games?\)", "(" + n + (n == 1 ? " game)" : " games)"));
    }

    // core node in the current script by its id, null when there is no update xml
    XmlNode CoreNode(string id)
    {
        if (!isUpdateValid) return null;
        return xmlUpdate.SelectSingleNode("//script[@id=" + updateID + "]/core[@id=\"" + id + "\"]");
    }

    // preselect and enable the filter to match the games already on the board
    void SetInstallFilter()
    {
        string[] fat = configManager.GetComponent<ConfigManager>().GetFat();
        HSSTable hss = apiManager.GetComponent<APIManager>().hssTable;
        if (installFilter == null || fat == null || hss == null || !hss.isManifestValid) return;

        Homebrew.LocalCopy copy = null;
        bool hasVertical = false, hasHorizontal = false;
        foreach (string s in fat)
        {
            int id;
            // Non-numeric slots and ids from 224 up are skipped and don't decide the filter.
            if (!int.TryParse(s, out id) || id >= 224) continue;
            // Ids 186 to 189 take their game from the local copy's baseId. A negative baseId is
            // skipped, and the copy list is loaded at most once.
            if (id >= 186 && id < 186 + 4)
            {                
                if (copy == null) copy = Homebrew.LoadLocal(configManager.GetComponent<ConfigManager>().cex);
                id = copy.slots[id - 186].baseId;
                if (id < 0)
                {
                    continue;
                }
            }

            XmlNode game = hss.GetGameByID(id);
            if (game != null)
            {
                if (Homebrew.IsHorizontal(game))
                {
                    hasHorizontal = true;
                }
                else
                {
                    hasVertical = true;
                }
            }
        }

        // 1 when the board holds only vertical games, 2 when it holds only horizontal ones, 0 when
        // it holds both or none.
        int filter = 0;
        if (hasVertical && !hasHorizontal)
        {
            filter = 1;
        }
        else if (hasHorizontal && !hasVertical)
        {
            filter = 2;
        }

        // Without notify, the change listener does not log or replan for this automatic choice.
        installFilter.SetValueWithoutNotify(filter);
        Debug.Log("Install filter from the FAT (" + (hasVertical ? "vertical " : "") + (hasHorizontal ? "horizontal " : "") + "games): " + BKResources.InstallFilterNames[filter]);
    }

    // does the rotation filter allow this core
    bool FilterKeepsCore(XmlNode core)
    {
        // Cores without a rot attribute pass every filter.
        if (installFilter == null || installFilter.value == 0 || core == null || core.Attributes["rot"] == null) return true;

        string rot = core.Attributes["rot"].Value.ToLower();
        // rot is matched by containing 'v' or 'h', case-insensitively, so "hv" passes both.
        return rot.Contains(installFilter.value == 1 ? "v" : "h");
    }

    public static event Action OnTestFat; // external UI refreshes the FAT page
    // testfat: h, v or hv
    private void TestFat(string arg)
    {
        arg = arg.Trim().ToLower();
        if (arg == "" || (arg != "h" && arg != "v" && arg != "hv"))
        {
            Debug.Log("testfat: h, v or hv");
            return;
        }
        // A connected board blocks test mode. Once test mode is on, testfat only swaps the canned
        // FAT.
        if (!isTestMode && helper != null && helper.IsDeviceConnected())
        {
            Debug.Log("testfat: disconnect the board first");
            return;
        }

        HSSTable hss = apiManager.GetComponent<APIManager>().hssTable;
        if (hss == null || !hss.isManifestValid)
        {
            Debug.Log("testfat: the manifest is not loaded yet");
            return;
        }

        // every matching game for the fake FAT slots
        List<int> ids = new List<int>();
        foreach (XmlNode node in hss.manifest.SelectNodes("//manifest/game[@app=\"1\" and @active=\"1\"]"))
        {
            int id = Homebrew.GameId(node);
            if (id >= 224) continue;
            if (arg.Contains(Homebrew.IsHorizontal(node) ? "h" : "v")) ids.Add(id);
        }

        byte[] fat = new byte[FatReplyLen];
        for (int i = 0; i < fat.Length; i++) fat[i] = 0xFF;
        // Entries start at byte 2, the offset from which binary replies are read elsewhere in this
        // class. Unused bytes stay 0xFF.
        int slot = 2;
        // 224 to 243 without 239 gives 19 stock entries in bytes 2 to 20.
        for (int id = 224; id <= 243; id++) // stock cexes
        {
            if (id == 239) continue;
            fat[slot++] = (byte)id;
        }
        foreach (int id in ids)
        {
            // Game ids fill up to byte 256, so the last three bytes stay 0xFF.
            if (slot < FatReplyLen - 3) fat[slot++] = (byte)id;
        }
        configManager.GetComponent<ConfigManager>().SetFat(fat);

        if (OnTestFat != null) OnTestFat();
        // The bios counts as current, so ToggleUpdateInfo unlocks the firmware buttons.
        biosVersion = biosID;
        isBiosUpdated = true;
        pkgVersion = "" + (updateID - 1); // bump the package so every selected core installs
        if (!isTestMode)
        {
            isTestMode = true;
            isBiosReady = true;
            bkManager.GetComponent<BKManager>().StartTestMode();
        }

        Debug.Log("testfat " + arg + ": " + string.Join(",", ids));
        SetInstallFilter();
        ToggleUpdateInfo();
        FilterPlan(true);
    }

    // end the remote test mode and show the real connection status
    public void EndTestMode()
    {
        isTestMode = false;
        isBiosReady = false;
        if (OnTestFat != null) OnTestFat();
        Debug.Log("testfat: test mode off");
    }

    // what an update would do right now
    string FilterPlan(bool log)
    {
        XmlNode script = isUpdateValid ? xmlUpdate.SelectSingleNode("//script[@id=" + updateID + "]") : null;
        if (script == null) return "Test mode: no update script loaded.";

        List<string> install = new List<string>();
        List<string> skip = new List<string>();
        foreach (XmlNode core in script.SelectNodes("core"))
        {
            string line = core.Attributes["id"].Value + " " + CoreLabel(core) + " [rot=" + (core.Attributes["rot"] != null ? core.Attributes["rot"].Value : "none") + "]";
            // A core installs only when the filter keeps it and it is in the saved coreIDS, not
            // the unsaved optionIDS.
            if (FilterKeepsCore(core) && coreIDS.Contains(core.Attributes["id"].Value))
            {
                install.Add(line);
            }
            else
            {
                skip.Add(line);
            }
        }

        string filter = BKResources.InstallFilterNames[installFilter.value];
        if (log) Debug.Log("Install plan (" + filter + "): " + install.Count + " cores installed\n  + " + string.Join("\n  + ", install) + (skip.Count > 0 ? "\nskipped:\n  - " + string.Join("\n  - ", skip) : string.Empty));
        return "Test mode: " + filter + "\n" + install.Count + " of " + (install.Count + skip.Count) + " cores would install.\n(details in the console)";
    }

    private void ToggleViewActions()
    {
        // UncheckAll holds the "CheckAll" object and CheckAll the "UncheckAll" one. With nothing
        // checked the "UncheckAll" object fades to 0.2; with every visible core checked the
        // "CheckAll" object does.
        GameObject UncheckAll = optionsPanel.transform.GetChild(0).transform.Find("CheckAll").gameObject;
        GameObject CheckAll = optionsPanel.transform.GetChild(0).transform.Find("UncheckAll").gameObject;

        int options = 0, check = 0;
        foreach (GameObject go in optionsButtons)
        {
            // Cores hidden by the filter are not counted.
            if (!go.activeSelf) continue;
            options += 1;
            if (optionIDS.Contains(go.GetComponentsInChildren<TMP_Text>()[1].text)) check += 1;
        }

        // toggle buttons
        if (check == 0)
        {
            UncheckAll.GetComponent<CanvasGroup>().alpha = 1f;
            CheckAll.GetComponent<CanvasGroup>().alpha = .2f;
        }
        else
        {
            if (check == options)
            {
                UncheckAll.GetComponent<CanvasGroup>().alpha = .2f;
            }
            else
            {
                UncheckAll.GetComponent<CanvasGroup>().alpha = 1f;
            }

            CheckAll.GetComponent<CanvasGroup>().alpha = 1f;
        }
    }

    /// <summary>
    /// All Requests
    /// </summary>
    /// 

    // poke the bios prompt and wait for the ready signal
    public void DoACKRequest()
    {
        // clear to queue our own request, then run a single-state wait loop
        isCMDRequest = false;
        // Everything is cleared, Xmodem.state included, so a stale transfer or command wait cannot
        // take the prompt.
        isBiosRequest = false;
        isUpdateRequest = false;
        isDownloadRequest = false;
        isBiosUpdate = false;
        stream.isReceiveRequest = false;
        stream.isSendRequest = false;
        Xmodem.state = -1;
        requestState = -1;
        ackTime = 0f;
        isACKRequest = true;

        // Com method 1 uses single writes and ENQ from the start. The others use 0x0F and the
        // byte-by-byte path until GetBiosVersion switches them.
        if (configManager.GetComponent<ConfigManager>().GetComMethod() == 1)
        {
            isBios76 = true;
            helper.SendByte(0x05); // ENQ - expect '>' back
        }
        else
        {
            isBios76 = false;
            helper.SendByte(0x0F);
        }
    }

    public void DoBiosRequest(string cmd, bool binary)
    {
        // isCMDRequest blocks every state, so case 0 runs only once the reply is complete.
        if (isCMDRequest) return;

        switch (requestState)
        {
            default:
                return;
            case -1:
                requestState = 0;
                isBiosRequest = true;
                isBinary = binary;
                // get-fat and get-page need their full reply lengths. Other binary commands keep
                // the current floor.
                if (binary && cmd.Equals("get-fat"))
                {
                    binaryMinLen = FatReplyLen;
                }
                else if (binary && cmd.StartsWith("get-page"))
                {
                    binaryMinLen = PageReplyLen;
                }
                SendCommand(cmd);
                return;
            case 0:
                if (isPageDump)
                {
                    isPageDump = false;
                    // Skips the 2 leading bytes and shows 256 bytes.
                    Debug.Log(HexDump(cmdResponseData, 2, 16 * 16));
                }
                isBiosRequest = false;
                isBinary = false;
                binaryMinLen = 3;
                requestState = -1;
                return;
        }
    }

    // 16 bytes per line for the console
    string HexDump(byte[] data, int offset, int count)
    {
        StringBuilder sb = new StringBuilder();
        for (int o = 0; o < count; o += 16)
        {
            // Each line starts with its offset in hex; for example, "10: " holds bytes 16 to 31.
            sb.Append(o.ToString("X2")).Append(": ");
            for (int j = 0; j < 16 && o + j < count; j++)
            {
                sb.Append(data[offset + o + j].ToString("X2")).Append(' ');
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }

    public void DownloadFirmwareFiles()
    {
        if (isDownloading == false)
        {
            //store targets for iteration and later file path referencing
            keys.Clear();
            // A retry fetches only the keys that failed. keys must be built before failed is
            // cleared below.
            if (!retryDownload)
            {
                foreach (string k in targets.Keys)
                {
                    keys.Add(k);
                }
            }
            else
            {
                foreach (string k in this.failed)
                {
                    keys.Add(k);
                }
            }

            failed.Clear();
            fileIndex = 0;
            downloaded = 0;
            OpenDialog(updatePanel);
            UpdateProgressBar(0f, "Downloading update files", "Please wait...");
            isDownloading = true;
        }
        else
        {
            if (fileIndex < keys.Count)
            {
                // One download starts per frame without waiting for the previous one. Completion
                // is judged by the downloaded count, not by fileIndex.
                StartCoroutine(DownloadFile(keys[fileIndex++]));
            }
            else
            {
                // done
                if (downloaded == keys.Count)
                {
                    isDownloading = false;
                    if (failed.Count == 0)
                    {
                        isFetchFirmware = false;
                        isFirmwareDownloaded = true;
                        retryDownload = false;
                        CloseDialog(updatePanel);
                        // isBetaFetched lasts for this session only; the stored key tracks release
                        // packages.
                        if (isBetaUpdate)
                        {
                            isBetaFetched = true;
                        }
                        else
                        {
                            // cache succesful key
                            PlayerPrefs.SetString(pkgCacheName, GetBundleID());
                        }
                        Debug.Log("Firmware files downloaded.");
                    }
                    else
                    {
                        // try again one more time
                        if (!retryDownload)
                        {
                            retryDownload = true;
                            return;
                        }

                        // After the second failed pass both download buttons are turned off and no
                        // key is cached, so a later Reset fetches again.
                        isFetchFirmware = false;
                        isFirmwareDownloaded = false;
                        retryDownload = false;

                        // After CloseDialog, which enables every element again.
                        CloseDialog(updatePanel);
                        firmButton.interactable = false;
                        biosButton.interactable = false;
                        bkManager.GetComponent<BKManager>().ShowDownloadError();
                        Debug.Log("Firmware download failed for " + failed.Count + " files.");
                    }
                }
            }
        }


    }

    public void RunUpdateScript()
    {
        // initial one-time targets setup
        switch (scriptState)
        {
            case -1:
                // Each target is pointed at its downloaded copy. GetTargetPath works on a url or
                // an earlier local path, since both end in the file name after the last '/'.
                keys.Clear();
                foreach (string k in targets.Keys)
                {
                    keys.Add(k);
                }
                foreach (string k in keys)
                {
                    // reset path to downloaded target files
                    string path = GetTargetPath(k);
                    targets[k] = path;
                }
                scriptState = 1;
                return;
            case 1:
                // build command lists for script
                commands = AssembleScript(_script, targets, cmdGroup, isBiosUpdate);
                foreach (XmlNode c in commands)
                {
                    Debug.Log(c.OuterXml);
                }
                cmdIndex = 0;
                targetIdx = 0;
                scriptState = 2;
                OpenDialog(updatePanel);
                return;
            case 2:
                // process command list for script
                if (cmdIndex < commands.Count && !isCMDRequest && !isUpdateRequest && !isDownloadRequest && !stream.isSendError)
                {
                    XmlNode cmd = commands[cmdIndex++]; // post increment cmdIndex
                    if (cmd.Attributes["target"] != null)
                    {
                        if (!isBiosUpdate)
                        {
                            int group = 0;
                            // The parse round trip leaves targetIdx exactly one higher than
                            // before: the 1-based number of this upload.
                            int.TryParse(targetIdx++ + 1 + "", out targetIdx);
                            // targets still holds the bios url, and AssembleScript has already
                            // removed skipped cores, so the count minus one is the number of files
                            // this install uploads.
                            int total = targets.Count - 1; // don't count bios
                            string groupName = "FPGA file";

                            if (cmd.Attributes["group"] != null) int.TryParse(cmd.Attributes["group"].InnerText, out group);
                            if (group == 1) groupName = "System data";
                            else if (group == 2) groupName = "System core";

                            if (cmdGroup != 0)
                            {
                                // single core or single terminal target in a repair install
                                total = 1;
                                // A terminal group repair counts that group's target commands; a
                                // single core repair is one file.
                                if (cmdGroup < 224) total = _script.SelectNodes("terminal/cmd[boolean(@target) and @group=\"" + cmdGroup + "\"]").Count;
                            }
                            if (cmd.Attributes["target"].Value == localTarget) groupName = "local " + Path.GetFileName(localPath);
                            
                            UpdateProgressBar(0f, "Installing update (keep app open)", "Uploading " + groupName + " (" + targetIdx + " of " + total + ")");
                        }
                        else
                        {
                            // bios files sent alone
                            UpdateProgressBar(0f, "Installing update (keep app open)", "Uploading bios...");
                        }

                        string tgt = cmd.Attributes["target"].Value;
                        string path = (string)targets[tgt];
                        string crc = (string)crcs[tgt];
                        if (tgt == localTarget)
                        {
                            path = localPath;
                            // A local file carries the crc text "local". set-pref then records
                            // "local" for this target, so a later wizard install finds no match
                            // and sends the downloaded file again.
                            crc = "local";
                        }
                        bool checkCRC = false;
                        if (crc != null && crc != string.Empty)
                        {
                            // set-pref uses ',' between target and value, so the crc's own ','
                            // becomes ':'. For example, xml "52,18" is compared and stored as
                            // "52:18".
                            cmdCRC = crc.Replace(',', ':');
                            cmdTarget = tgt;
                            checkCRC = true;
                        }

                        // size
                        int size = 512;
                        string s = cmd.Attributes["size"].Value;
                        if (s != null && s != string.Empty)
                        {
                            int.TryParse(s, out size);
                        }

                        DoUpdateRequest(path, checkCRC, cmd.InnerText, size, DefaultDownloadBar);
                    }
                    else
                    {
                        SendCommand(cmd.InnerText);
                    }
                    Debug.Log(cmd.OuterXml);
                }
                else if (cmdIndex == commands.Count && !isCMDRequest && !isUpdateRequest && !isDownloadRequest && !stream.isSendError)
                {
                    scriptState = 3;
                    CloseDialog(updatePanel);
                    if (!isBiosUpdate)
                    {
                        // Records the new package locally so the panel shows it as current without
                        // rereading the board.
                        pkgVersion = "" + updateID;
                        infoPanel.GetComponentsInChildren<TMP_Text>()[0].text = ("Firmware update installed.");
                    }
                    else
                    {
                        // assume we are running subsequent update,
                        // or issue further instructions to manually reboot
                        biosVersion = biosID;
                        infoPanel.GetComponentsInChildren<TMP_Text>()[0].text = ("Bios update installed. Please\nexit and restart app.\n");
                    }
                }
                else if (stream.isSendError)
                {
                    scriptState = 4;
                    CloseDialog(updatePanel);
                }
                return;
            case 3:
                // Repairs finish without the info dialog. Bios updates drop the link.
                if (cmdGroup == 0) OpenDialog(infoPanel);
                if (isBiosUpdate)
                {
                    helper.Disconnect();
                }
                // Refresh runs Reset, which sets scriptState back to -1 and so stops Update from
                // calling this again.
                Refresh();
                Debug.Log("Update finished.");
                return;
            case 4:
                Refresh();
                helper.Disconnect();
                Debug.Log("Upload error - Update aborted.");
                return;
        }
    }

    // commands for a full install, one terminal group or one core
    private XmlNodeList AssembleScript(XmlNode script, Hashtable tgts, int group, bool bios)
    {
        foreach (XmlNode core in script.SelectNodes("core"))
        {
            string id = core.Attributes["id"].Value;

            // install filter without rot data would break silently, say so
            if (core.Attributes["rot"] == null) Debug.LogWarning("Install filter: core " + id + " has no rot attribute, always installed");

            // an install covers every selected core that could reach the board; a repair also leaves out cores the filter skips
            bool filtered = group == 0 && !bios && !FilterKeepsCore(core);
            if (filtered) Debug.Log("Install filter " + BKResources.InstallFilterNames[installFilter.value] + ": skipping core " + id);

            // A core is dropped, and its file leaves tgts, when a full install filters it out or
            // it is unchecked, when a core repair (group above 224) names another core, or in a
            // terminal group repair (1 to 223), which needs no cores. Kept cores have their cmd
            // cloned onto the end of the terminal list.
            if (filtered || (group == 0 && !coreIDS.Contains(id)) || (group > 224 && group.ToString() != id) || (group > 0 && group < 224))
            {
                // remove file
                string t = core.SelectSingleNode("cmd").Attributes["target"].Value;
                tgts.Remove(t);
            }
            else
            {
                // add clone
                XmlNode clone = core.SelectSingleNode("cmd").Clone();
                script.SelectSingleNode("terminal").AppendChild(clone);
            }
        }

        // A full install runs the terminal commands followed by the cloned core commands in xml
        // order.
        if (group == 0)
        {
            return script.SelectNodes("terminal/cmd");
        }
        else if (group < 224)
        {
            // A terminal group repair runs only the commands tagged with that group.
            return script.SelectNodes("terminal/cmd[@group=\"" + group + "\"]");
        }
        else
        {
            // For a core repair, the core's cmd must carry an id equal to the group number, or
            // nothing is selected.
            return script.SelectNodes("terminal/cmd[@id=\"" + group + "\"]");
        }

    }

    // the whole test upload: commands, file sizes and crcs, without reaching the board
    void DumpTestScript()
    {
        XmlNode script = isUpdateValid ? xmlUpdate.SelectSingleNode("//script[@id=" + updateID + "]") : null;
        if (script == null) return;

        script = script.Clone(); // AssembleScript mutates the nodes
        // targets is cloned too, since AssembleScript removes skipped cores from it.
        Hashtable tgts = (Hashtable)targets.Clone();
        XmlNodeList commands = AssembleScript(script, tgts, 0, false);
        StringBuilder sb = new StringBuilder();
        sb.Append("Test update script ").Append(updateID).Append(" (").Append(BKResources.InstallFilterNames[installFilter.value]).Append(", wizard ").Append(isWizardMode ? "on: the CRC check would skip files already on the board" : "off: every file sent").Append("), ").Append(commands.Count).Append(" commands:\n");
        int n = 0;
        foreach (XmlNode cmd in commands)
        {
            sb.Append(++n).Append(": ").Append(cmd.InnerText);
            if (cmd.Attributes["target"] != null)
            {
                string tgt = cmd.Attributes["target"].Value;
                sb.Append("   <- ").Append(tgt).Append(' ').Append(tgts[tgt] != null ? Path.GetFileName((string)tgts[tgt]) : "(no file)");
                if (cmd.Attributes["size"] != null) sb.Append(", size ").Append(cmd.Attributes["size"].Value);
                if (crcs[tgt] != null) sb.Append(", crc ").Append((string)crcs[tgt]);
            }
            sb.Append('\n');
        }
        Debug.Log(sb.ToString());
        Debug.Log(script.OuterXml);
    }

    // run update using cached xml on device
    public void DoUpdateScript(bool bios)
    {
        if (isTestMode)
        {
            infoPanel.GetComponentsInChildren<TMP_Text>()[0].text = bios ? "Test mode: no BIOS upload." : FilterPlan(true);
            if (!bios) DumpTestScript();
            OpenDialog(infoPanel);
            return;
        }

        if (bios)
        {
            _script = xmlUpdate.SelectSingleNode("//script[@id=\"bios\"]");
        }
        else
        {
            _script = xmlUpdate.SelectSingleNode("//script[@id=" + updateID + "]");
        }

        isBiosUpdate = bios;
        // With wizard mode on, files whose crc the board already holds are skipped; with it off,
        // every file is sent.
        skipCRC = !isWizardMode;
        cmdGroup = 0;
        localTarget = null;
        RunUpdateScript();
    }

    // repair installs

    // reflash one core or one terminal group
    public void DoRepairScript(int group)
    {
        if (isTestMode)
        {
            Debug.Log("Test mode: no repair upload (group " + group + ")");
            return;
        }

        localTarget = null;
        RunRepair(group);
    }

    // reflash one core or terminal group from a local file instead of the download cache
    public void DoRepairLocal(int group)
    {
        StartCoroutine(RepairLocalCoroutine(group));
    }

    // pick a file of the right size for the group's target, then reuse the repair install
    IEnumerator RepairLocalCoroutine(int group)
    {
        XmlNode script = xmlUpdate.SelectSingleNode("//script[@id=" + updateID + "]");

        XmlNode cmd = null;
        // A terminal group repair uses that group's target command; a core repair uses the core's
        // own cmd.
        if (script != null) cmd = group < 224 ? script.SelectSingleNode("terminal/cmd[@target and @group=\"" + group + "\"]") : script.SelectSingleNode("core[@id=\"" + group + "\"]/cmd");
        if (cmd == null)
        {
            Debug.LogWarning("Local repair: no target for group " + group);
            yield break;
        }
        string targetID = cmd.Attributes["target"].Value;
        int size = 512;
        if (cmd.Attributes["size"] != null) int.TryParse(cmd.Attributes["size"].Value, out size);

        FileBrowser.SetFilters(true, new FileBrowser.Filter("Core files", ".bin"));
        FileBrowser.SetDefaultFilter(".bin");
        yield return FileBrowser.WaitForLoadDialog(FileBrowser.PickMode.Files, false, null, null, "Select " + targetID + " file", "Install");
        // Filters go back to ZIP for the other dialogs once this one has closed.
        FileBrowser.SetFilters(true, new FileBrowser.Filter("ZIP files", ".zip"));
        FileBrowser.SetDefaultFilter(".zip");
        if (!FileBrowser.Success)
        {
            yield break;
        }

        string path = FileBrowser.Result[0];
        long filesize = FileBrowserHelpers.GetFilesize(path);
        // Sizes count 128-byte blocks. A file must be larger than size-8 blocks and at most size
        // blocks; for example, size 512 accepts 64,513 to 65,536 bytes.
        if (filesize <= (size - 8) * 128L || filesize > size * 128L)
        {
            Debug.LogWarning("Local repair: " + path + " is " + filesize + " bytes, " + targetID + " takes " + (size * 128L));
            infoPanel.GetComponentsInChildren<TMP_Text>()[0].text = Path.GetFileName(path) + " is " + filesize + " bytes, not a " + targetID + " file (" + (size * 128L) + " bytes).";
            OpenDialog(infoPanel);
            yield break;
        }
        if (isTestMode)
        {
            Debug.Log("Test mode: no local repair upload (" + targetID + " <- " + path + ")");
            yield break;
        }

        Debug.Log("Local repair: " + targetID + " <- " + path);
        localTarget = targetID;
        localPath = path;
        RunRepair(group);
    }

    void RunRepair(int group)
    {
        _script = xmlUpdate.SelectSingleNode("//script[@id=" + updateID + "]");
        isBiosUpdate = false;
        // Repairs always send the file, whatever crc the board reports.
        skipCRC = true;
        cmdGroup = group;
        RunUpdateScript();
    }

    /// <summary>
    /// High Score
    /// </summary>
    /// 
    public void DoHSSRequest()
    {
        if (isCMDRequest) return; // wait for cmd

        switch (requestState)
        {
            default:
                return;
            case -1:
                requestState = 0;
                isHSSRequest = true;
                SendCommand("get-hss"); // send request for xmodem packets
                return;
            case 0:
                requestState = 1;
                stream.StartReceive();// start xmodem transfer and timeout                
                stream.isReceiveRequest = true; // activate receive                
                Screen.sleepTimeout = SleepTimeout.NeverSleep; // prevent screen dimming
                Xmodem.packet_number = 0; // reset packet count
                OpenDialog(hssPanel);
                return;
            case 1:
                GameObject progressBar = GameObject.Find("ProgressBar_HSS");
                // The dump is taken as 512 packets; for example, 256 received shows 50%.
                progressBar.GetComponent<Slider>().value = Xmodem.packet_number / 512f;
                progressBar.GetComponentInChildren<TMP_Text>().text = ((int)((Xmodem.packet_number / 512f) * 100)).ToString() + "%";

                if (stream.receiveComplete)
                {
                    stream.isReceiveRequest = false;
                    Screen.sleepTimeout = SleepTimeout.SystemSetting;
                    Xmodem.state = -1;

                    CloseDialog(hssPanel);

                    // build XmlDoc from stream data
                    HSSTable hssTable = apiManager.GetComponent<APIManager>().hssTable;
                    hssTable.ResetScores();
                    byte[] buffer = new byte[256];
                    // The received data is read back as 256 pages of 256 bytes, one record each.
                    for (int i = 0; i < 256; i++)
                    {
                        stream.GetPage(i, buffer);
                        hssTable.ParseRecord(buffer);
                    }

                    apiManager.GetComponent<APIManager>().XmlScores = hssTable.GetScoresXml(false);
                    requestState = 2;
                }

                return;
            case 2:
                isHSSRequest = false;
                requestState = -1;

                // toggle auth views
                scoresView.SetActive(false);
                uploaderView.SetActive(true);
                return;
        }
    }

    void DoVersionRequest()
    {
        if (isCMDRequest) return; // wait for cmd

        switch (requestState)
        {
            default:
                return;
            case -1:
                requestState = 0;
                isBinary = false;
                biosVersion = 0;
                SendCommand("vn"); // send request for version
                return;
            case 0:
                // wait for a complete reply: a garbled line can sneak past the ready signal
                if (!cmdResponse.Contains("BitKit Bios"))
                {
                    // Up to three tries. After the third bad reply the handshake carries on with
                    // whatever was read, which can parse as version 0.
                    if (++versionTries < 3)
                    {
                        Debug.Log("No version in the vn reply, asking again");
                        requestState = -1;
                        return;
                    }
                }
                versionTries = 0;

                // requestState moves on before the bios check, so the cex, pkg and fat reads still
                // follow on the next frames even when the update dialog opens.
                requestState = 1;
                // GetBiosVersion also switches to single-write mode and sets the stream speed, so
                // it must run before the next SendCommand.
                biosVersion = GetBiosVersion(cmdResponse);
                isBiosUpdated = CheckBiosVersion(biosVersion);
                if (!isBiosUpdated)
                {
                    // none of the reads below work on a stale bios, show the update and stop
                    biosPanel.GetComponentInChildren<TMP_Text>().text = "Bios % update available".Replace("%", "" + biosID.ToString().TrimStart('0'));
                    bkManager.GetComponent<BKManager>().OpenDialog(biosPanel);
                    return;
                }
                return;
            case 1:
                requestState = 2;
                SendCommand("get-pref cex"); // send request to get cex
                return;
            case 2:
                configManager.GetComponent<ConfigManager>().SetCEX(cmdResponse);
                requestState = 3;
                return;
            case 3:
                // check the installed package
                requestState = 4;
                SendCommand("get-pref pkg"); // send request to get package version (bios 7.52)
                return;
            case 4:
                requestState = 5;
                pkgVersion = cmdResponse; // parsed to an int by ToggleUpdateInfo
                // get-fat replies in binary, so the read waits for the full 260 bytes.
                isBinary = true;
                binaryMinLen = FatReplyLen;
                SendCommand("get-fat"); // send request to get fat
                return;
            case 5:
                configManager.GetComponent<ConfigManager>().SetFat(cmdResponseData);
                isBinary = false;
                binaryMinLen = 3;
                requestState = -1;
                // The FAT is stored first because SetInstallFilter reads it back from the config
                // manager.
                SetInstallFilter();

                // toggle update text panels
                ToggleUpdateInfo();
                isVersionRequest = false;

                // connection complete
                bkManager.GetComponent<BKManager>().StartOutput();
                // isBiosReady turns true only at the very end of the handshake, after the FAT is
                // in.
                isBiosReady = true;
                return;

        }
    }


    public void DoUpdateRequest(string path, string cmd, int size, string panel)
    {
        DoUpdateRequest(path, false, cmd, size, panel);
    }

    public void DoUpdateRequest(string path, bool crc, string cmd, int size, string panel)
    {
        if (isCMDRequest) return; // wait for cmd

        switch (requestState)
        {
            default:
                return;
            case -1:
                requestState = 0;
                isUpdateRequest = true;
                // GameObject.Find only returns active objects, so the named bar must be on screen
                // when the request starts.
                progressBar = GameObject.Find(panel);
                stream.SetFilePath(path);
                stream.blocks = size;
                cmdUpdate = cmd; // hold cmd till vrfy is complete
                // Only a crc check with wizard mode asks the board for its stored crc. Otherwise
                // no command goes out, and the next frame goes straight to the upload command.
                if (crc && !skipCRC)
                {
                    SendCommand("get-pref " + cmdTarget); // request vrfy
                }
                else if (!crc)
                {
                    // With no crc, case 3 must not save one left over from an earlier file.
                    cmdCRC = string.Empty;
                }
                return;
            case 0:
                requestState = 1;
                // On a match, both the upload and the crc save are skipped.
                if (!skipCRC && cmdCRC!=string.Empty && cmdResponse.Equals(cmdCRC))
                {
                    requestState = 4;
                    progressBar.GetComponentInChildren<TMP_Text>().text = "100%";
                    Debug.Log("Skipping file - CRC Match");
                    return;
                }

                SendCommand(cmdUpdate);
                return;
            case 1:
                requestState = 2;
                stream.isSendRequest = true; // activate send
                Xmodem.packet_number = 0; // reset packet count
                // -1 makes the first frame of case 2 count as progress and zero the frame counter.
                packet = -1;
                DisableDim(true); // prevent screen dimming                
                return;
            case 2:
                progressBar.GetComponent<Slider>().value = (float)Xmodem.packet_number / (float)stream.blocks;
                progressBar.GetComponentInChildren<TMP_Text>().text = ((int)(((float)Xmodem.packet_number / (float)stream.blocks) * 100)).ToString() + "%";

                // a dropped byte leaves the bios waiting, check the packet counter
                if (packet != Xmodem.packet_number)
                {
                    timeout = 0;
                    packet = Xmodem.packet_number;
                }
                else
                {
                    timeout += 1;
                }

                // timeout counts frames without a new packet, not seconds: 1050 frames is about
                // 17.5 s at 60 frames per second. Either end stops the sender.
                if (Xmodem.state == 2 || timeout == 1050)
                {
                    requestState = 3;
                    Xmodem.state = -1;
                    stream.isSendRequest = false;

                    if (isBiosUpdate)
                    {
                        isUpdateRequest = false;
                        requestState = -1;
                    }
                    else
                    {
                        // Other uploads end on the next bios prompt, waited for through
                        // isCMDRequest without sending a command. A bios upload expects no prompt
                        // and finishes at once.
                        isCMDRequest = true;
                        cmdResponse = string.Empty;
                    }

                    DisableDim(false); // allow screen to dim

                    if (isDebugTerminal)
                    {
                        CloseDialog(updatePanel);
                        isDebugTerminal = false;
                    }

                    if (timeout == 1050)
                    {
                        stream.isSendError = true;
                        return;
                    }
                }

                return;
            case 3: // reset crc option
                requestState = 4;
                // A saved crc lets the next wizard install skip this file. Nothing is saved after
                // a stalled transfer.
                if (cmdCRC != string.Empty && timeout!=1050) SendCommand("set-pref " + cmdTarget + "," + cmdCRC);
                return;
            case 4:
                isUpdateRequest = false;
                requestState = -1;
                return;
        }
    }

    // entry with its own progress bar, keeps the open panel
    public void DoDownloadRequest(string path, string cmd, string progressBar)
    {
        // The bar and panel choice apply only when idle, so an update already driving a transfer
        // keeps its own.
        if (requestState == -1 && !isCMDRequest) // don't move the bar an update is driving
        {
            this.downloadBar = progressBar;
            this.downloadKeepsPanel = true;
        }

        DoDownloadRequest(path, cmd);
    }

    public void DoDownloadRequest(string path, string cmd)
    {
        if (isCMDRequest) return; // wait for cmd

        switch (requestState)
        {
            default:
                return;
            case -1:
                requestState = 0;
                isDownloadRequest = true;
                downloadPath = path;
                // Used only for progress: 1536 packets for get-config, 512 otherwise.
                downloadBlocks = cmd.StartsWith("get-config") ? 0x0600 /* 1536 */ : 0x0200; // 512
                SendCommand(cmd); // send request for xmodem packets
                return;
            case 0:
                requestState = 1;
                stream.StartReceive();// start xmodem transfer and timeout                
                stream.isReceiveRequest = true; // activate receive                
                Screen.sleepTimeout = SleepTimeout.NeverSleep; // prevent screen dimming
                Xmodem.packet_number = 0; // reset packet count
                return;
            case 1:
                GameObject progressBar = GameObject.Find(downloadBar);
                progressBar.GetComponent<Slider>().value = (float)Xmodem.packet_number / (float)downloadBlocks;
                progressBar.GetComponentInChildren<TMP_Text>().text = ((int)(((float)Xmodem.packet_number / (float)downloadBlocks) * 100)).ToString() + "%";

                if (stream.receiveComplete)
                {
                    stream.isReceiveRequest = false;
                    Screen.sleepTimeout = SleepTimeout.SystemSetting;
                    Xmodem.state = -1;

                    // Downloads started from their own panel leave it open.
                    if (!downloadKeepsPanel) CloseDialog(updatePanel);

                    // write downloaded data to file
                    string file = Path.GetFileName(downloadPath);
                    FileBrowserHelpers.CreateFileInDirectory(downloadPath.Substring(0, downloadPath.Length - file.Length), file);
                    FileBrowserHelpers.AppendBytesToFile(downloadPath, BKStreamManager.sector, stream.receivedBytes);

                    requestState = 2;
                }

                return;
            case 2:
                isDownloadRequest = false;
                // Restores the defaults, so the next plain download uses the update bar and closes
                // the panel.
                this.downloadBar = DefaultDownloadBar;
                this.downloadKeepsPanel = false;
                requestState = -1;
                return;
        }
    }

    public IEnumerator ResetConnection()
    {
        SendCommand("reset");
        // The one-second wait gives the reset command time to go out before the link closes.
        yield return new WaitForSeconds(1);
        helper.Disconnect();
    }

    /// <summary>
    /// Support
    /// </summary>
    /// 

    // is connected
    public bool IsConnected()
    {
        // Reports not connected until the version handshake has finished.
        return helper != null && helper.IsDeviceConnected() && !isVersionRequest && !isACKRequest;
    }

    // get bios response string
    public string GetBiosResponse()
    {
        return cmdResponse;
    }

    // get the last binary reply bytes
    public byte[] GetBiosResponseData()
    {
        return cmdResponseData;
    }

    // load cached xml update file
    private void LoadUpdateXML()
    {
        xmlUpdate = new XmlDocument();
        // Only the first load, or the first after a beta switch, goes to the network. Later
        // reloads reparse the cached copy, which discards the commands AssembleScript appended.
        if (isXMLDownloaded == false)
        {
            string path = BKResources.updateURL;
            if (isBetaUpdate)
            {
                path = BKResources.betaURL;
            }

            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                // With DTDs prohibited, a document carrying one throws and is handled like a
                // failed download.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                using (XmlReader reader = XmlReader.Create(path, settings))
                {
                    xmlUpdate.Load(reader);
                }
                _xmlUpdate = xmlUpdate.DocumentElement.Clone();
                isUpdateValid = true;
                isXMLDownloaded = true;
            }
            catch (System.Exception e)
            {
                Debug.Log("Error loading update xml: " + e);
                // On failure everything below is skipped, so targets and the core list keep their
                // previous content; the document is empty now, so isUpdateValid is cleared.
                isUpdateValid = false;
                return;
            }
        }
        else
        {
            xmlUpdate.LoadXml(_xmlUpdate.OuterXml);
        }

        // grab default attributes and select script node
        int.TryParse(xmlUpdate.DocumentElement.SelectSingleNode("//script").Attributes["id"].Value, out this.updateID);
        float fid;
        float.TryParse(xmlUpdate.DocumentElement.SelectSingleNode("//script").Attributes["bios"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out fid);
        // The bios version is truncated; for example, bios="8.4" gives 8. GetBiosVersion truncates
        // the board's version the same way, so CheckBiosVersion compares whole numbers.
        biosID = (int)fid;

        // recheck the connected bios against the loaded xml
        if (!isTestMode && biosVersion > 0 && helper != null && helper.IsDeviceConnected())
        {
            isBiosUpdated = CheckBiosVersion(biosVersion);
        }

        float.TryParse(xmlUpdate.DocumentElement.SelectSingleNode("//script").Attributes["app"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out appID);
        float.TryParse(xmlUpdate.DocumentElement.SelectSingleNode("//script").Attributes["bundle"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out bundleID);

        _script = xmlUpdate.SelectSingleNode("//script[@id=" + updateID + "]");

        // build out the targets hashtable, key == id
        targets.Clear();
        crcs.Clear();
        foreach (XmlNode target in _script.SelectNodes("target"))
        {
            string id = string.Empty;
            string url = string.Empty;
            string crc = string.Empty;
            if (target.Attributes["id"] != null)
            {
                id = target.Attributes["id"].Value;
            }

            if (target.Attributes["crc"] != null)
            {
                crc = target.Attributes["crc"].Value;
            }

            if (target.Attributes["url"] != null)
            {
                url = target.Attributes["url"].Value;
            }

            // A target needs both an id and a url. Its crc is optional, and without one the
            // download is not checked.
            if (id != string.Empty && url != string.Empty)
            {
                targets[id] = url;

                if (!crc.Equals(string.Empty)) crcs[id] = crc;
            }
        }

        // remove existing cores
        foreach (GameObject g in optionsButtons)
        {
            Destroy(g);
        }
        optionsButtons.Clear();
        optionIDS.Clear();

        // populate core panel
        GameObject panel = GameObject.Find("OptionsPrefab");

        GameObject optionsBG = optionsPanel.transform.GetChild(0).transform.GetChild(0).gameObject;
        GameObject parent = optionsBG.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
        foreach (XmlNode core in _script.SelectNodes("core"))
        {
            string k = core.Attributes["id"].Value;
            string title = core.Attributes["name"].Value;

            GameObject go = Instantiate(panel);
            go.transform.SetParent(parent.transform, false);
            go.GetComponentsInChildren<TMP_Text>()[0].text = title;
            go.GetComponentsInChildren<TMP_Text>()[1].text = k;
            optionsButtons.Add(go);

            // preserve user checkboxes on going to settings page and back, but only for cores of this xml: a refresh loads a newer one
            if (knownCoreIDS.Add(k) && !coreIDS.Contains(k)) coreIDS.Add(k);
        }
        optionsBG.GetComponent<ScrollRect>().verticalNormalizedPosition = 1;

        // remove existing items
        foreach (GameObject go in firmInfoItems)
        {
            Destroy(go);
        }
        firmInfoItems.Clear();
        // build new firiminfo
        XmlNodeList notes = _script.SelectNodes("note");
        parent = firmInfoList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
        foreach (XmlNode node in notes)
        {
            if (node != null)
            {
                GameObject go = Instantiate(GameObject.Find("UpdatePrefab"));
                go.transform.SetParent(parent.transform, false);
                go.GetComponentsInChildren<TMP_Text>()[0].text = node.InnerText;
                firmInfoItems.Add(go);
            }
        }
        // 0 scrolls the notes to the bottom, while the core list goes to its top.
        firmInfoList.GetComponent<ScrollRect>().verticalNormalizedPosition = 0;

        // bios target url
        XmlNode bios = xmlUpdate.SelectSingleNode("//script[@id=\"bios\"]/target");
        if (bios != null && bios.Attributes["url"] != null)
        {
            // The bios file joins targets so it is downloaded with the firmware. This is the entry
            // the upload count leaves out.
            targets["bios"] = bios.Attributes["url"].Value;
        }
    }

    // deal with incoming data from interface
    private void OnDataReceived()
    {
        if (!helper.Available()) return;

        if (isACKRequest)
        {
            byte[] data = helper.Read();// quicker than ReadString

            // A lone CR or LF, such as the nudge sent from Update, is not the prompt.
            if (data.Length == 1 && (data[0] == 0x0A || data[0] == 0x0D)) return; // ignore suffix

            // done when we get the prompt
            if (data[data.Length - 1] == 62)
            {
                Debug.Log("ACK!");
                isACKRequest = false;
                isCMDRequest = false;
                isVersionRequest = true;

                // flushing input helps with stability
                while (helper.Available()) helper.Read();
            }
            return;
        }

        if (isCMDRequest)
        {
            // send cmd as ENQ byte if using 7.6 bios logic
            // byte by byte on 7.52
            if (!isBios76 && cmdSent == false)
            {
                byte[] data = helper.Read();
                if (data[0] == 0x0A)
                {
                    cmdSent = true;
                }
                else
                {
                    cmdBuffer[0] = (byte)cmdString.ToCharArray()[cmdIdx++]; // only one byte per buffer please.
                    helper.SendData(cmdBuffer);
                }
                return;
            }

            if (!isBinary)
            {
                // receive response
                while (helper.Available())
                {
                    string read = helper.ReadString();
                    cmdResponse += read;
                    // Only a chunk ending in '>' completes the reply. The prompt and surrounding
                    // whitespace are trimmed, so callers compare bare values such as a crc pref.
                    if (read.ToCharArray()[read.Length - 1] == '>')
                    {
                        isCMDRequest = false;
                        cmdResponse = cmdResponse.TrimEnd('>').Trim();
                        Debug.Log("[" + cmdResponse + "]");
                    }
                    Debug.Log("[" + read + "]");
                }

                // unsolicited xmodem receive request while we're expecting a response
                if ((cmdResponse.Contains("Xmodem file receive\n\r") || cmdResponse.Contains("Start Xmodem file transfer")))
                {
                    isCMDRequest = false;
                    Debug.Log("[" + cmdResponse + "]");
                }

                return;
            }
            else
            {
                // read binary data until the reply is complete
                do
                {
                    byte[] data = helper.Read();
                    // The buffer holds 276 bytes, more than the longest expected reply (261 for a
                    // page). A reply that would overrun it is dropped and the command wait ends
                    // with no data.
                    if (readCnt + data.Length > cmdResponseData.Length)
                    {
                        // reply longer than any binary reply, stop reading it
                        Debug.Log("Binary reply longer than " + cmdResponseData.Length + " bytes, dropped");
                        readCnt = 0;
                        isCMDRequest = false;
                        return;
                    }
                    data.CopyTo(cmdResponseData, readCnt);
                    readCnt += data.Length;
                    // A binary reply is complete once at least binaryMinLen bytes are in and the
                    // last three are LF, CR and '>' (0x0A, 0x0D, 62). The length floor stops
                    // payload bytes that happen to match from ending the read early; for get-fat
                    // that floor is 260 bytes.
                    if (readCnt >= binaryMinLen && cmdResponseData[readCnt - 3] == 0x0A && cmdResponseData[readCnt - 2] == 0x0D && cmdResponseData[readCnt - 1] == 62)
                    {
                        readCnt = 0;
                        isCMDRequest = false;
                    }
                }
                while (helper.Available());
                return;
            }
        }

        if (stream.isReceiveRequest)
        {
            // send data into the valhalla
            stream.ReceiveData(helper.Read());
        }
        else if (stream.isSendRequest)
        {
            // bios updates automatically send out
            stream.SendData(helper.Read());
        }
        else
        {
            Debug.Log("UNEXPECTED: [" + helper.ReadString() + "]");
        }
    }

    // send a command to the bios
    public void SendCommand(string cmd)
    {
        Debug.Log("CMD: " + cmd);
        cmdString = cmd + "\n";
        // The response is emptied before isCMDRequest is set, so OnDataReceived appends to a clean
        // buffer.
        cmdResponse = string.Empty;
        isCMDRequest = true;

        if (isBios76)
        {
            // send with a single write
            helper.SendString(cmdString);
            return;
        }
        else
        {
            // else send as array of single btye writes
            cmdIdx = 0;
            cmdSent = false;


            // Only the first byte goes out here; OnDataReceived sends each following byte as a
            // reply arrives.
            cmdBuffer[0] = (byte)cmdString.ToCharArray()[cmdIdx++]; // only one byte per buffer please.
            helper.SendData(cmdBuffer);
        }
    }

    IEnumerator DownloadFile(string key)
    {
        string dl = (string)targets[key];
        UnityWebRequest uwr = new UnityWebRequest(dl, UnityWebRequest.kHttpVerbGET);

        string path = GetTargetPath(key);
        uwr.downloadHandler = new DownloadHandlerFile(path);

        yield return uwr.SendWebRequest();
        
		// check all went well
        if (uwr.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError(uwr.error);
            failed.Add(key);
        }
        else if (crcs[key]!=null && !CheckFileCRC(path, (string)crcs[key]))
        {
            Debug.Log("Failed CRC !!");
            failed.Add(key);
        }
        else
        {
            // restore target to local file path
            targets[key] = path;
            failed.Remove(key);
        }
        uwr.Dispose();

        downloaded++;

        // fileIndex counts downloads started so far, not the total.
        UpdateProgressBar((float)downloaded / (float)fileIndex, string.Empty, string.Empty);
    }

    private string GetTargetPath(string key)
    {
        // The local name is the last '/' segment of the url, so two urls ending in the same name
        // share one file.
        string[] split = ((string)targets[key]).Split(new char[] { '/' });
        return Path.Combine(Application.persistentDataPath, split[split.Length-1]);
    }

    private bool CheckFileCRC(string path, string crc_str)
    {
        int crc = 0;
        // crc_str is "low,high" in decimal; for example, a crc of 0x1234 is written "52,18".
        string [] bytes = crc_str.Split(new char[] { ',' });
        try
        {
            int a = int.Parse(bytes[0]);
            int b = int.Parse(bytes[1]);
                        
            int fileLength = (int)FileBrowserHelpers.GetFilesize(path);
            FileStream fs = File.OpenRead(path);
            byte[] buffer = new byte[8192];

            int length = 0;
            int c = -1;
            while (fs != null && length < fileLength && c != 0)
            {
                c = fs.Read(buffer, 0, 8192);
                length += c;
                if (c != 0) crc = CalcCRC(buffer, c, crc);
            }
            fs.Close();
            
            byte b1 = (byte)(crc >> 8);
            byte b2 = (byte)crc;

            Debug.Log("Downloaded " + path + " = " + b2 + "," + b1);
            if (a == b2 && b == b1)
            {
                return true;
            }
        }
        catch (System.Exception e)
        {
            Debug.Log(e);
        }

        return false;
    }

    /// <summary>
    /// CRC-16 with polynomial 0x1021, most significant bit first, over the first n bytes of
    /// buffer, carried in crc from buffer to buffer. The caller starts it at 0.
    /// </summary>
    private int CalcCRC(byte[] buffer, int n, int crc)
    {
        int i, j = 0;

        while (--n >= 0)
        {
            // crc is never masked to 16 bits. Higher bits build up but never feed back into the
            // low 16, which are all the caller keeps.
            crc = crc ^ (int)(buffer[j++] << 8);
            i = 8;
            do
            {
                if ((crc & 0x8000) > 0)
                    crc = (crc << 1) ^ 0x1021;
                else
                    crc = crc << 1;
            } while (--i != 0);
        }

        return crc;
    }

    private void SetStreamSpeed(int speed)
    {
        // Other values leave the mode unchanged and only print it.
        if (speed == 1 || speed == 2 || speed == 3)
        {
            this.stream.mode = (byte)speed;            
        }

        Debug.Log("Stream speed = SOH" + (this.stream.mode == 3 ? "4" : this.stream.mode.ToString()));
    }

    private void SetBetaUpdate(bool b)
    {
        this.isBetaUpdate = b;
        this.isBetaFetched = false;
        // Clearing isXMLDownloaded makes Refresh fetch the list again, from the beta or release
        // location.
        this.isXMLDownloaded = false;
        Refresh();
        Debug.Log((b ? "Enabled" : "Disabled") + " Beta update");
    }

    private void DisplayPath()
    {
        Debug.Log("Temp Path: " + Application.persistentDataPath);
    }

    private void TerminalCmd(string cmdString)
    {
        bool binary = false;
        string cmd = cmdString.Replace("\"", "");

        // This is a substring match: any command containing update, write or save uploads a picked
        // file.
        if (cmd.Contains("update") || cmd.Contains("write") || cmd.Contains("save"))
        {
            isDebugTerminal = true;
            StartCoroutine(ShowLoadDialogCoroutine(cmd));
            return;
        }

        // get-page is tested before the generic get branch, so it dumps to the console instead of
        // saving to a file.
        if (cmd.StartsWith("get-page"))
        {
            isPageDump = true;
            binary = true;
        }
        else if (cmd.Contains("get") && !cmd.Contains("pref") && !cmd.Equals("get-debug") && !cmd.Equals("get-reg"))
        {
            // Other get commands, except pref reads and the binary get-debug and get-reg, download
            // into a chosen file.
            StartCoroutine(ShowSaveDialogCoroutine(cmd));
            return;
        }

        if (cmd.Equals("get-debug") || cmd.Equals("get-reg"))
        {
            binary = true;                       
        }

        DoBiosRequest(cmd, binary);
    }

    IEnumerator ShowLoadDialogCoroutine(string cmd)
    {
        yield return FileBrowser.WaitForLoadDialog(FileBrowser.PickMode.FilesAndFolders, true, null, null, "Select ZIP file(s)", "Select");

        if (FileBrowser.Success)
        {
            string path = FileBrowser.Result[0];

            OpenDialog(updatePanel);
            UpdateProgressBar(0f, string.Empty, "Uploading file...");

            int size = 0x0200; // 512

            if (cmd.Contains("save"))
            {
                string[] range = cmd.Split(new char[] { ',' });
                int b = 1;
                // "save,N" uses N blocks of 512, at least one; for example, "save,3" gives 1536. N
                // = 11 uses 5124 instead.
                if (range.Length > 1) int.TryParse(range[1].Trim(), out b);
                if (range.Length > 1 && range[1].Trim().Equals("11"))
                {
                    size = 0x1404; // 5124
                }
                else
                {
                    size = 0x200 * Math.Max(1, b);
                }
            }
            else if (cmd.Equals("update-config"))
            {
                size = 0x0600; // 1536    
            }
            else if (cmd.Equals("update-fpga"))
            {
                size = 0x1404; // 5124    
            }
            else if (cmd.Equals("update-sys"))
            {
                size = 0x1a00; // 6656    
            }
            else if (cmd.Equals("update-bios"))
            {
                size = 0x2bb8; // 11192
            }

            DoUpdateRequest(path, cmd, size, DefaultDownloadBar);
        }
    }

    IEnumerator ShowSaveDialogCoroutine(string cmd)
    {
        yield return FileBrowser.WaitForSaveDialog(FileBrowser.PickMode.FilesAndFolders, false, null, null, "Save", "Save");

        if (FileBrowser.Success)
        {
            string path = FileBrowser.Result[0];

            OpenDialog(updatePanel);
            UpdateProgressBar(0f, string.Empty, "Downloading file...");            
            DoDownloadRequest(path, cmd);
        }
    }

    private void DoDebugRequest()
    {
        if (isCMDRequest) return;

        switch (requestState)
        {
            default:
                return;
            case -1:
                requestState = 0;
                isBinary = true;
                // "gd" answers with the 260-byte dump and "gr" with the 7-byte register reply. One
                // pass ends by clearing doDebug.
                binaryMinLen = DebugReplyLen;
                SendCommand("gd");
                return;
            case 0:
                requestState = 1;
                debugManager.GetComponent<DebugManager>().UpdateDebug(cmdResponseData);
                binaryMinLen = RegReplyLen;
                SendCommand("gr");
                return;
            case 1:
                requestState = -1;
                debugManager.GetComponent<DebugManager>().doDebug = false;
                debugManager.GetComponent<DebugManager>().UpdatePC(cmdResponseData);
                isBinary = false;
                binaryMinLen = 3;
                isDebugRequest = false;
                return;
        }
    }

    // trace: arm, poll the status, read registers, dump ten pages, save
    private void DoTraceRequest()
    {
        // Each trace command has 5 seconds to be answered. Otherwise the trace ends and any
        // partial binary read is dropped.
        if (isCMDRequest)
        {
            traceTimer += Time.deltaTime;
            if (traceTimer > 5f)
            {
                Debug.Log("Trace: no reply for page " + tracePage);
                isCMDRequest = false;
                readCnt = 0;
                EndTraceRequest();
            }
            return;
        }

        DebugManager d = debugManager.GetComponent<DebugManager>();

        switch (requestState)
        {
            default:
                return;
            case -1: // first pass only
                traceTimer = 0f;
                // With a start address the board is armed and polled; with a negative one, the
                // buffer is dumped at once.
                if (d.traceStartPC >= 0)
                {
                    requestState = TraceArm;
                    isBinary = false;
                    d.UpdateTraceStatus("ARMED $" + d.traceStartPC.ToString("X4"));
                    SendCommand("trace " + d.traceStartPC);
                }
                else
                {
                    requestState = 0;
                    tracePage = 0;
                    isBinary = true;
                    binaryMinLen = FatReplyLen;
                    SendCommand("gd");
                }
                return;
            case TraceArm: // 'trace' replied, poll its status
            case TraceWait:
                if (requestState == TraceWait)
                {
                    tracePollTimer += Time.deltaTime;
                    if (tracePollTimer < TracePollTime) return;
                }
                requestState = TracePoll;
                traceTimer = 0f;
                isBinary = true;
                binaryMinLen = TraceStatusLen;
                SendCommand("trace-status");
                return;
            case TracePoll:
                // A status reply must have LF, CR and '>' right after the status byte. Anything
                // else is taken as a bios without trace support.
                if (cmdResponseData[3] != 0x0A || cmdResponseData[4] != 0x0D || cmdResponseData[5] != 62)
                {
                    d.UpdateTraceStatus("Trace needs BIOS update");
                    EndTraceRequest();
                    return;
                }
                int st = cmdResponseData[2];
                // Bit 0 means the recording is finished; while it is not, bit 1 selects the
                // RECORDING label.
                if ((st & 0x01) != 0)
                {
                    d.UpdateTraceStatus("Reading trace...");
                    requestState = TraceRewind;
                    traceTimer = 0f;
                    binaryMinLen = RegReplyLen;
                    // Registers are read first, and the TraceRewind step then starts the page
                    // dump.
                    SendCommand("gr");
                }
                else
                {
                    d.UpdateTraceStatus(((st & 0x02) != 0 ? "RECORDING $" : "ARMED $") + d.traceStartPC.ToString("X4"));
                    requestState = TraceWait;
                    tracePollTimer = 0f;
                }
                return;
            case TraceRewind:
                requestState = 0;
                tracePage = 0;
                traceTimer = 0f;
                binaryMinLen = FatReplyLen;
                SendCommand("gd");
                return;
            case 0:
                // Each "gd" reply gives 255 bytes from offset 2; ten pages fill traceData's 2550
                // bytes.
                System.Array.Copy(cmdResponseData, 2, traceData, tracePage * TracePageSize, TracePageSize);
                tracePage++;
                if (tracePage < TracePages)
                {
                    traceTimer = 0f;
                    SendCommand("gd");
                    return;
                }
                EndTraceRequest();
                // The state is released before the save dialog, so other requests can run while a
                // file is picked.
                StartCoroutine(SaveTraceCoroutine());
                return;
        }
    }

    void EndTraceRequest()
    {
        requestState = -1;
        isBinary = false;
        binaryMinLen = 3;
        debugManager.GetComponent<DebugManager>().doTrace = false;
    }

    IEnumerator SaveTraceCoroutine()
    {
        yield return FileBrowser.WaitForSaveDialog(FileBrowser.PickMode.Files, false, null, "trace.bin", "Save Trace", "Save");
        if (FileBrowser.Success)
        {
            string path = FileBrowser.Result[0];
            File.WriteAllBytes(path, traceData);
            Debug.Log("Trace saved: " + path + " (" + traceData.Length + " bytes)");
        }
        debugManager.GetComponent<DebugManager>().UpdateTraceStatus("");
    }

    // parse the version from the vn reply, bios 7.6 and up switch to single write commands
    int GetBiosVersion(string version)
    {
        // Only the text before the first '-' counts, with the name prefix removed. For example, a
        // reply reading "<prefix> 7.6-..." gives 7.6: above 7.5, so single-write mode turns on and
        // 7 is returned. Unparsable text gives 0.
        string[] first = version.Split('-');
        float f;
        float.TryParse(first[0].Replace("BitKit Bios", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f);
        if (f > 7.5f)
        {
            isBios76 = true;
            // Serial links get speed 3, TCP the configured speed, and any other link 2.
            if (helper is SerialInterface)
            {
                SetStreamSpeed(3);
            }
            else if (helper is TCPInterface)
            {
                SetStreamSpeed(configManager.GetComponent<ConfigManager>().GetComSpeed());
            }
            else
            {
                SetStreamSpeed(2);
            }
            // ENQ moves the board to the single-write command logic, as in DoACKRequest.
            helper.SendByte(0x05); // init the 76 connection logic
            Debug.Log("Enabled Bios76 mode.");
        }
        return (int)f;
    }

    bool CheckBiosVersion(int version)
    {
        return version >= biosID;
    }

    // grab game and bios ids to associate cached data with
    private string GetBundleID()
    {
        // For example, "12-3". A change in either part forces a refetch in Reset.
        return updateID.ToString() + "-" + bundleID.ToString();
    }
}
