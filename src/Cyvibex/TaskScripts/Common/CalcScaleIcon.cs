/*
 * Works out one uniform shrink factor and per-object centre positions so that a set of icons fits
 * inside a parent area, with the origin at the area's centre and y pointing up. There are three
 * layouts: a fixed grid of equal cells, a left-to-right flow that wraps into rows, and a single
 * vertical column. Each layout is fitted by a recursive pass that shrinks every size by a fixed
 * step until the layout fits or the total scale drops to 0.02. The four static fields carry the
 * running scale, row count, row height and widest object between the public entry points and the
 * private passes. Each entry point resets them before its pass runs, so results depend on that
 * reset happening first. Afterwards the entry points shift positions to centre the content
 * vertically, and CenteringPosX centres each row horizontally.
 */
using System.Collections.Generic;
using Cyvibex.Common;
using UnityEngine;

namespace Cyvibex.TaskScripts.Common
{
	public class CalcScaleIcon
	{
		/// <summary>
		/// Product of every shrink step applied so far; starts at 1 and is what the recursive
		/// passes return.
		/// </summary>
		private static float fSumScale;

		/// <summary>
		/// Number of distinct rows counted after a flow or column pass has fitted; the entry points
		/// read it to size the vertical centring.
		/// </summary>
		private static int rowCount;

		/// <summary>
		/// Height of the tallest object, used as the height of every row; it is multiplied by the
		/// shrink step on each flow recursion rather than measured again.
		/// </summary>
		private static float maxHieghtIcon;

		/// <summary>
		/// Width of the widest object; if it reaches the parent width, the layout keeps shrinking
		/// even when the rows fit.
		/// </summary>
		private static float objWidthMax;

		/// <summary>
		/// Treats a single object as a 1x1 grid placed in a parent area whose corner is at the
		/// origin, and uses the padding as the spacing too; the computed position is thrown away.
		/// </summary>
		public static float GetOneObjScaleToFitArea(Vector2 objSize, Vector2 objsPadding, Vector2 parentAreaSize, float startScale)
		{
			Vector2[] objsPositions = new Vector2[1];
			return GetObjsScaleToFitArea(objSize, 1, 1, 1, false, objsPadding, objsPadding, new Rect(0f, 0f, parentAreaSize.x, parentAreaSize.y), startScale, ref objsPositions);
		}

		/// <summary>
		/// Returns only a scale. The grid pass gets an object count of 0, so its placement loop
		/// never runs. Size and padding are pre-multiplied by startScale, and the result is
		/// multiplied by it again, so the return value is the total factor from the original size.
		/// </summary>
		public static float GetObjsScaleToFitArea(Vector2 objSize, int countColumn, int rowCount, Vector2 objsPadding, Rect rectParentArea, float startScale = 1f, bool isParentAlignUP = false)
		{
			fSumScale = 1f;
			maxHieghtIcon = 0f;
			objSize.x *= startScale;
			objSize.y *= startScale;
			objsPadding.x *= startScale;
			objsPadding.y *= startScale;
			Vector2[] objsPositions = new Vector2[countColumn * rowCount];
			return CalculateObjsGridScaleAndPosition(ref objsPositions, objSize, 0, countColumn, rowCount, objsPadding, objsPadding, rectParentArea, false, TaskUtils.Anchor.MiddleCenter) * startScale;
		}

