// Stand-in for TextMeshPro: a text component that keeps its text, size, colour and layout
// settings; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Top = 258, Center = 514, Left = 513, Right = 516 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Truncate = 3 }

    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36;
        public Color color { get; set; } = Color.white;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class TextMeshPro : TMP_Text { }
}
