using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Cyvibex.Controllers;
using Cyvibex.Handlers;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.TaskParts;
using Cyvibex.Utils;
using Cyvibex.Common;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Models.Results;
using Cyvibex;

namespace Cyvibex.TaskScripts {
	public class ShopScene : TaskChooseAnswersImagesScript {

		//List for full music which currently plays after single action (only in single play mode)
		private static List<string> _musicListCurrent = new List<string>();
		//List for all available music (can have plugged and unplugged ones)
		public static List<string> MusicListNew = new List<string>();

		//List for full story which currently plays after single action (only in single play mode)
		private static List<string> _storyListCurrent = new List<string>();
		//List for all available story (can have plugged and unplugged ones)
		public static List<string> StoryListNew = new List<string>();

		private CircleTimerScript musicCircleTimer;
		private bool isInitProgress;

		public static List<string> MusicListCurrent { get { return _musicListCurrent; } }
		public static List<string> StoryListCurrent { get { return _storyListCurrent; } }

		//Important to do the call in the place after switching lessons (even the lesson is opened in living sub-lesson container view-state)
		public static bool UpdateMediaLists(bool loadFromDisk = false) {
			bool result = false, isListChanged = false;

			if(loadFromDisk) {
				//Get actual avalailable data from disk (shared preferences)
				MusicListNew = PlayerPrefs.GetString("musicList", "").Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
				StoryListNew = PlayerPrefs.GetString("storyList", "").Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
			}
			
			//Remove unavailable ones from the current list
			isListChanged = false;
			// Iterates over a copy because entries are removed from _musicListCurrent inside the
			// loop; removing while enumerating the list itself would throw.
			foreach(string str in _musicListCurrent.ToList()) {
				if(MusicListNew.FindIndex(s => s == str) < 0) {
					_musicListCurrent.Remove(str);
					isListChanged = result = true;
				}
			}
			//If new ones are available then add them (the case when any song is unblocked)
			foreach(string str in MusicListNew) {
				if(_musicListCurrent.FindIndex(s => s == str) < 0) {
					_musicListCurrent.Add(str);
					isListChanged = result = true;
				}
			}
			if(isListChanged) {
				//Save to PlayerPrefs
				isListChanged = false;
				// Builds a space-terminated string, e.g. ["a","b"] becomes "a b ", which the split
				// above reads back as ["a","b"].
				string cStr = string.Empty;
				foreach(string str in _musicListCurrent) { cStr += str + " "; }
				PlayerPrefs.SetString("musicList", cStr);
			}

			//Remove unavailable ones from the current list
			foreach(string str in _storyListCurrent.ToList()) {
				if(StoryListNew.FindIndex(s => s == str) < 0) {
					_storyListCurrent.Remove(str);
					isListChanged = result = true;
				}
			}
			//If new ones are available then add them (the case when any story is unblocked)
			foreach(string str in StoryListNew) {
				if(_storyListCurrent.FindIndex(s => s == str) < 0) {
					_storyListCurrent.Add(str);
					isListChanged = result = true;
				}
			}
			if(isListChanged) {
				//Save to PlayerPrefs
				string cStr = string.Empty;
				foreach(string str in _storyListCurrent) { cStr += str + " "; }
				PlayerPrefs.SetString("storyList", cStr);
			}

			// True when either list gained or lost an entry; both changes are already written to
			// PlayerPrefs by this point.
			return result;
		}

		/// <summary>
		/// Clears memory only; the saved PlayerPrefs strings are kept, so a later
		/// UpdateMediaLists(true) restores the lists.
		/// </summary>
		public static void ResetMediaLists() {
			_musicListCurrent.Clear();
			MusicListNew.Clear();

			_storyListCurrent.Clear();
			StoryListNew.Clear();
		}
		
		protected override void SetOnStart() {
			
			base.SetOnStart();
			CyvibexController.backgrdMusicController.FixMusicOnState();
			AddNaviButtons();
		}

