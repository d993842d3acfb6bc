/*
 * Provides drag and drop for list items in an alias settings panel. Starting a drag clones the
 * item as a faded copy under the first Canvas found; the copy follows the pointer and is destroyed
 * when the drag ends. On drop, the target's own name or its parent's name decides which AliasPanel
 * method handles the dragged object.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class DragDrop : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
{
    public GameObject settingsPanel;

    public bool dragable = true;
    private GameObject icon;

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (!dragable) return;

        icon = Instantiate(gameObject);

        Canvas canvas = FindObjectOfType<Canvas>();
        icon.transform.SetParent(canvas.transform, false);
        icon.transform.position = transform.position;
        // The copy must not block raycasts, or it would sit under the pointer and the real target
        // would never get OnDrop.
        icon.GetComponent<CanvasGroup>().blocksRaycasts = false;
        icon.GetComponent<CanvasGroup>().alpha = 0.45f;
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (icon != null)
            icon.GetComponent<Transform>().position = new Vector2(eventData.position.x + 230f, eventData.position.y);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (icon != null)
            Destroy(icon);
    }

    public void OnDrop(PointerEventData eventData)
    {
        // Drops whose dragged object is named "Scrollbar" are ignored.
        if (!dragable || eventData.pointerDrag.name.Equals("Scrollbar")) return;

        GameObject go = eventData.pointerDrag;
        // A dragged item that is locked is not dropped anywhere.
        DragDrop source = go.GetComponent<DragDrop>();
        if (source != null && !source.dragable) return;
        // The checks run in order, so an AliasPrefab target inside BitkitList takes the second
        // branch, and the BitkitList branch removes the alias named by the dragged item's text.
        if (transform.parent.gameObject.name.Equals("AliasList"))
        {
            settingsPanel.GetComponent<AliasPanel>().AddAlias(go);
        }
        else if (gameObject.name.Contains("AliasPrefab"))
        {
            string name = go.GetComponentInChildren<TMP_Text>().text;
            settingsPanel.GetComponent<AliasPanel>().AddAlias(name, gameObject);
        }
        else if (transform.parent.gameObject.name.Equals("BitkitList") && !go.gameObject.name.Contains("AliasPrefab"))
        {
            string name = go.GetComponentInChildren<TMP_Text>().text;
            settingsPanel.GetComponent<AliasPanel>().RemoveAlias(name);
        }
    }
}
