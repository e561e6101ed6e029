// Stand-in for TextMeshPro's text components, font asset and style enums: values only, no text rendering.
using UnityEngine;

namespace TMPro
{
    public enum FontStyles
    {
        Normal,
        Bold,
        Italic,
        Underline,
        LowerCase,
        UpperCase,
        SmallCaps,
        Strikethrough
    }

    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        Right,
        BottomLeft,
        Bottom,
        BottomRight
    }

    public class TMP_FontAsset : Object
    {
    }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        /// <summary>
        /// Setting text here only stores the string, unlike TextMeshPro, where setting it also
        /// marks the text for a mesh rebuild.
        /// </summary>
        public string text;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize;
        public FontStyles fontStyle;
        public bool enableAutoSizing;
        public float fontSizeMin;
        public float fontSizeMax;
        public TextAlignmentOptions alignment;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
