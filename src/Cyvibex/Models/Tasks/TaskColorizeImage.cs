/*
 * Turns task JSON into a colouring or draw-by-dots task: the images, the view, the menu mode, the
 * palette and the colours that cannot be filled. UpdateFromJson turns off the hand helper and runs
 * the base parse. It then reads the data block, then the top-level non_colorable_colors and
 * additional_data keys, and last sets one answer star per image. ThumbnailAlias depends on the
 * view that this parse chooses, so it gives the right alias only after UpdateFromJson has run.
 */
using System;
using UnityEngine;
using SimpleJSON;
using Cyvibex.Models.TaskParts;
using Cyvibex.Utils;

namespace Cyvibex.Models.Tasks
{
	public class TaskColorizeImage : TaskWithResult
	{
		/// <summary>
		/// Chosen from data.menu_mode. A bucket_first request drops back to Default when the task
		/// is drawing-only.
		/// </summary>
		public enum MenuMode : int {
			Default = 0,
			PencilFirst = 1,
			BucketFirst = 2
		}
		
		/// <summary>
		/// Defaults to true and changes only when additional_data has a new_mask_mode key.
		/// </summary>
		public bool newMaskMode = true;

		public enum View : int {
			Default = 0,
			ByDots = 1
		}

		public View view = View.Default;
		public ColorableImage[] images;
		
		public struct BytesArr {
			public byte[] bytes;			
		}
		
		private BytesArr[] colorMasks;
		
		/// <summary>
		/// Reset to a single opaque black entry on every parse. When a non_colorable_colors string
		/// is given, the whole array is replaced.
		/// </summary>
		public Color32[] nonColorableColors;
		public MenuMode menuMode = MenuMode.Default;
		public string paletteColors =  string.Empty;
		
		public bool drawingOnly;
		
		public override string ThumbnailAlias {
			get { return view == View.Default ? "tn_colorize" : "tn_draw_by_dots"; }
		}
		
		public override void UpdateFromJson(JSONNode obj) {
			// Assigned before the base parse, so any value the base parse writes to this field
			// wins over this one.
			isShowHandHelper = false;
			
			base.UpdateFromJson(obj);
			
			nonColorableColors = new Color32[1] { new Color32(0,0,0,255) };
			JSONNode data = obj["data"];
			if(data!=null) {
				if(data["images"].IsArray) {
					images = new ColorableImage[data["images"].AsArray.Count];
					for(int i = 0; i<images.Length;i++) {
						images[i] = new ColorableImage(this,data["images"].AsArray[i]);
					}	
				}

                // For draw_by_dots, drawingOnly comes from dot_by_dot and is left as it was when
                // that key is missing. Every other view reads it from the drawing key instead.
                viewStr = data["view"].Value;
                if (viewStr != null)
                {
                    switch (viewStr)
                    {
                        case "draw_by_dots":
                            view = View.ByDots;
                            if (data["dot_by_dot"] != null)
                                drawingOnly = data["dot_by_dot"].AsBool;
                            break;
                        default:
                            view = View.Default;
                            drawingOnly = data["drawing"].AsBool;
                            break;
                    }
                } else
                {
                    view = View.Default;
                    drawingOnly = data["drawing"].AsBool;
                }

				// Must run after the view switch because the bucket_first case reads drawingOnly.
				// For example, a drawing-only task that asks for bucket_first gets Default.
				string menuModeStr = data["menu_mode"].Value;
				if (menuModeStr != null)
				{
					switch(menuModeStr)
					{
						case "pencil_first":
							menuMode = MenuMode.PencilFirst;
							break;
						case "bucket_first":
							menuMode = drawingOnly ? MenuMode.Default : MenuMode.BucketFirst;
                            break;
						default:
							menuMode = MenuMode.Default;
							break;
					}
				}
				
				// The palette is overwritten only by a non-empty string, so an empty or missing
				// value keeps the string.Empty default.
				string paletteColorsStr = data["palette_colors"].Value;
				if (paletteColorsStr != null && !String.IsNullOrEmpty(paletteColorsStr)) {
					paletteColors = paletteColorsStr;
				}
			}
			
			string nonColStr = obj["non_colorable_colors"].Value;
			if(!String.IsNullOrEmpty(nonColStr)) {
				// RemoveEmptyEntries drops blanks between commas, so an input like "x,,y" yields
				// two colours and the array length matches the kept entries.
				string[] arrStr = nonColStr.Split(new char[]{','},StringSplitOptions.RemoveEmptyEntries);
				
				nonColorableColors = new Color32[arrStr.Length];
				for(int i=0;i<arrStr.Length;i++) {
					nonColorableColors[i] = Cyvibex.Utils.ColorUtils.HexToColor32(arrStr[i],"");
				}
				
			}

			JSONNode additionalData = obj["additional_data"];
			if(additionalData!=null) {
				if(additionalData["new_mask_mode"]!=null)
					newMaskMode = additionalData["new_mask_mode"].AsBool;
			}
			
			
			// One star for each colourable image.
			AnswerStarsCount = images.Length;
		}
	}
}
