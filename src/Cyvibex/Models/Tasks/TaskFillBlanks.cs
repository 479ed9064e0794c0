/*
 * Builds a fill-in-the-blanks task, which also serves as a text reader when its view is
 * text_reader. The view is read before base.UpdateFromJson. The resulting textReader flag then
 * decides scoring: a reader gets no stars, hides the done panel and needs no resolve, while a
 * normal task gets one star per plain image. Image entries that have a spine node become prSpine
 * entries, and the rest become FbImage entries.
 */
using Cyvibex.Models.TaskParts;
using Cyvibex.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using SimpleJSON;

namespace Cyvibex.Models.Tasks

{
	public class TaskFillBlanks : TaskWithResult
	{
		public override string ThumbnailAlias { get { return !textReader ? "tn_fill_blanks" : "tn_text_reader"; } }
		public string text;
		public FbImage[] fbImages;
		public prSpine[] prSpines;
		public bool textReader;
		public bool isBibleText;
		/// <summary>
		/// Stays at -1 when data has no only_right_answers_up_to_level key.
		/// </summary>
		public int onlyRightAnswersLevelUpTo = -1;
		public float fontSizeMultiplyer = 1.0f;
		public override void UpdateFromJson(JSONNode obj)
		{
			JSONNode data = obj["data"];
			// data.view takes precedence. additional_data.view is consulted only when data.view is
			// missing or not a string.
			if (data["view"] != null && data["view"].IsString)
			{
				viewStr = data["view"].Value;
				if (viewStr == "text_reader")
					textReader = true;
			}
			else
			{
				JSONNode addData = obj["additional_data"];
				if (addData != null && addData["view"].IsString)
				{
					viewStr = addData["view"].Value;
					if (viewStr == "text_reader")
						textReader = true;
				}
			}
			base.UpdateFromJson(obj);
			if (data["only_right_answers_up_to_level"] != null)
			{
				onlyRightAnswersLevelUpTo = data["only_right_answers_up_to_level"].AsInt;
			}
			text = data["text"].Value;
			
			if (!String.IsNullOrEmpty(text))
				text = TextUtils.PreprocessText(text, "");
			List<FbImage> fbImagesList = new List<FbImage>();
			List<prSpine> prSpinesList = new List<prSpine>();
			
			// The image count is read once at loop start.
			for (int i = 0, imagesCount = data["images"].AsArray.Count; i < imagesCount; i++)
			{
				JSONNode imageNode = data["images"].AsArray[i];
				if (imageNode["spine"] != null)
				{
					prSpine prSp = new prSpine(this, imageNode["spine"], null);
					{
						JSONNode node = imageNode["key"];
						if (node != null)
						{
							prSp.key = node.Value;
							// The key is normalised to trimmed upper case with the invariant
							// culture, so " cat " becomes "CAT".
							prSp.key = prSp.key.Trim().ToUpperInvariant();
						}
						
						node = imageNode["animation_on_idle"];
						if (node!= null)
							prSp.animationOnIdle = node.Value;
						node = imageNode["animation_on_tap"];
						if (node != null)
							prSp.animationOnTap = node.Value;
					}
					prSpinesList.Add(prSp);
				}
				else
				{
					fbImagesList.Add(new FbImage(this, imageNode));
				}
			}
			fbImages = fbImagesList.ToArray();
			prSpines = prSpinesList.ToArray();

			if (data["font_size_scale"] != null)
				fontSizeMultiplyer = data["font_size_scale"].AsFloat;
			if (textReader)
			{
				isTextReader = true;
				notShowDonePanelIfDone = true;
				AnswerStarsCount = 0;
				needsResolve = false;
			}
			else
			{
				// Only FbImage entries count, so images carrying a spine add no stars.
				AnswerStarsCount = fbImages.Length;
				isAnswersItemAlwaysCorrect = true;
			}
			
		}
	}
}
