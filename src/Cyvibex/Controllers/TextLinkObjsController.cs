namespace Cyvibex.Controllers
{
    /// <summary>
    /// Text links: a word written in braces in a task text, "{word}", is shown as a link that
    /// opens the object it names. The braces are replaced by the link tags.
    /// </summary>
    public static class TextLinkObjsController
    {
        const string linkOpenTag = "<link>";
        const string linkCloseTag = "</link>";

        /// <summary>The characters the two link tags add in place of the braces.</summary>
        public static readonly int linkTagLength = linkOpenTag.Length + linkCloseTag.Length;
    }
}
