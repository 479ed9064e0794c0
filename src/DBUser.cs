/*
 * Represents one user, with an id fixed by the constructor. Name, icon, type and class ids can be
 * set there, while codes, groups and the organization, school and class lists start empty.
 */
using UnityEngine;
using System.Collections.Generic;

public class DBUser
{

    public enum UserType
    {
        Default = 0,
        Anonymous = 1,
        Teacher = 2,
        Student = 3,
        Admin = 4
    }

    private string id;
    public string Id { get { return this.id; } }

    public string name;
    public List<string> codes = new List<string>();
    public Dictionary<string, object> groups = new Dictionary<string, object>();
    /// <summary>
    /// Both class ids stay -1 unless the second constructor or other code sets them.
    /// </summary>
    public int class_user_id = -1;
    public int school_class_id = -1;
    public string icon_path;
    public UserType type;
    public long reg_date = 0;
    public bool verified = false;

    public List<int> organizations = new List<int>();
    public List<int> schools = new List<int>();
    public List<int> classes = new List<int>();

    /// <summary>
    /// Leaves class_user_id and school_class_id at -1. Name and icon default to empty strings and
    /// type to Default.
    /// </summary>
    public DBUser(string id, string name = "", string iconPath = "", UserType type = UserType.Default)
    {
        this.id = id;
        this.name = name;
        this.icon_path = iconPath;
        this.type = type;
    }

    /// <summary>
    /// Works like the first constructor but also sets both class ids.
    /// </summary>
    public DBUser(string id, int classUserId, int classId, string name = "", string iconPath = "", UserType type = UserType.Default)
    {
        this.id = id;
        this.name = name;
        this.icon_path = iconPath;
        this.type = type;
        this.class_user_id = classUserId;
        this.school_class_id = classId;
    }

}
