/*
 * Decides whether a buffer of pixel bytes holds any painting: the result is true only if at least
 * one pixel that is checked has a red, green or blue byte below 254. CheckPainted runs the scan on
 * the calling thread. CheckPaintedAsync runs it on a new thread and yields once per frame until it
 * finishes, leaving the answer in the instance field result. An exception during the scan is
 * logged as a warning and gives false.
 */
using System.Collections;
using System.Threading;
using UnityEngine;

public class ColorizeHelper
{
	public struct ImgsBytes
	{
		public Color32[] colors;
	}

	public bool result;

	public static bool CheckPainted(byte[] colors, Color32[] nonColorableColors, bool isNewMaskMode)
	{
		return CheckPainted_internal(colors, nonColorableColors, isNewMaskMode);
	}

	/// <summary>
	/// Run this as a coroutine and read result only after it ends; result is set to false first, so
	/// it reads false while the scan runs.
	/// </summary>
	public IEnumerator CheckPaintedAsync(byte[] colors, Color32[] nonColorableColors, bool isNewMaskMode)
	{
		result = false;
		bool isDone = false;
		var thread = new Thread(() =>
		{
			result = CheckPainted_internal(colors, nonColorableColors, isNewMaskMode);
			isDone = true;
		});
		thread.Start();
		while (!isDone)
		{
			yield return null;
		}
	}

	private static bool CheckPainted_internal(byte[] colorsToCheck,
		Color32[] nonColorableColors, bool isNewMaskMode)
	{
		// result – Will track whether image was painted or not.
		// hasCheckedAllPixels – Will be false, if there were some unchecked pixels.
		bool result = true;
		bool hasCheckedAllPixels = true;

		try
		{
			bool wasSomethingColored = false;

			// Here bytes come in groups of four, ordered alpha, red, green, blue. A pixel equal in
			// all four to any nonColorableColors entry is skipped.
			if (isNewMaskMode)
			{
				for (var j = 0; j < colorsToCheck.Length; j += 4)
				{
					bool matchesNonColorableColor = false;
					for (var k = 0; k < nonColorableColors.Length; k++)
					{
						if (colorsToCheck[j + 1] == nonColorableColors[k].r &&
							colorsToCheck[j + 2] == nonColorableColors[k].g &&
							colorsToCheck[j + 3] == nonColorableColors[k].b &&
							colorsToCheck[j] == nonColorableColors[k].a)
						{
							matchesNonColorableColor = true;
							break;
						}
					}

					if (!matchesNonColorableColor)
					{
						// Values of 254 or 255 count as unpainted. For example, bytes
						// 255,10,254,254 have red 10 and count as colored.
						if (colorsToCheck[j + 1] < 254 || colorsToCheck[j + 2] < 254 || colorsToCheck[j + 3] < 254)
						{
							wasSomethingColored = true;
						}
						else
						{
							hasCheckedAllPixels = false;
						}
					}
				}
			}
			else
			{
				// Here the loop moves one byte at a time. When byte j is below 254, the three
				// bytes after it are tested. The bound keeps j+3 inside the array.
				for (var j = 0; j + 3 < colorsToCheck.Length; j++)
				{
					if (colorsToCheck[j] < 254)
					{
						if (colorsToCheck[j + 1] < 254 || colorsToCheck[j + 2] < 254 || colorsToCheck[j + 3] < 254)
						{
							wasSomethingColored = true;
						}
						else
						{
							hasCheckedAllPixels = false;
						}
					}
				}
			}

			// An empty buffer, or one where nothing is colored, gives false.
			result = result && wasSomethingColored;
		}
		catch (System.Exception ex)
		{
			Debug.LogWarning("Some exception occurred while checking the image painted: " +
				"“" + ex.Message + "”.");
			result = false;
			hasCheckedAllPixels = false;
		}

		return (result);
	}
}
