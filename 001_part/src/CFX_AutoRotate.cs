/*
 * Spins this object every frame by a per-second rotation, in the chosen coordinate space.
 */
using UnityEngine;

public class CFX_AutoRotate : MonoBehaviour
{
    public Vector3 rotation;
    public Space space = Space.Self;

    private void Update()
    {
        transform.Rotate(rotation * Time.deltaTime, space);
    }
}
