// Stand-in for TextMesh Pro (TMPro), which no registry here serves: a text component and its font asset, with
// the members the overlay sets and reads. Nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Center
    }

    public enum TextWrappingModes
    {
        NoWrap
    }

    public enum TextOverflowModes
    {
        Overflow
    }

    public class TMP_FontAsset : Object
    {
    }

    public class TextMeshProUGUI : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; }
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
    }
}
