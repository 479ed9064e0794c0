/*
 * Loads a video task: the URL comes from the top-level video_url rather than from data, and the
 * fit-width and landscape-on-start flags come from data. Video tasks turn off background music,
 * give no stars, count as always correct and set needsResolve to false.
 */
using UnityEngine;
using SimpleJSON;

namespace Cyvibex.Models.Tasks {
	public class TaskVideo : TaskWithResult {

		public string videoPath = "";
		public bool toFitWidth;
		public bool forceLandscapeOnStart;

		public override string ThumbnailAlias {
			get { return "tn_video"; }
		}
		
		public override void UpdateFromJson(JSONNode obj) {
			base.UpdateFromJson(obj);
			JSONNode jVideoPath = obj ["video_url"];
			if (!jVideoPath.IsNull && jVideoPath.IsString){
				this.videoPath = jVideoPath.Value;
			}
			this.toFitWidth = obj ["data"]["fit_width"].AsBool;
			this.forceLandscapeOnStart = obj ["data"]["landscape_on_start"].AsBool;
			this.isAllowBgMusic = false;
            this.isAnswersItemAlwaysCorrect = true;
			this.AnswerStarsCount = 0; 
			this.needsResolve = false;
        }
	}
}