		/// <summary>
		/// If both the column and row counts are positive, objsCount defaults to their product and
		/// totalCount is always the full grid. Otherwise totalCount is objsCount, and the grid pass
		/// derives the row count from it.
		/// </summary>
		public static float GetObjsScaleToFitArea(Vector2 objSize, int objsCount, int countColumn, int rowCount, bool isParentAlignUP, Vector2 objsPadding, Vector2 objsSpacing, Rect rectParentArea, float startScale, ref Vector2[] objsPosition, TaskUtils.Anchor anchor = TaskUtils.Anchor.MiddleCenter, bool isCenteringLastRow = false)
		{
			fSumScale = 1f;
			maxHieghtIcon = 0f;
			int totalCount = 0;
			if (countColumn > 0 && rowCount > 0)
			{
				totalCount = countColumn * rowCount;
				if (objsCount == 0)
				{
					objsCount = totalCount;
				}
			}
			else
			{
				if (objsCount == 0)
				{
					objsCount = countColumn * rowCount;
				}
				totalCount = objsCount;
			}
			objSize *= startScale;
			// To centre a short last row, the grid is first laid out flush left, and then every
			// row is moved right by half its free width.
			TaskUtils.Anchor gridAnchor = (isCenteringLastRow ? TaskUtils.Anchor.MiddleLeft : anchor);
			float scale = CalculateObjsGridScaleAndPosition(ref objsPosition, objSize, totalCount, countColumn, rowCount, objsPadding, objsSpacing, rectParentArea, isParentAlignUP, gridAnchor);
			if (isCenteringLastRow)
			{
				// Gives CenteringPosX the final object size, so each row's width is measured at
				// the scale that was actually applied.
				objSize *= scale;
				objsPadding *= scale;
				Vector2[] sizes = new Vector2[objsCount];
				for (int j = 0; j < sizes.Length; j++)
				{
					sizes[j] = objSize;
				}
				CenteringPosX(ref objsPosition, (rowCount > 0) ? rowCount : Mathf.CeilToInt((float)objsCount / (float)countColumn), objsCount, sizes, objsPadding, objsPadding, rectParentArea, TaskUtils.Anchor.MiddleCenter);
			}
			return scale * startScale;
		}

		/// <summary>
		/// Same flow layout and vertical centring as the main array overload, but there is no
		/// single-object shortcut, no forced line breaks and no CenteringPosX call, so rows stay
		/// aligned to the left.
		/// </summary>
		public static float GetObjsScaleToFitAreaBorder(Vector2[] objsSizes, Vector2 objSpacing, Rect rectParentArea, ref Vector2[] objPosition, Vector2 objsPadding, float startScale)
		{
			if (objsSizes == null || objsSizes.Length == 0 || objPosition == null || objPosition.Length != objsSizes.Length || startScale <= 0f)
			{
				Debug.LogWarning("Not set all argument!");
				return 1f;
			}
			fSumScale = 1f;
			rowCount = 1;
			objWidthMax = 0f;
			maxHieghtIcon = 0f;
			Vector2[] scaledSizes = new Vector2[objsSizes.Length];
			for (int i = 0; i < objsSizes.Length; i++)
			{
				scaledSizes[i].x = objsSizes[i].x * startScale;
				scaledSizes[i].y = objsSizes[i].y * startScale;
			}
			float scale = 1f;
			rowCount = 0;
			scale = CalculateObjsScaleAndPosition(ref objPosition, scaledSizes, objSpacing, objsPadding, rectParentArea);
			scale *= startScale;
			for (int j = 0; j < objsSizes.Length; j++)
			{
				scaledSizes[j] = objsSizes[j] * scale;
			}
			bool isAlignUp = false;
			// The flow pass starts at the top edge. Shifting every y down by half of the unused
			// height (parent height minus padding and rows) centres the block vertically.
			float freeHeight = rectParentArea.height - objsPadding.y * 2f - (maxHieghtIcon * (float)rowCount + objSpacing.y * (float)(rowCount - 1));
			for (int k = 0; k < objPosition.Length; k++)
			{
				if (isAlignUp)
				{
					objPosition[k].y -= rectParentArea.height / 2f + freeHeight / 2f;
				}
				else
				{
					objPosition[k].y -= freeHeight / 2f;
				}
			}
			return scale;
		}

