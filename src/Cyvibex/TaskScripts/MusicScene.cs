/*
 * Runs a scene that lists music tracks or audio-story episodes and plays them through the shared
 * background music controller and background audio source, rather than through an audio source of
 * its own. Icon clicks, replay and rewind buttons, and controller callbacks all work on one
 * current index, playedMediaIdx, plus the isPause and isSetStop flags. Each frame, OnSceneUpdate
 * pauses unpurchased tracks after 21 seconds and drives the progress bars. SaveSceneResult stores
 * purchased track ids with their paused positions, and LoadResult reads them back.
 * OnBeforeLeavingTask hands the chosen track to the background player, or restores the earlier
 * global state for stories.
 */
using UnityEngine;
using System;
using Cyvibex.Models.Results;
using Cyvibex.Utils;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.Controllers;
using Cyvibex.Models.Tasks;
using Cyvibex.Common;
using MediaPlayer = Handlers.MediaPlayer;


namespace Cyvibex.TaskScripts
{
	/// <summary>
	/// Scene for music and audio stories. The global controller owns playback, and this class keeps
	/// the icon states, playlist and saved positions in step with it.
	/// </summary>
	public class MusicScene : MediaBaseScene
	{
		/// <summary>
		/// When false, PlayNewMusic on a non-WebGL build returns before starting playback if the
		/// audio file is not found in Storage.
		/// </summary>
		[HideInInspector]
		public bool mayDoStreamingPlayback = true; // external var, to prevent playback *SPLA* audioclips
		[HideInInspector]
		public bool forceStreamingPlayback = false; // external var, use oggs+streaming 

		/// <summary>
		/// Holds -1 until PlayNewMusic sets it from the track's pausedAt or the live source time.
		/// On leaving, it is written to Settings.BackgroundAudioTime only if it is positive and
		/// nothing is playing.
		/// </summary>
		private float musicTime = -1f;
		/// <summary>
		/// Set in OnStart from the task view. Story mode skips the playlist, the play-mode and
		/// music buttons and the end-of-play restart, and it restores the saved album key on
		/// leaving.
		/// </summary>
		private bool isStory = false;
		[HideInInspector]
		public bool isMigration = false;

		/// <summary>
		/// These must be read in OnStart, because PlayNewMusic overwrites curAlbumKey and
		/// playlistIdx with this task's values. They are written back only for stories.
		/// </summary>
		int prevAlbumKey = 0;   // in the case of 3,4 way story scene, save global values to restore when scene will close
		int prevPlaylistIdx = 0;

		/// <summary>
		/// Set by StopAudio or by the controller's SetStop callback. While true, UpdatePlayProgress
		/// will not restart a source that has stopped.
		/// </summary>
		private bool isSetStop = false;
		/// <summary>
		/// This scene's own pause flag. OnIconBtnsClick uses it to choose between resuming the same
		/// track and starting a new one.
		/// </summary>
		private bool isPause = false;
		/// <summary>
		/// Lets SetPlayList save the purchased-paths playlist once per scene unless it is called
		/// with forceSet.
		/// </summary>
		private bool isPlayListSet = false;

		/// <summary>
		/// Handle returned by PlayStreamAudio. _StopAudio asks the controller to stop the stream
		/// only when it is set, and RewindAudio works only when it is set.
		/// </summary>
		private Coroutine PlayStreamAudioCo;
		/// <summary>
		/// Set by the OnLoadMedia callback. SaveSceneResult reads the live source time only when a
		/// clip has loaded.
		/// </summary>
		private bool clipIsLoaded = false;
		/// <summary>
		/// When non-null, UpdatePlayProgress puts it back into the source before restarting
		/// playback and then clears it.
		/// </summary>
		private AudioClip clip = null;
		/// <summary>
		/// Makes sure analytics are sent once per pass over ListenedThreshold. A progress value
		/// from 10 up to, but not including, 20 re-arms it.
		/// </summary>
		private bool isAnalyticSend = false;


		/// <summary>
		/// Runs before playback changes anything, so the global album key and playlist index saved
		/// here are the values from before this scene.
		/// </summary>
		protected override void OnStart()
		{
			isStory = task.view == TaskChooseAnswers.View.AudioStory;
			CyvibexController.backgrdMusicController.IsAudioStory = isStory;
			mediaType = isStory ? "story" : "music";
			prevAlbumKey = CyvibexController.backgrdMusicController.curAlbumKey;
			prevPlaylistIdx = CyvibexController.backgrdMusicController.playlistIdx;
		}


