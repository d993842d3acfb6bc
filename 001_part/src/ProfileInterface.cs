using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The profile page. Game sync is offered only while a board is connected.
/// </summary>
public class ProfileInterface : MonoBehaviour
{
    public GameObject biosManager;
    public GameObject syncButton;

    // Public: BKManager also calls it at startup.
    public void OnEnable()
    {
        syncButton.GetComponent<Button>().interactable = biosManager.GetComponent<BiosManager>().IsConnected();
    }
}
