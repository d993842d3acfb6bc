/*
 * Runs a debug panel with three exclusive jobs: a memory capture (doDebug), a trace (doTrace) and
 * a memory map fetched through BiosManager (doMap). While any flag is set, Update disables all the
 * buttons. For the map, MapDebug sends a "map" request, the WaitMap coroutine waits until the
 * request finishes, and UpdateMap parses the text reply into RAM and ROM byte lists and rebuilds
 * the panel rows. UpdateDebug and UpdatePC instead take binary packets whose payload starts at
 * offset 2.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DebugManager : MonoBehaviour
{
    public GameObject debugButton;
    public GameObject debugPanel;
    public GameObject debugList;
    public GameObject traceButton;
    public TMP_InputField traceAddrInput;
    public TMP_Text pcText;

    public bool doDebug, doTrace, doMap;
    /// <summary>
    /// -1 means no start address was entered.
    /// </summary>
    public int traceStartPC = -1;
    private GameObject mapButton;
    private TMP_Text mapText;
    List<GameObject> debugItems = new List<GameObject>();
    private BiosManager bios;

    void Start()
    {
        // The map button and its status text are looked up as siblings of traceButton; if either
        // is missing, that part is skipped.
        Transform mapT = traceButton != null ? traceButton.transform.parent.Find("MapButton") : null;
        if (mapT != null)
        {
            mapButton = mapT.gameObject;
            mapButton.GetComponent<Button>().onClick.AddListener(MapDebug);
        }
        Transform mapTxt = traceButton != null ? traceButton.transform.parent.Find("MapStatusText") : null;
        if (mapTxt != null)
            mapText = mapTxt.GetComponent<TMP_Text>();
        GameObject biosObj = GameObject.Find("BiosManager");
        if (biosObj != null)
            bios = biosObj.GetComponent<BiosManager>();
    }

    void Update()
    {
        bool idle = !doDebug && !doTrace && !doMap;
        debugButton.GetComponent<Button>().interactable = idle;
        if (traceButton != null) traceButton.GetComponent<Button>().interactable = idle;
        if (mapButton != null)
            mapButton.GetComponent<Button>().interactable = idle && bios != null && bios.IsConnected();
    }

    public void MapDebug()
    {
        if (doDebug || doTrace || doMap || bios == null || !bios.IsConnected()) return;
        bios.DoBiosRequest("map", false);

        // isBiosRequest is read right after the call; false means no request was started, so no
        // wait begins.
        if (!bios.isBiosRequest)  //request failed
            return;

        doMap = true;
        if (mapText != null) mapText.text = string.Empty;
        StartCoroutine(WaitMap());
    }

    IEnumerator WaitMap()
    {
        // Checks once per frame until the BiosManager request finishes.
        while (bios.isBiosRequest)
            yield return null;

        string reply = bios.GetBiosResponse();

        UpdateMap(reply);
        doMap = false;
    }

    private void UpdateMap(string reply)
    {
        var ram = new List<string>();
        var rom = new List<string>();
        string used = string.Empty;

        foreach (string line in reply.Split('\n'))
        {
            string l = line.Trim('\r', ' ');
            if (l.Contains("used,"))
                used = l;

            // Lines that start with three hex digits and a colon lose that header and count as
            // ROM; other lines count as RAM.
            bool rowHeader = Regex.IsMatch(l, "^[0-9A-Fa-f]{3}:");
            if (rowHeader)
                l = l.Substring(4);

            var bytes = l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (bytes.Length == 0) continue;
            // A line is kept only if every token is ".." or two hex digits, so "200: 4C 00 .."
            // adds "4C", "00" and ".." to ROM, while a line with words adds nothing.
            if (Array.TrueForAll(bytes, t => t == ".." || Regex.IsMatch(t, "^[0-9A-Fa-f]{2}$")))
                (rowHeader ? rom : ram).AddRange(bytes);
        }

        // clear previous debug panel rows
        foreach (var go in debugItems)
            Destroy(go);
        debugItems.Clear();

        AddMapRows(ram, 0);
        if (rom.Count > 0)
        {
            AddDebugRow("", "", 0);   //blank line to separate rom and ram
            // ROM row labels start at 0x200.
            AddMapRows(rom, 0x200);
        }
        if (mapText != null)
            mapText.text = used;
    }

    // first: byte offset of ids[0] within its half — 0 for RAM, 0x200 for ROM
    private void AddMapRows(List<string> ids, int first)
    {
        // Rows hold 16 entries, labelled with the hex offset of their first one; 40 ROM entries
        // give rows 200, 210 and 220, the last with 8.
        for (int i = 0; i < ids.Count; i += 16)
            AddDebugRow((first + i).ToString("X3"), string.Join(" ", ids.GetRange(i, Math.Min(16, ids.Count - i))), 17);
    }

    private void AddDebugRow(string label, string text, int labelSize)
    {
        GameObject content = debugList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
        // Each row is a copy of a scene object named DebugPrefab; its first TMP_Text gets the
        // label and its second the text.
        GameObject newItem = Instantiate(GameObject.Find("DebugPrefab"));
        newItem.transform.SetParent(content.transform, false);

        TMP_Text[] grid = newItem.GetComponentsInChildren<TMP_Text>();
        grid[0].text = label;
        if (labelSize > 0) grid[0].fontSize = labelSize;  //don't change the size when there isn't a label
        grid[1].text = text;

        debugItems.Add(newItem);
    }

    public void CaptureDebug()
    {
        // A capture request is ignored while a trace is active.
        if (!doTrace)
            doDebug = true;
    }

    public void TraceDebug()
    {
        if (doDebug) return;
        traceStartPC = -1;
        if (traceAddrInput != null)
        {
            string s = traceAddrInput.text.Trim();
            // Accepts "$1A2F", "0x1a2f" or plain hex; empty input starts a trace with traceStartPC
            // left at -1.
            if (s.StartsWith("$")) s = s.Substring(1);
            else if (s.StartsWith("0x") || s.StartsWith("0X")) s = s.Substring(2);
            if (s.Length > 0)
            {
                int pcAddr;
                // More than four digits is rejected, keeping the address within 0 to 0xFFFF; on a
                // bad address doTrace is not set.
                if (s.Length > 4 || !int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out pcAddr))
                {
                    UpdateTraceStatus("Bad address: " + traceAddrInput.text);
                    return;
                }
                traceStartPC = pcAddr;
            }
        }
        doTrace = true;
    }

    public void UpdateTraceStatus(string msg)
    {
        if (pcText != null)
            pcText.text = msg;
        Debug.Log("Trace: " + msg);
    }

    public void UpdateDebug(byte[] data)
    {
        int index = 2;

        // clear previous debug panel
        GameObject content = debugList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
        foreach (var go in debugItems)
            Destroy(go);
        debugItems.Clear();

        string row = string.Empty;
        for (int i = 0; i < 256; i++)
        {
            // Renders 256 bytes from offset 2, so data needs at least 258 bytes.
            row += data[i + index].ToString("X2") + " ";
            if ((i + 1) % 16 == 0)
            {
                // Offset of the row's first byte: at i = 255 this is 240, shown as "F0".
                int foo = (i + 1) - 16;
                GameObject newItem = Instantiate(GameObject.Find("DebugPrefab"));
                newItem.transform.SetParent(content.transform, false);
                (newItem.GetComponentsInChildren<TMP_Text>())[0].text = foo.ToString("X2");
                (newItem.GetComponentsInChildren<TMP_Text>())[1].text = row;
                debugItems.Add(newItem);

                row = string.Empty;
            }
        }
    }

    public void UpdatePC(byte[] data)
    {
        int index = 2;
        // Big-endian: data[2] = 0x12 and data[3] = 0x34 give PC 0x1234, shown as "PC $1234".
        int pc = (data[index] << 8) | data[index + 1];

        // With pcText present only the text changes and no row is added.
        if (pcText != null)
        {
            pcText.text = "PC $" + pc.ToString("X4");
            return;
        }

        GameObject content = debugList.transform.Find("Viewport").transform.Find("ItemsButtons").gameObject;
        GameObject newItem = Instantiate(GameObject.Find("DebugPrefab"));
        newItem.transform.SetParent(content.transform, false);
        (newItem.GetComponentsInChildren<TMP_Text>())[0].text = "PC";
        (newItem.GetComponentsInChildren<TMP_Text>())[1].text = "$" + pc.ToString("X4");
        debugItems.Add(newItem);
    }
}
