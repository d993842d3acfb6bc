using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// The kit aliases of the settings panel: kit names dragged from the kit list onto the alias list
/// (see DragDrop). Each alias is an item of aliasList showing the kit name.
/// </summary>
public class AliasPanel : MonoBehaviour
{
    public GameObject aliasList;
    public GameObject aliasPrefab;
    public GameObject configManager;
    public GameObject kitList;
    public GameObject kitPrefab;

    private List<GameObject> aliasItems = new List<GameObject>();

    /// <summary>
    /// Lists the saved kits (ConfigManager.GetBitkits), the names that can be dragged onto the aliases.
    /// </summary>
    void OnEnable()
    {
        foreach (string kit in configManager.GetComponent<ConfigManager>().GetBitkits())
        {
            GameObject item = Instantiate(kitPrefab);
            item.transform.SetParent(kitList.transform, false);
            item.GetComponentInChildren<TMP_Text>().text = kit;
        }
    }

    /// <summary>
    /// A kit dropped on the alias list becomes a new alias, unless it is one already.
    /// </summary>
    public void AddAlias(GameObject dragged)
    {
        string kitName = dragged.GetComponentInChildren<TMP_Text>().text;
        if (FindAlias(kitName) != null) return;
        GameObject item = Instantiate(aliasPrefab);
        item.transform.SetParent(aliasList.transform, false);
        aliasItems.Add(item);
        AddAlias(kitName, item);
    }

    /// <summary>
    /// A kit dropped on an alias item takes its place.
    /// </summary>
    public void AddAlias(string kitName, GameObject aliasItem)
    {
        aliasItem.GetComponentInChildren<TMP_Text>().text = kitName;
    }

    public void RemoveAlias(string kitName)
    {
        GameObject item = FindAlias(kitName);
        if (item == null) return;
        aliasItems.Remove(item);
        Destroy(item);
    }

    private GameObject FindAlias(string kitName)
    {
        foreach (GameObject item in aliasItems)
        {
            if (item.GetComponentInChildren<TMP_Text>().text == kitName) return item;
        }
        return null;
    }
}
