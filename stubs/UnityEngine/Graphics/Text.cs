// Stand-in for Unity's UnityEngine.TextMesh, Font and the text layout enums (no text renderer here):
// plain objects that keep what is set.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { }
    public enum FontStyle { Normal = 0, Bold = 1, BoldAndItalic = 3 }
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
