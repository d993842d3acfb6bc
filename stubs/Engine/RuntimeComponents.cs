// Stand-in for Unity's Animator (bool parameters by name), CanvasGroup, Canvas, AudioSource, AudioListener and
// ParticleSystem: data holders that keep what is set; nothing is drawn, animated or played.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Bool parameters read back as set; a name never set reads false.</summary>
    public partial class Animator : Behaviour
    {
        internal List<string> m_True = new List<string>();

        public void SetBool(string name, bool value)
        {
            m_True.Remove(name);
            if (value) m_True.Add(name);
        }

        public bool GetBool(string name) { return m_True.Contains(name); }
    }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public partial class Canvas : Behaviour
    {
        public static void ForceUpdateCanvases() { }
    }

    public partial class AudioSource : Behaviour
    {
        public void Play() { }
    }

    public static partial class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }

    public partial class ParticleSystem : Component
    {
        public void Play(bool withChildren) { }
        public void Stop(bool withChildren) { }
        public void Clear(bool withChildren) { }
    }
}