		/// <summary>
		/// Builds one of two layouts. If the controller has a media player, it shows that player in
		/// full mode at the bottom with back and close buttons in the top corners; otherwise it
		/// builds a row of navigation buttons. Then it records the background audio time and hooks
		/// end-of-track handling for music.
		/// </summary>
		protected override void InitScene()
		{
			// With 5 columns, grid splits the span from x to -x into four equal steps. Example:
			// ScreenWidth 800 and padding 10 give btnSize 50, x = -365 and grid 182.5, so the
			// slots are at -365, -182.5, 0, 182.5 and 365.
			int columnNumber = 5;

			Vector2 btnSize = new Vector2(CyvibexController.padding * 5, CyvibexController.padding * 5);
			float x = -CyvibexController.ScreenWidth / 2 + CyvibexController.padding + btnSize.x / 2;
			float grid = Mathf.Abs(x * 2) / (columnNumber - 1);
			Vector3 pos = new Vector3(0f, -CyvibexController.GetNaviBarHeight() / 2 - CyvibexController.padding/6, -1f);
			pos.x = x;

			if (CyvibexController.backgrdMusicController.mediaPlayer != null)
			{
				CyvibexController.backgrdMusicController.mediaPlayer.SetMode(MediaPlayer.ViewMode.Full);
				// This loop button shows LoopOne only for PlayMode.One and Loop otherwise, so
				// Shuffle also shows as Loop here, unlike the navigation-bar branch.
				var btnType = CyvibexController.backgrdMusicController.PlayingListMode == BackgrdMusicController.PlayMode.One ? CyvibexController.ButtonTypes.LoopOne : CyvibexController.ButtonTypes.Loop;
				CyvibexController.backgrdMusicController.mediaPlayer.LoopButtonType = btnType;
				CyvibexController.backgrdMusicController.mediaPlayer.transform.localPosition = new Vector3(0f, -CyvibexController.ScreenHeight / 2, CyvibexController.dialogPosZ);

				// Puts the corner buttons one unit in front of the border frame when a flavor
				// frame sprite exists, and at -60 when it does not.
				float z = CyvibexController.flavorFrameSpr != null ? CyvibexController.borderFramePosZ - 1f : -60f;
				Vector2 pixBtnSize = new Vector2(40, 40);
				closeBtn = ButtonS_UI.CreateButtonS(transform, new Vector3(-(CyvibexController.ScreenWidth - pixBtnSize.x) / 2 + CyvibexController.padding, (CyvibexController.ScreenHeight - pixBtnSize.y) / 2 - CyvibexController.padding, z), CyvibexController.ButtonTypes.Backward, pixBtnSize, CyvibexController.ButtonColors.Yellow, "", AppConfig.flavor == AppConfig.Flavor.ElriRa ? 20 : 0);
				closeBtn.SubscribeOnButtonClick(name => GoBack());
				// The second button replaces the reference held in closeBtn, so the field ends up
				// holding the top-right close button.
				closeBtn = ButtonS_UI.CreateButtonS(transform, new Vector3((CyvibexController.ScreenWidth - pixBtnSize.x) / 2 - CyvibexController.padding, (CyvibexController.ScreenHeight - pixBtnSize.y) / 2 - CyvibexController.padding, z), CyvibexController.ButtonTypes.Close, pixBtnSize, CyvibexController.ButtonColors.Yellow, "", AppConfig.flavor == AppConfig.Flavor.ElriRa ? 20 : 0);
				closeBtn.SubscribeOnButtonClick(OnCloseBtn);
				// When the player's Next or Prev changes the track, the new path goes through
				// PlayAndSelectIconByPath, so playedMediaIdx and the icon states follow the
				// controller.
				CyvibexController.backgrdMusicController.SubscribeOnMediaPlayerButtons(button =>
				{
					if (button == CyvibexController.ButtonTypes.Next || button == CyvibexController.ButtonTypes.Prev)
					{
						PlayAndSelectIconByPath(CyvibexController.backgrdMusicController.GetPlaylistCurAudioPath());
					}
				});
			}
			else
			{
				// Slot order: back, home, play mode (music only), music on/off (music only), info.
				// For a story, info moves three grid steps from home, so it still lands in the
				// rightmost slot.
				ButtonS_UI.CreateButtonS(naviArea.transform, pos, CyvibexController.ButtonTypes.Backward, btnSize, CyvibexController.ButtonColors.Red)
						  .SubscribeOnButtonClick(name => GoBack());
				pos.x += grid;
				closeBtn = ButtonS_UI.CreateButtonS(naviArea.transform, pos, CyvibexController.ButtonTypes.Home, btnSize, CyvibexController.ButtonColors.Red);
				closeBtn.SubscribeOnButtonClick(OnCloseBtn);
				if (columnNumber == 5 && !isStory)
				{
					pos.x += grid;
					var playModeBtnType = CyvibexController.backgrdMusicController.PlayingListMode == BackgrdMusicController.PlayMode.One ? CyvibexController.ButtonTypes.LoopOne :
										  CyvibexController.backgrdMusicController.PlayingListMode == BackgrdMusicController.PlayMode.All ? CyvibexController.ButtonTypes.Loop : CyvibexController.ButtonTypes.Shuffle;
					playModeBtn = ButtonS_UI.CreateButtonS(naviArea.transform, pos, playModeBtnType, btnSize, CyvibexController.ButtonColors.Red);
					playModeBtn.SubscribeOnButtonClick(OnSwitchPlayModeButton);
					// The mode button stays disabled until PlayNewMusic plays a purchased track or
					// PauseAudio runs.
					playModeBtn.EnableButtonUI(false);
					playModeBtn.IconSprite.transform.localScale = Vector3.one;
					playModeBtn.IconSprite.transform.localPosition = new Vector3(0f, 0f, -1f);
				}
				if (!isStory)
				{
					pos.x += grid;
					musicBtnCtrl = MusicButtonController.CreateInstance(naviArea.transform, btnSize, pos, true);
					musicBtnCtrl.SubscribeOnSwitchState(OnSwitchMusicButton);
				}
				pos.x += isStory ? (columnNumber == 4 ? grid * 2 : grid * 3) : grid;
				buttonInfoScrt = ButtonS_UI.CreateButtonS(naviArea.transform, pos, CyvibexController.ButtonTypes.Info, btnSize, CyvibexController.ButtonColors.Red);
				buttonInfoScrt.SubscribeOnButtonClick(OnButtonInfoScrt);
			}

			if (CyvibexController.backgroundAudio.audioSource != null)
			{
				// Saves where the background track was before this scene changes playback.
				Settings.BackgroundAudioTime = CyvibexController.backgroundAudio.audioSource.time;
			}

			if (!isStory)
			{
				// When a track ends, the controller reports the next path. The scene selects and
				// plays it if it is a purchased entry here.
				CyvibexController.backgroundAudio.SubscribeOnEndPlay(audioPath => PlayAndSelectIconByPath(audioPath));
				if (Cyvibex.Common.Features.HasFlag("enableBgMusicCheckBox"))
				{
					CreateBgMusicCheckBox(true);
				}
			}

			// Must run after the media player mode is set, because the resize depends on it.
			UpdateNaviAreaSize();
		}

