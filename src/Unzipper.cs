using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;

/// <summary>
/// Unpacks the zip archives the app downloads or ships (lesson assets, JSON files, flags) with
/// SharpZipLib. The static calls record the error text and the files written by the last unpack.
/// </summary>
public class Unzipper
{
	public static string errTxt = string.Empty;
	public static List<string> filePathsLst = new List<string>();

	// Entries unpacked per frame by UnzipAsync.
	const int EntriesPerFrame = 20;

	public bool result;

	/// <summary>
	/// Unpacks every file of the archive under destDir, keeping the archive's folders, or with
	/// flatten writing each file straight into destDir. False (errTxt says why) on a broken archive.
	/// </summary>
	public static bool Unzip(byte[] data, string destDir, bool flatten)
	{
		errTxt = string.Empty;
		filePathsLst = new List<string>();
		try
		{
			using (var zip = new ZipFile(new MemoryStream(data)))
			{
				foreach (ZipEntry entry in zip) Extract(zip, entry, destDir, flatten);
			}
			return true;
		}
		catch (Exception e)
		{
			errTxt = e.Message;
			Debug.LogWarning("Unzip failed: " + e.Message);
			return false;
		}
	}

	/// <summary>The text of the archive's first file, or null when data is no readable zip.</summary>
	public static string UnzipOneFile(byte[] data)
	{
		if (data == null) return null;
		try
		{
			using (var zip = new ZipFile(new MemoryStream(data)))
			{
				foreach (ZipEntry entry in zip)
				{
					if (!entry.IsFile) continue;
					using (var reader = new StreamReader(zip.GetInputStream(entry)))
						return reader.ReadToEnd();
				}
			}
			errTxt = "No file in the archive";
		}
		catch (Exception e)
		{
			errTxt = e.Message;
		}
		return null;
	}

	/// <summary>Unzip(data, destDir, false) spread over frames; result tells how it went.</summary>
	public IEnumerator UnzipAsync(byte[] data, string destDir)
	{
		result = false;
		errTxt = string.Empty;
		filePathsLst = new List<string>();
		ZipFile zip;
		try { zip = new ZipFile(new MemoryStream(data)); }
		catch (Exception e) { errTxt = e.Message; yield break; }
		using (zip)
		{
			int n = 0;
			foreach (ZipEntry entry in zip)
			{
				try { Extract(zip, entry, destDir, false); }
				catch (Exception e) { errTxt = e.Message; yield break; }
				if (++n % EntriesPerFrame == 0) yield return null;
			}
		}
		result = true;
	}

	static void Extract(ZipFile zip, ZipEntry entry, string destDir, bool flatten)
	{
		if (!entry.IsFile) return;
		string name = flatten ? Path.GetFileName(entry.Name) : entry.Name.TrimStart('/', '\\');
		string root = Path.GetFullPath(destDir);
		string path = Path.GetFullPath(Path.Combine(root, name));
		if (!path.StartsWith(root, StringComparison.Ordinal))
			throw new IOException("Entry outside the destination: " + entry.Name);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		using (var input = zip.GetInputStream(entry))
		using (var output = File.Create(path))
			input.CopyTo(output);
		filePathsLst.Add(path);
	}
}