		public override void OnCreateAnswers() {
			currStatus = currStatusFromResult = TaskResult.Status.FullyViewed;
			BackgroundImageScript.DestroyGO();
			string bgAudioPath = CyvibexController.backgrdMusicController.backgrdAudioPath;
			for(int i = 0; i < answerObjects.Length; i++) {
				Transform answTrf = answerObjects[i].transform.Find("Image");
				// Shrinks the image slightly; SetMusicCircleTimer reads this scale to size the
				// ring.
				if(answTrf != null) { answTrf.localScale *= 0.94f; }
				Answer answ = answers[answerObjects[i].GetComponent<ItemAnim>().itemId];
				int gotoTaskId = answ.gotoTaskId;
				// A gotoTaskId of -1 ends the scan, so answer objects after the first such answer
				// get no progress ring.
				if(gotoTaskId == -1) { break; } //more answers are not expected
				FindAnswerPlaying(gotoTaskId, answ, bgAudioPath, answTrf);
			}
			
			if(task.isCustomized && Features.HasFlag("enableBgMusicCheckBox")) {
				CreateBgMusicCheckBox();
			}
		}

		/// <summary>
		/// Follows gotoTaskId links recursively down to leaf answers, and puts the ring on the
		/// top-level image when a leaf's sound matches the background audio path. A cycle of task
		/// links would recurse without end.
		/// </summary>
		private void FindAnswerPlaying(int gotoTaskId, Answer answer, string bgAudioPath, Transform imageTrf) {
			TaskChooseAnswers task = (TaskChooseAnswers)CyvibexController._LessonScene.lesson.GetTaskById(gotoTaskId);
			if(task == null) { return; }
			
			//Notice the background with only one audio is here also the case !!!
			task.shop_tag = answer.isCorrect ? "allButThisLg" : string.Empty;

			for(int i = 0; i < task.answers.Length; i++) {
				if(task.answers[i].imagePaths == null || task.answers[i].imagePaths.Length == 0) { continue; }
				// Skips answers with neither text nor a first image text; imageTexts[0] is read
				// only when text is empty.
				if(string.IsNullOrEmpty(task.answers[i].text) && string.IsNullOrEmpty(task.answers[i].imageTexts[0])) { continue; }

				int answGotoTaskId = task.answers[i].gotoTaskId;
				
				if(answGotoTaskId > -1) {
					FindAnswerPlaying(answGotoTaskId, task.answers[i], bgAudioPath, imageTrf);
				}
				else if(task.IsAnswRelevantByLang(i)) {
					if(!string.IsNullOrEmpty(task.answers[i].imageSoundPath)) {
						string soundPath = this.task.lesson.audiosPath + task.answers[i].imageSoundPath;
						// Paths are compared as full strings, so the audiosPath prefix must match
						// how the background controller built its path.
						if(bgAudioPath == soundPath) { SetMusicCircleTimer(imageTrf); }
						
					}
					else if(task.answers[i].isDefaultAudio) { //Default
						string soundPath = BackgrdMusicController.DEFAULT_MUSIC_PATH;
						if(bgAudioPath == soundPath) { SetMusicCircleTimer(imageTrf); }
					}
				}
			} //--end for
		}

		private void SetMusicCircleTimer(Transform imageTrf) {
			if(imageTrf == null) { return; }
			// Ring size follows the collider scaled by x only, e.g. a 100x100 collider at scale
			// 0.94 gives 94x94, drawn at 98% as about 92x92.
			Vector2 colSize = imageTrf.GetComponent<BoxCollider>().size * imageTrf.localScale.x; //expected correct input values
			var go = TaskUtils.CreateSpriteQuad((Resources.Load(@"Textures/stroke_128x128") as Texture2D), colSize * 0.98f);
			go.transform.SetParent(imageTrf);
			// Negative z puts the ring in front of the image.
			go.transform.localPosition=new Vector3(0, 0, -0.3f);
			musicCircleTimer = imageTrf.gameObject.AddComponent<CircleTimerScript>();
			musicCircleTimer.SetShowMode(false, false, 0.915f, 16, ColorUtils.HexToColor("#e06934"), 26);
		}