		/// <summary>
		/// Stacks the objects in one left-aligned column, shrinks them until the column fits, and
		/// then spreads the leftover height evenly.
		/// </summary>
		public static float GetObjsScaleToFitAreaN(Vector2[] objsSizes, Vector2 objSpacing, Vector2 rectParentArea, ref Vector2[] objPosition, Vector2 objsPadding, float startScale)
		{
			if (objsSizes == null || objsSizes.Length == 0 || objPosition == null || objPosition.Length != objsSizes.Length || startScale <= 0f)
			{
				Debug.LogWarning("Not set all argument!");
				return 1f;
			}
			fSumScale = 1f;
			rowCount = 1;
			objWidthMax = 0f;
			maxHieghtIcon = 0f;
			Vector2[] scaledSizes = new Vector2[objsSizes.Length];
			for (int i = 0; i < objsSizes.Length; i++)
			{
				scaledSizes[i].x = objsSizes[i].x * startScale;
				scaledSizes[i].y = objsSizes[i].y * startScale;
			}
			float scale = 1f;
			rowCount = 0;
			scale = CalculateObjsScaleAndPositionN(ref objPosition, scaledSizes, rectParentArea);
			scale *= startScale;
			float totalHeight = 0f;
			for (int j = 0; j < objsSizes.Length; j++)
			{
				scaledSizes[j] = objsSizes[j] * scale;
				totalHeight += scaledSizes[j].y;
			}
			// The leftover height is split into rowCount + 1 equal gaps, and object k moves down
			// by k + 1 gaps. Example: area height 500 and three objects 100 high give a gap of 200
			// / 4 = 50, and the objects move down 50, 100 and 150.
			float gap = (rectParentArea.y - totalHeight) / (float)(rowCount + 1);
			for (int k = 0; k < objPosition.Length; k++)
			{
				objPosition[k].y -= gap * (float)(k + 1);
			}
			return scale;
		}

		/// <summary>
		/// Main flow entry point: lays out objects of different sizes in wrapping rows, shrinks
		/// them until they fit, centres the block vertically, then centres each row when the anchor
		/// is a centre one.
		/// </summary>
		public static float GetObjsScaleToFitArea(Vector2[] objsSizes, Vector2 objSpacing, Rect rectParentArea, ref Vector2[] objPosition, Vector2 objsPadding, float startScale, TaskUtils.Anchor anchor = TaskUtils.Anchor.MiddleCenter, bool[] newLines = null, bool bNotScale = false, bool isParentAlignUP = false)
		{
			if (objsSizes == null || objsSizes.Length == 0 || objPosition == null || objPosition.Length != objsSizes.Length || startScale <= 0f)
			{
				Debug.LogWarning("Not set all argument!");
				return 1f;
			}
			fSumScale = 1f;
			rowCount = 1;
			objWidthMax = 0f;
			maxHieghtIcon = 0f;
			int count = objsSizes.Length;
			Vector2[] scaledSizes = new Vector2[objsSizes.Length];
			for (int i = 0; i < objsSizes.Length; i++)
			{
				scaledSizes[i].x = objsSizes[i].x * startScale;
				scaledSizes[i].y = objsSizes[i].y * startScale;
			}
			float scale = 1f;
			rowCount = 0;
			// A single object goes through the grid pass with its unscaled size and the chosen
			// anchor; the flow steps that follow are skipped.
			if (count == 1)
			{
				scale = CalculateObjsGridScaleAndPosition(ref objPosition, objsSizes[0], 1, 1, 1, objsPadding, objsPadding, rectParentArea, false, anchor);
				return scale;
			}
			scale = CalculateObjsScaleAndPosition(ref objPosition, scaledSizes, objSpacing, objsPadding, rectParentArea, bNotScale, newLines);
			scale *= startScale;
			for (int j = 0; j < objsSizes.Length; j++)
			{
				scaledSizes[j] = objsSizes[j] * scale;
			}
			float freeHeight = rectParentArea.height - objsPadding.y * 2f - (maxHieghtIcon * (float)rowCount + objSpacing.y * (float)(rowCount - 1));
			for (int k = 0; k < objPosition.Length; k++)
			{
				if (isParentAlignUP)
				{
					// With isParentAlignUP, the parent's top edge sits at y = 0, so every object
					// also moves down by half the parent height.
					objPosition[k].y -= rectParentArea.height / 2f + freeHeight / 2f;
				}
				else
				{
					objPosition[k].y -= freeHeight / 2f;
				}
			}
			CenteringPosX(ref objPosition, rowCount, count, scaledSizes, objsPadding, objSpacing, rectParentArea, anchor);
			return scale;
		}

