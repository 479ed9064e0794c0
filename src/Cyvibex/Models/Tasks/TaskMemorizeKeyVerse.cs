/*
 * Loads a memorize-verse task. The verse is preprocessed, and a view string is taken from
 * data.view (defaulting to "default") and overridden by a non-empty additional_data.type. The star
 * count depends on that view string: sea_battle and default count non-punctuation characters
 * outside brackets, and all other views count words. After counting, "phrase" becomes "gems" and
 * the string is mapped to the View enum; a chat flag can finally switch viewStr to "chat" without
 * changing view.
 */
using UnityEngine;
using Cyvibex.Common;
using SimpleJSON;

namespace Cyvibex.Models.Tasks
{
	public class TaskMemorizeKeyVerse : TaskWithResult 
	{

		public enum View
		{
			Default,
			Seabattle,
			FollowArrows,
			Phrase
		}

		public string verse;
		public string missingLetters; 
		public string remainingLetters; 
		public bool addRandomLetter = true;
		public View view = View.Default;

		/// <summary>
		/// Any view string that is not listed, or an empty one, gives "tn_memorize".
		/// </summary>
		public override string ThumbnailAlias {
			get {
				string res = "tn_memorize";
				if( !string.IsNullOrEmpty(viewStr) )
				{
					switch (viewStr) {
						case "default":
							res = "tn_memorize";
							break;
						case "sea_battle":
							res = "tn_seabattle";
							break;
						case "arrows":
							res = "tn_zigzag";
							break;
						case "gems":
							res = "tn_memorize_phrase";
							break;
						case "chat":
							res = "tn_chat";
							break;
					}
				}
				return res;
			}
		}

		public override void UpdateFromJson(JSONNode obj) {
            base.UpdateFromJson(obj);
            JSONNode jAll = obj["data"];
			if (jAll.IsNull) {
				Debug.LogWarning("No \"data\" section in JSON, quitting.");
				return;
			}

			if (jAll ["verse"].IsString) {
				verse = jAll ["verse"].Value;
				verse = Utils.TextUtils.PreprocessText(verse, string.Empty);
                if (Features.HasFlag("Memorize_CleanPointOnVerseEnd"))
                {
                    verse = Utils.TextUtils.CleanTextFromQuotesAndDot(verse);
                }
			}
			// A missing or empty random_letter turns off the extra random letter, which is on by
			// default.
			if (string.IsNullOrEmpty ((string)jAll ["random_letter"])) {
				addRandomLetter = false;
			}
			viewStr = jAll ["view"].Value;
			viewStr = (!string.IsNullOrEmpty(viewStr)) ? viewStr : "default";

            string addType = obj["additional_data"]["type"].Value;
            if (addType != "")
            {
                this.viewStr = addType;
            }

            // Both counting loops below work on this copy, with doubled spaces collapsed once and
            // the ends trimmed; the stored verse is unchanged.
            string cleanVerseStr = Utils.TextUtils.PreprocessText(verse, string.Empty).Replace("  "," ").Trim();
			if (viewStr != "sea_battle" && viewStr != "default") {
				int nextWordIndex = -1;
				int res = 0;
				// Counts runs of characters that IsPunctuationMark rejects. nextWordIndex equals
				// res while inside a run and is reset to -1 on punctuation, so only the first
				// character of each run adds one. For "ab,c" with ',' as punctuation, res ends at
				// 2.
				for (int i = 0; i < cleanVerseStr.Length; i++) {
					if (Utils.TextUtils.IsPunctuationMark (cleanVerseStr [i])) {
						nextWordIndex = -1;
					} else {
						if (res != nextWordIndex) {
							res += 1;
						}
						nextWordIndex = res;
					}
				}
				this.AnswerStarsCount = res;
			} else {
				if (jAll ["missing_letters"].IsString) {
					missingLetters = jAll ["missing_letters"].Value;
					missingLetters = Utils.TextUtils.PreprocessText (missingLetters, string.Empty);
				}
				if (jAll ["remaining_letters"].IsString) {
					remainingLetters = jAll ["remaining_letters"].Value;
					remainingLetters = Utils.TextUtils.PreprocessText (remainingLetters, string.Empty);
				}
				int wordsCount = 0;
                bool excludeLetters = false;
                // wordsCount counts characters here: each non-punctuation character outside square
                // brackets adds one, and the brackets themselves are skipped. For "a[bc]d" the
                // count is 2 when letters are not punctuation.
                for (int i = 0; i < cleanVerseStr.Length; i++) {
                    char ch = cleanVerseStr [i];
                    
                    if (ch == '[') 
                        excludeLetters = true;
                    else if (ch == ']') 
                        excludeLetters = false;

                    if (!excludeLetters && !Utils.TextUtils.IsPunctuationMark (ch) && ch != ']')
                        wordsCount += 1;
                }

				this.AnswerStarsCount = wordsCount;
			}
			this.isAnswersItemAlwaysCorrect = true;

            // Done after counting, so a "phrase" task is counted by words like the other
            // non-default views, then gets the gems view and thumbnail.
            if (!string.IsNullOrEmpty(addType) && addType == "phrase")
                viewStr = "gems";


			switch (viewStr) {
			case "sea_battle":
				view = View.Seabattle;
				break;
			case "arrows":
				view = View.FollowArrows;
				break;
			case "default":
				view = View.Default;
				break;
			case "gems":
				view = View.Phrase;
				break;
			default:
				view = View.Default;
				break;
			}
            // Set after the enum mapping, so view keeps its mapped value while only viewStr, and
            // with it the thumbnail, switches to chat.
            if (User.IsUserVELVATIX && User.ForceChat && jAll["chat"] != null && jAll["chat"].IsBoolean && jAll["chat"].AsBool == true)
                viewStr = "chat";
        }
    }
}