		public override void RunTask(bool isNavigationEnable = true) {
			//Notice: No badges ShopScene-tag
			isShowDonePanelOnDone = false;
			
			// Navigation is turned off for the base call because this screen adds its own back,
			// close and music buttons.
			base.RunTask(false); //values: ok, info, user-progress
			
			//Situated directly after base.RunTask()
			CyvibexController.backgrdMusicController.PlayBackgrdMusic();
			UpdateNaviAreaSize();
		}

		protected override void RunAnimOnStart() {
			base.RunAnimOnStart();
			
			//When there is access to spine animations then set default spine animations if they exist
			for(int i = 0; skeletonAnimCtrls != null && i < skeletonAnimCtrls.Length; i++) {
				var skelAnim = skeletonAnimCtrls[i].GetComponent<SkeletAnimControl>();
				// Only the first animation name is played; an empty list from GetAllAnims would
				// throw here.
				string firstAnim = skelAnim.GetAllAnims()[0];
				if(!string.IsNullOrEmpty(firstAnim)) {
					skelAnim.PlayAnim(0, firstAnim);
				}
			}
		}

		protected override void UpdateThis() {
			
			base.UpdateThis();
			
			UpdatePlayProgress();
		}

		private void UpdatePlayProgress() {
			// Progress is updated only while background audio plays, so the ring stays where it
			// was when playback stops.
			if(musicCircleTimer != null && CyvibexController.backgroundAudio.audioSource != null && CyvibexController.backgroundAudio.IsPlaying()) {
				// On the first playing frame the progress is reset with -1; real progress is
				// passed on from the next frame onward.
				if(isInitProgress == false) { isInitProgress = true; musicCircleTimer.UpdateProgress(-1, false); }
				else {
					musicCircleTimer.UpdateProgress(CyvibexController.backgroundAudio.playProgress, false);
				}
			}
		}

