/*
 * Builds and runs a choose-the-answer task: it loads the task's answers, lays them out as tappable
 * items, tracks which are selected, judges the selection and saves or restores it. Setup is a
 * chain of callbacks: Start filters the answers and requests the task areas, then SetAreas,
 * LoadTextures, LoadBackGrdTextures and CreateItemsInAreas run in turn as each asset load
 * finishes, and OnLoadSpines ends the chain by restoring the saved result and calling SetTask.
 * Every frame, UpdateThis turns pointer presses and releases on objects tagged "item" into select
 * and unselect calls. Each release raises a flag that OnUpdateThis consumes to run CheckAllCorrect
 * and possibly jump to a linked task. The list answers, the arrays answerTxts and texShortNames,
 * and answerObjects share one index, and each item's ItemAnim.itemId holds that index.
 */
using System.Linq;
using UnityEngine;
using System;
using Cyvibex.Utils;
using Cyvibex.Common;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.Results;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.TaskScripts.Common;
using System.Collections.Generic;
using Cyvibex.Models.TaskParts;

namespace Cyvibex.TaskScripts {

	/// <summary>
	/// Layout is left to overridable hooks (GetAreaPrefabs, SetAreasGridProperty, SetItemsToAreas,
	/// ClickDownItemEffect, DragItemEffect, AnimHelperT), whose versions here return null, zero or
	/// do nothing.
	/// </summary>
	public class TaskChooseAnswersScript : TaskScript	{
        protected TaskChooseAnswers task	= null;
		/// <summary>
		/// Saved result for this task, read from LessonResult in Start and used only by LoadResult
		/// to restore status and selection.
		/// </summary>
		protected TaskChooseAnswersResult result	= null;
		/// <summary>
		/// One object per entry of answers, in the same order, so index i here matches answers[i]
		/// and answerTxts[i].
		/// </summary>
		protected GameObject[] answerObjects;
		protected int effectMode;
		/// <summary>
		/// Scale given to selected items in multiple-choice mode, computed in CreateAnswersButtons
		/// from padding and item width and capped at 1.2.
		/// </summary>
		protected float scaleDef	= 1;
		protected int imageMode	= 0;
		/// <summary>
		/// Parallel to answers: the first imageTexts entry, or "ShortText" plus the index when an
		/// answer has none.
		/// </summary>
		protected string[] texShortNames;
		/// <summary>
		/// Parallel to answers; an entry stays null when that answer has no text.
		/// </summary>
		protected string[] answerTxts;
        /// <summary>
        /// Selected item texts shown in the bubble: a single "- text" in single choice, or one "\n-
        /// text" line per selection in multiple choice, removed again by string replacement on
        /// unselect.
        /// </summary>
        protected string answerText = "";
        /// <summary>
        /// Object pressed this gesture; set on press and cleared on release, and while it is set no
        /// new press is accepted.
        /// </summary>
        protected GameObject dragObj = null;
		protected float dragPosZ = 0;
		/// <summary>
		/// Offset between the pressed object and the drag point, kept so a dragged item follows the
		/// pointer without jumping.
		/// </summary>
		private Vector2 shiftDrag; 
		/// <summary>
		/// Position where the last drag-over raycast ran; the next one runs only after a vertical
		/// move of more than 3 units.
		/// </summary>
		private Vector2 dragPosLast;
		/// <summary>
		/// Set when DragItemEffect first fires; while it stays true, hovering over other items
		/// triggers no further effect.
		/// </summary>
		protected bool isItemAnimated = false;
		private ItemAnim itemAnimSel;
		/// <summary>
		/// Set only when the task shows answers in the title bubble; while set, every selection
		/// change rewrites the bubble text.
		/// </summary>
		protected GameObject oBubbleUI = null;
		protected Vector2 bubbleAreaSize;
		protected bool tailRightOrient = false;
        protected bool doDrag = false;
		public bool isAnyAnswer = false;
        protected Color selectedItemFontColor = Color.white;
        protected Color itemFontColorDef;
        protected Color itemFontShadowColorDef;
        protected Vector2 itemsPadding = Vector2.zero;
        protected Vector2 itemsSpacing = Vector2.zero;
        protected Vector2 itemsSize = Vector2.zero;
        private TaskUtils.Anchor itemsAlignment = TaskUtils.Anchor.MiddleCenter;
        protected bool isItemsScrollable	= false;
        protected ItemColorList[] itemsColors;
        /// <summary>
        /// Created once, by InitScroll, on the parent of the items.
        /// </summary>
        protected ScrollingHelper scroller	= null;
        protected bool choiceSingle	= false;
		protected Color checkMarkColor;
		protected int columnCount;
		protected int rowCount;
		protected Vector2 parentSize;
		protected Vector2 prefSize;
        public List<Answer> answers  = new List<Answer> ();
        /// <summary>
        /// Read only by the press check in UpdateThis, where true blocks new presses.
        /// </summary>
        protected bool dragAnim	= false;
		/// <summary>
		/// True when the released item is a correct answer in the Shop view; OnUpdateThis turns it
		/// into the linked task's shop_tag.
		/// </summary>
		private bool isAllButThisLgForTaskByLink	= false;
		/// <summary>
		/// Set on press and cleared when the release lands on the same item, so it tells a finished
		/// click from a press dragged elsewhere.
		/// </summary>
		private bool isItemClick	= false;
		/// <summary>
		/// When true, selection toggles on release instead of on press; InitScroll turns it on so
		/// starting a scroll does not select an item.
		/// </summary>
		protected bool isSelectOnUpButton	= false;
		/// <summary>
		/// Stays true for one frame after the scroller stops (via prevScrolling), so the release
		/// that ends a scroll is not taken as a click.
		/// </summary>
		private bool scrolling	= false;
		private bool prevScrolling	= false;
		/// <summary>
		/// Raised by ClickUpItemEffect and OnDonePanelHidden, consumed by OnUpdateThis, which
		/// evaluates the answer once and clears it.
		/// </summary>
		protected bool isAnswerGiven	= false;
		/// <summary>
		/// Count of selected items in multiple-choice mode; when it passes task.maxCorrectAnswers,
		/// the oldest other selection is dropped.
		/// </summary>
		private int buttonsSelectedCount	= 0;
		/// <summary>
		/// Set by UnselectIncorrectButtons when correct selections remain after wrong ones are
		/// cleared; OnDonePanelHidden then re-runs evaluation.
		/// </summary>
		private bool isAllCorrectWhenUnselectIncorrect	= false;
		protected bool forceSaveWrongResult	= false;
		
		/// <summary>
		/// Colors parsed from one answer's semicolon-separated itemBgColor string, one wrapper per
		/// answer.
		/// </summary>
		protected struct ItemColorList
		{
			public Color[] colors;
		}

