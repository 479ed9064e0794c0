/*
 * Builds a scrollable grid of media icons for a choose-answers task and manages buying and
 * tracking them, leaving playback and result storage to subclasses through the empty virtual
 * hooks. Start casts the current task, keeps an earlier result only if it is exactly a
 * TaskChooseAnswersResult, and asks for the task areas; their callback, SetAreas, lays out the
 * navigation area and then runs CreateIcons, InitScene, LoadResult and SetTask in that order.
 * CreateIcons maps each icon to an answer through imgIdxs and routes icon clicks to the virtual
 * handlers by icon index. ShowFirstHelpEffect acts on the icon at playedMediaIdx: it marks it
 * purchased, deducts the score, saves and reports the redemption.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using DG.Tweening.Core;
using Cyvibex.Controllers;
using Cyvibex.Events;
using Cyvibex.Handlers;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using Unity.VectorGraphics;
using UnityEngine;
using UnityEngine.Networking;
using Cyvibex.IO;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Cyvibex.TaskScripts
{

public class MediaBaseScene : TaskScript 
{
	protected TaskChooseAnswers task;
	protected TaskChooseAnswersResult result;
	protected float workAreaPosYtop;

	protected GameObject naviArea;
	protected ButtonS_UI closeBtn;
	protected ButtonS_UI buttonInfoScrt;
	protected ButtonS_UI playModeBtn;
	protected MusicButtonController musicBtnCtrl;
	protected Vector2 naviAreaSize;
	private protected ScrollingHelper scroller;

	protected GameObject iconsConteinerObj;
	protected float contentHeight;
	protected float iconSize;
	protected int iconsCount;
	protected bool musicBtnOnLastState;

	/// <summary>
	/// Maps icon index to answer index in task.answers; the analytics methods and CreateIcons read
	/// answer data through it.
	/// </summary>
	protected List<int>            		imgIdxs          = new List<int>();
	/// <summary>
	/// Icon index of the current media in mediaList; -1 means none, and IsTrackIdxValid guards
	/// every use.
	/// </summary>
	protected int                  		playedMediaIdx   = -1;
	protected List<MediaIcon> 	   		mediaList        = new List<MediaIcon>();
	protected string                    mediaType        = "";
	protected static bool               DEBUG            = false;
	/// <summary>
	/// Static, so the color read from the "work" area is shared by every instance of the scene.
	/// </summary>
	protected static Color workAreaFontColor;

	/// <summary>
	/// Finds the icon by Id and stores the pause time; an unknown id is ignored, and leaving out
	/// time resets it to 0.
	/// </summary>
	protected void UpdatePausedAt(string mediaId, float time = 0f)
	{
		var idx = mediaList.FindIndex(m => m.Id == mediaId);
		if (idx > -1)
		{
			mediaList[idx].pausedAt = time;
		}
	}
	
	void Start ()
	{
		task = (TaskChooseAnswers)InitCurrentTask();
		if (task == null) return;
		var tr = LessonResult.GetTaskResult(task);
		// An exact type match is required, so a result of a subclass type is dropped and result
		// stays null.
		result = (tr != null && tr.GetType() == typeof(TaskChooseAnswersResult)) ? (TaskChooseAnswersResult)tr : null;
		OnStart();
		musicBtnOnLastState = Cyvibex.Common.Settings.MusicOn;
		
		LoadTaskAreas((areasData, bkgCollider) => SetAreas(areasData, bkgCollider));
	}

	/// <summary>
	/// Only areas named "work" and "work2" are handled; "work2" gets a centred white text panel
	/// showing the task hint, pushed forward to z = -50.
	/// </summary>
	private void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider)
	{
		for (int i = 0; i < areasData.Length; i++)
		{
			if (areasData[i].name == "work")
			{
				workAreaFontColor   = areasData[i].fontColor;
			}
			else if (areasData[i].name == "work2")
			{
				var v         = oWorkArea2.transform.localPosition;
				v.z = -50;
				oWorkArea2.transform.localPosition = v;
				ISunText textSch = UTextCreate.CreateUiTextGO(oWorkArea2, "panelText");
				textSch.color        = Color.white;
				
				textSch.SetShadow(CyvibexController.defaultBlackColor, new Vector2());
				textSch.alignment   = TextAnchor.MiddleCenter;
				textSch.Pivot       = new Vector2(0.5f, 0.5f);
				textSch.TextContainerSize = new Vector2(CyvibexController.ScreenWidth - CyvibexController.padding*4, oWorkArea2.GetComponent<BoxCollider>().size.y - CyvibexController.padding*4);
				textSch.FontSize(40f, 15);
				textSch.text  = task.simpleTextHint;
				
				
			}
		}
		
		naviArea = new GameObject("naviArea");
		naviArea.transform.parent = transform;

		var bc = naviArea.AddComponent<BoxCollider>();
		bc.size = new Vector3(CyvibexController.ScreenWidth, CyvibexController.GetNaviBarHeight(), 1);

		var tp = new Vector3(0, -CyvibexController.ScreenHeight / 2 + CyvibexController.GetNaviBarHeight() + CyvibexController.padding * 0.2f, CyvibexController.naviBarPosZ);
		naviArea.transform.localPosition = tp;
		// Top edge of the work area; it must be set before CreateIcons, which positions the icon
		// rows and container collider from it.
		workAreaPosYtop = oWorkArea.transform.localPosition.y + oWorkArea.GetComponent<BoxCollider>().size.y / 2;

		var tp2 = transform.localPosition; tp2.z = -10; this.transform.localPosition =tp2;

		// Icons must exist before InitScene and LoadResult, which subclasses may use to restore
		// state on mediaList.
		CreateIcons();
		InitScene();
		LoadResult();
		StopLoadingProcess(false);
		_loaded = true;
		SetTask();
	}
	/// <summary>
	/// The button index is ignored; _loaded is cleared after navigation starts.
	/// </summary>
	protected void OnCloseBtn(int btnIdx)
	{
		GoToHome();
		_loaded = false;
	}
	protected void OnButtonInfoScrt(int btnIdx)
	{
		ShowInfo();
	}
	
	void CreateIcons()
	{
		var images                  = new List<string>();
		int firstDefaultAudioIdx    = -1;
		for (int i = 0; i < task.answers.Length; i++)
		{
			// Skips answers with no image, with an empty first caption, or not relevant for the
			// current language.
			if ((task.answers[i].imagePaths == null)
				|| (task.answers[i].imagePaths.Length == 0)) continue;
			if (string.IsNullOrEmpty(task.answers[i].imageTexts[0]))
			{
				Dbg.LogDevWarning("Answer not created!  need imageText", "imageText is empty", "MediaBaseScene");
				continue;
			}
			if (!task.IsAnswRelevantByLang(i)) continue;
			// Only the first default-audio answer is held back and moved to slot 0; later ones
			// join in order. Example: answers 0 (plain), 1 and 2 (default audio) give imgIdxs [1,
			// 0, 2].
			if (task.answers[i].isDefaultAudio && (firstDefaultAudioIdx == -1)) firstDefaultAudioIdx = i;
			else
			{
				images.Add(task.answers[i].imagePaths[0]);
				imgIdxs.Add(i);
			}
		}
		if (firstDefaultAudioIdx > -1)
		{
			images.Insert(0, task.answers[firstDefaultAudioIdx].imagePaths[0]);
			imgIdxs.Insert(0, firstDefaultAudioIdx);
		}

		if ((images == null) || (images.Count == 0))
		{
			StopLoadingProcess(false);
			Debug.LogWarning("There are no textures for icons!");
			GoToHome();
			return;
		}
		iconsCount = imgIdxs.Count;
		
		var audios = new string[iconsCount];

		for (int i = 0; i < iconsCount; i++)
		{
			// Media path priority: the video URL wins, then the lesson audio path plus the sound
			// id, then the default music path.
			var id = task.answers[imgIdxs[i]].imageSoundPath;
			if (!string.IsNullOrEmpty(id))
			{
				audios[i] = task.lesson.audiosPath + id;
			}
			else
			{
				audios[i] = BackgrdMusicController.DEFAULT_MUSIC_PATH; 
			}

			var idv = task.answers[imgIdxs[i]].imageVideoUrl;
			if (!string.IsNullOrEmpty(idv)) audios[i] = idv;
		}

		if ((audios.Length == 0) || string.IsNullOrEmpty(audios[0])) // path from TEventObjectAudio
		{
			if (task.taskObjects != null)
			{
				int lastIdx = 0;
				for (int i = 0; i < audios.Length; i++)
				{
					// Task objects are indexed by answer index; an answer beyond the array reuses
					// the audio object at lastIdx, which starts at 0.
					if (imgIdxs[i] < task.taskObjects.Length)
					{
						if (task.taskObjects[imgIdxs[i]]?.type == "audio")
						{
							var tEOA  = (TEventObjectAudio) task.taskObjects[imgIdxs[i]];
							audios[i] = tEOA.audioPath;
							lastIdx   = imgIdxs[i];
						}
					}
					else
					{
						var tEOA  = (TEventObjectAudio) task.taskObjects[lastIdx];
						audios[i] = tEOA.audioPath;
					}
				}
			}
		}
		
		if (audios.Length == 0)
		{
			StopLoadingProcess(false);
			Debug.LogWarning("There are no audio files for the music scene!");
			GoToHome();
			return;
		}
		
		var iconsColumnCount = MediaIcon.IconsColumnCount;
		// The column count from MediaIcon is replaced: 3 columns when the width/height ratio
		// exceeds 0.6, otherwise 2.
		iconsColumnCount = (CyvibexController.ScreenWidth / CyvibexController.ScreenHeight > 0.6f) ? 3 : 2;
		var startIconPos = new Vector2(CyvibexController.padding*5, CyvibexController.padding*3);
		{
			// Icon width splits what remains after cols + 1 equal gaps. Example: width 1080, gap
			// 50, 3 columns gives (1080 - 200) / 3 ≈ 293.3.
			iconSize = (CyvibexController.ScreenWidth - startIconPos.x * (iconsColumnCount + 1)) / iconsColumnCount;
			// A row takes 1.5 icon heights; if one row would fill the work area, the icon is
			// shrunk to fit and the gaps are recomputed to spread the columns evenly.
			if (iconSize* 1.5f >= oWorkArea.GetComponent<BoxCollider>().size.y)
			{
				iconSize              = oWorkArea.GetComponent<BoxCollider>().size.y/1.5f;
				startIconPos.x = (CyvibexController.ScreenWidth - iconSize * iconsColumnCount)/(iconsColumnCount+1);
			}
			// Rounds up: 7 icons in 3 columns make 2 + 1 = 3 rows.
			var iconRows = iconsCount / iconsColumnCount + ((iconsCount % iconsColumnCount == 0) ? 0 : 1);
			contentHeight = iconSize * 1.5f * iconRows + iconSize * 0.15f;
		}
		iconsConteinerObj = new GameObject("IconsConteinerObj");
		iconsConteinerObj.transform.parent = oWorkArea.transform;
		iconsConteinerObj.transform.localPosition = Vector3.zero;
		{
			var v          = iconsConteinerObj.transform.localPosition;
			v.z = -1;
			iconsConteinerObj.transform.localPosition = v;
			var iconsConteinerCollider = iconsConteinerObj.AddComponent<BoxCollider2D>();
			iconsConteinerCollider.size = new Vector2(CyvibexController.ScreenWidth,  contentHeight);
			// The offset puts the collider's top edge at workAreaPosYtop so it extends down over
			// the content height.
			iconsConteinerCollider.offset = new Vector2(0, -iconsConteinerCollider.size.y/2 + workAreaPosYtop);
		}
		
		for (int i = 0; i < iconsCount; i++)
		{
			var icon = MediaIcon.CreateIcon(task.answers[imgIdxs[i]].id.ToString(), task.answers[imgIdxs[i]].imagePaths[0]);
			icon.transform.parent = iconsConteinerObj.transform;
			icon.name = $"icon_{i}";
			icon.GetComponent<Canvas>().overrideSorting = true;
			icon.iconIdx = i;
			
			// Scales the prefab so its preferred width becomes iconSize.
			var scale = iconSize/icon.prefSize.x;
			var ls    = icon.transform.localScale;
			ls *= scale;
			icon.transform.localScale = ls;
			
			var iconColumn    = i % iconsColumnCount;
			var iconRow       = i / iconsColumnCount;
			// Centre x relative to screen centre. Example: column 1 with gap 50 and size 293.3
			// gives 50 + 343.3 + 146.7 - 540 = 0, so the middle column is centred.
			float px = startIconPos.x + iconColumn * (iconSize + startIconPos.x) + iconSize * 0.5f - CyvibexController.ScreenWidth / 2;
			float py          =  workAreaPosYtop - iconSize * 0.5f - (startIconPos.y + iconRow * iconSize * 1.5f) - CyvibexController.padding * 7;
			Vector3 localPos        = new Vector3(px, py, -CyvibexController.padding*0.1f);
			icon.transform.localPosition  = localPos;
			icon.SetTexts(task.answers[imgIdxs[i]].imageTexts[0], task.answers[imgIdxs[i]].text);

			icon.mediaPath = audios[i];
			// Button ids equal the icon index, which matches the icon's position in mediaList, so
			// handlers can index mediaList directly.
			icon.iconButton.Id = i;
			icon.iconButton.SubscribeOnButtonClick(OnIconBtnsClick);
			icon.shareBtn.Id   = i;
			icon.shareBtn.SubscribeOnButtonClick(  (int idx) =>
			{
				var texture = icon.GetTextureForShare();
				SharingDialog.CreateAndShow(texture);
				SharingDialog.instance.ShareFilePath = mediaList[idx].mediaPath;
				SharingDialog.titleTextForSend       = mediaList[idx].TitleText;
			});
			
			icon.SubscribeOnReplayClick(OnClickReplayButton);
			icon.SubscribeOnRewindDownClick(OnClickRewindDownButton);
			icon.SubscribeOnRewindUpClick(OnClickRewindUpButton);
			if (Cyvibex.Common.Settings.IsDiscountAvailable)
			{
				icon.DiscountLable();
			}
			icon.SetScore(task.points);
			// Free tasks have every icon marked purchased at once.
			if (task.points == 0)
			{
				icon.isPurchased = true;
				icon.Paid();
			}
			icon.UpdatePlaysCounter();

			mediaList.Add(icon);
		}
		InitScrollController();
	}

	public override void RunTask(bool isRunPlayVoiceover = true)
	{
		// Always hides the hint and passes false to the base, whatever value the caller gave.
		forceHintHide = true;
		base.RunTask(false);
	}	

	protected void InitScrollController()
	{
		var cs = oWorkArea.GetComponent<BoxCollider>().size;
		Vector2 bcs = cs;
		scroller = iconsConteinerObj.AddComponent<ScrollingHelper>();
		// The scroll viewport uses the work area collider's width and height.
		scroller.SetScrollController(CyvibexController.DirectionMode.Vertical, bcs, true, contentPadding : CyvibexController.padding * 15);
	}
	void Update ()
	{
		// Nothing updates until the base task update reports it is ready.
		if (!InitBaseTaskUpdate(false)) return;
		if (scroller != null)
		{
			scroller.UpdateScrolling();
		}
		OnSceneUpdate();
	}

	public override void OnExitTask()
	{
       GoToHome();		
	}
	
	protected void SetIconPlayState()
	{
		if (IsTrackIdxValid(playedMediaIdx))
		{
			mediaList[playedMediaIdx].Status = MediaIcon.StatusA.Play;
			if (playModeBtn != null)
			{
				playModeBtn.EnableButtonUI(true);
			}
		}
	}
	
	/// <summary>
	/// Turns the music button back on only if music was on when the scene started.
	/// </summary>
	protected void IconPlayButtonSetEnable()
	{
		if (musicBtnOnLastState && (musicBtnCtrl != null))
		{
			musicBtnCtrl.SetState(true);
		}
	}
	
	protected bool IsTrackIdxValid(int idx)
	{
		return ((idx>-1)&&(idx < mediaList.Count));
	}
	
	/// <summary>
	/// Returns the media paths of purchased icons in grid order; the array is empty if none are
	/// purchased.
	/// </summary>
	public string[] CreatePurchasedMediaPaths()
	{
		List<string> purchasedMediaPaths = new List<string>();
		foreach (var mediaIcon in mediaList)
		{
			if (!mediaIcon.isPurchased) continue;
			
			purchasedMediaPaths.Add(mediaIcon.mediaPath);
		}
		return purchasedMediaPaths.ToArray();
	}

	protected void GoToHome()
	{
		CyvibexController._LessonNavigation.GoHome();
	}
	
	/// <summary>
	/// Pops the previous task id off the lesson's task stack and navigates to that task's index.
	/// </summary>
	protected void GoBack()
	{
		var prevTaskIdx = CyvibexController._LessonScene.lesson.GetTaskIdxByTaskId(CyvibexController._LessonScene.TasksStackPop);
		CyvibexController._LessonNavigation.GoToTask(prevTaskIdx);
	}
	
    public override void BeforeLeavingTask()
    {
        base.BeforeLeavingTask();
        OnBeforeLeavingTask();
    } 
        
	protected void ShowInfo()
	{
		string textStr = TextUtils.TryFormatHttpLink(task.simpleTextHint);
		var messagePadding = new Vector2(0, -CyvibexController.ScreenHeight / 2 - CyvibexController.padding);
		var msgTextPos     = new Vector2(0, -CyvibexController.ScreenHeight / 2 + CyvibexController.GetNaviBarHeight() + CyvibexController.padding);
		MessageBox.ShowAsPanel(textStr, messagePadding, msgTextPos);
	}
	
	protected virtual void OnStart()
	{
	}	
	
	protected virtual void InitScene()
	{
	}	
	
   protected virtual void OnClickReplayButton(int iconIdx)
   {
   }
   
   protected virtual void OnClickRewindDownButton(int iconIdx)
   {
   }
   
   protected virtual void OnClickRewindUpButton(int iconIdx)
   {
   }

   protected virtual void OnBeforeLeavingTask()
   {
   }
   
   protected virtual void OnIconBtnsClick(int btnIdx)
   {
   }
   
   protected virtual void OnSceneUpdate()
   {
   }
   
   protected virtual void OnMediaAlreadyBeenPaid()
   {
   }

   /// <summary>
   /// Requires a valid playedMediaIdx. Sharing is enabled only when the media is downloaded and the
   /// task allows sharing.
   /// </summary>
   public override void ShowFirstHelpEffect(float delay = 0)
   {
	   if (!IsTrackIdxValid(playedMediaIdx)) return;
	   
	   mediaList[playedMediaIdx].isPurchased = true;
	   mediaList[playedMediaIdx].Paid();
	   MediaIcon.RefreshLastPlayTime(Storage.GetFileName(mediaList[playedMediaIdx].mediaPath));
	   if (mediaList[playedMediaIdx].IsDownloaded && task.allowSharingAndSaving)
		   mediaList[playedMediaIdx].CanBeShared();
	   OnMediaAlreadyBeenPaid();
	   
	   var score = task.points;
	   
	   // The score is changed in place by the discount, so the flying label, the deductions and
	   // the analytics all use the discounted cost.
	   Cyvibex.Common.Settings.ApplyAdditionalScoreDiscount(ref score);
	   
	   // The "-score" label appears only for a positive cost, but both deductions below run for
	   // any value.
	   if (score > 0)
	   {
		   ScoreFly.Show(transform.parent, "-"+score,
			   mediaList[playedMediaIdx].iconButton.transform.position, -1, Color.cyan);
	   }
	   DiamondScorePanel.Instance.AddAdditionalScore(-score);
	   AddTaskAdditionalScore(-score);

	   SaveResult();
	   SendAnalytics("redeem", score);
	}

   /// <summary>
   /// Reads the answer through imgIdxs[playedMediaIdx], so playedMediaIdx must be a valid icon
   /// index.
   /// </summary>
   protected void SendAnalytics(string action, int cost)
   {
	   const string eventName = "reward";
	   var eventParameters = new Dictionary<string, object>
	   {
		   { "type", mediaType},
		   { "action", action},
		   { "cost", cost},
		   { "item", task.answers[imgIdxs[playedMediaIdx]].id.ToString()},
		   { "score", Scores.TotalAdditionalScores},
		   { "taskID", task.taskId}
		   
	   };
	   Main.SendEvent(eventName, eventParameters);
   }

	protected void SendPlaybackAnalytics()
	{
		// Titles longer than 11 characters are cut and get an ellipsis: "Moonlight Sonata" becomes
		// "Moonlight S…".
		string name = task.answers[imgIdxs[playedMediaIdx]].imageTexts[0];
		if(name == null) name = string.Empty;
		else name = name.Length > 11 ? name.Substring( 0, 11 ) + "…" : name;
		
		const string eventName = "playback";
		var eventParameters = new Dictionary<string, object>
		{
			{ "type", mediaType},
			{ "item", task.answers[imgIdxs[playedMediaIdx]].id.ToString()},
			{ "name", name},
			{ "taskID", task.taskId}
		};
		Main.SendEvent(eventName, eventParameters);
	}
   protected void UpdateScrollPosition(MediaIcon icon)
   {
	   // Animates the scroller over 0.5 seconds to the negated local y of the icon.
	   var to   = new Vector2(0, -icon.transform.localPosition.y);
	   scroller.AnimToPos(to, 0.5f);
   }
   
	/// <summary>
	/// Saving goes through the SaveSceneResult hook, which does nothing unless a subclass overrides
	/// it.
	/// </summary>
	public override void SaveResult() 
	{
		SaveSceneResult();
	}	
   
	protected virtual void SaveSceneResult()
	{
	}

	protected virtual void LoadResult()
	{
	}

}

}
