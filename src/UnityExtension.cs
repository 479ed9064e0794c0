using System.Globalization;
using UnityEngine;

/// <summary>Extension helpers for Unity objects and for text shown to the player.</summary>
public static class UnityExtension
{
	/// <summary>The first object named name under go (any depth, depth-first), or null.</summary>
	public static GameObject GetChildByName(this GameObject go, string name)
	{
		if (go == null) return null;
		foreach (Transform child in go.transform)
		{
			if (child.name == name) return child.gameObject;
			var found = GetChildByName(child.gameObject, name);
			if (found != null) return found;
		}
		return null;
	}

	/// <summary>Upper case by the rules of the app's language (null stays null).</summary>
	public static string ToUpperS(this string s)
	{
		if (s == null) return null;
		CultureInfo culture = CultureInfo.InvariantCulture;
		string code = Cyvibex.Common.Settings.Language;
		if (!string.IsNullOrEmpty(code))
		{
			try { culture = new CultureInfo(Cyvibex.Common.Settings.LanguageFullCode); }
			catch (System.ArgumentException) { }
		}
		return s.ToUpper(culture);
	}

	/// <summary>Destroys at the end of the frame while playing, at once otherwise (edit time).</summary>
	public static void SmartDestroy(this Object obj)
	{
		if (obj == null) return;
		if (Application.isPlaying) Object.Destroy(obj);
		else Object.DestroyImmediate(obj);
	}
}
