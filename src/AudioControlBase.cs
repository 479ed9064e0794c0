/*
 * Wraps one streaming audio source, plus short-lived one-shot sources, behind a per-kind volume
 * and a settings check, so each play picks its volume from AudioKind and only starts if that kind
 * is switched on. PlayAudio sets the clip, volume and mute state, starts playback if allowed, then
 * calls FixDuration to record the duration that UpdateProgress divides by. Each frame, Update
 * turns that progress into a percentage for Music. Past the shared listenedThreshold it counts a
 * play and unlocks achievements. Near the end it moves the background music controller to the next
 * or same track. For Voiceover, Update fires the OnEndPlay callback once when playback stops.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using Cyvibex.Common;
using Cyvibex.Controllers;
using Cyvibex.Utils;
using Cyvibex.Models;
using Cyvibex.Models.TaskParts;
using Cyvibex.IO;
using Cyvibex.TaskScripts;

public class AudioControlBase : MonoBehaviour {
    /// <summary>
    /// The kind chooses both the volume field read by GetVolume and the setting checked by
    /// IsMayPlay.
    /// </summary>
    public enum AudioKind
    {
        Voiceover,
        Sound,
        Music,
        Bell
    }
    /// <summary>
    /// Index of the clip last played by PlayRandomAudio, used to avoid repeating it on the next
    /// call.
    /// </summary>
    protected int audioIndex;
    /// <summary>
    /// Static, so it is shared by every instance; it is the volume used by the one-argument
    /// PlayNewAudioOnce.
    /// </summary>
    protected static float staticSoundVolume = 0.2f;
    /// <summary>
    /// Set when the instance is constructed: 0.7 for the ElriRa flavor and 0.8 for any other.
    /// </summary>
    public float musicVolume_ = ((AppConfig.flavor == AppConfig.Flavor.ElriRa) ? 0.7f : 0.8f);
    public float soundVolume_ = 0.1f;
    public float bellVolume_ = 0.1f;
    public float voiceoverVolume_ = 1f;
    private StreamingAudioSourceInterop _audioSource;
    private GameObject OneShotAudiosObj;
    private AudioKind audioSourceKind;
    /// <summary>
    /// Copied into the mute flag of every source started afterwards; MuteAll applies it immediately
    /// only to the main source, and only while it plays.
    /// </summary>
    private bool _muteAll = false;
    /// <summary>
    /// When set, PlayClipAt routes its one-shot sources to the soundControl voiceGroup2 mixer
    /// group.
    /// </summary>
    public bool isSendForDuck;
    /// <summary>
    /// StopAudio destroys the streaming source when true, or stops it and clears its clip when
    /// false; AudioSoundControl sets false in Awake.
    /// </summary>
    public bool streamMode = true;
    /// <summary>
    /// Ids of the streaming sources started through PlayNewAudioSourceOnce, kept so they can be
    /// paused or resumed by id.
    /// </summary>
    private List<int> audioSorceIdxs = new List<int>();

    public bool isMuteAll {
        get {
            return _muteAll;
        }
    }

    public AudioKind audioKind
    {
        get { return audioSourceKind; }
        set { audioSourceKind = value; }
    }
    public StreamingAudioSourceInterop audioSource
    {
        get { return _audioSource; }
        set { _audioSource = value; }
    }

    public AudioControlBase()
    {
    }

    public float PlayKeyAudio(storyFrame[] frames, string key)
    {
        List<string> keys = new List<string>();
        keys.Add(key);
        return PlayKeyAudio(frames, keys, false);
    }

    /// <summary>
    /// Finds the first frame whose phraseText is in keys and plays only the span between its
    /// timestamps, returning the span length. It returns -1 when frames is null and 0 when nothing
    /// matches or there is no source. In test mode 0.1 s is trimmed from each end, so a frame
    /// spanning 2.0 to 3.5 plays 2.1 to 3.4 and returns 1.3.
    /// </summary>
    public float PlayKeyAudio(storyFrame[] frames, List<string> keys, bool testMode = false)
    {
        int foundIdx = -1;
        if (frames == null) return -1f;
        for (int i = 0; i < frames.Length; i++)
        {
            if (keys.Contains(frames[i].phraseText))
            {
                if (testMode)
                {
                    Dbg.LogShowOnScreen("AudioKey " + frames[i].phraseText + " found - PLAY", Color.green);
                }
                foundIdx = i;
                break;
            }
        }
        if (foundIdx >= 0 && audioSource != null)
        {
            float start = frames[foundIdx].start_timestamp + (testMode? 0.1f:0f);
            float end = frames[foundIdx].end_timestamp - (testMode ? 0.1f : 0f);
            audioSource.Play(start, end);
            return end - start;
        }
        else
        {
            // The joined key list, such as "a; b; ", is only used in the warning, which is shown
            // only while the dev panel is open.
            string keyv = "";
            for (int k = 0; k < keys.Count; k++)
            {
                keyv += keys[k] + "; ";
            }

            if (DevPanel.IsInstance && DevPanel.Instance.IsPanelShown) {
                Dbg.LogDevWarning("AudioKey " + keyv + "  not found!", "AudioKey not found!", "AudioKey", true);
            }
        }
        return 0f;
    }

    /// <summary>
    /// A newVolume of -1 means use the kind's configured volume. The kind passed here is stored, so
    /// the later one-shot and PlayNewAudio calls are checked and sized by it too.
    /// </summary>
    public void PlayAudio(AudioClip audioClip, bool loop = false, AudioKind audioKind = AudioKind.Sound, float newVolume = -1f)
    {
        if (_audioSource == null) return;
        this.audioSourceKind = audioKind;
        _audioSource.loop = loop;
        _audioSource.volume = (newVolume == -1) ? GetVolume(this.audioSourceKind) : newVolume;
        _audioSource.mute = _muteAll;

        // Plays from the start when no clip is passed (replay current), when the source has no
        // clip, or when the new clip is a different object by instance id. When the same clip is
        // passed again it only starts if not already playing, so repeated calls do not restart it.
        if (audioClip == null ||
                (audioClip != null && _audioSource.clip == null) ||
                (audioClip != null && _audioSource.clip.GetInstanceID() != audioClip.GetInstanceID())) {
            if (audioClip != null)
            {
                _audioSource.clip = audioClip;
            }

            if (IsMayPlay(audioSourceKind)) {
                _audioSource.Play();
            }
        }
        else if (IsMayPlay(audioSourceKind) && !_audioSource.isPlaying) {
            _audioSource.Play();
        }
        // Must follow the clip assignment, because it reads the clip's frequency; without a clip
        // the previous fixedDur is kept.
        FixDuration();

        // Only music that actually started updates the last-play time, keyed by the file name
        // taken from the source URL.
        if (audioKind == AudioKind.Music && _audioSource.isPlaying) {
            MediaIcon.RefreshLastPlayTime(Storage.GetFileName(_audioSource.Url));
        }
    }
    /// <summary>
    /// Replays the current clip with the last stored kind and its configured volume.
    /// </summary>
    public void PlayAudio(bool loop = false) {
        PlayAudio(null, loop, audioSourceKind);
    }

    public void PlayAudio(bool loop, float newVolume) {
        PlayAudio(null, loop, audioSourceKind, newVolume);
    }

    public bool IsPlaying()
    {
        if (_audioSource == null) return false;
		return _audioSource.isPlaying;
	}

    public bool IsPausing() {
        if (_audioSource == null) return false;
        return _audioSource.isPausing;
    }

    /// <summary>
    /// In stream mode the source is destroyed and nulled, so the other methods do nothing until
    /// audioSource is assigned again. Otherwise clearing the clip makes the next PlayAudio treat
    /// any clip as new.
    /// </summary>
    public void StopAudio() {
        if (_audioSource == null) return;
        if (streamMode)
        {
            _audioSource.Destroy();
            _audioSource = null;
        }
        else
        {
            _audioSource.Stop();
            _audioSource.clip = null;
        }
    }

    /// <summary>
    /// With a fade, the volume is faded to 0, then the source is paused and the saved volume
    /// restored, so unpausing plays at the old level. The callback runs only on this faded path;
    /// with no fade, or when nothing is playing, it is not called.
    /// </summary>
    public void PauseAudio(float fadeDur = 0f, Action callback = null)
    {
        if (_audioSource == null) return;
        if (_audioSource.isPlaying) {
            float vol = _audioSource.volume;
            if (fadeDur == 0f) {
                _audioSource.Pause();
            }
            else {
                _audioSource.DoFade(0f, fadeDur, () => {
                    _audioSource.Pause();
                    _audioSource.volume = vol;
                    if (callback != null) {
                        callback();
                    }
                });
            }
        }
    }

    /// <summary>
    /// Resumes only a paused source whose kind is still allowed, so switching music off in settings
    /// keeps it paused.
    /// </summary>
    public void UnPauseAudio()
    {
        if (audioSource != null && IsMayPlay(audioSourceKind) && !audioSource.isPlaying && audioSource.isPausing) {
            audioSource.UnPause();
        }
    }

    public void MuteAll(bool mute) {
        _muteAll = mute;
        if (audioSource != null && audioSource.isPlaying) {
            audioSource.mute = mute;
        }
    }

    /// <summary>
    /// Adds a new AudioSource component to parenObj, or this object when null, on every call. With
    /// a null clip, or a kind that is switched off, the component is returned idle and without a
    /// clip. Played sources loop; with autoDestruct the component is removed after one clip length.
    /// </summary>
    public AudioSource PlayNewAudio(AudioClip audioClip, float volume = -1f, bool autoDestruct = false, GameObject parenObj = null)
    {
        if (parenObj == null) {
            parenObj = this.gameObject;
        }
        AudioSource audioSourceNew = parenObj.AddComponent<AudioSource>();
        if (audioClip != null && IsMayPlay(audioSourceKind)) {
            audioSourceNew.clip = audioClip;
            audioSourceNew.mute = _muteAll;
            audioSourceNew.Play();
            audioSourceNew.volume = (volume == -1) ? GetVolume(audioSourceKind) : volume;
            audioSourceNew.loop = true;
            if (autoDestruct) {
                Destroy(audioSourceNew, audioSourceNew.clip.length);
            }
        }
        return audioSourceNew;
    }

    /// <summary>
    /// Uses soundVolume_ rather than the current kind's volume.
    /// </summary>
    public AudioSource PlayNewAudio(AudioClip audioClip, bool autoDestruct)
    {
        return PlayNewAudio(audioClip, soundVolume_, autoDestruct);
    }

    public AudioSource PlayNewAudioLoop(AudioClip audioClip)
    {
        return PlayNewAudio(audioClip, soundVolume_, false);
    }

    /// <summary>
    /// -1 falls back to the current kind's volume; the clip is placed at the world origin.
    /// </summary>
    public void PlayNewAudioOnce(AudioClip audioClip, float newVolume = -1f)
    {
        PlayClipAt(audioClip, newVolume, Vector3.zero);
    }

    public void PlayNewAudioOnce(AudioClip audioClip)
    {
        PlayNewAudioOnce(audioClip, staticSoundVolume);
    }

    /// <summary>
    /// Lazily creates a shared OneShotAudiosObj container, then a child object per clip that is
    /// destroyed after clip.length seconds. The container itself is kept for later clips.
    /// </summary>
    public void PlayClipAt(AudioClip clip, float newVolume, Vector3 pos)
    {
        if (clip != null && IsMayPlay(audioSourceKind)) {
            if (OneShotAudiosObj == null) {
                OneShotAudiosObj = new GameObject("OneShotAudiosObj");
            }

            GameObject tempGO = new GameObject("One Shot Audio");
            tempGO.transform.SetParent(OneShotAudiosObj.transform);
            tempGO.transform.position = pos; 
            AudioSource tempSource = tempGO.AddComponent<AudioSource>();
            if (isSendForDuck) {
                tempSource.outputAudioMixerGroup = CyvibexController.soundControl.voiceGroup2;
            }
            tempSource.clip = clip;
            tempSource.volume = (newVolume == -1) ? GetVolume(audioSourceKind) : newVolume;
            tempSource.mute = _muteAll;
            tempSource.loop = false;
            tempSource.PlayOneShot(clip);
            Destroy(tempGO, clip.length);
        }
    }

    /// <summary>
    /// Fills the array from Resources if its first slot is empty, then draws random indices until
    /// one differs from the last played, unless there is only one clip. For example, with 3 clips
    /// and last index 1, draws repeat until 0 or 2 comes up, since the upper bound of Random.Range
    /// is exclusive for ints.
    /// </summary>
    public void PlayRandomAudio(AudioClip[] audioClips, string name, float newVolume = -1f)
    {
        int audioNext;
        audioClips = LoadAudioArray(audioClips, name);
        for (audioNext = UnityEngine.Random.Range(0, audioClips.Length); audioClips.Length > 1 && audioNext == this.audioIndex; audioNext = UnityEngine.Random.Range(0, audioClips.Length))
        {
        }
        this.PlayNewAudioOnce(audioClips[audioNext], newVolume);
        this.audioIndex = audioNext;
    }

    public void PlayRandomAudio(AudioClip[] audioClips, string name)
    {
        // Defaults to the bell volume.
        PlayRandomAudio(audioClips, name, bellVolume_);
    }

    /// <summary>
    /// Plays a caller-owned streaming source with this object's volume and mute state, records its
    /// Id once (duplicates are skipped) and returns it.
    /// </summary>
    public int PlayNewAudioSourceOnce(StreamingAudioSourceInterop audioSorceI, float newVolume = -1f) {
        audioSorceI.volume = (newVolume == -1f) ? GetVolume(audioSourceKind) : newVolume;
        audioSorceI.mute = _muteAll;
        audioSorceI.Play();
        int ret = audioSorceI.Id;
        if (!audioSorceIdxs.Contains(ret)) {
            audioSorceIdxs.Add(ret);
        }
        return ret;
    }

    /// <summary>
    /// Clears the tracked ids and stops coroutines without stopping the sources themselves. The
    /// check uses Unity's overloaded equality, which is false once the component is destroyed.
    /// </summary>
    public void DestroyAllAudioSrsOncePlay() {
        if (this != null) {
            StopAllCoroutines();
            audioSorceIdxs.Clear();
        }
    }

    /// <summary>
    /// True pauses and false resumes each tracked source through the static id-based calls.
    /// </summary>
    public void PauseAllAudioSrsOncePlay(bool value)
    {
        for (int i = 0; i < audioSorceIdxs.Count; i++)
        {
            if (value)
            {
                StreamingAudioSourceInterop.PauseById(audioSorceIdxs[i]);
            }
            else {
                StreamingAudioSourceInterop.UnPauseById(audioSorceIdxs[i]);
            }
        }
    }

    /// <summary>
    /// Loads only when slot 0 is empty, filling slot i from "Sounds/" + name + i. For example, name
    /// "bell" with length 3 loads bell0, bell1 and bell2. Missing clips stay null and are logged.
    /// The passed array is filled in place, so later calls skip loading.
    /// </summary>
    private AudioClip[] LoadAudioArray(AudioClip[] clipArray, string name) {
        if (clipArray[0] == null) {
			int audioArrayLength = clipArray.Length;
            for (int i = 0; i < audioArrayLength; ++i) {
                string audioPath = "Sounds/" + name + i;
				AudioClip audio = Resources.Load<AudioClip>(audioPath);
                if (audio != null) {
                    clipArray[i] = audio;
                } else {
                    Debug.Log("AudioClip: " + audioPath + " not found!");
                }
            }
        }
        return clipArray;
    }

    /// <summary>
    /// Any kind outside the four cases gets 1.
    /// </summary>
    public float GetVolume(AudioKind audioKind) {
        float volume = 1f;
        switch (audioKind) {
            case AudioKind.Voiceover:
                volume = voiceoverVolume_;
                break;
            case AudioKind.Sound:
                volume = soundVolume_;
				break;
            case AudioKind.Music:
                volume = musicVolume_;
				break;
            case AudioKind.Bell:
                volume = bellVolume_;
                break;
        }
        return volume;
    }

    /// <summary>
    /// Voiceover is always allowed; Sound and Bell follow SoundOn, and Music follows MusicOn.
    /// </summary>
    private bool IsMayPlay(AudioKind audioKind) {
        bool isMayPlay = false;
        switch (audioKind) {
            case AudioKind.Voiceover:
                isMayPlay = true;
                break;
            case AudioKind.Sound:
                isMayPlay = Settings.SoundOn;
                break;
            case AudioKind.Music:
                isMayPlay = Settings.MusicOn;
                break;
            case AudioKind.Bell:
                isMayPlay = Settings.SoundOn;
                break;
        }
        return isMayPlay;
    }

    /// <summary>
    /// Stays -1 until FixDuration runs with a clip; UpdateProgress divides by it.
    /// </summary>
    private float fixedDur = -1f;
    public float FixedDur {
        get {
            return fixedDur;
        }
    }

    /// <summary>
    /// A positive forceDur replaces the source duration, and clips at 22050 Hz have the result
    /// halved. For example, a duration of 120 gives 60 at 22050 Hz and 120 at 44100 Hz.
    /// </summary>
    public void FixDuration(float forceDur = 0f) {
        float freqDivider = _audioSource.clip == null ? 1f : _audioSource.clip.frequency == 22050 ? 2f : 1f;
        if (audioSource.clip != null) {
            fixedDur = ((forceDur > 0f)? forceDur : audioSource.duration) / freqDivider;
        }
    }

    /// <summary>
    /// Static and written by every instance's Start from the feature value, with a default of 75
    /// percent.
    /// </summary>
    private static int listenedThreshold;
    public static int ListenedThreshold {
        get {
            return listenedThreshold;
        }
    }

    void Start() {
        listenedThreshold = Features.GetInt("audioContentListenedThreshold", 75);
    }

    /// <summary>
    /// Starts true so no play is counted until progress has passed through the re-arm window just
    /// below the threshold.
    /// </summary>
    private bool counted = true;
    public int playProgress;
    /// <summary>
    /// Returns the last computed percentage; it is only recomputed while playing below 99 percent,
    /// and the else branch handles the end of a track.
    /// </summary>
    public int UpdateProgress() {
        if (audioSource.isPlaying && audioSource.time / fixedDur < 0.99f) 
        {
            // For example, a time of 30 s with fixedDur 60 gives ceil(50) + 1 = 51. The step below
            // folds a result of 100 back to 0.
            playProgress = Mathf.CeilToInt((audioSource.time / fixedDur) * 100f) + 1;
            //ITP-806 reset percentage to zero after first play
            playProgress -= (int)(100f * Mathf.FloorToInt(playProgress / 100f));
        } else {
            // audioSourceLooping is true for sources that do not loop or that stream.
            bool audioSourceLooping = audioSource != null && (!audioSource.loop || audioSource.IsStream);
            // Continues only when the source is not paused, the background controller's
            // PlayStreamAudioCo is not running, the duration is known and a clip is set.
            if (audioSource != null && audioSourceLooping && !audioSource.isPausing && CyvibexController.backgrdMusicController.PlayStreamAudioCo == null &&
                fixedDur > 0f && audioSource.clip != null) {
                    // when playing in stream in loop - it needs to go to start
                    if (audioSource.time == 0f || (audioSource.time / fixedDur > 0.9f)) {
                        // In list mode the next path is chosen, set, reported to OnEndPlay, and
                        // the background audio is stopped and restarted on it. In One mode the
                        // current track is replayed.
                        BackgrdMusicController bmc = CyvibexController.backgrdMusicController;
                        if (bmc != null && !string.IsNullOrEmpty(bmc.backgrdAudioPath)) {
                            bool oneMode = bmc.PlayingListMode == BackgrdMusicController.PlayMode.One;
                            string backgrdPath = bmc.backgrdAudioPath;
                            if (!oneMode) {
                                backgrdPath = bmc.GetNextFromPlayList(backgrdPath);
                                bmc.SetBackgroundMusicForPlay(backgrdPath, false, true);
                            }
                            if (OnEndPlay != null && !oneMode) {
                                OnEndPlay(bmc.backgrdAudioPath);
                            }
                            // Skipped when an audio story is playing with stopAudioStoryOnEnd set.
                            if (!bmc.IsAudioStory || !bmc.stopAudioStoryOnEnd) {
                                if (!oneMode) {
                                    CyvibexController.backgroundAudio.StopAudio();
                                }
                                if (oneMode) {
                                    string diskFilePrefix = Storage.DiskFilePrefix;
                                    string diskPrefixDir = diskFilePrefix + Storage.directory;
                                    string protoHttp = Storage.ApiProto + "://";
                                    // Turns the URL back into a storage path: a disk URL loses its
                                    // disk prefix and directory, an http URL goes through
                                    // GetPathFromUrl, and anything else falls back to the
                                    // controller's path.
                                    backgrdPath = (audioSource != null && audioSource.Url.IndexOf(diskFilePrefix) == 0) ? audioSource.Url.Replace(diskPrefixDir, "") :
                                                        ((audioSource != null && audioSource.Url.IndexOf(protoHttp) == 0) ?
                                                            Storage.GetPathFromUrl(audioSource.Url) : bmc.backgrdAudioPath);
                                }
                                bmc.PlayStreamAudio(backgrdPath, false, true, false, true, oneMode);
                            }
                        }
                    }
            }
        }

        return playProgress;
    }

    /// <summary>
    /// Holds a single subscriber; subscribing again replaces the previous one.
    /// </summary>
    Action<string> OnEndPlay = null;
    public void SubscribeOnEndPlay(Action<string> OnEndPlayCallback) {
        OnEndPlay = OnEndPlayCallback;
    }
    public void UnsubscribeOnEndPlay() {
        OnEndPlay = null;
    }

    void Update()
    {
        if (audioSource != null && audioKind == AudioKind.Music) {
            int progressV = UpdateProgress();

            //because of IL2CPP uri of clip was the same for several tracks (different 'name' argument)
            if (!string.IsNullOrEmpty(audioSource.Url)) {
                // For example, a URL ending in "/song.mp3?x=1" gives "song.mp3"; a '?' at position
                // 0 is not stripped.
                string fileName = audioSource.Url.Substring(audioSource.Url.LastIndexOf("/") + 1);
                int indOfQuest = fileName.IndexOf("?");
                if (indOfQuest > 0) {
                    fileName = fileName.Substring(0, indOfQuest);
                }
                // Counts at most once per crossing of the threshold. A count stored in PlayerPrefs
                // under the file name takes precedence, but is read once and deleted; otherwise
                // the MediaIcon count is used, then incremented and saved there.
                if (progressV >= listenedThreshold && !counted) {
                    int plCount = PlayerPrefs.GetInt(fileName, 0);
                    PlayerPrefs.DeleteKey(fileName);
                    if (plCount <= 0) {
                        plCount = MediaIcon.GetPlayCount(fileName);
                    }
                    plCount++;
                    MediaIcon.SetPlayCount(fileName, plCount);
                    Dbg.LogDebug("------ AudioSource: " + fileName + " listened at " + progressV + "% " + plCount + " times");
                    counted = true;
                    bool isStoryM = true;
                    int coutOfPlayed = 0;
                    // A file not in the current story list is treated as music.
                    List<string> masterArr = ShopScene.StoryListCurrent;
                    if (!masterArr.Contains(fileName)) {
                        masterArr = ShopScene.MusicListCurrent;
                        isStoryM = false;
                    }
                    int sizeOfMasterArr = masterArr.Count;
                    // Counts the tracks in the chosen list that have been played at least once.
                    for (int i = 0; i < sizeOfMasterArr; i++) {
                        if (MediaIcon.GetPlayCount(masterArr[i]) > 0) {
                            coutOfPlayed++;
                        }
                    }
                    Dbg.LogDebug("------" + (isStoryM? "Stories": "Musics") + " count: " + sizeOfMasterArr + " Total number of " + (isStoryM ? "stories" : "Musics") + " listened: " + coutOfPlayed);
                    // Unlocks at exactly 1 and exactly 5 played tracks, then at the whole list.
                    // Because the branches are exclusive, a 5-item list fully played takes the 5
                    // branch and not the collection one. The whole-list branch only reports to
                    // Play Games, and only when signed in.
                    if (coutOfPlayed == 1) {
                        if (isStoryM) {
                            if (PlayGamesScript.signedIn) {
                                PlayGamesScript.UnlockAchievement(GPGSIds.achievement_another_story);
                            }
                            CyvibexController.achievementHandler.UnlockAchievement(CyvibexController.AchievementsIds.AnotherStory, PlayGamesScript.signedIn);
                        } else {
                            if (PlayGamesScript.signedIn) {
                                PlayGamesScript.UnlockAchievement(GPGSIds.achievement_another_music);
                            }
                            CyvibexController.achievementHandler.UnlockAchievement(CyvibexController.AchievementsIds.AnotherSong, PlayGamesScript.signedIn);
                        } 
                    } else if (coutOfPlayed == 5) {
                        if (isStoryM) {
                            if (PlayGamesScript.signedIn) {
                                PlayGamesScript.UnlockAchievement(GPGSIds.achievement_good_listener);
                            }
                            CyvibexController.achievementHandler.UnlockAchievement(CyvibexController.AchievementsIds.GoodListener, PlayGamesScript.signedIn);
                        } else {
                            if (PlayGamesScript.signedIn) {
                                PlayGamesScript.UnlockAchievement(GPGSIds.achievement_good_music_list);
                            }
                            CyvibexController.achievementHandler.UnlockAchievement(CyvibexController.AchievementsIds.GoodMusicList, PlayGamesScript.signedIn);
                        } 
                    } else if (coutOfPlayed == sizeOfMasterArr && sizeOfMasterArr > 0) {
                        if (isStoryM) {
                            if (PlayGamesScript.signedIn) {
                                PlayGamesScript.UnlockAchievement(GPGSIds.achievement_story_collection);
                            }
                        }
                        else {
                            if (PlayGamesScript.signedIn) {
                                PlayGamesScript.UnlockAchievement(GPGSIds.achievement_music_lover);
                            }
                        }
                    }

                    if (coutOfPlayed > 0 && sizeOfMasterArr > 0) {
                        // Integer percent: 3 played of 8 gives 37.
                        int per = 100 * coutOfPlayed / sizeOfMasterArr;
                        if (isStoryM) {
                            CyvibexController.achievementHandler.SetAchievementProgress(CyvibexController.AchievementsIds.StoryCollection, per, false);
                        } else {
                            CyvibexController.achievementHandler.SetAchievementProgress(CyvibexController.AchievementsIds.MusicLover, per, false);
                        }
                    }
                } else if (progressV < listenedThreshold && progressV > (listenedThreshold - 5)) {
                    counted = false;
                }
            }
        }
        // A voiceover is treated as finished once it has advanced past 0 and is neither playing
        // nor paused; the callback fires once and is then cleared.
        if (this.audioKind == AudioKind.Voiceover &&  OnEndPlay != null) {
            if (audioSource != null && audioSource.time > 0f && !audioSource.isPlaying && !audioSource.isPausing) {
                OnEndPlay(audioSource.Url);
                OnEndPlay = null;//once
            }
        }
    }
}
