/*
 * Loads saved user settings from PlayerPrefs in Awake into fields and UI controls, and exposes
 * setters that mostly write back to PlayerPrefs at once; excludes change only in memory until
 * SaveExcludes. List settings are stored as one string with '|' between entries. The connection
 * choice goes through comOrder, which maps dropdown positions to connection codes, and each change
 * is passed to BKManager through GetComMethod. Every frame Update enables or dims the listed
 * buttons and view, depending on the download panel Animator's isHidden flag.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ConfigManager : MonoBehaviour
{
    public GameObject bkManager;
    public GameObject debugConsole;
    public GameObject versionText;
    public GameObject downloadPanel;
    public GameObject view;
    public GameObject[] elements;

    public bool sound;
    public bool isProfileAlias;
    public bool isValidBitKit;
    public string nickname;
    public string cex;

    public GameObject soundSetting;
    public GameObject debugSetting;
    public GameObject comSetting;
    public GameObject screenSetting;
    public Color empColor = new Color32(255, 235, 4, 255);
    public Color aliasColor = new Color32(255, 210, 4, 255);
    public Color textColor = new Color32(243, 240, 240, 255);
    public Color redColor = new Color32(160, 0, 0, 255);

    public bool Paired { get; set; }

    /// <summary>
    /// Both lists are filled in Awake from '|'-separated strings; bitkit names are held with '-'
    /// removed.
    /// </summary>
    private List<string> excludes = new List<string>(), bitkits = new List<string>();
    /// <summary>
    /// Filled by SetFat with one decimal string per received byte.
    /// </summary>
    private string[] fatIDS = new string[255];
    string profileName;

    /// <summary>
    /// Connection code, an index into comNames: 0 Bluetooth, 1 USB, 2 WiFi (fast), 3 WiFi
    /// (default).
    /// </summary>
    private int com;

    static readonly string[] comNames = new string[] { "Bluetooth", "USB", "WiFi (fast)", "WiFi (default)" };
    /// <summary>
    /// Holds connection codes in dropdown order, so dropdown index i selects code comOrder[i];
    /// after Awake it is {3, 2, 1}, making index 0 WiFi (default).
    /// </summary>
    private List<int> comOrder = new List<int>() { 0, 3, 2, 1 };

    public void Awake()
    {
        versionText.GetComponent<TMP_Text>().text = "BitKit2 Manager v10";

        //load the excludes
        string pref = PlayerPrefs.GetString("Excludes", string.Empty);
        // Empty pieces are skipped, so a leading, trailing or doubled '|' adds no empty entry.
        if (!pref.Equals(string.Empty))
        {
            foreach (string e in pref.Split('|'))
            {
                if (e.Length > 0)
                    excludes.Add(e);
            }
        }

        //load the bitkits names
        string pkits = PlayerPrefs.GetString("Bitkits", string.Empty);
        if (!pkits.Equals(string.Empty))
        {
            foreach (string kit in pkits.Split('|'))
            {
                if (kit.Length > 0)
                    bitkits.Add(kit.Replace("-", string.Empty));
            }
        }

        //load the profile name
        profileName = PlayerPrefs.GetString("ProfileName", string.Empty);

        //load the isProfileAlias
        isProfileAlias = (PlayerPrefs.GetInt("ProfileAlias", 0) == 1);

        //load the nickname
        nickname = PlayerPrefs.GetString("Nickname", string.Empty);

        //load the CEX
        cex = PlayerPrefs.GetString("CEX", string.Empty);

        //load the sound
        sound = (PlayerPrefs.GetInt("Sound", 1) == 1);
        soundSetting.GetComponent<Toggle>().isOn = sound;
        if (!sound)
            AudioListener.volume = 0;
        else
            AudioListener.volume = 1;

        //load the debug
        debugSetting.GetComponent<Toggle>().isOn = false;  //debug off by default

        //load the connection type
        comOrder.Remove(0);                    //initially disable Bluetooth
        InitConnection(3);                     //default WiFi

        //load the display size
        screenSetting.gameObject.SetActive(false);   //display size disabled for now
    }

    public void Update()
    {
        if (downloadPanel.GetComponent<Animator>().GetBool("isHidden"))
            EnableElements();
        else
            DisableElements();
    }

    /** Profile Name **/

    public string GetProfileName()
    {
        // Fallback order is saved profile name, then nickname, then first bitkit, then empty; any
        // fallback also sets isProfileAlias to false.
        if (!profileName.Equals(string.Empty))
            return profileName;
        isProfileAlias = false;
        if (!nickname.Equals(string.Empty))
            return nickname;
        if (bitkits.Count > 0)
            return bitkits[0];
        return string.Empty;
    }

    public void SetProfileName(string val, bool b)
    {
        profileName = val;
        isProfileAlias = b;
        PlayerPrefs.SetString("ProfileName", val);
        PlayerPrefs.SetInt("ProfileAlias", b ? 1 : 0);
    }

    /** SOUND **/

    public void SetSound(bool val)
    {
        // Muting sets the global AudioListener volume, so it silences all audio, not only this
        // panel.
        sound = val;
        PlayerPrefs.SetInt("Sound", val ? 1 : 0);
        if (!val)
            AudioListener.volume = 0;
        else
            AudioListener.volume = 1;
    }

    /** COMMUNICATION **/

    private void InitConnection(int defaultCom)
    {
        TMP_Dropdown drop = comSetting.GetComponent<TMP_Dropdown>();
        drop.ClearOptions();
        // Options are added in comOrder order, which is what lets SetConnection turn a dropdown
        // index back into a code.
        drop.AddOptions(comOrder.ConvertAll(c => comNames[c]));

        com = PlayerPrefs.GetInt("Com", defaultCom);
        // A saved code that is no longer offered, such as 0, is replaced by the default.
        if (!comOrder.Contains(com))
            com = defaultCom;
        // The selection is set without notification so building the dropdown does not fire its
        // change event.
        drop.SetValueWithoutNotify(comOrder.IndexOf(com));

        bkManager.GetComponent<BKManager>().SetComMethod(GetComMethod());
    }

    public void SetConnection(int val)
    {
        // val is a dropdown index, not a code: index 1 with comOrder {3, 2, 1} stores code 2.
        com = comOrder[val];
        PlayerPrefs.SetInt("Com", com);
        bkManager.GetComponent<BKManager>().SetComMethod(GetComMethod());
    }

    public int GetComMethod()
    {
        // Both WiFi choices report method 2: code 3 gives 2, while 0, 1 and 2 pass through
        // unchanged.
        return com == 3 ? 2 : com;
    }

    public byte GetComSpeed()
    {
        // Depends on the code, not the dropdown position: code 1 or 2 gives 3, code 0 or 3 gives
        // 2, and anything else gives 1.
        switch(com)
        {
            case 0: return 2;
            case 1: return 3;
            case 2: return 3;
            case 3: return 2;
            default: return 1;
        }
    }

    /** NICKNAME and CEX **/

    public void SetNickname(string val)
    {
        // A non-empty nickname is also recorded as a bitkit, with '-' removed.
        nickname = val;
        PlayerPrefs.SetString("Nickname", val);
        if (!val.Equals(string.Empty))
            AddBitkit(val);
    }

    public void SetCEX(string val)
    {
        cex = val;
        PlayerPrefs.SetString("CEX", val);
    }

    /** DEBUG CONSOLE WINDOW **/

    public void EnableDebug(bool b)
    {
        debugConsole.SetActive(b);
    }

    /** SCREEN SIZE **/

    public void ChangeDisplayWidth(float val)
    {
        GameObject.Find("Canvas").gameObject.GetComponent<CanvasScaler>().matchWidthOrHeight = val;
        PlayerPrefs.SetFloat("ScreenSize", val);
    }

    /** Ranking **/

    public void SetRank(string name, bool b, int val)
    {
        // The key joins the name and the bool text, so SetRank("x", true, 3) stores 3 under
        // "x:True"; GetRank returns 1 when nothing is stored.
        PlayerPrefs.SetInt(name + ":" + b.ToString(), val);
    }

    public int GetRank(string name, bool b)
    {
        return PlayerPrefs.GetInt(name + ":" + b.ToString(), 1);
    }

    /** BITKITS **/

    public List<string> GetBitkits()
    {
        return bitkits;
    }

    public void AddBitkit(string val)
    {
        val = val.Replace("-", string.Empty); // kit names are kept without '-', as loaded
        if (!bitkits.Contains(val))
        {
            bitkits.Add(val);
            SavePrefArray("Bitkits", bitkits);
        }
    }

    /** HOOF4 **/

    //HOME4 Initials

    public string GetInitials()
    {
        return PlayerPrefs.GetString("Initials", string.Empty);
    }

    public void SetInitials(string s)
    {
        PlayerPrefs.SetString("Initials", s);
    }

    public int GetFilterVerb()
    {
        return PlayerPrefs.GetInt("FilterVerb", 1);
    }

    public void SetFilterVerb(int val)
    {
        PlayerPrefs.SetInt("FilterVerb", val);
    }

    public bool GetMedal(string name)
    {
        // The key includes the current profile name, so medals are kept per profile and change
        // when the profile changes.
        if (PlayerPrefs.GetInt("Medal:" + GetProfileName() + ":" + name, 0) == 1)
            return true;
        else
            return false;
    }

    public void SetMedal(string name)
    {
        PlayerPrefs.SetInt("Medal:" + GetProfileName() + ":" + name, 1);
    }

    /** FAT CONFIG **/

    public string[] GetFat()
    {
        return fatIDS;
    }

    public void SetFat(byte[] data)
    {
        // Copies 255 bytes starting at offset 2, so data must hold at least 257 bytes; data[2] = 7
        // makes fatIDS[0] "7".
        int index = 2;
        for(int i = 0; i < fatIDS.Length; i++)
        {
            fatIDS[i] = data[index].ToString();
            index++;
        }
    }

    /** EXCLUDES **/

    public List<string> GetExcludes()
    {
        return excludes;
    }

    public bool IsExcluded(string key)
    {
        if (excludes.Contains(key))
            return true;
        return false;
    }

    public void ToggleExclude(string key, bool b)
    {
        // Adding does not check for an existing entry, and Remove drops only the first match;
        // nothing is saved until SaveExcludes.
        if (!b)
            excludes.Remove(key);
        else
            excludes.Add(key);
    }

    public void ToggleExcludes(List<string> keys, bool b)
    {
        foreach (string k in keys)
        {
            if (!b)
                excludes.Remove(k);
            else
                excludes.Add(k);
        }
    }

    public void SaveExcludes()
    {
        SavePrefArray("Excludes", excludes);
    }

    private void SavePrefArray(string key, List<string> vals)
    {
        // Empty strings are skipped and the trailing '|' trimmed, so {"a", "", "b"} is saved as
        // "a|b".
        string data = string.Empty;
        foreach (string v in vals)
        {
            if (v.Length != 0)
                data += v + "|";
        }
        PlayerPrefs.SetString(key, data.TrimEnd('|'));
    }

    /** PAINT SETTINGS **/

    private void DisableElements()
    {
        //disable the Download visuals
        foreach (GameObject go in elements)
        {
            // Every object in elements needs a Button component.
            go.GetComponent<Button>().interactable = false;
        }

        // The view stays visible but faded to 10 % opacity while the download panel is shown.
        view.GetComponent<CanvasGroup>().alpha = 0.1f;
    }

    private void EnableElements()
    {
        //enable the Download visuals
        foreach (GameObject go in elements)
        {
            go.GetComponent<Button>().interactable = true;
        }

        view.GetComponent<CanvasGroup>().alpha = 1f;
    }
}
