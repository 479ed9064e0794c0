/*
 * Runs a choose-answers task whose answers sit on a rotating carousel, using one of two carousel
 * builds. SetAreas decides which build to use. If the task asks for a 3D carousel it uses
 * CarouselNew, filled with image sprites once their textures load. Otherwise it uses the
 * CarouselHelper cloud carousel. Either build sets answerObjects, which must be filled before
 * LoadResult and SetTask run, so both are called from the build callbacks. Selection then flows
 * from the carousel events into answerText, isAnswerGiven and the ItemAnim.isSelected flags.
 * SaveResult and LoadResult read and write those flags.
 */
namespace Cyvibex.TaskScripts {
	using Cyvibex.Controllers;
    using Cyvibex.IO;
    using Cyvibex.Models.Results;
    using Cyvibex.Models.TaskParts;
    using Cyvibex.TaskScripts.Common;
    using Cyvibex.Utils;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Tasks = Cyvibex.Models.Tasks;
    using UnityEngine;

    /// <summary>
    /// Shares answerObjects, answerText, isAnswerGiven and the bubble fields with the base class.
    /// prevSelectedId stops a repeated selection of the same item from replaying its sound or
    /// rechecking answers.
    /// </summary>
    public class TaskChooseAnswersCarouselScript : TaskChooseAnswersScript  {
		
		// Private variables
		string bubbleTitle = "No bubbleText found";
		
		// Private variables not in the base class
		private bool newCarousel = true;
		/// <summary>
		/// Size of the answer bubble shown above the work area. It is set only when the old
		/// carousel is built in 3D mode.
		/// </summary>
		private Vector2 answerBubbleAreaSize;
		private GameObject clouds;
		private GameObject oAnswerBubbleUI;
		private CarouselController cloudsByCircle;//clouds UI
		private Vector2 workAreaSize;
		private int prevSelectedId = -1;
		private float _itemHeight;
		/// <summary>
		/// Holds either carousel (CarouselHelper) or carousel (CarouselNew), never both.
		/// UpdateThis, LoadResult and AnimHelperT branch on which one is non-null.
		/// </summary>
		private CarouselHelper carouselHelper;
		
		
		//staff for new Carousel
		private CarouselNew carousel;
		/// <summary>
		/// Holds the font, selected font, font effect and background colors from the work area.
		/// They are kept until the textures load and CarouselNew exists to receive them.
		/// </summary>
		private Tuple<Color, Color, Color, Color> newCarouselColors;
		
		/// <summary>
		/// Pending delayed answer sound. It is stopped before a new one starts, so only the latest
		/// selection is voiced.
		/// </summary>
		private Coroutine playAnswerCo;
		
		// Functions
		protected override void SetOnStart() {
			bubbleTitle = sTitle;
			// Any tailOrient other than empty or "left" puts the bubble tail on the right.
			if (! string.IsNullOrEmpty(task.tailOrient) && task.tailOrient != "left") {
				tailRightOrient = true;
			}
			
			// add image if needed
			if (! string.IsNullOrEmpty(task.imagePath)) {
				Storage.GetTexture(task.imagePath, (texture)=> {
					TaskUtils.CreateSpriteInScreen(gameObject, texture, TaskUtils.Anchor.LowerCenter, false);
				});
			}
		}
		
