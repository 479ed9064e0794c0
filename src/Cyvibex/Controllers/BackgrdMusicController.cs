/*
 * Controls the app's background music. It picks a track path, restores it from settings on start,
 * loads it into the shared backgroundAudio player through PlayStreamAudio, and saves streamed
 * downloads to disk. Init runs first: it resolves the stored path against the default track and
 * the update state, restores the play mode and, when the feature flag is set, builds a MediaPlayer
 * whose buttons move through audioAlbums using playlistIdx and curAlbumKey kept in UserPrefs.
 * Play, pause and resume requests all end in PlayBackgrdMusic or the PlayStreamAudioIe coroutine,
 * which reports progress through the callbacks set by SubscribeOnPlayStreamEvents. Position, path,
 * mode and playlist persist in Settings. On app pause, playback can be handed to the native player
 * and taken back in OnStopPlayBgrAudio.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using Cyvibex.Utils;
using Cyvibex.IO;
using Cyvibex.Common;
using Handlers;
using UnityEngine;
using UnityEngine.Networking;

using Random = UnityEngine.Random;

namespace Cyvibex.Controllers
{
    public class BackgrdMusicController : CyvibexController
    {
        /// <summary>
        /// One track entry as grouped in audioAlbums; audioSourcePath is the value compared against
        /// playList entries and against the current playback path.
        /// </summary>
        public struct AudioItem
        {
            public int id;
            public string album;
            public string audioSourcePath;
            public string imagePath;
            public string title;
            public string author;
            public bool downloaded;
        }

        /// <summary>
        /// One keeps the same album index when moving through tracks, All steps forward or back
        /// with wrap-around, and Shuffle picks random indexes. The int value is stored in
        /// Settings.BackgroundAudioListMode, so the member order matters.
        /// </summary>
        public enum PlayMode
        {
            One,
            All,
            Shuffle,
        }

        /// <summary>
        /// Default track path, set by SetDefaultMusic and empty until then; it is the fallback for
        /// empty or too short paths in SetBackgroundMusicForPlay and PlayStreamAudio.
        /// </summary>
        public static string DEFAULT_MUSIC_PATH = String.Empty;

        //**** playlist components
        public static List<AudioItem> audioItemsList = new List<AudioItem>();
        /// <summary>
        /// Tracks grouped by album key; curAlbumKey selects the list that playlistIdx indexes.
        /// Being static, it is shared by every instance.
        /// </summary>
        public static Dictionary<int, List<AudioItem>> audioAlbums = new Dictionary<int, List<AudioItem>>();

        /// <summary>
        /// Path of the track chosen as background music; taken from Settings on start when the file
        /// exists, and set by SetBackgroundMusicForPlay and SetDefaultMusic.
        /// </summary>
        [HideInInspector]
        public string backgrdAudioPath;

        /// <summary>
        /// Cleared in ResetBackgroundMusic and set to the default path when
        /// SetBackgroundMusicForPlay falls back.
        /// </summary>
        [HideInInspector] 
        public string backgrdAudioPathPrev = "";

        /// <summary>
        /// Last path played through PlayBackgrdMusicByPath. A paused request for the same path
        /// resumes instead of reloading, and PlayBackgrdMusic stops that track and clears this
        /// before returning to the background track.
        /// </summary>
        private string lastBackgrdMusicByPath = String.Empty;
        /// <summary>
        /// Path requested while music was off; SwitchPlayback replays it when called from a lesson.
        /// </summary>
        private string lastPlayedOnPause = String.Empty;

        /// <summary>
        /// True while the native player holds playback after an app pause; set in
        /// OnAppStateChangeEvent and cleared in OnStopPlayBgrAudio.
        /// </summary>
        private bool isPlayingNativeMusic = false;
        /// <summary>
        /// Loop state saved on app pause and after a local load, reapplied when native playback
        /// hands control back.
        /// </summary>
        private bool isLoopLast;

        /// <summary>
        /// While true, OnAppStateChangeEvent and OnApplicationQuit do not save the playback
        /// position.
        /// </summary>
        private bool isAudioStory = false;

        public bool IsAudioStory
        {
            get => isAudioStory;
            set => isAudioStory = value;
        }

        public bool stopAudioStoryOnLeave => true;

        /// <summary>
        /// True only when Init did not create a MediaPlayer.
        /// </summary>
        public bool stopAudioStoryOnEnd => mediaPlayer == null;

        public bool isForcePlayMusicFromShop = false;

        /// <summary>
        /// Init assigns this field directly, so the value just read from Settings is not written
        /// back; the property setter persists every other change.
        /// </summary>
        PlayMode playingListMode = PlayMode.One;

        /// <summary>
        /// choosing how to play one seted music
        /// oneByOne - switch to next, Loop - repeat after one
        /// </summary>

        public PlayMode PlayingListMode // svaing palymode 
        {
            get => playingListMode;
            set
            {
                playingListMode = value;
                // Stored as int so the next Init can restore the mode.
                Settings.BackgroundAudioListMode = (int)value;
            }
        }
        
        /// <summary>
        /// Created in Init only when the EnableAdvancedMediaPlayer feature flag is set and null
        /// otherwise; methods that update the title check it first.
        /// </summary>
        public MediaPlayer mediaPlayer;
        /// <summary>
        /// Single listener, replaced by each SubscribeOnMediaPlayerButtons call and invoked after
        /// every media player button has been handled.
        /// </summary>
        private Action<ButtonTypes> onMediaPlayerButtons;

        /// <summary>
        /// The order of steps matters: the stored path is resolved before SetBgAudioPath reads it,
        /// and the play mode and playlist are restored before the media player is built.
        /// isImportantJsonDownloaded gates all of the path setup; without it the stored path stays
        /// as it is, and music may be switched off.
        /// </summary>
        public void Init(bool isFreshAppUpdate, bool isImportantJsonDownloaded)
        {
            MediaIcon.LoadPlaysCount();
            // An empty stored path counts as a first install, which also skips restoring the play
            // mode below.
            bool isFreshInstall = String.IsNullOrEmpty(Settings.BackgroundAudioPath);

            if (isImportantJsonDownloaded)
            {
                if (isFreshAppUpdate) // update
                {
                    // After an app update the stored choice is dropped. The next load then streams
                    // from the server even when a local file exists, because PlayStreamAudioIe
                    // reads forceStreamingPlayback once and clears it.
                    forceStreamingPlayback = true; 
                    ResetBackgroundMusic();
                    Dbg.Log("===>>> Init new backgrdMusic, isFreshAppUpdate = " + isFreshAppUpdate);
                }
                else if (Settings.BackgroundDefAudioForUpdate != string.Empty && !isFreshInstall)
                {
                    // SetDefaultMusic stored the previous default path here when the default
                    // timestamp changed. If the user picked another track, that old default file
                    // is deleted; if the old default is still selected, the next load streams the
                    // new version instead.
                    if (Settings.BackgroundAudioPath != Settings.BackgroundDefAudioForUpdate)
                    {
                        Storage.DeleteFile(Settings.BackgroundDefAudioForUpdate);
                        Dbg.Log("===>>> Init new backgrdMusic, delete def");
                    }
                    else
                    {
                        forceStreamingPlayback = true;
                        Dbg.Log("===>>> Init new backgrdMusic forceStreaming");
                    }
                     
                    // Cleared so this check runs once per default change.
                    Settings.BackgroundDefAudioForUpdate = string.Empty; 
                }

                // With onInit true no prefs upload happens. An empty stored path falls back to
                // DEFAULT_MUSIC_PATH only if that is already known.
                SetBackgroundMusicForPlay(Settings.BackgroundAudioPath, true, true);
                // Music that the branch below switched off on an earlier start comes back on once
                // the data is available.
                if (Settings.isMusicForceOff) // fix
                {
                    Settings.MusicOn = true;
                    Settings.isMusicForceOff = false;
                }
            }
            else
            {
                // if default music is not loaded yet
                if (isFreshInstall || !Storage.FileExists(Settings.BackgroundAudioPath))
                {
                    // No playable track yet, so music is switched off and flagged as forced off.
                    // The flag lets a later Init, FixMusicOnState or SwitchPlayback tell this
                    // state apart from a user's own setting.
                    if (Settings.MusicOn)
                    {
                        Dbg.Log("===>>> isImportantJsonDownloaded = false");
                        Settings.MusicOn = false;
                        Settings.isMusicForceOff = true;
                    }
                }
            }
            // The stored path is adopted only when its file exists on disk.
            SetBgAudioPath();

            if (!isFreshInstall)
            {
                // Modes other than One load the saved playlist, which GetFromPlayList shuffles in
                // Shuffle mode.
                playingListMode = (PlayMode)Settings.BackgroundAudioListMode;
                if (playingListMode != PlayMode.One)
                {
                    GetFromPlayList();
                }
            }

            if (Features.HasFlag("EnableAdvancedMediaPlayer")) {
                mediaPlayer = MediaPlayer.Init(ControlButtonCallback);
                // The player is parented under this controller at local position (0, 50,
                // -dialogPosZ).
                mediaPlayer.transform.SetParent(transform);
                mediaPlayer.transform.localPosition = new UnityEngine.Vector3(0, 50, -dialogPosZ);

                // Every album is scanned, and each item whose path equals the current album's
                // track sets the title, so the last match wins. Each call to
                // GetPlaylistCurAudioPath may also reset an out-of-range playlistIdx to 0.
                if (backgroundAudio.IsPlaying()) {
                    foreach (var albumEntry in audioAlbums) {
                        foreach (var item in albumEntry.Value) {
                            // The title is shown only for a track that is already playing.
                            // playlistIdx indexes the current album, as in GetPlaylistCurAudioPath.
                            if (item.audioSourcePath == GetPlaylistCurAudioPath()) {
                                mediaPlayer.Title = item.title;
                            }
                        }
                    }
                }
            }

            // Local function passed to MediaPlayer.Init. Each button updates state or playback,
            // and then the subscriber from SubscribeOnMediaPlayerButtons is notified.
            void ControlButtonCallback(ButtonTypes btn)
            {
                switch (btn)
                {
                    case ButtonTypes.Play:
                        // Play resumes a paused clip. Otherwise the current album track is loaded
                        // as a new looping clip and is saved as the background track once loading
                        // completes.
                        if (backgroundAudio.IsPausing())
                        {
                            SwitchPlayback(true);
                        }
                        else {
                            PlayStreamAudio(GetPlaylistCurAudioPath(), false, true, false, true, true, false, false);
                        }

                        break;
                    case ButtonTypes.Pause:
                        SwitchPlayback(false);
                        break;
                    // Rewind moves to the next allowed index and RewindBack to the previous one,
                    // and the track loops only in mode One. The play button shows Pause afterwards
                    // even when no album matches curAlbumKey.
                    case ButtonTypes.Rewind:
                        if (audioAlbums.ContainsKey(curAlbumKey))
                        {
                            playlistIdx = GetNextPlaylistIdx();
                            var path_nextBackward = audioAlbums[curAlbumKey][playlistIdx].audioSourcePath;
                            PlayStreamAudio(path_nextBackward, false, true, false, true, PlayingListMode == PlayMode.One, false, false);
                        }
                        mediaPlayer.PlayButtonType = ButtonTypes.Pause;
                        break;
                    case ButtonTypes.RewindBack:
                        if (audioAlbums.ContainsKey(curAlbumKey))
                        {
                            playlistIdx = GetPrevPlaylistIdx();
                            var path_prevBackward = audioAlbums[curAlbumKey][playlistIdx].audioSourcePath;
                            PlayStreamAudio(path_prevBackward, false, true, false, true, PlayingListMode == PlayMode.One, false, false);
                        }
                        mediaPlayer.PlayButtonType = ButtonTypes.Pause;
                        break;
                    // Loop selects PlayMode.One and LoopOne selects All. Shuffle follows the media
                    // player's shuffle state; when shuffle is off, the mode comes from the loop
                    // button.
                    case ButtonTypes.Loop:
                        PlayingListMode = PlayMode.One;
                        break;
                    case ButtonTypes.LoopOne:
                        PlayingListMode = PlayMode.All;
                        break;
                    case ButtonTypes.Shuffle:
                        if (mediaPlayer.IsShuffle) {
                            PlayingListMode = PlayMode.Shuffle;
                        }
                        else {
                            PlayingListMode = (mediaPlayer.LoopButtonType == ButtonTypes.LoopOne) ? PlayMode.One : PlayMode.All;
                        }
                        break;
                }
                onMediaPlayerButtons?.Invoke(btn);
            }
        }

        /// <summary>
        /// Stored in UserPrefs, so every read and write goes through it and the index survives
        /// restarts; the default is 0.
        /// </summary>
        public int playlistIdx
        {
            get => UserPrefs.GetInt("PlaylistIdx", 0);
            set => UserPrefs.SetInt("PlaylistIdx", value);
        }

        /// <summary>
        /// Album key kept in UserPrefs; it defaults to -1 and is set to -1 by ResetBackgroundMusic
        /// when a media player exists.
        /// </summary>
        public int curAlbumKey
        {
            get => UserPrefs.GetInt("CurAlbumKey", -1);
            set => UserPrefs.SetInt("CurAlbumKey", value);
        }

        public void SubscribeOnMediaPlayerButtons(Action<ButtonTypes> callback) => 
            onMediaPlayerButtons = callback;

        /// <summary>
        /// True when any playList entry contains the item's path as a substring. GetNextPlaylistIdx
        /// and GetPrevPlaylistIdx pass over items for which this is false.
        /// </summary>
        private bool IsMediaPurchased(AudioItem item) {
            return playList.FindIndex(i => i.Contains(item.audioSourcePath)) >= 0;
        }

        /// <summary>
        /// switch btn  - pause-> play
        /// </summary>
        /// <returns></returns>
        private int GetNextPlaylistIdx()
        {
            // An out-of-range stored index is reset to 0 first. Because iteration starts at -1,
            // the loop tries up to Count + 1 candidates, and if none is in playList the last
            // candidate is returned anyway. Example in All with 3 items at index 2: the candidates
            // are 0, then 1, then 2. In One the index never moves, so the same item is checked on
            // every pass.
            if (audioAlbums.ContainsKey(curAlbumKey)) {
                if (playlistIdx > audioAlbums[curAlbumKey].Count - 1) {
                    playlistIdx = 0;
                }

                var iteration = -1;
                do {
                    if (PlayingListMode == PlayMode.Shuffle) {
                        playlistIdx = Random.Range(0, audioAlbums[curAlbumKey].Count);
                    }
                    else if (PlayingListMode == PlayMode.All) {
                        // The ++ on the property reads, increments and stores the value, and then
                        // the assignment stores it again, giving the same index with two writes.
                        playlistIdx = (playlistIdx < audioAlbums[curAlbumKey].Count - 1) ? ++playlistIdx : 0;
                    }
                    
                    var item = audioAlbums[curAlbumKey][playlistIdx];

                    if (IsMediaPurchased(item)) {
                        return playlistIdx;
                    }
                    ++iteration;
                }
                while (iteration < audioAlbums[curAlbumKey].Count);
            }
            return playlistIdx;
        }

        /// <summary>
        /// Returns empty when no album matches curAlbumKey. As a side effect, it resets an
        /// out-of-range stored index to 0.
        /// </summary>
        public string GetPlaylistCurAudioPath()
        {
            var path = string.Empty;
            if (audioAlbums.ContainsKey(curAlbumKey)) {
                if (playlistIdx > audioAlbums[curAlbumKey].Count - 1) {
                    playlistIdx = 0;
                }

                path = audioAlbums[curAlbumKey][playlistIdx].audioSourcePath;
            }
            return path;
        }

        /// <summary>
        /// switch btn  - play <- pause
        /// </summary>
        /// <returns></returns>
        private int GetPrevPlaylistIdx()
        {
            // Mirrors GetNextPlaylistIdx going backward: in All, index 0 wraps to Count - 1.
            // Example with 3 items at index 0: the candidates are 2, then 1, then 0.
            if (audioAlbums.ContainsKey(curAlbumKey)) {
                if (playlistIdx > audioAlbums[curAlbumKey].Count - 1) {
                    playlistIdx = 0;
                }

                var iteration = -1;
                do {
                    if (PlayingListMode == PlayMode.Shuffle) {
                        playlistIdx = Random.Range(0, audioAlbums[curAlbumKey].Count);
                    }
                    else if (PlayingListMode == PlayMode.All) {
                        playlistIdx = (playlistIdx <= 0) ? audioAlbums[curAlbumKey].Count - 1 : --playlistIdx;
                    }

                    var item = audioAlbums[curAlbumKey][playlistIdx];

                    if (IsMediaPurchased(item)) {
                        return playlistIdx;
                    }
                    ++iteration;
                }
                while (iteration < audioAlbums[curAlbumKey].Count);
            }
            return playlistIdx;
        }

        /// <summary>
        /// Builds "author – album – title" and leaves out empty parts. Example: author A, album B
        /// and title T give "A – B – T", and with no album the result is "A – T". Returns empty
        /// when the album or index is missing.
        /// </summary>
        private string GetMediaTitleStr() {
            if (!audioAlbums.ContainsKey(curAlbumKey) || audioAlbums[curAlbumKey].Count <= playlistIdx) return string.Empty;
            var item = audioAlbums[curAlbumKey][playlistIdx];

            var result = item.title;
            if (!string.IsNullOrEmpty(item.album)) {
                result = item.album + " – " + result;
            }
            if (!string.IsNullOrEmpty(item.author)) {
                result = item.author + " – " + result;
            }
            return result;
        }

        // restore
        void SetBgAudioPath()
        {
            var path = Settings.BackgroundAudioPath;
            // A stored path whose file is missing leaves backgrdAudioPath unchanged.
            if (Storage.FileExists(path)) backgrdAudioPath = path;
        }

        /// <summary>
        /// Reverses only the off state flagged by Init; a MusicOn of false set without
        /// isMusicForceOff stays as it is.
        /// </summary>
        public void FixMusicOnState()
        {
            if (Settings.isMusicForceOff)
            {
                Settings.MusicOn = true;
                Settings.isMusicForceOff = false;
                Dbg.LogDebug("===>>> SetDefMusicState restore Settings.MusicOn = true ", Color.cyan);
            }
        }

        public void ResetBackgroundMusic()
        {
            // Clears the chosen path both in memory and in Settings; playback is stopped only when
            // music is on.
            Settings.BackgroundAudioPath = backgrdAudioPath = backgrdAudioPathPrev = String.Empty;

            if (Settings.MusicOn) backgroundAudio.StopAudio();
            if(mediaPlayer != null) curAlbumKey = -1;
		}

        public void ClearMusicByPath()
        {
            // Forgets the path kept while music was off, so a later SwitchPlayback from a lesson
            // goes through the regular branches.
            lastPlayedOnPause = String.Empty;
        }

        /// <summary>
        /// Turning on takes one of three routes. From a lesson with a remembered path, that path is
        /// replayed. While paused, the call either goes through PlayBackgrdMusic, which first drops
        /// a lesson track, or simply unpauses. Otherwise it starts the background track. Every call
        /// clears the forced-off flag.
        /// </summary>
        public void SwitchPlayback(bool isSwOn, bool fromLesson = false)
        {
            if (isSwOn)
            {
                if (!String.IsNullOrEmpty(lastPlayedOnPause) & fromLesson)
                {
                    PlayBackgrdMusicByPath(lastPlayedOnPause);
                }
                else if(backgroundAudio.IsPausing())
                {
                    if (!String.IsNullOrEmpty(lastBackgrdMusicByPath) && !fromLesson)
                    {
                        PlayBackgrdMusic(); 
                    }
                    else
                    {
                        backgroundAudio.UnPauseAudio(); 
                    }
                }
                else
                {
                    PlayBackgrdMusic(); 
                }
            }
            else
            {
                backgroundAudio.PauseAudio();
            }

            if (Settings.isMusicForceOff)
            {
                Settings.isMusicForceOff = false;
            }
        }

        public void PlayBackgrdMusicByPath(string audioPath)
        {
			// While music is off, the path is only remembered in lastPlayedOnPause for
			// SwitchPlayback.
			if (!Settings.MusicOn)
            {
                if (!string.IsNullOrEmpty(audioPath)) lastPlayedOnPause = audioPath;
                return;
            }
            
            // Paths under 4 characters mean the regular background track.
            if (string.IsNullOrEmpty(audioPath) || audioPath.Length < 4)
            {
                PlayBackgrdMusic();
                return;
            }
            // The same path while paused resumes. Any other path loads a new looping clip that is
            // not saved as the background track.
            if (audioPath == lastBackgrdMusicByPath && backgroundAudio.IsPausing())
            {
                backgroundAudio.UnPauseAudio();
            }
            else
            {
                PlayStreamAudio(audioPath, false, true, false, true, true, true);
            }

            lastBackgrdMusicByPath = audioPath;
        }

        /// <summary>
        /// Returns to the chosen background track after any lesson track from
        /// PlayBackgrdMusicByPath has been stopped and forgotten. With no audio source yet, the
        /// track is loaded through PlayStreamAudio, starting quiet and fading in, and looping only
        /// in mode One. Otherwise the saved position is applied and the existing clip is unpaused
        /// or played; outside WebGL a missing local file goes through streaming instead.
        /// </summary>
        public void PlayBackgrdMusic()
        {
            if (!Settings.MusicOn) 
            { 
                return;
            }

            if (!string.IsNullOrEmpty(lastBackgrdMusicByPath) || !string.IsNullOrEmpty(lastPlayedOnPause))
            {
                backgroundAudio.StopAudio();
                lastBackgrdMusicByPath = lastPlayedOnPause = String.Empty;
            }

            if (backgroundAudio.audioSource == null)
            {
                if (!String.IsNullOrEmpty(backgrdAudioPath))
                {
                    PlayStreamAudio(backgrdAudioPath, false, true, false, true,
                        playingListMode == PlayMode.One, false, true); 
                }
                if (mediaPlayer != null) mediaPlayer.Title = GetMediaTitleStr();
                return;
            }

            if (!backgroundAudio.IsPausing())
            {
                // Saves the position of a clip that is playing, so it can be restored the next
                // time playback starts from a stopped state.
                if (backgroundAudio.audioSource.time > 0)
                {
                    Settings.BackgroundAudioTime = backgroundAudio.audioSource.time;
                }
            }

            if(backgroundAudio.IsPausing())
            {
                backgroundAudio.UnPauseAudio();
            }
            else if (!backgroundAudio.IsPlaying())
            {
                float timePos = Settings.BackgroundAudioTime;

                // The saved position is applied only when it lies inside the clip. For example,
                // 30.5 with a 120 second clip seeks to 30.5, while 0 or 130 leaves the position
                // unchanged.
                if (timePos > 0 && timePos < backgroundAudio.audioSource.duration && !String.IsNullOrEmpty(backgrdAudioPath))
                {
                    backgroundAudio.audioSource.time = timePos;
                    Dbg.LogDebug("HomeScene ***** -----> set  playTime =  " + timePos, Color.magenta);
                }

                if (!isWebGl && !Storage.FileExists(backgrdAudioPath))
                {
                    PlayStreamAudio(backgrdAudioPath, false, true, false, true,
                        playingListMode == PlayMode.One);
                }
                else
                {
                    backgroundAudio.PlayAudio(playingListMode == PlayMode.One);
                }
            }
            else if(isWebGl)
            {
                backgroundAudio.PlayAudio(playingListMode == PlayMode.One);
            }

            // Raises the volume to the music level over 2 seconds when it is lower.
            if (backgroundAudio.audioSource.volume < backgroundAudio.musicVolume_)
            {
                backgroundAudio.audioSource.DoFade(backgroundAudio.musicVolume_, 2);
            }

            if (mediaPlayer != null) mediaPlayer.Title = GetMediaTitleStr();
        }

        /// <summary>
        /// The stored int is cast to uint and compared with the new timestamp, so a changed
        /// timestamp marks a new default. The old path is saved in BackgroundDefAudioForUpdate
        /// before DEFAULT_MUSIC_PATH is replaced, for Init to delete or stream over on the next
        /// start. The default becomes the background track only when none is chosen, and it is
        /// played at once when isUpdate is set.
        /// </summary>
        public void SetDefaultMusic(string defPath, ulong defaultMusicTs, bool isUpdate)
        {
            if ((uint)Settings.BackgroundAudioTs != defaultMusicTs)
            {
                Settings.BackgroundAudioTs = (int)defaultMusicTs;
                Settings.BackgroundDefAudioForUpdate = DEFAULT_MUSIC_PATH;
                Dbg.Log(">>> SetDefaultMusic -> New"); 
            }

            DEFAULT_MUSIC_PATH = defPath;
            
            if (string.IsNullOrEmpty(backgrdAudioPath))
            { 
                backgrdAudioPath = DEFAULT_MUSIC_PATH;
                SetBackgroundMusicForPlay(backgrdAudioPath);
                if(isUpdate) PlayBackgrdMusic();
            }
        }

        public void SetBackgroundMusicForPlay(string audioPath, bool isLoop = true, bool onInit = false)
        {
            // An empty path or one shorter than 4 characters falls back to DEFAULT_MUSIC_PATH, but
            // only when that is known; otherwise nothing changes.
            if (String.IsNullOrEmpty(audioPath) || audioPath.Length < 4)
            {
                if (!String.IsNullOrEmpty(DEFAULT_MUSIC_PATH))
                {
                    Settings.BackgroundAudioPath 
                        = backgrdAudioPathPrev 
                            = backgrdAudioPath = DEFAULT_MUSIC_PATH; 
                }
            }
            else
            {
                backgrdAudioPath = audioPath;
                Settings.BackgroundAudioPath = audioPath;
                // During Init the upload is skipped, and any other valid path is uploaded with the
                // user prefs at once.
                if(!onInit) User.ForceUploadPrefs();
            }
        }

        /// <summary>
        /// Subscribed in OnEnable. On the appPause stage while music is playing, the position and
        /// loop state are saved and, when native music is enabled, the platform player takes over
        /// from the same position.
        /// </summary>
        protected void OnAppStateChangeEvent(bool isBackground, string flavor)
        {

            string appStage = flavor;

            if (isBackground && appStage == "appPause"
                && Settings.MusicOn && backgroundAudio.audioSource != null && !backgroundAudio.IsPausing())
            {
                float timePos = backgroundAudio.audioSource.time;

                if (!isAudioStory) Settings.BackgroundAudioTime = timePos;
                isLoopLast = backgroundAudio.audioSource.loop;

                if (isEnableNativeMusic && !isPlayingNativeMusic)
                {
                    PlatformAPIs.PlayNativeBgdMusic(Settings.BackgroundAudioPath, timePos);
                    isPlayingNativeMusic = true;
                }
            }
        }

        // native
        public void OnStopPlayBgrAudio(string dataStr)
        {
            // dataStr holds a position in milliseconds and a restore flag separated by ';'.
            // Example: "12500;true" gives 12.5 s, so the clip seeks to 12.55 and resumes with the
            // saved loop state. Any other flag text pauses and turns music off. The indexing needs
            // at least two fields.
            if (!isEnableNativeMusic) return;
            var strArr = dataStr.Split(';');
            var timePosStr = strArr[0];
            var restorePlay = strArr[1];

            if (isPlayingNativeMusic && backgroundAudio.audioSource != null)
            {
                backgroundAudio.audioSource.Stop();
                long timePosL;
                // A number that cannot be parsed leaves timePosL at 0, so the position is neither
                // saved nor applied.
                long.TryParse(timePosStr, out timePosL);
                float timePos = (float)TimeSpan.FromMilliseconds(timePosL).TotalSeconds; 
                if(timePos >0) Settings.BackgroundAudioTime = timePos;

                if (timePos > 0 && !float.IsNaN(backgroundAudio.audioSource.duration) && timePos < backgroundAudio.audioSource.duration)
                {
                    backgroundAudio.audioSource.time = timePos + 0.05f;
                }
                else
                {
                    Dbg.LogShowOnScreen("timePos NOT SET " + timePos);
                }

                if (restorePlay == "true")
                {
                    backgroundAudio.PlayAudio(isLoopLast);
                }
                else
                {
                    backgroundAudio.PauseAudio();
                    Settings.MusicOn = false;
                }

                isPlayingNativeMusic = false;
            }
        }

        /// <summary>
        /// Saves the position of a playing clip that is not a story, so PlayBackgrdMusic can resume
        /// there on the next start.
        /// </summary>
        private void OnApplicationQuit()
        {
            float timePos = 0;
            if (backgroundAudio.audioSource != null && backgroundAudio.audioSource.isPlaying)
            {
                timePos = backgroundAudio.audioSource.time;
            }
            if (!isAudioStory && timePos > 0) Settings.BackgroundAudioTime = timePos;
        }

        /// <summary>
        /// Writes the bytes kept by PlayStreamAudioIe to disk and then drops them. It also updates
        /// the stored size of the music scene lesson and may clear lesson assets, with a wait of 2
        /// minutes up to the second day after install and 48 minutes after that.
        /// </summary>
        public void StoreWWWBytesIntoFile()
        {
            if (!string.IsNullOrEmpty(lastDownloadedPath) && lastDownloadedBytes != null)
            {
                Dbg.LogDebug("SAVING!! bytes sz=" + lastDownloadedBytes.Length, Color.green);
                Storage.WriteBytes(lastDownloadedPath, lastDownloadedBytes);
                // Once the bytes are dropped, another call does nothing until the next completed
                // download.
                lastDownloadedBytes = null;
                if (Lesson.systemScene2LessonsMap.TryGetValue(SystemLesson.MusicScene, out var musicLesson))
                {
                    if (musicLesson != null)
                    {
                        Lesson.SetLessonSizeToDict(musicLesson.number, Lesson.LessonAssetsSize(musicLesson.number));
                        Lesson.SaveLessonsSizesDict();
                        var minutesWait = Main.DaysSinceInstall() > 2 ? 48 : 2;
                        ClearAssets.CheckIfNeedClearLessonAssets(500,
                            minutesWait);
                    }
                }

                // Records a play time for the saved file.
                MediaIcon.RefreshLastPlayTime(Storage.GetFileName(lastDownloadedPath));
            }
        }

        /// <summary>
        /// Both are set by PlayStreamAudioIe after a completed remote download; lastDownloadedBytes
        /// is cleared at the start of every load and after writing.
        /// </summary>
        private string lastDownloadedPath;
        private byte[] lastDownloadedBytes;

        /// <summary>
        /// One-shot flag: the next PlayStreamAudioIe run streams from the server even when a local
        /// file exists, and then clears the flag.
        /// </summary>
        private bool forceStreamingPlayback = false;

        private bool DEBUG;

        /// <summary>
        /// Only one load runs at a time, because the previous coroutine is stopped before the new
        /// one starts; the handle is returned so callers can wait on it. Paths under 10 characters
        /// are replaced by DEFAULT_MUSIC_PATH. The title is updated at once, before loading ends.
        /// </summary>
        public Coroutine PlayStreamAudio(string path, bool isSetPause, bool isNewClip, bool isStory, bool isMusicOpen, bool isLoop,
                    bool notSetAsBackgrd = false, bool isFadeOut = false)
        {
            if (path.Length < 10) path = DEFAULT_MUSIC_PATH;
            StopPlayStreamAudioIe();
            PlayStreamAudioCo = StartCoroutine(PlayStreamAudioIe(path, isSetPause, isNewClip, isStory, isMusicOpen, isLoop, notSetAsBackgrd, isFadeOut));
            if (mediaPlayer != null) mediaPlayer.Title = GetMediaTitleStr();
            return PlayStreamAudioCo;
        }

        public void StopPlayStreamAudioIe()
        {
            // Clearing the handle after stopping lets the next check see that no load is running.
            if (PlayStreamAudioCo != null)
            {
                StopCoroutine(PlayStreamAudioCo);
                PlayStreamAudioCo = null;
            }
        }

        /// <summary>
        /// Whether the music screen is open for the current load. When true, completed downloads
        /// are saved and ogg durations are read straight away.
        /// </summary>
        private bool _isMusicOpen;

        /// <summary>
        /// Called when the music screen opens after a load has started; if the ogg duration read
        /// has not started yet, it starts now on the last downloaded path.
        /// </summary>
        public void SetMusicOpen()
        {
            _isMusicOpen = true;
            if (!isLastDurationFixed)
            {
                FixDurationOggFileIfNeed(lastDownloadedPath);
            }
        }

        /// <summary>
        /// Start position for the next local load that starts paused; reset to 0 once it has been
        /// used.
        /// </summary>
        public float playTime;
        public UnityEngine.Coroutine PlayStreamAudioCo;

        /// <summary>
        /// Resolves the timestamped path to a local file URL or a remote URL, then either waits for
        /// the WebGL source or downloads with UnityWebRequest in streaming mode. iteration counts
        /// frames across all the wait loops, so the limits 12000, 18000, 9000 and 21600 are
        /// cumulative. Success ends at the final yield break, and any exit that reaches no yield
        /// break falls through to the error report.
        /// </summary>
        IEnumerator PlayStreamAudioIe(string pathTs, bool isSetPause, bool isNewClip, bool isStory, bool isMusicOpen, bool isLoop,
                    bool notSetAsBackgrd = false, bool isFadeOut = false)
        {
            lastDownloadedBytes = null;
            _isMusicOpen = isMusicOpen;
            var path = Storage.GetPathWoTs(pathTs);

            bool isExists = false;
            
            clipIsLoaded?.Invoke(false);
            bool isOgg = path.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase);
            isLastDurationFixed = false;
            string url;

            // Local files are read through the disk prefix, except on WebGL or when streaming is
            // forced.
            if (!isWebGl && Storage.FileExists(path) && !forceStreamingPlayback)
            {
                var prefix = Storage.DiskFilePrefix;
                url = prefix + Storage.directory + path;
                isExists = true;
                clipIsLoaded?.Invoke(true);
            }
            else 
            {
                forceStreamingPlayback = false;
                var fileTs = 0ul;
                var fileName = Path.GetFileName(path);
                // A remote URL gets the per-file timestamp from the open lesson's
                // musicSceneAudiosTs when one is present; otherwise it gets a no-cache URL.
                if (_LessonScene != null && _LessonScene.lesson != null
                    && _LessonScene.lesson.musicSceneAudiosTs != null && _LessonScene.lesson.musicSceneAudiosTs.Contains(fileName))
                {
                    fileTs = (ulong) _LessonScene.lesson.musicSceneAudiosTs[fileName];
                }
                if (fileTs > 0)
                {
                    url = Storage.GetUrlFromPathWithFileTimestamp(path, fileTs);
                }
                else
                {
                    url = Storage.GetUrlFromPathNoCache(path);
                }

            }

            // A new clip stops current playback. The source is created only once, with the first
            // URL it receives.
            if (isNewClip && backgroundAudio.audioSource != null) backgroundAudio.StopAudio();
            if (backgroundAudio.audioSource == null)
            {
                backgroundAudio.audioSource = new StreamingAudioSourceInterop(url, backgroundAudio.gameObject, true);
            }

            if (url.Contains("http"))
            {
                Dbg.LogDebug("Downloading " + url + " as a stream.");
            }

            // On WebGL the source loads by itself, so the loop waits up to 1500 frames for it to
            // become playable and then plays or pauses it.
            if (isWebGl)
            {
                int iter = 0;
                while ((backgroundAudio.audioSource == null || !backgroundAudio.audioSource.isCanPlay || backgroundAudio.audioSource.duration == float.NaN) && iter++ < 1500)
                {
                    yield return null;
                }
                isSetStop?.Invoke(false);   
                if (isSetPause)
                {
                    backgroundAudio.PauseAudio();
                    ForPause?.Invoke(); 
                }else
                {
                    backgroundAudio.PlayAudio(!isStory);
                    ForPlay?.Invoke(true);
                } 
            }
            else
            {
                OnLoadProgress?.Invoke(1);
                using (UnityWebRequest uwr = UnityWebRequestMultimedia.GetAudioClip(url,
                    isOgg ? AudioType.OGGVORBIS : AudioType.MPEG))
                {
                    DownloadHandlerAudioClip dHA = new DownloadHandlerAudioClip(url, isOgg ? AudioType.OGGVORBIS : AudioType.MPEG);
                    dHA.streamAudio = true;
                    uwr.downloadHandler = dHA;
                    uwr.SendWebRequest();

                    var iteration = 0;

                    // Waits until the first 1024 bytes arrive or an error appears.
                    while(string.IsNullOrEmpty(uwr.error) && uwr.downloadedBytes < (1024)) {
                        yield return null;
                    }

                    if(string.IsNullOrEmpty(uwr.error)) {
                        while (string.IsNullOrEmpty(uwr.error) && !uwr.isDone)
                        {
                            OnLoadProgress?.Invoke(uwr.downloadProgress * 100);
                            
                            if (!string.IsNullOrEmpty(uwr.error)) break;
                            // Stops waiting once progress passes 0.99 for a local file or 0.2 for
                            // a remote one, so a remote track can start while it is still
                            // downloading.
                            if (uwr.downloadProgress > (isExists ? 0.99f : 0.2f))
                            {
                                break;
                            }

                            if (iteration++ > 12000)
                            {
                                break;
                            }

                            yield return null;
                        }

                        // With less than 5 percent downloaded, playback is skipped and the flow
                        // goes to the error report.
                        if(uwr.downloadProgress >= 0.05f) {
                            AudioClip clip = dHA.audioClip;
                            if (clip == null)
                            {
                                Debug.LogWarning("Failed to load  audioClip = null!");
                                PlayStreamAudioCo = null;
                                yield break;
                            }

                            // Keeps waiting until the clip reports Loaded or the download reaches
                            // 100 percent.
                            while (string.IsNullOrEmpty(uwr.error) && !uwr.isDone) {
                                float progress = uwr.downloadProgress;
                                OnLoadProgress?.Invoke(progress * 100);

                                if (clip.loadState == AudioDataLoadState.Loaded || progress >= 1) break;
                                if (iteration++ > 18000) break;
                                yield return null;
                            }

                            if(string.IsNullOrEmpty(uwr.error)) {
                                if (isNewClip)
                                {
                                    backgroundAudio.audioSource.clip = clip;
                                    if (DEBUG) Dbg.Log("************* -----> SET NEW CLIP !!! ", Color.magenta);

                                    // playTime is applied only to a local file that starts paused
                                    // and only when it lies inside the clip; otherwise a pending
                                    // playTime resets the position to 0.
                                    if (isExists)
                                    {
                                        clipIsLoaded?.Invoke(true);
                                        if (playTime > 0f)
                                        {
                                            if (isSetPause && playTime < backgroundAudio.audioSource.duration)
                                            {
                                                backgroundAudio.audioSource.time = playTime;
                                                if (DEBUG) Dbg.Log("MUSICSCENE NEW PLAY ************* -----> start playTime =  " + playTime, Color.magenta);
                                            }
                                            else
                                            {
                                                backgroundAudio.audioSource.time = 0;
                                            }
                                            playTime = 0;
                                        }
                                    }
                                }
                                if(backgroundAudio.audioSource.clip != null && backgroundAudio.audioSource.clip.frequency < 44100)
                                {
                                    Dbg.LogWarning("!!!! PlayNewMusic frequency = " + backgroundAudio.audioSource.clip.frequency + "  audioPath = " + path, Color.yellow);
                                }
                                if (DEBUG)
                                {
                                    var ts = TimeSpan.FromSeconds(backgroundAudio.audioSource.duration);
                                    Dbg.Log($"---- duration : {ts.Minutes}m. {ts.Seconds}s. {ts.Milliseconds}", Color.magenta);
                                }
                                if (DEBUG)
                                {
                                    AudioClip tempClip = backgroundAudio.audioSource.clip;
                                    var ts1 = TimeSpan.FromSeconds(tempClip.samples / tempClip.frequency);
                                    Dbg.Log($"--- duration from samples: {ts1.Minutes}m. {ts1.Seconds}s. {ts1.Milliseconds}", Color.cyan);
                                    Dbg.Log($"channels         {tempClip.channels}", Color.cyan);
                                    Dbg.Log($"frequency        {tempClip.frequency}", Color.cyan);
                                    Dbg.Log($"duration         {tempClip.length}", Color.cyan);
                                    Dbg.Log($"loadState        {tempClip.loadState}", Color.cyan);
                                    Dbg.Log($"loadType         {tempClip.loadType}", Color.cyan);
                                    Dbg.Log($"preloadAudioData {tempClip.preloadAudioData}", Color.cyan);
                                    Dbg.Log($"samples          {tempClip.samples}", Color.cyan);
                                }
                                // Clips that are not stories go to the music mixer group, and
                                // loading any clip turns music on.
                                if (!isStory) backgroundAudio.audioSource.outputGroup = soundControl.musicGroup;
                                Settings.MusicOn = true;

                                if (isNewClip)
                                {
                                    // With isFadeOut the clip starts at volume 0.05 and fades over
                                    // 0.5 s to the music volume.
                                    backgroundAudio.PlayAudio(null, !isStory && isExists, AudioControlBase.AudioKind.Music, 
                                        isFadeOut ? 0.05f : 1 );
                                    if (isFadeOut)
                                    {
                                        backgroundAudio.audioSource.DoFade(backgroundAudio.GetVolume(AudioControlBase.AudioKind.Music), 0.5f);
                                    }
                                    ForPlay?.Invoke(isExists); 
                                    if (DEBUG) Dbg.Log("************* -----> PlayMusic !!! ", Color.magenta);
                                    
                                }
                                else
                                {
                                    OnSetIconPlayStay?.Invoke();
                                }
                                if (backgroundAudio.audioSource.isPlaying) isSetStop?.Invoke(false);

                                OnPlayProgress?.Invoke(true);
                                // For a clip that starts paused, the progress display is refreshed
                                // if the clip has a position, and then the pause callbacks fire.
                                if (isSetPause)
                                {
                                    if (backgroundAudio.audioSource.clip != null
                                        && backgroundAudio.audioSource.time > 0)
                                    {
                                        backgroundAudio.UpdateProgress();   
                                    }
                                   
                                    OnPlayProgress?.Invoke(false);
                                    ForPause?.Invoke();
                                    if (Settings.MusicOn) musicButtonSetEnable?.Invoke();
                                    if (DEBUG) Dbg.Log("************* -----> SET PAUSE !!! ", Color.magenta);
                                    
                                }

                                // Waits for full decoding. A Failed state stops the wait and keeps
                                // the bytes from being saved.
                                bool failed = false;
                                while (backgroundAudio.audioSource.clip != null
                                    && backgroundAudio.audioSource.clip.loadState != AudioDataLoadState.Loaded && iteration++ < 9000 && string.IsNullOrEmpty(uwr.error)) {
                                    yield return null;
                                    if (backgroundAudio.audioSource.clip.loadState == AudioDataLoadState.Failed)
                                    {
                                        failed = true;
                                        break;
                                    }
                                }

                                if(string.IsNullOrEmpty(uwr.error)) {
                                    while (string.IsNullOrEmpty(uwr.error) && !uwr.isDone)
                                    {
                                        var progress = uwr.downloadProgress;
                                        OnLoadProgress?.Invoke(progress * 100);
                                        if (iteration % 60 == 0)
                                            Dbg.LogDebug(
                                                $"4 www progress={progress} clip dur={backgroundAudio.audioSource.duration} time={(isExists ? backgroundAudio.audioSource.time : 0)} isPl={backgroundAudio.audioSource.isPlaying}",
                                                Color.green);
                                        if (progress >= 1) break;
                                        if (iteration++ > 21600) break;
                                        yield return null;
                                    }

                                    if (string.IsNullOrEmpty(uwr.error)) {
                                        if (!failed && uwr.isDone && string.IsNullOrEmpty(uwr.error)) {
                                            // Keeps remote downloads larger than 15000 bytes that
                                            // finished within 9000 frames. The bytes wait in
                                            // lastDownloadedBytes until StoreWWWBytesIntoFile
                                            // runs, which happens here when the music screen is
                                            // open.
                                            var bytes = isExists ? null : uwr.downloadHandler.data;

                                            if (!isExists && bytes != null && bytes.Length > 15000 && iteration < 9000)
                                            {
                                                lastDownloadedBytes = bytes;
                                                lastDownloadedPath = path;

                                                if (_isMusicOpen)
                                                    StoreWWWBytesIntoFile();
                                            }

                                            // The loop setting is applied only to local files, and
                                            // isLoopLast copies it for the native hand-back.
                                            if (isExists)
                                            {
                                                backgroundAudio.audioSource.loop = isLoop;
                                                if (!isStory) isLoopLast = isLoop;
                                            }

                                            if (!isStory && isExists && isNewClip && !isSetPause)
                                            {
                                                backgroundAudio.audioSource.time = 0;
                                            }

                                            clipIsLoaded?.Invoke(true);

                                            if (!isStory && !String.IsNullOrEmpty(path) && _isMusicOpen && !notSetAsBackgrd)
                                            {
                                                // if not - it is a music sample from music scene
                                                SetBackgroundMusicForPlay(path, !isStory);
                                            }
                                            // fix dur after get duration

                                            if ((!isExists && _isMusicOpen) && isOgg)
                                            {
                                                FixDurationOggFileIfNeed(path);
                                            }
                                        }

                                        // A value of -1 tells the progress listener that loading
                                        // has ended.
                                        OnLoadProgress?.Invoke(-1);

                                        PlayStreamAudioCo = null;
                                        
                                        yield break;
                                    }
                                }
                            }
                        }
                    }


                    // Reached on an error, a timeout or a download that stalled; the message
                    // includes the frame count and the done state.
                    Cyvibex.IO.DownloadScript.ReportWWWErrorIfNeeded(url,
                        uwr.error, "audio, TO=" + iteration + " done=" + uwr.isDone);
                    DownloadScript.DownloadFailedCheckNetworkMessage("music download error", onHomeSceneOnly: false);
                    PlayStreamAudioCo = null;
                }
            }
        }

        /// <summary>
        /// Set when the duration read starts, so SetMusicOpen does not start it twice for one load;
        /// reset at the start of every load.
        /// </summary>
        private bool isLastDurationFixed = false;
        
        void FixDurationOggFileIfNeed(string path)
        {
            StartCoroutine(FixDurationOggFileIfNeedIe(path));
        }

        /// <summary>
        /// Reloads the whole ogg file from disk without streaming to read its full length, and
        /// passes that length to backgroundAudio.FixDuration. Does nothing unless the file exists
        /// and ends in lowercase ".ogg".
        /// </summary>
        IEnumerator FixDurationOggFileIfNeedIe(string path)
        {
            if (Storage.FileExists(path) && path.EndsWith(".ogg"))
            {
                isLastDurationFixed = true;
                yield return null;
                var diskPath = Storage.DiskFilePrefix + Storage.directory + path;
                using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(diskPath, AudioType.OGGVORBIS))
                {
                    DownloadHandlerAudioClip dHA = new DownloadHandlerAudioClip(diskPath, AudioType.OGGVORBIS);
                    www.downloadHandler = dHA;
                    yield return www.SendWebRequest();
                    if (string.IsNullOrEmpty(www.error) && www.isDone)
                    {
                        var duration = dHA.audioClip.length;
                        Dbg.Log("DUR = " + duration, Color.magenta);
                        if (duration > 0)
                        {
                            backgroundAudio.FixDuration(duration);
                            Dbg.Log("DUR fixed set duration for ogg files  dur = " + duration, Color.magenta);
                        }
                    }
                    else
                    {
                        Dbg.LogWarning("Get fixDur www.error = " + www.error);
                    }
                }
            }
        }

        //*** psylist releted methods*/
        #region Playlist_methods

        private List<string> playList = new List<string>();

        /// <summary>
        /// Number of saved playlist entries.
        /// </summary>
        public int PlayListLength => playList.Count;

        /// <summary>
        /// Returns the first run of digits in the file name, or empty if there is none. Example:
        /// "songs/track12_v3.ogg" gives "12".
        /// </summary>
        public string GetMusicIdxFromPath(string audioPath)
        {
            return Regex.Match(Path.GetFileNameWithoutExtension(audioPath), @"\d+").Value;
        }

        /// <summary>
        /// Rebuilds playList from the ';'-joined Settings string, skipping empty entries such as
        /// the trailing one that SaveToPlayList writes, and shuffles it in Shuffle mode.
        /// </summary>
        void GetFromPlayList()
        {
            playList.Clear();
            var strList = Settings.BackgroundAudioPlayList.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (strList != null)
            {
                for (int i = 0; i < strList.Length; i++)
                {
                    playList.Add(strList[i]);
                }

                if (playingListMode == PlayMode.Shuffle) ShufflePlayList();
            }
            else
            {
                PlayingListMode = PlayMode.One; // switch off
            }
        }

        /// <summary>
        /// Replaces playList and stores the paths joined with a trailing ';'. Example: ["a.ogg",
        /// "b.ogg"] is stored as "a.ogg;b.ogg;".
        /// </summary>
        public void SaveToPlayList(string[] audioPaths)
        {
            playList.Clear();
            var playListStr = string.Empty;

            for (int i = 0; i < audioPaths.Length; i++)
            {
                var path = audioPaths[i];
                playList.Add(path);

                playListStr += path + ";";
            }

            Settings.BackgroundAudioPlayList = playListStr;
        }

        public void ResetPlayList()
        {
            playList.Clear();
            // Clears both the list in memory and the stored string.
            Settings.BackgroundAudioPlayList = string.Empty;
        }

        /// <summary>
        /// Fisher–Yates shuffle, run only when backgrdMusicController.mediaPlayer is null; with a
        /// media player, Shuffle mode picks random album indexes instead.
        /// </summary>
        public void ShufflePlayList()
        {
            if (backgrdMusicController.mediaPlayer == null) {
                var rnd = new System.Random();
                int n = playList.Count;
                while (n > 1) {
                    n--;
                    int k = rnd.Next(n + 1);
                    string value = playList[k];
                    playList[k] = playList[n];
                    playList[n] = value;
                }
            }
        }

        /// <summary>
        /// Returns the entry after audioPath, wrapping from the last to the first. Example: with
        /// the list [a, b, c], path c gives a. A path that is not in the list is returned
        /// unchanged.
        /// </summary>
        public string GetNextFromPlayList(string audioPath)
        {
            var result = audioPath;
            var item = audioPath;

            int idx = playList.IndexOf(item);
            if (idx > -1)
            {
                int nextIdx = idx >= playList.Count - 1 ? 0 : idx + 1;
                result = playList[nextIdx];
            }

            return result;
        }
        #endregion Playlist_methods

        void OnEnable()
        {
            // The subscription lasts only while the component is enabled, so app pause events are
            // ignored while it is disabled.
            AppStateController.OnAppStateChangeEvent += OnAppStateChangeEvent;
        }

        void OnDisable()
        {
            AppStateController.OnAppStateChangeEvent -= OnAppStateChangeEvent;
        }

        #region Audio Callbacks

        /// <summary>
        /// UI callbacks, all set together by SubscribeOnPlayStreamEvents; each is invoked with ?.
        /// so unset ones are skipped.
        /// </summary>
        private Action<bool> ForPlay;
        private Action ForPause;
        private Action OnSetIconPlayStay;

        private Action musicButtonSetEnable;
        private Action<float> OnLoadProgress;
        private Action<bool> OnPlayProgress;
        private Action<bool> clipIsLoaded;
        private Action<bool> isSetStop;
        
        /// <summary>
        /// Replaces all eight callbacks at once, so a later call overwrites an earlier subscriber.
        /// </summary>
        public void SubscribeOnPlayStreamEvents(Action<bool> OnPlayCallback, Action OnPauseCallback, Action OnSetIconPlayStay
            , Action musicButtonSetEnable, Action<float> OnLoadProgress, Action<bool> OnPlayProgress, Action<bool> clipIsLoaded, Action<bool> isSetStop)
        {
            ForPlay = OnPlayCallback;
            ForPause = OnPauseCallback;
            this.OnSetIconPlayStay = OnSetIconPlayStay;
            this.musicButtonSetEnable = musicButtonSetEnable;
            this.OnLoadProgress = OnLoadProgress;
            this.OnPlayProgress = OnPlayProgress;
            this.clipIsLoaded = clipIsLoaded;
            this.isSetStop = isSetStop;
        }

        #endregion Audio Callbacks
    }
}
