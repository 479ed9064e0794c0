/*
 * Sound-effect controller built on AudioControlBase, holding inspector slots for UI and lesson
 * clips plus the mixer groups. Awake switches StopAudio to stop-and-clear mode, sets the kind to
 * Sound, resolves the Music, Voiceover and Voiceover2 groups by name, and loads the main theme
 * from Resources.
 */
using UnityEngine;
using UnityEngine.Audio;


public class AudioSoundControl : AudioControlBase {
    public AudioClip[] notes = new AudioClip[8];
    public AudioClip buttonClickDown;
    public AudioClip buttonClickUp;
    public AudioClip[] bells = new AudioClip[3];
    public AudioClip successClip;
    public AudioClip failureClip;
    public AudioClip lessonFinishedClip;
    public AudioClip lessonSuccessLoop;
    public AudioClip[] swipes = new AudioClip[3];
    public AudioClip slideDown;
    public AudioClip slideUp;
    public AudioClip letterSuccess;
    public AudioClip letterFailure;
    public AudioClip penScratch;
    public AudioClip scratchingClip;
    public AudioClip dragSound;
    public AudioClip submarineSound;
    public AudioClip bubbleApear;
    public AudioClip magicMallet;
    public AudioClip toggling;
    public AudioClip taskReady;
    public AudioClip smallHit;
    public AudioClip bonusEarned;
    public AudioClip newRecord;
    public AudioClip coin;
    public AudioClip[] pageFlip = new AudioClip[4];
    private AudioClip mainTheme;
    public AudioMixer masterMixer;
    public AudioMixerGroup musicGroup;
    /// <summary>
    /// Target of the base class's PlayClipAt when isSendForDuck is set.
    /// </summary>
    public AudioMixerGroup voiceGroup2;
    public AudioMixerGroup voiceGroup;

    public AudioClip mainThemeLoop {
        get {
            return mainTheme;
        }
    }

    void Awake()
    {
        streamMode = false;
        this.audioKind = AudioKind.Sound;
        // Takes the first group whose path matches; an empty match array throws here.
        musicGroup = masterMixer.FindMatchingGroups("Music")[0];
        voiceGroup = masterMixer.FindMatchingGroups("Voiceover")[0];
        voiceGroup2 = masterMixer.FindMatchingGroups("Voiceover2")[0];
        mainTheme = Resources.Load<AudioClip>("Sounds/mainTheme");
    }
}