		/// <summary>
		/// Lays out text-like glyphs without scaling. Rows break at spaces or at forced line
		/// breaks. isSpaceChar and newLines are indexed for every object, so each must hold at
		/// least as many entries as objsSizes. Returns null on invalid input.
		/// </summary>
		public static Vector2[] GetObjsPosToFitWidth(Vector2[] objsSizes, bool[] isSpaceChar, bool[] newLines, Vector2 viewSize, Vector2 objSpacing, Vector2 objsPadding, TaskUtils.Anchor objsAlign = TaskUtils.Anchor.MiddleCenter, bool bNotScale = false, bool isParentAlignUP = false, bool isCenteringY = true)
		{
			if (objsSizes == null || objsSizes.Length == 0 || viewSize.x <= 0f)
			{
				Debug.LogWarning("GetObjsPosToFitWidth: Not set all argument!");
				return null;
			}
			Vector2[] positions = CalculateObjsPosition(objsSizes, objSpacing, objsPadding, viewSize.x, isSpaceChar, newLines);
			CenteringPosX(ref positions, rowCount, objsSizes.Length, objsSizes, objsPadding, objSpacing, new Rect(0f, 0f, viewSize.x, viewSize.y), objsAlign, isSpaceChar);
			if (isCenteringY)
			{
				// Content height is measured from the first row's centre to the last row's centre,
				// plus the first object's height. The block moves down only when the view has room
				// left over.
				float contentHeight = positions[0].y - positions[positions.Length - 1].y + objsSizes[0].y;
				float freeHeight = viewSize.y - (contentHeight + objsPadding.y * 2f);
				if (freeHeight > 0f)
				{
					float offsetY = freeHeight / 2f;
					for (int i = 0; i < positions.Length; i++)
					{
						positions[i].y -= offsetY;
					}
				}
			}
			return positions;
		}

		/// <summary>
		/// Word wrap measured from the view's top edge. The top is y = 0, rows go into negative y,
		/// and x is centred on the view. Every row is as tall as the tallest glyph.
		/// </summary>
		private static Vector2[] CalculateObjsPosition(Vector2[] objsSizes, Vector2 objSpacing, Vector2 objsPadding, float parentWidth, bool[] isSpaceChar, bool[] newLines)
		{
			Vector2[] positions = new Vector2[objsSizes.Length];
			maxHieghtIcon = 0f;
			rowCount = 1;
			int lastRow = rowCount;
			int retryCount = 0;
			int lastRetryIndex = 0;
			int count = objsSizes.Length;
			float posX = objsPadding.x;
			float posY = objsPadding.y;
			for (int i = 0; i < count; i++)
			{
				if (maxHieghtIcon < objsSizes[i].y)
				{
					maxHieghtIcon = objsSizes[i].y;
				}
			}
			for (int j = 0; j < count; j++)
			{
				// rowCount is raised where a break is decided. The drop to the next row is applied
				// when the following object is placed.
				if (rowCount > lastRow)
				{
					posY = posY + objSpacing.y + maxHieghtIcon;
					lastRow = rowCount;
				}
				if (posX + objsSizes[j].x + objsPadding.x > parentWidth || newLines[j])
				{
					// A space or forced break that does not fit stays at the end of the current
					// row and ends it, so the next glyph starts a new row.
					if (isSpaceChar[j] || newLines[j])
					{
						positions[j].x = 0f - parentWidth / 2f + posX + objsSizes[j].x / 2f;
						rowCount++;
						posX = objsPadding.x;
						positions[j].y = 0f - posY - maxHieghtIcon / 2f;
						continue;
					}
					// A glyph that overflows makes the loop search back for the nearest space or
					// break after index 0. j is set to that index, so the loop's increment
					// restarts at the first glyph of the word on a new row.
					if (j > 0 && retryCount < 3)
					{
						int k = j - 1;
						while (k > 0)
						{
							if (!isSpaceChar[k] && !newLines[k])
							{
								k--;
								continue;
							}
							j = k;
							rowCount++;
							posX = objsPadding.x;
							break;
						}
						if (k > 0)
						{
							// Repeated backtracking to the same break means the word is longer
							// than a row. After three repeats the backtrack is skipped, and the
							// loop breaks, leaving the remaining positions at zero.
							if (lastRetryIndex == j)
							{
								retryCount++;
							}
							lastRetryIndex = j;
							continue;
						}
					}
					Debug.LogWarning("Word too long !!!");
					if (Settings.DeveloperMode && !Settings.AutoTest)
					{
						Consolation.Console.ShowConsole(false, false);
					}
					if (retryCount > 2)
					{
						break;
					}
				}
				positions[j].x = 0f - parentWidth / 2f + posX + objsSizes[j].x / 2f;
				posX += objsSizes[j].x + objSpacing.x;
				positions[j].y = 0f - posY - maxHieghtIcon / 2f;
			}
			return positions;
		}

