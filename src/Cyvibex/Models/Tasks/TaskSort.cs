/*
 * Loads a sort task. For each entry in data.items, it stores the preprocessed text and, at the
 * same index in imagesPath, the raster image name prefixed with the lesson's raster image folder.
 * Without items, both arrays stay null.
 */
using UnityEngine;
using SimpleJSON;

namespace Cyvibex.Models.Tasks
{
	public class TaskSort : TaskWithResult {

		public string[] answers;
		public string[] imagesPath;

        #region Property Implementations
        public override string ThumbnailAlias {
			get{
				return "tn_sort";
			}
		}
        #endregion

        #region Instance Methods
		public override void UpdateFromJson (JSONNode obj)
		{
			base.UpdateFromJson (obj);
			JSONNode jAll = obj ["data"];
			if (jAll != null && !jAll.IsNull) {
				JSONNode jItems = jAll ["items"];
				if (jItems != null && jItems.IsArray) {
					this.answers = new string[jItems.AsArray.Count];
					this.imagesPath = new string[jItems.AsArray.Count];
					for (int i = 0; i < this.answers.Length; i++) {
						this.answers [i] = Utils.TextUtils.PreprocessText (jItems.AsArray [i] ["text"].Value, string.Empty);
						this.imagesPath [i] = this.lesson.rasterImagesPath + jItems.AsArray [i] ["image"] ["raster"].Value;
					}
				}
			}
		}
		#endregion
	}
}
