/*
 * Loads a slideshow: autoplay, one slide per entry of data.slides, an optional spine animation,
 * and the animated-pointer flag, which stays true unless data.anim_pointer is given. Without a
 * data section, it returns before any of this. The slideshow gives no stars, counts as always
 * correct and shows no congratulations.
 */
using UnityEngine;
using SimpleJSON;
using Cyvibex.Common;
using Cyvibex.Utils;

namespace Cyvibex.Models.Tasks {
	public class TaskSlideshow : TaskWithResult {
		public TaskParts.Slide[] slides;
		public bool isAutoPlayEnabled;
		public bool isAnimPointer = true;
		public TaskParts.prSpine storySpine;
		
		public override string ThumbnailAlias {
			get { return "tn_slideshow"; }
		}

		public override void UpdateFromJson (JSONNode obj){
			base.UpdateFromJson (obj);
			JSONNode jAll = obj ["data"];

			if (jAll == null || jAll.IsNull) {
				Debug.LogWarning("Slideshow data is NULL, returning.");
				return;
			}

            if (jAll["autoplay"] != null) isAutoPlayEnabled = jAll["autoplay"].AsBool;
			JSONNode jSlides = jAll ["slides"];
			// When slides is missing or is not an array, the slides field stays null.
			if (jSlides != null && jSlides.IsArray) {
				this.slides = new TaskParts.Slide[jSlides.AsArray.Count];
				for (int i = 0; i < jSlides.AsArray.Count; i++) {
					this.slides [i] = new TaskParts.Slide (this, jSlides.AsArray [i]);
				}
			}
			JSONNode jSpine = jAll ["spine"];
			if (jSpine != null && !jSpine.IsNull)
				this.storySpine = new TaskParts.prSpine (this, jSpine, null);

			JSONNode jAnimPointer = jAll ["anim_pointer"];
			if (jAnimPointer != null && !jAnimPointer.IsNull) {
				this.isAnimPointer = jAnimPointer.AsBool;
			}

            this.isAnswersItemAlwaysCorrect = true;
			this.AnswerStarsCount = 0; 
			this.noCongrats = true;
        }
	}
}
