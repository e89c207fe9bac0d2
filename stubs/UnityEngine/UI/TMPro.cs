// Stand-in for the Unity engine: TextMeshPro text (TMP_Text, TextMeshProUGUI, TextMeshPro). The text and
// its settings are held; nothing is drawn, and the preferred size is estimated from the text length and font size.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public abstract class TMP_Text : Graphic
    {
        /// <summary>Estimates: a glyph is about half the font size wide, a line 1.2 font sizes high.</summary>
        const float CharWidth = 0.5f, BoldCharWidth = 0.55f, LineHeight = 1.2f;
        static readonly Regex Tags = new Regex(@"<[/#a-zA-Z][^<>]*>");

        [SerializeField] protected string m_text = "";
        [SerializeField] float m_fontSize = 36f;
        [SerializeField] FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] Vector4 m_margin;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public FontStyles fontStyle { get => m_fontStyle; set => m_fontStyle = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => m_TextWrappingMode = value; }
        public bool enableWordWrapping
        {
            get => m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => m_TextWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
        /// <summary>Left, top, right, bottom.</summary>
        public Vector4 margin { get => m_margin; set => m_margin = value; }

        public float preferredWidth => GetPreferredValues(0f, 0f).x;
        public float preferredHeight
        {
            get
            {
                var rt = rectTransform;
                return GetPreferredValues(rt != null ? rt.rect.width : 0f, 0f).y;
            }
        }

        /// <summary>The size the text needs when wrapped to `width` (no wrapping when width is 0 or wrapping is off), margins included.</summary>
        public Vector2 GetPreferredValues(float width, float height)
        {
            float charW = m_fontSize * ((m_fontStyle & FontStyles.Bold) != 0 ? BoldCharWidth : CharWidth);
            float lineH = m_fontSize * LineHeight;
            float hMargins = m_margin.x + m_margin.z, vMargins = m_margin.y + m_margin.w;
            float wrapAt = enableWordWrapping && width > 0f ? Mathf.Max(charW, width - hMargins) : float.PositiveInfinity;
            // TMP parses the two characters \n in the text as a line break.
            string plain = Tags.Replace(m_text ?? "", "").Replace("\\n", "\n");
            if (plain.Length == 0) return new Vector2(hMargins, vMargins);
            int lines = 0;
            float widest = 0f;
            foreach (var line in plain.Split('\n'))
            {
                float w = 0f;
                lines++;
                foreach (var word in line.Split(' '))
                {
                    float ww = word.Length * charW;
                    float add = w > 0f ? charW + ww : ww;
                    if (w > 0f && w + add > wrapAt)
                    {
                        widest = Mathf.Max(widest, w);
                        lines++;
                        w = ww;
                    }
                    else w += add;
                    while (w > wrapAt) { widest = Mathf.Max(widest, wrapAt); lines++; w -= wrapAt; }
                }
                widest = Mathf.Max(widest, w);
            }
            return new Vector2(widest + hMargins, lines * lineH + vMargins);
        }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

        internal override string DescribeInternal()
        {
            string t = (m_text ?? "").Replace("\r", "").Replace("\n", "\\n");
            if (t.Length > 200) t = t.Substring(0, 200) + "...";
            return "\"" + t + "\"" + (enabled ? "" : " (disabled)");
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>Text placed in the 3D world (not a UI element: UI raycasts skip it).</summary>
    public class TextMeshPro : TMP_Text { }
}