		/// <summary>
		/// When the full media player is shown, stretches the work area down so its bottom meets
		/// the top of the player while its top stays fixed. Example: y 0, height 500 (bottom at
		/// -250), ScreenHeight 1000 and player height 200 (top at -300) give offset 50, a new
		/// height of 550 and a centre at -25, so the bottom is at -300 and the top stays at 250.
		/// </summary>
		public void UpdateNaviAreaSize()
		{
			Vector2 oldAreaSize = oWorkArea.GetComponent<BoxCollider>().size;
			if (CyvibexController.backgrdMusicController.mediaPlayer != null && CyvibexController.backgrdMusicController.mediaPlayer.Mode == MediaPlayer.ViewMode.Full)
			{
				float offset = oWorkArea.transform.localPosition.y - oldAreaSize.y / 2 - (-(CyvibexController.ScreenHeight / 2) + CyvibexController.backgrdMusicController.mediaPlayer.Size.y);
				oldAreaSize += new Vector2(0f, offset);
				oWorkArea.transform.localPosition -= new Vector3(0f, offset / 2, 0f);
			}
			if (scroller != null)
			{
				scroller.UpdateViewSize(oldAreaSize);
				scroller.ShowLines(false, true, workAreaFontColor);
			}
		}


		/// <summary>
		/// Clears both controller subscriptions first so the controller no longer calls back into
		/// this scene. If there is no audio source at all, it returns before any restore.
		/// </summary>
		protected override void OnBeforeLeavingTask()
		{
			if (DEBUG) Dbg.Log("BeforeLeavingTask()  audioSource =  " + CyvibexController.backgroundAudio.audioSource, Color.magenta);
			if (CyvibexController.backgroundAudio.audioSource == null) return;
			CyvibexController.backgroundAudio.SubscribeOnEndPlay(null);
			CyvibexController.backgrdMusicController.SubscribeOnPlayStreamEvents(null, null, null, null, null, null, null, null);

			// A story restores the music setting, stops playback if the controller asks for that,
			// and puts back the global album and playlist index saved in OnStart.
			if (isStory)
			{
				Settings.MusicOn = musicBtnOnLastState;
				if (CyvibexController.backgrdMusicController.stopAudioStoryOnLeave)
				{
					_StopAudio();
				}
				CyvibexController.backgrdMusicController.curAlbumKey = prevAlbumKey;
				CyvibexController.backgrdMusicController.playlistIdx = prevPlaylistIdx;
			}
			else
			{
				bool forseStopAudio = false;
				// A purchased track becomes the background music and keeps its playlist. A track
				// played here but not purchased reverts the background path to the previous one
				// and is stopped.
				if (playedMediaIdx>-1 && IsTrackIdxValid(playedMediaIdx) && mediaList[playedMediaIdx].isPurchased)
				{
					string path = mediaList[playedMediaIdx].mediaPath;
					CyvibexController.backgrdMusicController.SetBackgroundMusicForPlay(path, true, true);
					SetPlayList(false);
				}
				else if(playedMediaIdx > -1)
				{
					forseStopAudio = true;
					CyvibexController.backgrdMusicController.backgrdAudioPath = CyvibexController.backgrdMusicController.backgrdAudioPathPrev;
				}
				// If nothing is playing, the stored background time becomes the last position from
				// PlayNewMusic, and playback is stopped.
				if (!CyvibexController.backgroundAudio.audioSource.isPlaying)
				{
					if (musicTime > 0f)
					{
						Settings.BackgroundAudioTime = musicTime;
					}
					forseStopAudio = true;
				}
				else if (playedMediaIdx > -1 && !mediaList[playedMediaIdx].isPurchased)
				{
					Settings.MusicOn = musicBtnOnLastState;
				}
				if (forseStopAudio)
				{
					_StopAudio();
				}
			}

			// The story flag is cleared only when the controller is set to stop stories on
			// leaving, so a story left playing keeps its mode.
			if(CyvibexController.backgrdMusicController.stopAudioStoryOnLeave)
				CyvibexController.backgrdMusicController.IsAudioStory = false;
		}

