namespace Cyvibex.Utils
{
    /// <summary>Settings of the stories viewer that shows a student's lesson stories.</summary>
    public static class StoriesViewer
    {
        /// <summary>Whether the lesson's PB/BT info line is appended to a story's title; the users scene turns it off.</summary>
        public static bool appendPBtInfo = true;
    }
}
