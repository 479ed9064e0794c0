/*
 * Represents one chat message: a read-only id set by the constructor, public text, timing and
 * reply fields, a message type, and a set of combinable flags.
 */
using UnityEngine;

public class DBMessage {

    public enum MessageType
    {
        Text = 0,
        Sticker = 1,
        Media = 2,
        TaskMedia = 3
    }

    private MessageFlag _flags;
    public MessageFlag Flags { get { return _flags; } set {  _flags = value; } }
    /// <summary>
    /// Each flag sits 4 bits from the next, so flags combine with bitwise OR. For example, Correct
    /// with ContainsReply is 16 + 4096 = 4112, and a mask test or HasFlag picks out a single flag.
    /// </summary>
    [System.Flags]
    public enum MessageFlag
    {
        None = 0,
        TaskUtil = 1,
        Correct = 1 << 4,
        Incorrect = 1 << 8,
        ContainsReply = 1 << 12,
        HasReplied = 1 << 16,
        MainTitle = 1 << 20,
        Question = 1 << 24
    }

    private string id;
    public string Id { get { return this.id; } }

    public string text = string.Empty;
    public long created_at = 0;
    public long updated_at = 0;
    public string from = string.Empty;
    public string path_to_media = string.Empty;
    public string reply_user = string.Empty;
    public string reply_on = string.Empty;
    public string reply_quote = string.Empty;
    public bool is_viewed = false;
    public int edited = 0;
    public MessageType type = MessageType.Text;
    public int task_id = 0;
    public int reply_task_id = 0;

    public DBMessage(string messageId)
    {
        id = messageId;
    }
}