		protected override void SetAreas(Tasks.Task.Area[] areasData, BoxCollider bkgCollider) {
			// newCarousel starts true, so the new carousel is used exactly when the task is a 3D
			// carousel. This must run before the loop below, which reads it.
			newCarousel &= task.isCarousel3d;
			
			for (int i = 0; i < areasData.Length; i++) {
				// The title bubble is set up only for the old carousel. In new-carousel mode
				// oBubbleUI stays unset.
				if (areasData[i].name == "bubble" && ! newCarousel) {
					Vector3 pos = areasData[i].oArea.transform.localPosition;
					pos.z = -250f;
					areasData[i].oArea.transform.localPosition = pos;
					bubbleAreaSize = new Vector2(areasData[i].rect.width, areasData[i].rect.height);
					oBubbleUI = areasData[i].oArea;
					float safeArea = 95;
					// Turns tailLeft from a percentage into an offset from the centre of 95% of
					// the screen width. For example, tailLeft 75 on a 1000-wide screen gives
					// (75-50)*950/100 = 237.5. Zero or negative gives 0.
					float tailLeft = (task.tailLeft > 0
						              ? (task.tailLeft - 50)*(safeArea*CyvibexController.ScreenWidth/100f)/100f
						              : 0);
					oBubbleUI.GetComponentInChildren<BubbleUI_Script>().SetTail(tailRightOrient, task.tailTop, tailLeft, areasData[i].bgColor);
				}
				else if (areasData[i].name == "work") {
					oWorkArea = areasData[i].oArea;
					workAreaSize = (Vector2)oWorkArea.GetComponent<BoxCollider>().size;
					
					//Make Cloud for 3D
					if (task.isCarousel3d) {
						//ITEMS height 
						float itemHeight;
						if (!newCarousel) {
							answerBubbleAreaSize = new Vector2(CyvibexController.ScreenWidth * 0.85f, CyvibexController.ScreenHeight * 0.1f);
							oAnswerBubbleUI = TaskUtils.CreateBubble("", answerBubbleAreaSize, "AnswerBubbleUI", oWorkArea.transform, -10,
							                                         false, 0, 0, new Vector4(CyvibexController.padding, CyvibexController.padding, CyvibexController.padding, CyvibexController.padding / 3),
							                                         "Textures/white_bubble", areasData[i].itemsBgColor, areasData[i].fontColor, areasData[i].itemsFontEffectColor,
							                                         false, TaskUtils.Anchor.UpperCenter);
							Vector3 oBubbleUIPos = oAnswerBubbleUI.transform.localPosition;
							// Places the answer bubble so its bottom edge touches the top edge of
							// the work area. The z of -250 draws it in front.
							oBubbleUIPos.y = workAreaSize.y/2f + answerBubbleAreaSize.y/2f;
							oBubbleUIPos.z = -250f;
							
							oAnswerBubbleUI.transform.localPosition = oBubbleUIPos;					
						}
						else {
							newCarouselColors = new Tuple<Color, Color, Color, Color>(areasData[i].itemsFontColor,
							                                                          areasData[i].selectedItemsFontColor,
							                                                          areasData[i].itemsFontEffectColor,
							                                                          areasData[i].itemsBgColor);
						}
						
						// c3dHeight is a percentage of the work area height, clamped to 0..100.
						// For example, 40 with a height of 800 gives an item height of 320.
						itemHeight = Mathf.Clamp(task.c3dHeight, 0, 100) * workAreaSize.y/100;					
						CreateClouds(true, itemHeight);
					}
					else {
						CreateClouds(false);
					}
				}
			}
		}
		
		
		/// <summary>
		/// In new-carousel mode itemHeight is ignored. Both branches end by calling LoadResult and
		/// SetTask once answerObjects exist.
		/// </summary>
		private void CreateClouds(bool is3D, float itemHeight = -1) {
			Answer[] answers = task.answers;
			if (newCarousel) {
				//make map of two faces images idx to bundles
				List<Tuple<int, int, int>> itemsImageIdx = new List<Tuple<int, int, int>>(); // 1-st img idx, 2-d img idx (-1 if single face item) 3-rd actual answers index 
				List<string> imagesPaths = new List<string>(); //answers images paths
				int currFreeTexId = 0;
				// Example: answer 0 with two images and answer 1 with one image give (0,0,1) and
				// (1,2,-1), with imagesPaths holding three paths. An answer whose first path is
				// empty is skipped. An answer with no image array stops the whole build.
				for (int a=0; a < answers.Length; a++) {
					if (answers[a].imagePaths != null && answers[a].imagePaths.Length > 0) {
						if (! string.IsNullOrEmpty(answers[a].imagePaths[0])) {
							bool isTowFaced = false;
							imagesPaths.Add(answers[a].imagePaths[0]);
							if (answers[a].imagePaths.Length > 1 && !string.IsNullOrEmpty(answers[a].imagePaths[1])) {
								imagesPaths.Add(answers[a].imagePaths[1]);
								isTowFaced = true;
							}
							itemsImageIdx.Add(new Tuple<int, int, int>(a, currFreeTexId++, !isTowFaced ? - 1 : currFreeTexId++));
						}
					}
					else {
						Debug.LogWarning("answers #"+a+" don't have any image, Quiting!");
						return;
					}
				}
				
				//load images then make the carousel
				Storage.GetTextures(imagesPaths.ToArray(), (tex)=> {
					Vector3 workAreaSize = oWorkArea.GetComponent<BoxCollider>().size;
					Vector2 areasMaxSize = new Vector2(0, 0);
					List<Tuple<SunSprite, SunSprite, int>> items3d = new List<Tuple<SunSprite, SunSprite, int>>();
					
					// Overwrites the task's c3dHeight before deriving the largest allowed item
					// height from it.
					task.c3dHeight = 90;
					float maxItemH = task.c3dHeight/100 * workAreaSize.y;
					foreach (Tuple<int, int, int> item in itemsImageIdx) {
						//Create from img
						SunSprite sFrontImg = null;
						SunSprite sBackImg = null;
						
						int aIdx = item.Item1;
						int frontTexIdx = item.Item2;
						int backTexIdx = item.Item3;
						
						Vector2 imgSize = new Vector2(100, 100);
						if (frontTexIdx >= 0 && frontTexIdx < tex.Length) {						
							imgSize = new Vector2(tex[frontTexIdx].width, tex[frontTexIdx].height);
							// Shrinks images taller than maxItemH uniformly. Shorter images keep
							// their natural size.
							float scale = imgSize.y > maxItemH ? maxItemH / imgSize.y : 1;
							imgSize *= scale;
							
							sFrontImg = SunSprite.CreateSpriteFromTexture(answers[item.Item1].text, oWorkArea.transform, imgSize, tex[frontTexIdx], true, false, 0, 0, TaskUtils.Anchor.MiddleCenter, "");
							if (imgSize.x > areasMaxSize.x) areasMaxSize.x = imgSize.x; ;
							if (imgSize.y > areasMaxSize.y) areasMaxSize.y = imgSize.y; ;
						}
						
						if (backTexIdx >= 0 && backTexIdx < tex.Length) {
							// The back face reuses the front face's scaled size, or 100x100 when
							// there is no front texture, so both faces match.
							sBackImg = SunSprite.CreateSpriteFromTexture(answers[item.Item1].text, oWorkArea.transform, imgSize, tex[backTexIdx], false, false, 0, 0, TaskUtils.Anchor.MiddleCenter, "");
							if (imgSize.x > areasMaxSize.x) areasMaxSize.x = imgSize.x; ;
							if (imgSize.y > areasMaxSize.y) areasMaxSize.y = imgSize.y; ;
						}
						items3d.Add(new Tuple<SunSprite, SunSprite, int>(sFrontImg, sBackImg, answers[aIdx].id));
					}
					
					//Create or fix circle geometry
					Vector2 circleGeometry = new Vector2((CyvibexController.safeAspect < 0.6f ? 1f : 0.8f) * CyvibexController.ScreenWidth - areasMaxSize.x /2f, 100);
					if (task.c3dRadiuseH > 0 && task.c3dRadiuseV > 0) {
						// Task radii, when both are positive, override the default. Width is twice
						// the horizontal radius, clamped between 350 and the screen width minus
						// half the widest item. Height is twice the vertical radius.
						circleGeometry = new Vector2(Mathf.Clamp(2 * task.c3dRadiuseH, 350, CyvibexController.ScreenWidth - areasMaxSize.x / 2), 2 * task.c3dRadiuseV);
					}					
					
					//Make the carousel
					carousel = CarouselNew.CreateObj(oWorkArea.transform, circleGeometry, items3d);
					// Aligns the bottom of the ellipse with the bottom of the work area.
					carousel.transform.localPosition = new Vector3(0, - workAreaSize.y/2 + circleGeometry.y/2, -200);
					
					//subscribe
					answerObjects = carousel.Items;
					carousel.SubscribeOnSelect(OnSelect);
					carousel.SetColors(newCarouselColors.Item1, newCarouselColors.Item2, newCarouselColors.Item3, newCarouselColors.Item4);
					
					//after inites get results
					LoadResult();
					if (currStatusFromResult != TaskResult.Status.Done) {
						// The again/select buttons are added only when the saved result is not
						// Done.
						carousel.AddButtons();
					}
					
					//fonts, bg colors
					SetTask();
				});
			}
			else {
				carouselHelper = gameObject.AddComponent<CarouselHelper>();
				
				float position_y_pc = task.c3dposYPc;
				cloudsByCircle = carouselHelper.CreateTaskCarousel(oWorkArea.transform, is3D, choiceSingle,
				                                                   -200, position_y_pc, itemHeight, 50f,
				                                                   160f,
				                                                   answers, null, null, (answObjs)=> {
					                                                   this.answerObjects = answObjs;
					                                                   //after inites get results
					                                                   LoadResult();
					                                                   ////fonts, bg colors
					                                                   SetTask();
				                                                   });
				// A null carousel ends the task immediately, before any event subscription.
				if (cloudsByCircle == null) {
					Quit("");
					return;
				}
				
				cloudsByCircle.SubscribeOnOnCloudDownEvent(OnCloudDown);
				cloudsByCircle.SubscribeOnOnCloudUpEvent(OnCloudUp);
				carouselHelper.SubscribeOnClickUpItemEffectEvent(ClickUpItemEffect);
			}
		}
		
