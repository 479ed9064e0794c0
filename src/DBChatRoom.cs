/*
 * Holds one chat room record: a read-only id set by the constructor, plus public fields for owner,
 * title, members, room type, lesson and task position, and per-task last message values.
 */
using UnityEngine;
using System.Collections.Generic;

public class DBChatRoom
{

    public enum ChatRoomType
    {
        Task = 0,
        Private = 1,
        Public = 2
    }

    private string _id;
    public string Id { get { return this._id; } }

    public string owner = string.Empty;
    public string title = string.Empty;
    public string description = string.Empty;
    public string icon_path = string.Empty;
    public long last_update = 0;
    public bool hidden = false;
    public Dictionary<string, object> members = new Dictionary<string, object>();

    public ChatRoomType type = ChatRoomType.Private;
    public int lessonNum = 0;
    public int currentTaskId = 0;
    /// <summary>
    /// Unlike members, this map starts null until something assigns it; it maps task ids to long
    /// values.
    /// </summary>
    public Dictionary<int, long> taskLastMessage;
    public string locale;

    public DBChatRoom(string id)
    {
        this._id = id;
    }
}