		/// <summary>
		/// Only the three centre anchors are handled; any other anchor leaves the positions
		/// unchanged. A new row starts whenever an object sits lower than the current row, so rows
		/// must go downward in index order. Objects that sit higher than the current row are
		/// skipped.
		/// </summary>
		private static void CenteringPosX(ref Vector2[] objsPositions, int rowCount, int objsCount, Vector2[] objsSize, Vector2 objPadding, Vector2 objSpacing, Rect rectParentArea, TaskUtils.Anchor anchor, bool[] isObjSpace = null)
		{
			// Starting at half the screen height puts the first object below the current row, so
			// it opens row 0.
			float rowY = CyvibexController.ScreenHeight / 2f;
			float[] rowFreeWidth = new float[rowCount];
			int rowIndex = -1;
			float rowWidth = 0f;
			List<int> rowItems = new List<int>();
			if (anchor != TaskUtils.Anchor.MiddleCenter && anchor != TaskUtils.Anchor.LowerCenter && anchor != TaskUtils.Anchor.UpperCenter)
			{
				return;
			}
			for (int i = 0; i <= objsCount; i++)
			{
				if (i >= objsCount || objsPositions[i].y < rowY)
				{
					if (rowWidth > 0f)
					{
						// A trailing space is removed from the row's width and is not moved, so it
						// does not pull the visible glyphs off centre.
						if (isObjSpace != null && isObjSpace[i - 1])
						{
							rowWidth -= objsSize[i - 1].x + objSpacing.x;
							rowItems.Remove(i - 1);
						}
						if (rowIndex >= rowFreeWidth.Length)
						{
							break;
						}
						// rowWidth adds one spacing per object, so one spacing is taken off.
						// Example: width 300, padding 10, spacing 10, two objects 50 wide: free =
						// 300 - 20 - 110 = 170. Both objects move right by 85, to x = -30 and x =
						// 30.
						rowFreeWidth[rowIndex] = rectParentArea.width - objPadding.x * 2f - (rowWidth - objSpacing.x);
						if (rowFreeWidth[rowIndex] > 1f)
						{
							for (int j = 0; j < rowItems.Count; j++)
							{
								objsPositions[rowItems[j]].x += rowFreeWidth[rowIndex] / 2f;
							}
						}
						rowItems.Clear();
						rowWidth = 0f;
					}
					if (i >= objsCount)
					{
						break;
					}
					rowIndex++;
					rowY = objsPositions[i].y;
				}
				if (!(objsPositions[i].y == rowY))
				{
					continue;
				}
				// A space that opens a row is not moved, and it lowers rowWidth by one spacing.
				if (rowWidth == 0f && isObjSpace != null && isObjSpace[i])
				{
					rowWidth -= objSpacing.x;
					continue;
				}
				rowWidth += objsSize[i].x + objSpacing.x;
				rowItems.Add(i);
			}
		}

		/// <summary>
		/// Each object is placed flush left, one below the other. The pass stops early and shrinks
		/// by 0.96 if any object is wider than the area or the stack grows taller than the area.
		/// </summary>
		private static float CalculateObjsScaleAndPositionN(ref Vector2[] objsPositions, Vector2[] objsSizes, Vector2 parentAreaSize)
		{
			float usedHeight = 0f;
			float scaleStep = 0.96f;
			bool needScale = false;
			int count = objsSizes.Length;
			for (int i = 0; i < count; i++)
			{
				objsPositions[i].x = (0f - parentAreaSize.x) / 2f + objsSizes[i].x / 2f;
				objsPositions[i].y = parentAreaSize.y / 2f - usedHeight - objsSizes[i].y / 2f;
				if (objsSizes[i].x > parentAreaSize.x)
				{
					needScale = true;
					break;
				}
				usedHeight += objsSizes[i].y;
				if (usedHeight > parentAreaSize.y)
				{
					needScale = true;
					break;
				}
			}
			if (!needScale)
			{
				if (objWidthMax == 0f)
				{
					for (int j = 0; j < count; j++)
					{
						if (objsSizes[j].x > objWidthMax)
						{
							objWidthMax = objsSizes[j].x;
						}
					}
				}
				if (objWidthMax >= parentAreaSize.x)
				{
					needScale = true;
				}
				else
				{
					// Counts rows by counting how many times y drops below the lowest value seen
					// so far. This runs only on the pass that fits, so rowCount is counted once.
					float minY = 7.777777E+06f;
					for (int k = 0; k < objsPositions.Length; k++)
					{
						if (objsPositions[k].y < minY)
						{
							rowCount++;
							minY = objsPositions[k].y;
						}
					}
				}
			}
			if (needScale && fSumScale > 0.02f)
			{
				fSumScale *= scaleStep;
				for (int l = 0; l < count; l++)
				{
					objsSizes[l].x *= scaleStep;
					objsSizes[l].y *= scaleStep;
				}
				objWidthMax *= scaleStep;
				return CalculateObjsScaleAndPositionN(ref objsPositions, objsSizes, parentAreaSize);
			}
			return fSumScale;
		}