		/// <summary>
		/// A negative id comes from the Again button and clears the answer. Otherwise the loop
		/// marks the matching answer as selected and clears every other one. answerObjects is
		/// indexed by the same position as task.answers.
		/// </summary>
		private void OnSelect(int id, string title) {
			if (id < 0) { //btn Again
				isAnswerGiven = false;
				answerText = title;
				
				CheckAllCorrect(true);
			}
			else {
				CyvibexController.soundControl.PlayRandomAudio(CyvibexController.soundControl.swipes, "swipe_");
			
				for (int i=0; i < task.answers.Length; ++i) {
					if (task.answers[i].id == id) { //context is current task
						// Reselecting the item already chosen skips the sound and the correctness
						// check.
						if (prevSelectedId != id) {
							if (playAnswerCo != null) {
								StopCoroutine(playAnswerCo);
								playAnswerCo = null;
							}
							//play sound with some delay
							playAnswerCo = StartCoroutine(PlayAnswerIE(i));

							answerObjects[i].GetComponent<ItemAnim>().isSelected = true;
							
							answerText = title;
							showDonePanelDelayedForOldNav = true;//bug fix for old navigations
							isAnswerGiven = true;
							CheckAllCorrect(true);
						}
					}
					else {
						answerObjects[i].GetComponent<ItemAnim>().isSelected = false;
					}
				}
			}
			
			prevSelectedId = id;
		}
		