		private void AddNaviButtons() {

			//Extended media player, which is defined in App-Config, can be as box below, instead of local left, top and right-button
			if(CyvibexController.backgrdMusicController.mediaPlayer != null) {
				CyvibexController.backgrdMusicController.mediaPlayer.SetMode(global::Handlers.MediaPlayer.ViewMode.Full);
				CyvibexController.ButtonTypes theType = CyvibexController.backgrdMusicController.PlayingListMode == BackgrdMusicController.PlayMode.All ?
						CyvibexController.ButtonTypes.Loop : CyvibexController.ButtonTypes.LoopOne;
				CyvibexController.backgrdMusicController.mediaPlayer.LoopButtonType = theType;
				CyvibexController.backgrdMusicController.mediaPlayer.transform.localPosition =
					new Vector3(0, -CyvibexController.ScreenHeight / 2, CyvibexController.dialogPosZ);
				
				Vector2 sizeB = new Vector2(40, 40);
				// The buttons sit one unit in front of the border frame when a frame sprite
				// exists, otherwise at a fixed -60.
				float zPos = CyvibexController.flavorFrameSpr != null ? CyvibexController.borderFramePosZ - 1 : -60f;

				//Navigation-button at the top-left
				ButtonS_UI.CreateButtonS(transform, new Vector3(-(CyvibexController.ScreenWidth - sizeB.x) / 2 + CyvibexController.padding,
						(CyvibexController.ScreenHeight - sizeB.y) / 2 - CyvibexController.padding, zPos), CyvibexController.ButtonTypes.Backward,
						sizeB, CyvibexController.ButtonColors.Yellow, "", AppConfig.flavor == AppConfig.Flavor.ElriRa ? 20 : 0 ).
					SubscribeOnButtonClick((string name) => {
							//Navigation Back in ShopScene
							//Addition because of TasksStack Lesson features...
							if(task.belongsToGroupId > -1 && task.belongsToGroupId != task.taskId) {
								//Go back to the previous task in Tasks-Stack
								int prevGotoTaskIdx = CyvibexController._LessonScene.lesson.GetTaskIdxByTaskId(CyvibexController._LessonScene.TasksStackPop);
								CyvibexController._LessonNavigation.GoToTask(prevGotoTaskIdx, true, false,
										CyvibexController.TransitionMode.ForceOverlay, false);
							}
							else {
								CyvibexController._LessonNavigation.GoHome();
							}
						});
				
				//Shop-button for millions of ShopScenes (as close-button for shop)
				ButtonS_UI.CreateButtonS(transform, new Vector3((CyvibexController.ScreenWidth - sizeB.x) / 2 - CyvibexController.padding, 
						(CyvibexController.ScreenHeight - sizeB.y) / 2 - CyvibexController.padding, zPos), CyvibexController.ButtonTypes.Close,
						sizeB, CyvibexController.ButtonColors.Yellow, "", AppConfig.flavor == AppConfig.Flavor.ElriRa ? 20 : 0).
					SubscribeOnButtonClick((int n) => {
							//navi
							CyvibexController._LessonNavigation.GoHome();
						});
			}
			else {
				//Notice: Vector-coordinates from left-top corner to the right-bottom corner (0, 0) is in the middle of the screen
				//Button size for x, y
				Vector2 sizeB = new Vector2(CyvibexController.padding * 5, CyvibexController.padding * 5);
				// Bottom edge plus half the button height plus 0.7 padding, so the button row sits
				// just above the screen bottom.
				Vector3 posB = new Vector3(0, -CyvibexController.ScreenHeight / 2 + sizeB.y / 2 + CyvibexController.padding * 0.7f, CyvibexController.naviBarPosZ);

				//Navigation-button at the left
				posB.x = -CyvibexController.ScreenWidth / 2 + CyvibexController.padding + sizeB.x / 2;
				ButtonS_UI.CreateButtonS(transform, posB, CyvibexController.ButtonTypes.Backward, sizeB, CyvibexController.ButtonColors.Red, "").
					SubscribeOnButtonClick((string name) => {
							//Navigation Back in ShopScene
							//Addition because of TasksStack Lesson features...
							if(task.belongsToGroupId > -1 && task.belongsToGroupId != task.taskId) {
								//Go back to the previous task in Tasks-Stack
								int prevGotoTaskIdx = CyvibexController._LessonScene.lesson.GetTaskIdxByTaskId(CyvibexController._LessonScene.TasksStackPop);
								CyvibexController._LessonNavigation.GoToTask(prevGotoTaskIdx, true, false,
										CyvibexController.TransitionMode.ForceOverlay, false);
								
							} else {
								CyvibexController._LessonNavigation.GoHome();
							}
						});
				
				//Music On-Off Switch-button
				posB.x = 0;
				MusicButtonController.CreateInstance(transform, sizeB, posB).SubscribeOnSwitchState(
						(bool isSwOn) => { CyvibexController.SwitchMusicPlayback(isSwOn); });

			}
		}

		public void UpdateNaviAreaSize() {
			Vector2 scrollerViewSize = oWorkArea.GetComponent<BoxCollider>().size;

			if(CyvibexController.backgrdMusicController.mediaPlayer != null
					&& CyvibexController.backgrdMusicController.mediaPlayer.Mode == global::Handlers.MediaPlayer.ViewMode.Full) {
				//Scroller space is required to be cut, because of Media control extension
				float yDif = oWorkArea.transform.localPosition.y - scrollerViewSize.y / 2 - 
						 (-CyvibexController.ScreenHeight / 2 + CyvibexController.backgrdMusicController.mediaPlayer.Size.y);
				scrollerViewSize += new Vector2(0, yDif);
				oWorkArea.transform.localPosition = oWorkArea.transform.localPosition - new Vector3(0, yDif / 2, 0);
			}

			// With no scroller, the work area may still be moved by the code above, but no view
			// size is applied.
			if(scroller != null) { //for ShopScene-2-subScene should be the parent scroller's View-area updated
				scroller.UpdateViewSize(scrollerViewSize);
				scroller.ShowLines(false, true, Color.white);
			}
		}

		public override void SaveResult() {
		}

		/// <summary>
		/// Always false, so the shop never counts as completed through answers.
		/// </summary>
		public override bool CheckAllCorrect(bool isLoad = false) {
			return false;
		}

		public override void LoadResult() {
		}
	}
}
