/*
 * Builds a find-words task, which can also be an angled grid, a reveal-text field or a chat. After
 * the base parse it reads the grid size, the angled flag, the view and the letters. A reveal-text
 * task also gets a filled-cell mask. A chat flag can then switch the view when the controller
 * permits. All the parsing sits in one try block, so an exception is logged and leaves only the
 * fields assigned before it.
 */
using Cyvibex.Models.TaskParts;
using Cyvibex.Utils;
using System;
using System.Linq;
using SimpleJSON;
using Cyvibex.TaskScripts.RevealText;

namespace Cyvibex.Models.Tasks
{
	public class TaskFindWords : TaskWithResult
	{
		public enum View {
			FindWords = 0,
			FindWordsAngled,
			RevealText,
			Chat,
		};

		public override string ThumbnailAlias { get { return view == View.Chat ? "tn_chat" : "tn_find"; } }
		public string text;
		public string wordsDescription;
		public string letters;
		public int fieldRowNum;
		public int fieldColNum;
		public FwWord[] words;
		public bool showFirstLetter;
		public bool showWords;
		public View view = View.FindWords;
		public HiddenBoxController.AnimationType animation;
		public bool[] matrix;
		public bool verticalScrolling;
		
		public override void UpdateFromJson(JSONNode obj)
		{
			base.UpdateFromJson(obj);
			try
			{
				JSONNode data = obj["data"];
				if(data == null || data.IsNull)
				{
					UnityEngine.Debug.LogError("No data found, quitting.");
					return;
				}
				var geometry = data["geometry"];
				if (geometry != null)
				{
					// Float sizes are truncated toward zero, so a height of 7.9 gives 7 rows.
					fieldRowNum = (int)geometry["height"].AsFloat;
					fieldColNum = (int)geometry["width"].AsFloat;
				}
				bool angled = false;
				if (data["angled"].IsBoolean)
					angled = data["angled"].AsBool;
				// additional_data.angled overrides data.angled when both are booleans.
				if (obj["additional_data"]["angled"].IsBoolean)
					angled = obj["additional_data"]["angled"].AsBool;
				
				if (data["view"].IsString)
				{
					string dataView = data["view"].Value;
					// On an unknown name, the angled flag picks between the two grid views.
					if (!Enum.TryParse(TextUtils.ToCamelCase(dataView), out view))
					{
						UnityEngine.Debug.LogWarning("Unknown TaskFindWords.View " + dataView);
						view = angled ? View.FindWordsAngled : View.FindWords;
					}
				}
				letters = TextUtils.PreprocessText(data["letters"].Value,"");

				// Any view other than RevealText, including a Chat parsed from data.view, is reset
				// to a grid view, so chat comes only from the chat flag below.
				if (view == View.RevealText)
				{
					// One cell per grid position, so letters must be at least cols × rows long. A
					// cell counts as filled unless its letter is '_' or a space. Stars are one per
					// ten filled cells with a minimum of one: 25 filled cells give 2 and 5 give 1.
					matrix = new bool[fieldColNum * fieldRowNum];
					var count = 0;
					for (int i = 0; i < matrix.Length; ++i)
						count += (matrix[i] = letters[i] != '_' && letters[i] != ' ') ? 1 : 0;
					verticalScrolling = data["vertical"].IsBoolean && data["vertical"].AsBool;
					AnswerStarsCount = Math.Max(1, count / 10);
				} else view = angled ? View.FindWordsAngled: View.FindWords;

				// A true additional_data.chat enables chat; the controller must also allow chat.
				if ((data["chat"] != null && data["chat"].AsBool) || (obj["additional_data"]["chat"].IsBoolean && obj["additional_data"]["chat"].AsBool))
				{
					if(CyvibexController.enableChat || CyvibexController.taskResultChatMode)
					{
						viewStr = "chat";
						view = View.Chat;
					}
				}

				if (data["animation"].IsString)
				{
					string hbAnimStr = data["animation"].Value;
					if (!Enum.TryParse(TextUtils.ToCamelCase(hbAnimStr), out animation))
					{
						UnityEngine.Debug.LogWarning("Unknown HiddenBoxController.AnimationType" + hbAnimStr);
						// An unrecognised animation name falls back to Static; a missing key
						// leaves the field at its default.
						animation = HiddenBoxController.AnimationType.Static;
					}
				}

				if(data["text"] != null && data["text"].IsString)
					text = TextUtils.PreprocessText(data["text"].Value,"");
				
				if(data["words_description"]!=null && data["words_description"].IsString)
					wordsDescription = TextUtils.PreprocessText(data["words_description"].Value,"");
				
				var wordsNode = data["words"];
				if(wordsNode != null && wordsNode.IsArray)
				{
					words = new FwWord[wordsNode.AsArray.Count];
					for(int i=0;i<wordsNode.AsArray.Count;i++)
					{
						words[i] = new FwWord(this, wordsNode.AsArray[i]);
					}
				}
				if(data["show_first_letter"]!=null)
					showFirstLetter = data["show_first_letter"].AsBool;
				if(data["show_words"]!=null)
					showWords = data["show_words"].AsBool;
				
				// Replaces the reveal-text star count set above, so the final count is one per
				// word in every view.
				AnswerStarsCount = words.Length;
				isAnswersItemAlwaysCorrect = true;
				
			} catch(Exception e)
			{
				UnityEngine.Debug.LogError(e);
			}
		}
	}
}
