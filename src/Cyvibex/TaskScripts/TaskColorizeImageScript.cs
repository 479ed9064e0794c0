/*
 * Runs a colouring task over one or more images, laid out as side-by-side slides that the user
 * swipes between. Start builds the task areas, and the SetTaskArea callback places one work area
 * per image, loads saved or fresh textures through Load_Png_ToArea, and creates the draw menu. The
 * preparePngTextures coroutine turns each texture into a four-byte-per-pixel buffer, plus an
 * optional one-byte region mask, and hands the current slide's buffers to the mobilePainter
 * component. FixedUpdate and LateUpdate copy the menu's colour, mode, brush and undo state to the
 * painter, and NextSlide and PrevSlide switch the painter to another slide's buffers. SaveResult
 * and LoadResult store each image as a PNG with its palette and painted flag, and the painted
 * percentage sets the diamond reward.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Cyvibex;
using Cyvibex.Common;
using Cyvibex.Models;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using SimpleJSON;
using DG.Tweening;
using System.IO;
using System;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using Consolation;
using Cyvibex.Handlers;
using Cyvibex.IO;

namespace Cyvibex.TaskScripts
{
	public class TaskColorizeImageScript : TaskScript
	{

		TaskColorizeImage task;

		GameObject DrawMenuPref;
		GameObject descrTextMeshObj;
		GameObject descr1teTextObj;

		GameObject[] goPics;
		GameObject[] svgPics;
		int[] imageIds;
		Color selColor = Color.white;
		int selectedSlide = 0;

		GameObject[] buttsToolBar;
		bool selColorMagic;

		GameObject hitObj;
		int countSVG = 0;

		GameObject bgHeaderArea;
		GameObject bgToolsArea;
		GameObject bgDragArea;
		GameObject oFooterArea;
		Rect rectFooterArea = new Rect(0f, 0f, 0f, 0f);
		string drawMenuPaints = "";

		GameObject _bgPaletteArea;
		GameObject[] bgWorkAreas;
		bool rasterMode;
		float brushScale = 1f;
		Rect rectHeaderArea = new Rect(0f, 0f, 0f, 0f);

		Transform tDrawMenu;
		DrawPanel sctDrawMenu;
		ColorUtils.DrawMode drawMode;
		bool isZoomEnable = true;
		/// <summary>
		/// Per-image completion percent, keyed by imageId and recorded once by
		/// GetTotalPaitedVal(true) during Load_Png_ToArea. SaveResult reads it for every image, so
		/// it must be filled before the first save.
		/// </summary>
		Dictionary<int, float> paintImagesProgressLast = new Dictionary<int, float>();
		/// <summary>
		/// Seconds-since-epoch timestamp per imageId. LoadResult restores it and SaveResult
		/// refreshes it whenever an image counts as newly painted.
		/// </summary>
		Dictionary<int, ulong> imagesTs = new Dictionary<int, ulong>();

		/// <summary>
		/// Wraps a byte array so that each slide can own one buffer in the arrays below.
		/// </summary>
		struct ArrPixels
		{
			public byte[] Pixels;
		}
		/// <summary>
		/// TexsPixels holds four bytes per pixel in A, R, G, B order, which is the data uploaded to
		/// the paint texture. TexsPixelsA holds one region-index byte per pixel in new-mask mode.
		/// </summary>
		ArrPixels[] TexsPixels;
		ArrPixels[] TexsPixelsA;

		/// <summary>
		/// One entry per slide, holding its colour table, display scale and painted flag. In
		/// new-mask mode the colour table is replaced by the region palette.
		/// </summary>
		pngAlfaSr[] pngsAlfa;
		Texture2D[] texsPaint;

		/// <summary>
		/// These are filled only when the task areas include a Title area, and
		/// UpdateTitleTextRaster indexes them by slide.
		/// </summary>
		string[] titlesRaster;
		string[] textsRaster;

		PinchZoom pinchZoomScript;
		float drawMenuHeight;

		/// <summary>
		/// Set when preparePngTextures starts; GetColorMask logs the time elapsed since then.
		/// </summary>
		float startTime = 0;
		private void ClosePrintView()
		{

		}

		/// <summary>
		/// When true, preparePngTextures reads region masks and palettes from ".map" and ".col"
		/// files next to the raster image instead of computing them.
		/// </summary>
		bool isFromFile;

		mobilePainter _mobilePainter;

		/// <summary>
		/// When true, only the first slide is loaded and prepared, and its pixels are copied
		/// without the whitening conversion.
		/// </summary>
		bool PreviewModeStrict;

		protected override void InitOnAwake()
		{
			base.InitOnAwake();

			// The painter is added at Awake so that it exists before preparePngTextures and the
			// slide methods call InitializePixels on it.
			_mobilePainter = gameObject.AddComponent<mobilePainter>();
			_mobilePainter.paintLayerMask = LayerMask.NameToLayer("Default");
		}

		void Start()
		{
			task = (TaskColorizeImage)InitCurrentTask();

			if (task == null)
				return;

			// With no images there is nothing to colour, so the task quits at once.
			if (task.images == null || task.images.Length == 0)
			{
				Debug.LogWarning("No images, exit!");
				Quit("");
				return;

			}

			imageIds = new int[task.images.Length];
			if (task.images.Length > 0)
			{
				for (int fileInx = 0; fileInx < imageIds.Length; fileInx++)
					imageIds[fileInx] = task.images[fileInx].imageId;
			}

			// The mode is decided from the first image only: an empty vector path puts the whole
			// task into raster mode.
			if (string.IsNullOrEmpty(task.images[0].vectorImagePath))
				rasterMode = true;

			if (!rasterMode && string.IsNullOrEmpty(task.images[0].vectorImagePath))
			{
				Debug.LogWarning("No imagePath found!");
				if (!PreviewMode) StopLoadingProcess(false);
				return;
			}

			// If the task has no main voiceover but the first image has one, that clip is loaded
			// now without playing it.
			if (string.IsNullOrEmpty(CurrentTask.voiceoverAudioPath) && task.images != null && task.images.Length > 0 && task.images[0].voiceoverAudioPath != null)
			{
				PlayNewVoiceOver(false);
			}

			CreateAreaScrollPrefab();
			// Setup continues in SetTaskArea once the areas are created.
			LoadTaskAreas(new TaskAreas(SetTaskArea));
		}

		void SetTaskArea(Task.Area[] areasData, BoxCollider bkgCollider)
		{
			for (int i = 0; i < areasData.Length; i++)
			{
				if (areasData[i].areaType == Task.AreaType.Title)
				{
					titlesRaster = new string[task.images.Length];
					textsRaster = new string[task.images.Length];
					for (int z = 0; z < task.images.Length; z++)
					{
						// Missing titles and texts become empty strings, which
						// UpdateTitleTextRaster treats as absent.
						titlesRaster[z] = task.images[z].title != null ? task.images[z].title : string.Empty;
						textsRaster[z] = task.images[z].text != null ? task.images[z].text : string.Empty;
					}
				}
			}

			if (oWorkArea == null || oHeaderArea == null || oWorkArea.GetComponent<tk2dSlicedSprite>() == null)
			{
				Debug.LogWarning("Error while create Area from backend!");
				Quit("");
				return;
			}

			// The upper-centre anchor, together with areaPosY below (the area's top edge), keeps
			// each slide's top edge where the original area's top edge was.
			oWorkArea.GetComponent<tk2dSlicedSprite>().anchor = tk2dBaseSprite.Anchor.UpperCenter;

			BoxCollider bc = oHeaderArea.GetComponent<BoxCollider>();
			rectHeaderArea.width = bc.size.x;
			rectHeaderArea.height = bc.size.y;

			countSVG = task.images.Length;
			bgWorkAreas = new GameObject[countSVG];

			float areaPosY = oWorkArea.transform.localPosition.y + oWorkArea.GetComponent<BoxCollider>().size.y / 2.0f;
			float areaWidth = CyvibexController.ScreenWidth;
			// Slides are separated by a gap of one percent of the screen width. With a width of
			// 1024, slide 2 sits at x = 2 * (1024 + 10.24) = 2068.48.
			float tabletOffsetX = CyvibexController.ScreenWidth / 100.0f;

			for (int z = 0; z < bgWorkAreas.Length; z++)
			{
				// Slide 0 reuses the backend work area, and every further slide is a clone of it.
				if (z == 0)
					bgWorkAreas[z] = oWorkArea;
				else
					bgWorkAreas[z] = (GameObject)Instantiate(oWorkArea);

				bgWorkAreas[z].name = "workArea_" + z;
				// set task area position
				bgWorkAreas[z].transform.localPosition = new Vector3(z * (areaWidth + tabletOffsetX), areaPosY, -2f);

				bgWorkAreas[z].GetComponent<tk2dSlicedSprite>().CreateBoxCollider = true;
				// The item id lets the drag area's ItemAnim identify each slide by index.
				bgWorkAreas[z].GetComponent<ItemAnim>().itemId = z;
			}

			selectedSlide = 0;

			Rect bgRectArea = new Rect(0f, 0f, 0f, 0f);
			bgDragArea = TaskUtils.CreateDragArea(prefAreaScroll, "dragArea", tabletOffsetX, out bgRectArea, new Color(0.1f, 0.9f, 0.1f, 0.5f), bgWorkAreas);
			// The drag area handles swiping between slides, so its mesh is hidden from view.
			bgDragArea.GetComponent<MeshRenderer>().enabled = false;

			// Load_Png_ToArea runs LoadResult, which sets drawMenuPaints from a saved result
			// before InstantDrawMenu reads it. The texture coroutines yield after each slide, so
			// their final step, which reads sctDrawMenu, runs after the menu exists.
			Load_Png_ToArea(bgWorkAreas, task.images.Length);
			InstantDrawMenu();
		}

		public override void RunTask(bool isRunPlayVoiceover = true)
		{
			base.RunTask();
			// Waits for the main voiceover before playing the current image's own clip.
			StartCoroutine(WhileMainVoiceOverPlay());
		}

		void InstantDrawMenu()
		{
			DrawMenuPref = (GameObject)Resources.Load("Prefabs/tk2d_1/DrawPanelNew");

			if (DrawMenuPref == null)
			{
				Debug.LogWarning("No DrawPanel prefab!");
				return;
			}

			tDrawMenu = Instantiate(DrawMenuPref, Vector3.zero, Quaternion.identity).transform;
			tDrawMenu.name = "DrawMenu";
			tDrawMenu.transform.parent = transform;
			sctDrawMenu = tDrawMenu.GetComponent<DrawPanel>();

			// Maps the task's menu mode to the panel mode, falling back to basic. The drawingOnly
			// setting below overrides any of these.
			DrawPanel.PanelMode pm = (task.menuMode == TaskColorizeImage.MenuMode.PencilFirst ? DrawPanel.PanelMode.pencilFirst :
					   (task.menuMode == TaskColorizeImage.MenuMode.BucketFirst ? DrawPanel.PanelMode.bucketFirst : DrawPanel.PanelMode.basic));

			if (task.drawingOnly)
				pm = DrawPanel.PanelMode.drawingOnly;

			// A palette restored from a saved result takes precedence over the task's default
			// palette.
			if (string.IsNullOrEmpty(drawMenuPaints))
				drawMenuPaints = task.paletteColors;

			sctDrawMenu.Init(pm, drawMenuPaints);
			// Copies the menu's initial selection so the painter starts with the same colour and
			// mode.
			selColor = sctDrawMenu.selectedColor;
			selColorMagic = sctDrawMenu.isMagicColor;
			drawMode = sctDrawMenu.eDrawMode;
		}

		IEnumerator StartAnim()
		{
			yield return new WaitForSeconds(0.5f);

			bgHeaderArea.GetComponent<ItemAnim>().animToTarget = true;
			float elapsedTime = 0.0f;
			// Waits until ItemAnim clears the flag, for at most 10 seconds, so a stalled animation
			// cannot hold the coroutine forever.
			while (bgHeaderArea.GetComponent<ItemAnim>().animToTarget)
			{
				elapsedTime += Time.deltaTime;
				if (elapsedTime >= 10.0f)
					break;

				yield return null;
			}
		}

		void Load_Png_ToArea(GameObject[] parentAreas, int pngCount)
		{
			goPics = new GameObject[pngCount];
			texsPaint = new Texture2D[pngCount];
			TexsPixels = new ArrPixels[pngCount];
			pngsAlfa = new pngAlfaSr[goPics.Length];

			TexsPixelsA = new ArrPixels[pngCount];

			string[] rasterPaths = new String[pngCount];
			Texture2D[] whiteTexsPaint = new Texture2D[pngCount];

			bool hasEmptyTexture = false;
			for (int p = 0; p < pngCount; p++)
			{
				rasterPaths[p] = task.images[p].rasterImagePath;
				// An image with no raster path is allowed only in drawing-only tasks, where it
				// becomes a blank white canvas of 1024 pixels square (2048 when BestResolution
				// exceeds 768). Otherwise the task quits.
				if (rasterPaths[p] == null)
				{
					if (task.drawingOnly)
					{
						int whiteTextureSize = (int.Parse(Settings.BestResolution) <= 768) ? 1024 : 2048;
						Texture2D whiteTexture = new Texture2D(whiteTextureSize, whiteTextureSize, TextureFormat.ARGB32, false);
						Color32[] colors = new Color32[whiteTextureSize * whiteTextureSize];
						for (int p1 = 0; p1 < colors.Length; p1++)
							colors[p1] = Color.white;

						whiteTexture.SetPixels32(colors);
						whiteTexture.Apply(false);
						whiteTexsPaint[p] = whiteTexture;
						hasEmptyTexture = true;
					}
					else
					{
						Quit("");
						return;
					}
				}
			}

			// LoadResult true means saved textures are already in texsPaint, so no whitening is
			// done. In new-mask mode the clean originals are still fetched, because region masks
			// must be built from the unpainted art. LoadResult false means fresh images, which go
			// through the conversion.
			if (LoadResult())
			{
				// The blank canvases serve here only as mask sources; the painted surfaces are the
				// saved textures.
				if (hasEmptyTexture)
					StartCoroutine(preparePngTextures(parentAreas, pngCount, false, whiteTexsPaint));
				else
					if (task.newMaskMode)
				{
					Storage.GetTextures(
						rasterPaths,
						delegate (Texture2D[] textures)
						{
							Resources.UnloadUnusedAssets();
							StartCoroutine(preparePngTextures(parentAreas, pngCount, false, textures));
						}
						);
				}
				else
					StartCoroutine(preparePngTextures(parentAreas, pngCount, false));
			}
			else
			{
				if (hasEmptyTexture)
				{
					texsPaint = whiteTexsPaint;
					StartCoroutine(preparePngTextures(parentAreas, pngCount, true));
				}
				else
					Storage.GetTextures(
						rasterPaths,
						delegate (Texture2D[] textures)
						{
							texsPaint = textures;
							Resources.UnloadUnusedAssets();
							StartCoroutine(preparePngTextures(parentAreas, pngCount, true));
						}
						);
			}

			// Entries not loaded yet count as 0 here. A start value of 75 or more is treated as
			// 100, so with a reward of 10 and 60 percent painted, the points already earned are
			// round(10 * 0.6) = 6.
			int totalPaintedVal = (int)GetTotalPaitedVal(true);
			if (totalPaintedVal >= 75)
				totalPaintedVal = 100;
			pointsAtTaskStart = Mathf.RoundToInt(CyvibexController.diamondsRewardForColorize * (totalPaintedVal / 100.0f));
		}

		/// <summary>
		/// Builds one byte per pixel naming the pixel's colour region. Outline pixels, which match
		/// a non-colourable colour on r, g and b, keep 0. Other pixels get their colour's index in
		/// colorList, which holds 50 entries. Alpha is ignored when comparing.
		/// </summary>
		byte[] GetColorMask(Texture2D texture, out Color32[] colorList, int picIdx)
		{
			int width = texture.width;
			int height = texture.height;
			byte[] result = new byte[width * height];
			colorList = new Color32[50];
			int k = 0, c = 0;
			bool userPaletteExide = false;
			var colorsSrc = texture.GetPixels32();
			// preset caches the last colourable colour and its index, so runs of identical pixels
			// skip the palette search. presetVal starts at -1, so nothing matches before the first
			// region is found.
			Color32 preset = new Color32(1, 2, 3, 4), selectedColor;
			int presetVal = -1;
			for (int i = 0; i < height; i++)
			{
				for (int j = 0; j < width; j++)
				{
					selectedColor = colorsSrc[k];

					if ((selectedColor.r == preset.r) && (selectedColor.b == preset.b) &&
						(selectedColor.g == preset.g) && presetVal >= 0)
					{
						result[k] = (byte)presetVal;
						k++;
						continue;
					}

					bool isOutline = false;
					for (int p = 0; p < task.nonColorableColors.Length; p++)
						if ((selectedColor.r == task.nonColorableColors[p].r) &&
							(selectedColor.g == task.nonColorableColors[p].g) &&
							(selectedColor.b == task.nonColorableColors[p].b))
							isOutline = true;
					for (int p = 0; p < 1; p++)
					{
						if (!isOutline)
						{
							int colVal = -1;
							for (int p1 = 0; p1 < colorList.Length; p1++)
							{
								if ((colorList[p1].r == selectedColor.r) && (colorList[p1].g == selectedColor.g) &&
									(colorList[p1].b == selectedColor.b))
								{
									colVal = p1;
									break;
								}
							}
							if (colVal == -1)
							{
								// c is incremented before storing, so new colours take indexes 1
								// to 49. For a row of red, red, blue, the first red gets 1, the
								// second red hits the cache, and blue gets 2.
								c++;
								if (c >= colorList.Length)
								{
									// Once the palette is full, a pixel with a further new colour
									// keeps 0 and the scan moves on. Later pixels whose colours
									// are already listed still map normally.
									userPaletteExide = true;
									break;
								}
								colorList[c] = selectedColor;
								colVal = c;
							}
							result[k] = (byte)colVal;
							preset = selectedColor;
							presetVal = colVal;
						}
					}
					k++;
				}
			}

			if (userPaletteExide)
			{
				if (Settings.DeveloperMode)
				{
					Handlers.MessageBox.Show("!!! The number of different colors exceeds the threshold of 50", "TaskColorize");
				}
				Dbg.LogDevWarning("The number of different colors exceeds the threshold of 50", "colors exceeds the threshold", "picIdx=" + picIdx);
			}
			Debug.Log("--------- create colorMask of texture(" + width + "*" + height + ")  took " + ((Time.realtimeSinceStartup - startTime) * 1000f).ToString("f3") + "ms");
			return result;
		}

		/// <summary>
		/// Prepares one slide per frame. A null texture, or any slide after the first in strict
		/// preview, stops the loop early, and the painter is then never initialised.
		/// </summary>
		IEnumerator preparePngTextures(GameObject[] parentAreas, int pngCount, bool needsConversion, Texture2D[] texturesOrigin = null)
		{
			int loadedCnt = 0;
			startTime = Time.realtimeSinceStartup;

			for (int g = 0; g < goPics.Length; g++)
			{
				if (PreviewModeStrict && g > 0)
					break;

				if (texsPaint[g] == null)
					break;

				// When no colour table exists yet, getAlfaTex builds one from the texture's alpha
				// values.
				if (pngsAlfa[g].colors == null)
					getAlfaTex(g, texsPaint[g]);

				int w = texsPaint[g].width;
				int h = texsPaint[g].height;

				// A 2048-high texture gives a brush scale of 2, and smaller textures a
				// proportionally smaller one.
				brushScale = h / 1024f;

				// The buffer has 4 bytes per pixel in A, R, G, B order, matching the ARGB32
				// textures created in this file.
				TexsPixels[g].Pixels = new byte[w * h * 4];
				Color32[] colorsTex = null;
				if (task.newMaskMode)
				{
					TexsPixelsA[g].Pixels = new byte[w * h];

					if (isFromFile)
					{
						string maskPath = task.images[g].rasterImagePath + ".map";
						byte[] maskBytes = Storage.ReadBytes(maskPath);
						if (maskBytes == null)
						{
							Destroy(bgDragArea);
							Quit("");
							Debug.LogError("File " + maskPath + " not found!");
							yield break;
						}


						// A mask file whose length differs from width times height is ignored,
						// leaving an all-zero mask.
						if (maskBytes.Length == TexsPixelsA[g].Pixels.Length)
							TexsPixelsA[g].Pixels = maskBytes;

						string colPath = task.images[g].rasterImagePath + ".col";
						byte[] bytesCol = Storage.ReadBytes(colPath);
						// The ".col" file stores each palette colour as 4 bytes in a, r, g, b
						// order.
						colorsTex = new Color32[bytesCol.Length / 4];
						int k = 0;
						for (int c = 0; c < colorsTex.Length; c++)
						{
							colorsTex[c].a = bytesCol[k];
							colorsTex[c].r = bytesCol[k + 1];
							colorsTex[c].g = bytesCol[k + 2];
							colorsTex[c].b = bytesCol[k + 3];
							k += 4;
						}
					}
					else
					{
						byte[] bytesMask;
						// Masks come from the original art when it was supplied, so that saved
						// paint does not create extra regions.
						if (texturesOrigin != null && texturesOrigin[g] != null)
							bytesMask = GetColorMask(texturesOrigin[g], out colorsTex, g);
						else
							bytesMask = GetColorMask(texsPaint[g], out colorsTex, g);

						TexsPixelsA[g].Pixels = bytesMask;
					}
				}

				int k1 = 0;
				int k2 = 0;

				Color32[] argbColors = texsPaint[g].GetPixels32();
				if (needsConversion && !PreviewModeStrict)
				{
					k1 = 0;
					k2 = 0;
					// Whitening for fresh images: a pixel that exactly matches a non-colourable
					// colour, alpha included, keeps its RGB. Every other pixel becomes white with
					// its original alpha.
					if (task.newMaskMode)
					{
						for (int i = 0; i < h; i++)
							for (int j = 0; j < w; j++)
							{
								bool isAlphaUse = false;
								for (int p = 0; p < task.nonColorableColors.Length; p++)
								{
									if ((argbColors[k2].r == task.nonColorableColors[p].r) && (argbColors[k2].g == task.nonColorableColors[p].g) &&
										(argbColors[k2].b == task.nonColorableColors[p].b) && (argbColors[k2].a == task.nonColorableColors[p].a))
									{
										isAlphaUse = true;
										break;
									}
								}
								TexsPixels[g].Pixels[k1] = argbColors[k2].a;
								if (!isAlphaUse)
								{
									TexsPixels[g].Pixels[k1 + 1] = 255;
									TexsPixels[g].Pixels[k1 + 2] = 255;
									TexsPixels[g].Pixels[k1 + 3] = 255;
								}
								else
								{
									TexsPixels[g].Pixels[k1 + 1] = argbColors[k2].r;
									TexsPixels[g].Pixels[k1 + 2] = argbColors[k2].g;
									TexsPixels[g].Pixels[k1 + 3] = argbColors[k2].b;
								}

								k1 += 4;
								k2++;
							}
					}
					else
					{
						for (int i = 0; i < h; i++)
						{
							for (int j = 0; j < w; j++)
							{
								bool isAlphaUse = false;
								// Old mode: only fully opaque pixels (alpha 255) keep their colour
								// as outline, and all others are whitened.
								if (argbColors[k2].a == 0xff)
									isAlphaUse = true;

								TexsPixels[g].Pixels[k1] = argbColors[k2].a;
								if (!isAlphaUse)
								{
									TexsPixels[g].Pixels[k1 + 1] = 255;
									TexsPixels[g].Pixels[k1 + 2] = 255;
									TexsPixels[g].Pixels[k1 + 3] = 255;
								}
								else
								{
									TexsPixels[g].Pixels[k1 + 1] = argbColors[k2].r;
									TexsPixels[g].Pixels[k1 + 2] = argbColors[k2].g;
									TexsPixels[g].Pixels[k1 + 3] = argbColors[k2].b;
								}
								k1 += 4;
								k2++;
							}
						}
					}
				}
				else
				{
					// Saved results and strict previews are copied unchanged, keeping the user's
					// paint.
					k1 = 0;
					for (int i = 0; i < h; i++)
					{
						for (int j = 0; j < w; j++)
						{
							TexsPixels[g].Pixels[k1] = argbColors[k2].a;
							TexsPixels[g].Pixels[k1 + 1] = argbColors[k2].r;
							TexsPixels[g].Pixels[k1 + 2] = argbColors[k2].g;
							TexsPixels[g].Pixels[k1 + 3] = argbColors[k2].b;
							k1 += 4;
							k2++;
						}
					}
				}

				if (task.newMaskMode)
					pngsAlfa[g].colors = colorsTex;

				texsPaint[g].filterMode = FilterMode.Point;
				texsPaint[g].wrapMode = TextureWrapMode.Clamp;

				// A texture named "web" is replaced with a fresh ARGB32 texture of the same size.
				// Mipmaps are requested unless it is a square power of two from 128 to 8192.
				if (texsPaint[g].name == "web")
				{
					bool isPOW2 = false;
					for (int i = 7; i <= 13; i++)
					{
						if (texsPaint[g].width == Mathf.Pow(2, i))
							isPOW2 = true;
					}

					Debug.Log(texsPaint[g].width + " x " + texsPaint[g].height);
					bool isMipMapReq = !(isPOW2 && texsPaint[g].width == texsPaint[g].height);
					texsPaint[g] = new Texture2D(texsPaint[g].width, texsPaint[g].height, TextureFormat.ARGB32, isMipMapReq, false);
				}

				if (Settings.LoadAllFromWeb)
					texsPaint[g].SetPixelData(TexsPixels[g].Pixels, 0);
				else
					texsPaint[g].LoadRawTextureData(TexsPixels[g].Pixels);

				texsPaint[g].Apply(false);

				goPics[g] = TaskUtils.CreateSpriteQuad(texsPaint[g], new Vector2(w, h));

				goPics[g].transform.parent = parentAreas[g].transform;
				var vp = goPics[g].transform.localPosition; vp.z = -100f; goPics[g].transform.localPosition = vp;

				goPics[g].AddComponent<MeshCollider>();
				goPics[g].name = "goPic_" + g;

				// Fits the width to the screen first. If the collider height times that scale
				// overflows the area, it fits the height instead. For example, with a 1024 screen
				// and a 2048 square, sc is 0.5; with an area 800 high, sc becomes 800 / 2048 ≈
				// 0.39.
				float sc = CyvibexController.ScreenWidth / texsPaint[g].width;
				if ((goPics[g].GetComponent<MeshCollider>().bounds.size.y * sc) > parentAreas[g].GetComponent<BoxCollider>().size.y)
					sc = parentAreas[g].GetComponent<BoxCollider>().size.y / texsPaint[g].height;

				goPics[g].transform.localScale = new Vector3(sc, sc, 1);
				pngsAlfa[g].scaleTex = sc;
				// Centred horizontally and shifted down by half the area height, with z -100
				// placing it in front of the area.
				var va = goPics[g].transform.localPosition; va.x = 0; va.y = -parentAreas[g].GetComponent<tk2dSlicedSprite>().dimensions.y / 2;
				goPics[g].transform.localPosition = va;
				goPics[g].AddComponent<PinchZoom>();


				loadedCnt++;
				// The task becomes visible after the first slide, without waiting for the rest.
				if (loadedCnt == 1)
					SetThisTask();
				Resources.UnloadUnusedAssets();
				yield return null;
			}

			if (loadedCnt != goPics.Length)
				Debug.LogWarning("Some of Png were not loaded (loadedCnt " + loadedCnt + "!=" + goPics.Length + "), needsConversion is " + needsConversion);
			else
			{
				// Only the current slide is given to the painter. NextSlide and PrevSlide repeat
				// this call for other slides.
				_mobilePainter.InitializePixels(goPics[selectedSlide].name, texsPaint[selectedSlide], TexsPixels[selectedSlide].Pixels, TexsPixelsA[selectedSlide].Pixels, task.nonColorableColors, pngsAlfa[selectedSlide], selectedSlide);
				_mobilePainter.paintColor = selColor;
				_mobilePainter.isDrawingOnly = task.drawingOnly;
				_mobilePainter.paintColorMagic = selColorMagic;
				SetZoomEnable(selectedSlide);

				drawMode = sctDrawMenu.eDrawMode;
				_mobilePainter.drawMode = drawMode;
				if (task.drawingOnly)
					SetMagicMode();
			}
		}

		void SetThisTask()
		{
			SetTask();
			UpdateTitleTextRaster(0);
		}

		public void MarkImageAsPainted(bool value)
		{
			// Flags the current slide, then re-evaluates whether every image is painted.
			pngsAlfa[selectedSlide].isWasPaint = value;
			CheckIsAllImagesPainted();
		}

		bool isAllPaintedStatus;
		/// <summary>
		/// Done status requires every slide's painted flag. While a result is loading, the status
		/// is left alone and only the exit star score is suppressed.
		/// </summary>
		void CheckIsAllImagesPainted(bool isResultLoading = false)
		{
			isAllPaintedStatus = true;
			for (int z = 0; z < pngsAlfa.Length; z++)
				if (!pngsAlfa[z].isWasPaint)
				{
					isAllPaintedStatus = false;
					break;
				}

			if (!isResultLoading)
				SetState(isAllPaintedStatus);
			else
				bShowStarScoreOnExit = false;
		}

		byte[] ReadBytes(string path)
		{
			// Returns the whole file, or null when the path does not exist.
			if (File.Exists(path))
			{
				var stream = File.OpenRead(path);
				byte[] rr = new byte[stream.Length];
				stream.Read(rr, 0, rr.Length);
				stream.Close();

				return rr;
			}
			return null;
		}

		/// <summary>
		/// Builds a 256-entry table indexed by alpha value from pixels with alpha below 254. When
		/// several pixels share an alpha, the last one scanned wins.
		/// </summary>
		void getAlfaTex(int inxTex, Texture2D tex)
		{
			var colors = tex.GetPixels32();
			pngsAlfa[inxTex].colors = new Color32[256];
			for (var i = 0; i < colors.Length; i++)
			{
				var color = colors[i];
				if (color.a < 254)
				{
					var index = color.a;
					pngsAlfa[inxTex].colors[index] = color;
				}
			}
		}

		public override void SetPause(bool value)
		{
			base.SetPause(value);

			if (sctDrawMenu != null)
			{
				sctDrawMenu.SetPauseDraw(value);
			}

			// Pausing hides the done bar, and resuming does not re-show it.
			if (value)
			{
				if (DoneBar.IsInstance)
					DoneBar.Instance.Hide();
			}
		}

		void FixedUpdate()
		{
			// Nothing runs until SetZoomEnable has picked the current slide's zoom script.
			if (pinchZoomScript == null)
				return;
			else
				pinchZoomScript.enabled = true;

			// The zoom request is consumed here and toggles between zoomed in and out.
			if (sctDrawMenu.zoomPressed)
			{
				sctDrawMenu.zoomPressed = false;

				if (zoomedIn)
					pinchZoomScript.ZoomOut(PERCENT_WIDTH_TO_MOVE_IN);
				else
					pinchZoomScript.ZoomIn(PERCENT_WIDTH_TO_MOVE_IN);

				zoomedIn = !zoomedIn;
			}


			if (_mobilePainter != null)
			{
				_mobilePainter.drawMode = drawMode;
				_mobilePainter.paintColor = selColor = sctDrawMenu.selectedColor;
				// Brush size is in texture pixels: it grows with texture resolution and shrinks
				// with zoom, so it keeps its on-screen size. For example, a menu size of 20 with a
				// brush scale of 2 and a zoom of 2 gives 20.
				_mobilePainter.SetBrushSize((int)(sctDrawMenu.BrushSize * brushScale / pinchZoomScript.zoom));
				// Magic colour is switched off while erasing.
				_mobilePainter.paintColorMagic = (selColorMagic && !(drawMode == ColorUtils.DrawMode.Erase) ? true : false);
			}
		}

		void LateUpdate()
		{
			if (PreviewMode || _pause || !_loaded)
				return;

			// Menu state is read when the pointer is released, which is when a menu tap completes.
			// Undo is consumed once per press.
			if (InputS.GetMouseButtonUp(0) && tDrawMenu != null && sctDrawMenu != null)
			{
				selColor = sctDrawMenu.selectedColor;
				selColorMagic = sctDrawMenu.isMagicColor;
				drawMode = sctDrawMenu.eDrawMode;
				if (_mobilePainter != null)
					if (sctDrawMenu.undoPressed)
					{
						sctDrawMenu.undoPressed = false;
						_mobilePainter.DoUndo();
					}

				if (task.drawingOnly)
					SetMagicMode();
			}
		}

		Coroutine SetMagicColorsForDrawOnlyCo;
		/// <summary>
		/// Keeps at most one random-colour coroutine running, starting it for magic colour and
		/// stopping it otherwise.
		/// </summary>
		void SetMagicMode()
		{
			if (_mobilePainter == null)
				return;

			if (selColorMagic)
			{
				if (SetMagicColorsForDrawOnlyCo == null)
					SetMagicColorsForDrawOnlyCo = StartCoroutine(SetMagicColorsForDrawOnlyIe());
			}
			else
			{
				if (SetMagicColorsForDrawOnlyCo != null)
				{
					StopCoroutine(SetMagicColorsForDrawOnlyCo);
					SetMagicColorsForDrawOnlyCo = null;
				}
			}
		}

		IEnumerator SetMagicColorsForDrawOnlyIe()
		{
			while (selColorMagic)
			{
				// Picks a new random colour every physics step while magic colour is on.
				_mobilePainter.paintColor = new Color32((byte)UnityEngine.Random.Range(0, 255), (byte)UnityEngine.Random.Range(0, 255), (byte)UnityEngine.Random.Range(0, 255), 1);
				yield return new WaitForFixedUpdate();
			}
			SetMagicColorsForDrawOnlyCo = null;
		}

		bool isMainVoiceOverPlaying = false;
		string currentVoPath = null;

		int tapCount;
		float paintTime;
		int pointsAtTaskStart;
		float timeOnDown;
		bool startTap;
		void Update()
		{
			// The base update is told to keep updating even after the task is done.
			updateForceIfDone = true;
			if (!InitBaseTaskUpdate(false, true))
				return;

			if (rasterMode)
			{
				if (InputS.GetMouseButtonDown(0))
				{
					RaycastHit hit;
					if (Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(InputS.mousePosition), out hit))
					{
						string objectName = hit.collider.name;
						// Only presses on a picture quad, named "goPic_n", start a tap. They also
						// close any open hint or done panel.
						if (!string.IsNullOrEmpty(objectName) && (objectName.IndexOf("goPic") > -1))
						{
							timeOnDown = Time.time;
							startTap = true;
							if (HintsPanel.IsInstance && HintsPanel.Instance.IsPanelShown)
								HintsPanel.Instance.HidePanel();
							if (DonePanel.IsInstance && DonePanel.Instance.IsPanelShown)
								DonePanel.Instance.HidePanel();
						}
					}
				}
				else if (InputS.GetMouseButtonUp(0) && startTap)
				{
					startTap = false;

					tapCount++;
					paintTime += Time.time - timeOnDown;

					// tapCount has just been incremented, so every completed tap on a picture
					// switches the bar to check-mark mode.
					if (tapCount > 0 || paintTime > 1.0f)
					{
						CyvibexController._NavigationBar.SetCheckMarkMode();
						StopForwardNextTask();
					}
				}
			}
		}

		void UpdateTitleTextRaster(int selSlide)
		{
			if (titleBubbleScript == null)
				return;

			// Picks the bubble text. Title "A" with text "B" gives "A[B]"; text alone gives "B";
			// neither gives the task title with an optional "[subtitle]".
			string mainTitle = task.title + (!string.IsNullOrEmpty(task.subtitle) ? "[" + task.subtitle + "]" : string.Empty);
			string instTxt = !string.IsNullOrEmpty(textsRaster[selSlide]) ? textsRaster[selSlide] : string.Empty;
			string imgTitle = !string.IsNullOrEmpty(titlesRaster[selSlide]) ? titlesRaster[selSlide] + (instTxt != string.Empty ? "[" + instTxt + "]" : string.Empty) : (instTxt != string.Empty ? instTxt : mainTitle);
			titleBubbleScript.BubbleAllUpdate(imgTitle, "", bubleAreaSize, false);
			TitleBubbleWidthUpdate(imgTitle);
		}

		IEnumerator WhileMainVoiceOverPlay()
		{
			// Waits for the main voiceover, with a one-second pause before and after it, and holds
			// while the task is paused.
			if (!string.IsNullOrEmpty(CurrentTask.voiceoverAudioPath))
			{
				isMainVoiceOverPlaying = true;
				yield return new WaitForSeconds(1.0f);
				while (CyvibexController.voiceOverAudio.IsPlaying() || _pause)
					yield return null;

				if (CyvibexController.voiceOverAudio)
					CyvibexController.voiceOverAudio.StopAudio();

				isMainVoiceOverPlaying = false;
				yield return new WaitForSeconds(1.0f);
			}

			while (_pause)
				yield return null;

			// The current image's clip plays immediately only while the task is not yet done.
			if (task.images[selectedSlide].voiceoverAudioPath != null)
				PlayNewVoiceOver(currStatus < TaskResult.Status.Done);
		}

		public override bool NextSlide()
		{
			if (Cyvibex.Utils.HandHelper.isInAutoTest)
				ShowHelper(false);

			// Refreshes the answer count before leaving the slide.
			CheckAllCorrect();
			CyvibexController.soundControl.PlayRandomAudio(CyvibexController.soundControl.pageFlip, "pageFlip_");
			// The drag animation returns the new index, or -1 when there is no next slide.
			selectedSlide = bgDragArea.GetComponent<ItemAnim>().animToNextItemDrag();

			// On the last slide, the forward timer depends on status. Done shows it at once. Below
			// FullyViewed it runs for 15 seconds and then marks the task viewed. Otherwise it is
			// cleared.
			if (selectedSlide == bgWorkAreas.Length - 1)
			{
				if (currStatus == TaskResult.Status.Done)
				{
					frwButtonTScript.SetCircleTimer(0, true, CyvibexController.ButtonTypes.NoIcon);
				}
				else if (currStatus < TaskResult.Status.FullyViewed)
				{
					frwButtonTScript.SetCircleTimer(15, false, CyvibexController.ButtonTypes.NoIcon).OnEndTimer(delegate
					{
						SetViewed();
					});
				}
				else
				{
					frwButtonTScript.SetCircleTimer(-1, false, CyvibexController.ButtonTypes.NoIcon);
				}
			}

			if (selectedSlide == -1)
			{
				selectedSlide = bgWorkAreas.Length - 1;
				return false;
			}

			if (DonePanel.IsInstance && CurrStatus == TaskResult.Status.Done)
			{
				DonePanel.Instance.HidePanel(0.5f);
				StartCoroutine(SetDoneDisable());
			}

			if (rasterMode)
			{
				// Textures may still be loading, so the slide change is refused until every buffer
				// exists.
				if (goPics == null || texsPaint == null || TexsPixels == null || TexsPixelsA == null || pngsAlfa == null || task.nonColorableColors == null)
					return false;

				_mobilePainter.InitializePixels(goPics[selectedSlide].name, texsPaint[selectedSlide], TexsPixels[selectedSlide].Pixels, TexsPixelsA[selectedSlide].Pixels, task.nonColorableColors, pngsAlfa[selectedSlide], selectedSlide);
				UpdateTitleTextRaster(selectedSlide);
				SetZoomEnable(selectedSlide);
			}

			// A slide's clip does not interrupt the main voiceover.
			if (task.images[selectedSlide].voiceoverAudioPath != null && !isMainVoiceOverPlaying)
			{
				CyvibexController.voiceOverAudio.StopAudio();
				PlayNewVoiceOver(true);
			}
			ResetShareCounters();
			return true;
		}

		void PlayNewVoiceOver(bool isPlayImmediately = true)
		{
			// A new clip is fetched only when the path changes. The callback destroys the previous
			// source before installing the new one. The same path simply replays the loaded
			// source.
			if (currentVoPath != task.images[selectedSlide].voiceoverAudioPath)
			{
				currentVoPath = task.images[selectedSlide].voiceoverAudioPath;
				Storage.GetAudioSource(task.images[selectedSlide].voiceoverAudioPath,
					delegate (StreamingAudioSourceInterop source)
					{
						if (CyvibexController.voiceOverAudio.audioSource != null)
						{
							CyvibexController.voiceOverAudio.audioSource.Destroy();
						}

						CyvibexController.voiceOverAudio.audioSource = source;

						if (source != null)
						{
							CyvibexController.voiceOverAudio.audioSource.outputGroup = CyvibexController.soundControl.voiceGroup;
							if (isPlayImmediately)
							{
								CyvibexController.voiceOverAudio.PlayAudio(false);
							}
						}
					}
				);
			}
			else
			{
				if (CyvibexController.voiceOverAudio.audioSource != null & isPlayImmediately)
				{
					CyvibexController.voiceOverAudio.PlayAudio(false);
				}
			}
		}

		protected override void OnDoneButtonClick(bool isDone)
		{
			if (isDone)
			{
				isCorrectAllAnswers = true;
				CurrStatus = TaskResult.Status.Done;
			}
			ResetShareCounters();
		}

		/// <summary>
		/// Resets the tap and paint-time counters that Update uses, on every slide change or done
		/// click.
		/// </summary>
		void ResetShareCounters()
		{
			tapCount = 0;
			paintTime = 0.0f;
		}

		bool zoomedIn = false;
		void SetZoomEnable(int idx)
		{
			// Every quad's zoom is reinitialised and disabled, then only the selected slide's is
			// enabled. FixedUpdate also uses it for brush scaling.
			for (int i = 0; i < goPics.Length; i++)
				if (goPics[i] != null && goPics[i].GetComponent<PinchZoom>() != null)
				{
					goPics[i].GetComponent<PinchZoom>().Init(-CyvibexController.ScreenHeight / 2.0f + CyvibexController.GetNaviBarHeight() + drawMenuHeight);
					goPics[i].GetComponent<PinchZoom>().enabled = false;
				}
			pinchZoomScript = goPics[idx].GetComponent<PinchZoom>();

			if (isZoomEnable && pinchZoomScript != null)
			{
				pinchZoomScript.enabled = true;
			}
		}

		IEnumerator SetDoneDisable()
		{
			yield return new WaitForSeconds(0.2f);
		}

		public override bool PrevSlide()
		{
			// The forward timer is updated before moving back, since the user is leaving the last
			// slide.
			if (selectedSlide <= bgWorkAreas.Length - 1)
			{
				if (currStatus == TaskResult.Status.Done)
				{
					frwButtonTScript.SetCircleTimer(0, true, CyvibexController.ButtonTypes.NoIcon);
				}
				else
				{
					frwButtonTScript.SetCircleTimer(-1, false, CyvibexController.ButtonTypes.NoIcon);
				}
			}

			CyvibexController.soundControl.PlayRandomAudio(CyvibexController.soundControl.pageFlip, "pageFlip_");
			selectedSlide = bgDragArea.GetComponent<ItemAnim>().animToPrevItemDrag();

			// -1 means there is no previous slide, so the index is kept at 0.
			if (selectedSlide == -1)
			{
				selectedSlide = 0;
				return false;
			}

			if (rasterMode)
			{
				_mobilePainter.InitializePixels(goPics[selectedSlide].name, texsPaint[selectedSlide], TexsPixels[selectedSlide].Pixels, TexsPixelsA[selectedSlide].Pixels, task.nonColorableColors, pngsAlfa[selectedSlide], selectedSlide);
				UpdateTitleTextRaster(selectedSlide);
				SetZoomEnable(selectedSlide);
			}

			if (task.images[selectedSlide].voiceoverAudioPath != null && !isMainVoiceOverPlaying)
			{
				CyvibexController.voiceOverAudio.StopAudio();
				PlayNewVoiceOver(true);
			}
			ResetShareCounters();
			return true;
		}

		public override void ShowShareDialogForPicture(Bounds scrShotBounds, bool isAfterGoFwd)
		{
			if (DiamondScorePanel.Instance != null)
			{
				DiamondScorePanel.Instance.HidePanel();
			}

			StartCoroutine(ShowShareDialog(isAfterGoFwd));
		}

		IEnumerator ShowShareDialog(bool isAfterGoFwd)
		{
			yield return null;
			if (_bgPaletteArea != null)
			{
				int inx = 0;
				ItemAnim itemScpt = _bgPaletteArea.GetComponent<ItemAnim>();
				// Waits for the palette area's start animation, for at most 200 frames.
				while (itemScpt.animToStart)
				{
					if (++inx > 200)
						break;
					yield return null;
				}
			}

			SharingDialog.CreateAndShow(texsPaint[selectedSlide], false, new Bounds());
			SharingDialog.instance.isAfterShareGoForward = isAfterGoFwd;
			// The caption is the slide's text in raster mode, otherwise the description text
			// object's text.
			SharingDialog.titleTextForSend = rasterMode ? (textsRaster != null ? textsRaster[selectedSlide] : "") : (descrTextMeshObj != null ? descrTextMeshObj.GetComponent<ISunText>().text : "");
		}

		byte[] GetPrintTextureBytes(float scale)
		{
			// Converts the drag area's distance from the top of the screen into pixels. The
			// capture then covers the screen from the bottom edge up to that point; ReadPixels
			// reads the active render target.
			int yOffsetInPixels = Mathf.RoundToInt(((CyvibexController.ScreenHeight / 2.0f) - bgDragArea.transform.position.y) / UnitsPerPixel + 1f);
			Rect sourceRect = new Rect(0, 0, Screen.width, Screen.height - yOffsetInPixels);

			int w = (int)sourceRect.width;
			int h = (int)sourceRect.height;
			Texture2D tex2D = new Texture2D(w, h, TextureFormat.RGB24, false);
			tex2D.ReadPixels(sourceRect, 0, 0);
			tex2D.Apply();

			byte[] textureBytes = tex2D.EncodeToPNG();
			Destroy(tex2D);
			return textureBytes;
		}

		Texture2D GetTextureForDialog(Vector2 size)
		{
			// RGB24 copy of the current slide, so the shared image has no alpha.
			Texture2D tex = new Texture2D(texsPaint[selectedSlide].width, texsPaint[selectedSlide].height, TextureFormat.RGB24, false);
			tex.SetPixels32(texsPaint[selectedSlide].GetPixels32());

			tex.Apply(false);
			return tex;
		}

		protected override void OnDestroyTask()
		{
			base.OnDestroyTask();
			// Releases the textures held by each picture quad.
			for (int i = 0; goPics != null && i < goPics.Length; i++)
				if (goPics[i] != null)
					TaskUtils.RemoveTexture(goPics[i].GetComponent<Renderer>());

			SharingDialog.Hide();
			DoneBar.DestroyGO();
		}

		protected override void OnLowMemory()
		{
			base.OnLowMemory();
			if (_mobilePainter != null)
				_mobilePainter.OnLowMemory();
		}

		void CheckAllCorrect()
		{
			int paintedCount = 0;
			for (int i = 0; i < pngsAlfa.Length; i++)
				if (pngsAlfa[i].isWasPaint)
					paintedCount++;

			// The number of images flagged as painted counts as the number of answers given.
			SelectedAnswCount = paintedCount;
			if (answerItemsAreaScrt != null)
				answerItemsAreaScrt.SetAnswerSelected(SelectedAnswCount, minAnswerCount, true);
		}

		float GetTotalPaitedVal(bool onStart = false)
		{
			if (onStart)
				paintImagesProgressLast.Clear();

			float completionSum = 0f;
			for (int fileIdx = 0; fileIdx < imageIds.Length; fileIdx++)
			{
				int imageId = imageIds[fileIdx];
				float completionCurr = ExtensionMethods.RoundUp(CheckPercentPixelsPainted(fileIdx), 1);
				if (onStart)
					paintImagesProgressLast.Add(imageId, completionCurr);
				completionSum += completionCurr;
			}
			// Averages each image's percent, rounded up to one decimal. With onStart set it also
			// records the baseline that SaveResult compares against.
			return completionSum / pngsAlfa.Length;
		}

		public override void OnClickCheckMarkBtn()
		{
			float totalPaintedVal = GetTotalPaitedVal();
			if (totalPaintedVal >= 75.0f)
				totalPaintedVal = 100.0f;

			// Awards only the increase over points already earned, never a negative amount. For
			// example, with a reward of 10 and a start of 40 percent, 4 points are already earned;
			// at 80 percent, which is raised to 100, 6 more are added and the total becomes 10.
			task.additionalPoints = Mathf.CeilToInt(CyvibexController.diamondsRewardForColorize * (totalPaintedVal / 100.0f)) - pointsAtTaskStart;
			if (task.additionalPoints < 0) task.additionalPoints = 0;

			pointsAtTaskStart += task.additionalPoints;
		}

		public override void SaveResult()
		{
			if (PreviewMode || !_loaded)
				return;

			if (task == null)
			{
				Debug.LogWarning("no current task init, can't save result!");
				return;
			}

			TaskColorizeImageResult result = (TaskColorizeImageResult)LessonResult.GetTaskResult(task);
			if (result == null)
				result = new TaskColorizeImageResult(task.taskId);

			if (rasterMode)
				if (texsPaint != null)
				{
					if (pngsAlfa == null)
					{
						Debug.LogWarning("SaveResult():  pngsAlfa is null! , exit ");
						return;
					}

					float completionSum = 0;
					List<int> newPaintedImgIdList = new List<int>();

					for (int fileIdx = 0; fileIdx < imageIds.Length; fileIdx++)
					{
						int imageId = imageIds[fileIdx];
						float completionCurr = ExtensionMethods.RoundUp(CheckPercentPixelsPainted(fileIdx), 1);
						// An image counts as newly painted, and gets a fresh timestamp, when it
						// moved more than 0.09 percent from the start baseline or has no timestamp
						// yet. The baseline is not updated here.
						if (Math.Abs(completionCurr - paintImagesProgressLast[imageId]) > 0.09F || !imagesTs.ContainsKey(imageId))
						{
							imagesTs[imageId] = (ulong)TimeUtils.EpochSeconds;

							newPaintedImgIdList.Add(imageId);
						}
						completionSum += completionCurr;
					}

					completionInPercent = completionSum / pngsAlfa.Length;

					for (int imgFileIdx = 0; imgFileIdx < imageIds.Length; imgFileIdx++)
					{
						int imageId = imageIds[imgFileIdx];

						if (texsPaint[imgFileIdx] != null)
						{
							byte[] bytes = texsPaint[imgFileIdx].EncodeToPNG();

							var path = Storage.GetResultImagesFilePathByLanguage(CurrentTask.lesson.language, CurrentTask.lesson.number, imageId);

							Storage.WriteBinaryBytes(path, bytes);

							// Each colour is stored as Base64 of 4 bytes in r, g, b, a order,
							// comma-joined, which LoadResult decodes in the same order.
							byte[] color = new byte[4];
							string[] colorData = new string[0];
							if (pngsAlfa[imgFileIdx].colors != null)
							{
								colorData = new string[pngsAlfa[imgFileIdx].colors.Length];
								for (int c = 0; c < colorData.Length; c++)
								{
									color[0] = pngsAlfa[imgFileIdx].colors[c].r;
									color[1] = pngsAlfa[imgFileIdx].colors[c].g;
									color[2] = pngsAlfa[imgFileIdx].colors[c].b;
									color[3] = pngsAlfa[imgFileIdx].colors[c].a;
									colorData[c] = Convert.ToBase64String(color);
								}
							}

							bool isNewPainted = newPaintedImgIdList.Contains(imageId);
							result.AddImageData(imageId, string.Join(",", colorData), null, null, pngsAlfa[imgFileIdx].isWasPaint, isNewPainted, imagesTs[imageId]);
							Dbg.Log("SaveResult(): imagesTs[imageId] = " + imagesTs[imageId], Color.cyan);

						}
						else
						{
							Debug.Log("SaveResult(): Texture texsPaint[" + imgFileIdx + "] is null !");
						}
					}

					result.paintedPercent = ExtensionMethods.RoundUp(completionInPercent, 1).ToString();

					result.paintColors = string.Empty;
					// The current palette is saved as hex colours, each followed by ";", and is
					// restored through drawMenuPaints.
					foreach (Color color in sctDrawMenu.PaletteColors)
					{
						result.paintColors = result.paintColors + ColorUtils.ColorToHex(color) + ";";
					}

					Dbg.Log("SaveResult(): completionInPercent = " + completionInPercent, Color.cyan);
				}

			SaveCurrentResult(result);
		}

		bool LoadResult()
		{
			// Outside raster mode nothing is loaded and true is returned. Once any image fails,
			// the flag stays false: later images still load their textures but no longer restore
			// colours or painted flags.
			bool result = true;

			if (rasterMode)
			{
				TaskResult storedResult = LessonResult.GetTaskResult(task);
				TaskColorizeImageResult taskResult = (storedResult != null && storedResult.GetType() == typeof(TaskColorizeImageResult)) ? (TaskColorizeImageResult)storedResult : null;

				if (taskResult != null)
				{
					for (int fileIdx = 0; fileIdx < imageIds.Length; fileIdx++)
					{
						if (PreviewModeStrict && fileIdx > 0) break;

						int imageId = imageIds[fileIdx];

						var imagePath = Storage.GetResultImagesFilePathByLanguage(CurrentTask.lesson.language, CurrentTask.lesson.number, imageId);
						// Falls back to the older save location when the per-language file is
						// missing.
						if (!Storage.FileExists(imagePath))
						{
							// try to load image data from old path
							imagePath = Storage.ResultImagesPathOld + "ColoringSaveResults" + imageId + ".png";
						}

						var bytes = Storage.FileExists(imagePath) ? Storage.ReadBinaryBytes(imagePath) : null;
						if ((bytes != null) && (bytes.Length > 0))
						{
							byte[] startBytes = new byte[3];
							// If the ASCII text "PNG" sits at offset 28, the file is a wrapped
							// form and goes through Storage.DeserializeBytes. Otherwise the bytes
							// are loaded as an image directly.
							System.Buffer.BlockCopy(bytes, 28, startBytes, 0, 3); // read bytes 28-30
							string startSymbols = "";
							foreach (byte b in startBytes)
							{
								startSymbols += Convert.ToChar(b);
							}
							if (startSymbols == "PNG")
							{
								bytes = Storage.DeserializeBytes(imagePath);
							}

							if (bytes != null && bytes.Length > 0)
							{
								// The 4x4 size is a placeholder, because LoadImage resizes the
								// texture to the stored image.
								texsPaint[fileIdx] = new Texture2D(4, 4, TextureFormat.ARGB32, false);
								texsPaint[fileIdx].LoadImage(bytes);
							}
							else
							{
								result = false;
								Debug.LogWarning("LoadResult() bytes == null !!!");
								if (Settings.DeveloperMode && !Settings.AutoTest)
								{
									Consolation.Console.ShowConsole(false, false);
								}
							}
						}
						else
						{
							result = false;
						}

						if (result)
						{
							ColorizedImageData imgData = taskResult.GetImageData(imageId);
							if (imgData != null)
							{
								byte[] color = new byte[4];
								string[] colorData = imgData.colors.Split(new char[] { ',' });

								pngsAlfa[fileIdx].colors = new Color32[colorData.Length];
								for (int c = 0; c < colorData.Length; c++)
								{
									color = Convert.FromBase64String(colorData[c]);
									pngsAlfa[fileIdx].colors[c] = new Color32(color[0], color[1], color[2], color[3]);
								}

								pngsAlfa[fileIdx].isWasPaint = imgData.isPainted;

								imagesTs.Add(imgData.imageId, imgData.imgTs);
								imgData.isNewPainted = false;
							}
							else
							{
								result = false;
							}
						}
					}

					// Restores the saved palette, which InstantDrawMenu picks up.
					drawMenuPaints = taskResult.paintColors;

					CheckIsAllImagesPainted(true);
					CheckAllCorrect();
				}
				else
				{
					result = false;
				}
			}
			return result;
		}

		void SetState(bool state)
		{
			if (state)
			{
				// Star score on exit is offered only when the task first becomes done and gives
				// points.
				if (currStatus < TaskResult.Status.Done)
				{
					if (task.points > 0) bShowStarScoreOnExit = true;
				}
				isCorrectAllAnswers = true;
				frwButtonTScript.SetCircleTimer(0, true, CyvibexController.ButtonTypes.NoIcon);
				currStatus = TaskResult.Status.Done;
			}
			else
			{
				frwButtonTScript.SetCircleTimer(0, false, CyvibexController.ButtonTypes.NoIcon);
				currStatus = TaskResult.Status.FullyViewed;
				bShowStarScoreOnExit = false;
				isCorrectAllAnswers = false;
			}
		}

		/// <summary>
		/// Returns false when any colourable pixel is still near-white, meaning all three channels
		/// are at 254 or above. Outline pixels are skipped: exact non-colourable matches in
		/// new-mask mode, alpha of 254 or more in old mode.
		/// </summary>
		bool CheckAllPixelsPainted()
		{
			bool allPainted = true;

			for (int i = 0; i < texsPaint.Length; i++)
				if (texsPaint[i] != null)
				{
					Color32[] tempColor = texsPaint[i].GetPixels32();
					for (int c = 0; c < tempColor.Length; c++)
					{
						bool isAlphaUse = false;
						if (task.newMaskMode)
						{
							for (int p = 0; p < task.nonColorableColors.Length; p++)
							{
								if ((tempColor[c].r == task.nonColorableColors[p].r) && (tempColor[c].g == task.nonColorableColors[p].g) &&
									(tempColor[c].b == task.nonColorableColors[p].b) && (tempColor[c].a == task.nonColorableColors[p].a))
								{
									isAlphaUse = true;
									break;
								}
							}
						}
						else
						{
							isAlphaUse = (tempColor[c].a >= 254);
						}
						if (!isAlphaUse)
						{
							if ((tempColor[c].r < 254) || (tempColor[c].g < 254) || (tempColor[c].b < 254))
							{
								allPainted = allPainted;
							}
							else
							{
								allPainted = (allPainted && false);
							}
						}
					}
				}

			return allPainted;
		}

		/// <summary>
		/// Percentage of pixels counted as painted or as outline. In the old mode fully opaque
		/// pixels count as outline. With no texture the result is 0.
		/// </summary>
		float CheckPercentPixelsPainted(int picIdx)
		{
			bool pntd = true;
			int areaSizesCount = 0;
			float allDivHundred = 1.0f;

			Texture2D texPaint = texsPaint[picIdx];
			if (texPaint != null)
			{
				Color32[] pixeColors = texPaint.GetPixels32();
				allDivHundred = (pixeColors.Length) / 100.0f;
				for (int p = 0; p < pixeColors.Length; p++)
				{
					bool isAlphaUse = false;
					if (task.newMaskMode)
					{
						for (int c = 0; c < task.nonColorableColors.Length; c++)
						{
							if ((pixeColors[p].r == task.nonColorableColors[c].r) && (pixeColors[p].g == task.nonColorableColors[c].g) &&
								(pixeColors[p].b == task.nonColorableColors[c].b) && (pixeColors[p].a == task.nonColorableColors[c].a))
							{
								isAlphaUse = true;
								areaSizesCount++;
								break;
							}
						}
					}
					else
					{
						isAlphaUse = (pixeColors[p].a >= 254);
						if (isAlphaUse)
							areaSizesCount++;
					}
					if (!isAlphaUse)
					{
						if ((pixeColors[p].r < 254) || (pixeColors[p].g < 254) || (pixeColors[p].b < 254))
						{
							pntd = pntd;
							areaSizesCount++;
						}
						else
						{
							pntd = (pntd && false);
						}
					}
				}
			}
			// For example, 1000 pixels with 200 outline and 300 coloured give 500 / 10 = 50
			// percent.
			return (areaSizesCount / allDivHundred);
		}


		protected override bool AnimHelper()
		{
			// Outside auto-test the base helper decides first. The hint then only points at the
			// forward button.
			if (!Cyvibex.Utils.HandHelper.isInAutoTest)
			{
				if (!base.AnimHelper())
					return false;
			}

			if (Cyvibex.Utils.HandHelper.isInAutoTest)
			{
				// In auto-test, a pending voiceover wait blocks further hints.
				if (waitPlayVoiceOverCo != null)
					return false;

				if (currStatus == TaskResult.Status.Done)
				{
					CyvibexController._LessonNavigation.AnimHelperToFwd(1.5f);
				}
				else
				{
					Vector3 firstPos = new Vector3(-CyvibexController.ScreenWidth * 0.5f + 10, 10, 0);
					Vector3 secondPos = new Vector3(CyvibexController.ScreenWidth * 0.5f - 23, -52, 0);
					Vector3 thirdPos = new Vector3(-20, -80, 0);
					// Plays a hand gesture across three screen points. The final "end" callback
					// marks the slide painted after its voiceover.
					Cyvibex.Utils.HandHelper.Instance.AnimHelper(firstPos, secondPos, thirdPos,
					"move1(0.3);down(0.3);move2(0.3);up(0.3);down(0.3);move3(0.3);up(0.3);down(0.3);move1(0.3);up(0.3);call(end)",
					false, (string s) =>
					{
						if (s == "end")
						{
							waitPlayVoiceOverCo = StartCoroutine(waitPlayVoiceOverIe());
						}
					}
					);
				}
			}
			else
			{
				CyvibexController._LessonNavigation.AnimHelperToFwd(1);
			}

			return true;
		}

		Coroutine waitPlayVoiceOverCo = null;

		int answCountForAutoTest = 0;
		IEnumerator waitPlayVoiceOverIe()
		{
			if (!string.IsNullOrEmpty(task.images[selectedSlide].voiceoverAudioPath) && !Settings.AccelerateTest)
			{
				while (CyvibexController.voiceOverAudio.IsPlaying())
					yield return null;
			}

			// Marks the current slide painted and reports whether every image has now been
			// answered.
			pngsAlfa[selectedSlide].isWasPaint = true;
			++answCountForAutoTest;
			CheckAllCorrect();
			NotifyOnNewAnswerGiven(answCountForAutoTest == pngsAlfa.Length);
			CyvibexController._LessonNavigation.AnimHelperToFwd();
			waitPlayVoiceOverCo = null;
		}
	}
}
