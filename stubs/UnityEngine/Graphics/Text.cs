// Stand-in for Unity's UnityEngine.TextMesh, Font and the text layout enums (no text renderer here):
// plain objects that keep what is set.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Font : Object
    {
        public Font() { name = ""; }
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
    }
}
