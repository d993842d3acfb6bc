// Stand-in for the Leguar.SegmentDisplay plug-in: a display of characters kept as set (nothing is drawn).
using System.Collections.Generic;
using UnityEngine;

namespace Leguar.SegmentDisplay
{
    public partial class SegmentDisplay : MonoBehaviour
    {
        public class Digit
        {
            readonly SegmentDisplay m_Display;
            readonly int m_Index;

            internal Digit(SegmentDisplay display, int index) { m_Display = display; m_Index = index; }

            public void SetChar(char c)
            {
                List<char> chars = m_Display.m_Chars;
                while (chars.Count <= m_Index) chars.Add(' ');
                chars[m_Index] = c;
            }
        }

        List<char> m_Chars = new List<char>();

        public Digit this[int index] { get { return new Digit(this, index); } }

        public void SetText(string text) { m_Chars = new List<char>(text); }

        /// <summary>What the display shows.</summary>
        internal string shown { get { return new string(m_Chars.ToArray()); } }
    }
}