		/// <summary>
		/// Icon index and mediaList index are the same. The same purchased track resumes while
		/// paused, the same track pauses while playing, and the same track resumes while the source
		/// reports pausing. Any other track with a path stops the current one and starts.
		/// </summary>
		protected override void OnIconBtnsClick(int btnIdx)
		{
			int iconIdx = btnIdx; // playedMediaIdx here is in sync with  btnIdx!!
			MediaIcon icon = mediaList[iconIdx];
			// Null entries are ignored.
			if (icon == null) return;
			if (isPause)
			{
				if (playedMediaIdx == btnIdx && mediaList[btnIdx].isPurchased)
				{
					UnPauseAudio();
				}
				else if (!string.IsNullOrEmpty(mediaList[btnIdx].mediaPath))
				{
					_StopAudio();
					playedMediaIdx = btnIdx;
					PlayNewMusic(mediaList[btnIdx].mediaPath, icon);
				}
			}
			else
			{
				if (playedMediaIdx == iconIdx && CyvibexController.backgroundAudio.audioSource != null && CyvibexController.backgroundAudio.audioSource.isPlaying)
				{
					PauseAudio();
				}
				else if (CyvibexController.backgroundAudio.audioSource != null && CyvibexController.backgroundAudio.audioSource.isPausing && playedMediaIdx == iconIdx)
				{
					UnPauseAudio();
				}
				else if (!string.IsNullOrEmpty(mediaList[iconIdx].mediaPath))
				{
					_StopAudio();
					if (CyvibexController.backgroundAudio.audioSource != null)
					{
						if (CyvibexController.isWebGl)
							CyvibexController.backgroundAudio.PauseAudio();
						else
							CyvibexController.backgroundAudio.audioSource.Pause();
					}
					playedMediaIdx = iconIdx;
					PlayNewMusic(mediaList[iconIdx].mediaPath, icon);
				}
			}
		}

		/// <summary>
		/// Runs each frame.
		/// </summary>
		protected override void OnSceneUpdate()
		{
			if (CyvibexController.backgroundAudio.audioSource != null && CyvibexController.backgroundAudio.audioSource.isPlaying)
			{
				float time = CyvibexController.backgroundAudio.audioSource.time;
				// A track that is not purchased is paused once playback passes 21 seconds.
				if (time > 21f &&
					(IsTrackIdxValid(playedMediaIdx) && !mediaList[playedMediaIdx].isPurchased))
				{
					PauseAudio();
				}
				// Acts in the last 0.1 s before FixedDur, for example in [179.9, 180) when
				// FixedDur is 180. It resets the bar and, unless the source loops, marks the icon
				// as stopped.
				if (time >= CyvibexController.backgroundAudio.FixedDur - 0.1f && time < CyvibexController.backgroundAudio.FixedDur)
				{
					ResetPlayProgress();
					if (!CyvibexController.backgroundAudio.audioSource.loop && IsTrackIdxValid(playedMediaIdx))
					{
						mediaList[playedMediaIdx].Status = MediaIcon.StatusA.Stop;
					}
				}
			}
			// Runs even when nothing is playing, because UpdatePlayProgress also restarts a
			// stopped non-looping source.
			UpdatePlayProgress();
		}

		/// <summary>
		/// After a purchase, keeps the downloaded bytes as a file, marks the music open, resumes if
		/// paused and forces a playlist rebuild so the new track is included.
		/// </summary>
		protected override void OnMediaAlreadyBeenPaid()
		{
			CyvibexController.backgrdMusicController.StoreWWWBytesIntoFile();
			CyvibexController.backgrdMusicController.SetMusicOpen();
			if (isPause) UnPauseAudio();
			if (!isStory)
			{
				SetPlayList(true);
			}
			Main.userListeningMusic = true;
		}

		/// <summary>
		/// Sets the position to 0 so the next start begins at the top. If the track was playing, it
		/// restarts through PlayNewMusic; otherwise it stops fully with the UI reset.
		/// </summary>
		protected override void OnClickReplayButton(int iconIdx)
		{
			playedMediaIdx = iconIdx;
			if (CyvibexController.backgroundAudio.audioSource != null && CyvibexController.backgroundAudio.audioSource.IsValid)
			{
				bool isPlaying = CyvibexController.backgroundAudio.audioSource.isPlaying;
				mediaList[playedMediaIdx].pausedAt = 0f;
				if (isPlaying)
				{
					_StopAudio();
					PlayNewMusic(mediaList[playedMediaIdx].mediaPath, mediaList[playedMediaIdx], false, true);
				}
				else
				{
					StopAudio();
				}
			}
		}

		protected override void OnClickRewindDownButton(int iconIdx)
		{
			playedMediaIdx = iconIdx;
			// Moves five seconds back; only acts under RewindAudio's conditions.
			RewindAudio(-5f);
		}

		protected override void OnClickRewindUpButton(int iconIdx)
		{
			playedMediaIdx = iconIdx;
			RewindAudio(+5f);
		}


