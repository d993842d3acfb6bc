// Stand-in for TextMesh Pro (namespace TMPro): text, input field and dropdown as data holders that keep what is set.
// Nothing is laid out, so textBounds stays empty. The dropdown raises onValueChanged when its value is set to a new
// one; an input field runs onValidateInput on each character typed (from the player's typed actions).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_Text : Graphic
    {
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public float alpha { get { return color.a; } set { Color c = color; c.a = value; color = c; } }
        public Bounds textBounds { get { return default(Bounds); } }

        public void ForceMeshUpdate(bool ignoreActiveState) { }
    }

    public partial class TMP_InputField : Selectable
    {
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        public OnValidateInput onValidateInput;
        public string text { get; set; } = "";

        /// <summary>The user selects the field's text and types over it: each character goes through onValidateInput.</summary>
        internal void Type(string typed)
        {
            string s = "";
            foreach (char ch in typed)
            {
                char c = onValidateInput != null ? onValidateInput(s, s.Length, ch) : ch;
                if (c != '\0') s += c;
            }
            text = s;
        }
    }

    public partial class TMP_Dropdown : Selectable
    {
        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        [SerializeField] List<string> m_Options = new List<string>();
        [SerializeField] int m_Value;

        /// <summary>Setting a new value raises onValueChanged.</summary>
        public int value
        {
            get { return m_Value; }
            set
            {
                if (m_Value == value) return;
                m_Value = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetValueWithoutNotify(int input) { m_Value = input; }
        public void ClearOptions() { m_Options.Clear(); m_Value = 0; }
        public void AddOptions(List<string> options) { m_Options.AddRange(options); }

        /// <summary>The caption the dropdown shows.</summary>
        internal string captionText { get { return m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value] : ""; } }
    }
}
