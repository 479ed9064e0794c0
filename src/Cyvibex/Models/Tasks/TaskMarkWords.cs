/*
 * Loads a mark-words task from JSON. The verse is cleaned, its trailing italic verse number is
 * split off into verseNum, and each bracketed span in the rest is recorded with the index of the
 * line or sentence it lies in. The star count equals the number of spans. CreateMarkWordsObj
 * serves two passes over the same text: UpdateFromJson runs it in segment mode to fill
 * segmentList, and a call without that mode walks the spans again, handing each one and its stored
 * segment to a callback. Flags for strike-out, highlighting, the colorize view and the menu are
 * read alongside.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;

namespace Cyvibex.Models.Tasks {
	public class TaskMarkWords : TaskWithResult {
		public enum View
		{
			Default,
			Colorize
		}

		/// <summary>
		/// Default mode; the JSON "mode" replaces it only when strike_out is not true, so
		/// strike-out tasks keep "no_count".
		/// </summary>
		public string mode = "no_count";
		public string verse;
		/// <summary>
		/// Filled by VerseNumPreProcessing with everything from the last "&lt;i&gt;" to the end of
		/// the text; stays empty when the text has none.
		/// </summary>
		public string verseNum = string.Empty;
		public bool strikeOut;
		public bool highlightColorPresent;
        public bool isDrawMenu = true;
        public View view;

        /// <summary>
        /// One entry per bracketed span, in text order, holding the index of the segment the span
        /// sits in. Entries are appended and never removed in this class, so each segment-mode pass
        /// adds to them.
        /// </summary>
        List<int> segmentList = new List<int>(); // Будет содержать id блоков

        public override string ThumbnailAlias {
			get { return "tn_mark"; }
		}

		public override void UpdateFromJson(JSONNode obj) {
			base.UpdateFromJson(obj);
			JSONNode jAll = obj ["data"];
			if (jAll != null) {
				JSONNode jText = jAll ["text"];
				if (!jText.IsNull) {
					// The source text carries line breaks as the literal two-character escapes
					// backslash-r and backslash-n, which become real newlines here.
					this.verse = jText.Value.Replace("\\r\\n", "\n");
					this.verse = Utils.TextUtils.PreprocessText(this.verse, string.Empty);
					this.verse = this.verse.Replace("  ", " ").Trim();
					this.verse = this.verse.Replace(" \n", "\n");
					// Runs before the spans are counted: it strips spaces inside brackets and cuts
					// off the verse number, so spans inside the number part are never counted.
					this.verse = VerseNumPreProcessing(this.verse);
					// Segment mode only fills segmentList; maxLength is passed through but is used
					// only on the callback path.
					CreateMarkWordsObj (verse, true, verse.Length);
				}
				if (jAll ["strike_out"] != null)
					this.strikeOut = jAll ["strike_out"].AsBool;
                if (jAll ["highlight_options"] != null)
                    this.highlightColorPresent = true;

                if (!strikeOut && !jAll ["mode"].IsNull)
					this.mode = jAll ["mode"].Value;

				if (jAll ["view"] != null)
				{
					viewStr = jAll ["view"].Value;
					viewStr = (!string.IsNullOrEmpty(viewStr)) ? viewStr : "default";
					
					// Any view other than "colorize", including an empty one that was defaulted to
					// "default", maps to View.Default.
					if( viewStr == "colorize")
						view = View.Colorize;
					else
						view = View.Default;
				}

                // draw_menu overrides the true default only when it has a non-empty value.
                if (!String.IsNullOrEmpty(jAll["draw_menu"].Value))
                    isDrawMenu = jAll["draw_menu"].AsBool;

                AnswerStarsCount = this.segmentList.Count;
            }
        }

        /// <summary>
        /// Scans verseStr for spans opened by '[' or '{' and closed by ']' or '}', with no nesting:
        /// any opener starts a span and any closer ends it. A span's text includes its opener but
        /// not its closer, so in "a [bc] d" the span is "[bc" and starts at index 2. Segment mode
        /// appends the current segment index for each span. Otherwise the callback receives the
        /// span, its start index, the segment stored for that span's ordinal and maxLength, so
        /// segmentList must already hold an entry for every span.
        /// </summary>
        public void CreateMarkWordsObj(string verseStr, bool isSigmentMode, int maxLength, Action<string,int, int, int> callback = null) {
            bool goSaveWord = false;
            bool newWord = false;
            int wordStartIndex = 0;
            string taskWord = "";
            int segmentIndex = 0;
            bool tagActive = false; // Флаг для проверки, находимся ли мы между '[' и ']'



            for (int i = 0; i < verseStr.Length; i++) {
                
                var c = verseStr [i];

                if (c == '[' || c == '{') {
                    tagActive = true;  // Активируем флаг, если нашли '['
                }
                if (c == ']' || c == '}') {
                    tagActive = false; // Деактивируем флаг, если нашли ']'
                }

                // Outside a span, a pending word is closed; this happens on the closing bracket
                // itself, because tagActive was cleared just above.
                if (!tagActive) {
                    if (goSaveWord && taskWord.Length > 0) {
                        newWord = true;
                        goSaveWord = false;
                    }
                } else {
                    // Inside a span, the first character (the opener) marks the start index, and
                    // every character, the opener included, is appended.
                    if (!goSaveWord) {
                        wordStartIndex = i;
                    }
                    goSaveWord = true;
                    taskWord += verseStr [i].ToString ();
                    // A span still open at the last character is closed here so that it is not
                    // lost.
                    if (i == verseStr.Length - 1) {
                        newWord = true;
                        goSaveWord = false;
                    }
                }

                if (newWord && taskWord.Length > 0) {
                    if (isSigmentMode) {
                        this.segmentList.Add (segmentIndex);
                    } else {
                        // Here segmentIndex counts spans, not segments, and picks the segment
                        // recorded for the same span in the earlier segment-mode pass.
                        callback?.Invoke(taskWord, wordStartIndex, this.segmentList[segmentIndex], maxLength);
                        segmentIndex++;                        
                    }
                    
                    taskWord = "";
                    newWord = false;
                }

                // A newline, or a period outside any span, starts the next segment; for example,
                // "[a]. [b]\n[c]" records segments 0, 1 and 2.
                if (isSigmentMode) {
                    if (c == '\n' || (!tagActive && c == '.'))
                    {
                        segmentIndex++;
                    }
                }

            }
        }
        


		//Заменяем скобочки на кавычки. Проверяем соответствующие символы.
		string VerseNumPreProcessing(string sVerseIn)
		{
			// Removes spaces just inside brackets, turns the first '<' and '>' into italic tags,
			// and cuts everything from the last "<i>" onward into verseNum, returning the rest.
			string sVerse = sVerseIn;

			bool foundExtraSpace = false;
			int antiCrashTry = 0;
			// Replace removes every occurrence, but a run such as "[  " needs more than one pass.
			// foundExtraSpace is never reset, so once any pass finds a space, the loop runs six
			// passes before the counter stops it.
			do
			{
				if (sVerseIn.IndexOf("[ ") > -1)
				{
					sVerseIn = sVerseIn.Replace("[ ", "[");
					Utils.Dbg.LogDevWarning("taskId="+this.taskId+" found unnecessary space after the bracket ''['' ", "unnecessary space","MarkWords verse");
					foundExtraSpace = true;
				}
				if (sVerseIn.IndexOf(" ]") > -1)
				{
					sVerseIn = sVerseIn.Replace(" ]", "]");
					Utils.Dbg.LogDevWarning("taskId="+this.taskId+" found unnecessary space before the bracket '']'' ", "unnecessary space","MarkWords verse");
					foundExtraSpace = true;
				}
				if (sVerseIn.IndexOf("{ ") > -1)
				{
					sVerseIn = sVerseIn.Replace("{ ", "{");
					Utils.Dbg.LogDevWarning("taskId="+this.taskId+" found unnecessary space after the bracket ''{'' ", "unnecessary space","MarkWords verse");
					foundExtraSpace = true;
				}
				if (sVerseIn.IndexOf(" }") > -1)
				{
					sVerseIn = sVerseIn.Replace(" }", "}");
					Utils.Dbg.LogDevWarning("taskId="+this.taskId+" found unnecessary space before the bracket ''}'' ", "unnecessary space","MarkWords verse");
					foundExtraSpace = true;
				}

				if (!foundExtraSpace)
					break;
				antiCrashTry++;
				if (antiCrashTry > 5) break;
			} while (foundExtraSpace);
			sVerse = sVerseIn;

			// Replace character “<” with “<i>” and “>” with “</i>”. 
			int openBracInd = sVerse.IndexOf("<");
			int closeBracInd = sVerse.IndexOf(">");
			// Only the first '<' and the first '>' are converted, and only when they are not at
			// index 0. '>' is replaced first: when it follows '<', inserting the longer "</i>"
			// does not move the '<' index taken earlier.
			if (closeBracInd > 0)
			{
				sVerse = sVerse.Remove(closeBracInd, 1);
				sVerse = sVerse.Insert(closeBracInd, "</i>");
			}
			if (openBracInd > 0)
			{
				sVerse = sVerse.Remove(openBracInd, 1);
				sVerse = sVerse.Insert(openBracInd, "<i>");
			}

			// Выделяем номер стиха в отдельную часть в конце строки
			int reverseOpenBrackInd = sVerse.LastIndexOf("<i>");
			// Example: "text <1:2>" becomes "text <i>1:2</i>", so verseNum is "<i>1:2</i>" and
			// "text " is returned with its trailing space.
			if (reverseOpenBrackInd > - 1)
			{
				this.verseNum = sVerse.Substring (reverseOpenBrackInd);
				sVerse = sVerse.Substring (0, reverseOpenBrackInd);
			}
			return sVerse;
		}
	}
}