		/// <summary>
		/// Stops early when no task is set up, and quits when the task has no answers, since every
		/// later step indexes into them.
		/// </summary>
		void Start() {
			this.task	= (TaskChooseAnswers)InitCurrentTask();
			if (this.task == null) return;

			if (this.task.answers == null || this.task.answers.Length == 0) {
				Debug.LogWarning("task.answers is null, quitting.");
				Quit("");
                return;
			}
			
            this.imageMode	= this.task.imageMode;
			int answersLength	= this.task.answers.Length;

			// Image pairs shuffle the source first, so the capped subset differs from run to run;
			// for example, at difficulty level 1 with 9 answers, the first 6 after the shuffle are
			// kept, giving 12 cards.
			if (this.task.view == TaskChooseAnswers.View.ImagePairs) {
				TaskUtils.ShuffleArray<Answer>(this.task.answers);
				if (AppConfig.flavor == AppConfig.Flavor.ElriRa) {
					if (answersLength > 8) answersLength	= 8;
				} else {
					switch (Cyvibex.Common.Settings.LevelOfDifficulty) {
						case 0: if (answersLength > 4) answersLength = 4; break;
						case 1: if (answersLength > 6) answersLength = 6; break;
						case 2: if (answersLength > 8) answersLength = 8; break;
						default: if (answersLength > 10) answersLength = 10; break;
					}
				}
			}
			
            // Answers not relevant to the current language are dropped, so answers can be shorter
            // than task.answers and its indices can differ; in image pairs each kept answer is
            // added twice to form a pair.
            for (int i = 0; i < answersLength; i++)  {
				if (this.task.IsAnswRelevantByLang(i)) {
					answers.Add(this.task.answers[i]);
					if (this.task.view == TaskChooseAnswers.View.ImagePairs) answers.Add(this.task.answers[i]);
				}
			}

			// The list is reordered by random keys so the two copies of each pair are not next to
			// each other.
			if (this.task.view == TaskChooseAnswers.View.ImagePairs) {
				var rnd	= new System.Random();
				var randQuery	= from item in answers
								 orderby rnd.Next()
								 select item;
				answers	= new List<Answer>(randQuery);
			}
			
            this.result	= (TaskChooseAnswersResult)LessonResult.GetTaskResult(this.task);
			this.texShortNames	= new string[answers.Count];
		    this.answerTxts		= new string[answers.Count];
		    // Runs over answers, not task.answers, so both arrays share the filtered and shuffled
		    // order.
		    for (int i = 0; i < answers.Count; i++)  {
				if (answers[i].imageTexts != null && answers[i].imageTexts.Length > 0) this.texShortNames[i]	= answers[i].imageTexts[0];
				else this.texShortNames[i]	= "ShortText" + i;
				if (!string.IsNullOrEmpty(answers[i].text)) this.answerTxts[i]	= answers[i].text;
            }
			// The hook runs before choiceSingle is assigned, so it sees choiceSingle as false.
			SetOnStart();
			this.choiceSingle	= this.task.choice == TaskChooseAnswers.Choice.Single;
			// Setup goes on in SetAreas once the task areas are loaded.
			LoadTaskAreas(new TaskAreas(SetAreas));
        }
		
		protected virtual void SetOnStart() {}

