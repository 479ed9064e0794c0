using System;
using System.Collections.Generic;
using UnityEngine;
using Cyvibex.L10n;
using Cyvibex.Utils;

/// <summary>General extension methods on system types.</summary>
public static class ExtensionMethods
{
	/// <summary>Rounds up (towards +infinity) to the given number of decimals: 12.31f.RoundUp(1) is 12.4.</summary>
	public static float RoundUp(this float value, int digits)
	{
		double scale = Math.Pow(10, digits);
		return (float)(Math.Ceiling(Math.Round(value * scale, 4)) / scale);
	}

	/// <summary>The first maxLength characters (null stays null).</summary>
	public static string Truncate(this string s, int maxLength)
	{
		if (s == null || s.Length <= maxLength) return s;
		return s.Substring(0, Math.Max(0, maxLength));
	}

	/// <summary>Copies the entries of source into target; existing keys are replaced only with overwrite.</summary>
	public static void Merge(this Dictionary<string, object> target, Dictionary<string, object> source, bool overwrite)
	{
		if (target == null || source == null) return;
		foreach (var pair in source)
		{
			if (overwrite || !target.ContainsKey(pair.Key)) target[pair.Key] = pair.Value;
		}
	}

	/// <summary>True when every entry of other is in dict with the same value.</summary>
	public static bool IsIncludes(this Dictionary<string, string> dict, Dictionary<string, string> other)
	{
		if (other == null) return true;
		if (dict == null) return other.Count == 0;
		foreach (var pair in other)
		{
			string v;
			if (!dict.TryGetValue(pair.Key, out v) || v != pair.Value) return false;
		}
		return true;
	}

	/// <summary>True when every element of other is in array.</summary>
	public static bool IsIncludes(this Array array, Array other)
	{
		if (other == null) return true;
		if (array == null) return other.Length == 0;
		foreach (var item in other)
		{
			if (Array.IndexOf(array, item) < 0) return false;
		}
		return true;
	}

	/// <summary>"9D5188" or "#9D5188ff" as a Color.</summary>
	public static Color HexToColor(this string hex)
	{
		return ColorUtils.HexToColor(hex);
	}

	/// <summary>The app text for this key in the current language.</summary>
	public static string Translate(this string key)
	{
		return Localization.Translate(key);
	}

	/// <summary>A new array with the elements of a followed by those of b.</summary>
	public static T[] Concat<T>(this T[] a, T[] b)
	{
		T[] res = new T[a.Length + b.Length];
		a.CopyTo(res, 0);
		b.CopyTo(res, a.Length);
		return res;
	}

	/// <summary>The centre (mean) of the polygon's points.</summary>
	public static Vector2 GetCenterOfPolygon(this Vector2[] points)
	{
		Vector2 sum = Vector2.zero;
		foreach (Vector2 p in points) sum += p;
		return points.Length > 0 ? sum / points.Length : sum;
	}

	/// <summary>The size of the bounding box of the points.</summary>
	public static Vector2 GetMaxSizeFromVertices(this Vector2[] points)
	{
		if (points.Length == 0) return Vector2.zero;
		Vector2 min = points[0], max = points[0];
		foreach (Vector2 p in points)
		{
			min = new Vector2(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y));
			max = new Vector2(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y));
		}
		return max - min;
	}

	/// <summary>A lesson asset type as the index of its entry in the lesson's asset list.</summary>
	public static int AsInt(this Lesson.AssetType type)
	{
		return (int)type;
	}
}