		/// <summary>
		/// Cycles LoopOne to Loop to Shuffle and back to LoopOne. It leaves LoopOne only when the
		/// rebuilt playlist has more than one entry, and Loop falls back to LoopOne when it does
		/// not. The source loops only in One mode, so in the other modes a finished track lets the
		/// controller move on.
		/// </summary>
		private void OnSwitchPlayModeButton(int idx)
		{
			if (playModeBtn.ButtonType == CyvibexController.ButtonTypes.LoopOne)
			{
				CyvibexController.backgrdMusicController.SaveToPlayList(CreatePurchasedMediaPaths());
				if (CyvibexController.backgrdMusicController.PlayListLength > 1)
				{
					playModeBtn.ButtonType = CyvibexController.ButtonTypes.Loop;
					CyvibexController.backgrdMusicController.PlayingListMode = BackgrdMusicController.PlayMode.All;
					if (CyvibexController.backgroundAudio.audioSource != null)
						CyvibexController.backgroundAudio.audioSource.loop = false;
				}
			}
			else if (playModeBtn.ButtonType == CyvibexController.ButtonTypes.Loop)
			{
				CyvibexController.backgrdMusicController.SaveToPlayList(CreatePurchasedMediaPaths());
				if (CyvibexController.backgrdMusicController.PlayListLength > 1)
				{
					playModeBtn.ButtonType = CyvibexController.ButtonTypes.Shuffle;
					CyvibexController.backgrdMusicController.PlayingListMode = BackgrdMusicController.PlayMode.Shuffle;
					if (CyvibexController.backgroundAudio.audioSource != null)
						CyvibexController.backgroundAudio.audioSource.loop = false;
					CyvibexController.backgrdMusicController.ShufflePlayList();
				}
				else
				{
					playModeBtn.ButtonType = CyvibexController.ButtonTypes.LoopOne;
					CyvibexController.backgrdMusicController.PlayingListMode = BackgrdMusicController.PlayMode.One;
					CyvibexController.backgrdMusicController.ResetPlayList();
					if (CyvibexController.backgroundAudio.audioSource != null)
						CyvibexController.backgroundAudio.audioSource.loop = true;
				}
			}
			else if (playModeBtn.ButtonType == CyvibexController.ButtonTypes.Shuffle)
			{
				playModeBtn.ButtonType = CyvibexController.ButtonTypes.LoopOne;
				CyvibexController.backgrdMusicController.PlayingListMode = BackgrdMusicController.PlayMode.One;
				CyvibexController.backgrdMusicController.ResetPlayList();
				if (CyvibexController.backgroundAudio.audioSource != null)
					CyvibexController.backgroundAudio.audioSource.loop = true;
			}
		}

		/// <summary>
		/// With a valid current track, the switch only pauses playing audio and leaves the button
		/// UI as the switch set it. With no track, only global music playback is switched.
		/// </summary>
		private void OnSwitchMusicButton(bool isSwOn)
		{
			if (IsTrackIdxValid(playedMediaIdx))
			{
				if (!isPause && CyvibexController.backgroundAudio.audioSource != null && CyvibexController.backgroundAudio.audioSource.isPlaying)
				{
					_PauseAudio();
				}
			}
			else
			{
				// No media to play for MusicOn selected => Only switch Navi Buttons  (BG-Music is saved, old state: Settings.MusicOn = musicBtnOnLastState)
				CyvibexController.SwitchMusicPlayback(isSwOn, false);
			}
		}

		/// <summary>
		/// In One mode the playlist is cleared. Otherwise the purchased paths are saved once, or
		/// again when forceSet is true.
		/// </summary>
		private void SetPlayList(bool forceSet)
		{
			if (CyvibexController.backgrdMusicController.PlayingListMode != BackgrdMusicController.PlayMode.One)
			{
				if (!isPlayListSet || forceSet)
				{
					CyvibexController.backgrdMusicController.SaveToPlayList(CreatePurchasedMediaPaths());
					isPlayListSet = true;
				}
			}
			else
			{
				CyvibexController.backgrdMusicController.ResetPlayList();
			}
		}


		/// <summary>
		/// Controller callback when playback starts. Only the played icon shows Play and the rest
		/// show Stop. For a purchased, non-stream source, playback resumes at the stored pausedAt.
		/// </summary>
		private void PlayMusic(bool isLoop = true)
		{
			for (int i = 0; i < mediaList.Count; i++)
			{
				if (i == playedMediaIdx) mediaList[playedMediaIdx].Status = MediaIcon.StatusA.Play;
				else mediaList[i].Status = MediaIcon.StatusA.Stop;
			}
			isPause = false;
			if (musicBtnCtrl != null) musicBtnCtrl.SetState(true);
			if (IsTrackIdxValid(playedMediaIdx) && CyvibexController.backgroundAudio.audioSource != null)
			{
				if (mediaList[playedMediaIdx].isPurchased && !CyvibexController.backgroundAudio.audioSource.IsStream) // is stream_AudioClip (e.g. playbacksource='WWW' (urlmode))
					CyvibexController.backgroundAudio.audioSource.time = mediaList[playedMediaIdx].pausedAt;
			}
		}