		/// <summary>
		/// Flow pass: objects go from the left padding, and a row wraps when the next object would
		/// cross the right padding. When newLines is given, only those flags may wrap; an overflow
		/// causes a shrink instead. bNotScale turns off every shrink and accepts the first layout.
		/// </summary>
		private static float CalculateObjsScaleAndPosition(ref Vector2[] objsPositions, Vector2[] objsSizes, Vector2 objSpacing2, Vector2 objsPadding, Rect rectParentArea, bool bNotScale = false, bool[] newLines = null)
		{
			float posX = 0f;
			float posY = 0f;
			float scaleStep = 0.96f;
			bool needScale = false;
			int count = objsSizes.Length;
			for (int i = 0; i < count; i++)
			{
				// The row height is measured only while it is zero, which means on the first pass
				// after an entry point resets it.
				if (maxHieghtIcon == 0f)
				{
					for (int j = 0; j < count; j++)
					{
						if (maxHieghtIcon < objsSizes[j].y)
						{
							maxHieghtIcon = objsSizes[j].y;
						}
					}
				}
				if (posX == 0f)
				{
					posX = objsPadding.x;
				}
				if (posY == 0f)
				{
					posY = objsPadding.y;
				}
				objsPositions[i].x = (0f - rectParentArea.width) / 2f + objsSizes[i].x / 2f + posX;
				objsPositions[i].y = rectParentArea.height / 2f - maxHieghtIcon / 2f - posY;
				if (i >= count)
				{
					continue;
				}
				posX += objsSizes[i].x + objSpacing2.x;
				bool isNewLine = newLines != null && newLines[i];
				// For a forced break the next object's width is left out, so the break does not
				// also count as an overflow.
				bool isOverflow = ((i + 1 < count) ? (posX + (isNewLine ? 0f : objsSizes[i + 1].x) + objsPadding.x > rectParentArea.width) : false);
				if (isOverflow || isNewLine)
				{
					if (newLines != null && isOverflow && !bNotScale)
					{
						needScale = true;
						break;
					}
					posY += objSpacing2.y + maxHieghtIcon;
					if (posY + objsPadding.y > rectParentArea.height && !bNotScale)
					{
						needScale = true;
						break;
					}
					posX = 0f;
					continue;
				}
				if (posY + maxHieghtIcon + objsPadding.y <= rectParentArea.height || bNotScale)
				{
					continue;
				}
				needScale = true;
				break;
			}
			if (!needScale)
			{
				if (objWidthMax == 0f)
				{
					for (int k = 0; k < count; k++)
					{
						if (objsSizes[k].x > objWidthMax)
						{
							objWidthMax = objsSizes[k].x;
						}
					}
				}
				if (objWidthMax >= rectParentArea.width && !bNotScale)
				{
					needScale = true;
				}
				else
				{
					float minY = 7.777777E+06f;
					for (int l = 0; l < objsPositions.Length; l++)
					{
						if (objsPositions[l].y < minY)
						{
							rowCount++;
							minY = objsPositions[l].y;
						}
					}
				}
			}
			// Each recursion shrinks sizes, the widest width and the row height by 4%. Spacing and
			// padding keep their size.
			if (needScale && fSumScale > 0.02f && !bNotScale)
			{
				fSumScale *= scaleStep;
				for (int m = 0; m < count; m++)
				{
					objsSizes[m].x *= scaleStep;
					objsSizes[m].y *= scaleStep;
				}
				objWidthMax *= scaleStep;
				maxHieghtIcon *= scaleStep;
				return CalculateObjsScaleAndPosition(ref objsPositions, objsSizes, objSpacing2, objsPadding, rectParentArea, bNotScale, newLines);
			}
			return fSumScale;
		}