		private IEnumerator PlayAnswerIE(int answerIdx) {
			// The sound plays half a second later and only if the item is still selected then. A
			// quick swipe past an item stays silent.
			yield return new WaitForSeconds(0.5f); //for better ux
			ItemAnim anim = answerObjects[answerIdx].GetComponent<ItemAnim>();
			if (anim.isSelected) {
				PlayImageSound(anim);
			}
			playAnswerCo = null;
		}
		
		
		protected override void BeforeUpdate()
		{
			// Once the task is Done, the carousel is frozen unless a drag or drag animation is in
			// progress.
			if (carousel != null && currStatusFromResult == TaskResult.Status.Done) {
				if (dragObj == null && !dragAnim)
					carousel.Pause = true;
			}
		}
		
		protected override void UpdateThis() {
			if (cloudsByCircle != null) {
				// The cloud carousel reports whether the hand hint animation may currently run.
				isCanAnimHelper = cloudsByCircle.UpdateCarousel(posMouse, posDrag);
			}
			
			if (carousel != null)
			{
				if (currStatusFromResult == TaskResult.Status.Done)
					carousel.Pause = true;
				else
					carousel.UpdateThis();
			}
			
			OnUpdateThis();
		}
		
		public override void SetPause(bool value) {
			base.SetPause(value);
			// Disabling the component also stops UpdateThis from driving the carousel.
			enabled = !value;
			
			if (carousel != null)
				carousel.Pause = value;
		}
		
		/// <summary>
		/// Handles the cloud carousel's press event. In 3D the answer bubble shows the text. In 2D
		/// the title bubble shows the title plus the answer, and only when there is text and a
		/// bubble.
		/// </summary>
		public void OnCloudDown(string answText) {
			answerText = answText;
			showDonePanelDelayedForOldNav = true;//bug fix for old navigations
			NotifyOnNewAnswerGiven(false, false);
			if (task.isCarousel3d) {
				oAnswerBubbleUI.GetComponentInChildren<BubbleUI_Script>().BubbleAllUpdate(answerText, "", answerBubbleAreaSize, true);
			}
			else {
				if (!string.IsNullOrEmpty(answerText) && oBubbleUI != null) {
					oBubbleUI.GetComponentInChildren<BubbleUI_Script>().BubbleAllUpdate(bubbleTitle, answerText, bubbleAreaSize);
				}
			};
		}
		