		/// <summary>
		/// Pauses and updates the UI: the music switch turns off and the play-mode button becomes
		/// enabled.
		/// </summary>
		private void PauseAudio()
		{
			_PauseAudio();
			if (musicBtnCtrl != null)
			{
				musicBtnCtrl.SetState(false);
				if (playModeBtn != null)
				{
					playModeBtn.EnableButtonUI(true);
				}
			}
		}

		/// <summary>
		/// WebGL pauses through the backgroundAudio wrapper, and other platforms pause the source
		/// directly. The current time is stored as the track's paused position.
		/// </summary>
		private void _PauseAudio()
		{
			if (CyvibexController.isWebGl)
				CyvibexController.backgroundAudio.PauseAudio();
			else if (CyvibexController.backgroundAudio.audioSource != null)
				CyvibexController.backgroundAudio.audioSource.Pause();
			if (IsTrackIdxValid(playedMediaIdx))
			{
				mediaList[playedMediaIdx].Status = MediaIcon.StatusA.Pause;
				if (CyvibexController.backgroundAudio.audioSource != null)
					UpdatePausedAt(mediaList[playedMediaIdx].Id, CyvibexController.backgroundAudio.audioSource.time);
			}
			isPause = true;
		}

		private void UnPauseAudio()
		{
			if (CyvibexController.backgroundAudio.audioSource != null)
			{
				CyvibexController.backgroundAudio.audioSource.UnPause();
			}
			isPause = false;
			if (IsTrackIdxValid(playedMediaIdx)) mediaList[playedMediaIdx].Status = MediaIcon.StatusA.Play;
			if (musicBtnCtrl != null)
			{
				musicBtnCtrl.SetState(true);
			}
		}

		/// <summary>
		/// Full stop. isSetStop keeps UpdatePlayProgress from restarting the source, and the
		/// progress bar and music switch are reset.
		/// </summary>
		private void StopAudio()
		{
			_StopAudio();
			ResetPlayProgress();
			isSetStop = true;
			isPause = false;
			if (musicBtnCtrl != null)
			{
				musicBtnCtrl.SetState(false);
			}
		}

		/// <summary>
		/// Works only when a source exists. It saves the position, stops any stream this scene
		/// started, stops the audio and clears audioSource, so later checks treat it as having no
		/// source. SetProgress(-1) clears the icon's bar.
		/// </summary>
		private void _StopAudio()
		{
			if (CyvibexController.backgroundAudio.audioSource != null)
			{
				if (IsTrackIdxValid(playedMediaIdx)) UpdatePausedAt(mediaList[playedMediaIdx].Id, CyvibexController.backgroundAudio.audioSource.time);

				if (PlayStreamAudioCo != null) CyvibexController.backgrdMusicController.StopPlayStreamAudioIe();
				CyvibexController.backgroundAudio.StopAudio();
				CyvibexController.backgroundAudio.audioSource = null;
				SetProgress(-1f);
			}
		}

		/// <summary>
		/// Works only with a stream started here, a live source and a downloaded track. The time is
		/// clamped to [0.01, duration - 0.05]: with a 120 s clip, 118 + 5 becomes 119.95 and 3 - 5
		/// becomes 0.01.
		/// </summary>
		private void RewindAudio(float sec)
		{
			if (PlayStreamAudioCo != null && CyvibexController.backgroundAudio.audioSource != null && mediaList[playedMediaIdx].IsDownloaded)
			{
				float dur = CyvibexController.backgroundAudio.audioSource.duration;
				float clipBegin = 0.01f;
				float clipEnd = dur - 0.05f;
				float tm = CyvibexController.backgroundAudio.audioSource.time = CyvibexController.backgroundAudio.audioSource.time + sec;
				tm = tm < clipBegin ? clipBegin : tm > clipEnd ? clipEnd : tm;
				CyvibexController.backgroundAudio.audioSource.time = tm;
				UpdatePlayProgress(true);
			}
		}

