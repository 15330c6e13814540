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
        public TMP_FontAsset font { get; set; } = new();
        public RectTransform rectTransform => transform as RectTransform;
        // A text always stands on a RectTransform.
        internal override void Started() { if (transform is not RectTransform) gameObject.AddComponent<RectTransform>(); }
        // Measured as a fixed-width face: half the size a character, the size a line; rich-text
        // tags take no room.
        public Vector2 GetPreferredValues(string s)
        {
            var lines = System.Text.RegularExpressions.Regex.Replace(s ?? "", "<[^>]*>", "").Split('\n');
            int widest = 0;
            foreach (var l in lines) widest = System.Math.Max(widest, l.Length);
            return new Vector2(widest * fontSize * 0.5f, lines.Length * fontSize);
        }
    }

    public class TextMeshPro : TMP_Text { }
    public sealed class TMP_FontAsset { }
}
