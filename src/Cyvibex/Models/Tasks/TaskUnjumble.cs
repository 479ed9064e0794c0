/*
 * Loads an unjumble task in two stages. additional_data is read first: it sets additionalType
 * ("traffic", "codelock" or "jigsaw", with jigsaw checked last so that it wins), jigsaw geometry
 * and mode, word groups and spine frames. data is read next: data.unjumble picks viewStr and the
 * View, which additionalType can turn into Traffic, Codelock or Jigsaw, followed by the line view,
 * the flags, the text and the jumbled text. The star count comes from the text, from the words
 * list or, for traffic, from SetWordGroups, which fills the word groups parsed earlier from the
 * rows of the text.
 */
using UnityEngine;
using SimpleJSON;
using Cyvibex.Common;

namespace Cyvibex.Models.Tasks {
    public class TaskUnjumble : TaskWithResult {

        public enum View {
            Letters = 0,
            Words = 1,
            Images = 2,
            Traffic = 3,
            Codelock = 4,
            Jigsaw = 5
        }
        
        public enum LineView {
            Words = 0,
            Inline = 1
        }

        public struct wGroups {//word group
            public GameObject[] wordObjs;
            public string[] words;
            public string[] wordsUnjuble;
            public string[] colors;
        }

		/// <summary>
		/// Set only from additional_data; it steers the view choice in the data stage, so it must
		/// be read first.
		/// </summary>
		string additionalType = "";
		public View view = View.Letters;
		public LineView lineView = LineView.Words;
		/// <summary>
		/// Used only when text is empty; each entry is one answer word.
		/// </summary>
		public string[] words;
		//this is verse. Use words if text == null
		public string text;
        public string jumbledText;
		public TaskParts.FbImage[] fbImages;

        public bool autoForward;
        /// <summary>
        /// Jigsaw mode: additional_data.mode if given, otherwise data.view.
        /// </summary>
        public string mode = string.Empty;
        public TaskParts.animFrame[] animFrames;
        public bool notScaleSpine;
        /// <summary>
        /// Parsed from additional_data.word_groups; for traffic, SetWordGroups needs one group per
        /// non-empty text row.
        /// </summary>
        public TaskParts.wordGroup[] wordGroups;
		public bool keepAnswersOrder;
		public bool gameMode;
		public bool verticalMode;
		public bool cleanDuplicates;
        /// <summary>
        /// Jigsaw columns (x) and rows (y); data.geometry_cols and data.geometry_rows override the
        /// additional_data width and height.
        /// </summary>
        public Vector2Int geometry;
        public bool forceLevelDifficulty;

        #region Property Implementations
        /// <summary>
        /// View strings that are not listed, such as "traffic", give the letters thumbnail.
        /// </summary>
        public override string ThumbnailAlias {
			get { 
				string res = "tn_unjumble_letters";
				if( !string.IsNullOrEmpty(viewStr) )
				{
					switch (viewStr) {
						case "letters":
							res = "tn_unjumble_letters";
						break;
						case "words":
							res = "tn_unjumble_words";
						break;
						case "images":
							res = "tn_unjumble_pic";
						break;
						case "codelock":
							res = "tn_unjumble_codelock";
						break;
						case "jigsaw":
							res = "tn_unjumble_jigsaw";
						break;

						case "chat":
							res = "tn_chat";
						break;
					}
				}
				return res;  
			}
		}
        #endregion

