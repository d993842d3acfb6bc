/*
 * Keeps an editable list of up to four homebrew games for the cart slots of a connected board. The
 * list is built from the board's FAT and a saved per-board record. The user can add games from ZIP
 * files, rename them, reorder new ones and pick screenshots. Update drives the page: it reacts to
 * the connection, reads the board once per connection and advances a queue of steps, one
 * BiosManager request at a time. Sync turns the differences between the list and the cart into
 * that queue, and step callbacks can insert steps at its front or clear it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// The Homebrew page. Keeps up to four games installed in cart slots, each with
// a menu name and a screenshot. Sync turns the list shown on screen into steps
// that run against the board one after another.
public class HomebrewInterface : MonoBehaviour
{
    public GameObject bkManager;
    public GameObject biosManager;
    public GameObject apiManager;
    public GameObject configManager;
    public GameObject gamesPage;
    public GameObject menuPage;

    // list
    public GameObject installedList;
    public GameObject installedText;
    public GameObject emptyText;
    public GameObject helpText;
    public GameObject zipButton;
    public GameObject syncButton;

    /// <summary>
    /// Controls that OpenDialog dims to 0.1 alpha and makes non-interactable while a dialog is up.
    /// EnableElements restores them.
    /// </summary>
    public GameObject[] elements;
    public GameObject progressPanel;
    public GameObject infoPanel;
    public GameObject spaceErrorPanel;

    // add / rename
    public GameObject addPanel;
    public GameObject previewImage;
    public GameObject addNote;
    public GameObject namePanel;
    public TMP_InputField nameInput;
    public GameObject nameError;
    public Texture2D defaultPicture;

    const string ProgressBar = "ProgressBar_Games";
    const string RowPrefab = "HomebrewPrefab";
    /// <summary>
    /// Largest pack, in blocks, that BuildPack accepts for one slot. Uploads send 512 bytes per
    /// block, so 48 blocks is 24576 bytes.
    /// </summary>
    const int MaxBlocks = 48;

    BiosManager bios;
    /// <summary>
    /// Game table from APIManager, fetched again on each OnEnable. RowTitle and BaseGame treat a
    /// null table as having no base games.
    /// </summary>
    HSSTable manifest;
    /// <summary>
    /// Saved record for the board named by localKey: per-slot titles, base ids, block counts,
    /// screenshots and picture options.
    /// </summary>
    Homebrew.LocalCopy local;
    string localKey;
    /// <summary>
    /// False until the list has been rebuilt for the current connection. Update calls ReadBoard
    /// while it is false and no steps are queued.
    /// </summary>
    bool boardRead;
    /// <summary>
    /// Set after a failed sync, so the next ReadBoard fetches the FAT from the board instead of
    /// using the copy ConfigManager already holds.
    /// </summary>
    bool fatStale;

    /// <summary>
    /// Row being renamed in the name dialog, or null when that dialog is closed.
    /// </summary>
    Entry naming;
    /// <summary>
    /// Info or space-error panel currently shown. Update watches its animator and re-enables the
    /// page controls once it is hidden.
    /// </summary>
    GameObject sharedDialog;
    /// <summary>
    /// Counter that gives each extracted ZIP folder and built pack file in this session its own
    /// name.
    /// </summary>
    int fileCount;
    Entry dialogEntry;                 // screenshot dialog
    /// <summary>
    /// Conversion of a newly picked screenshot, held until ConfirmAdd copies it into dialogEntry.
    /// Null means no new picture was chosen.
    /// </summary>
    GrxCodec.Result pictureResult;
    string pictureImage;

    enum Kind { Bios, BiosBinary, Upload, Download, Action }

    /// <summary>
    /// One row of the list. slot is where the game sits after a sync. from is the slot it occupies
    /// on the cart now, or -1 for a game added this session. keep set to false marks an installed
    /// game for removal.
    /// </summary>
    class Entry
    {
        public int slot;
        public string pack;
        public int blocks;
        public byte[] grx;
        public string image;
        public bool pictureChanged;
        public bool titleChanged;

        public bool Installed { get { return from >= 0; } }
        public bool Live { get { return keep; } }
        public bool Moved { get { return Installed && slot != from; } }
        /// <summary>
        /// Only games not yet on the cart can be reordered with the sort buttons.
        /// </summary>
        public bool CanMove { get { return !Installed; } }

        public int from = -1;
        public bool keep = true;
        public string title = string.Empty;
        public int baseId = -1;
        public GrxCodec.Options options = new GrxCodec.Options();
    }

    /// <summary>
    /// One queued unit of work. kind picks the BiosManager call and cmd is the command text. path
    /// and size apply to uploads and downloads. label replaces the progress text when the step
    /// starts, and done runs after the step completes.
    /// </summary>
    class Step
    {
        public Kind kind;
        public string cmd;
        public string path;
        public int size;
        public string label;
        public Action done;
    }

    /// <summary>
    /// The step being run. started stays false until its request has been seen in flight.
    /// </summary>
    Step current;
    bool started;
    /// <summary>
    /// Message shown when the run ends. It stays null while every step succeeds.
    /// </summary>
    string failure;
    /// <summary>
    /// Callback that EndSteps runs after the progress dialog closes.
    /// </summary>
    Action finished;

    bool interfaceDisabled = true;
    readonly List<Entry> entries = new List<Entry>();
    readonly List<GameObject> rows = new List<GameObject>();
    readonly List<Step> steps = new List<Step>();

    /// <summary>
    /// Appends a step to the end of the queue. Insert puts steps at the front instead, so a running
    /// step's callback can make its follow-ups run next, ahead of steps queued earlier.
    /// </summary>
    void Add(Kind kind, string cmd, Action done = null, string path = null, int size = 0, string label = null)
    {
        steps.Add(new Step { kind = kind, cmd = cmd, done = done, path = path, size = size, label = label });
    }

    void Insert(List<Step> more) { steps.InsertRange(0, more); }
    /// <summary>
    /// True while a step is in progress or waiting. Most user actions check it and do nothing while
    /// it holds.
    /// </summary>
    bool Busy => current != null || steps.Count > 0;
    /// <summary>
    /// True while BiosManager has any request open. The queue sends a new request only when this is
    /// false.
    /// </summary>
    bool BiosBusy { get { return bios.isBiosRequest || bios.isUpdateRequest || bios.isDownloadRequest; } }

    /// <summary>
    /// Advances the queue by at most one stage per frame. It takes the next step, sends its request
    /// once BiosManager is idle, and on a later frame finishes it when BiosManager is idle again.
    /// Action steps send nothing and finish on the frame they are taken.
    /// </summary>
    void RunSteps()
    {
        if (current == null)
        {
            if (steps.Count == 0) return;
            current = steps[0];
            steps.RemoveAt(0);
            started = false;
            // Steps without a label keep whatever progress text the previous step set.
            if (current.label != null) SetProgress(current.label);
            SetPercent(0f);
        }

        if (!started)
        {
            if (current.kind == Kind.Action)
            {
                Finish();
                return;
            }
            // Wait for any request begun elsewhere before sending this one.
            if (BiosBusy) return;

            switch (current.kind)
            {
                case Kind.Bios:
                    bios.DoBiosRequest(current.cmd, false);
                    break;
                case Kind.BiosBinary:
                    bios.DoBiosRequest(current.cmd, true);
                    break;
                case Kind.Upload:
                    bios.DoUpdateRequest(current.path, current.cmd, current.size, ProgressBar);
                    break;
                case Kind.Download:
                    bios.DoDownloadRequest(current.path, current.cmd, ProgressBar);
                    break;
            }
            // started is set only if the request is seen in flight. Otherwise the same step is
            // sent again on a later frame.
            started = BiosBusy;
            return;
        }

        if (BiosBusy) return;
        // Plain commands have no progress of their own, so the bar jumps to full once their reply
        // is in.
        if (current.kind == Kind.Bios || current.kind == Kind.BiosBinary) SetPercent(1f);
        Finish();
    }

    void SetPercent(float value)
    {
        progressPanel.GetComponentInChildren<Slider>().value = value;
        // The second text shows the whole percent, truncated, so 0.999 shows 99%.
        progressPanel.GetComponentsInChildren<TMP_Text>()[1].text = ((int)(value * 100f)).ToString() + "%";
    }

    /// <summary>
    /// Clears current before running the callback, so the callback can insert steps or clear the
    /// queue without the finished step running again.
    /// </summary>
    void Finish()
    {
        Step done = current;
        current = null;

        try
        {
            done.done?.Invoke();
        }
        catch (Exception e)
        {
            // Any exception in a callback, such as an unparsable reply or a missing file, aborts
            // the run through Fail.
            Fail("Homebrew sync failed. Check the connection and try again.");
            Debug.Log("Homebrew: " + e);
        }

        // EndSteps runs only when the queue is empty. After Fail, the queued spi-close still runs
        // first.
        if (steps.Count == 0)
            EndSteps();
    }

    /// <summary>
    /// Drops all remaining steps and queues a single spi-close, so the run ends with the SPI
    /// session closed. EndSteps shows the message.
    /// </summary>
    void Fail(string msg)
    {
        failure = msg;
        steps.Clear();
        steps.Add(new Step { kind = Kind.Bios, cmd = "spi-close" });
    }

    /// <summary>
    /// Opens the progress dialog for a run. Steps in the queue start on the next Update, and then
    /// is called by EndSteps after the last step.
    /// </summary>
    void StartSteps(string title, Action then)
    {
        failure = null;
        finished = then;
        SetPercent(0f);
        progressPanel.GetComponentsInChildren<TMP_Text>()[0].text = title;
        SetProgress(string.Empty);
        OpenDialog(progressPanel);
    }

    void EndSteps()
    {
        CloseDialog(progressPanel);
        // finished is cleared before it is invoked. If a callback replaced it mid-run, as the
        // space check does, the replacement is the one called here.
        Action then = finished;
        finished = null;

        if (failure != null) ShowInfo(failure);
        then?.Invoke();
    }

    void SetProgress(string msg)
    {
        TMP_Text[] texts = progressPanel.GetComponentsInChildren<TMP_Text>();
        // The third text is optional on the panel. Without it, step labels are not shown.
        if (texts.Length > 2) texts[2].text = msg;
    }

    public void ShowHomebrew() { gamesPage.SetActive(false); gameObject.SetActive(true); }

    public void ShowGames()
    {
        // Refused while steps remain, because Update, which runs them, stops while this object is
        // inactive.
        if (Busy) return;
        gameObject.SetActive(false);
        gamesPage.SetActive(true);
    }

    public void ShowMenu()
    {
        // Same rule as ShowGames: the page cannot be left during a run.
        if (Busy) return;
        gameObject.SetActive(false);
        menuPage.SetActive(true);
    }

    void Awake()
    {
        bios = biosManager.GetComponent<BiosManager>();

        // Names go out on the prefs line, so keep the characters it can carry.
        nameInput.onValidateInput += delegate (string text, int index, char ch)
        {
            char c = char.ToUpperInvariant(ch);
            // Any other character maps to '\0', which the input field drops. Typing "ab_c"
            // therefore gives "ABC".
            return "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 .-+".IndexOf(c) < 0 ? '\0' : c;
        };
    }

    void OnEnable()
    {
        // The manifest is fetched each time the page opens.
        manifest = apiManager.GetComponent<APIManager>().hssTable;
        string cex = configManager.GetComponent<ConfigManager>().cex;

        // Local data is reloaded only when ConfigManager reports a different board than the one
        // loaded. A new board must then be read again.
        if (local == null || localKey != cex)
        {
            local = Homebrew.LoadLocal(cex);
            localKey = cex;
            boardRead = false;
        }

        // Both dialogs start hidden whenever the page opens.
        addPanel.GetComponent<Animator>().SetBool("isHidden", true);
        namePanel.GetComponent<Animator>().SetBool("isHidden", true);

        DrawList();
    }

    void Update()
    {
        // Per frame: handle the connection being lost or regained, read the board if needed,
        // advance the queue, notice a closed info panel, and refresh the two action buttons.
        bool connected = bios.IsConnected();

        if (!connected && !interfaceDisabled)
        {
            interfaceDisabled = true;
            boardRead = false;
            // The queue and the step in progress are dropped at once, and a run's progress dialog
            // closes. The list is emptied so nothing from before the disconnect can be synced.
            if (Busy) CloseDialog(progressPanel);
            steps.Clear();
            current = null;
            entries.Clear();
            DrawList();
        }
        else if (connected && interfaceDisabled && !Busy)
        {
            // The page turns back on only once no steps are pending.
            interfaceDisabled = false;
            DrawList();
        }

        // fatStale chooses between the cached FAT and a fresh get-fat read.
        if (connected && !boardRead && !Busy) ReadBoard(fatStale);
        RunSteps();

        if (sharedDialog != null && sharedDialog.GetComponent<Animator>().GetBool("isHidden"))
        {
            sharedDialog = null;
            // The page controls stay dimmed while a run's progress dialog is still up.
            if (!Busy) EnableElements();
        }

        UpdateActions();
    }

    int LiveCount() { return entries.FindAll(e => e.Live).Count; }

    /// <summary>
    /// True if any row would make Sync do work: a new game, one marked for removal, a moved one, or
    /// a changed picture or title. A new row that is unticked is taken out of the list, so it never
    /// counts here.
    /// </summary>
    bool Changed()
    {
        return entries.Exists(e => !e.Installed || !e.keep || e.Moved ||
                                   e.pictureChanged || e.titleChanged);
    }

    void UpdateActions()
    {
        // Both buttons need a connected board, a finished read and an empty queue. ZIP adds also
        // need fewer than four live rows.
        bool idle = !interfaceDisabled && boardRead && !Busy;
        bool roomLeft = idle && LiveCount() < 4;

        zipButton.GetComponent<Button>().interactable = roomLeft;
        zipButton.GetComponent<CanvasGroup>().alpha = roomLeft ? 1f : 0.4f;
        syncButton.GetComponent<Button>().interactable = idle && Changed();
    }

    // ---- panels

    public void OpenDialog(GameObject obj)
    {
        // Every listed element is dimmed before the panel's animator shows it. CloseDialog and
        // EnableElements undo this.
        foreach (GameObject element in elements)
        {
            element.GetComponent<CanvasGroup>().alpha = 0.1f;
            element.GetComponent<CanvasGroup>().interactable = false;
        }
        obj.GetComponent<Animator>().SetBool("isHidden", false);
    }

    public void CloseDialog(GameObject obj)
    {
        obj.GetComponent<Animator>().SetBool("isHidden", true);
        EnableElements();
    }

    void EnableElements()
    {
        foreach (GameObject element in elements)
        {
            element.GetComponent<CanvasGroup>().alpha = 1f;
            element.GetComponent<CanvasGroup>().interactable = true;
        }
    }

    void ShowShared(GameObject panel)
    {
        OpenDialog(panel);
        sharedDialog = panel;
    }

    void ShowInfo(string msg)
    {
        infoPanel.GetComponentsInChildren<TMP_Text>()[0].text = msg;
        ShowShared(infoPanel);
    }

    // ---- list logic

    int FreeSlot(Entry except = null)
    {
        // Prefer a slot nothing points at, so a keep can go where it left.
        int used = -1;
        // Example: slot 0 live, slot 1 installed but unkept, slots 2 and 3 empty and never
        // installed gives 2. If 2 and 3 were live too, it gives 1. With all four live it gives -1.
        for (int k = 0; k < 4; k++)
        {
            // except lets a row's own slot count as free while looking for somewhere to move that
            // row.
            if (entries.Exists(e => e != except && e.Live && e.slot == k)) continue;
            if (!entries.Exists(e => e.Installed && e.from == k)) return k;
            if (used < 0) used = k;
        }
        return used;
    }

    /// <summary>
    /// Live rows ordered by target slot, the order the sort buttons work in.
    /// </summary>
    List<Entry> LiveOrder()
    {
        List<Entry> live = entries.FindAll(e => e.Live);
        live.Sort((a, b) => a.slot.CompareTo(b.slot));
        return live;
    }

    // Swap with a live neighbour, provided neither of them is already on the cart.
    void Move(Entry e, int dir)
    {
        List<Entry> order = LiveOrder();
        int i = order.IndexOf(e);
        int j = i + dir;
        // Moving past either end, or across a row already on the cart, does nothing.
        if (i < 0 || j < 0 || j >= order.Count || !e.CanMove || !order[j].CanMove) return;

        // Only the two slot numbers swap, and both rows stay live.
        int t = e.slot;
        e.slot = order[j].slot;
        order[j].slot = t;
        DrawList();
    }

    GameObject NewRow()
    {
        // The template is looked up by name on every call, so it must stay active, since
        // GameObject.Find returns only active objects.
        GameObject row = Instantiate(GameObject.Find(RowPrefab));

        // Rows are copies of the template, so switch off the listeners it came with.
        foreach (Button button in row.GetComponentsInChildren<Button>(true)) Mute(button.onClick);
        foreach (Toggle toggle in row.GetComponentsInChildren<Toggle>(true)) Mute(toggle.onValueChanged);

        // Rows go under the list's Viewport/ItemsButtons child and are tracked in rows, so
        // DrawList can destroy them.
        row.transform.SetParent(installedList.transform.Find("Viewport").Find("ItemsButtons"), false);
        rows.Add(row);
        return row;
    }

    static void Mute(UnityEventBase e)
    {
        // Only persistent listeners, the ones set on the template in the editor, are switched off.
        // Listeners added in code stay live.
        for (int i = 0; i < e.GetPersistentEventCount(); i++)
            e.SetPersistentListenerState(i, UnityEventCallState.Off);
    }

    void DrawList()
    {
        // Rebuilds every row from entries. While the interface is disabled the list is drawn
        // empty, so rows from a lost connection never show.
        foreach (GameObject row in rows) Destroy(row);
        rows.Clear();

        List<Entry> list = interfaceDisabled ? new List<Entry>() : new List<Entry>(entries);
        list.Sort(delegate (Entry a, Entry b)
        {
            // Sorted by target slot. Within a shared slot, the unkept installed row comes before
            // the live one, because false sorts before true.
            return a.slot == b.slot ? a.Live.CompareTo(b.Live) : a.slot.CompareTo(b.slot);
        });

        Color red = configManager.GetComponent<ConfigManager>().redColor;
        List<Entry> live = LiveOrder();

        foreach (Entry entry in list)
        {
            GameObject row = NewRow();
            TMP_Text[] texts = row.GetComponentsInChildren<TMP_Text>(true);
            texts[0].text = RowTitle(entry);
            texts[1].text = Homebrew.SlotId(entry.slot).ToString();
            // Red marks a removal, white an installed game with nothing pending, and green
            // anything Sync would write.
            texts[0].color = !entry.keep ? red :
                (entry.Installed && !entry.Moved && !entry.pictureChanged && !entry.titleChanged) ? Color.white : Color.green;

            Toggle toggle = row.GetComponentInChildren<Toggle>(true);
            toggle.SetIsOnWithoutNotify(entry.keep);
            // Listeners are added fresh on each rebuild and are destroyed with their row.
            toggle.onValueChanged.AddListener(on => SetKeep(entry, on, toggle));

            GameObject up = row.transform.Find("SortUpButton").gameObject;
            GameObject down = row.transform.Find("SortDownButton").gameObject;
            GameObject shot = row.transform.Find("ScreenshotButton").gameObject;
            // i is -1 for unkept rows, whose sort and screenshot buttons are hidden anyway.
            int i = live.IndexOf(entry);
            up.SetActive(entry.Live);
            down.SetActive(entry.Live);
            shot.SetActive(entry.Live);
            // A row can move up only if it and the row above are both new. The down button follows
            // the same rule with the row below.
            SetButton(up, entry.CanMove && i > 0 && live[i - 1].CanMove, () => Move(entry, -1));
            SetButton(down, entry.CanMove && i >= 0 && i + 1 < live.Count && live[i + 1].CanMove, () => Move(entry, 1));
            SetButton(shot, true, () => OpenPicture(entry));

            // The whole row is a button for naming.
            row.GetComponent<Button>().onClick.AddListener(() => { if (entry.Live) OpenName(entry); });
        }

        int installed = entries.FindAll(e => e.Installed).Count;
        // The count is of rows on the cart, including those marked for removal.
        installedText.GetComponent<TMP_Text>().text = interfaceDisabled ? string.Empty : "(" + installed.ToString() + ")";
        emptyText.GetComponent<TMP_Text>().text = interfaceDisabled ? "Connect to see installed homebrew." : "No homebrew installed.";
        // The empty message and the help text take turns: one is fully visible and the other
        // hidden.
        emptyText.GetComponent<CanvasGroup>().alpha = (interfaceDisabled || list.Count == 0) ? 1f : 0f;
        helpText.GetComponent<CanvasGroup>().alpha = (interfaceDisabled || list.Count == 0) ? 0f : 1f;
    }

    static void SetButton(GameObject obj, bool on, UnityAction click)
    {
        // A disabled button still gets its listener, but it is non-interactable and drawn at
        // quarter alpha.
        Button button = obj.GetComponent<Button>();
        button.interactable = on;

        Image image = obj.GetComponent<Image>();
        Color colour = image.color;
        colour.a = on ? 1f : 0.25f;
        image.color = colour;

        button.onClick.AddListener(click);
    }

    string RowTitle(Entry e)
    {
        XmlNode node = e.baseId >= 0 && manifest != null ? manifest.GetGameByID(e.baseId) : null;
        // Untitled rows are named by slot, counting from 1. An installed row uses the slot it came
        // from and a new row uses its target, so a new row in slot 2 reads HOMEBREW 3.
        string name = e.title.Length > 0 ? e.title : "HOMEBREW " + ((e.Installed ? e.from : e.slot) + 1).ToString();
        if (node == null) return name;

        // The base game's name follows, small and greyed.
        return name + "  <size=70%><color=#B0B0B0>(" + Homebrew.Title(node) + ")</color></size>";
    }

    void SetKeep(Entry e, bool on, Toggle tg)
    {
        // Turning a kept row off undoes any move. Turning it back on may push a new row out of the
        // way, and is refused when that cannot be done.
        if (!e.Installed)
        {
            // A row added in this session simply goes.
            if (!on) { entries.Remove(e); DrawList(); }
            return;
        }

        if (on)
        {
            // A fifth live row is refused, and the toggle is flipped back without firing its
            // listener.
            if (LiveCount() >= 4) { tg.SetIsOnWithoutNotify(false); return; }

            Entry occupant = entries.Find(x => x != e && x.Live && x.slot == e.slot);
            if (occupant != null)
            {
                // Another game has taken this slot. Put it somewhere free if
                // it can bear the move, otherwise this one stays off.
                int free = FreeSlot(occupant);
                // Refused when no slot is free, when the only free slot is this row's own, or when
                // the occupant is itself on the cart.
                if (free < 0 || free == e.slot || !occupant.CanMove)
                {
                    tg.SetIsOnWithoutNotify(false);
                    return;
                }
                occupant.slot = free;
            }
        }
        else
        {
            e.slot = e.from;   // undo a move
        }

        e.keep = on;
        DrawList();
    }

    // ---- board

    // The fat is only read from the board again when it may have changed.
    void ReadBoard(bool readFat)
    {
        // The list is cleared and boardRead set before any step runs, so Update does not call this
        // again while get-fat is pending.
        entries.Clear();
        fatStale = false;
        boardRead = true;

        // Without readFat, the FAT held by ConfigManager is used directly and no progress dialog
        // opens.
        if (!readFat) { ApplyFat(); return; }

        Add(Kind.BiosBinary, "get-fat",
            delegate
            {
                // ConfigManager keeps the binary reply as the FAT that ApplyFat reads.
                configManager.GetComponent<ConfigManager>().SetFat(bios.GetBiosResponseData());
                ApplyFat();
            },
            null, 0, "Reading homebrew...");
        StartSteps("Reading homebrew...", null);
    }

    void ApplyFat()
    {
        // Makes one installed row for each slot whose id appears in the FAT. Title, base id, block
        // count, screenshot and picture options come from that slot's saved record. A null FAT
        // gives an empty list.
        entries.Clear();
        string[] fat = configManager.GetComponent<ConfigManager>().GetFat();

        for (int i = 0; i < 4; i++)
        {
            if (fat == null) continue;
            if (Array.IndexOf(fat, Homebrew.SlotId(i).ToString()) < 0) continue;

            Homebrew.LocalSlot rec = local.slots[i];
            Entry entry = new Entry
            {
                from = i,
                slot = i,
                title = rec.title,
                baseId = rec.baseId,
                blocks = rec.blocks
            };

            // A slot keeps its saved pack and screenshot while their files are
            // still there.
            string pack = Homebrew.PackPath(localKey, i);
            if (rec.blocks > 0 && File.Exists(pack)) entry.pack = pack;
            // The screenshot block is stored as base64, and an empty string means none.
            entry.grx = rec.grx.Length > 0 ? Convert.FromBase64String(rec.grx) : null;
            entry.image = rec.image.Length > 0 && File.Exists(rec.image) ? rec.image : null;
            entry.options = new GrxCodec.Options
            {
                fit = rec.fit, sharp = rec.sharp, dither = rec.dither,
                panX = rec.panX, panY = rec.panY
            };
            entries.Add(entry);
        }
        DrawList();
    }

    // ---- add

    public void AddZip()
    {
        // FreeSlot is asked again after the pick, before the row is added.
        if (Busy || interfaceDisabled || FreeSlot() < 0) return;
        StartCoroutine(PickZip());
    }

    IEnumerator PickZip()
    {
        yield return SimpleFileBrowser.FileBrowser.WaitForLoadDialog(
            SimpleFileBrowser.FileBrowser.PickMode.Files, false, null, null,
            "Select ZIP file(s)", "Select");
        if (!SimpleFileBrowser.FileBrowser.Success) yield break;

        string zip = SimpleFileBrowser.FileBrowser.Result[0];
        Hashtable filenames = new Hashtable();

        try
        {
            // Each ZIP is unpacked into its own addN folder with its folder structure flattened.
            // Files are keyed by bare name, so a later file with the same name replaces an earlier
            // one.
            string dir = Path.Combine(Homebrew.Dir, "add" + (fileCount++).ToString());
            Directory.CreateDirectory(dir);

            using (ZipArchive archive = ZipFile.OpenRead(zip))
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Directory entries have an empty Name. The __MACOSX resource folders are also
                    // skipped.
                    if (entry.Name.Length == 0 || entry.FullName.StartsWith("__MACOSX")) continue;
                    string path = Path.Combine(dir, entry.Name);
                    entry.ExtractToFile(path, true);
                    filenames[entry.Name] = path;
                }
        }
        catch (Exception e)
        {
            // Not a zip of anything.
            Debug.Log("Homebrew: " + e);
            ShowInfo("No matching romset(s) found.");
            yield break;
        }

        List<string> names = new List<string>();
        foreach (object key in filenames.Keys) names.Add((string)key);

        // Only bases with no missing files qualify, and the first of them is used.
        List<Homebrew.Match> found = Homebrew.FindBases(manifest.manifest, names)
            .FindAll(m => m.missing.Count == 0);

        if (found.Count == 0)
        {
            ShowInfo("No matching romset(s) found.");
            yield break;
        }

        int slot = FreeSlot();
        if (slot < 0) yield break;

        // BuildPack shows its own message when it rejects the pack.
        if (!BuildPack(found[0].game, filenames, out string pack, out int blocks)) yield break;

        // From the zip's filename.
        string zipName = Homebrew.CleanTitle(
            Path.GetFileNameWithoutExtension(SimpleFileBrowser.FileBrowserHelpers.GetFilename(zip)).Replace('_', ' '));
        if (zipName.Length == 0) zipName = Homebrew.CleanTitle(Homebrew.Title(found[0].game));

        // New rows are live but not installed, and carry the built pack for the next Sync.
        entries.Add(new Entry
        {
            slot = slot,
            title = zipName,
            baseId = Homebrew.GameId(found[0].game),
            pack = pack,
            blocks = blocks
        });
        DrawList();
    }

    bool BuildPack(XmlNode game, Hashtable files, out string pack, out int blocks)
    {
        // Writes the pack to a fresh packN.bin and accepts 1 to 48 blocks. A throw from the
        // builder counts as 0 blocks.
        pack = Path.Combine(Homebrew.Dir, "pack" + (fileCount++).ToString() + ".bin");
        try { blocks = Homebrew.BuildPack(game, files, pack); }
        catch (Exception e) { Debug.Log("Homebrew: " + e); blocks = 0; }

        if (blocks == 0 || blocks > MaxBlocks)
        {
            ShowInfo(blocks == 0 ? "No matching romset(s) found."
                                 : "This game is larger than a game slot (48 sectors).");
            return false;
        }
        return true;
    }

    // ---- rename

    void OpenName(Entry e)
    {
        // Refused during a run. SubmitName and CancelName both clear naming.
        if (Busy) return;
        naming = e;
        nameInput.text = e.title;
        nameError.GetComponentInChildren<TMP_Text>().text = string.Empty;
        OpenDialog(namePanel);
    }

    public void SubmitName()
    {
        if (naming == null) return;
        string name = Homebrew.CleanTitle(nameInput.text);
        // An empty result after cleaning keeps the dialog open and shows the allowed characters.
        if (name.Length == 0) { nameError.GetComponentInChildren<TMP_Text>().text = "Letters, digits, space . - + only"; return; }

        // Only installed rows track a rename. A new row's title goes out with its upload anyway.
        if (name != naming.title && naming.Installed) naming.titleChanged = true;
        if (name != naming.title) naming.title = name;
        naming = null;
        CloseDialog(namePanel);
        DrawList();
    }

    public void CancelName()
    {
        naming = null;
        CloseDialog(namePanel);
    }

    // ---- screenshot

    XmlNode BaseGame(Entry e)
    {
        // Null when no manifest is loaded or the row has no base game.
        return manifest == null || e.baseId < 0 ? null : manifest.GetGameByID(e.baseId);
    }

    /// <summary>
    /// The screenshot's orientation follows the base game of the row in the dialog.
    /// </summary>
    bool DialogHorizontal() { return Homebrew.IsHorizontal(BaseGame(dialogEntry)); }

    // Fit, with everything else left at its defaults.
    static GrxCodec.Options FitOptions() { return new GrxCodec.Options { fit = true }; }

    void OpenPicture(Entry e)
    {
        if (Busy) return;
        dialogEntry = e;
        // pictureResult is reset so the preview starts from the row's stored block.
        pictureResult = null;
        DrawPicture();
        OpenDialog(addPanel);
    }

    public void ConfirmAdd()
    {
        if (dialogEntry == null) return;
        Entry e = dialogEntry;

        // Without a new picture this only closes the dialog. With one, the block, saved image path
        // and fit options replace the row's, and an installed row is marked changed only when the
        // bytes differ.
        if (pictureResult != null)
        {
            bool same = e.grx != null && e.grx.SequenceEqual(pictureResult.block);
            e.grx = pictureResult.block;
            e.image = pictureImage;
            e.options = FitOptions();
            if (e.Installed && !same) e.pictureChanged = true;
        }

        dialogEntry = null;
        CloseDialog(addPanel);
        DrawList();
    }

    public void CancelAdd()
    {
        // pictureResult is left as it is; OpenPicture resets it before the next use.
        dialogEntry = null;
        CloseDialog(addPanel);
    }

    public void ChoosePicture() { StartCoroutine(PickPicture()); }

    IEnumerator PickPicture()
    {
        // Filters switch to pictures for this dialog and are restored to ZIP afterwards, on
        // success or cancel, so the next AddZip shows ZIP files.
        SimpleFileBrowser.FileBrowser.SetFilters(false,
            new SimpleFileBrowser.FileBrowser.Filter("Pictures", ".png", ".jpg", ".jpeg"));

        yield return SimpleFileBrowser.FileBrowser.WaitForLoadDialog(
            SimpleFileBrowser.FileBrowser.PickMode.Files, false, null, null,
            "Screenshot (PNG or JPG)", "Select");

        SimpleFileBrowser.FileBrowser.SetFilters(true,
            new SimpleFileBrowser.FileBrowser.Filter("ZIP files", ".zip"));
        SimpleFileBrowser.FileBrowser.SetDefaultFilter(".zip");

        // Also stops if the screenshot dialog was closed in the meantime.
        if (!SimpleFileBrowser.FileBrowser.Success || dialogEntry == null) yield break;

        byte[] data = SimpleFileBrowser.FileBrowserHelpers.ReadBytesFromFile(SimpleFileBrowser.FileBrowser.Result[0]);
        Texture2D image = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        // LoadImage resizes the texture to the decoded picture, and returns false for data it
        // cannot decode.
        if (!image.LoadImage(data)) { Destroy(image); yield break; }

        pictureResult = GrxCodec.Convert(image.GetPixels32(), image.width, image.height, DialogHorizontal(), FitOptions());
        Destroy(image);

        // Kept as its own file, so the entry can point at it.
        pictureImage = Path.Combine(Homebrew.Dir, "picture" + DateTime.Now.Ticks +
                                    Path.GetExtension(SimpleFileBrowser.FileBrowser.Result[0]).ToLowerInvariant());
        // The original file's bytes are written, not the converted block. The name uses clock
        // ticks plus the lower-cased source extension.
        File.WriteAllBytes(pictureImage, data);

        DrawPicture();
    }

    void DrawPicture()
    {
        // The preview box is 2.4 times the screenshot size for the orientation. It shows the newly
        // picked block, or else the row's own block, or else the default picture's.
        bool horz = DialogHorizontal();
        previewImage.GetComponent<RectTransform>().sizeDelta =
            new Vector2(GrxCodec.Width(horz), GrxCodec.Height(horz)) * 2.4f;

        byte[] block = pictureResult != null ? pictureResult.block :
                       dialogEntry.grx ?? DefaultBlock(horz);

        byte[] pixels = GrxCodec.Decode(block, horz, out byte[] backdrop);
        RawImage raw = previewImage.GetComponent<RawImage>();
        raw.color = Color.white;
        // The previous preview texture is destroyed before the new one is assigned, since Unity
        // textures are not freed when their last reference goes.
        if (raw.texture != null) Destroy(raw.texture);
        raw.texture = GrxCodec.Preview(pixels, backdrop, horz, 3);

        addNote.GetComponent<TMP_Text>().text =
            "Best: " + GrxCodec.Width(horz) + " x " + GrxCodec.Height(horz) + ", up to 16 colours,\n" +
            "Black background or transparent PNG.\n" +
            "Other sizes are scaled to fit.";
    }

    byte[] DefaultBlock(bool horz)
    {
        // Falls back to an empty block when the default picture cannot be read.
        Texture2D tex = defaultPicture;
        // 8192 bytes matches the length Sync copies into the screenshot sector for each slot.
        return tex != null && tex.isReadable
            ? GrxCodec.Convert(tex.GetPixels32(), tex.width, tex.height, horz, FitOptions()).block
            : new byte[8192];
    }

    // ---- sync

    static string PrefKey(int k) { return "kb" + (k + 1).ToString(); }

    public void Sync()
    {
        // Compares each slot's target row with the row now on the cart and queues work to match
        // them: a space check, erases, uploads, menu-name prefs, a screenshot rewrite, a local
        // record update and a FAT read. Nothing is queued if a pack to upload is missing.
        if (Busy || interfaceDisabled || !Changed()) return;

        // final holds the live row per target slot, and onCart holds the installed row per
        // original slot.
        Entry[] final = new Entry[4];
        Entry[] onCart = new Entry[4];
        foreach (Entry e in entries)
        {
            if (e.Live) final[e.slot] = e;
            if (e.Installed) onCart[e.from] = e;
        }

        List<int> erase = new List<int>();
        List<int> upload = new List<int>();
        List<int> cleared = new List<int>();
        List<int> pictures = new List<int>();
        List<int> renamed = new List<int>();

        for (int k = 0; k < 4; k++)
        {
            // The same row staying in place needs only its picture or name rewritten.
            if (final[k] != null && final[k] == onCart[k])
            {
                if (final[k].pictureChanged) pictures.Add(k);
                if (final[k].titleChanged) renamed.Add(k);
                continue;
            }

            // Example: an unkept installed game in slot 1 with a new row now in slot 1 gives erase
            // 1, upload 1 and picture 1. With no new row, it gives erase 1 and cleared 1.
            if (onCart[k] != null) erase.Add(k);
            if (final[k] != null) { upload.Add(k); pictures.Add(k); }
            else if (onCart[k] != null) cleared.Add(k);
        }

        // Packs are copied out of the way before anything is changed.
        string[] staged = new string[4];
        foreach (int k in upload)
        {
            Entry e = final[k];
            if (e.pack == null || !File.Exists(e.pack))
            {
                ShowInfo("Homebrew sync failed. Check the connection and try again.");
                return;
            }
            // The staged copies are what gets uploaded, and later become the board's saved packs.
            staged[k] = Path.Combine(Homebrew.Dir, "sync" + k.ToString() + ".bin");
            File.Copy(e.pack, staged[k], true);
        }

        int needed = 0;
        // Blocks the uploads need: two new games of 20 and 30 blocks need 50.
        foreach (int k in upload) needed += final[k].blocks;

        int freeSectors = -1;
        int released = 0;

        if (needed > 0)
        {
            Add(Kind.Bios, "free",
                delegate
                {
                    // The second number in the reply is taken as the free count. If the reply does
                    // not match, freeSectors stays -1 and the space check is skipped.
                    Match m = Regex.Match(bios.GetBiosResponse(), @"(\d+) used, (\d+) blocks free");
                    if (m.Success) freeSectors = int.Parse(m.Groups[2].Value);

                    // Only when erases are pending and space is short is cat read, to learn how
                    // much the erases would free.
                    if (erase.Count > 0 && freeSectors >= 0 && needed > freeSectors)
                    {
                        List<Step> more = new List<Step>();
                        more.Add(new Step
                        {
                            kind = Kind.Bios, cmd = "cat",
                            done = delegate
                            {
                                foreach (int k in erase)
                                {
                                    // Each erased slot's SIZE field, two hex digits after its
                                    // two-digit hex id, is added to released, so SIZE: 1A adds 26.
                                    Match slot = Regex.Match(bios.GetBiosResponse(),
                                        @"ID:\s*" + Homebrew.SlotId(k).ToString("X2") + @",\s*TYPE:\s*\w,\s*SIZE:\s*([0-9A-Fa-f]{2})");
                                    if (slot.Success) released += Convert.ToInt32(slot.Groups[1].Value, 16);
                                }
                            }
                        });
                        // Inserted at the front so cat runs before the space decision in the next
                        // step.
                        Insert(more);
                    }
                }, null, 0, "Checking free space...");
        }

        Add(Kind.Action, null,
            delegate
            {
                // Example: 50 needed and 30 free, with an erased slot of SIZE 18 (24), gives room
                // for 54, so the sync goes on.
                if (freeSectors >= 0 && needed > freeSectors + released)
                {
                    // Clearing the queue ends the run after this step, and replacing finished
                    // swaps the success message for the space-error panel.
                    steps.Clear();
                    finished = () => ShowShared(spaceErrorPanel);
                    return;
                }

                // All writes are built here, after the space check, then inserted ahead of the
                // closing spi-close and get-fat steps.
                List<Step> writes = new List<Step>();

                // ERASE
                foreach (int k in erase) writes.Add(new Step { kind = Kind.Bios, cmd = "erase " + Homebrew.SlotId(k) + ",1", label = "Removing homebrew..." });

                // INSTALL
                for (int w = 0; w < upload.Count; w++)
                {
                    int k = upload[w];
                    // Each upload sends 512 bytes per block from the staged copy and is labelled
                    // by its place in the batch, such as 2 of 3.
                    writes.Add(new Step
                    {
                        kind = Kind.Upload,
                        cmd = "save " + Homebrew.SlotId(k) + "," + final[k].blocks.ToString(),
                        path = staged[k], size = 512 * final[k].blocks,
                        label = "Uploading homebrew (" + (w + 1) + " of " + upload.Count + ")"
                    });
                }

                string nameAction = "Updating menu names...";

                // PREFERENCE
                foreach (int k in cleared)
                    writes.Add(new Step { kind = Kind.Bios, cmd = "set-pref " + PrefKey(k) + ",0", label = nameAction });
                // Pref keys run from kb1 to kb4 for slots 0 to 3. The value joins base id and
                // title with a dash, so 12 and MY GAME give 12-MY GAME; a cleared slot gets 0.
                foreach (int k in upload)
                    writes.Add(new Step { kind = Kind.Bios, cmd = "set-pref " + PrefKey(k) + "," + final[k].baseId + "-" + final[k].title, label = nameAction });
                foreach (int k in renamed)
                    writes.Add(new Step { kind = Kind.Bios, cmd = "set-pref " + PrefKey(k) + "," + final[k].baseId + "-" + final[k].title, label = nameAction });

                // All screenshots share sector 47. It is downloaded, each changed slot's 8192-byte
                // block is patched in at its offset, and the result is sent back with
                // update-sector 47.
                if (pictures.Count > 0)
                {
                    string sector = Path.Combine(Homebrew.Dir, "sector47.bin");
                    string outPath = Path.Combine(Homebrew.Dir, "sector47_out.bin");

                    writes.Add(new Step { kind = Kind.Bios, cmd = "spi-init" });
                    writes.Add(new Step { kind = Kind.Download, cmd = "get-sector 47", path = sector, label = "Reading screenshots..." });
                    writes.Add(new Step
                    {
                        kind = Kind.Bios, cmd = "spi-close",
                        done = delegate
                        {
                            // Runs after the download has finished, so the sector file is complete
                            // here. Rows without a block get the default picture.
                            byte[] data = File.ReadAllBytes(sector);
                            foreach (int k in pictures)
                                Array.Copy(final[k].grx ?? DefaultBlock(Homebrew.IsHorizontal(BaseGame(final[k]))), 0, data,
                                    Homebrew.ScreenOffset(k), 8192);
                            File.WriteAllBytes(outPath, data);
                        }
                    });
                    writes.Add(new Step
                    {
                        kind = Kind.Upload, cmd = "update-sector 47",
                        path = outPath, size = 512, label = "Writing screenshots..."
                    });
                }

                // Inserted at the front so the writes run before the steps already queued below.
                Insert(writes);
            }, null, 0, null);

        // Reached only if nothing failed, since Fail clears the queue, so the local record changes
        // only after the cart took everything.
        Add(Kind.Bios, "spi-close",
            delegate
            {
                // The cart has accepted all of this, so make the local copy agree.
                foreach (int k in upload)
                {
                    Entry e = final[k];
                    // The staged pack becomes this board's saved pack for the slot, where ApplyFat
                    // looks for it later.
                    File.Copy(staged[k], Homebrew.PackPath(localKey, k), true);
                    local.slots[k] = SlotRecord(e);
                }
                foreach (int k in pictures)
                    if (!upload.Contains(k)) local.slots[k] = SlotRecord(final[k]);
                foreach (int k in renamed)
                    local.slots[k] = SlotRecord(final[k]);
                foreach (int k in cleared)
                {
                    // A cleared slot gets an empty record and loses its saved pack.
                    local.slots[k] = new Homebrew.LocalSlot();
                    if (File.Exists(Homebrew.PackPath(localKey, k))) File.Delete(Homebrew.PackPath(localKey, k));
                }
                Homebrew.SaveLocal(localKey, local);
            });

        // Reading the FAT back rebuilds the list from the cart, so no changes remain pending.
        Add(Kind.BiosBinary, "get-fat",
            delegate
            {
                configManager.GetComponent<ConfigManager>().SetFat(bios.GetBiosResponseData());
                ApplyFat();
            });

        StartSteps("Syncing homebrew\n(keep app open)",
            () =>
            {
                // On failure no success message is shown; EndSteps has already shown the failure
                // text.
                if (failure == null) { ShowInfo("Homebrew list has been synced!"); return; }

                // The cart may now differ from what was sent, so the page has
                // to read the board again before it is trusted.
                boardRead = false;
                fatStale = true;
            });
    }

    static Homebrew.LocalSlot SlotRecord(Entry e)
    {
        // Flattens a row into its saved form: the block as base64, and a missing block or image as
        // an empty string.
        return new Homebrew.LocalSlot
        {
            title = e.title, baseId = e.baseId, blocks = e.blocks,
            grx = e.grx != null ? Convert.ToBase64String(e.grx) : string.Empty,
            image = e.image ?? string.Empty,
            fit = e.options.fit, sharp = e.options.sharp, dither = e.options.dither,
            panX = e.options.panX, panY = e.options.panY
        };
    }
}
