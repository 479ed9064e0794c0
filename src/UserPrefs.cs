/*
 * Stores preferences by key, using Unity PlayerPrefs when User.UserID is -1 and otherwise a static
 * in-memory dictionary persisted as JSON. For signed-in users, each setter goes through SetObject.
 * SetObject ignores values equal to the stored one, and records changed keys both in the full
 * dictionary and in a pending-upload dictionary. Unless preventSave is set, it then calls
 * SaveAndUpload, which writes the whole dictionary to disk, uploads the pending changes and clears
 * them. LoadFromDisk and Save replace the dictionary from JSON.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using Cyvibex.IO;

public class UserPrefs : MonoBehaviour
{
	/// <summary>
	/// When true, SetObject changes only memory, so several values can be set and then saved with
	/// one SaveAndUpload call, which resets this flag to false.
	/// </summary>
	public static bool preventSave           = false;
	private static Dictionary<string, object> userPreferencesAll = new Dictionary<string, object>();
	/// <summary>
	/// Holds only the keys changed since the last SaveAndUpload, so an upload sends the changes
	/// rather than everything.
	/// </summary>
	private static Dictionary<string, object> prefsTmpForUpload  = new Dictionary<string, object>();



	/// <summary>
	/// 指定キーにオブジェクトを指定して保存する
	/// </summary>
	/// <param name="key"></param>
	/// <param name="value"></param>
	public static void SetObject(string key, object value)
	{
		// キーが存在しない場合は新規追加する
		if (string.IsNullOrEmpty(key) == false) {
			bool isContinue = true;
			// A value counts as unchanged when IsIncludes reports that the stored value includes
			// the new one; in that case nothing is recorded or saved.
			if (userPreferencesAll.ContainsKey(key) == true) {
				object      oldValue   = userPreferencesAll[key];
				Type        type       = oldValue.GetType();
				if (type == typeof(Dictionary<string, string>)) {
					Dictionary<string, string> _old = (Dictionary<string, string>)oldValue;
					Dictionary<string, string> _new = (Dictionary<string, string>)value;
					isContinue = _old.IsIncludes(_new) == false;
				} else if (oldValue is Array) {
					Array _old = (Array)oldValue;
					Array _new = (Array)value;
					isContinue = _old.IsIncludes(_new) == false;
				} else {
					// Other types are compared by their text, so a stored int 5 and a new string
					// "5" count as equal and the string is not stored.
					string oldValueAsString = oldValue.ToString();
					string newValueAsString = value.ToString();
					if (oldValueAsString == newValueAsString) {
						isContinue = false;
					}
				}
			}
			if (isContinue == true) {
				prefsTmpForUpload[key] = value;
				userPreferencesAll[key] = value;
				if (preventSave == false) {
					SaveAndUpload();
				}
			}
			
		}
	}

	public static object GetObject(string key)
    {
		if(userPreferencesAll.ContainsKey(key) == false) {
			return null;
		}
		return userPreferencesAll[key];
	}

	public static void	SetInt(string key, int value)
	{
		if(User.UserID == -1)
			PlayerPrefs.SetInt(key, value);
		else
			SetObject(key, value);
	}
	public static int GetInt(string key, int defaultValue)
	{
		if(User.UserID == -1)
			return  PlayerPrefs.GetInt(key, defaultValue);
		else {
			object	value	= GetObject(key);
			// For signed-in users a missing key returns defaultValue.
			return  Convert.ToInt32(value == null ? defaultValue : value);
		}
	}
	public static int GetInt(string key) {
		return GetInt(key, 0);
	}


	public static void	SetFloat(string key, float value)
	{
		if(User.UserID == -1)
			PlayerPrefs.SetFloat(key, value);
		else
			SetObject(key, value);
	}
	public static float GetFloat(string key, float defaultValue)
	{
		if(User.UserID == -1)
			return  PlayerPrefs.GetFloat(key, defaultValue);
		else {
			object	value	= GetObject(key);
			float temp;
			// If the stored value's text does not parse, temp is left at 0 and 0 is returned
			// instead of the default.
			float.TryParse((value == null ? (object)defaultValue : value).ToString(), out temp);
			return temp;
		}
	}
	public static float GetFloat(string key) {
		return GetFloat(key, 0.0f);
	}




	public static void	SetString(string key, string value)
	{
		if(User.UserID == -1)
			PlayerPrefs.SetString(key, value);
		else
			SetObject(key, value);
	}
	public static string GetString(string key, string defaultValue)
	{
		if(User.UserID == -1)
			return  PlayerPrefs.GetString(key, defaultValue);
		else {
			object	value	= GetObject(key);
			return  Convert.ToString(value == null ? defaultValue : value);
		}
	}
	public static string GetString(string key) {
		return GetString(key, "");
	}


	public static bool HasKey(string key)
	{
		return userPreferencesAll.ContainsKey(key);
	}


	public static void DeleteKey(string key)
	{
		// Changes memory only; the file keeps the key until the next save.
		userPreferencesAll.Remove(key);
	}


	public static void Clear()
	{
		if(userPreferencesAll != null)
			userPreferencesAll.Clear();
	}


	public static void SaveAndUpload()
	{
		SaveToDisk();
		// Pending changes are cleared even when IsDnldValid is false, so they are not sent by a
		// later call.
		if(User.IsDnldValid == true)
			User.TryUploadUserPrefs(prefsTmpForUpload);
		if(prefsTmpForUpload != null && prefsTmpForUpload.Count > 0)
			prefsTmpForUpload.Clear();
		preventSave = false;
	}


	/// <summary>
	/// UserPreferencesをシリアライズしjsonをディスクに保存.
	/// </summary>
	private static void SaveToDisk() 
	{
		string userPrefsJson = Storage.DictionaryToJson(userPreferencesAll);
		Storage.WriteString(Storage.userPreferencesFilePath, userPrefsJson, false);
	}

	public static void Save(string userPrefsJson)
	{
		// Replaces every stored value with the parsed JSON and leaves the pending uploads
		// untouched.
		userPreferencesAll = Storage.DictionaryFromJson(userPrefsJson);
		SaveToDisk();
    }


	public static void LoadFromDisk()
	{
		if(Storage.FileExists(Storage.userPreferencesFilePath) == true) 
		{
			string json = Storage.ReadString(Storage.userPreferencesFilePath);
			if (string.IsNullOrEmpty(json) == false)
			{
				// An existing but empty file keeps whatever is already in memory.
				userPreferencesAll = Storage.DictionaryFromJson(json);
			}
		}
		else
			userPreferencesAll.Clear();
	}

	public static bool IsLoaded
	{
		get
		{
			// A loaded file with no keys still reads as not loaded.
			return userPreferencesAll.Count > 0;
		}
	}
	
	
    
    
}
