// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin) and Graphics (no renderer
// here, and OnGUI is never called): the calls draw nothing and no button is ever pressed.
namespace UnityEngine
{
    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
        }

        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public static class GUI
    {
        static GUISkin skinField;
        public static GUISkin skin { get => skinField ??= new GUISkin(); set => skinField = value; }
        public static Color color { get; set; } = Color.white;

        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
    }

    public static class GUILayout
    {
        public static void Space(float pixels) { }
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
        public static void BeginVertical() { }
        public static void EndVertical() { }
        /// <summary>
        /// Always false here, while Unity returns true in the frame in which the button is clicked.
        /// </summary>
        public static bool Button(string text, GUIStyle style) => false;
        public static void Label(string text, GUIStyle style) { }
        public static void Box(string text, GUIStyle style) { }
    }

    public static class Graphics
    {
        // Copies the pixels of one texture into another of the same size.
        public static void CopyTexture(Texture src, Texture dst)
        {
            // Only a pair of Texture2D is copied here and any other pair is left untouched, while
            // Unity also copies other kinds of texture, such as render textures.
            if (src is Texture2D s && dst is Texture2D d)
            {
                if (s.width != d.width || s.height != d.height)
                {
                    Debug.LogError("Graphics.CopyTexture called with mismatching texture sizes");
                    return;
                }
                d.SetPixels32(s.GetPixels32());
            }
        }
    }
}