		/// <summary>
		/// The caller must set playedMediaIdx first; it returns on an empty path or an invalid
		/// index. An unpurchased track opens the buy dialog but still goes on to start playback,
		/// which OnSceneUpdate limits. The subscription at the end replaces the callbacks on every
		/// call.
		/// </summary>
		public void PlayNewMusic(string audioPath, MediaIcon icon, bool isSetPause = false, bool isNewClip = true)
		{
			if (string.IsNullOrEmpty(audioPath)) return;
			if (!IsTrackIdxValid(playedMediaIdx))
			{
				return;
			}
			// Remembers the previous background path so OnBeforeLeavingTask can revert to it for
			// unpurchased tracks.
			if (!string.IsNullOrEmpty(CyvibexController.backgrdMusicController.backgrdAudioPath))
				CyvibexController.backgrdMusicController.backgrdAudioPathPrev = CyvibexController.backgrdMusicController.backgrdAudioPath;
			if (!mediaList[playedMediaIdx].isPurchased && icon != null)
			{
				// not purchased yet => ask the user to buy it
				icon.priceLabel.BuyDialog("PlayMusic", "", CyvibexController.padding, () =>
				{
					OnClickOkTaskMessageBox("PlayMusic");
				});
			}
			else if (!isStory)
			{
				SetPlayList(false);
				if (playModeBtn != null)
				{
					playModeBtn.EnableButtonUI(true);
				}
			}

			CyvibexController.backgrdMusicController.curAlbumKey = task.taskId;
			CyvibexController.backgrdMusicController.playlistIdx = playedMediaIdx;

			if (!CyvibexController.isWebGl && !Storage.FileExists(audioPath) && !mayDoStreamingPlayback) return;

			// A pausedAt of -1 falls back to the current source time.
			musicTime = CyvibexController.backgrdMusicController.playTime = mediaList[playedMediaIdx].pausedAt;
			if (musicTime == -1 && CyvibexController.backgroundAudio.audioSource != null)
			{
				musicTime = CyvibexController.backgroundAudio.audioSource.time;
			}

			// A new stream starts only for a different path or when nothing is playing. If the
			// same path is already playing, only the icon state is refreshed.
			if (audioPath != CyvibexController.backgrdMusicController.backgrdAudioPath || CyvibexController.backgroundAudio.audioSource == null || !CyvibexController.backgroundAudio.audioSource.isPlaying)
			{
				PlayStreamAudioCo = CyvibexController.backgrdMusicController.PlayStreamAudio(audioPath, isSetPause, isNewClip, isStory, mediaList[playedMediaIdx].isPurchased, CyvibexController.backgrdMusicController.PlayingListMode == BackgrdMusicController.PlayMode.One);
			}
			else
			{
				SetIconPlayState();
			}

			CyvibexController.backgrdMusicController.SubscribeOnPlayStreamEvents(new Action<bool>(PlayMusic), PauseAudio, SetIconPlayState, IconPlayButtonSetEnable, SetProgress, SetPlayProgress, OnLoadMedia, SetStop);
			isPause = false;
		}

		/// <summary>
		/// Controller callback: resets the bar when isInit is true and refreshes it otherwise.
		/// </summary>
		private void SetPlayProgress(bool isInit)
		{
			if (isInit) InitPlayProgress(); else UpdatePlayProgress(true);
		}

		/// <summary>
		/// Once loaded, the entry is marked as downloaded, and it is offered for sharing only if it
		/// is purchased and the task allows sharing.
		/// </summary>
		private void OnLoadMedia(bool value)
		{
			clipIsLoaded = value;

			if (value && playedMediaIdx > -1 && mediaList[playedMediaIdx].iconButton != null)
			{
				mediaList[playedMediaIdx].isDownloded = true;
				if (mediaList[playedMediaIdx].isPurchased && task.allowSharingAndSaving)
				{
					mediaList[playedMediaIdx].CanBeShared();
				}
			}
		}

		private void SetStop(bool value)
		{
			isSetStop = value;
		}

		/// <summary>
		/// Forwards p to the MediaIcon on the entry's button; -1 comes from _StopAudio.
		/// </summary>
		private void SetProgress(float p)
		{
			if (IsTrackIdxValid(playedMediaIdx) && mediaList[playedMediaIdx].iconButton != null)
			{
				MediaIcon play = mediaList[playedMediaIdx].iconButton?.GetComponent<MediaIcon>();
				play?.UpdateProgress(p);
			}
		}


		private void InitPlayProgress()
		{
			if (DEBUG) Dbg.Log("------ InitPlayProgresss! ", Color.magenta);
			ResetPlayProgress();
		}

		/// <summary>
		/// -1 clears the current entry's progress display.
		/// </summary>
		private void ResetPlayProgress()
		{
			if (IsTrackIdxValid(playedMediaIdx))
				mediaList[playedMediaIdx].UpdatePlayProgress(-1);
		}

		/// <summary>
		/// While playing, it forwards progress and sends analytics once past ListenedThreshold. If
		/// a music source stopped by itself without looping and was not paused or stopped by the
		/// user, it switches on looping and plays again.
		/// </summary>
		private void UpdatePlayProgress(bool isForce = false)
		{
			if (CyvibexController.backgroundAudio.audioSource != null && CyvibexController.backgroundAudio.audioSource.IsValid && IsTrackIdxValid(playedMediaIdx))
			{
				if (CyvibexController.backgroundAudio.audioSource.isPlaying)
				{
					if (CyvibexController.backgroundAudio.playProgress >= 10 && CyvibexController.backgroundAudio.playProgress < 20)
					{
						isAnalyticSend = false;
					}
					if (!isAnalyticSend && CyvibexController.backgroundAudio.playProgress >= AudioControlBase.ListenedThreshold)
					{
						SendPlaybackAnalytics();
						isAnalyticSend = true;
					}
					mediaList[playedMediaIdx].UpdatePlayProgress(CyvibexController.backgroundAudio.playProgress);
				}
				else if (!isStory && !CyvibexController.backgroundAudio.audioSource.isPausing && !isSetStop)
				{
					if (!CyvibexController.backgroundAudio.audioSource.loop) // play only one audio
					{
						if (clip != null) CyvibexController.backgroundAudio.audioSource.clip = clip;
						CyvibexController.backgroundAudio.audioSource.loop = true;
						clip = null;
						CyvibexController.backgroundAudio.audioSource.Play();
					}
				}
			}
		}