		public void OnCloudUp(int selIdx) {
			CyvibexController.soundControl.PlayRandomAudio(CyvibexController.soundControl.swipes, "swipe_");
			// Passes false where LoadResult passes true, so a user click and a restore are told
			// apart.
			carouselHelper.SelectCloud(choiceSingle, false, selIdx, OnSelectCloud);
		}
		
		/// <summary>
		/// CheckAllCorrect runs only when the selection callback asks for it.
		/// </summary>
		private void OnSelectCloud(string answerText, bool isAnswerGiven, bool isEffectOnLoadResult) {
			if (task.isCarousel3d) {
				oAnswerBubbleUI.GetComponentInChildren<BubbleUI_Script>().BubbleAllUpdate(answerText, string.Empty, answerBubbleAreaSize, true);
			}
			else if (oBubbleUI != null) {
				oBubbleUI.GetComponentInChildren<BubbleUI_Script>().BubbleAllUpdate(bubbleTitle, answerText, bubbleAreaSize);
			}
			this.isAnswerGiven = isAnswerGiven;
			if (isEffectOnLoadResult)
				CheckAllCorrect(true);
		}
		
		public override void SaveResult() {
			if (PreviewMode || !_loaded)
				return;
			
			if (task == null) {
				Debug.LogWarning("no task init, can't save result!");
				return;
			}
			
			// Stores each selected item's idMark, not its position. For example, items 0 and 2
			// selected with marks 7 and 9 save [7, 9]. The array is then trimmed to c entries.
			int[] selIndexes = new int[answerObjects.Length];
			int c = 0;
			for (int i = 0; i < answerObjects.Length; i++) {
				ItemAnim anim = answerObjects[i].GetComponent<ItemAnim>();
				if (anim.isSelected) {
					// NOTE: Add id not position.
					selIndexes[c] = anim.idMark;
					c++;
				}
			}
			
			// remove dummy values
			int[] selIndexesTrimmed = new int[c];
			for (int i = 0; i < c; i++) {
				selIndexesTrimmed[i] = selIndexes[i];
			}
			
			//force a new result
			TaskChooseAnswersResult newResult = new TaskChooseAnswersResult(task.taskId);
			// A result that is not fully correct is saved with status FullyViewed.
			if (! isCorrectAllAnswers) {
				currStatus = TaskResult.Status.FullyViewed;
			}
			newResult.answerIds = selIndexesTrimmed;
			SaveCurrentResult(newResult);
		}
		
		public override void LoadResult() {
			result = (TaskChooseAnswersResult)LessonResult.GetTaskResult(task);
			int lastSelectedInAnswersIndex = 0;
			// Restores the selection by matching saved ids to idMark. prevSelectedId gets the
			// itemId, so a later OnSelect of the same item does nothing. The cloud carousel is
			// then rotated to the last matched item.
			if (result != null && result.answerIds != null && result.answerIds.Length > 0) {
				for (int i = 0; i < result.answerIds.Length; i++) {
					for (int j = 0; j < answerObjects.Length; j++) {
						// Context is currnt task
						if (answerObjects[j].GetComponent<ItemAnim>().idMark == result.answerIds[i]) {
							answerObjects[j].GetComponent<ItemAnim>().isSelected = true;
							
							int itemId = answerObjects[j].GetComponent<ItemAnim>().itemId;
							lastSelectedInAnswersIndex = j;
							prevSelectedId = itemId;
							if (carousel != null) {
								carousel.SelectItemById(itemId);
							}							
						}
					}
				}
				
				if (carouselHelper != null) carouselHelper.SelectCloud(choiceSingle, true, lastSelectedInAnswersIndex, OnSelectCloud);
			}
		}
		
		// will be notified when tts will be finished speaking
		// NOTE : This is for old navigation only
		public void OnVoiceoverFinished() 
		{
			frwButtonTScript.SetCircleTimer(0, false, CyvibexController.ButtonTypes.NoIcon);
		}
		
