// Stand-in for UnityEngine.UI: the widgets as data holders that keep what is set. Nothing is drawn; Toggle raises
// onValueChanged when its value changes, and a click (from the player's typed actions) fires Button.onClick.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public partial class Graphic : Behaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public partial class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
    }

    public partial class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public partial class Text : Graphic
    {
        public virtual string text { get; set; } = "";
    }

    /// <summary>Base of the clickable widgets; its image is the Image on the same object.</summary>
    public partial class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
        public Image image { get { return GetComponent<Image>(); } }
    }

    public partial class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public partial class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        public ToggleEvent onValueChanged = new ToggleEvent();
        [SerializeField] bool m_IsOn;

        /// <summary>Setting a new value raises onValueChanged.</summary>
        public bool isOn
        {
            get { return m_IsOn; }
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) { m_IsOn = value; }
    }

    public partial class Slider : Selectable
    {
        public float value { get; set; }
    }

    public partial class ScrollRect : Behaviour
    {
        public float verticalNormalizedPosition { get; set; }
    }

    public partial class CanvasScaler : Behaviour
    {
        public float matchWidthOrHeight { get; set; }
    }
}