		/// <summary>
		/// Picks the first purchased entry with this path, plays it and scrolls to it. A path not
		/// found here is played directly through the controller, except when called from
		/// LoadResult. An empty path does nothing.
		/// </summary>
		private void PlayAndSelectIconByPath(string audioPath, bool isPausing = false, bool isNewClip = true, bool isLoadResult = false)
		{
			if (string.IsNullOrEmpty(audioPath))
			{
				return;
			}
			var idx = mediaList.FindIndex(m => (m.mediaPath == audioPath && m.isPurchased));
			if (idx >= 0)
			{
				playedMediaIdx = idx;
				PlayNewMusic(mediaList[idx].mediaPath, mediaList[idx], isPausing, isNewClip);
				UpdateScrollPosition(mediaList[idx]);
			}
			else if (!isLoadResult)
			{
				CyvibexController.backgrdMusicController.PlayStreamAudio(audioPath, false, true, false, true, CyvibexController.backgrdMusicController.PlayingListMode == BackgrdMusicController.PlayMode.One);
			}
		}



		// Scene Result handling

		protected override void SaveSceneResult()
		{
			// Nothing is saved in preview mode or when no track is purchased.
			if (PreviewMode) return;

			if (task == null)
			{
				Debug.LogWarning("no task init, can't save result!");
				return;
			}

			if (mediaList.FindIndex(m => (m.isPurchased)) == -1) return;

			string ida = string.Empty;
			// Writes "id:position;" for each purchased track, with the position in N2 format or 0.
			// Example: a at 12.345 and b at 0 give "a:12.35;b:0;". LoadResult splits on ';' and
			// then ':'.
			foreach (var m in mediaList) if (m.isPurchased) ida += m.Id + ":" + (m.pausedAt > 0 ? m.pausedAt.ToString("N2") : "0") + ";";
			// The first save after opening marks the task FullyViewed and shows the star score on
			// exit.
			if (currStatus == TaskResult.Status.Opened)
			{
				bShowStarScoreOnExit = true;
				currStatus = TaskResult.Status.FullyViewed;
			}
			var taskResult = new TaskChooseAnswersResult(task.taskId);
			if (!string.IsNullOrEmpty(ida))
			{	// trace used answers		
				// Uses the live source time only after a clip has loaded; otherwise it keeps the
				// last playTime.
				CyvibexController.backgrdMusicController.playTime = CyvibexController.backgroundAudio != null && clipIsLoaded && CyvibexController.backgroundAudio.audioSource != null ? CyvibexController.backgroundAudio.audioSource.time : CyvibexController.backgrdMusicController.playTime;
				if (DEBUG) Dbg.Log("*** SaveResult !!! taskId = " + taskResult.taskId + " result.answersStr = " + result.answersStr + " answersIdxsStr = " + ida, Color.magenta);
				taskResult.answersStr = ida;
				// Play time and path are stored only when the current track is purchased.
				if (CyvibexController.backgrdMusicController.playTime > 0 && IsTrackIdxValid(playedMediaIdx) && mediaList[playedMediaIdx].isPurchased)
				{
					taskResult.playTime = CyvibexController.backgrdMusicController.playTime;
					taskResult.playAudioPath = mediaList[playedMediaIdx].mediaPath;
				}
			}
			else
			{
				taskResult.answerIds = null;
				ida = string.Empty;
			}

			SaveCurrentResult(taskResult);

		}

		/// <summary>
		/// Media already downloaded counts as purchased. Saved ids are then matched by Id, and
		/// their paused positions are restored. Finally the current background track is resumed if
		/// it belongs to this scene.
		/// </summary>
		protected override void LoadResult()
		{
			foreach (var m in mediaList)
			{
				if (m != null && m.IsDownloaded)
				{
					m.isDownloded = true;
					m.isPurchased = true;
					m.Paid();
					if (task.allowSharingAndSaving)
					{
						m.CanBeShared();
					}
				}
			}

			string path = !isStory ? CyvibexController.backgrdMusicController.backgrdAudioPath : "";
			bool bs = false;
			bool forceStop = false;

			if (result != null && !string.IsNullOrEmpty(result.answersStr))
			{
				string[] ids = result.answersStr.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (string s in ids)
				{
					// An entry without ':' leaves tmp[1] null, so only the purchase is restored
					// and not a position.
					string[] tmp = new string[2];
					tmp[0] = s;
					if (s.IndexOf(':') > -1)
						tmp = s.Split(':');
					int idx = mediaList.FindIndex(a => (a.Id == tmp[0]));
					if (idx > -1)
					{
						mediaList[idx].isPurchased = true;
						mediaList[idx].Paid();
						float p;
						if (!string.IsNullOrEmpty(tmp[1]) && float.TryParse(tmp[1], out p))
						{
							mediaList[idx].pausedAt = p;
						}
					}
				}
				// With music off, the final call passes isPausing and isNewClip as true; with
				// music on, both are false.
				if (!Settings.MusicOn)
				{
					bs = true;
					forceStop = true;
				}
				if (DEBUG) Dbg.Log("LOAD " + (isStory ? "STORY" : "MUSIC") + " SCENE ************* ----->   playTime =  " + CyvibexController.backgrdMusicController.playTime, Color.magenta);
			}
			else
			{
				Dbg.LogDebug(" LoadResult = NULL", Color.green);
			}
			// isLoadResult stops a background path that is not in this scene from being started
			// here.
			PlayAndSelectIconByPath(path, bs, forceStop, true);
		}

	}

}