		/// <summary>
		/// Equal cells in countColumn columns. When rowCount is 0, the row count is ceil(objsCount
		/// / countColumn). The vertical total uses padding as the gap between rows, while placement
		/// uses spacing.
		/// </summary>
		private static float CalculateObjsGridScaleAndPosition(ref Vector2[] objsPositions, Vector2 objsSizes, int objsCount, int countColumn, int rowCount, Vector2 objsPadding, Vector2 objsSpacing, Rect rectParentArea, bool isParentAlignUP, TaskUtils.Anchor ancor)
		{
			float totalWidth = 0f;
			float totalHeight = 0f;
			float scaleStep = 0.98f;
			bool needScale = false;
			if (rowCount == 0)
			{
				rowCount = Mathf.CeilToInt((float)objsCount / (float)countColumn);
			}
			// Padding and spacing shrink together with the size, so the total width falls by 2%
			// per step. Example: size 100, three columns, padding and spacing 10 in a 300-wide
			// area give 340. Seven steps (0.98^7 ≈ 0.868) bring it to about 295.
			totalWidth = objsPadding.x * 2f + (objsSizes.x + objsSpacing.x) * (float)countColumn - objsSpacing.x;
			totalHeight = objsPadding.y * 2f + (objsSizes.y + objsPadding.y) * (float)rowCount - objsPadding.y;
			if (totalWidth > rectParentArea.width)
			{
				needScale = true;
			}
			if (totalHeight > rectParentArea.height)
			{
				needScale = true;
			}
			if (needScale && fSumScale > 0.02f)
			{
				fSumScale *= scaleStep;
				Vector2 objsSizes2 = objsSizes * scaleStep;
				Vector2 objsPadding2 = objsPadding * scaleStep;
				Vector2 objsSpacing2 = objsSpacing * scaleStep;
				return CalculateObjsGridScaleAndPosition(ref objsPositions, objsSizes2, objsCount, countColumn, rowCount, objsPadding2, objsSpacing2, rectParentArea, isParentAlignUP, ancor);
			}
			int rowEnd = countColumn;
			int row = 0;
			float freeWidth = rectParentArea.width - totalWidth;
			// Centre anchors split the free width on both sides; left anchors start at the left
			// padding.
			float startX = (0f - rectParentArea.width) / 2f + freeWidth / 2f + objsPadding.x + objsSizes.x / 2f;
			if (ancor == TaskUtils.Anchor.MiddleLeft || ancor == TaskUtils.Anchor.LowerLeft || ancor == TaskUtils.Anchor.UpperLeft)
			{
				startX = (0f - rectParentArea.width) / 2f + objsPadding.x + objsSizes.x / 2f;
			}
			float freeHeight = rectParentArea.height - totalHeight;
			if (ancor == TaskUtils.Anchor.UpperCenter)
			{
				freeHeight = 0f;
			}
			// UpperCenter removes the free height so the grid hugs the top. isParentAlignUP
			// measures from y = 0 as the parent's top edge instead of from half the height.
			float startY = (isParentAlignUP ? (0f - freeHeight) / 2f - objsPadding.y - objsSizes.y / 2f : rectParentArea.height / 2f - freeHeight / 2f - objsPadding.y - objsSizes.y / 2f);
			for (int i = 0; i < objsCount; i++)
			{
				objsPositions[i].x = startX + (float)(i - countColumn * row) * (objsSizes.x + objsSpacing.x);
				objsPositions[i].y = startY - (float)row * (objsSizes.y + objsSpacing.y);
				// After each countColumn objects the row advances, and the next object returns to
				// column 0.
				if (i >= rowEnd - 1)
				{
					rowEnd += countColumn;
					row++;
				}
			}
			return fSumScale;
		}
	}
}