		/// <summary>
		/// Plays the hand hint towards targetAnswerIdx and always reports success. The item with
		/// the lowest world z is taken as the one currently in front.
		/// </summary>
		protected override bool AnimHelperT(int targetAnswerIdx) {
			//find previus selected answer position for pseudo scroll cloud action
			float minZ = 9999;
			int prevSelectedInAnswersIdx = 0;		
			for (int i = 0; i < answerObjects.Length; i++) {
				float cZ = answerObjects[i].transform.position.z;
				if (minZ > cZ) {
					minZ = cZ;
					prevSelectedInAnswersIdx = i;
				}
			}
			int currSelectedInAnswersIdx = prevSelectedInAnswersIdx;
			
			float halfSize = HandHelper.size.y/4;
			float halfHeight = HandHelper.size.y/2;
			
			// In multiple choice, the hint is a simple click on the target.
			if (task.choice == Tasks.TaskChooseAnswers.Choice.Multiple) 
			{
				Vector3 newPos = answerObjects[targetAnswerIdx].transform.position;
				Vector3 toPos = newPos;
				toPos.y -= halfHeight ;
				HandHelper.Instance.AnimHelper(newPos, Vector3.zero, Vector3.zero,  "move1(1.0);click(0.5);", true);
			}
			else if (newCarousel) {
				int currSelected = carousel.SelectedIdx;				
				if (currSelected < 0) {
					// With nothing selected, the hint starts from a neighbouring item, so the drag
					// still has a distance to cover.
					currSelected = targetAnswerIdx > 0 ? targetAnswerIdx - 1 : targetAnswerIdx + 1;
				}
				if (targetAnswerIdx != currSelected) {
					Vector3 newPos = answerObjects[currSelected].transform.position;
					// Drags horizontally by the carousel width divided by 2.6, leftward when the
					// target index is above the selected one. The "sel" callback then selects the
					// target if the gesture did not already do so.
					Vector3 toPos = newPos + new Vector3((targetAnswerIdx > carousel.SelectedIdx ? -carousel.Geometry.x : carousel.Geometry.x)/2.6f, 0, 0);
			
					HandHelper.Instance.AnimHelper(newPos, toPos, Vector3.zero, "move1(1.0);down(0.5);move2(0.5);upreal(0.1);upfake(0.1);call(sel)", false, (s) => {
						if (s == "sel" && carousel.SelectedIdx != targetAnswerIdx)
						{
							carousel.SelectItemByIdx(targetAnswerIdx);
						}
					});
				}
			}
			else 
			{
				// Picks the shorter way round the ring. With 5 items, front item 1 and target 4:
				// right = 1-4+5 = 2, left = 3, so the hint starts from item 0.
				if (prevSelectedInAnswersIdx != targetAnswerIdx) { //change selected area over second
					//pseudo scroll cloud
					int blockToRight = prevSelectedInAnswersIdx - targetAnswerIdx;
					if (blockToRight < 0) 
						blockToRight += answerObjects.Length;
					int blockToLeft = targetAnswerIdx - prevSelectedInAnswersIdx;
					if (blockToLeft < 0)
						blockToLeft += answerObjects.Length;
					
					if (blockToRight < blockToLeft) {
						currSelectedInAnswersIdx -= 1;
						if (currSelectedInAnswersIdx < 0)
							currSelectedInAnswersIdx += answerObjects.Length;
					}
					else {
						currSelectedInAnswersIdx += 1;
						if (currSelectedInAnswersIdx >= answerObjects.Length)
							currSelectedInAnswersIdx -= answerObjects.Length;
					}
				}
				else { //move up down over current
					// When the target is already in front, the gesture becomes a full-height
					// vertical move instead of a swipe.
					halfSize *= 4;
				}
				
				Vector3 fromPos = answerObjects[currSelectedInAnswersIdx].transform.position;
				fromPos.y += halfSize;
				Vector3 toPos = answerObjects[prevSelectedInAnswersIdx].transform.position;
				if (task.isCarousel3d) {
					toPos.y += CyvibexController.padding;
					toPos.x += halfHeight * (toPos.x < fromPos.x ? -2 : 2);
				}
				else {
					toPos.x = toPos.x + (fromPos.x < toPos.x ? -CyvibexController.padding*4 : CyvibexController.padding*4);
				}
				
				
				float px = (fromPos.x - toPos.x)/10;
				float py = (fromPos.y - toPos.y)/10;
				// The middle waypoint lies one tenth of the way from fromPos towards toPos.
				Vector3 medPos = new Vector3(fromPos.x - px, fromPos.y - py, fromPos.z);
				HandHelper.Instance.AnimHelper(fromPos, toPos, medPos,  "move1(1.0);down(0.5);move2(1.0);upreal(0.5);move3(1.0);upfake(0.5);", true);
			}
			
			return true;
		}
		
	}
}
