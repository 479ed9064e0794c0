/*
 * Builds a first-letter task from a list of characters and scores one star per letter or hyphen.
 * The chat view is forced only when User.IsUserVELVATIX, User.ForceChat and a true data.chat all
 * hold. The words list comes from additional_data under the current Settings.Language.
 * CharsToString rebuilds the text from flChars, and CharsToWords splits that text on spaces and
 * newlines.
 */
using Cyvibex.Models.TaskParts;
using Cyvibex.Utils;
using System;
using System.Linq;
using SimpleJSON;
using Cyvibex.Common;

namespace Cyvibex.Models.Tasks
{
	public class TaskFirstLetter : TaskWithResult
	{
		/// <summary>
		/// The chat thumbnail is chosen whenever viewStr contains "chat" anywhere.
		/// </summary>
		public override string ThumbnailAlias { get { return String.IsNullOrEmpty(viewStr) || !viewStr.Contains("chat") ? "tn_unjumble_pic" : "tn_chat"; } }
        public string[] words;
		public FlChar[] flChars;

		public override void UpdateFromJson(JSONNode obj)
		{
			base.UpdateFromJson(obj);

			JSONNode data = obj["data"];
			if (User.IsUserVELVATIX && User.ForceChat && data["chat"] != null && data["chat"].IsBoolean && data["chat"].AsBool)
			{
				viewStr = "chat";
			}

			JSONNode charsNode = data["chars"];
			if(charsNode!=null && charsNode.IsArray)
			{
				flChars = new FlChar[charsNode.AsArray.Count];
				for(int i=0;i<charsNode.AsArray.Count;i++)
				{
					// Each element is passed as its serialised JSON text rather than its Value.
					flChars[i] = new FlChar(charsNode.AsArray[i].ToString());
				}
			}
			int importantChars = 0;
			for(int i=0;i<flChars.Length;i++)
			{
				FlChar fc = flChars[i];
				if(fc.kind == FlChar.Kind.Letter || fc.kind == FlChar.Kind.Hyphen)
				{
					importantChars++;
				}
			}
			AnswerStarsCount = importantChars;
			isAnswersItemAlwaysCorrect = true;

			JSONNode addData = obj["additional_data"][Settings.Language]["words"];
			if (addData != null  && addData.IsArray)
			{
				words = new string[addData.AsArray.Count];
				for (int i = 0, len = addData.AsArray.Count; i < len; ++i)
					words[i] = TextUtils.PreprocessText(addData.AsArray[i].Value, "");
			}
		}
		
		public string CharsToString()
		{
			string str = string.Empty;
			if (flChars!=null)
			{
				for(int i=0;i<flChars.Length;i++) {
					// Only newlines, spaces and letters are written out, so hyphens count toward
					// stars but do not appear in the rebuilt string.
					switch(flChars[i].kind){
					case FlChar.Kind.Newline:
						str+="\n";
						break;
					case FlChar.Kind.Space:
						str+=" ";
						break;
					case FlChar.Kind.Letter:
						str+=flChars[i].letter;
						break;
					}
				}
			}
			return str;
		}

		public string[] CharsToWords()
		{
			// No empty-entry removal is requested, so two adjacent separators give an empty word;
			// "a  b" splits into three items.
			return CharsToString().Split(new char[] {' ', '\n'});
		}
	}
}
