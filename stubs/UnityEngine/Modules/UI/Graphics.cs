// Stand-in for Unity's UnityEngine.UI graphics (no UI renderer here): Graphic, Image, Text and the
// Shadow/Outline effects are plain components that keep what is set.
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        float fill = 1f;

        public Sprite sprite { get; set; }
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
    }

    public class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public bool alignByGeometry { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }

        // No font metrics here: the size is estimated with every character half an em wide and lines
        // 1.15 em apart (about Arial's proportions).
        const float CharEm = 0.5f, LineEm = 1.15f;

        static string[] Lines(string s) => (s ?? "").Replace("\r\n", "\n").Split('\n');

        /// <summary>Estimated width of the longest line, unwrapped.</summary>
        public float preferredWidth
        {
            get
            {
                int longest = 0;
                foreach (var l in Lines(text)) longest = Mathf.Max(longest, l.Length);
                return longest * fontSize * CharEm;
            }
        }

        /// <summary>Estimated height of the text, wrapped to the rect's width when wrapping is on.</summary>
        public float preferredHeight
        {
            get
            {
                float width = rectTransform != null ? rectTransform.rect.width : 0f;
                float charW = fontSize * CharEm;
                int lines = 0;
                foreach (var l in Lines(text))
                {
                    int n = 1;
                    if (horizontalOverflow == HorizontalWrapMode.Wrap && width > 0f && charW > 0f)
                        n = Mathf.Max(1, Mathf.CeilToInt(l.Length * charW / width));
                    lines += n;
                }
                return lines * fontSize * LineEm * lineSpacing;
            }
        }
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }
}
