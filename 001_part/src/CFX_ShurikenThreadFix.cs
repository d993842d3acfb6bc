/*
 * Restarts every child particle system when enabled: stops and clears them all, then plays them
 * again one frame later.
 */
using System.Collections;
using UnityEngine;

public class CFX_ShurikenThreadFix : MonoBehaviour
{
    private ParticleSystem[] systems;

    void OnEnable()
    {
        systems = GetComponentsInChildren<ParticleSystem>();
        foreach (var ps in systems)
        {
            ps.Stop(true);
            ps.Clear(true);
        }
        StartCoroutine("WaitFrame");
    }

    IEnumerator WaitFrame()
    {
        // Yielding null resumes on the next frame, so Play runs a frame after OnEnable.
        yield return null;
        foreach (var ps in systems)
        {
            ps.Play(true);
        }
    }
}