        #region Instance Methods
        public override void UpdateFromJson(JSONNode obj)
        {
            base.UpdateFromJson(obj);
            JSONNode addit = obj["additional_data"];
            if (addit != null)
            {
                if (addit["auto_forward"] != null) autoForward = addit["auto_forward"].AsBool;
                if (!addit["type"].IsNull && addit["type"].Value == "traffic")
                {
                    additionalType = "traffic";
                }

                // "codelock" is checked after "traffic", and unjumble "jigsaw" after both, so a
                // later match replaces an earlier one.
                if (!addit["type"].IsNull && addit["type"].Value == "codelock")
                {
                    additionalType = "codelock";
                }

                if (!addit["unjumble"].IsNull && addit["unjumble"].Value == "jigsaw")
                {
                    additionalType = "jigsaw";

                    
                    // The geometry, mode and difficulty read here can be replaced by data keys in
                    // the jigsaw block below.
                    if (!addit["geometry"].IsNull)
                    {
                        geometry.x = addit["geometry"]["width"].AsInt;
                        geometry.y = addit["geometry"]["height"].AsInt;
                    }
                        
                    if (!addit["mode"].IsNull)
                        mode = addit["mode"].Value;

                    if (!addit["force_level_difficulty"].IsNull)
                        forceLevelDifficulty = addit["force_level_difficulty"].AsBool;                    
                }

                if (!addit["scale"].IsNull && addit["scale"].Value == "notscale")
                {
                    notScaleSpine = true;
                }
                
                JSONNode jArrWordsGroups = addit["word_groups"];
                if (jArrWordsGroups != null && jArrWordsGroups.IsArray)
                {
                    this.wordGroups = new TaskParts.wordGroup[jArrWordsGroups.AsArray.Count];
                    for (int j = 0; j < this.wordGroups.Length; j++)
                    {
                        this.wordGroups[j] = new TaskParts.wordGroup(jArrWordsGroups.AsArray[j]);
                    }
                }

                JSONNode jSkeletFrames = addit["spine"]["skeletons"];

                if (jSkeletFrames != null && jSkeletFrames.IsArray)
                {
                    this.animFrames = new TaskParts.animFrame[jSkeletFrames.AsArray.Count];
                    for (int j = 0; j < this.animFrames.Length; j++)
                    {
                        this.animFrames[j] = new TaskParts.animFrame(jSkeletFrames.AsArray[j]);
                    }
                }
            }

            // Defaults are reset on every call: letters view and words line view.
            JSONNode jData = obj["data"];
            this.view = View.Letters;
            this.lineView = LineView.Words;
            this.viewStr = "letters";
            JSONNode jVariant = jData["unjumble"];
            // Everything view-related below, including the codelock and jigsaw switches, runs only
            // when data.unjumble is a string; otherwise the task stays a letters task even if
            // additionalType is set.
            if (!jVariant.IsNull && jVariant.IsString)
            {
                this.viewStr = jVariant.Value;
                // An unlisted value such as "codelock" keeps viewStr as given and leaves view as
                // Letters unless a block below changes it.
                if (this.viewStr == "words")
                {
                    this.view = View.Words;
                }
                else if (this.viewStr == "letters")
                {
                    // Example: additional type "traffic" with unjumble "letters" gives
                    // View.Traffic and viewStr "traffic".
                    if (additionalType == "traffic")
                    {
                        view = View.Traffic;
                        viewStr = "traffic";
                    }
                    else
                    {
                        this.view = View.Letters;
                    }
                }
                else if (this.viewStr == "images")
                {
                    this.view = View.Images;
                }

                // Codelock changes only view; viewStr keeps its value, for example "letters" when
                // codelock came from additional_data.
                if (additionalType == "codelock" || this.viewStr == "codelock")
                {
					this.view = View.Codelock;
                    JSONNode jKeepAnswerOrderVariant = jData["keep_answers_order"];
                    if (!jKeepAnswerOrderVariant.IsNull && jKeepAnswerOrderVariant.IsBoolean)
                    {
                        keepAnswersOrder = jKeepAnswerOrderVariant.AsBool;
                    }
				}

                // Jigsaw also rewrites viewStr, so the jigsaw thumbnail is used whichever source
                // asked for it.
                if (this.additionalType == "jigsaw" || this.viewStr == "jigsaw")
                {	
                    this.view = View.Jigsaw;
                    this.viewStr = "jigsaw";

                    if (jData["geometry_cols"] != null)
                        geometry.x = jData["geometry_cols"].AsInt;

                    if (jData["geometry_rows"] != null)
                        geometry.y = jData["geometry_rows"].AsInt;

                    // data.view doubles as the jigsaw mode when additional_data gave none; it is
                    // read again below for the line view.
                    if(mode == string.Empty && jData["view"] != null)
                        mode = jData["view"].Value;

                    // The data key here is force_difficulty_level, while additional_data uses
                    // force_level_difficulty; the data value, read later, wins when present.
                    if(jData["force_difficulty_level"] != null)
                        forceLevelDifficulty = jData["force_difficulty_level"].AsBool;                        

                    if (jData["jigsaw_image"] != null)
                        imagePath = this.lesson.rasterImagesPath + jData["jigsaw_image"].Value;
				}
               
            }

			// Set after the view choice, so view keeps its value while viewStr, and with it the
			// thumbnail, becomes "chat".
			if (User.IsUserVELVATIX && User.ForceChat && jData["chat"] != null && jData["chat"].IsBoolean && jData["chat"].AsBool == true)
                viewStr = "chat";

            JSONNode jViewVariant = jData["view"];
            // Any string other than "words" gives the inline line view; a missing or non-string
            // value keeps Words.
            if (!jViewVariant.IsNull && jViewVariant.IsString)
            {
                if (jViewVariant.Value == "words")
                {
                    this.lineView = LineView.Words;
                }
                else
                {
                    lineView = LineView.Inline;
                }
            }
            JSONNode jGameMode = jData["game_mode"];
            if (!jGameMode.IsNull && jGameMode.IsBoolean)
            {
                this.gameMode = jGameMode.AsBool;
            }
            JSONNode jVMode = jData["vertical_mode"];
            if (!jVMode.IsNull && jVMode.IsBoolean)
            {
                this.verticalMode = jVMode.AsBool;
            }

            JSONNode jMinAnswerCount = jData["min_correct_answers"];
            if (jMinAnswerCount != null)
            {
                this.minAnswerCount = jMinAnswerCount.AsInt;
            }

            JSONNode jCleanDuplicates = jData["remove_duplicates"];
            if (!jCleanDuplicates.IsNull && jCleanDuplicates.IsBoolean)
            {
                this.cleanDuplicates = jCleanDuplicates.AsBool;
            }

            JSONNode jText = jData["text"];
            if (!jText.IsNull && jText.IsString)
                this.text = Utils.TextUtils.PreprocessText(jText.Value, string.Empty);
            // This branch covers the words view and the letters view with the words line layout;
            // the letters view with the inline layout falls through both branches and sets no
            // stars here.
            if (this.view == View.Words || (this.view == View.Letters && this.lineView == LineView.Words))
            {
                // Star count from text: the tokens split on spaces and newlines, minus any token
                // containing '{'. For "In the [beginning] {was|is}", four tokens give three stars.
                if (this.view == View.Letters && this.lineView == LineView.Words && !string.IsNullOrEmpty(this.text))
                {
                    // NOTE: Автоматически расчитываем количество слов в предложении
                    var arrWords = this.text.Split(new char[] {' ', '\n'}, System.StringSplitOptions.RemoveEmptyEntries);
                    int answerWordCount = 0;
                    foreach (var c in arrWords)
                    {
                        // NOTE: Кавычки являются обособляющими знаками (не буква), которые не участвуют в
                        // расчете нужного количества слов. Например, слово 'das' или 'das'' или 'das" или 
                        // 'das"' - будет считаться как 1 слово.
                        // Кавычки в конце и начале слова участвуют в прочтении, но не в расчете ответных слов
                        // {} разделяют несколько вариантов слова, 
                        // в вопросе отображается только то что внутри [] (например, GALATIANS would be displayed as Galatians) 
                        if (c.IndexOf("{") == -1)
                            answerWordCount++;
                    }

                    this.AnswerStarsCount = answerWordCount;
                }

                // Without text, the stars equal the number of entries in data.words; with text in
                // the words view, no count is set in this method.
                if (string.IsNullOrEmpty(this.text))
                {
                    JSONNode jArr = jData["words"];
                    if (jArr != null && jArr.IsArray)
                    {
                        this.words = new string[jData["words"].AsArray.Count];
                        for (int i = 0; i < jArr.AsArray.Count; i++)
                        {
                            this.words[i] = jArr.AsArray[i].Value;
                        }
                        this.AnswerStarsCount = this.words.Length;
                    }
                }
                this.isLongDelayBeforeShowDonePanel = false;
            }
            else if (this.view != View.Letters)
            {
                if (this.view == View.Images)
                {
                    JSONNode jImages = jData["images"];
                    if (jImages != null && jImages.IsArray)
                    {
                        this.fbImages = new TaskParts.FbImage[jImages.AsArray.Count];
                        for (int i = 0; i < this.fbImages.Length; i++)
                        {
                            this.fbImages[i] = new TaskParts.FbImage(this, jImages.AsArray[i]);
                        }
                    }
                }
                else if (this.view == View.Traffic)
                {
                    // SetWordGroups reads wordGroups.Length, so traffic tasks rely on
                    // additional_data.word_groups having been parsed above.
                    if (!jData["text"].IsNull && jData["text"].IsString)
                    {
                        SetWordGroups();
                    }
                }
            }

            if (jData["jumbled_text"] != null && jData["jumbled_text"].IsString)
                this.jumbledText = jData["jumbled_text"].Value;

            this.isAnswersItemAlwaysCorrect = true;
        }

