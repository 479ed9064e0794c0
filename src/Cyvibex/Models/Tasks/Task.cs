/*
 * Holds one lesson task's settings and parses them from its lesson JSON section. UpdateFromJson
 * fills titles, text hints, hint buttons, areas and tags. UpdateAudioFromJson and
 * UpdateEventsFromJson add audio paths, voiceover timestamps, event objects and handlers.
 * SetVisibilityAnswerItems then derives UI flags and done-panel delays from the type and view
 * strings. File paths are built from the owning lesson's folders, so `lesson` must be set before
 * parsing. Static helpers resolve task subclasses by type name, pick the tasks that earn stars,
 * and keep on-disk per-view counters that limit how often the hand or hint helper is shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Cyvibex.IO;
using Cyvibex.Common;
using Cyvibex.Utils;
using Cyvibex.Handlers;
using Cyvibex.Events;
using Cyvibex.Models.LessonParts;
using Cyvibex.TaskScripts.Common;
using SimpleJSON;
using Cyvibex.Models.TaskParts;

namespace Cyvibex.Models.Tasks{
	/// <summary>
	/// Subclasses are found by name: a type string such as "find_words" becomes the class
	/// Cyvibex.Models.Tasks.Task plus its camel-cased form. They override HasResult, TaskTypeView
	/// and ThumbnailAlias.
	/// </summary>
	public class Task {
		public Lesson lesson;
		public Lesson syLesson;

		public int taskId;
		public int points;
		public bool isHasThumbnail;
		public int additionalPoints;

		public string[] tags;

		public string type;
		public bool isShowHandHelper = true;
		public int gotoTaskId = -1;
		public int belongsToGroupId = -1;
		public bool isAllowBgMusic = true;
		public LessonVersion version;
		/// <summary>
		/// Second half of TaskTypeView. SetVisibilityAnswerItems compares it against fixed strings
		/// such as "codelock", "sort" or "default".
		/// </summary>
		public string viewStr = string.Empty;
		public bool recordCounter = true; //подсчет кол-ва правильных/неправильных ответов

		//min-required data
		public string title;
		public string subtitle;
		public string simpleTextHint;
		public string[] textHints;
		public bool isBibleHintPanel;
		public bool forceDisableBiblePanel;
		public bool hidenBiblePanelIcon = false;
		public string bibleHintText;
		public bool isResultHidden; // скрыть результат (звездочка, шар). Функция "GetStarFromHistory" в "LessonScene" смотри
		public string thumbnailTitle;
		public bool isOptional;
		public bool isVisible;
		public bool isVersionValid;
		public bool isAnimatedStory;
		public bool notShowDonePanelIfDone;
		public bool isTextReader;
		public bool isBouns;
		//API Update
		public string taskLvls; // "1,2,3"
		public string shop_tag; // например "intelligence"
		public bool highlightSelectedAnswers;

		//additionalData
		public float tailTop;
		public float tailLeft;
		public string tailOrient;
		public bool isAllCorrect;
        public bool isScoreAdded;
        /// <summary>
        /// Read only by IsNeedToResolve, where it is combined with AnswerStarsCount.
        /// </summary>
        protected bool needsResolve = true;

		public float donePanelShowDelay;
		/// <summary>
		/// Fallback done-panel delay in seconds. SetVisibilityAnswerItems replaces it per task
		/// type.
		/// </summary>
		public float donePanelShowDelayDef = 0.9f;
		public bool isLongDelayBeforeShowDonePanel = true;

		public VoiceoverData[] voiceoverTsDatas;
		public string resultVoiceOverPath;
		public string encourageVoiceOverPath;
		public string encourageCustomText;
		public string encourageCustomTextKey;

		public Area[] areas;
		public Flow flow;
		/// <summary>
		/// -1 keeps the default; UpdateFromJson overwrites it from "auto_hand_off_for_level".
		/// </summary>
		public int autoHandHintOffForLevel = -1;
		public bool AutoForwardWhenDone;
		public float autoForwardDelay;
		public int fontSizeFromHeight = 3;
		public bool shareBackground;
		public bool isForceShowHintOnStart;
		public bool isAnswersItemAlwaysCorrect;
        public bool noCongrats;
        public bool isShowCheckMarkButton = false;
        public BackgroundImage backgroundImage;
		public List<HintsPanel.HintProp> hintsProp;

		// как исход - задание закрывается/не закрывается при показе подсказки
		public bool pauseOnHintsPanel;

		public string jsonHash = string.Empty;
		/// <summary>
		/// Substring test, so any view string containing "chat" counts, and a null viewStr would
		/// throw here.
		/// </summary>
		public bool isChat {
			get { return viewStr.Contains("chat"); }
		}

		public enum AnswType
		{
			Unknown = 0, // не определен
			MultiAnyCorrect = 1, //несколько правильных ответов
			MultiOnlyCorrect = 2, //только заданное кол-во правильных ответов
			MultyLimitCorrect = 3, //несколько правельных ответов, ограничено заданным числом
			Single = 4 // единственный правильный ответ
		}
        // в каком режиме работает задание. обучение (без штрафа), тест (штрафы)...
        [Flags]
        public enum ModeFlag
		{
            None = 0,
            FitCantRead = 1, //лесенка
            Normal = 2, //обычное задание (не для тех, кто не читает)
            Quiz = 16
        }
        /// <summary>
        /// Bit flags read with HasFlag. Quiz suppresses most hint settings and the hand and
        /// first-letter buttons in UpdateFromJson.
        /// </summary>
        public ModeFlag Mode { get; set; }

        // пути к файлам
        public string imagePath;
		public string thumbnailPath;
		public string backgroundAudioPath;
		public string voiceoverAudioPath;
		// Данные JSON
		public JSONNode dataObj = null; //Task section of levelN.json
		public JSONNode answersObj = null;
		public JSONNode audioObj = null;
		public JSONNode imageObj = null;
		// Объекты задания
		public TEventObject[] taskObjects = null;
		/// <summary>
		/// Maps each event name from "event_handlers" to a TEventHandlerContainer. Rebuilt empty on
		/// every UpdateEventsFromJson call.
		/// </summary>
		public Hashtable eventHandlers = null;

		public bool isAnswerItemsHidden = false;

		public float timeOnInit;
		public float initBeginTime;
		public string historyStr;

		public enum AreaType{
			Unknown = -1,
			TopBar = 0, //строка состояния
			Title = 1, //заголовок
			Blank = 2, //определитель - используется в inline_text
			Work = 3, //рабочее поле,
			NavigationBar = 4
		}
		/// <summary>
		/// Per-area layout and colour settings filled from the "areas" array. An area with no name
		/// keeps areaType 0, which is TopBar, not Unknown.
		/// </summary>
		public struct Area{
			public AreaType areaType;
			public GameObject oArea;
			public string name;
			public Rect rect;	// позиция и размеры рамки
			public Color fontColor;
			public Color bgColor;
			public string bgShape;
			public Color itemsFontColor; //выбранные игроком
    	    public Color selectedItemsFontColor;
			public string itemsFontEffectType;
			public Color itemsFontEffectColor;
			public Color itemsBgColor; //не выбранные игроком
    	    public Color selectedItemsBgColor;
			public TaskUtils.Anchor itemsAlignment;
			public Vector2 itemsSpacing;
			public Vector2 itemsPadding;
			public Vector2 itemsSize;
			public string itemsFit;
			public int itemsGridRows;
			public int itemsGridCols;
			public Color itemsGridBgColor;

			public string areaImagePath;
			public string areaImageAnchor;
			public string areaImageFit;
			public SunSprite areaImage;
			public string itemsBgImagePath;

			public bool isScrollable;
			public float itemsFontSize;

			//For Assistant
			public bool isMain; // правильность используется для "where"
			public int typeNum; //"type_num"
			public float areaWidth;

		}
		/// <summary>
		/// One timed word of the voiceover. UpdateAudioFromJson fills word and the two times, and
		/// leaves curCharIdx at 0.
		/// </summary>
		public struct VoiceoverData{
			public string word;
			public float startTime;
			public float endTime;
			public int curCharIdx;
		}
		public enum Flow{
			Normal = 0,
			Preroll = 1,
			Postroll = 2
		}

		public AnswType answType = AnswType.Unknown; // тип ответа. множественный, единственный
		public int minAnswerCount = -1;

		// UPDATE Для "поиска слов", ограничивает кол-во правльных ответов
		private int answerStarsCount = 1;
		/// <summary>
		/// Values above answCountMax are capped, and the overflow is kept as a ratio. Setting 30
		/// stores 20 and makes AnswCountCoef 30 / 20 = 1.5. Setting 12 stores 12 and resets the
		/// coefficient to 1.
		/// </summary>
		public int AnswerStarsCount {
			get{return answerStarsCount;}
			set {
				if (value > answCountMax) {
					answCountCoef = (float)value / answCountMax;
					answerStarsCount = answCountMax;
				} else {
					answerStarsCount = value;
					answCountCoef = 1.0f;
				}
			}
		}
		/// <summary>
		/// Cap applied by the AnswerStarsCount setter. It is also the divisor of AnswCountCoef.
		/// </summary>
		private int answCountMax = 20;
		private float answCountCoef = 1.0f;
		public float AnswCountCoef {get{return answCountCoef;}}

		public bool IsNeedToResolve {
			// True whenever at least one answer star is required, even if needsResolve is false.
			get{return needsResolve || AnswerStarsCount > 0;}
		}
		public ChooseItem[] chooseItems;

		/// <summary>
		/// Assignments run in order and later ones win. For example, type "unjumble" with view
		/// "codelock" is first hidden, then unhidden. Any type containing "memorize" matches the
		/// IndexOf checks. type must not be null.
		/// </summary>
		public void SetVisibilityAnswerItems()
		{
			// Answer items are hidden when at most one star is needed, when any number of answers
			// is accepted, or for the listed types and the toggle view.
			isAnswerItemsHidden = AnswerStarsCount <= 1 || answType == AnswType.MultiAnyCorrect
				|| type == "slideshow" || type == "unjumble" || type == "fill_blanks" || type == "animated_story_"
				|| type == "first_letter" || type == "match" || type == "find_words" || type == "classify"
				|| type == "crossword" || type.IndexOf("memorize") > -1 || TaskTypeView == "choose_answers_toggle";
			if (type == "unjumble" && viewStr == "codelock")
				isAnswerItemsHidden = false;

			// For these types the check-mark button follows the global force-finalizing setting.
			// The chain below can still override that for "mark_words", "mini_game" and the
			// "animated_story_map" view.
			if (type == "classify" || type.IndexOf("memorize") > -1 || type == "input_text" || type == "unjumble"
				|| type == "crossword" || type == "fill_blanks" || type == "find_words" || type == "first_letter")
				isShowCheckMarkButton = AppConfig.forceFinalizingTask;

			if (TaskTypeView == "animated_story_map" || type == "mark_words" || type == "mini_game")
				isShowCheckMarkButton = true;
			else if (type == "colorize_image")
				isShowCheckMarkButton = viewStr == "default";
			else if (type == "match")
				isShowCheckMarkButton = AppConfig.forceFinalizingTask || viewStr == "stickers" || viewStr == "images";
			else if (type == "choose_answers")
				isShowCheckMarkButton = (viewStr == "sort" || viewStr == "snake" || viewStr == "drop") ? AppConfig.forceFinalizingTask : true;

			// Longer delays for choose_answers modes that allow several answers: 3 s by default, 7
			// s for MultiAnyCorrect and 10 s for MultyLimitCorrect.
			if (type == "choose_answers") {
				donePanelShowDelayDef = 3.0f;
				if (answType == AnswType.MultiAnyCorrect)
					donePanelShowDelayDef = 7.0f;
				else if (answType == AnswType.MultyLimitCorrect)
					donePanelShowDelayDef = 10.0f;
			} else if (type == "classify" || type.IndexOf("memorize") > -1 || type == "input_text") {
				donePanelShowDelayDef = 1.5f;
			} else if (TaskTypeView == "unjumble_words") {
				donePanelShowDelayDef = 1.6f;
			} else if (type == "mark_words") {
				donePanelShowDelayDef = 3.0f;
			}
		}

		/// <summary>
		/// Builds a throwaway instance of the matching subclass to read its ThumbnailAlias. An
		/// unknown type makes GetTypeFromString return null, CreateInstance then throws, and the
		/// catch leaves "error".
		/// </summary>
		public static string ThumbnailAliasFromType(string type, string viewStr = "")
		{
			string thumbnailAlias = "error";
			try
			{
				Task t = ((Task)System.Activator.CreateInstance(GetTypeFromString(LegacyTaskRenaming(type))));
				t.viewStr = viewStr;
				thumbnailAlias = t.ThumbnailAlias;
			}
			catch (Exception)
			{
			}
			return thumbnailAlias;
		}

		public static System.Type GetTypeFromString(string type, bool woCamelCase = false)
		{
			// Type.GetType with a namespace-qualified name only searches the calling assembly and
			// mscorlib, and returns null when nothing matches. woCamelCase skips the conversion
			// when the caller already has the class suffix.
			return System.Type.GetType("Cyvibex.Models.Tasks.Task" + (woCamelCase ? type : TextUtils.ToCamelCase(type)));
		}
		/// <summary>
		/// Maps two older type names to their current equivalents before the class lookup. Other
		/// names, null and empty pass through unchanged.
		/// </summary>
		public static string LegacyTaskRenaming(string type)
		{
			if (!string.IsNullOrEmpty(type))
			{
				if (type == "unjumble_letters")
				{
					type = "unjumble";
				}
				if (type == "fill_blanks_with_images")
				{
					type = "fill_blanks";
				}
			}
			return type;
		}

		public static bool CantReadType(string type)
		{
			// Exact, case-sensitive match against the controller's list. Three further types are
			// accepted below regardless of that list.
			string[] taskCantRead = CyvibexController.CantReadTaskTypes;

			foreach (string taskType in taskCantRead)
			{
				if (taskType == type)
					return true;
			}
			// The rest of task types which we current don't support but should!
			if (type == "animated_story" || type == "colorize_image" || type == "slideshow")
				return true;

			return false;
		}

		public virtual string TaskTypeView {
			get{ 
				// For example, type "unjumble" with viewStr "words" gives "unjumble_words". An
				// empty view gives "unjumble_", with the trailing underscore.
				return type + "_" + viewStr;
			}
		}

		public virtual string ThumbnailAlias {
			get{ 
				return "tn_task";
			}
		}
		/// <summary>
		/// Needs the full task JSON with a "data" object. Audio paths are prefixed with
		/// lesson.audiosPath, so lesson must be set. The platform audio extension from CommonUtils
		/// selects which format key is read.
		/// </summary>
		public void UpdateAudioFromJson(JSONNode obj){
			if (obj != null && obj.IsObject){
				JSONNode dataObj = obj["data"];
				if (dataObj == null || dataObj.IsNull) {Debug.LogWarning("No \"data\" section in JSON, quitting."); return;}
				audioObj = dataObj["audio"];
				string strAudioFormat = CommonUtils.GetAudioFormatExtension();
				if (audioObj != null){
					// A voiceover path is assigned only when "voiceover" has a non-empty entry for
					// this format. Otherwise the earlier value stays.
					JSONNode tmpNode = audioObj["voiceover"];
					if (tmpNode != null && !tmpNode.IsNull){
						tmpNode = tmpNode[strAudioFormat];
						if (tmpNode != null && !tmpNode.IsNull){
							string tmpStr = tmpNode.Value;
							if (!string.IsNullOrEmpty(tmpStr))
							voiceoverAudioPath = lesson.audiosPath + tmpStr;
						}
					}
					tmpNode = audioObj["background"];
					if (tmpNode != null && !tmpNode.IsNull){
						if (tmpNode[strAudioFormat] != null && !tmpNode[strAudioFormat].IsNull)
							backgroundAudioPath = lesson.audiosPath + tmpNode[strAudioFormat].Value;
					}
				}
				// Replaces the whole timestamp array on each call, with one entry per JSON element
				// in the same order.
				JSONNode vData = dataObj["vo_timestamps"];
				if (vData != null && vData.IsArray){
					JSONArray vArray = vData.AsArray;
					voiceoverTsDatas = new VoiceoverData[vArray.Count];
					for (int i = 0; i < vArray.Count; i++){
						JSONNode vNode = vArray[i];
						voiceoverTsDatas[i].word      = vNode["word"].Value;
						voiceoverTsDatas[i].startTime = vNode["start_time"].AsFloat;
						voiceoverTsDatas[i].endTime   = vNode["end_time"].AsFloat;
					}
				}
				// These four assignments run unconditionally, so a missing key overwrites any
				// earlier value with whatever SimpleJSON yields for it.
				resultVoiceOverPath = dataObj["res_vo_" + strAudioFormat].Value;
				encourageVoiceOverPath = dataObj["encrg_vo_" + strAudioFormat].Value;
				encourageCustomText = dataObj["encrg_text"].Value;
				encourageCustomTextKey = dataObj["encrg_text_key"].Value;
			}
		}
		/// <summary>
		/// Builds taskObjects first and then the handlers that refer to them by "object_id", so the
		/// order of the two loops matters. eventHandlers is reset before the null check. That way a
		/// failed parse still leaves an empty table.
		/// </summary>
		public void UpdateEventsFromJson (SimpleJSON.JSONNode obj){
			//Events init
			eventHandlers = new Hashtable();
			if (obj == null) {Debug.LogWarning("Task JSON object is null, quitting."); return;}
			// объекты
			JSONNode objectsNode = obj["objects"];
			// Without an "objects" array the method returns here, and "event_handlers" is never
			// read.
			if (objectsNode != null && objectsNode.IsArray){
				taskObjects = new TEventObject[objectsNode.AsArray.Count];
				for (int i = 0; i < objectsNode.AsArray.Count; i++){
					JSONNode objNode = objectsNode.AsArray[i];
					JSONNode nodeType = objNode["type"];
					if (nodeType != null && nodeType.IsString){
						TEventObject object_ = null;
						if (nodeType.Value == "audio")
							object_ = new TEventObjectAudio();
						else if (nodeType.Value == "spine")
							object_ = new TEventObjectSpine();
						if (object_ != null){
							// The object parses its own JSON node and receives this task as its
							// owner.
							object_.UpdateFromJson(this, objNode);
							taskObjects[i] = object_;
						} else 
							Debug.LogWarning("Object not found.");
					} else
						Debug.LogWarning("Object type not found.");
				}
			} else {return;}
			// обработчики событий
			JSONNode eventNode = obj["event_handlers"];
			if (eventNode != null && eventNode.IsObject && eventNode.Count > 0){
				foreach (string eventKey in eventNode.Keys) { 
					JSONNode evtNode = eventNode[eventKey];
					if (evtNode != null && evtNode.IsArray){
						TEventHandlerContainer container = new TEventHandlerContainer();
						// A key that appears twice replaces the earlier container in the
						// Hashtable.
						eventHandlers[eventKey] = container;
						container.handlers = new TEventHandler[evtNode.AsArray.Count];
						for (int i = 0; i < evtNode.AsArray.Count; i++){
							JSONNode node = evtNode.AsArray[i];
							string objectId = node["object_id"].Value;
							TEventObject object_ = null;
							// When an id occurs twice the last matching object wins. A null
							// taskObjects slot from an unknown type is skipped here.
							if (taskObjects != null) // event handlers are independent objects
							for (int j = 0; j < taskObjects.Length; j++){
								if (taskObjects[j] != null && objectId == taskObjects[j].id){
									object_ = taskObjects[j];
								}
							}
							// The handler is still created with a null tObject, so its actions and
							// parameters are kept even when the lookup fails.
							if (object_ == null)
								Debug.LogWarning("Object #" + objectId + " for event handler not found.");
							
							TEventHandler handler = new TEventHandler();
							handler.tObject = object_;
							
							JSONNode actionsNode = node["actions"];
							if (actionsNode != null && actionsNode.IsArray){
								// Actions stay null when "actions" is absent or not an array.
								handler.actions = new string[actionsNode.AsArray.Count];
								for (int j = 0; j < actionsNode.AsArray.Count; j++)
									handler.actions[j] = actionsNode.AsArray[j].Value;
							}
							handler.parameters = node["parameters"].Value;
							container.handlers[i] = handler;
						}
					}
				}

			}

		}

		/// <summary>
		/// Parses "w,h" or a single value used for both, with invariant culture and each part
		/// clamped to 0..100. "10,20" gives (10,20). "15" gives (15,15). "150,2.5" gives (100,2.5).
		/// Three parts, or empty input, gives (0,0). An unparsable part becomes 0.
		/// </summary>
		protected Vector2 GetSizeFromStr(string tmpStr){
			float tmpW = 0.0f;
			float tmpH = 0.0f;
			if (!string.IsNullOrEmpty(tmpStr)){
				string[] tmpStr2 = tmpStr.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
				if (tmpStr2.Length == 2){
					float.TryParse(tmpStr2[0], NumberStyles.Float, CultureInfo.InvariantCulture, out tmpW);
					float.TryParse(tmpStr2[1], NumberStyles.Float, CultureInfo.InvariantCulture, out tmpH);
				} else if (tmpStr2.Length == 1){
					float.TryParse(tmpStr2[0], NumberStyles.Float, CultureInfo.InvariantCulture, out tmpW);
					tmpH = tmpW;
				}
				tmpW = Mathf.Clamp(tmpW,0.0f,100.0f);
				tmpH = Mathf.Clamp(tmpH,0.0f,100.0f);
			}
			return new Vector2(tmpW, tmpH);
		}
		/// <summary>
		/// Expects "horizontal,vertical" with no spaces, such as "center,middle". Any other string
		/// falls back to UpperLeft.
		/// </summary>
		public TaskUtils.Anchor GetAlignmentFromStr(string tmpStr){
			TaskUtils.Anchor tmpAlignment = TaskUtils.Anchor.UpperLeft;
			if (!string.IsNullOrEmpty(tmpStr)){
				switch (tmpStr) {
				case "left,top": tmpAlignment = TaskUtils.Anchor.UpperLeft; break;
				case "center,top": tmpAlignment = TaskUtils.Anchor.UpperCenter; break;
				case "right,top": tmpAlignment = TaskUtils.Anchor.UpperRight; break;
				case "left,middle": tmpAlignment = TaskUtils.Anchor.MiddleLeft; break;
				case "center,middle": tmpAlignment = TaskUtils.Anchor.MiddleCenter; break;
				case "right,middle": tmpAlignment = TaskUtils.Anchor.MiddleRight; break;
				case "left,bottom": tmpAlignment = TaskUtils.Anchor.LowerLeft; break;
				case "center,bottom": tmpAlignment = TaskUtils.Anchor.LowerCenter; break;
				case "right,bottom": tmpAlignment = TaskUtils.Anchor.LowerRight; break;
				}
			}
			return tmpAlignment;
		}
		/// <summary>
		/// Reads top-level keys and, when present, the "data" section. lesson must be non-null,
		/// since its paths and bible texts are dereferenced. Hint text is merged into existing
		/// textHints. Hint buttons are rebuilt in hintsProp in this order: JSON hint properties, an
		/// optional bible entry, then mini-game, first-letter and hand buttons.
		/// </summary>
		public virtual void UpdateFromJson(JSONNode obj){
			JSONNode nodeAHH = obj["auto_hand_off_for_level"];
			if (nodeAHH != null)
				if (nodeAHH.IsString)
					int.TryParse(nodeAHH.Value.Replace('+', '\0'),out autoHandHintOffForLevel);

			if (obj["show_panel_delay"] != null){
				float tmpSPD = obj["show_panel_delay"].AsFloat;
				// Only positive delays are taken. Zero or negative values keep the current value.
				if (tmpSPD > 0.0f)
					donePanelShowDelay = tmpSPD;
			}
			if (obj["auto_forward_delay"] != null){
				float tmpAF = obj["auto_forward_delay"].AsFloat;
				if (tmpAF > 0.0f)
					autoForwardDelay = tmpAF;
			}
			JSONNode dataNode = obj["data"];
			if (dataNode != null && !dataNode.IsNull){
				// TEXT 
				thumbnailTitle = TextUtils.PreprocessText(dataNode["thumbnail_title"].Value);
				title = TextUtils.PreprocessText(dataNode["title"].Value);
				
				string newSubtitle = TextUtils.PreprocessText(dataNode["subtitle"].Value);
				if (!string.IsNullOrEmpty(newSubtitle)){
					subtitle = newSubtitle;
					// A subtitle is also appended to the title. "Find" with subtitle "Part 2"
					// becomes "Find [Part 2]".
					title += " [" + subtitle + "]";
				}
				// Permission to count correct/incorrect answers
				JSONNode tmpNode = dataNode["record_counter"];
				if (tmpNode != null)
					recordCounter = tmpNode.AsBool;

				//hints
				tmpNode = dataNode["hints"];
				if (tmpNode != null){
					if (tmpNode.IsObject){
						try{
							// Object form: keys "hint1".."hint6" fill a six-slot array by index.
							// When a slot already has text, the new text is appended instead of
							// replacing it. Unlike the array form, this text is not preprocessed.
							if (tmpNode["hint1"] != null) { 
								if (textHints == null || textHints.Length == 0)
									textHints = new string[6];
								for (int i = 1; i<=6; i++){
									if (!string.IsNullOrEmpty(tmpNode["hint" + i.ToString()].Value)) {
										if (string.IsNullOrEmpty(textHints[i - 1])) {
											textHints[i - 1] = tmpNode["hint" + i.ToString()].Value;
										} else {
											textHints[i - 1] += tmpNode["hint" + i.ToString()].Value;
										}
									}
								}
							}
						} catch(Exception e){
							Debug.LogWarning(e);
						}
					} else if (tmpNode.IsArray) {
						JSONArray tmpArray = tmpNode.AsArray;
						// Array form replaces textHints outright. Empty or null entries leave null
						// slots.
						textHints = new string[tmpArray.Count];
						for (int i = 0; i < tmpArray.Count;i++ ){
							if (tmpArray[i] != null && !string.IsNullOrEmpty(tmpArray[i].Value)){
								textHints[i] = TextUtils.PreprocessText(tmpArray[i].Value);
							}
						}
					}
				}

				// Tags come from the top-level object, not from "data". Any tag containing "bonus"
				// marks the task as a bonus.
				tmpNode = obj["tags"];
				if (tmpNode != null){
					if (tmpNode.IsArray) {
						JSONArray tmpArray = tmpNode.AsArray;
						tags = new string[tmpArray.Count];
						for (int i = 0; i < tmpArray.Count; i++) {
							if (tmpArray[i] != null) {
								tags[i] = tmpArray[i].Value;
								if (tags [i].Contains("bonus")) {
									isBouns = true;
								}
							}
						}
					}
				}

				hintsProp = new List<HintsPanel.HintProp>(); 
				HintsPanel.HintProp tmpHintProp = new HintsPanel.HintProp();
				JSONNode tmpHintsPropNode = dataNode["hint_properties"];
				bool isHelpHint = false;

				if (tmpHintsPropNode != null && !tmpHintsPropNode.IsNull) {
					if(tmpHintsPropNode.IsArray) {
						// textHints is grown to at least the number of hint_properties, so
						// textHints[i] below is always in range. It is never shrunk.
						if (textHints == null || textHints.Length < tmpHintsPropNode.AsArray.Count)
							Array.Resize(ref textHints, tmpHintsPropNode.AsArray.Count);
						for (int i = 0; i < tmpHintsPropNode.AsArray.Count; i++){
							JSONNode tmpNodeHintProp = tmpHintsPropNode.AsArray[i];
							tmpHintProp = new HintsPanel.HintProp();
							// hint_properties are matched to textHints by index; missing text
							// hints are padded as empty entries.
							if (!string.IsNullOrEmpty(textHints[i]))
								tmpHintProp.text = textHints[i];
							
							if (tmpNodeHintProp.IsNull){
								// A null property entry becomes a plain text hint. Its text
								// becomes simpleTextHint only if no forced-on-start hint is
								// already set and the previous entry was not a default hint.
								tmpHintProp.name = HintsPanel.HintButtonName.HelpText;
								// если не указаны настройки подсказок - значит просто надо отображать тексты,
								// добавляем первую не пустую
								if (!string.IsNullOrEmpty(textHints[i]) && !isHelpHint
										&& (string.IsNullOrEmpty(simpleTextHint) || !isForceShowHintOnStart)){
									simpleTextHint = textHints[i];
								}
							} else if (!Mode.HasFlag(ModeFlag.Quiz)){
								bool isBibleHint = CyvibexController.enableBibleHints && tmpNodeHintProp["bible_text"].AsBool;

								if (tmpNodeHintProp["show_on_start"].AsBool){
									//если не задана простая текстовая подсказка или задана подсказка идущая в последовательности
									//(не High prioriry подсказка)
										//то устанавливаем её в качестве простой текстовой подсказки
									if ((string.IsNullOrEmpty(simpleTextHint) || !isForceShowHintOnStart) || isHelpHint){
										simpleTextHint = textHints[i];
										isForceShowHintOnStart = true;
										isHelpHint = false;
									}
								}else{
								//если подсказка последовательно отображается и в простых текстовых её нет
								//то устанавливаем её в качестве простой текстовой подсказки
										if (!isHelpHint && !isBibleHint){
											if (string.IsNullOrEmpty(simpleTextHint) || !isForceShowHintOnStart){
												simpleTextHint = textHints[i];
											}
										}
								}
								// A default hint becomes simpleTextHint unless a forced-on-start
								// hint exists. The flag also carries to the next loop iteration.
								isHelpHint = tmpNodeHintProp["default"].AsBool;
								if (isHelpHint && !isForceShowHintOnStart)
									simpleTextHint = textHints[i];
								if (isBibleHint) {
									isBibleHintPanel = true;
									tmpHintProp.name = HintsPanel.HintButtonName.BibleHint;
									
									if(tmpNodeHintProp["bible_reference"] != null)
									{
										tmpHintProp.bibleReference = tmpNodeHintProp["bible_reference"].Value;
										if (!string.IsNullOrEmpty(tmpHintProp.bibleReference))
											tmpHintProp.text += "\n{" + tmpHintProp.bibleReference + "}";
									}
								}

								if (tmpNodeHintProp["vo_start"] != null)
									tmpHintProp.voStart = tmpNodeHintProp["vo_start"].AsFloat;
								if (tmpNodeHintProp["vo_end"] != null)
									tmpHintProp.voEnd = tmpNodeHintProp["vo_end"].AsFloat;
							}
							if (tmpNodeHintProp["price"] != null)
								tmpHintProp.score = tmpNodeHintProp["price"].AsInt;

							// && binds tighter than ||, so this is true when the task is not an
							// animated story, slideshow or text reader, or when only-text-hints
							// mode is off.
							bool isNoHintAllowed = !isAnimatedStory 
								&& type != "slideshow" 
								&& viewStr != "text_reader"
								|| !AppConfig.forceShowOnlyTextHints;
							// When forceShowOnlyTextHints is off, every entry is added. When it is
							// on, only bible entries that pass the check above or entries whose
							// name is 0 with text are kept.
							if (
								(!string.IsNullOrEmpty(tmpHintProp.bibleReference) && isNoHintAllowed)
								|| ((tmpHintProp.name == 0 && !string.IsNullOrEmpty(tmpHintProp.text)) || !AppConfig.forceShowOnlyTextHints)
							)
								hintsProp.Add(tmpHintProp);
						}
					}
				} else if (textHints != null && textHints.Length > 0 && !string.IsNullOrEmpty(textHints[0])){
					// Without hint_properties, the first text hint becomes both the simple hint
					// and a single HelpText button.
					simpleTextHint = textHints[0];
					tmpHintProp.text = simpleTextHint;
					tmpHintProp.name = HintsPanel.HintButtonName.HelpText;
					hintsProp.Add(tmpHintProp);
				}
				//show bible panel if exists bible texts in lesson
				if (lesson.bibleTexts != null && lesson.bibleTexts.Length > 0 
					&& !isBibleHintPanel && !forceDisableBiblePanel 
					&& !lesson.isSystem 
					&& AppConfig.forceOnNothingBiblePanel
				)
				{
					bool isNoHintAllowed = !isAnimatedStory 
						&& type != "slideshow" 
						&& viewStr != "text_reader" || !AppConfig.forceShowOnlyTextHints;
					if (isNoHintAllowed)
					{
						tmpHintProp = new HintsPanel.HintProp();
						tmpHintProp.text = string.Empty;
						tmpHintProp.name = HintsPanel.HintButtonName.BibleHint;
						tmpHintProp.bibleReference = string.Empty;
						hintsProp.Add(tmpHintProp);
						isBibleHintPanel = true;
					}
				}

				string tmpStr = dataNode["thumbnail"]["raster"].Value;
				if (!string.IsNullOrEmpty(tmpStr))
					thumbnailPath = lesson.rasterImagesPath + tmpStr;
				// Read before the areas loop so it can set the width of title areas.
				float titleAreaWidth = obj["additional_data"]["title_area_width"].AsFloat; // не знаю для чего это
				// размер букв не на основе ширины, которая может быть аномальной, а на основе высоты
				fontSizeFromHeight = obj["additional_data"]["font_size_from_height"].AsInt;
				// области
				tmpNode = dataNode["areas"];
				if (tmpNode != null && tmpNode.IsArray){
					// The areas array is rebuilt from scratch, so areas from a previous call are
					// discarded.
					areas = new Area[tmpNode.AsArray.Count];
					for (int i = 0; i < tmpNode.AsArray.Count; i ++){
						tmpStr = tmpNode.AsArray[i]["name"].Value;
						if (!string.IsNullOrEmpty(tmpStr)) {
							areas[i].name = tmpStr;
							// Only "bubble", "blank" and "work" are mapped. Other names become
							// Unknown. TopBar and NavigationBar are never assigned here.
							switch(tmpStr){
								case "bubble": areas[i].areaType = AreaType.Title; break;
								case "blank": areas[i].areaType = AreaType.Blank; break;
								case "work": areas[i].areaType = AreaType.Work; break;
								default: areas[i].areaType = AreaType.Unknown; break;
							}
						}
						areas[i].rect.height = tmpNode.AsArray[i]["height"].AsFloat;
						if (titleAreaWidth > 0.0f && areas[i].areaType == AreaType.Title)
							areas[i].areaWidth = titleAreaWidth;
						// A per-area "width" overrides title_area_width. A title area with width
						// 40 keeps 40 even if title_area_width is 60.
						float tmpWidth = tmpNode.AsArray[i]["width"].AsFloat;
						if (tmpWidth > 0.0f){
							areas[i].areaWidth = tmpWidth;
						}
						// Default shape, kept unless "bg_shape" supplies a non-empty value.
						areas[i].bgShape = "round";
						tmpStr = tmpNode.AsArray[i]["bg_shape"].Value;
						if (!string.IsNullOrEmpty(tmpStr))
							areas[i].bgShape = tmpStr;
						tmpStr = tmpNode.AsArray[i]["bg_image"].Value;
						if (!string.IsNullOrEmpty(tmpStr))
							areas[i].areaImagePath = lesson.rasterImagesPath + tmpStr;
						if (tmpNode.AsArray[i]["bg_anchor"] != null)
							areas[i].areaImageAnchor = tmpNode.AsArray[i]["bg_anchor"].Value;
						if (tmpNode.AsArray[i]["bg_fit"] != null)
							areas[i].areaImageFit = tmpNode.AsArray[i]["bg_fit"].Value;
						tmpStr = tmpNode.AsArray[i]["bg_color"].Value;
						if (!string.IsNullOrEmpty(tmpStr))
							areas[i].bgColor = ColorUtils.GetColorFromRGBAstr(tmpStr, this.taskId.ToString());
						tmpStr = tmpNode.AsArray[i]["font_color"].Value;
						if (!string.IsNullOrEmpty(tmpStr))
							areas[i].fontColor = ColorUtils.GetColorFromRGBAstr(tmpStr, this.taskId.ToString());
						tmpStr = tmpNode.AsArray[i]["items_bg_image"].Value;
						if (!string.IsNullOrEmpty(tmpStr))
							areas[i].itemsBgImagePath = lesson.rasterImagesPath + tmpStr;
						tmpStr = tmpNode.AsArray[i]["items_bg_color"].Value;
						if (!string.IsNullOrEmpty(tmpStr))
							areas[i].itemsBgColor = ColorUtils.GetColorFromRGBAstr(tmpStr, this.taskId.ToString());

						tmpStr = tmpNode.AsArray[i]["highlighted_items_bg_color"].Value;
						if (!string.IsNullOrEmpty(tmpStr))
							areas[i].selectedItemsBgColor = ColorUtils.GetColorFromRGBAstr(tmpStr, this.taskId.ToString());
						
						tmpStr = tmpNode.AsArray[i]["items_font_color"].Value;
						if (!string.IsNullOrEmpty(tmpStr)) 
							areas[i].itemsFontColor = ColorUtils.GetColorFromRGBAstr(tmpStr, this.taskId.ToString());

						tmpStr = tmpNode.AsArray[i]["highlighted_items_font_color"].Value;
						if (!string.IsNullOrEmpty(tmpStr)) {
							areas[i].selectedItemsFontColor = ColorUtils.GetColorFromRGBAstr(tmpStr, this.taskId.ToString());
						} else {
							// Without an explicit highlight colour, one is derived by doubling
							// each RGB channel and clamping to 1. (0.3, 0.4, 0.6) becomes (0.6,
							// 0.8, 1.0), and alpha is kept. A default, all-zero colour equals
							// Color.clear, so nothing is derived when items_font_color was absent.
							Color oldCol = areas[i].itemsFontColor;
							if (oldCol != Color.clear)
								areas[i].selectedItemsFontColor = new Color(Mathf.Clamp01(oldCol.r * 2.0f),Mathf.Clamp01(oldCol.g * 2.0f),Mathf.Clamp01(oldCol.b * 2.0f), oldCol.a);
						}
						// Font effects
						areas[i].itemsFontEffectType = "normal";
						tmpStr = tmpNode.AsArray[i]["items_font_effect"].Value;
						if (!string.IsNullOrEmpty(tmpStr))
							areas[i].itemsFontEffectType = tmpStr;
						tmpStr = tmpNode.AsArray[i]["items_font_effect_color"].Value;
						if (!string.IsNullOrEmpty(tmpStr))
							areas[i].itemsFontEffectColor = ColorUtils.GetColorFromRGBAstr(tmpStr);
						tmpStr = tmpNode.AsArray[i]["items_spacing"].Value;
						// Spacing and padding are always reset, to (0,0) when absent. Size changes
						// only when the key has a value.
						areas[i].itemsSpacing = GetSizeFromStr(tmpStr);
						tmpStr = tmpNode.AsArray[i]["items_padding"].Value;
						areas[i].itemsPadding = GetSizeFromStr(tmpStr);
						tmpStr = tmpNode.AsArray[i]["items_size"].Value;
						if (!string.IsNullOrEmpty(tmpStr))
							areas[i].itemsSize = GetSizeFromStr(tmpStr);

						tmpStr = tmpNode.AsArray[i]["items_alignment"].Value;
						if (!string.IsNullOrEmpty(tmpStr))
							areas[i].itemsAlignment = GetAlignmentFromStr(tmpStr);
						tmpStr = tmpNode.AsArray[i]["items_fit"].Value;
						if (!string.IsNullOrEmpty(tmpStr))
							areas[i].itemsFit = tmpStr;
						areas[i].itemsGridRows = tmpNode.AsArray[i]["items_grid_rows"].AsInt;
						areas[i].itemsGridCols = tmpNode.AsArray[i]["items_grid_cols"].AsInt;
						tmpStr = tmpNode.AsArray[i]["items_grid_bg_color"].Value;
						if (!string.IsNullOrEmpty(tmpStr))
							areas[i].itemsGridBgColor = ColorUtils.GetColorFromRGBAstr(tmpStr);
						if (tmpNode.AsArray[i]["main"] != null) 
							areas[i].isMain = tmpNode.AsArray[i]["main"].AsBool;
						areas[i].typeNum = tmpNode.AsArray[i]["type_num"].AsInt;
						areas[i].isScrollable = tmpNode.AsArray[i]["items_scrollable"].AsBool;
						areas[i].itemsFontSize = tmpNode.AsArray[i]["items_font_size"].AsFloat;
					}
				}
				highlightSelectedAnswers = obj["highlight_selected_answers"].AsBool;
				// additional data
				JSONNode addData = obj["additional_data"];
				int hintBtnCount = 0;
				HintsPanel.HintProp[] customHintProps = null;

				if (addData != null) {
					// A lesson_part flag marks the owning lesson as a part, except for system
					// lessons. The flag is never cleared here.
					bool isLessonPart = addData["lesson_part"] != null ? addData["lesson_part"].AsBool : false;
					if (lesson != null && !lesson.isSystem)
						if (isLessonPart)
						    lesson.isPart = true;
				}

				bool showHelpHand = false;
				bool showFirstLetter = false;
				bool showHints = false;

				int levelOfDifficulty = Settings.LevelOfDifficulty;

				// The hand button is offered outside Quiz mode for every type except the listed
				// ones and animated stories.
				if (!Mode.HasFlag(ModeFlag.Quiz) 
					&& type != "input_text" && type != "colorize_image" 
					&& type != "video" && !isAnimatedStory && type != "slideshow" && type != "mini_game")
					showHelpHand = true;

				if (!Mode.HasFlag(ModeFlag.Quiz)) {
					if (type == "find_words" || type == "crossword")
						showFirstLetter = true;
				}

				if (type == "mini_game") {
					showHints = true;
				}

				int hintsCount = 0;
				// For mini games, all hint buttons built so far are dropped. The first text hint
				// becomes a free WebHelp entry.
				if (showHints){
					if (hintsProp.Count > 0)
						hintsProp.Clear();

					if (textHints != null && textHints.Length > 0 && !string.IsNullOrEmpty(textHints[0])){
						tmpHintProp = new HintsPanel.HintProp();

						hintsCount++;
						tmpHintProp.name = HintsPanel.HintButtonName.WebHelp;
						tmpHintProp.text = textHints[0];
						tmpHintProp.score = 0;
						tmpHintProp.timer = 0;
						hintsProp.Add(tmpHintProp);
					}
				}

				if (showFirstLetter && !AppConfig.forceShowOnlyTextHints) {
					tmpHintProp = new HintsPanel.HintProp();
					hintBtnCount ++;
					hintsCount ++;
					tmpHintProp.name = HintsPanel.HintButtonName.FirstLetter;
					// Cost and time are taken from the feature tables at the difficulty index,
					// clamped into range. Level 5 with a 3-entry cost table uses index 2. Without
					// a table, the defaults are 10 points and 5 seconds. The time table is read at
					// the same index.
					int tmpCost = 10, tmpTime = 5;
					if (Features.firstLetterHintCost != null) {
						levelOfDifficulty = Mathf.Min(levelOfDifficulty, Features.firstLetterHintCost.Length - 1);
						levelOfDifficulty = Mathf.Max(levelOfDifficulty, 0);
						tmpCost = Features.firstLetterHintCost[levelOfDifficulty];
						tmpTime = Features.firstLetterHintTime[levelOfDifficulty];
					}
					tmpHintProp.score = tmpCost;
					tmpHintProp.timer = tmpTime;
					hintsProp.Add(tmpHintProp);
				}

				if (showHelpHand && !AppConfig.forceShowOnlyTextHints) {
					tmpHintProp = new HintsPanel.HintProp();
					hintBtnCount ++;
					hintsCount ++;
					tmpHintProp.name = HintsPanel.HintButtonName.HelpHand;
					// Hand cost follows the same clamped difficulty lookup, with a default of 20
					// when no table is set.
					int tmpCost = 20;
					if (Features.handHintCost != null){
						levelOfDifficulty = Mathf.Min(levelOfDifficulty, Features.handHintCost.Length - 1);
						levelOfDifficulty = Mathf.Max(levelOfDifficulty, 0);
						tmpCost = Features.handHintCost[levelOfDifficulty];
					}
					tmpHintProp.score = tmpCost;
					tmpHintProp.timer = 0;
					hintsProp.Add(tmpHintProp);
				}

				// hint modifiers from additional_data
				if (addData != null) {
					// Sized by the number of buttons added above. hintsCount is then reset.
					customHintProps = new HintsPanel.HintProp[hintsCount];
					hintsCount = 0;
				}
				if (hintBtnCount != 0 && customHintProps != null) {
					for (int i = 0; i < hintsProp.Count; i++) {
						for (int j = 0; j < customHintProps.Length; j++) {
							// The first entry with a matching name copies its isDisable flag to
							// the hint. A custom score of 0 makes the hint free. The struct is
							// written back to the list because it is a copy.
							if (hintsProp[i].name == customHintProps[j].name) {
								HintsPanel.HintProp tHintProp = hintsProp[i];
								tHintProp.isDisable = customHintProps[j].isDisable;
								if (customHintProps[j].score == 0)
									tHintProp.score = 0;
								hintsProp[i] = tHintProp;
								break;
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Subclasses return true when the task yields a result. The base class never does.
		/// </summary>
		public virtual bool HasResult {
			get {
				return false;
			}
		}
		public bool isNeedCheckResult {
			get{
				// Within a group, only the task whose id equals the group id counts. For tasks 5,
				// 6 and 7 grouped under 5, only task 5 is checked. Ungrouped tasks have -1 and
				// always qualify.
				return (!isOptional && isVisible && HasResult && !isResultHidden && (belongsToGroupId == -1 || belongsToGroupId == taskId));
			}
		}
		public bool isInvisibleInCantReadMode {
			get{
				// Same rule as isNeedCheckResult, but it requires the task not to be in the
				// FitCantRead mode, and it does not look at isVisible.
				return (!isOptional && (!Mode.HasFlag(ModeFlag.FitCantRead)) && HasResult && !isResultHidden && (belongsToGroupId == -1 || belongsToGroupId == taskId));
			}
		}
		
		public bool HasStar {
			get{
				return isNeedCheckResult && isHasThumbnail;
			}
		}
		
		public bool HasStarWithCantReadInvisible {
			get{
				// Counts only tasks that also award points.
				return isInvisibleInCantReadMode && points > 0;
			}
		}

		/// <summary>
		/// Static shared slot for the active task. Nothing here sets it, so callers must assign it.
		/// </summary>
		public static Task CurrentTask {
			get {
				return currentTask;
			}
			set {
				currentTask = value;
			}
		}

		private static Task currentTask = null;

		/// <summary>
		/// Returns positions in the current lesson, not task ids. With no lesson scene the array is
		/// empty.
		/// </summary>
		public static int[] GetTaskHasStarIdxs(bool withCantReadHidden = false){
			List<int> tmpLst = new List<int>();
			Lesson tmpLesson = CyvibexController._LessonScene != null ? CyvibexController._LessonScene.lesson : null;
			if (tmpLesson != null){
				for (int i = 0; i < tmpLesson.TaskCount; i++){
					Task tTask = tmpLesson.GetTaskByIndex(i);
					// Null tasks are skipped; task id 0 is always included in the non-cant-read
					// branch.
					if (tTask != null && (withCantReadHidden ? tTask.HasStarWithCantReadInvisible : 
						(tTask.HasStar) || tTask.taskId == 0)) {
						tmpLst.Add(i);
					}
				}
			}
			return tmpLst.ToArray();
		}

		// -------------TAIL------------------------------------------------------------------------------
		private static string tasksViewsForHandPath
		{
			get{
				// Counter files under the result folder, one for hand views and one for hint
				// views.
				return Storage.GetResultPath() + "handByTaskTypes.csv";
			}
		}
		private static string tasksViewsForHintPath
		{
			get{
				return Storage.GetResultPath() + "hintByTaskTypes.csv";
			}
		}
		/// <summary>
		/// In-memory counters in the format "view:count;". For example
		/// "match_images:2;find_words_:1;".
		/// </summary>
		public static string tasksViewsForHand = string.Empty;
		public static string tasksViewsForHint = string.Empty;
		/// <summary>
		/// Loads both counter files, whatever forHint is. A missing file gives an empty string.
		/// </summary>
		public static void LoadTasksViews(bool forHint = false)
		{
			string tmpStr = Storage.ReadString(tasksViewsForHandPath);
			tasksViewsForHand = tmpStr != null ? tmpStr : string.Empty;
			tmpStr = Storage.ReadString(tasksViewsForHintPath);
			tasksViewsForHint = tmpStr != null ? tmpStr : string.Empty;
		}
		/// <summary>
		/// Empty strings are never written, so ClearTasksViews writes its files directly.
		/// </summary>
		public static void SaveTasksViews(string tasksViewsStr, bool forHint = false){
			if (!string.IsNullOrEmpty(tasksViewsStr))
				Storage.WriteString(forHint ? tasksViewsForHintPath : tasksViewsForHandPath, tasksViewsStr);
		}

		//1 - show it, 0 - don't
		public static bool isShowHandOrHintByTaskView(string taskView, bool forHint = false, bool isSave = true){
			int handByTask;
			int hintHelpByTask;
			if (forHint){
				int defTmp = Features.taskTypesForHint.Contains("default") ? (int)Features.taskTypesForHint["default"] : 0x0;
				handByTask = defTmp;
				hintHelpByTask = Features.taskTypesForHint.Contains(taskView) ? (int)Features.taskTypesForHint[taskView] : defTmp;
			}
			else
			{
				int defTmp = Features.taskTypesForHand.Contains("default") ? (int)Features.taskTypesForHand["default"] : 0;
				handByTask = defTmp;
				hintHelpByTask = Features.taskTypesForHand.Contains(taskView) ? (int)Features.taskTypesForHand[taskView] : defTmp;
				if (AppConfig.flavor == AppConfig.Flavor.ElriRa)
				    handByTask = hintHelpByTask = 0;
			}
			string tStr = forHint ? tasksViewsForHint : tasksViewsForHand;
			int tmpIdx = tStr.IndexOf(taskView + ":");
			bool answTmp = false;
			if (tmpIdx < 0)// not in list
			{
				// A limit of 0 rejects an unseen view without recording it.
				if (hintHelpByTask == 0)
					return false;
				if (isSave){
					tStr += taskView + ":1;";
					SaveTasksViews (tStr, forHint);
				}
				answTmp = true;
			}
			else
			{
				int cnt = 0;
				// Locates the count between ':' and the next ';'. An unparsable count is treated
				// as 0 before the increment.
				tmpIdx = tStr.IndexOf(':', tmpIdx);
				int endIdx = tStr.IndexOf(';', tmpIdx);
				int.TryParse(tStr.Substring(tmpIdx + 1,endIdx - tmpIdx - 1), out cnt);
				cnt ++;
				if (isSave){
					// Only the count digits are replaced. The rest of the string is kept as it is.
					tStr = tStr.Substring (0, tmpIdx + 1) + cnt.ToString () + tStr.Substring (endIdx);
					SaveTasksViews (tStr, forHint);
				}
				// With isSave false, the answer uses the incremented count, but the stored string
				// keeps the old one.
				answTmp = cnt <= hintHelpByTask;
			}
			// The cache is refreshed from tStr, which changes only when isSave is true.
			if (forHint)
				tasksViewsForHint = tStr;
			else
				tasksViewsForHand = tStr;
			return answTmp;
		}

		/// <summary>
		/// Empties both caches and both files. Every view then counts as unseen again.
		/// </summary>
		public static void ClearTasksViews()
		{
			tasksViewsForHand = string.Empty;
			Storage.WriteString(tasksViewsForHandPath, string.Empty);
			tasksViewsForHint = string.Empty;
			Storage.WriteString(tasksViewsForHintPath, string.Empty);
		}

	}
}
