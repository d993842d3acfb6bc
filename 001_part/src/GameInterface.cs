/*
 * Runs the screen that manages the games on a connected device. It reads the device's table of
 * installed IDs, lets the user uncheck installed games and queue new ones imported from ZIP files,
 * and then syncs the changes with erase or format commands followed by save uploads. Imported ZIPs
 * are extracted under the persistent roms folder and matched against the manifest by RomSetMatch.
 * Complete sets go into validSets and incomplete ones into invalidSets; the sets the user picks
 * move into activeSets and addIDS. Update polls the connection and BIOS readiness every frame and
 * advances SyncGames by one state per frame while syncState is not -1. Start also downloads any
 * filler .bin files that are missing or stale before the controls are enabled.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;

using SimpleFileBrowser;

using TMPro;
using Leguar.SegmentDisplay;

public class GameInterface : MonoBehaviour
{
    public GameObject bkManager;
    public GameObject biosManager;
    public GameObject apiManager;
    public GameObject configManager;
    public GameObject installedView;
    public GameObject romsPanel;
    public GameObject progressPanel;
    public GameObject infoPanel;
    public GameObject romInfoPanel;
    public GameObject spaceErrorPanel;
    public SegmentDisplay segmentRemove;
    public SegmentDisplay segmentAdd;
    public GameObject installedList;
    public GameObject availableList;
    public GameObject gameList;
    public GameObject remixList;
    public GameObject romInfoList;
    public GameObject installedText;
    public GameObject freeText;
    public GameObject freeBar;
    public GameObject emptyText;
    public GameObject addButton;
    public GameObject zipButton;
    public GameObject syncButton;
    public GameObject resetButton;
    public GameObject remixButton;
    public GameObject[] elements;
    /// <summary>
    /// Colours for the free-space bar segments. UpdateFreeBar chooses green, yellow or red from the
    /// number of lit segments, and segmentOff is a faint white for unlit ones.
    /// </summary>
    public Color segmentGreen = new Color32(46, 209, 46, 255);    
    public Color segmentYellow = new Color32(255, 210, 4, 255);
    public Color segmentRed = new Color32(224, 16, 16, 255);
    public Color segmentOff = new Color32(255, 255, 255, 38); 

    /// <summary>
    /// Set once the installed list has been built after the BIOS reports ready, so Update does not
    /// rebuild it every frame. Reset clears it, so the next ready state reloads the list.
    /// </summary>
    private bool isFatLoaded;

    /// <summary>
    /// Taken from APIManager in Start. Its manifest XML is queried for games, filler roms and
    /// remixes, and GetGameByID resolves IDs to game nodes.
    /// </summary>
    private HSSTable manifest;

    /// <summary>
    /// Row objects in the installed list. The first romCount rows are installed games and the rest
    /// are added games in addIDS order; SortUpOption and SortDownOption depend on this layout.
    /// </summary>
    private List<GameObject> installedButtons = new List<GameObject>();
    private List<GameObject> availableButtons = new List<GameObject>();
    private List<GameObject> mameInfoItems = new List<GameObject>();
    private List<GameObject> remixItems = new List<GameObject>();
    private List<GameObject> romInfoItems = new List<GameObject>();

    /// <summary>
    /// IDs of installed games whose rows are still checked. OnOptionChanged moves an ID between
    /// this list and removeIDS.
    /// </summary>
    private List<string> romIDS = new List<string>();
    /// <summary>
    /// Installed games the user unchecked. SyncGames erases them (or formats the device) before any
    /// upload.
    /// </summary>
    private List<string> removeIDS = new List<string>();
    /// <summary>
    /// Imported game IDs queued for upload, in upload order. The sort buttons reorder this list,
    /// and SyncGames bundles and saves its entries in this order.
    /// </summary>
    private List<string> addIDS = new List<string>();
    /// <summary>
    /// IDs currently checked in the available-games dialog, with no duplicates. It drives the Add
    /// button and the check-all state.
    /// </summary>
    private List<string> availIDS = new List<string>();

    /// <summary>
    /// Number of installed rows, set in UpdateInstalledGames. It is the offset of the first added
    /// row in installedButtons, and SyncGames compares it with removeIDS.Count to decide whether to
    /// format.
    /// </summary>
    private int romCount;
    /// <summary>
    /// Sum of the upload blocks counted in sync state 1, each game adding at least one.
    /// </summary>
    private int neededSectors;
    /// <summary>
    /// Sectors that the queued removals will free, read from the device listing in state 5. It
    /// stays 0 when that check is skipped.
    /// </summary>
    private int releasedSectors;
    /// <summary>
    /// Free sectors from the last "free" reply. A value of -1 means unknown, and then every
    /// free-space check in SyncGames is skipped.
    /// </summary>
    private int freeSectors = -1;

    /// <summary>
    /// Maps ID to a Hashtable of that set's files for the complete sets from the latest import.
    /// </summary>
    private Hashtable validSets = new Hashtable();
    /// <summary>
    /// Maps ID to a file table for incomplete sets. An empty-string value marks a missing file, and
    /// ShowRomDetails lists those files.
    /// </summary>
    private Hashtable invalidSets = new Hashtable();
    /// <summary>
    /// Sets chosen for adding, read by CreateGameBundle. Reset does not clear this table, so
    /// entries outlive a refresh.
    /// </summary>
    private Hashtable activeSets = new Hashtable();
    private string romPath;

    /// <summary>
    /// Sync state machine: -1 is idle, and the run goes through states 1, 4, 5 (only when needed),
    /// 6, 2 and 3 in that order.
    /// </summary>
    private int syncState = -1;
    /// <summary>
    /// Device commands in execution order. Each "save" command pairs with the entry at the same
    /// position in targets, counted among save commands only.
    /// </summary>
    private List<string> commands = new List<string>();
    private List<string> targets = new List<string>();
    private List<string> failedTitles = new List<string>();
    /// <summary>
    /// Position of the next command to issue, and of the next bundle path to upload. Neither is
    /// reset in state -1; Reset zeroes both, and Refresh calls Reset after a sync.
    /// </summary>
    private int cmdIndex;
    private int targetIdx;
    /// <summary>
    /// downloaded counts filler files processed for the progress bar. bundled counts addIDS entries
    /// already turned into bundles in state 1.
    /// </summary>
    private int downloaded;
    private int bundled;

    /// <summary>
    /// The added row whose remove and sort buttons are currently shown. Only one row shows them at
    /// a time.
    /// </summary>
    private GameObject selectedOption;
    private string remixName;

    /// <summary>
    /// Makes ToggleInterface(false), which runs every frame while disconnected, reset the screen
    /// only once per disconnect.
    /// </summary>
    private bool interfaceDisabled;
    /// <summary>
    /// Kept in a field so OnDestroy can unsubscribe the same delegate instance that Start
    /// subscribed.
    /// </summary>
    private Action onTestFat;

    /// <summary>
    /// Clears the installed rows and all pending ID lists and stops any running sync by returning
    /// syncState to -1. Available rows, validSets, invalidSets, activeSets and freeSectors are left
    /// as they are.
    /// </summary>
    private void Reset()
    {
        foreach (GameObject option in installedButtons)
        {
            Destroy(option);
        }
        installedButtons.Clear();
        romIDS.Clear();
        removeIDS.Clear();
        addIDS.Clear();
        availIDS.Clear();
        syncState = -1;
        commands.Clear();
        targets.Clear();
        selectedOption = null;
        isFatLoaded = false;
        cmdIndex = 0;
        targetIdx = 0;
        downloaded = 0;
        bundled = 0;
    }

    private void OnDestroy()
    {
        BiosManager.OnTestFat -= onTestFat;
    }

    void Start()
    {
        // Installed games load in Update once the BIOS is ready, not here.
        isFatLoaded = false;

        // Re-running the test resets the screen, so the installed list reloads on the next ready
        // state.
        onTestFat = () =>
        {
            Reset();
        };

        BiosManager.OnTestFat += onTestFat;

        // The manifest must be loaded before the filler scan and the game and remix lists below.
        manifest = apiManager.GetComponent<APIManager>().hssTable;

        // Only ZIP files are offered by default in the import browser.
        FileBrowser.SetFilters(true, new FileBrowser.Filter("ZIP files", ".zip"));
        FileBrowser.SetDefaultFilter(".zip");
 
        // Clear roms directory at start

        try {
            // Wiping roms at launch matters because UnzipFile reuses any existing extraction
            // folder of the same name instead of extracting again.
            string path = System.IO.Path.Combine(Application.persistentDataPath, "roms");
            if (System.IO.Directory.Exists(path))
            {
                System.IO.Directory.Delete(path, true);
            }
            System.IO.Directory.CreateDirectory(path);
        }
        catch (Exception e) {
            Debug.Log(e.ToString());
        }

        // Download any filler (.bin) files that are missing from persistent storage
        // (or whose contents no longer match the manifest)

        try
        {
            // Filler files are checked and downloaded in the persistent root, while the bin folder
            // created here receives the bundles made by CreateGameBundle.
            string persistentPath = Application.persistentDataPath;
            string binPath = System.IO.Path.Combine(persistentPath, "bin");
            if (!System.IO.Directory.Exists(binPath))
            {
                System.IO.Directory.CreateDirectory(binPath);
            }
            // Names of filler files to download, each stored as basename.bin and listed once.
            List<string> filenames = new List<string>();

            // Record the manifest's expected filler CRC for each filler file

            RomDecode.fillerCrcs.Clear();
            XmlNodeList fillers = manifest.manifest.SelectNodes("//manifest/game/rom[starts-with(@name,\"=\")]");
            foreach (XmlNode filler in fillers)
            {
                // Filler rom names start with "=", and removing it gives the filler basename.
                // Names in RomDecode.zeropad are skipped, as they are not downloaded.
                string basename = filler.Attributes["name"].Value.Replace("=", string.Empty);
                // Only fillers with a crc attribute are recorded. A later entry with the same
                // basename overwrites an earlier one.
                if (!RomDecode.zeropad.ContainsKey(basename) && filler.Attributes["crc"] != null)
                {
                    RomDecode.fillerCrcs[basename] = filler.Attributes["crc"].Value;
                }
            }

            // The second pass builds the download list, skipping zeropad names and basenames
            // already queued.
            foreach (XmlNode filler in fillers)
            {
                string basename = filler.Attributes["name"].Value.Replace("=", string.Empty);
                if (RomDecode.zeropad.ContainsKey(basename)) continue;
                if (filenames.Contains(basename + ".bin")) continue;

                // A filler is fetched when the file on disk fails RomDecode.IsFillerValid against
                // its recorded CRC, which includes the case where the file is missing.
                if (!RomDecode.IsFillerValid(System.IO.Path.Combine(persistentPath, basename + ".bin"), basename))
                {
                    filenames.Add(basename + ".bin");
                }
            }
            // When downloads are needed, OpenDialog leaves the main controls disabled until
            // DownloadFiles finishes and enables them again.
            if (filenames.Count != 0)
            {
                // Text 0 of the progress panel is its title; UpdateProgressBar writes the
                // percentage to text 1 and the message to text 2.
                progressPanel.GetComponentsInChildren<TMP_Text>()[0].text = "Preparing game database...";
                OpenDialog(progressPanel);
                UpdateProgressBar(0f, "Downloading files...");
                downloaded = 0;
                // The coroutine runs up to its first web request, and then Start continues to
                // build the lists below.
                StartCoroutine(DownloadFiles(BKResources.binURL, filenames));
            }
            else
            {
                // Nothing to download, so the controls are enabled at once.
                EnableElements();
            }

            // Update game list
            UpdateGameList();

            // Update game homebrew list
            UpdateRemixList();
        }
        catch (Exception e)
        {
            Debug.Log(e.ToString());
        }
    }


    // Update is called once per frame
    void Update()
    {
        // Runs every frame: a missing device (outside test mode) disables the screen, and
        // otherwise the first ready state after a reset loads the installed list.
        BiosManager biosComponent = biosManager.GetComponent<BiosManager>();
        if (!bkManager.GetComponent<BKManager>().GetComInstance().IsDeviceConnected() && !biosComponent.isTestMode)
        {
            ToggleInterface(false);
            
        } else if (!isFatLoaded && biosComponent.isBiosReady)
        {
            // Runs once per reset, because isFatLoaded is set below.
            ToggleInterface(true);
            UpdateInstalledGames();
            isFatLoaded = true;

            // In test mode there is no device to ask, so the free text is cleared and freeSectors
            // becomes -1.
            if (biosComponent.isTestMode) {
                UpdateFreeText(string.Empty);
            }
            else if (!biosComponent.isBiosRequest)
            {
                // The free query is sent only when no other BIOS request is pending. Otherwise it
                // is skipped for this load.
                StartCoroutine(WaitFreeRequest());
            }
        }
        
        // Remix downloads are offered only while the device is not connected over WiFi.
        remixButton.GetComponent<Button>().interactable = !bkManager.GetComponent<BKManager>().IsWiFiConnected();

        // After the sync button starts it, each frame advances the sync by one state.
        if (syncState != -1)
        {
            SyncGames();
        }
        // Pending remove and add counts are shown on the two segment displays every frame.
        UpdateSegmentDisplay(segmentRemove, removeIDS.Count);
        UpdateSegmentDisplay(segmentAdd, addIDS.Count);
    }

    public void ToggleInterface(bool enable)
    {
        // A sync cut off by a disconnect closes its progress dialog; Reset below ends the sync.
        if (!enable && syncState != -1) CloseDialog(progressPanel);
        // The ZIP and reset buttons follow the connection state, and the empty-list hint explains
        // why no games are shown.
        zipButton.GetComponent<CanvasGroup>().interactable = enable;
        resetButton.GetComponent<CanvasGroup>().interactable = enable;
        emptyText.GetComponent<TMP_Text>().text = enable ? "No games installed." : "Connect to see installed games.";
        emptyText.GetComponent<CanvasGroup>().alpha = enable ? 0f : 1f;
        
        // The reset runs only on the first disabled call, because interfaceDisabled then stays
        // true until an enabled call clears it.
        if (!enable && !interfaceDisabled)
        {
            Reset();
            UpdateFreeText(string.Empty);
            interfaceDisabled = true;
            ToggleViewActions();
        }
        else
        {
            interfaceDisabled = !enable;
        }
    }
    public void ToggleInstalledGames(bool on)
    {
        ToggleGames(installedButtons, on);
    }

    public void ToggleAvailableGames(bool on)
    {
        ToggleGames(availableButtons, on);
    }

    /// <summary>
    /// Rows without a Toggle are skipped. Setting isOn raises the Toggle's onValueChanged event
    /// only when the value actually changes.
    /// </summary>
    public void ToggleGames(List<GameObject> buttons, bool on)
    {
        foreach (GameObject option in buttons)
        {
            if (option.GetComponentInChildren<Toggle>() != null)
            {
                option.GetComponentInChildren<Toggle>().isOn = on;
            }
        }
    }

    public void RemoveOption(GameObject option)
    {
        // Removes an added game from the upload queue and the list. Its activeSets entry is kept,
        // and romCount does not change because only added rows can be removed.
        string id = GetOptionID(option);
        addIDS.Remove(id);
        installedButtons.Remove(option);
        Destroy(option);
        ToggleViewActions();
    }

    private void ToggleOptionRow(GameObject obj, bool b)
    {
        // These child objects are looked up by name, so each added-row prefab must contain all
        // three.
        obj.transform.Find("RemoveButton").gameObject.SetActive(b);
        obj.transform.Find("SortUpButton").gameObject.SetActive(b);
        obj.transform.Find("SortDownButton").gameObject.SetActive(b);
    }

    public void ToggleOption(GameObject option)
    {
        // Clicking an installed or available row flips its checkbox. Clicking an added row selects
        // it and shows its remove and sort buttons.
        if (option.name.Contains("InstalledPrefab") || option.name.Contains("AvailablePrefab"))
        {
            option.GetComponentInChildren<Toggle>().isOn = !option.GetComponentInChildren<Toggle>().isOn;
        }
        else if (option.name.Contains("AddedPrefab"))
        {
            // Hides the controls of the row that was selected before, so only one row shows them.
            if (selectedOption != null)
            {
                ToggleOptionRow(selectedOption, false);
            }
            selectedOption = option;
            ToggleOptionRow(option, true);
        }
    }
    /// <summary>
    /// Keeps the ID lists in step with a row's checkbox. On installed rows, unchecking moves the ID
    /// from romIDS to removeIDS and colours it red, and checking it again moves it back. On
    /// available rows, availIDS tracks the checked IDs, and unchecked rows are greyed.
    /// </summary>
    public void OnOptionChanged(GameObject option)
    {
        string id = GetOptionID(option);
        bool toggleOn = option.GetComponentInChildren<Toggle>().isOn;

        Color toggleColor = Color.white;

        if (option.name.Contains("InstalledPrefab"))
        {
            // The romIDS membership test stops repeated events from adding duplicates to
            // removeIDS.
            if (romIDS.Contains(id) && !toggleOn)
            {
                // Game removed
                romIDS.Remove(id);
                removeIDS.Add(id);
                toggleColor = configManager.GetComponent<ConfigManager>().redColor;
            }
            else if (!romIDS.Contains(id) & toggleOn)
            {
                // Game added
                romIDS.Add(id);
                if (removeIDS.Contains(id))
                {
                    removeIDS.Remove(id);
                }
            }
        } else {
            if (!toggleOn)
            {
                toggleColor = Color.gray;
                availIDS.Remove(id);
            } else {
                toggleColor = Color.white;
                if (!availIDS.Contains(id))
                {
                    availIDS.Add(id);
                }
            }
        }
        // Text 0 of a row holds the title, and text 1 holds the ID that GetOptionID reads.
        option.GetComponentsInChildren<TMP_Text>()[0].color = toggleColor;

        ToggleViewActions();
    }

    /// <summary>
    /// Updates the action buttons of whichever panel is in front. The installed view counts as in
    /// front only when its alpha is exactly 1. An alpha of 0.2 only dims the check-all and
    /// uncheck-all buttons and does not change whether they can be clicked.
    /// </summary>
    private void ToggleViewActions()
    {
        if (installedView.GetComponent<CanvasGroup>().alpha == 1.0f)
        {
            GameObject checkAll = installedView.transform.Find("ViewPanel").transform.Find("CheckAll").gameObject;
            GameObject uncheckAll = installedView.transform.Find("ViewPanel").transform.Find("UncheckAll").gameObject;
            
            if (interfaceDisabled)
            {
                checkAll.GetComponent<CanvasGroup>().alpha = 0.2f;
                uncheckAll.GetComponent<CanvasGroup>().alpha = 0.2f;
                installedText.GetComponent<TMP_Text>().text = string.Empty;
                syncButton.GetComponent<Button>().interactable = false;
            }
            else
            {
                // Sync is possible only when at least one add or remove is pending.
                if (addIDS.Count > 0 || removeIDS.Count > 0)
                {
                    syncButton.GetComponent<Button>().interactable = true;
                }
                else
                {
                    syncButton.GetComponent<Button>().interactable = false;
                }
                // No installed game left checked, so only check-all is shown as usable.
                if (romIDS.Count == 0)
                {
                    checkAll.GetComponent<CanvasGroup>().alpha = 1.0f;
                    uncheckAll.GetComponent<CanvasGroup>().alpha = 0.2f;
                }
                else
                {
                    // Check-all is dimmed when no installed row is unchecked.
                    if (removeIDS.Count == 0)
                    {
                        checkAll.GetComponent<CanvasGroup>().alpha = 0.2f;
                    }
                    else
                    {
                        checkAll.GetComponent<CanvasGroup>().alpha = 1.0f;
                    }
                    uncheckAll.GetComponent<CanvasGroup>().alpha = 1.0f;
                }
            }
        }
        else
        {
            GameObject checkAll = romsPanel.transform.Find("Panel").transform.Find("CheckAll").gameObject;
            GameObject uncheckAll = romsPanel.transform.Find("Panel").transform.Find("UncheckAll").gameObject;

            if (availIDS.Count > 0)
            {   
                addButton.GetComponent<Button>().interactable = true;    
                // Check-all dims when every complete set is selected, for example three valid sets
                // with three checked IDs.
                if (availIDS.Count == validSets.Keys.Count)
                {
                    checkAll.GetComponent<CanvasGroup>().alpha = 0.2f;
                }
                else
                {
                    checkAll.GetComponent<CanvasGroup>().alpha = 1.0f;
                }
                uncheckAll.GetComponent<CanvasGroup>().alpha = 1.0f;
            }
            else
            {
                addButton.GetComponent<Button>().interactable = false;
                checkAll.GetComponent<CanvasGroup>().alpha = 1.0f;
                uncheckAll.GetComponent<CanvasGroup>().alpha = 0.2f;
            }
        }
    }

    /// <summary>
    /// Moves an added game one place earlier in the upload order. Its addIDS index is shifted by
    /// romCount to find its row. Example: with romCount 4 and addIDS [a,b,c], moving c takes index
    /// 2, gives [a,c,b], and moves row 6 to row 5.
    /// </summary>
    public void SortUpOption(GameObject obj)
    {
        string id = GetOptionID(obj);

        int fatIdx = addIDS.IndexOf(id);

        // Ignore request if at top of list 
        if (fatIdx == 0)
        {
            return;
        }

        // Update IDS to match position on screen
        addIDS.Remove(id);
        addIDS.Insert(fatIdx - 1, id);

        // Added rows come after the romCount installed rows in installedButtons.
        fatIdx += romCount;

        // Move option up one in the list
        GameObject movingOption = installedButtons[fatIdx];
        installedButtons.Remove(movingOption);
        installedButtons.Insert(fatIdx - 1, movingOption);

        // Refresh the list
        for (int i=0; i < installedButtons.Count; i++)
        {
            // Sibling order sets the on-screen order, so every row is renumbered after the move.
            installedButtons[i].transform.SetSiblingIndex(i);
        }
    }

    /// <summary>
    /// Mirror of SortUpOption. Example: with romCount 2 and addIDS [a,b], moving a gives [b,a] and
    /// moves row 2 to row 3.
    /// </summary>
    public void SortDownOption(GameObject obj)
    {
        string id = GetOptionID(obj);

        int fatIdx = addIDS.IndexOf(id);

        // Ignore request if at bottom of list
        if (fatIdx + 1 == addIDS.Count)
        {
            return;
        }

        // Update IDS to match position on screen
        addIDS.Remove(id);
        addIDS.Insert(fatIdx + 1, id);

        fatIdx += romCount;

        // Move option down one in the list
        GameObject movingOption = installedButtons[fatIdx];
        installedButtons.Remove(movingOption);
        installedButtons.Insert(fatIdx + 1, movingOption);

        // Refresh the list
        for (int i=0; i < installedButtons.Count; i++)
        {
            installedButtons[i].transform.SetSiblingIndex(i);
        }
    }

    private void UpdateProgressBar(float value, string msg)
    {
        progressPanel.GetComponentInChildren<Slider>().value = value;
        // The percentage is truncated, so 0.999 shows as 99%. An empty msg keeps the previous
        // message.
        progressPanel.GetComponentsInChildren<TMP_Text>()[1].text = ((int)(value * 100)).ToString() + "%";
        if (msg != string.Empty)
        {
            progressPanel.GetComponentsInChildren<TMP_Text>()[2].text = msg;
        }
    }

    public void OpenDialog(GameObject obj)
    {
        // Dims the main controls, then shows the panel through its Animator's isHidden flag.
        DisableElements();
        obj.GetComponent<Animator>().SetBool("isHidden", false);
    }

    public void CloseDialog(GameObject obj)
    {
        // Hides the panel and always enables the main controls again.
        obj.GetComponent<Animator>().SetBool("isHidden", true);
        EnableElements();

        if (obj.name.Contains("RomInfo"))
        {
            // Close unavailable game details and return to unavailable game list
            if ((validSets.Count > 0 && invalidSets.Count > 0) || invalidSets.Count > 1)
            {
                OpenDialog(romsPanel);
            }
        }
    }

    public void CancelDialog(GameObject obj)
    {
        CloseDialog(obj);
    }

    public void DisableElements()
    {
        foreach (GameObject elem in elements)
        {
            elem.GetComponent<CanvasGroup>().alpha = 0.1f;
            elem.GetComponent<CanvasGroup>().interactable = false;
        }
    }

    public void EnableElements()
    {
        foreach (GameObject elem in elements)
        {
            elem.GetComponent<CanvasGroup>().alpha = 1.0f;
            elem.GetComponent<CanvasGroup>().interactable = true;
        }
    }

    public void Refresh()
    {
        // Reset empties the lists, and in test mode there is no device table to fetch again.
        Reset();

        if (biosManager.GetComponent<BiosManager>().isTestMode)
        {
            return;
        }

        // WaitFatRequest waits for the reply, stores it, rebuilds the list and then asks for free
        // space.
        biosManager.GetComponent<BiosManager>().DoBiosRequest("get-fat", true);
        StartCoroutine(WaitFatRequest());
    }
    
    /// <summary>
    /// Called by the sync button while idle and then by Update on every frame until the run returns
    /// to -1. Each call does one step, so the UI keeps refreshing during bundling and uploads.
    /// </summary>
    public void SyncGames()
    {
        // Test mode only logs the pending changes, and syncState stays -1.
        if (syncState == -1 && biosManager.GetComponent<BiosManager>().isTestMode) {
            Debug.Log("Test mode: no sync (" 
            + addIDS.Count + " to add: " + string.Join(",", addIDS) + ", "
            + removeIDS.Count + " to remove: " + string.Join(",", removeIDS) + ")");
            return;
        }

        switch (syncState)
        {
            // Starts a run: clears the previous queues and sector counts and shows the progress
            // dialog.
            case -1:
                // Reset
                commands.Clear();
                targets.Clear();
                failedTitles.Clear();
                neededSectors = 0;
                releasedSectors = 0;
                syncState = 1;
                bundled = 0;
                OpenDialog(progressPanel);
                progressPanel.GetComponentsInChildren<TMP_Text>()[0].text = "Syncing games (keep app open)";
                UpdateProgressBar(0, addIDS.Count > 0 ? "Preparing games..." : "Removing games...");
                break;
            // Bundles one queued game per call. Failed bundles are listed by title and are not
            // uploaded.
            case 1:
                // Create game binaries, one game per frame
                if (bundled < addIDS.Count) {
                    string id = addIDS[bundled];
                    string target = CreateGameBundle(id);
                    XmlNode game = manifest.GetGameByID(id);
                    // A game with no blocks attribute counts as one block.
                    string blocks = "1";

                    // CreateGameBundle returns an empty path on any failure.
                    if (target.Equals(string.Empty))
                    {
                        blocks = string.Empty;
                        failedTitles.Add(game.Attributes["title"].Value);
                    }
                    else if (GetPackLZWindow(game) > 0)
                    {
                        // PackLZ uploads are counted in 64KB blocks
                        blocks = target.Equals(string.Empty) ? string.Empty : (FileBrowserHelpers.GetFilesize(target) / (512 * 128)).ToString();
                    }
                    else if (game.Attributes["blocks"] != null && !game.Attributes["blocks"].Value.Equals(string.Empty))
                    {
                        // Uncompressed games use the manifest block count as it is written.
                        blocks = game.Attributes["blocks"].Value;
                    }

                    if (!blocks.Equals(string.Empty))
                    {
                        targets.Add(target);
                        commands.Add("save " + id + "," + blocks);
                        // Zero blocks still count as one sector; for example "0" adds 1.
                        neededSectors += Math.Max(1, int.Parse(blocks));
                    }
                    // Progress shows bundles finished so far; with 4 games, the third call shows
                    // 50%.
                    UpdateProgressBar((float)bundled/(float)addIDS.Count, "Preparing games...");
                    bundled++;
                } else {
                    // All queued games have been bundled.
                    syncState = 4;
                }
                break;

            case 4:
                // Check free space if removed games may need to be erased first
                if (removeIDS.Count > 0 && freeSectors >= 0 && neededSectors > freeSectors)
                {
                    // The device listing is needed only when removals exist, the free count is
                    // known and the uploads do not fit as things stand.
                    UpdateProgressBar(0, "Checking free space...");
                    biosManager.GetComponent<BiosManager>().DoBiosRequest("cat", false);
                    syncState = 5;
                }
                else
                {
                    // Skipping the listing leaves releasedSectors at 0.
                    syncState = 6;
                }
                break;

            case 5:
                // Waits for the "cat" reply before reading it.
                if (biosManager.GetComponent<BiosManager>().isBiosRequest) break;

                // Sum the sectors that the removed games occupy
                releasedSectors = GetReleasedSectors(biosManager.GetComponent<BiosManager>().GetBiosResponse());
                // The space check runs next.
                syncState = 6;
                break;

            case 6:
                // Aborts when the uploads still do not fit. Example: 10 free, 14 needed and 3
                // released gives 14 > 13, so the space error is shown. addIDS and removeIDS are
                // kept so the user can change them.
                if (freeSectors >= 0 && neededSectors > freeSectors + releasedSectors)
                {
                    commands.Clear();
                    targets.Clear();
                    syncState = -1;
                    CloseDialog(progressPanel);
                    OpenDialog(spaceErrorPanel);
                    break;
                }

                // Queue the erase (or format) commands ahead of the uploads
                if (removeIDS.Count == romCount && removeIDS.Count > 0 && !HomebrewInstalled())
                {
                    // A format replaces the per-game erases when every installed game is being
                    // removed and no homebrew step slot is in the table.
                    commands.Insert(0, "format 0");
                }
                else
                {
                    // Inserting at index 0 from the back keeps removeIDS order ahead of the saves.
                    // Example: [5,9] gives "erase 5", "erase 9", then the saves.
                    for (int i = removeIDS.Count - 1; i >= 0; i--)
                    {
                        commands.Insert(0, "erase " + removeIDS[i] + ",1");
                    }
                }
                // The command loop starts next; the bar restarts at 0 only when there is something
                // to remove.
                syncState = 2;
                if (removeIDS.Count > 0)
                {
                    UpdateProgressBar(0, "Removing games...");
                }
                break;

            case 2:
                bool biosRequesting = biosManager.GetComponent<BiosManager>().isBiosRequest;
                bool updateRequesting = biosManager.GetComponent<BiosManager>().isUpdateRequest;
                // Sends one command at a time, only when no BIOS or upload request is pending.
                if (cmdIndex < commands.Count && !biosRequesting && !updateRequesting)
                {
                    string cmd = commands[cmdIndex++];
                    if (cmd.Contains("save"))
                    {
                        // Save commands use bundle paths in the order they were added, one per
                        // save.
                        string bundlePath = targets[targetIdx];
                        string progressMsg = ((targetIdx+1).ToString() + " of " + targets.Count.ToString());
                        UpdateProgressBar(0, "Uploading games (" + progressMsg + ")");

                        // Chunk size is 512 bytes per block of the game
                        int blocks = 1;
                        // The block count after the comma sets the chunk size. Example: "save
                        // 12,3" gives 3 × 512 = 1536 bytes, and a missing or zero count gives 512.
                        string[] cmdParts = cmd.Split(',');
                        if (cmdParts.Length > 1) int.TryParse(cmdParts[1].Trim(), out blocks);
                        int chunk = 512 * Math.Max(1, blocks);
                        // Upload progress is reported to the named progress bar instead of this
                        // panel's bar.
                        biosManager.GetComponent<BiosManager>().DoUpdateRequest(bundlePath, cmd, chunk, "ProgressBar_Games");
                        targetIdx++;
                    }
                    else
                    {
                        biosManager.GetComponent<BiosManager>().DoBiosRequest(cmd, false);
                        // Erase progress is measured against the non-save commands only. Example:
                        // 2 erases plus 3 saves gives 1/2, then 2/2.
                        UpdateProgressBar((float)cmdIndex / (float)(commands.Count - targets.Count), string.Empty);
                    }
                }
                else if (cmdIndex == commands.Count && !biosRequesting && !updateRequesting)
                {
                    // Add / Remove sync complete, tell MCU to reload the database
                    syncState = 3;
                    // After the last command, spi-close is sent and the summary dialog names any
                    // games that could not be prepared.
                    biosManager.GetComponent<BiosManager>().DoBiosRequest("spi-close", false);
                    CloseDialog(progressPanel);
                    infoPanel.GetComponentInChildren<TMP_Text>().text = 
                        (failedTitles.Count == 0)
                        ? "Game list has been synced!"
                        : "Game list has been synced!\nNot installed (files could not be prepared): " + FailedList();
                    OpenDialog(infoPanel);
                }
                break;
            
            // When spi-close is done, Refresh resets syncState to -1 and reloads the device table.
            case 3:
                if (!biosManager.GetComponent<BiosManager>().isBiosRequest)
                {
                    Refresh();
                    Debug.Log("Sync finished.");
                }
                break;

            default:
                break;
        }
    }

    public void AddZip()
    {
        // The controls stay disabled while the file browser is open; the coroutine enables them
        // again on cancel or through a dialog.
        DisableElements();

        StartCoroutine(ShowLoadDialogCoroutine());
    }

    IEnumerator ShowLoadDialogCoroutine()
    {
        // Allows several selections. Folders are accepted by the browser, but UnzipFile ignores
        // any path without ".zip".
        yield return FileBrowser.WaitForLoadDialog(FileBrowser.PickMode.FilesAndFolders, true, null, null, "Select ZIP file(s)", "Select");
 
        List<string> dirList = new List<string>();
        validSets.Clear();
        invalidSets.Clear();
        dirList.Clear();

        if (FileBrowser.Success)
        {   
            for( int i = 0; i < FileBrowser.Result.Length; i++ )
            {
                // The extraction folder name is the file name up to its first dot, so
                // "game.v2.zip" extracts to roms/game.
                string[] name = (FileBrowserHelpers.GetFilename(FileBrowser.Result[i]).Split('.'));
                string unzipPath = UnzipFile(FileBrowser.Result[i], name[0]);

                if (!unzipPath.Equals(string.Empty))
                {
                    dirList.Add(name[0]);
                    try
                    {
                        // A ZIP that contains ZIPs is replaced in dirList by one folder per inner
                        // ZIP, and each inner ZIP is extracted under its own name.
                        foreach (FileSystemEntry entry in FileBrowserHelpers.GetEntriesInDirectory(unzipPath, true))
                        {
                            if (entry.Extension.ToLower().Equals(".zip"))
                            {
                                dirList.Remove(name[0]);
                                string dirname = entry.Name.Replace(entry.Extension, string.Empty);
                                if (!UnzipFile(entry.Path, dirname).Equals(string.Empty))
                                {
                                    dirList.Add(dirname);
                                }
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        Debug.Log(e.ToString());
                    }

                }
            }

            // Fills validSets and invalidSets from the extracted folders.
            ScanRomSets(dirList);

            // Sets already shown in the installed list (installed or queued) are dropped here and
            // counted in temp for the message below.
            List<string> temp = new List<string>();
            foreach(string id in validSets.Keys)
            {
                if (IsGameListed(id))
                {
                    temp.Add(id);
                }    
            }
            foreach(string id in temp)
            {
                validSets.Remove(id);
            }

            // A single complete set with nothing incomplete is queued at once, without the
            // selection dialog.
            if (validSets.Count == 1 && invalidSets.Count == 0)
            {
                foreach (string partialID in validSets.Keys)
                {
                    addIDS.Add(partialID);
                    activeSets[partialID] = validSets[partialID];
                }
                EnableElements();
                UpdateInstalledGames();
            }
            else if (validSets.Count == 0 && invalidSets.Count == 1)
            {
                // Takes the only key of invalidSets.
                string partialID = string.Empty;
                foreach (string id in invalidSets.Keys)
                {
                    partialID = id;
                }
                ShowRomDetails(partialID);
            }
            else if (temp.Count > 0 && validSets.Count == 0 && invalidSets.Count == 0)
            {
                infoPanel.GetComponentsInChildren<TMP_Text>()[0].text = "Game(s) have already been added/installed";
                OpenDialog(infoPanel);
            }
            else if (validSets.Count == 0 && invalidSets.Count == 0)
            {
                
                infoPanel.GetComponentsInChildren<TMP_Text>()[0].text = "No matching romset(s) found.";
                OpenDialog(infoPanel);
            }
            else
            {
                // Mixed or multiple results open the selection list, and Add is enabled only when
                // there is a complete set to add.
                UpdateAvailableGames();
                addButton.GetComponentInChildren<Button>().interactable = validSets.Count > 0;
                OpenDialog(romsPanel);
            }
        }
        else
        {
            // Dialog canceled
            EnableElements();
        }
    }

    public void AddGames()
    {
        // Queues every checked row. Rows without a Toggle, such as incomplete sets, are skipped.
        CloseDialog(romsPanel);

        foreach (GameObject option in availableButtons)
        {
            Toggle toggle = option.GetComponentInChildren<Toggle>();
            if (toggle != null && toggle.GetComponentInChildren<Toggle>().isOn)
            {
                // Game/set checked by user in list
                string id = GetOptionID(option);
                addIDS.Add(id);
                // Copies the file table into activeSets so CreateGameBundle can find the files
                // after validSets is cleared by another import.
                activeSets[id] = validSets[id];
            }
        }
        UpdateInstalledGames();
    }

    public void ShowUnavailableDetails(GameObject obj)
    {
        // Load unavailable game details dialog
        CloseDialog(romsPanel);
        // Closes the list first; CloseDialog on the details panel reopens it later.
        string id = GetOptionID(obj);
        ShowRomDetails(id);
    }

    public void DownloadRemix(GameObject obj)
    {
        // Text 0 of a remix row holds the zip attribute set in UpdateRemixList; it is used as the
        // default save name and as the download path.
        remixName = obj.GetComponentsInChildren<TMP_Text>()[0].text;
        StartCoroutine(ShowSaveDialogCoroutine());
    }

    IEnumerator ShowSaveDialogCoroutine()
    {
        // The save dialog suggests remixName as the file name.
        yield return FileBrowser.WaitForSaveDialog(FileBrowser.PickMode.FilesAndFolders, false, null, remixName, "Save As", "Save");
 
        if (FileBrowser.Success)
        {   
            Debug.Log(FileBrowser.Result[0]);
            var uwr = new UnityWebRequest(BKResources.remixURL+remixName, UnityWebRequest.kHttpVerbGET);
            // The response is written straight to the chosen file. A failure is only logged.
            uwr.downloadHandler = new DownloadHandlerFile(FileBrowser.Result[0]);
            yield return uwr.SendWebRequest();
            if (uwr.result != UnityWebRequest.Result.Success) Debug.LogError("Download failed: " + remixName + " (" + uwr.responseCode + " " + uwr.error + ")");
            uwr.Dispose();
        }
    }

    /// <summary>
    /// Lists the missing files of an incomplete set. It expects the ID to be a key of invalidSets.
    /// </summary>
    private void ShowRomDetails(string id)
    {
        XmlNode game = manifest.GetGameByID(id);

        // Clear game info list
        foreach (GameObject item in romInfoItems)
        {
            Destroy(item);
        }
        romInfoItems.Clear();

        // Add game details to list
        GameObject romInfoItemList = romInfoList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
        Hashtable missingSet = (Hashtable)invalidSets[id];
        foreach (string missingFile in missingSet.Keys)
        {
            // Empty values mark files that were not found. Keys such as "a.rom|b.rom" are
            // alternatives and are shown as "a.rom or b.rom".
            if ((string)missingSet[missingFile] == string.Empty)
            {
                // Missing file
                GameObject missingItem = Instantiate(GameObject.Find("RomInfoPrefab"));
                missingItem.transform.SetParent(romInfoItemList.transform, false);
                missingItem.GetComponentsInChildren<TMP_Text>()[0].text = missingFile.Replace("|"," or ");
                missingItem.GetComponentsInChildren<TMP_Text>()[0].text += " is missing (" + game.Attributes["zip"].Value + ")";

                romInfoItems.Add(missingItem);
            }
        }

        // Scroll to top of list  
        romInfoList.GetComponent<ScrollRect>().verticalNormalizedPosition = 1f;

        OpenDialog(romInfoPanel);
    }

    private string GetOptionID(GameObject obj)
    {
        // Index 1 holds the ID that AddGamePrefab writes.
        return obj.GetComponentsInChildren<TMP_Text>()[1].text;
    }

    /// <summary>
    /// Polls every frame until get-fat completes, stores the raw reply in ConfigManager, rebuilds
    /// the installed list, then runs the free query as a nested coroutine.
    /// </summary>
    private IEnumerator WaitFatRequest()
    {
        while (biosManager.GetComponent<BiosManager>().isBiosRequest)
        {
            yield return null;
        }
        byte[] responseData = biosManager.GetComponent<BiosManager>().GetBiosResponseData();
        configManager.GetComponent<ConfigManager>().SetFat(responseData);
        UpdateInstalledGames();

        yield return WaitFreeRequest();
    }

    private IEnumerator WaitFreeRequest()
    {
        BiosManager bios = biosManager.GetComponent<BiosManager>();
        bios.DoBiosRequest("free", false);
        // Any "free" reply updates the text; a reply that cannot be parsed clears it.
        while (bios.isBiosRequest)
        {
            yield return null;
        }
        UpdateFreeText(bios.GetBiosResponse());
    }
    private void UpdateFreeText(string response)
    {
        if (freeText == null)
        {
            return;
        }

        // freeSectors is reset first, so a failed parse leaves it at -1 and turns the sync space
        // checks off.
        string freeString = string.Empty;
        int totalSectors = 0;
        freeSectors = -1;
        // FREE response: "(used) used, (free) blocks free" (sector = 64KB)
        Match m = Regex.Match(response, @"(\d+) used, (\d+) blocks free");
        if (m.Success)
        {
            int used = int.Parse(m.Groups[1].Value);
            int avail = int.Parse(m.Groups[2].Value);
            // Percentages are rounded down. Example: 30 used and 10 free give "25% FREE", with
            // freeSectors 10 and a total of 40.
            if (used + avail > 0)
            {
                freeString = ((avail * 100) / (used + avail)).ToString() + "% FREE";
                freeSectors = avail;
                totalSectors = used + avail;
            }
        }

        TMP_Text free = freeText.GetComponent<TMP_Text>();
        free.text = freeString;

        if (freeBar != null && freeString.Length > 0)
        {
            // Rebuilds the text mesh so textBounds matches the new string before the bar is sized.
            free.ForceMeshUpdate(true);
            RectTransform barRect = freeBar.GetComponent<RectTransform>();

            // Gives the bar the rendered width of the text, converted through both local scales.
            float targetWidth = (free.textBounds.size.x * free.rectTransform.localScale.x) / barRect.localScale.x;

            barRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, targetWidth);
        }
        UpdateFreeBar(freeSectors, totalSectors);
    }

    // Map the free sectors onto the bar's segments, low to high
    // (with four segments: green above 75% free, yellow above 25%, red otherwise)
    private void UpdateFreeBar(int free, int total)
    {
        // The bar is hidden when the total is zero or unknown.
        if (freeBar == null)
        {
            return;
        }
        freeBar.SetActive(total > 0);
        if (total <= 0)
        {
            return;
        }

        // The true argument includes inactive children, and any Image on freeBar itself is counted
        // as a segment as well.
        Image[] segments = freeBar.GetComponentsInChildren<Image>(true);
        // Lit segments are rounded up. Example with 4 segments and a total of 40: 10 free gives 1
        // (red), 11 free gives 2 (yellow), and 31 free gives 4 (green).
        int litCount = (free * segments.Length + total - 1) / total;
        Color color = (litCount > 3) ? segmentGreen : (litCount > 1) ? segmentYellow : segmentRed;

        for (int i = 0; i < segments.Length; i++)
        {
            segments[i].color = (i < litCount) ? color : segmentOff;
        }
    }

    // Sum the sector sizes from the device listing for the games that
    // a sync would remove
    private int GetReleasedSectors(string response)
    {
        // Reads lines such as "ID: 1A, TYPE: G, SIZE: 03", where both numbers are hex, so ID 26
        // maps to 3 sectors.
        Dictionary<int, int> sizes = new Dictionary<int, int>();
        foreach (Match m in Regex.Matches(response, @"ID:\s*([0-9A-Fa-f]{2}),\s*TYPE:\s*\w,\s*SIZE:\s*([0-9A-Fa-f]{2})"))
        {
            sizes[Convert.ToInt32(m.Groups[1].Value, 16)] = Convert.ToInt32(m.Groups[2].Value, 16);
        }

        int total = 0;
        // Matches the format case in SyncGames. Only IDs below 224 are summed, the same limit
        // AddGamePrefab uses for listed games.
        if (removeIDS.Count == romCount && sizes.Count > 0 && !HomebrewInstalled()) {
            // Format reclaims the sectors of every listed game
            foreach (KeyValuePair<int, int> item in sizes)
            {
                if (item.Key < 224) total += item.Value;
            }
            return total;
        }

        // removeIDS holds decimal strings, which are compared with the hex-decoded listing IDs as
        // integers.
        foreach (string id in removeIDS)
        {
            int gid;
            int size;
            if (int.TryParse(id, out gid) && sizes.TryGetValue(gid, out size))
            {
                total += size;
            }
            else
            {
                // No device listing entry: fall back on the manifest rom size
                total += GetGameBlocks(id);
            }
        }
        return total;
    }

    private bool HomebrewInstalled()
    {
        string[] fatEntries = configManager.GetComponent<ConfigManager>().GetFat();
        // Homebrew step slots are IDs 186 to 189, stored as decimal strings in the table. A null
        // table counts as none installed.
        for (int step = 0; step < 4; step++)
        {
            if (fatEntries != null
                && Array.IndexOf(fatEntries, (186 + step).ToString()) >= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Gives at least one block. A missing game or attribute gives 1, and an attribute that does
    /// not parse sets blocks to 0, which Math.Max turns into 1.
    /// </summary>
    private int GetGameBlocks(string id)
    {
        // Manifest block count, at least one
        int blocks = 1;
        XmlNode game = manifest.GetGameByID(id);
        if (game != null && game.Attributes["blocks"] != null)
        {
            int.TryParse(game.Attributes["blocks"].Value, out blocks);
        }
        return Math.Max(1, blocks);
    }



    /// <summary>
    /// Any path containing ".zip" is extracted to roms/dirname. Failures are logged and give an
    /// empty string, which callers treat as a failed import.
    /// </summary>
    private string UnzipFile(string path, string dirname)
    {
        if (path.ToLower().Contains(".zip"))
        {
            try
            {
                string zipPath = path;
                string extractPath = System.IO.Path.Combine(Application.persistentDataPath, "roms/" + dirname);

                // An existing folder is returned without extracting, so a second import with the
                // same name in one session reuses the first extraction.
                if (FileBrowserHelpers.DirectoryExists(extractPath))
                {
                    return extractPath;
                }

                System.IO.Directory.CreateDirectory(extractPath);

                ZipFile.ExtractToDirectory(zipPath, extractPath);

                return extractPath;
            }
            catch (Exception e)
            {
                Debug.Log(e.ToString());
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Matches each extracted folder against the manifest. RomSetMatch gets the folder name, its
    /// file list and a CRC32 function that reads each file when called.
    /// </summary>
    private void ScanRomSets(List<string> dirs)
    {
        foreach (string dirname in dirs)
        {
            string dirpath = System.IO.Path.Combine(Application.persistentDataPath, System.IO.Path.Combine("roms", dirname));
            bool found = false;

            foreach (RomSetMatch.Result match in RomSetMatch.Match(manifest.manifest, dirname,
                ListEntries(dirpath), path => RomSetMatch.Crc32(File.ReadAllBytes(path))))
            {
                // The same ID from a later folder overwrites an earlier entry.
                string id = match.game.Attributes["id"].Value;

                // Outside the editor, games marked app="0" are never offered.
                if (!Application.isEditor && match.game.Attributes["app"]?.Value == "0")
                {
                    // Not app authorized
                    continue;
                }

                // Complete matches become valid. Incomplete matches are kept only when flagged
                // named, so the user can see what is missing.
                if (match.complete)
                {
                    validSets[id] = match.files;
                    found = true;
                    if (!match.named)
                    {
                        Debug.Log("Merged set " + dirname + ": " + match.game.Attributes["dir"].Value + " found");
                    }
                }
                else if (match.named)
                {
                    invalidSets[id] = match.files;
                    foreach (string rom in match.missing)
                    {
                        Debug.Log("Rom file " + rom + " not found in " + dirname);
                    }
                }
            }

            // Folders with no complete set are deleted, even when they produced an incomplete
            // entry.
            if (!found && Directory.Exists(dirpath))
            {
                Directory.Delete(dirpath, true);
            }
        }

        // Drop incomplete entries for sets that were also found complete
        foreach (string id in validSets.Keys)
        {
            // A set found complete in one folder hides incomplete copies from other folders.
            invalidSets.Remove(id);
        }
    }

    /// <summary>
    /// Maps relative names to full paths for files in the folder and one level of subfolders, for
    /// example "sub/a.rom". Deeper files are not listed, and a repeated key keeps the last path.
    /// </summary>
    private Dictionary<string, string> ListEntries(string path)
    {
        Dictionary<string, string> entries = new Dictionary<string, string>();
        FileSystemEntry[] rootEntries = FileBrowserHelpers.GetEntriesInDirectory(path, true);
        if (rootEntries == null)
        {
            return entries;
        }
        foreach (FileSystemEntry e in rootEntries)
        {
            if (!e.IsDirectory)
            {
                entries[e.Name] = e.Path;
                continue;
            }
            FileSystemEntry[] children = FileBrowserHelpers.GetEntriesInDirectory(e.Path, true);
            if (children == null)
            {
                continue;
            }
            foreach (FileSystemEntry child in children)
            {
                if (!child.IsDirectory)
                {
                    entries[e.Name + "/" + child.Name] = child.Path;
                }
            }
        }
        return entries;
    }

    /// <summary>
    /// Builds the upload file for a game: each manifest rom is decoded in manifest order into
    /// &lt;name&gt;.bin, which is then compressed to .bz when the game has a PackLZ window. Any
    /// exception gives an empty path, which SyncGames reports as a failed title.
    /// </summary>
    private string CreateGameBundle(string id)
    {
        string target = string.Empty;
        try
        {
            XmlNode game = manifest.GetGameByID(id);
            string name = game.Attributes["name"].Value;
            XmlNodeList roms = game.SelectNodes("rom");

            string binPath = System.IO.Path.Combine(Application.persistentDataPath, "bin");
            // The bundle is written to the bin folder under the game's manifest name.
            target = FileBrowserHelpers.CreateFileInDirectory(binPath, name + ".bin");

            // The set must have been added through AddGames or AddZip, which store its file table
            // here.
            Hashtable fileset = (Hashtable)activeSets[id];

            // Reset the decoder state before decoding the game's roms
            RomDecode.Reset();

            foreach (XmlNode rom in roms)
            {
                string file = rom.Attributes["name"].Value;
                // A leading "=" marks a filler rom and is removed before matching.
                if (file.StartsWith("=")) {
                    file = file.Substring(1);
                }

                // Uses the first alternative present in the set. When none is present,
                // MatchFilename returns null and the Hashtable lookup throws, which ends in the
                // catch below.
                string matchingFile = MatchFilename(file, fileset);
                // The first alternative name is passed as the rom name, whichever file actually
                // matched.
                RomDecode.Decode((string)fileset[matchingFile], target, file.Split('|')[0], name);
            }

            // Games with a PackLZ window are compressed; the .bz file becomes the upload
            int packWindow = GetPackLZWindow(game);
            if (packWindow > 0)
            {
                // The returned .bz path replaces the .bin as the upload target; an empty path
                // means the round trip failed.
                target = CompressBundle(target, binPath, name, packWindow);
            }
        } catch (Exception e) {
            Debug.LogError("Error bundling game binary: " + e.ToString());
            target = string.Empty;
        }
        
        return target;
    }

    // Failed game titles for the sync summary; batched to keep the dialog short
    private const int FAILED_LIST_MAX = 5;

    /// <summary>
    /// Example: 7 failed titles give the first five followed by " and 2 more".
    /// </summary>
    private string FailedList()
    {
        if (failedTitles.Count <= FAILED_LIST_MAX)
        {
            return string.Join(", ", failedTitles);
        }
        return string.Join(", ", failedTitles.GetRange(0, FAILED_LIST_MAX))
            + " and " + (failedTitles.Count - FAILED_LIST_MAX) + " more";
    }

    // The PackLZ window from the manifest packlz attribute (8 to 16), or 0
    // if the game is uploaded uncompressed
    private int GetPackLZWindow(XmlNode game)
    {
        // Example: "12" gives 12, while "20", "7" or a non-number gives 0, so the game is uploaded
        // uncompressed.
        if (game == null || game.Attributes["packlz"] == null)
        {
            return 0;
        }
        int window;
        return (int.TryParse(game.Attributes["packlz"].Value, out window)
            && window >= 8 && window <= 16)
            ? window : 0;
    }

    // Compress the raw bundle with PackLZ, check that it decodes back exactly,
    // and write it padded as <name>.bz; returns the .bz path, or empty on failure
    private string CompressBundle(string rawPath, string binPath, string name, int window)
    {
        byte[] raw = File.ReadAllBytes(rawPath);
        byte[] compressed = PackLZ.Compress(raw, window);
        // Validate the round trip
        byte[] roundTrip = PackLZ.Decompress(compressed);
        // A bundle that does not decompress to identical bytes is not uploaded.
        if (roundTrip == null || !roundTrip.AsSpan().SequenceEqual(raw.AsSpan()))
        {
            Debug.LogError("PackLZ: " + name + " does not decode back to its pack; not uploaded");
            return string.Empty;
        }
        string bzPath = System.IO.Path.Combine(binPath, name + ".bz");
        // The padded output lets SyncGames divide the file size by 65536 to get a whole sector
        // count.
        File.WriteAllBytes(bzPath, PackLZ.PadToSectors(compressed));
        // Sector counts round up. Example: 200000 bytes give 4 sectors.
        Debug.Log("PackLZ: " + name + " " + raw.Length + " -> " + compressed.Length + " bytes, "
            + ((raw.Length + 65536 - 1) / 65536) + " -> "
            + ((compressed.Length + 65536 - 1) / 65536) + " sectors");
        return bzPath;
    }

    private void UpdateSegmentDisplay(SegmentDisplay s, int value)
    {
        // Counts below 10 get a leading zero, so 7 shows as "07".
        if (value < 10)
        {
            s[0].SetChar('0');
            s[1].SetChar(value.ToString()[0]); 
        } else
        {
            s.SetText(value.ToString());
        }
    }

    private bool IsGameListed(string id)
    {
        // Collects the IDs of every row in the installed list, whether installed or queued.
        List<string> fatIDS = new List<string>();
        foreach (GameObject item in installedButtons)
        {
            fatIDS.Add(GetOptionID(item));
        }
        return fatIDS.Contains(id);
    }

    /// <summary>
    /// Orders rows by their ID text, using string comparison, so "10" sorts before "9".
    /// </summary>
    private class SortByRomID : IComparer<GameObject>
    {
        int IComparer<GameObject>.Compare(GameObject a, GameObject b)
        {
            string id_a = a.GetComponentsInChildren<TMP_Text>()[1].text;
            string id_b = b.GetComponentsInChildren<TMP_Text>()[1].text;

            return id_a.CompareTo(id_b);
        }
    }

    /// <summary>
    /// Orders rows by their first text, the title or zip name.
    /// </summary>
    class SortByAlpha : IComparer<GameObject>
    {
        int IComparer<GameObject>.Compare(GameObject a, GameObject b)
        {
            string id_a = a.GetComponentsInChildren<TMP_Text>()[0].text;
            string id_b = b.GetComponentsInChildren<TMP_Text>()[0].text;

            return id_a.CompareTo(id_b);
        }
    }

    /// <summary>
    /// Creates a row from the named active template with the game's title as text 0 and its ID as
    /// text 1. It returns null for non-numeric IDs, IDs of 224 or more, step slots and IDs missing
    /// from the manifest.
    /// </summary>
    private GameObject AddGamePrefab(GameObject container, string name, string id)
    {
        // GameObject.Find returns only active objects, so the template must be active in the
        // scene.
        GameObject prefab = GameObject.Find(name);
        int gameId;
        if (int.TryParse(id, out gameId) && gameId < 224)
        {
            if (gameId >= 186 && gameId < 190)
            {
                // Homebrew step slots are not listed
                return null;
            }

            XmlNode manifestGame = manifest.GetGameByID(gameId);
            if (manifestGame != null)
            {
                GameObject itemGame = Instantiate(prefab);
                itemGame.transform.SetParent(container.transform, false);
                itemGame.GetComponentsInChildren<TMP_Text>()[0].text = manifestGame.Attributes["title"].Value;
                itemGame.GetComponentsInChildren<TMP_Text>()[1].text = id;
                return itemGame;
            }
            else
            {
                Debug.Log("Game Not Found: " + gameId);
            }
        }
        return null;
    }

    /// <summary>
    /// Rebuilds the installed list: device-table rows first, then queued rows, so each added row
    /// sits at romCount plus its addIDS index.
    /// </summary>
    private void UpdateInstalledGames()
    {
        GameObject itemButtonList = installedList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;

        // romIDS is rebuilt only from rows that could be created.
        romIDS.Clear();

        foreach (GameObject option in installedButtons)
        {
            Destroy(option);
        }
        installedButtons.Clear();

        foreach (string id in configManager.GetComponent<ConfigManager>().GetFat())
        {   
            GameObject item = AddGamePrefab(itemButtonList, "InstalledPrefab", id);
            if (item != null)
            {
                installedButtons.Add(item);
                romIDS.Add(id);
            }
        }

        // Queued rows are green and are not added to romIDS.
        foreach (string id in addIDS)
        {
            GameObject item = AddGamePrefab(itemButtonList, "AddedPrefab", id);
            if (item != null)
            {
                installedButtons.Add(item);
                item.GetComponentsInChildren<TMP_Text>()[0].color = Color.green;
            }
        }

        if (installedButtons.Count == 0)
        {
            emptyText.GetComponent<CanvasGroup>().alpha = 1f;
        }
        else
        {
            emptyText.GetComponent<CanvasGroup>().alpha = 0f;
        }
        
        // Layout must be current before the scroll position is set; the list scrolls to the bottom
        // when games are queued, so the newest entries are visible.
        Canvas.ForceUpdateCanvases();
        installedList.GetComponent<ScrollRect>().verticalNormalizedPosition = (addIDS.Count > 0) ? 0f : 1f;

        // romCount is set here to the number of installed rows and shown in brackets.
        installedText.GetComponent<TMP_Text>().text = "(" + (romCount = romIDS.Count) + ")";
        // New rows start checked.
        ToggleGames(installedButtons, true);
        // Rows still marked for removal are unchecked again; OnOptionChanged puts them back in removeIDS.
        foreach (GameObject option in installedButtons)
            if (removeIDS.Remove(GetOptionID(option))) option.GetComponentInChildren<Toggle>().isOn = false;
        ToggleViewActions();
    }

    /// <summary>
    /// Lists complete sets first and incomplete ones (in red), then sorts them all by title.
    /// </summary>
    private void UpdateAvailableGames()
    {
        GameObject itemButtonList = availableList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;

        foreach (GameObject option in availableButtons)
        {
            Destroy(option);
        }
        availableButtons.Clear();
        // Keys that AddGamePrefab cannot list are left out.
        foreach (string name in validSets.Keys)
        {
            GameObject item = AddGamePrefab(itemButtonList, "AvailablePrefab", name);
            if (item != null)
            {
                availableButtons.Add(item);
            }
        }
        foreach (string name in invalidSets.Keys)
        {
            GameObject item = AddGamePrefab(itemButtonList, "UnavailablePrefab", name);
            if (item != null)
            {
                availableButtons.Add(item);
                item.GetComponentsInChildren<TMP_Text>()[0].color = configManager.GetComponent<ConfigManager>().redColor;
            }
        }

        availableButtons.Sort(new SortByAlpha());
        
        // Applies the sorted order on screen.
        for (int i = 0; i < availableButtons.Count; i++)
        {
            availableButtons[i].transform.SetSiblingIndex(i);
        }    

        availableList.GetComponent<ScrollRect>().verticalNormalizedPosition = 1f;

        // Check all
        ToggleGames(availableButtons, true);
        // Updates Add and check-all after every row has been checked.
        ToggleViewActions();
    }

    /// <summary>
    /// Lists every active manifest game that has a non-empty description, with the zip name as text
    /// 0 and the description as text 1, sorted by zip name.
    /// </summary>
    private void UpdateGameList()
    {
        GameObject mameList = gameList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;

        // Clear games list 
        foreach (GameObject item in mameInfoItems)
        {
            Destroy(item);
        }
        mameInfoItems.Clear();

        // Add game details to list
        foreach (XmlNode node in manifest.manifest.SelectNodes("//manifest/game[@active=1]"))
        {
            // XmlNodeList entries are not null here; games with no description node are skipped.
            if (node != null) {
                XmlNode descNode = node.SelectSingleNode("description");
                if (descNode != null) {
                    if (!descNode.InnerText.Equals(string.Empty)) {
                        // Game has description
                        GameObject gameItem = Instantiate(GameObject.Find("MamePrefab"));
                        gameItem.transform.SetParent(mameList.transform, false);
                        gameItem.GetComponentsInChildren<TMP_Text>()[0].text = node.Attributes["zip"].Value;
                        gameItem.GetComponentsInChildren<TMP_Text>()[1].text = descNode.InnerText;
                        mameInfoItems.Add(gameItem);
                    }
                }
            }
        }
        // Sort list alphabetically
        mameInfoItems.Sort(new SortByAlpha());
        for (int i = 0; i < mameInfoItems.Count; i++)
        {
            mameInfoItems[i].transform.SetSiblingIndex(i);
        }
    }

    /// <summary>
    /// Lists active remixes, with the zip name as text 0 and the node text as text 1, sorted by zip
    /// name. DownloadRemix reads text 0.
    /// </summary>
    private void UpdateRemixList()
    {
        GameObject remixItemList = remixList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;

        // Clear remix list 
        foreach (GameObject item in remixItems)
        {
            Destroy(item);
        }
        remixItems.Clear();

        // Add remixes to list
        foreach (XmlNode node in manifest.manifest.SelectNodes("//manifest/remixes/remix[@active=1]"))
        {
            if (node != null)
            {
                GameObject remixItem = Instantiate(GameObject.Find("RemixPrefab"));
                remixItem.transform.SetParent(remixItemList.transform, false);
                remixItem.GetComponentsInChildren<TMP_Text>()[0].text = node.Attributes["zip"].Value;
                remixItem.GetComponentsInChildren<TMP_Text>()[1].text = node.InnerText;
                remixItems.Add(remixItem);
            }
        }
        // Sort list alphabetically
        remixItems.Sort(new SortByAlpha());
        for (int i = 0; i < remixItems.Count; i++)
        {
            remixItems[i].transform.SetSiblingIndex(i);
        }
    }

    /// <summary>
    /// Downloads each filler file one after another into the persistent root. Every file, whether
    /// it succeeds or fails, moves the progress bar on, and the dialog closes after the last one.
    /// </summary>
    private IEnumerator DownloadFiles(string url, List<string> filenames)
    {
        foreach (string filename in filenames)
        {
            string path = System.IO.Path.Combine(Application.persistentDataPath, filename);
            // Data is written to a .part file, so an existing good copy is replaced only after a
            // verified download.
            string part = path + ".part";
            var uwr = new UnityWebRequest(url.TrimEnd('/') + "/" + filename, UnityWebRequest.kHttpVerbGET);
            // Block all redirects so only direct responses are accepted
            uwr.redirectLimit = 0;
            // An aborted request deletes its partial file.
            uwr.downloadHandler = new DownloadHandlerFile(part) { removeFileOnAbort = true };
            yield return uwr.SendWebRequest();
            // Only a successful result with status 200 is accepted.
            bool ok = (uwr.result == UnityWebRequest.Result.Success) && (uwr.responseCode == 200);
            string detail = uwr.responseCode + " " + uwr.error;
            uwr.Dispose();
            try
            {
                // Keep only a confirmed download that matches the manifest filler CRC
                if (ok && RomDecode.IsFillerValid(part, System.IO.Path.GetFileNameWithoutExtension(filename)))
                {
                    if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                    System.IO.File.Move(part, path);
                }
                else
                {
                    // A failed file is logged and removed; the old copy, if any, stays.
                    Debug.LogError("Download failed: " + filename + " (" + detail + ")");
                    if (System.IO.File.Exists(part)) System.IO.File.Delete(part);
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Download failed: " + filename + " " + e.Message);
            }
            downloaded++;
            UpdateProgressBar((float)downloaded/(float)filenames.Count, string.Empty);
        }
        // The controls are enabled even when some files failed.
        EnableElements();
        CloseDialog(progressPanel);
    }

    /// <summary>
    /// Returns the first alternative in a "|" list that is a key of the set. Example: "a.rom|b.rom"
    /// with only b.rom present gives "b.rom"; no match gives null.
    /// </summary>
    private string MatchFilename(string filename, Hashtable fileset)
    {
        Debug.Log("FILE=" + filename);
        foreach (string file in filename.Split('|'))
        {
            if (fileset.Contains(file))
            {
                return file;
            }
        }
        return null;
    }
}