        /// <summary>
        /// Fills each word group from one non-empty row of text and counts the bracketed answer
        /// tokens as stars. Rows and groups must match in number; otherwise it warns and returns
        /// with the star count untouched.
        /// </summary>
        private void SetWordGroups()
        {
            int answersCount = 0;
            string[] tempWordsByRow = this.text.Split(new char[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);

            if (tempWordsByRow.Length != this.wordGroups.Length)
            {
                Debug.LogWarning("words_group.Length != wordGroups.Length => exit");
                return;
            }

            for (int i = 0; i < this.wordGroups.Length; i++)
            {
                // Normalizing " | " to "|" keeps an answer and its alternate in one
                // space-separated token; for example, "[dog | god]" becomes "[dog|god]".
                tempWordsByRow[i] = tempWordsByRow[i].Replace(" | ", "|");
                this.wordGroups[i].words = tempWordsByRow[i].Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                this.wordGroups[i].wordsUnjuble = new string[this.wordGroups[i].words.Length];
                // wordsResult is only sized here; tokens without '[' keep their text and get null
                // in wordsUnjuble.
                this.wordGroups[i].wordsResult = new string[this.wordGroups[i].words.Length];

                for (int j = 0; j < this.wordGroups[i].words.Length; j++)
                {
                    string uppW = UnityExtension.ToUpperS(this.wordGroups[i].words[j]);

                    // Only tokens containing '[' are answers; their text is taken from the
                    // uppercased copy.
                    int indexB = uppW.IndexOf('[');
                    if (indexB > -1) //answered word
                    {
                        // Слово в разной последовательности (слово + ответно слово)
                        int indexD = this.wordGroups[i].words[j].IndexOf('|');
                        // With '|', the word is the text between '[' and '|', and the jumbled form
                        // is the text between '|' and ']'; for example, "[dog|god]" gives "DOG"
                        // and "GOD".
                        if (indexD > -1) //answered word
                        {                                
                            this.wordGroups[i].words[j] = uppW.Substring(indexB + 1, indexD - indexB - 1); //word
                            
                            // !!! using UPPERCASE answer word !!!
                            this.wordGroups[i].wordsUnjuble[j] = uppW.Substring(indexD + 1, uppW.IndexOf(']') - indexD - 1);
                        }
                        else
                        {
                            // Without '|', the bracket content, uppercased, is the word, and a
                            // shuffled copy of it is the jumbled form.
                            this.wordGroups[i].words[j] = uppW.Substring(indexB + 1, uppW.IndexOf(']') - indexB - 1);
                            this.wordGroups[i].wordsUnjuble[j] = Utils.TextUtils.Shuffle(this.wordGroups[i].words[j]);
                        }
                        answersCount++;
                    }
                }
            }

            this.AnswerStarsCount = answersCount;
        }

        #endregion
    }
}
