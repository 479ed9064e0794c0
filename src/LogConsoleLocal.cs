/*
 * Collects text into an on-screen log and draws it each frame with Unity's immediate-mode GUI.
 * Callers use a lazily created shared console through Instance, or separate named ones from
 * CreateNewInstance. AddLog and SetBoxText make the console visible again, while Clear, the HIDE
 * button and HideOnSession stop the drawing. The flag set by the most recent AddLog or SetBoxText
 * call chooses the layout: a panel with buttons over a boxed log, or a shadowed bare label with
 * boxText near the bottom.
 */
using System;
using UnityEngine;
using Cyvibex.TaskScripts.Common;


public class LogConsoleLocal : MonoBehaviour
{
    /// <summary>
    /// Backs Instance only; consoles made by CreateNewInstance are not stored here.
    /// </summary>
    static LogConsoleLocal instance;
	bool visibleLog = true;
    bool hideOnSession;
    string logLocal = "";
	Color _color = Color.yellow;
    GUIStyle boxStyle;
    GUIStyle labelStyle;
    GUIStyle buttonStyle;
 
	
	public static LogConsoleLocal Instance
	{
		get
		{
			if (instance == null) 
			{
				var obj = new GameObject("logConsoleObj");
				instance = obj.AddComponent<LogConsoleLocal> ();
			}
			return instance;
		}
	}
	
	public static bool IsInstance {
		get {
			return instance != null;
		}
	}
    /// <summary>
    /// Returns null with a warning for a null or empty name; otherwise each call adds a new
    /// GameObject, so repeated names give separate consoles.
    /// </summary>
    public static LogConsoleLocal CreateNewInstance(string name)
    {
        if(string.IsNullOrEmpty(name))
        {
            Debug.LogWarning("Not Create LogInstance - need name!");
            return null;
        }
        var obj = new GameObject("logInst_" + name);
        return obj.AddComponent<LogConsoleLocal>();
    }

	public Color Color
	{
		set
		{
			if(value != TaskUtils.colorZero)
			   _color = value;
		}
	}

	public void AddLog(string text, bool isBgd = false)
	{
		// Each entry ends with a newline, and the text grows until Clear empties it.
		logLocal += text + "\n";
		Hide = false;
		this._isBgd = isBgd;
	}

	string boxText;
	bool _isBgd;

	public void SetBoxText(string text)
	{
		boxText = text;
		Hide = false;
		this._isBgd = false;
	}

    public string Text {
        get {
            return logLocal;
        }
    }
	public bool HideOnSession

	{
		get
		{ 
			return hideOnSession;
		}
		set
		{
			hideOnSession = value;
		}
	}

    public bool Hide
	{
		get{ 
            return visibleLog;
		}

		set{
			visibleLog = !value;
		}
	}

	public void Clear()
	{
		Hide = true;
		logLocal = String.Empty;
		_color = Color.yellow;
	}

	void OnGUI()
	{
        // Only the setter resets hideOnSession, so after HIDE_Ex, AddLog alone does not bring the
        // console back.
        if(!visibleLog || hideOnSession)
			return;
		
		buttonStyle = boxStyle = new GUIStyle (GUI.skin.button);
		// Font sizes follow screen height: at 1080 pixels buttons get 22 and labels 21.
		buttonStyle.fontSize = (int)(Screen.height * 0.021f);
		labelStyle = new GUIStyle(GUI.skin.label);
		labelStyle.fontSize = (int)(Screen.height * 0.020f);
		boxStyle = new GUIStyle (GUI.skin.box);
		boxStyle.fontSize = (int)(Screen.height * 0.020f);
		boxStyle.wordWrap = true;
		boxStyle.alignment = TextAnchor.UpperLeft;

        if (_isBgd) {
			if (CyvibexController.unsafeAreaTopHeight > 0)
			{
				GUILayout.Space(CyvibexController.unsafeAreaTopHeight / CyvibexController.ScreenHeightUnSafe * Screen.height * 1.1f);
			}
			GUILayout.BeginHorizontal ();
			if (GUILayout.Button ("HIDE", buttonStyle)) {
				Hide = true;
			}
            if (GUILayout.Button("HIDE_Ex", buttonStyle))
            {
                HideOnSession = true;
            }
            if (GUILayout.Button ("CLEAR", buttonStyle)) {
				Clear ();
			}
			GUILayout.EndHorizontal ();
			GUILayout.BeginVertical ();
			GUI.color = _color;
            GUILayout.Label(logLocal, boxStyle);

            GUILayout.EndVertical ();
		} else {
			GUI.color = Color.black;
			// The black copy at a small offset under the colored copy gives the text a shadow.
			GUI.Label(new Rect(labelStyle.fontSize*0.05f, labelStyle.fontSize*0.05f, Screen.width, Screen.height), logLocal, labelStyle);
			GUI.color = _color;
			GUI.Label(new Rect(0, 0, Screen.width, Screen.height), logLocal, labelStyle);
			GUILayout.BeginVertical ();
			GUILayout.Space (Screen.height*0.9f);
            GUILayout.Box(boxText, boxStyle);
            GUILayout.EndVertical ();
		}
	}
}
