/*
 * Loads a texts-map task from data: the preprocessed text, then, only when data has a "view" key,
 * the animated flag, one phrasesData per entry of data.phrases, and an image path and size from
 * task_image. When task_image is absent, the size comes from background_image instead. The task
 * gives no stars, counts as always correct and sets no thumbnail alias of its own.
 */
using UnityEngine;
using SimpleJSON;

namespace Cyvibex.Models.Tasks
{
	public class TaskTextsMap : TaskWithResult {

		public string text;
		public bool isAnimated;
		public string bg_imagePath;
		public Vector2 Size;
		public TaskParts.phrasesData[] phData;

		public override void UpdateFromJson (JSONNode obj)
		{
			base.UpdateFromJson (obj);
			JSONNode jAll = obj ["data"];
			if (jAll != null) {
				if (jAll ["text"] != null && !jAll ["text"].IsNull) {
					this.text = jAll ["text"].Value;
					this.text = Utils.TextUtils.PreprocessText (this.text, string.Empty);
				}
				if (jAll ["view"] != null) {
					if (jAll["view"].Value == "animated") this.isAnimated = true;
					JSONNode taskImage = jAll ["task_image"];
					if (taskImage != null) {
						if (taskImage ["image"]["raster"] != null) {
							this.imagePath = this.lesson.rasterImagesPath + taskImage ["image"]["raster"].Value;
						}
						if (taskImage ["size"] != null) {
							this.Size = new Vector2 (taskImage ["size"] ["width"].AsFloat, taskImage ["size"] ["height"].AsFloat);
						}
					}else if (jAll ["background_image"] != null) {
						JSONNode bgImage = jAll["background_image"]["background"]["size"];
						this.Size = new Vector2 (bgImage ["width"].AsFloat, bgImage ["height"].AsFloat);
					}
					JSONNode jPhrases = jAll ["phrases"];
					if (jPhrases != null && jPhrases.IsArray) {
						this.phData = new TaskParts.phrasesData[jPhrases.AsArray.Count];
						for (int i = 0; i < jPhrases.AsArray.Count; i++) {
							this.phData [i] = new TaskParts.phrasesData (jPhrases.AsArray [i]);
						}
					}
				}
				this.isAnswersItemAlwaysCorrect = true; 
				this.AnswerStarsCount = 0; 
			}  
		}
	}
}
