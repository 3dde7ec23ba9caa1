// Stand-in for the engine's text package (TMPro): text components keep the values set on them and draw nothing; sizes come from a fixed per-character estimate; see README.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028
    }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_FontAsset : ScriptableObject { }
    public class TMP_SpriteAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public FontStyles fontStyle { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TMP_SpriteAsset spriteAsset { get; set; }

        /// <summary>Width and height the text would take at fontSize, estimated per character (0.55 em, space 0.25 em,
        /// a rich-text sprite 1 em, other tags nothing), lines 1.2 em; wraps at width when wrapping is on.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float em = fontSize, line = 0f, widest = 0f;
            int lines = 1;
            bool wrap = textWrappingMode == TextWrappingModes.Normal;
            text ??= "";
            for (int index = 0; index < text.Length; index++)
            {
                char c = text[index];
                float advance;
                if (c == '<' && text.IndexOf('>', index) is int close && close > index)
                {
                    advance = text.Substring(index + 1, close - index - 1).StartsWith("sprite", StringComparison.OrdinalIgnoreCase) ? em : 0f;
                    index = close;
                }
                else if (c == '\n') { widest = Math.Max(widest, line); line = 0f; lines++; continue; }
                else advance = c == ' ' ? 0.25f * em : 0.55f * em;
                if (wrap && line > 0f && line + advance > width) { widest = Math.Max(widest, line); line = 0f; lines++; }
                line += advance;
            }
            return new Vector2(Math.Max(widest, line), lines * 1.2f * em);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