        /// <summary>
        /// A task with a quiz timer needs its first area named "blank"; otherwise it quits before
        /// building anything.
        /// </summary>
        protected virtual void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider) {
            if (quizTimer != null && areasData.Length > 0 && areasData[0].name != "blank") {
                Debug.LogWarning("Quiz task must have top area as 'blank'");
                Quit("");
                return;
            }

            for (int a = 0; a < areasData.Length; a++) {
                if (areasData[a].name == "bubble" ) {
                    Vector3 bubblePos	= areasData[a].oArea.transform.localPosition;
                    // The bubble area is moved forward along z by 1.5 paddings.
                    bubblePos.z	= -1.5f * CyvibexController.padding;
                    areasData[a].oArea.transform.localPosition	= bubblePos;
                    
                    if (task.isAnswersInTitle) {
                        bubbleAreaSize	= new Vector2(areasData[a].rect.width, areasData[a].rect.height);
						oBubbleUI	= areasData[a].oArea;
                        float tailPos	= 95f;
                        // Tail offset from tailLeft given as a percentage, centred on 50: with
                        // tailLeft 70 and a bubble 200 wide, (70 - 50) * (95 * 200 / 100) / 100 =
                        // 38; a tailLeft of 0 or less gives no offset.
                        float offsetLeft	= task.tailLeft > 0 ? (task.tailLeft - 50) * (tailPos * bubbleAreaSize.x / 100) / 100 : 0;
                        oBubbleUI.GetComponentInChildren<BubbleUI_Script>().SetTail(tailRightOrient, task.tailTop, offsetLeft, areasData[a].bgColor);
                    }

					if (quizTimer != null) {
						// The timer is pinned to the top of the screen; an unset item font color
						// (all components zero) falls back to black for the counter.
						quizTimer.transform.localPosition	= new Vector3(0, CyvibexController.ScreenHeight/2 - quizTimer.Size.y/2 - 2*CyvibexController.padding, -1);
						quizTimer.CounterColor	= (areasData[a].itemsFontColor == new Color()) ? ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Black] : areasData[a].itemsFontColor;
						quizTimer.BackColor		= areasData[a].fontColor;
						// The lesson timer is cut to whole seconds and shown as minutes:seconds,
						// for example 95 becomes "1:35".
						TimeSpan t = (TimeSpan.FromSeconds((int)Lesson.timer));     
						quizTimer.CounterText	= t.ToString(@"m':'ss");
						// With a quiz timer, the done panel is not shown automatically when the
						// task is done.
						isShowDonePanelOnDone	= false;
					}
                }
                else if (areasData[a].name == "work") {
                    // Only non-zero area values override the defaults; sizes are given as
                    // percentages of screen height, so with a height of 720 an itemsPadding of (2,
                    // 3) becomes (14.4, 21.6).
                    if (areasData[a].itemsFontColor != TaskUtils.colorZero) itemFontColorDef	= areasData[a].itemsFontColor;
                    itemFontShadowColorDef	= areasData[a].itemsFontEffectColor;
                    if (areasData[a].selectedItemsFontColor != TaskUtils.colorZero) selectedItemFontColor	= areasData[a].selectedItemsFontColor;
                    if (areasData[a].itemsPadding != Vector2.zero) itemsPadding	= CyvibexController.ScreenHeight / 100 * areasData[a].itemsPadding;
                    if (areasData[a].itemsSpacing != Vector2.zero) itemsSpacing	= CyvibexController.ScreenHeight / 100 * areasData[a].itemsSpacing;
                    if (areasData[a].itemsSize != Vector2.zero) itemsSize	= CyvibexController.ScreenHeight / 100 * areasData[a].itemsSize;
                    checkMarkColor	= areasData[a].selectedItemsBgColor;
                    itemsAlignment	= areasData[a].itemsAlignment;
                    isItemsScrollable	= areasData[a].isScrollable;

                    // Positioned buttons and drop views with a task image fetch that image first
                    // and hand it to LoadTextures; other views pass null.
                    if (!string.IsNullOrEmpty(task.imagePath) && (task.viewStr == "positioned_buttons" || task.viewStr == "drop")) {
						// The path is copied to a local before the async call because the loop
						// variable a is shared across iterations, and the callback could run after
						// it has moved on.
						string imPath	= areasData[a].itemsBgImagePath;
                        Storage.GetTexture(task.imagePath, delegate (Texture2D tex) {
							LoadTextures(tex, imPath);
                        });
					} else LoadTextures(null, areasData[a].itemsBgImagePath);
                }
            }
        }

		protected virtual void OnLoadTaskImageTexture(Texture2D texture) {}

		/// <summary>
		/// Collects the first image path of each answer; entries stay null for answers without
		/// images.
		/// </summary>
		protected virtual void LoadTextures(Texture2D imageTexture, string itemsBgImagePath) {
            var imageUrls	= new string[this.answers.Count];
            for (int i = 0; i < answers.Count; i++)  {
				if (answers[i].imagePaths != null && answers[i].imagePaths.Length > 0) imageUrls[i]	= answers[i].imagePaths[0];
            }
			// Text-only answers skip downloading and use 4x4 placeholder textures, one per answer,
			// with an empty background path so no shared background applies.
			if (task.onlyTextInAnswers) {
				var imageTextures	= new Texture2D[answers.Count];
				for (int i = 0; i < imageTextures.Length; i++) imageTextures[i]	= new Texture2D(4, 4);
				LoadBackGrdTextures(imageTextures, string.Empty);
			} else Storage.GetTextures(imageUrls, delegate(Texture2D[] textures) {
				LoadBackGrdTextures(textures, itemsBgImagePath);
			});
		}

		/// <summary>
		/// Chooses a background for each answer in order of priority: its own bgImagePath, then the
		/// area's shared itemsBgImagePath, then its second image path; entries with none stay null.
		/// </summary>
		private void LoadBackGrdTextures(Texture2D[] textures, string itemsBgImagePath) {
			var backGrUrls	= new string[this.answers.Count];
            bool noBgImages	= true;
			for (int i = 0; i < answers.Count; i++)  {
				if (!string.IsNullOrEmpty(answers[i].bgImagePath )) {
					backGrUrls[i]	= answers[i].bgImagePath;
					noBgImages	= false;
				} else if (!string.IsNullOrEmpty(itemsBgImagePath)) {
					backGrUrls[i]	= itemsBgImagePath;
					noBgImages		= false;
				} else if (answers[i].imagePaths != null && answers[i].imagePaths.Length > 1 && !string.IsNullOrEmpty(answers[i].imagePaths[1])) {
					backGrUrls[i]	= answers[i].imagePaths[1];
					noBgImages		= false;
				}
            }

			// When no answer has any background, bgTextures is null and CreateAnswersButtons uses
			// the default item sprite.
			if (!noBgImages) {
				Storage.GetTextures(backGrUrls, delegate (Texture2D[] bgTextures) {
					CreateItemsInAreas(this.oWorkArea, textures, bgTextures);
				});
			} else CreateItemsInAreas(this.oWorkArea, textures, null);
		}

        private void CreateItemsInAreas(GameObject parentArea, Texture2D[] textures, Texture2D[] bgTextures)	{
            GameObject prefObj	= GetAreaPrefabs();
            if (prefObj != null) {
                BoxCollider tk2dBoxCollider	= parentArea.GetComponent<BoxCollider>();
                // For image pairs a wide work area is made square with its height as the side, for
                // example 800x600 becomes 600x600.
                if (task.view == TaskChooseAnswers.View.ImagePairs && tk2dBoxCollider.size.x > tk2dBoxCollider.size.y) {
                    tk2dBoxCollider.size	= new Vector3(tk2dBoxCollider.size.y, tk2dBoxCollider.size.y, tk2dBoxCollider.size.z);
                }
                // parentSize is taken before the 70% height cut below, so it keeps the full
                // height.
                this.parentSize	= (Vector2)tk2dBoxCollider.size;
                // Item size comes from the prefab's BoxCollider, else its RectTransform, else its
                // text container, else a padding-sized square.
                BoxCollider boxC	= prefObj.GetComponent<BoxCollider>();
                if (boxC == null) {
                    RectTransform rectTr	= prefObj.GetComponent<RectTransform>();
                    if (rectTr == null) {
                        var sunText	= prefObj.GetComponent<ISunText>();
                        if (sunText != null) prefSize	= sunText.TextContainerSize;
                        else prefSize	= new Vector2(CyvibexController.padding, CyvibexController.padding);
                    } else prefSize	= rectTr.sizeDelta;
                } else prefSize	= boxC.size;

                Vector2 colRowCount	= TaskUtils.GetOptimalColRowCount(parentSize, prefSize, textures.Length, false, true);
                this.columnCount	= (int)colRowCount.x;
                this.rowCount	= (int)colRowCount.y;

				// Narrow image-pair layouts with fewer than 10 cards swap rows and columns and cut
				// the area height to 70%, for example 2 columns by 4 rows become 4 columns by 2
				// rows.
				if (this.task.view == TaskChooseAnswers.View.ImagePairs && columnCount < 3 && textures.Length < 10) {
					tk2dBoxCollider.size	= new Vector3(tk2dBoxCollider.size.x, 0.7f * tk2dBoxCollider.size.y, tk2dBoxCollider.size.z);
					int numT	= this.rowCount;
					this.rowCount	= this.columnCount;
					this.columnCount	= numT;
				}
            }
			// Items are built, the hook runs, then all selections and the selection count are
			// reset before spines load and the saved result is restored.
			CreateAnswersButtons(prefObj, parentArea, textures, bgTextures);
			OnCreateAnswers();
			UnselectButtons();
			LoadSpines(OnLoadSpines);
		}

		/// <summary>
		/// Here the callback runs at once; an override can call it later, once its own loading is
		/// finished.
		/// </summary>
		protected virtual void LoadSpines(Action callback)	{
			callback();
		}

		/// <summary>
		/// The saved result is restored only after items exist, because LoadResult selects entries
		/// of answerObjects; SetTask runs last.
		/// </summary>
		private void OnLoadSpines()	{
			OnAfterLoadSpines();
			LoadResult();
			OnAfterLoadResult();
			SetTask();
		}

        public virtual void OnAfterLoadSpines()	{}
        public virtual void OnAfterLoadResult()	{}
		public virtual void OnCreateAnswers()	{}

		protected virtual void CreateAnswersButtons(GameObject prefObj, GameObject parentArea, Texture2D[] textures , Texture2D[] bgTextures) {
            // The prefab is parked under the shared objects transform at z 50 while it serves as a
            // layout template; it is destroyed at the end.
            prefObj.transform.SetParent(CyvibexController.objectsTrf);
            prefObj.transform.localPosition	= new Vector3(0, 0, 50);
			GameObject background	= null;
			float bgSpriteScale	= 0.25f;
			float borderBgC	= 0.45f;

			// Background textures are packed into one sprite collection named bgimage_0, bgimage_1
			// and so on, drawn at scale 1 without slice borders; if packing fails, no items are
			// created.
			if (bgTextures != null) {
				var imageNames	= new string[bgTextures.Length];
				for (int i = 0; i < bgTextures.Length; i++ ) imageNames[i]	= "bgimage_" + i.ToString();
				background	= SpriteCollectionUtils.CreateCollection(bgTextures, imageNames, true, true);
				SpriteCollectionUtils.SetCreatedCollection(this.gameObject, "");
				if (background == null) {
					Debug.LogWarning("Not create antlas from bgTextures!");
					return;
				}
				bgSpriteScale	= 1;
				borderBgC	= 0;
			}

            // Without background textures, a default item sprite is drawn at 0.25 scale with 0.45
            // slice borders.
            if (background == null) {
                background	= UnityEngine.Object.Instantiate(TaskUtils.CreateItemAreaPref()) as GameObject;
            }
        
			background.transform.SetParent(transform);
			var slicedSprite	= background.GetComponent<tk2dSlicedSprite>();
			slicedSprite.GetComponent<tk2dSlicedSprite>().scale	= new Vector3(bgSpriteScale, bgSpriteScale, 1);
			var highlightSprite	= slicedSprite.transform.Find("highlightSprite");
			if (highlightSprite != null) highlightSprite.GetComponent<tk2dSlicedSprite>().scale	= new Vector3(bgSpriteScale, bgSpriteScale, 1);
			slicedSprite.borderLeft		= borderBgC;
			slicedSprite.borderRight	= borderBgC;
			slicedSprite.borderTop		= borderBgC;
			slicedSprite.borderBottom	= borderBgC;

            Vector2 areaPadding;
            Vector2 areaSpacing;
            Color areasColor;
            SetAreasGridProperty(out areaPadding, out areaSpacing, out areasColor);

            // One background color per answer, taken from its color list.
            var backGroundColors	= new Color[answers.Count];

			this.itemsColors	= new ItemColorList[answers.Count];
			for (int i = 0; i < answers.Count; i++) {
				string itemColorStr	= answers[i].itemBgColor;
				itemsColors[i].colors	= new Color[1];
				if (!string.IsNullOrEmpty(itemColorStr)) {
					var strArr	= itemColorStr.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
					var itemColors	= new List<Color>();
					foreach (string strCol in strArr) itemColors.Add(ColorUtils.GetColorFromRGBAstr(strCol));
					itemsColors[i].colors	= itemColors.ToArray();
					// The third color is the background when more than two are given, else the
					// first: "a;b;c" gives c, "a;b" gives a.
					backGroundColors[i]	= itemsColors[i].colors[itemsColors[i].colors.Length > 2 ? 2 : 0];
				}
				// An unset color (all components zero) falls back to white, and spine mode forces
				// a clear background.
				if (backGroundColors[i] == new Color())  backGroundColors[i]	= Color.white;
				if (this.task.isSpineMode)  backGroundColors[i]	= Color.clear;
            }

            // With no area color from the grid settings, the first answer's background color is
            // used.
            if (areasColor == new Color()) areasColor	= backGroundColors[0];

			var itemsAreaY	= 0f;
            // Scrollable Images and Toggle views get text panels, Shop gets square placeholders,
            // and all other views get a row and column grid.
            if ((task.view == TaskChooseAnswers.View.Images && isItemsScrollable) || task.view == TaskChooseAnswers.View.Toggle) {
                answerObjects	= TaskUtils.CreateTextPanels(background, parentArea.transform, parentSize, areaPadding, answerTxts, areasColor, itemsAlignment, 3);
			} else if (task.view == TaskChooseAnswers.View.Shop || (isItemsScrollable && task.view == TaskChooseAnswers.View.Images)) {
				// In spine mode each item fills the width and an equal share of the height: a
				// 400x600 area, 3 items, padding (10, 10) and spacing (0, 5) give 380 by 200 - 20
				// - 10 = 170.
				if (task.isSpineMode)
					itemsSize	= new Vector2(parentSize.x - areaPadding.x*2, parentSize.y/textures.Length - areaPadding.y*2 - areaSpacing.y*(textures.Length - 1));
				answerObjects	= TaskUtils.CreateSquarePlaceholders(background, textures.Length, itemsSize, parentArea.transform, parentSize, areaPadding, areaSpacing, areasColor, task.itemType);
				// Centres the placeholder column: with an area height of 600, the last item at y
				// -300, item height 100 and padding 10, shiftUp is 340 and the shift is (600 -
				// 340) / 2 - 10 = 120, so every item moves down 120.
				var shiftUp	= Math.Abs(answerObjects[answerObjects.Length-1].transform.localPosition.y) + itemsSize.y/2 - areaPadding.y;
				var shiftNew	= parentSize.y - shiftUp;
				shiftNew	= shiftNew/2 - areaPadding.y;
				itemsAreaY	= shiftNew > 0 ? shiftNew : 0;
			} else {
				// Whether grid cells carry text is decided from the first answer only.
				var isAreaText	= !String.IsNullOrEmpty(answerTxts[0]);
                answerObjects	= TaskUtils.CreateAreasGrid( 
															rowCount,
                                                            columnCount,
                                                            parentArea, 
                                                            Vector2.one * CyvibexController.padding,	// Vector2 colRowPadding
                                                            Vector2.one * CyvibexController.padding, // Vector2 colRowSpacing
                                                            true,	// bool imageMask
                                                            task.itemType,
                                                            areasColor,
                                                            background, 
                                                            null, 
                                                            isAreaText
                );
			} 
            // The "item" tag is what the raycasts in UpdateThis look for; itemId stores the index
            // into answers, and startPosition is recorded after any centring shift.
            for (int i = 0; i < answers.Count; i++) {
				answerObjects[i].GetComponent<ItemAnim>().idMark	= answers[i].id;
                answerObjects[i].GetComponent<ItemAnim>().text	= this.answerTxts[i];
				answerObjects[i].GetComponent<ItemAnim>().itemId	= i;
				Vector3 answPos	= answerObjects[i].transform.localPosition;
				if (itemsAreaY > 0) {
					answPos.y	-= itemsAreaY;
					answerObjects[i].transform.localPosition = answPos;
				}
				answerObjects[i].GetComponent<ItemAnim>().startPosition	= answPos;
				answerObjects[i].tag	= "item";
				// Items built over background textures get their own collider so they can be hit.
				if (bgTextures != null) answerObjects[i].AddComponent<BoxCollider>();
			}
			// The background template has been copied into each item and is no longer needed.
			UnityEngine.Object.Destroy(background);

			if (answerObjects.Length > 0) {
				Transform contentTransform	= answerObjects[0].transform.parent;
				float itemSpriteWidth	= answerObjects[0].GetComponent<tk2dSlicedSprite>().dimensions.x * bgSpriteScale;
				// Selected scale grows with padding relative to item width: padding 10 and width
				// 100 give 1.13, padding 20 gives 1.26, which is capped to 1.2.
				scaleDef	= (areaPadding.x * 1.3f + itemSpriteWidth) / itemSpriteWidth;
				scaleDef	= scaleDef > 1.2f ? 1.2f : scaleDef;
				float itemsAreaHeight	= SetItemsToAreas(prefObj, textures, backGroundColors, this.answerTxts, bgTextures != null);

				// heightProp equals view height over content height: content 1000 in a view of 950
				// gives 0.95 and is shrunk to fit, while a view of 800 gives 0.8 and turns on
				// scrolling; content that fits is left unchanged.
				if (itemsAreaHeight > 0) {
					float viewHeight	= this.oWorkArea.GetComponent<BoxCollider>().size.y;
					float heightDif	= itemsAreaHeight - viewHeight;
					float heightProp	= 1 - (heightDif / itemsAreaHeight);
					if (heightProp < 0.9f || isItemsScrollable) {
						InitScroll(contentTransform, viewHeight, areaPadding.y);
						isItemsScrollable	= true;
					} else if (heightProp < 1 && heightProp >= 0.9f) {
						contentTransform.localScale	= new Vector3(heightProp, heightProp, 1);
					}					
				} else if (itemsAreaHeight == 0) Dbg.LogShowOnScreen("SetItemsToAreas return contentHeight = 0, SCROLL will not work!");
			}

			Destroy(prefObj);
		}

		/// <summary>
		/// The scroller is added once; when the navigation bar is shown and the content bottom
		/// falls below its top (1.05 bar heights above the screen bottom), the bottom mask is
		/// removed.
		/// </summary>
		protected void InitScroll(Transform contentTrfm, float viewHeight, float contentExtend) {
			if (scroller == null) {
				scroller	= contentTrfm.gameObject.AddComponent<ScrollingHelper>();
				scroller.SetScrollController(CyvibexController.DirectionMode.Vertical, new Vector2(parentSize.x, parentSize.y), true, true, contentExtend, 0);
				if (CyvibexController._NavigationBar.IsVisible)
					if (contentTrfm.position.y - viewHeight/2  < -CyvibexController.ScreenHeight /2 + 1.05f*CyvibexController.GetNaviBarHeight()) 
						Destroy(contentTrfm.Find("oMaskTk2dBot").gameObject);
			}

			// Set even when the scroller already exists, so selection always waits for release
			// once scrolling is in use.
			isSelectOnUpButton	= true;
		}

        protected virtual GameObject GetAreaPrefabs()	{
            return null;
        }

		protected virtual void SetAreasGridProperty(out Vector2 areaPadding, out Vector2 areaSpacing, out Color areasColor) {
			areaPadding	= new Vector2();
			areaSpacing	= new Vector2();
			areasColor	= new Color();
		}
		
        protected virtual float SetItemsToAreas(GameObject prefObj, Texture2D[] textures, Color[] areasColors, string[] texts, bool isBgTextures = false) {
            return 0;
        }

		/// <summary>
		/// Nothing runs until the base task reports it is ready for updates.
		/// </summary>
		void Update () {
			if (!InitBaseTaskUpdate()) return;
			UpdateThis();
		}

        protected virtual void UpdateThis() {
			// Scrolling state is refreshed before input is handled so the press and release checks
			// below see this frame's value.
			if (scroller != null && isItemsScrollable) {
				bool isScrolling	= scroller.UpdateScrolling();
				scrolling	= isScrolling || prevScrolling;
				prevScrolling	= isScrolling;
			}

	        isCanAnimHelper	= dragObj == null;

	        RaycastHit hit;

	        // A press starts only when not scrolling, no other item is held, dragAnim is off and
	        // the ray hits an "item".
	        if (!scrolling && InputS.GetMouseButtonDown(0) && Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(posMouse), out hit, CyvibexController.RayDistance) && dragObj == null 
				&& dragAnim == false && hit.collider.tag == "item")
	        {
				if (HintsPanel.IsInstance && HintsPanel.Instance.IsPanelShown) {
					HintsPanel.Instance.HidePanel(0.5f);
				}
	            dragObj	= hit.collider.gameObject;
	            itemAnimSel	= dragObj.GetComponent<ItemAnim>();
				isItemClick	= true;
				showDonePanelDelayedForOldNav	= true;
				// Without select-on-release the item toggles at once; otherwise only the press
				// effect is shown and selection waits for release.
				if (!isSelectOnUpButton) SelectButton(this.itemAnimSel.itemId);
				else ClickDownItemEffect(this.itemAnimSel.itemId, true);
                // On drag, the item moves 10 units along z and the pointer offset is stored so it
                // follows the pointer.
                if (doDrag) {
	                this.dragPosZ	= dragObj.transform.position.z - 10;
        	        this.shiftDrag	= new Vector2(this.dragObj.transform.position.x - this.posDrag.x, this.dragObj.transform.position.y - this.posDrag.y);
	                dragObj.transform.position	= new Vector3(this.dragObj.transform.position.x + this.shiftDrag.x, this.dragObj.transform.position.y + this.shiftDrag.y, this.dragPosZ);
                }

				// Any linked task from an earlier click is forgotten; it is set again only when a
				// click completes.
				answerGotoTaskId	= -1;
	        }
			
	        // A simulated release from the hand helper counts like a real one and its flag is
	        // cleared; with nothing held the whole update ends here, skipping drag handling and
	        // OnUpdateThis for this frame.
	        if (InputS.GetMouseButtonUp(0) || HandHelper.isClickUp) {
				HandHelper.isClickUp	= false;
				if (itemAnimSel == null || dragObj == null) return;
				
				bool isBackAnim	= true;
				RaycastHit nextHit;
				bool isItemNextHit	= false;

				// A click completes only when, without scrolling, the release ray hits the same
				// item that was pressed, compared by itemId.
				if (!scrolling && Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(posMouse), out nextHit, CyvibexController.RayDistance) && dragObj != null) {
					var itemAnim	= nextHit.collider.GetComponent<ItemAnim>();
					isItemNextHit	= nextHit.collider.tag == "item" && itemAnim != null && itemAnim.itemId == itemAnimSel.itemId;
					if (isItemClick & isItemNextHit) {
						isBackAnim	= false;
						isItemClick	= false;
						if (isSelectOnUpButton) SelectButton(this.itemAnimSel.itemId);
						var answer	= answers[itemAnimSel.itemId];
						if (answer != null) {
							answerGotoTaskId	= answer.gotoTaskId;
                            isAllButThisLgForTaskByLink	= ((TaskChooseAnswers)this.CurrentTask).view == TaskChooseAnswers.View.Shop && answer.isCorrect;
                        }
					}
				}
				
				// An item selected on press but released elsewhere is unselected again, so
				// pressing and dragging off cancels the choice.
				if (isItemClick && !isItemNextHit && !isSelectOnUpButton) UnSelectButton(this.itemAnimSel.itemId);

				// Runs on every release and raises isAnswerGiven, so the answer is checked after
				// each release; isBackAnim is true unless the click completed.
				ClickUpItemEffect(this.itemAnimSel.itemId, isBackAnim);
							
		        dragObj	= null;
		        this.itemAnimSel	= null;
			}

			// The held item follows the pointer, and a forward ray from just behind it looks for
			// another item under it once it has moved more than 3 units vertically.
			if (dragObj != null && doDrag) {
				this.dragObj.transform.position	= new Vector3(this.posDrag.x + this.shiftDrag.x, this.posDrag.y + this.shiftDrag.y, this.dragPosZ);

                if (Mathf.Abs(this.dragPosLast.y - this.dragObj.transform.position.y) > 3)  {
					dragPosLast	= dragObj.transform.position;
					RaycastHit hitDrag;
					Vector3 posMouse	= CyvibexController.mainCamera.ScreenToWorldPoint(this.posMouse);
					posMouse.z	= dragObj.transform.position.z + 2;	
					Physics.Raycast(posMouse, new Vector3(0, 0, 1), out hitDrag, 200);
					if (hitDrag.collider != null && hitDrag.collider.tag == "item") {
						var itemAnim	= hitDrag.collider.GetComponent<ItemAnim>();
						if (itemAnim != null && !isItemAnimated) {
							isItemAnimated	= true;
							DragItemEffect(itemAnim, this.itemAnimSel);
						}
					}
				}
			}

			// If scrolling begins while a selected item is held, the press is ended with the
			// release effect.
			if (scrolling && itemAnimSel != null && itemAnimSel.isSelected) {
				ClickUpItemEffect(this.itemAnimSel.itemId, true);
				dragObj	= null;
				itemAnimSel	= null;
			}

			OnUpdateThis();
		}
		
		protected void OnUpdateThis() {
            // The answer is checked once per raised flag; when a completed click carries a linked
            // task that exists in the lesson, the lesson jumps to it.
            if (isAnswerGiven) {
                bool isAll	= CheckAllCorrect(false);
				isAnswerGiven = false;
				if (answerGotoTaskId > -1) {
					int shopTaskIdx	= this.CurrentTask.lesson.GetTaskIdxByTaskId(answerGotoTaskId);
					if (shopTaskIdx > -1) {
						bShowStarScoreOnExit	= false;
						// Group results are cleared on such a jump except in Shop and Music views.
						if (((TaskChooseAnswers)(this.CurrentTask)).view != TaskChooseAnswers.View.Shop && ((TaskChooseAnswers)(this.CurrentTask)).view != TaskChooseAnswers.View.Music)
							LessonResult.DeleteTaskGroupResult(task);
						// The target task is tagged "allButThisLg" only after a correct Shop
						// answer, and the tag is cleared otherwise.
						this.CurrentTask.lesson.GetTaskById(answerGotoTaskId).shop_tag	= isAllButThisLgForTaskByLink ? "allButThisLg" : "";
						CyvibexController._LessonNavigation.GoToTask(shopTaskIdx, true, false, CyvibexController.TransitionMode.ForceOverlay, true);
					}
				}
            }
        }

        protected virtual void DragItemEffect(ItemAnim itemAnimSt, ItemAnim itemAnimSel) {
			// not needed here
		}

		/// <summary>
		/// Points go to both the task and the diamond panel; the flying label gets a plus sign only
		/// for positive values, so 5 shows "+5" and 0 shows "0".
		/// </summary>
		public void AddScore(int itemScore, bool isFlyShow, Vector3 pos) {
			AddAdditionalPointsScore(itemScore);
			DiamondScorePanel.Instance.AddAdditionalScore(itemScore);
			if (isFlyShow) ScoreFly.Show(transform, (itemScore > 0 ? "+" : "") + itemScore.ToString(), pos, -1, Color.yellow);
		}
				
        /// <summary>
        /// Single choice tweens the item back to scale 1 over 0.2 seconds; multiple choice scales
        /// selected items to scaleDef (times 0.94 for squares) and others to 1.
        /// </summary>
        protected virtual void ClickUpItemEffect(int idx, bool isClickOutsideButton = false) {
            if (answerObjects == null || answerObjects[idx] == null) return;
            var itemAnim	= answerObjects[idx].GetComponent<ItemAnim>();
            if (choiceSingle) {
                DG.Tweening.ShortcutExtensions.DOKill(answerObjects[idx].transform, false);
                DG.Tweening.ShortcutExtensions.DOScale(answerObjects[idx].transform, 1f, 0.2f);
            } else {
				float scaleCoef	= task.itemType == TaskChooseAnswers.ItemType.Square ? 0.94f : 1f;
                itemAnim.DoEffScale(itemAnim.isSelected ? scaleDef * scaleCoef : 1, PERCENT_WIDTH_TO_MOVE_IN);
            }
            // Unselected items lose their highlight through the circle or area helper that matches
            // the item type.
            if (!itemAnim.isSelected) {
                if (task.itemType == TaskChooseAnswers.ItemType.Circle) {
                    var circleSprite	= answerObjects[idx].GetComponentInChildren<CircleSprite>();
                    if (circleSprite != null)  circleSprite.SelectEffect(false);
                } else {
                    var areaHelper	= answerObjects[idx].GetComponentInChildren<AreaHelper>();
                    if (areaHelper != null)  areaHelper.SelectEffect(false);
                }
            }
            if (itemAnim.isSelected) PlayImageSound(itemAnim);
            // Any release, even off the item, triggers an answer check in OnUpdateThis.
            isAnswerGiven	= true;
        }

		protected void PlayImageSound(ItemAnim itemAnim) {
			if (answers != null && itemAnim != null) {
				int idItemAnswer	= itemAnim.itemId;
				// itemId is used directly as the answer index; only when it is larger than the
				// list size is the answer looked up by id instead.
				if (idItemAnswer > answers.Count) idItemAnswer	= answers.FindIndex(a => (a.id == itemAnim.itemId));
				if (idItemAnswer >= 0) {
					var answer	= answers[idItemAnswer];
					if (answer == null) return;
					if (!string.IsNullOrEmpty(answer.imageSoundPath)) playVoiceover4Answer(answer.imageSoundPath);
				}
			}
		}

        protected virtual void ClickDownItemEffect(int idx, bool isSelect, bool isLoad = false) {
			// not needed here
        }

        protected virtual void SelectButton(int idx, bool isLoad = false) {
			ItemAnim sItemAnim	= answerObjects[idx].GetComponent<ItemAnim>();
			var txt	= sItemAnim.text;
			// Single choice clears every item, then selects this one and replaces the bubble text
			// with its line.
			if (choiceSingle) {
				UnselectButtons();
				answerText	= "- " + txt;
				sItemAnim.isSelected = true;
				ClickDownItemEffect(idx, sItemAnim.isSelected, isLoad);
			}
			else if (sItemAnim.isSelected) {
				sItemAnim.isSelected	= false;
				ClickDownItemEffect(idx, sItemAnim.isSelected, isLoad);
				answerText = answerText.Replace("\n- " + txt, "");
				buttonsSelectedCount--;
			} else {
				sItemAnim.isSelected	= true;
				ClickDownItemEffect(idx, sItemAnim.isSelected, isLoad);
				answerText	= answerText + "\n- " + txt;
				buttonsSelectedCount++;
				// Going over maxCorrectAnswers drops the first other selected item found: with a
				// maximum of 2, a third selection unselects the other selected item with the
				// lowest index.
				if (buttonsSelectedCount > task.maxCorrectAnswers) UnselectAllotExceptOne(sItemAnim.itemId);
			}

			if (oBubbleUI != null) oBubbleUI.GetComponentInChildren<BubbleUI_Script>().BubbleAllUpdate(sTitle, answerText, bubbleAreaSize);
		}

		/// <summary>
		/// Single choice clears everything and empties the bubble text; in multiple choice only a
		/// selected item is changed and counted down.
		/// </summary>
		protected virtual void UnSelectButton(int idx, bool isLoad = false) {
            ItemAnim sItemAnim	= answerObjects[idx].GetComponent<ItemAnim>();
            var txt	= sItemAnim.text;
			if (choiceSingle) {
				UnselectButtons();
				answerText = "";
				sItemAnim.isSelected = false;
			}
			else if (sItemAnim.isSelected) {
				sItemAnim.isSelected	= false;
				answerText	= answerText.Replace("\n- " + txt, "");
				buttonsSelectedCount--;
			}

            if (oBubbleUI != null) oBubbleUI.GetComponentInChildren<BubbleUI_Script>().BubbleAllUpdate(sTitle, answerText, bubbleAreaSize);
        }

        /// <summary>
        /// Effects are replayed with isLoad set; the count goes to zero but answerText is left as
        /// it is.
        /// </summary>
        private void UnselectButtons() {
			for (int i = 0; answerObjects != null && i < answerObjects.Length; i++) {
				answerObjects[i].GetComponent<ItemAnim>().isSelected = false;
				ClickDownItemEffect(i, false, true);
            }
			buttonsSelectedCount	= 0;
        }
		
		/// <summary>
		/// Unselects wrong selections; the flag stays true only if no wrong selection remains and
		/// at least one item is still selected.
		/// </summary>
		private void UnselectIncorrectButtons() {
			isAllCorrectWhenUnselectIncorrect	= true;
			for (int i = 0; answerObjects != null && i < answerObjects.Length; i++) {
				var itemAnim	= answerObjects[i].GetComponent<ItemAnim>();
				if (itemAnim.isSelected && i < this.answers.Count && !this.answers[i].isCorrect) {
					itemAnim.isSelected	= false;
					ClickDownItemEffect(i, false, true);
					buttonsSelectedCount--;
				}
				if ((itemAnim.isSelected && i < this.answers.Count && !this.answers[i].isCorrect) || buttonsSelectedCount <= 0)
					isAllCorrectWhenUnselectIncorrect	= false;
			}
		}
		
		/// <summary>
		/// Once the done panel closes after wrong answers were cleared, the remaining correct
		/// selection is evaluated again.
		/// </summary>
		protected override void OnDonePanelHidden () {
			if (isAllCorrectWhenUnselectIncorrect) {
				isAnswerGiven	= true;
				isAllCorrectWhenUnselectIncorrect	= false;
			}
		}
		
		/// <summary>
		/// Unselects at most one item, the first selected one other than idxButton, and removes its
		/// line from the bubble text.
		/// </summary>
		private void UnselectAllotExceptOne(int idxButton) {
			for (int i = 0; i < answerObjects.Length; i++) {
				if (idxButton != answerObjects[i].GetComponent<ItemAnim>().itemId 
					&& answerObjects[i].GetComponent<ItemAnim>().isSelected)
				{
					var txt	= answerObjects[i].GetComponent<ItemAnim>().text;
					answerText	= answerText.Replace("\n- " + txt, "");
					answerObjects[i].GetComponent<ItemAnim>().isSelected	= false;
					ClickDownItemEffect(i, false, true);
					buttonsSelectedCount--;
					break;
				}
			}
			if (oBubbleUI != null) oBubbleUI.GetComponentInChildren<BubbleUI_Script>().BubbleAllUpdate(sTitle, answerText, bubbleAreaSize);
		}
        
        /// <summary>
        /// Single choice passes when any selected item is correct and no linked task is pending; a
        /// linked task id not found in the lesson is reset to -1 first.
        /// </summary>
        public virtual bool CheckAllCorrect(bool isLoad = false) {
            bool isAllCorrect	= choiceSingle? false : true;
            int answerSelectedSum	= 0;
            int answerCorrectSum	= 0;
            if (choiceSingle) {
                if (answerGotoTaskId != -1 && CyvibexController._LessonScene.lesson.GetTaskById(answerGotoTaskId) == null) answerGotoTaskId	= -1;
                for (int i = 0; i < answerObjects.Length; i++) {
                    var itemAnim	= answerObjects[i].GetComponent<ItemAnim>();
                    if (itemAnim.isSelected) {
                        answerSelectedSum++;
                        if (i < answers.Count && itemAnim.isSelected == this.answers[i].isCorrect && answerGotoTaskId == -1) {
                            isAllCorrect	= true;
                            break;
                        }
                    }
                }
            } else {
                for (int i = 0; i < answerObjects.Length; i++) 
                {
                    var itemAnim	= answerObjects[i].GetComponent<ItemAnim>();
					// Counts selected items and correctly selected ones; an unselected item in an
					// unknown state fails the check.
					if (itemAnim.isSelected) {
						answerSelectedSum++;
						if (i < answers.Count && this.answers[i].isCorrect && itemAnim.isSelected == this.answers[i].isCorrect) answerCorrectSum++;
					} else if (itemAnim.unknownState) isAllCorrect	= false;
				}
				// Limited mode needs the correct count within the min and max and no wrong
				// selection: with min 1 and max 2, two correct plus one wrong gives 3 selected
				// against 2 correct and fails.
				if (task.answType == Task.AnswType.MultyLimitCorrect) {
					if (answerCorrectSum > task.maxCorrectAnswers || answerCorrectSum < task.minCorrectAnswers || answerSelectedSum > answerCorrectSum)
						isAllCorrect	= false;
				} else if (task.answType == Task.AnswType.MultiOnlyCorrect) {
					// Only-correct mode fails on any wrong selection.
					if (answerSelectedSum != answerCorrectSum) isAllCorrect	= false;
				} else if (task.answType == Task.AnswType.MultiAnyCorrect) {
					// Any-correct mode fails only when nothing correct is selected and a minimum
					// above zero is set.
					if (answerCorrectSum == 0 && task.minCorrectAnswers > 0) isAllCorrect	= false;
				}
            }

			// Multiple choice also needs at least minCorrectAnswers selections in total.
			if (task.choice == TaskChooseAnswers.Choice.Multiple && isAllCorrect && answerSelectedSum < task.minCorrectAnswers) isAllCorrect	= false;
			// A single-choice task that heads its group and has a linked task does not pass while
			// a link is chosen and the task is not yet done.
			if (task.choice == TaskChooseAnswers.Choice.Single && task.taskId == task.belongsToGroupId && task.gotoTaskId > -1 &&
				answerGotoTaskId > -1  && currStatus != TaskResult.Status.Done) isAllCorrect	= false;

			SelectedAnswCount	= answerSelectedSum;
			// The done panel is forced hidden for multiple-choice tasks where every answer is
			// correct.
			forceHideDonePanelForOldNav = task.choice == TaskChooseAnswers.Choice.Multiple && task.allAnswersCorrect;
			showDonePanelDelayedForOldNav	= true;
	        NotifyOnNewAnswerGiven(isAllCorrect, isLoad);
			return isAllCorrect;
		}

        public override void SetPause(bool value) {
            // Disabling the component stops Update while paused.
            if (this == null) return;
            base.SetPause(value);
            enabled = !value;
        }
		
		/// <summary>
		/// Wrong choices are neither kept nor saved only when the app setting asks for it, the task
		/// has a check-mark button, the answer is not fully correct and no forced save is set.
		/// </summary>
		private bool IsNotSaveWrongResult => AppConfig.isNotSaveWrongResultInChooseAnswers && CurrentTask != null 
			&& CurrentTask.isShowCheckMarkButton && !isCorrectAllAnswers && !forceSaveWrongResult;

        /// <summary>
        /// A correct answer that still needs solving earns the reward outside drop views and quiz
        /// mode: zero on a replay, otherwise the task's own positive points or the default diamond
        /// reward.
        /// </summary>
        public override void OnClickCheckMarkBtn() {
			if (isCorrectAllAnswers && task.IsNeedToResolve && task.view != TaskChooseAnswers.View.Drop && !task.lesson.quizMode) {
				task.additionalPoints	= task.lesson.TaskReplaysGetCount(task.taskId) > 0 ? 0 : (task.additionalPoints > 0 ? task.additionalPoints : CyvibexController.diamondsRewardForChooseAnswers);
			}
			if (IsNotSaveWrongResult) UnselectIncorrectButtons();
        }

        public override void SaveResult() {
            // Nothing is saved in preview or before the task has loaded.
            if (PreviewMode || !_loaded)   return;
            if (task == null) {
                Debug.LogWarning("no task init, can't save result!");
                return;
            }

			var answerIds	= new List<int>();
			var answersInxs	= new List<int>();

            if (answerObjects == null) return;
            for (int i = 0; i < answerObjects.Length; i++) {
                var itemAnim	= answerObjects[i].GetComponent<ItemAnim>();
				// Toggle views store every toggle that is on or off, with the sign showing the
				// state: on as idMark, off as -idMark.
				if (task.view == TaskChooseAnswers.View.Toggle) {
                    var toggle	= answerObjects[i].GetComponentInChildren<ToggleS>();
					if (toggle != null) {
						if (toggle.State == ToggleS.States.On) 	{ answerIds.Add(itemAnim.idMark); answersInxs.Add(i); }
						else if (toggle.State == ToggleS.States.Off) { answerIds.Add(-itemAnim.idMark); answersInxs.Add(i); }
					}
                } else if (itemAnim.isSelected) { answerIds.Add(itemAnim.idMark); answersInxs.Add(i); } 
            }

            var taskResult	= new TaskChooseAnswersResult(task.taskId);
            taskResult.answerInxs	= new int[answersInxs.Count];
            taskResult.answerIds	= new int[answerIds.Count];
			// An empty selection saves empty arrays.
			if (answerIds.Count > 0) {
				if (IsNotSaveWrongResult) {
					for (int i = 0; i < answerIds.Count; i++) {
						// Wrong entries become -1 in both arrays while the length is kept, so
						// saved ids [3, 7] with 7 wrong become [3, -1].
						if (answersInxs[i] < this.answers.Count && answerObjects[answersInxs[i]].GetComponent<ItemAnim>().isSelected == this.answers[answersInxs[i]].isCorrect) {
							taskResult.answerIds[i]	= answerIds[i];
							taskResult.answerInxs[i]	= answersInxs[i];
						} else taskResult.answerIds[i] = taskResult.answerInxs[i] = -1;
					}
				} else {
					taskResult.answerIds = answerIds .ToArray();
					taskResult.answerInxs	= answersInxs.ToArray();
				}
			}
			
			SaveCurrentResult(taskResult);
        }
 
		public virtual void LoadResult() {
        	// The saved status is restored even when no answers were saved.
        	if (result != null ) CurrStatus = result.status;
        	if (result != null && result.answerIds != null && result.answerIds.Length > 0) {
	            for (int i = 0; i < result.answerIds.Length; i++) {
		            for (int j = 0; j < this.answerObjects.Length; j++) {
			            if (task.view == TaskChooseAnswers.View.Toggle) {
				            // Toggles match on the absolute id, and the sign sets them on or off
				            // without animation.
				            if (answerObjects[j].GetComponent<ItemAnim>().idMark == Mathf.Abs(result.answerIds[i])) {
			                    var toggle	= answerObjects[j].GetComponentInChildren<ToggleS>();
					            if (toggle != null) toggle.SetState(result.answerIds[i] > 0 ? ToggleS.States.On : ToggleS.States.Off, 0.0f, null, true);
				            }
		                } else if (this.answerObjects[j].GetComponent<ItemAnim>().idMark == result.answerIds[i]) {
							// Selection replays SelectButton with isLoad set, and the last match
							// restores the linked task id.
							SelectButton(j, true);
							int itemId	= answerObjects[j].GetComponent<ItemAnim>().itemId;
							answerGotoTaskId = itemId < answers.Count ? answers[itemId].gotoTaskId : -1;
			            }
		            }
	            }
				// The restored answer is checked at once, except for a group's head task, which is
				// checked only if it was done.
				if (task.taskId != task.belongsToGroupId) CheckAllCorrect (true);
				else if (CurrStatus == TaskResult.Status.Done) { SelectedAnswCount	= 1; CheckAllCorrect(true); }
			} else SelectedAnswCount	= 0;
        }

		protected virtual bool AnimHelperT(int targetAnswerIdx) { return false; }

        protected override bool AnimHelper() {
			if (!base.AnimHelper()) return false;

			// The hint target is the task's preferred answer, else its hand target; in auto test
			// without all answers correct, or during a hand hint, it is searched for instead.
			int numAns = task.GetPreferredAnswerId();
			if (numAns == -1) numAns = task.handAnswerTarget;

			int targetAnswerIdx	= (HandHelper.isInAutoTest && !task.allAnswersCorrect) || isHandHint ? -1 : numAns;

			// Positioned buttons and sort views keep the target as it is; other views search for
			// the first active, unselected item that is correct (marked in drop), or the first
			// unmarked item in image pairs.
			if (task.viewStr != "positioned_buttons" && task.viewStr != "sort") {
				if (targetAnswerIdx < 0) {
					for (int i = 0; i < answerObjects.Length; i++) {
						var itemAnim	= this.answerObjects[i].GetComponent<ItemAnim>();
						if ((task.viewStr == "drop" ? itemAnim.isMarked : answers[i].isCorrect) && !itemAnim.isSelected && answerObjects[i].activeSelf) {
							targetAnswerIdx	= i;
							break;
						} else if (task.viewStr == "image_pairs" && !itemAnim.isMarked) {
							targetAnswerIdx	= i;
							break;
						}
					}
				}
				// When nothing is left to point at, the hand helper stops, except in Toggle view.
				if (task.view != TaskChooseAnswers.View.Toggle && targetAnswerIdx < 0) {
					HandHelper.AnimHelperStop();
					return false;
				}
			}

			this.AnimHelperT(targetAnswerIdx);
			return true;
        }
    }
}
