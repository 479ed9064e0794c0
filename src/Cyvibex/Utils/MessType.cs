namespace Cyvibex.Utils
{
    /// <summary>
    /// Kinds of message for DialogM.Show; each value is the name of the dialog's icon sprite, as the
    /// string type argument there ("info", "warning", "alert").
    /// </summary>
    public static class MessType
    {
        public const string info = "info";
    }
}
