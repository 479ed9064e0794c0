/*
 * Drives the Spine skeleton on this GameObject: it sets up tracks from animation groups, plays
 * single animations, timed sequences, reverse playback and "next animation of a group" steps
 * chosen by bounding-box name. Spine state events are routed here. An event with an audio path
 * starts a clip on the shared voice-over player, and the clip is recorded against its animation so
 * that completing or stopping that animation stops it. An event with text writes localized text
 * into the follower whose slot matches. The settedAnims table (animation name to track) is shared
 * by every play, stop and query method. InitAnimations must run first, because it hooks the state
 * events and collects the bounding-box followers. After that, every animation start waits for the
 * follower colliders before text fields are placed.
 */
using UnityEngine;
using Spine.Unity;
using System.Collections;
using System;
using System.Collections.Generic;
using Cyvibex.Models.TaskParts;
using Cyvibex.IO;
using System.IO;
using Cyvibex.Utils;
using Cyvibex.TaskScripts.Common;
using Cyvibex.L10n;
using Spine;
using AnimationState = Spine.AnimationState;
using System.Linq;
using static SkeletAnimControl;

public class SkeletAnimControl : MonoBehaviour
{ 
    /// <summary>
    /// Supplies canvasSize and canvasCentre to FitToSize, so it must be assigned before FitToArea
    /// or FitToSize is called.
    /// </summary>
    public SkeletonData skeleton;
    private SkeletonAnimation skeletonAnimation;
    private string currentAnimationName;
    public int currentAnimationInx = 0;
    /// <summary>
    /// Maps an event audio path to a preloaded streaming audio id (an int). It is looked up when an
    /// event fires, and every id in it is destroyed by DestroyAllAudioSrsOncePlay.
    /// </summary>
    public System.Collections.Hashtable audios;
    private float zSpacing = 0.01f; // Spacing between slots
    /// <summary>
    /// Holds the text field objects created by AddAllFields. OnDestroy destroys them, because they
    /// are reparented children that the component does not otherwise track.
    /// </summary>
    private List<GameObject> oTextFields = new();
    /// <summary>
    /// Holds the draw-order signature from the previous LateUpdate. Follower depths are recomputed
    /// only when the current signature differs from it.
    /// </summary>
    private string slotsNamesLast = "";
    private string slotsNames = "";
    /// <summary>
    /// Holds the groups whose skeleton_name equals this object's name or is "any". A group's index
    /// in this list doubles as its track index in PlayNext and SetAnimationToEnd.
    /// </summary>
    private List<animGroup> animGroupSkeleton;
    private animBinding[] animBindings;
    private animFrame[] animFrames;
    /// <summary>
    /// Maps the id of each playing event clip to the name of the animation whose event started it,
    /// so StopSpineAudio can stop the clips of one animation.
    /// </summary>
    private Hashtable spineAudiosForStopIdxs = new();
    BoundingBoxFollower[] followers;
    SkeletonRenderer skeletonRenderer;
    public Vector2 canvasCentre = Vector2.zero;
    /// <summary>
    /// Text queued by SetAnimationToEnd. AddAllFields writes it once and clears it.
    /// </summary>
    private string folderText = "";

    /// <summary>
    /// Each bounding-box name that PlayNext or PlayNext2 matched, recorded once.
    /// </summary>
    private List<string> oBBoxes = new();
    /// <summary>
    /// While this is set, the wait loops in ePlaySequence do not advance their timers.
    /// WaitForSeconds waits elsewhere are not affected.
    /// </summary>
    private bool _pause;
    private bool isInit = false;
    /// <summary>
    /// Text events are ignored until AddAllFieldsCo has placed the text fields.
    /// </summary>
    private bool isAnimationLoadFinished = false;
    /// <summary>
    /// Overwritten by every SetAnimation call from its isMuteSpineAudio argument, so the most
    /// recent SetAnimation decides whether event audio plays. AddAnimation leaves it unchanged.
    /// </summary>
    private bool internalMuteSpineAudio = false;
    private bool muteSpineAudio = false;
    /// <summary>
    /// The last non-pause time scale, which SetPause(false) restores.
    /// </summary>
    private float currentTimeScale;

    /// <summary>
    /// Maps animation name to track index, one entry per name. SetTrackIdx fills it, StopAnim and
    /// StopAnimIm remove single entries, and StopAllAnim empties it.
    /// </summary>
    public Hashtable settedAnims = new Hashtable();

    public SkeletonAnimation SkeletonAnimation { get => skeletonAnimation; }

    // событие окончания анимации с паузой дальнейшего выполнения
    static public event EndSequence OnEndSequence;
    /// <summary>
    /// Raised at the end of ePlaySequence when the crystal data asks for a pause. The argument
    /// passed is then always true.
    /// </summary>
    public delegate void EndSequence(bool pause);

    /// <summary>
    /// A single completion callback. SubscribOnComplete replaces it rather than adding to it.
    /// </summary>
    private System.Action<string> OnCompleteAnim;

    void Start()
    {

    }

    /// <summary>
    /// Returns true so that InitAnimations can store the result in isInit and run this only once.
    /// </summary>
    bool Init()
    {
        InitEvents();
        InitFollowers();
        return true;
    }

    /// <summary>
    /// Needs a SkeletonAnimation on the same object whose state already exists. All four handlers
    /// are attached to that state instance.
    /// </summary>
    public void InitEvents()
    {
        skeletonAnimation = GetComponent<SkeletonAnimation>();
        skeletonAnimation.state.Complete += OnComplete;
        skeletonAnimation.state.Start += OnStart;
        skeletonAnimation.state.End += OnEnd;
        skeletonAnimation.state.Event += HandleAnimationStateEvent;
    }

    public bool MuteSpineAudio { get => muteSpineAudio; set => muteSpineAudio = value; }

    /// <summary>
    /// An event that carries an audio path is treated as audio only. The text branch runs only when
    /// there is no audio path, the fields have been placed, there are followers, and the event has
    /// a name. The event's Int decides the text: 1 shows the translated string, and any other value
    /// clears the field.
    /// </summary>
    public void HandleAnimationStateEvent(TrackEntry trackEntry, Spine.Event e)
    {
        string audio_path = e.Data.AudioPath;
        float audioVolume = e.Data.Volume;
        string text = e.Data.String;
        string slotName = e.Data.Name;
        int showText = e.Data.Int;

        if (!string.IsNullOrEmpty(audio_path)) // if audio
        {
            // The animation name is captured so the clip can later be stopped when this animation
            // completes or is stopped.
            string animName = trackEntry.Animation.name;

            // Preloaded audio ids in the audios table are honoured only when neither the public
            // nor the per-call mute is set. Unloaded clips are fetched by file name with the
            // platform audio extension, and only when neither mute is set either.
            if (audios != null && audios.Contains(audio_path))
            {
                if ((!MuteSpineAudio) && (!internalMuteSpineAudio) )
                {
                    var streamAudio = StreamingAudioSourceInterop.GetById((int)audios[audio_path]);
                    if (streamAudio != null && animName != null)
                    {
                        PlayAudioSource(streamAudio, animName, audioVolume);
                    }
                }
            }
            else if ((!MuteSpineAudio) && (!internalMuteSpineAudio))
            {
                // Only the base name is kept, and the platform's audio extension is appended. For
                // example, "voice/line.wav" becomes "line." plus that extension, prefixed by the
                // lesson's audiosPath when a lesson scene exists.
                audio_path = Path.GetFileNameWithoutExtension(audio_path) + "." + CommonUtils.GetAudioFormatExtension();

                audio_path = (CyvibexController._LessonScene != null) ? CyvibexController._LessonScene.lesson.audiosPath + audio_path : audio_path;

                // The source arrives through a callback. The volume and animation name captured
                // above are used when the callback plays it.
                Storage.GetAudioSource(audio_path, (StreamingAudioSourceInterop audioSource) => {

                    if (audioSource != null && animName != null)
                    {
                        PlayAudioSource(audioSource, animName, audioVolume);
                    }
                });
            }
        }
        else if (isAnimationLoadFinished && //если анимация загружена
            !string.IsNullOrEmpty(text) //есть текст для отображения 
            && followers != null && followers.Length > 0
            && !string.IsNullOrEmpty(slotName))
        {
            // поиск поля текста по имени слота
            foreach (BoundingBoxFollower follower in followers)
            {
                // This is a substring test: the event name only has to contain the follower's
                // slotName, so an event "text_box_2" matches a follower with slotName "text_box".
                // The first matching follower ends the search, even when it has no text component.
                if (slotName.IndexOf(follower.slotName) > -1)
                {
                    ISunText field = follower.transform.GetComponentInChildren<ISunText>();

                    if (field == null) break;

                    string displayText = Localization.Translate(text);
                    field.text = showText == 1 ? displayText : string.Empty;

                    break;
                }
            }
        }
    }

    /// <summary>
    /// Plays the clip once on the shared voice-over player and records the returned id under the
    /// animation name. If an id is already recorded, it keeps its first animation name.
    /// </summary>
    private void PlayAudioSource(StreamingAudioSourceInterop audioSource, string animName, float audioVolume)
    {
        // The comparisons with null use Unity's destroyed-object check, so a load callback that
        // arrives after this component is destroyed plays nothing.
        if (audioSource != null && gameObject != null && this != null) {
            var idxSpineAudio = CyvibexController.voiceOverAudio.PlayNewAudioSourceOnce(audioSource, audioVolume);
            if (!spineAudiosForStopIdxs.Contains(idxSpineAudio))
            {
                spineAudiosForStopIdxs.Add(idxSpineAudio, animName);
            }
        }
    }

    /// <summary>
    /// Stops every recorded clip whose animation name equals animName. An empty table returns at
    /// once.
    /// </summary>
    public void StopSpineAudio(string animName)
    {
        if (spineAudiosForStopIdxs.Count <= 0) return;

        // Keys are collected first and removed after the loop, because removing from a Hashtable
        // while enumerating it throws InvalidOperationException.
        List<int> keyForRemove = new List<int>();
        foreach (DictionaryEntry entry in spineAudiosForStopIdxs)
        {
            if ((string)entry.Value == animName)
            {
                var key = (int)entry.Key;
                StreamingAudioSourceInterop.GetById(key).Stop();
                keyForRemove.Add(key);
            }
        }

        foreach (var key in keyForRemove)
        {
            spineAudiosForStopIdxs.Remove(key);
        }
    }

    /// <summary>
    /// Destroys every preloaded clip by its id and then forgets both tables. Tracked clips that are
    /// still playing are only forgotten here, not stopped.
    /// </summary>
    public void DestroyAllAudioSrsOncePlay()
    {
        if (audios != null)
        {
            foreach (DictionaryEntry entry in audios)
            {
                StreamingAudioSourceInterop.DestroyById((int) entry.Value);
            }
            audios.Clear();
        }

        if (spineAudiosForStopIdxs != null)
        {
            spineAudiosForStopIdxs.Clear();
        }
    }

    void InitFollowers()
    {
        // Collects the followers among the children present at this moment. Followers added later
        // are not seen.
        followers = gameObject.GetComponentsInChildren<BoundingBoxFollower>();
        skeletonRenderer = GetComponent<SkeletonRenderer>();
    }

    /// <summary>
    /// After each animation update, builds a signature by concatenating the slot names in draw
    /// order, and recomputes depths only when it changes. Each follower named after a slot that
    /// holds a bounding-box attachment in any skin gets z = -zSpacing * (i - (slotCount -
    /// followerCount) + 1). For example, with 10 slots and 2 followers, draw position 9 gives -0.02
    /// and position 8 gives -0.01, so followers later in draw order get a larger negative z.
    /// </summary>
    public virtual void LateUpdate()
    {
        if ((followers != null) && (skeletonRenderer != null))
        {
            var skeleton = skeletonRenderer.skeleton;
            if (skeleton == null || skeleton.Slots == null) return;

            slotsNames = "";
            for (var i = 0; i < skeleton.DrawOrder.Items.Length; i++)
            {
                slotsNames += skeleton.DrawOrder.Items[i].data.Name;
            }

            if (slotsNames != slotsNamesLast)
            {
                slotsNamesLast = slotsNames;
                for (var i = 0; i < skeleton.Slots.Count; i++)
                {
                    foreach (var skin in skeleton.Data.Skins)
                    {
                        var skinNames = new List<string>();
                        skin.FindNamesForSlot(skeleton.DrawOrder.Items[i].data.Index, skinNames);
                        foreach (var skinName in skinNames)
                        {
                            var att = skin.GetAttachment(skeleton.DrawOrder.Items[i].data.Index, skinName);
                            if (att is BoundingBoxAttachment)
                            {
                                for (var ii = 0; ii < followers.Length; ii++)
                                {
                                    if (skeleton.DrawOrder.Items[i].data.Name == followers[ii].name)
                                    {
                                        Vector3 localPosition = followers[ii].transform.localPosition;
                                        localPosition.z = -zSpacing * (i - (skeleton.Slots.Count - followers.Length) + 1);
                                        followers[ii].transform.localPosition = localPosition;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }


    /// <summary>
    /// Every animation start, on any track, launches a new field-placement coroutine.
    /// </summary>
    public void OnStart(TrackEntry trackEntr)
    {
        StartCoroutine(AddAllFieldsCo());
    }

    public void SubscribOnComplete(System.Action<string> callback)
    {
        OnCompleteAnim = callback;
    }

    /// <summary>
    /// The completion callback runs first. The audio started by this animation's events is stopped
    /// afterwards.
    /// </summary>
    public void OnComplete(TrackEntry trackEntr)
    {
        string anim_name = trackEntr.Animation.name;
        OnCompleteAnim?.Invoke(anim_name);
        StopSpineAudio(anim_name);
    }

    public void OnEnd(TrackEntry trackEntr)
    {
    }


    /// <summary>
    /// Polls once per frame, for up to 300 frames, until every follower reports a current collider.
    /// With no followers it waits the full 300 frames. It then waits one more frame, places the
    /// fields whether or not the wait succeeded, and finally enables text events.
    /// </summary>
    IEnumerator AddAllFieldsCo()
    {
        bool bEnd = false;
        for (int i = 0; (!bEnd && i < 300); i++)
        {
            yield return null;
            if ((followers != null) && (followers.Length > 0))
            {
                bool isColExist = true;
                foreach (BoundingBoxFollower follower in followers)
                {
                    if (follower.CurrentCollider == null)
                    {
                        isColExist = false;
                        break;
                    }
                }

                bEnd = isColExist;
            }
        }

        yield return null;
        AddAllFields();
        isAnimationLoadFinished = true;
    }

    /// <summary>
    /// Only followers whose slot name contains "folder" or "text_box" and that have a collider are
    /// handled. Because i is reset to 0 for each follower, only index 0 is ever tested. The first
    /// such follower, while the list is empty, creates the field. Every later qualifying follower
    /// just reactivates oTextFields[0].
    /// </summary>
    void AddAllFields()
    {
        var i = 0;

        if ((followers != null) && (followers.Length > 0))
        {
            foreach (BoundingBoxFollower follower in followers)
            {
                i = 0;
                PolygonCollider2D col = follower.CurrentCollider;

                if (follower.slotName.IndexOf("folder") > -1 || follower.slotName.IndexOf("text_box") > -1)
                {
                    if (col != null)
                    {
                        if (oTextFields.Count <= i)
                        {
                            // Expects a child named "oTextF" that carries a text component.
                            Transform tr = follower.transform.Find("oTextF");
                            // The field takes the follower's local x, and its own y is set to 0.
                            Vector2 pos = (Vector2)tr.localPosition;
                            pos.x = follower.transform.localPosition.x;
                            pos.y = 0;
                            tr.localPosition = (Vector3)pos;

                            ISunText textF = tr.GetComponent<ISunText>();
                            textF.FontSize(50, 15);
                            textF.text = folderText;
                            // Clearing folderText here writes the queued text once. The block
                            // below then sees it as empty.
                            folderText = string.Empty;

                            oTextFields.Add(tr.gameObject);
                        }
                        else
                        {
                            if (!oTextFields[i].activeSelf) oTextFields[i].SetActive(true);
                        }

                        i++;
                    }
                }

                i = 0;
            }

            // Queued text that was not used by a newly created field goes into the text_box or
            // folder_box child instead.
            if (folderText != "")
            {
                Transform folder_b = GetTextBoxTrf();
                if (folder_b != null)
                {
                    ISunText field = folder_b.GetComponentInChildren<ISunText>();
                    if (field != null)
                    {
                        field.text = folderText;
                    }
                    else Debug.LogWarning("folder_box is null!!!");
                }
            }
        }
    }





    /// <summary>
    /// Scales the skeleton to fit, reparents it under areaObj, and shifts it by the scaled canvas
    /// centre so that centre lands on the area's origin. The z offset is minus half the
    /// controller's padding.
    /// </summary>
    public void FitToArea(Vector2 areaSize, GameObject areaObj)
    {

        Vector2 diff = FitToSize(areaSize);
        var tr = transform;

        tr.SetParent(areaObj.transform);
        tr.localPosition = new Vector3(-diff.x, -diff.y, -CyvibexController.padding * 0.5f);
    }

    /// <summary>
    /// Uses the smaller ratio so the whole canvas fits while keeping its aspect. For example, area
    /// 800x600 and canvas 1600x900 give ratios 0.5 and 0.667, so the scale is 0.5. A canvasCentre
    /// of (100,50) then gives diff (50,25). A zero canvas dimension makes that axis's float ratio
    /// infinite, so the other axis is chosen.
    /// </summary>
    public Vector2 FitToSize(Vector2 areaSize)
    {
        float yRatio = areaSize.y / skeleton.canvasSize.y;
        float xRatio = areaSize.x / skeleton.canvasSize.x;

        float ratio = (yRatio < xRatio) ? yRatio : xRatio;
        Vector2 diff = skeleton.canvasCentre * ratio;
        transform.localScale = new Vector3(ratio, ratio, 1f);

        return diff;
    }

    /// <summary>
    /// Stops pending sequence coroutines, releases all event audio, and destroys the text fields
    /// created by AddAllFields.
    /// </summary>
    void OnDestroy()
    {
        if (this != null)
            StopAllCoroutines();

        DestroyAllAudioSrsOncePlay();

        for (int i = 0; i < oTextFields.Count; i++)
        {
            Destroy(oTextFields[i]);
        }
        oTextFields.Clear();

    }

    string[] GetDrawOrderNameBoundBox()
    {
        var skeleton = GetComponent<SkeletonRenderer>().skeleton;
        string names = "";
        for (var i = 0; i < skeleton.Slots.Count; i++)
        {
            foreach (var skin in skeleton.Data.Skins)
            {
                var skinNames = new List<string>();
                skin.FindNamesForSlot(i, skinNames);
                foreach (var skinName in skinNames)
                {
                    var att = skin.GetAttachment(i, skinName);
                    if (att is BoundingBoxAttachment)
                    {
                        names += skeleton.DrawOrder.Items[i].data.Name + ";";
                    }
                }
            }
        }

        return names.Split(';', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Runs Init once, then stores the bindings and filters the groups. Each group's first
    /// animation, if it exists, is set on a track equal to the group's index, with event audio
    /// muted. SetFirstAnimToStart(false) then sets the skeleton data's first animation and freezes
    /// the time scale at 0, so everything rests on its starting pose.
    /// </summary>
    public void InitAnimations(Transform taskTransform, animGroup[] animGroups = null, animBinding[] _animBindings = null)
    {
        if (isInit == false) isInit = Init();

        // initAnimations
        animBindings = _animBindings;

        animGroupSkeleton = new List<animGroup>();
        if (animGroups != null)
        {
            for (int i = 0; i < animGroups.Length; i++)
            {
                if (animGroups[i].skeleton_name == transform.name) animGroupSkeleton.Add(animGroups[i]);
                else if (animGroups[i].skeleton_name == "any") animGroupSkeleton.Add(animGroups[i]);
            }
        }

        if (animGroupSkeleton.Count > 0)
        {
            var setted = false;
            for (int j = 0; j < animGroupSkeleton.Count; j++)
            {
                // Resetting inxAnim here means each initialization starts every group again from
                // its first animation.
                animGroupSkeleton[j].inxAnim = 0;
                string anim_name = animGroupSkeleton[j].anim_names[animGroupSkeleton[j].inxAnim];

                if (CheckAnimExist(anim_name))
                {
                    var groupTrackIndex = j;
                    // SetTrackIdx keeps an earlier mapping: a name already set on another track
                    // stays there instead of moving to track j.
                    SetAnimation(ref groupTrackIndex, animGroupSkeleton[j].anim_names[animGroupSkeleton[j].inxAnim], false, true);
                    setted = true;
                }
                else Dbg.LogDevWarning("animation " + anim_name + " not exist!!", "animation not exist", skeletonRenderer.name);
            }
        }

        SetFirstAnimToStart(false);
    }


    public void InitAnimation()
    {
        skeletonAnimation.Initialize(true);
    }

    /// <summary>
    /// The parameter shadows the isInit field. When it is true, the skeleton and state are
    /// re-initialized first. The data's first animation is set muted, on track 0 unless its name is
    /// already mapped. The time scale becomes 0 even when the data has no animations.
    /// </summary>
    public void SetFirstAnimToStart(bool isInit = true)
    {
        if (skeletonAnimation.skeletonDataAsset.GetSkeletonData(true).Animations.Count > 0)
        {
            string anim_name = skeletonAnimation.skeletonDataAsset.GetSkeletonData(true).Animations.Items[0].name;

            if (isInit) skeletonAnimation.Initialize(true);
            var trackIndex = 0;
            SetAnimation(ref trackIndex, anim_name, false, true);
        }

        skeletonAnimation.timeScale = currentTimeScale = 0;
    }

    /// <summary>
    /// Sets the animation muted and freezes it at its first pose. An unknown name changes nothing.
    /// </summary>
    public void SetAnimToStart(int trIdx, string animName)
    {
        if (CheckAnimExist(animName))
        {
            SetAnimation(ref trIdx, animName, false, true);
            skeletonAnimation.timeScale = currentTimeScale = 0;
        }
    }

    public void PlaySequenceEx(int trackIndex, string[] anim_names, animFrame.cCrystal dCrystal)
    {
        StartCoroutine(ePlaySequence(trackIndex, anim_names, dCrystal));
    }



    /// <summary>
    /// For each name that has a binding, AnimBind starts the bound animation on the other track.
    /// The sequence then waits caller_delay + 0.05 s of unpaused time and plays the caller, leaving
    /// endTime at 0, so the next wait is 0.05 s. Names without a binding clear all tracks, play,
    /// and wait AnimationEnd + 0.05 s. For example, a 2 s animation holds the sequence for 2.05 s,
    /// not counting paused frames.
    /// </summary>
    private IEnumerator ePlaySequence(int trackIndex, string[] anim_names, animFrame.cCrystal dCrystal)
    {
        float elapsedTime = 0f;

        for (int i = 0; i < anim_names.Length; i++)
        {
            float caller_delay = 0;
            bool isAnimBind = false;
            // AnimationBind
            if (animBindings != null)
            {
                for (int k = 0; k < animBindings.Length; k++)
                {
                    if (animBindings[k].anim_caller == anim_names[i])
                    {
                        string anim_called = animBindings[k].anim_called;
                        StartCoroutine(AnimBind(trackIndex, anim_called, animBindings[k].called_delay));
                        isAnimBind = true;
                        caller_delay = animBindings[k].caller_delay;
                        break;
                    }
                }
            }

            var endTime = 0.0f;
            if (isAnimBind)
            {
                elapsedTime = 0f;
                while (true)
                {
                    if(!_pause) elapsedTime += Time.deltaTime;
                    if (elapsedTime >= (caller_delay + 0.05f)) break;
                    yield return null;
                }

                if (CheckAnimExist(anim_names[i]))
                {
                    // Clearing every track also removes whatever AnimBind started earlier, if its
                    // called_delay was shorter than caller_delay.
                    StopAllAnim();
                    SetAnimation(ref trackIndex, anim_names[i], false);
                }
                else
                {
                    Dbg.LogDevWarning("animation " + anim_names[i] + " not exist!!", "animation not exist", skeletonRenderer.name);
                }
            }
            else
            {
                // PlayAnimation
                if (CheckAnimExist(anim_names[i]))
                {
                    StopAllAnim();
                    var trackEntr = SetAnimation(ref trackIndex, anim_names[i], false);
                    // caller_delay is still 0 in this branch, so endTime is just the animation
                    // length. A missing animation leaves endTime at 0.
                    endTime = trackEntr.AnimationEnd + caller_delay;
                }
                else
                {
                    Dbg.LogDevWarning("animation " + anim_names[i] + " not exist!!", "animation not exist", skeletonRenderer.name);
                }
                caller_delay = 0;
            }
            // Every step forces the time scale back to 1, overriding any earlier PlayAnim or pause
            // scale.
            skeletonAnimation.timeScale = currentTimeScale = 1;
            
            elapsedTime = 0f;
            while (true)
            {
                if (!_pause) elapsedTime += Time.deltaTime;
                if (elapsedTime >= (endTime + 0.05f)) break;
                yield return null;
            }
        }

        // The pause event fires only when the crystal has a non-empty name and do_pause is set.
        if (dCrystal.name != string.Empty)
        {
            if (dCrystal.do_pause)
            {
                OnEndSequence(dCrystal.do_pause);
            }
        }
    }

    /// <summary>
    /// The bound animation goes to the opposite track: 0 becomes 1, and any other index becomes 0.
    /// The delay uses WaitForSeconds, so it follows Unity's scaled time and ignores _pause. Playing
    /// it clears every track first.
    /// </summary>
    private IEnumerator AnimBind(int trackIndex, string anim_name, float called_delay)
    {
        // играем вторую анимацию
        if (trackIndex == 0) trackIndex = 1;
        else trackIndex = 0;

        yield return new WaitForSeconds(called_delay + 0.05f);

        if (CheckAnimExist(anim_name))
        {
            StopAllAnim();
            SetAnimation(ref trackIndex, anim_name, false);
        }
        else
        {
            Dbg.LogDevWarning("animation " + anim_name + " not exist!!", "animation not exist", skeletonRenderer.name);
        }
    }

    private void CrystalShow(string name)
    {

        CrystalScrt[] crs = gameObject.GetComponentsInChildren<CrystalScrt>();
        if (crs != null && crs.Length > 0)
        {
            for (int i = 0; i < crs.Length; i++)
            {
                if (crs[i].transform.parent.name == name)
                {
                    crs[i].isVisible = true;
                }
            }
        }
        else Debug.LogWarning(" - Not find BoundingBox-collider -> not show Crystal ");
    }

    /// <summary>
    /// Normalizes the name the same way PlayNext does: "almaz" becomes "area" and "[BoundingBox]"
    /// is removed, so "almaz_1[BoundingBox]" becomes "area_1". The result is true only when a
    /// matching group has non-empty bboxText.
    /// </summary>
    public bool isBoundBoxTextExist(string boundBoxName)
    {
        boundBoxName = boundBoxName.Replace("almaz", "area");
        boundBoxName = boundBoxName.Replace("[BoundingBox]", string.Empty);
        for (int i = 0; i < animGroupSkeleton.Count; i++)
        {
            if (animGroupSkeleton[i].b_box_name == boundBoxName
                && animGroupSkeleton[i].bboxText != null
                && animGroupSkeleton[i].bboxText != string.Empty)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The loop does not stop at the first match, so the last group with this box name wins, and
    /// its index is used as the track. inxAnim is wrapped to 0 when it has passed the end of the
    /// group's names.
    /// </summary>
    public void SetAnimationToEnd(string boundBoxName)
    {
        boundBoxName = boundBoxName.Replace("almaz", "area");
        boundBoxName = boundBoxName.Replace("[BoundingBox]", string.Empty);
        var trackIndex = -1;

        var idxGroup = -1;
        for (int i = 0; i < animGroupSkeleton.Count; i++)
        {
            if (animGroupSkeleton[i].b_box_name == boundBoxName)
            {
                trackIndex = i;
                idxGroup = i;
            }
        }

        if (trackIndex == -1) { Debug.LogWarning("No animation for boundBoxName = " + boundBoxName); return; }

        string anim_name = "";
        if (animGroupSkeleton != null && animGroupSkeleton.Count > 0 && idxGroup < animGroupSkeleton.Count)
        {
            if (animGroupSkeleton[idxGroup].inxAnim >= animGroupSkeleton[idxGroup].anim_names.Length) animGroupSkeleton[idxGroup].inxAnim = 0;
            anim_name = animGroupSkeleton[idxGroup].anim_names[animGroupSkeleton[idxGroup].inxAnim];
        }
        else { Debug.LogWarning("animGroups is wrong!"); }

        if (anim_name == "") { Debug.LogWarning("anim_name is empty!"); }
        else
        {
            var isAnimationSetted = false;
            if (CheckAnimExist(anim_name))
            {
                StopAllAnim();
                SetAnimation(ref trackIndex, anim_name, false, true);
                isAnimationSetted = true;
            }
            else Dbg.LogDevWarning("animation " + anim_name + " not exist!!", "animation not exist", skeletonRenderer.name);

            if (isAnimationSetted)
            {
                // A time scale of 1000 makes the next frame's update advance the animation by 1000
                // times that frame's delta. For example, 16 ms becomes 16 s, which carries a
                // non-looping animation to its last pose. The scale stays 1000 until something
                // sets it again.
                skeletonAnimation.timeScale = 1000;
                skeletonAnimation.state.Update(0);
                // The group's text is queued for AddAllFields, which the next animation start
                // triggers.
                folderText = animGroupSkeleton[idxGroup].bboxText;
            }
        }
    }

    /// <summary>
    /// Jumps every track to its end on the next frame, as in SetAnimationToEnd, and leaves the
    /// scale at 1000.
    /// </summary>
    public void SetToEnd()
    {
        skeletonAnimation.timeScale = 1000;
        skeletonAnimation.state.Update(0);
    }

    public void PlayNext(string boundBoxName, bool bLoop = false, bool force = false, bool isSingleSkeleton = false, int trackIndexForce = -1, float timeScaleForce = 1)
    {
        StartCoroutine(ePlayNext(boundBoxName, bLoop, force, isSingleSkeleton, trackIndexForce, timeScaleForce));
    }

    /// <summary>
    /// Resolves the group as SetAnimationToEnd does, and trackIndexForce can override the track.
    /// The step proceeds only when the track is empty or its entry's AnimationLast is still 0,
    /// unless force is set. It then plays the group's current animation, writes the group text,
    /// applies timeScaleForce and advances inxAnim.
    /// </summary>
    IEnumerator ePlayNext(string boundBoxName, bool bLoop, bool force, bool isSingleSkeleton, int trackIndexForce, float timeScaleForce)
    {
        int trackIndex = -1;

        var idxGroup = -1;
        boundBoxName = boundBoxName.Replace("almaz", "area");
        boundBoxName = boundBoxName.Replace("[BoundingBox]", string.Empty);

        if (trackIndex == -1)
        {
            for (int i = 0; i < animGroupSkeleton.Count; i++)
            {
                var name = animGroupSkeleton[i].b_box_name;
                if (name == boundBoxName)
                {
                    if (!oBBoxes.Contains(boundBoxName)) oBBoxes.Add(boundBoxName);

                    trackIndex = i;
                    idxGroup = i;
                    if (trackIndexForce > -1) trackIndex = trackIndexForce;
                }
            }
        }

        if (trackIndex == -1)
        {
            Debug.Log("!!! No animation for boundBoxName = " + boundBoxName); yield break;
        }

        var animationFirstLast = 0f;
        if (skeletonAnimation.state.GetCurrent(trackIndex) != null)
        {
            animationFirstLast = skeletonAnimation.state.GetCurrent(trackIndex).AnimationLast;
        }

        // The non-short-circuit | evaluates both sides. The result is the same as ||, because both
        // operands are plain values.
        if ((animationFirstLast == 0) | force)
        {
            string anim_name = "";
            if (animGroupSkeleton != null && animGroupSkeleton.Count > 0 && idxGroup < animGroupSkeleton.Count)
            {
                // inxAnim can equal the length after the increment at the end, and this wraps it.
                // With 3 names, calls play indices 0, 1, 2 and then 0 again.
                if (animGroupSkeleton[idxGroup].inxAnim >= animGroupSkeleton[idxGroup].anim_names.Length) animGroupSkeleton[idxGroup].inxAnim = 0;
                anim_name = animGroupSkeleton[idxGroup].anim_names[animGroupSkeleton[idxGroup].inxAnim];
            }
            else { Debug.LogWarning("animGroups is wrong!"); }

            if (anim_name == "") { Debug.LogWarning("anim_name is empty!"); yield break; }

            float caller_delay = 0;
            bool isAnimBind = false;
            // AnimationBind
            if (animBindings != null)
            {
                for (int k = 0; k < animBindings.Length; k++)
                {
                    if (animBindings[k].anim_caller == anim_name)
                    {
                        string anim_called = animBindings[k].anim_called;
                        // idxGroup, not trackIndex, is passed here, so group 0 sends the bound
                        // animation to track 1 and every other group sends it to track 0.
                        StartCoroutine(AnimBind(idxGroup, anim_called, animBindings[k].called_delay));
                        isAnimBind = true;
                        caller_delay = animBindings[k].caller_delay;
                        break;
                    }
                }
            }

            if (isAnimBind)
            {
                yield return new WaitForSeconds(caller_delay + 0.05f);

                if (CheckAnimExist(anim_name))
                {
                    // In the bound case the caller is set without clearing the other tracks,
                    // unlike the unbound case.
                    SetAnimation(ref trackIndex, anim_name, false);
                }
            }
            else
            {

                // PlayAnimation
                if (CheckAnimExist(anim_name))
                {
                    StopAllAnim();
                    SetAnimation(ref trackIndex, anim_name, false);

                }
                caller_delay = 0;
            }

            // This is the length of whatever entry is now current on the track. The text wait
            // below divides it by timeScaleForce.
            var animationLast = skeletonAnimation.state.GetCurrent(trackIndex).AnimationEnd;

            string text = animGroupSkeleton[idxGroup].bboxText;
            if (text != null)
            {
                Transform folder_b = GetTextBoxTrf();
                // null text leaves the field alone. Empty text clears it immediately. Other text
                // is written after the animation's length divided by timeScaleForce, for example 3
                // s at scale 2 gives 1.5 s.
                if (text == "")
                {
                    if (folder_b != null)
                    {
                        ISunText field = folder_b.GetComponentInChildren<ISunText>();
                        if (field != null)
                        {
                            field.text = text;
                        }
                    }
                }
                else
                {
                    yield return new WaitForSeconds(animationLast / timeScaleForce);

                    if (folder_b != null)
                    {
                        ISunText field = folder_b.GetComponentInChildren<ISunText>();
                        if (field != null) field.text = text;
                    }
                }
            }

            // timeScaleForce is applied only after the text wait, so during that wait the skeleton
            // runs at the scale already in effect.
            skeletonAnimation.timeScale = currentTimeScale = timeScaleForce;
            if (animGroupSkeleton[idxGroup].inxAnim < animGroupSkeleton[idxGroup].anim_names.Length) animGroupSkeleton[idxGroup].inxAnim++;
        }

    }

    /// <summary>
    /// Transform.Find with a plain name searches direct children only. text_box is preferred, then
    /// folder_box, and null is returned when neither exists.
    /// </summary>
    Transform GetTextBoxTrf()
    {
        var textBox = transform.Find("text_box");
        if (textBox == null) textBox = transform.Find("folder_box");

        return textBox;
    }

    public void PlayNext2(string boundBoxName, bool bLoop = false, bool force = false, bool isSingleSkeleton = false, int trackIndexForce = -1, float timeScaleForce = 1)
    {
        StartCoroutine(ePlayNext2(boundBoxName, bLoop, force, isSingleSkeleton, trackIndexForce, timeScaleForce));
    }

    /// <summary>
    /// Selects the group like ePlayNext, but plays the group's whole list through PlaySequence,
    /// with the last animation looping. inxAnim is wrapped here but never advanced.
    /// </summary>
    IEnumerator ePlayNext2(string boundBoxName, bool bLoop, bool force, bool isSingleSkeleton, int trackIndexForce, float timeScaleForce)
    {
        int trackIndex = -1;

        var idxGroup = -1;
        boundBoxName = boundBoxName.Replace("almaz", "area");
        boundBoxName = boundBoxName.Replace("[BoundingBox]", string.Empty);

        if (trackIndex == -1)
        {
            for (int i = 0; i < animGroupSkeleton.Count; i++)
            {
                var name = animGroupSkeleton[i].b_box_name;
                if (name == boundBoxName)
                {
                    if (!oBBoxes.Contains(boundBoxName)) oBBoxes.Add(boundBoxName);

                    trackIndex = i;
                    idxGroup = i;
                    if (trackIndexForce > -1) trackIndex = trackIndexForce;
                }
            }
        }

        if (trackIndex == -1)
        {
            Debug.Log("!!! No animation for boundBoxName = " + boundBoxName); yield break;
        }

        var animationFirstLast = 0f;
        if (skeletonAnimation.state.GetCurrent(trackIndex) != null)
        {
            animationFirstLast = skeletonAnimation.state.GetCurrent(trackIndex).AnimationLast;
        }

        if ((animationFirstLast == 0) | force)
        {
            string[] anim_names = null;
            if (animGroupSkeleton != null && animGroupSkeleton.Count > 0 && idxGroup < animGroupSkeleton.Count)
            {
                if (animGroupSkeleton[idxGroup].inxAnim >= animGroupSkeleton[idxGroup].anim_names.Length) animGroupSkeleton[idxGroup].inxAnim = 0;
                anim_names = animGroupSkeleton[idxGroup].anim_names;
            }
            else { Debug.LogWarning("animGroups is wrong!"); }

            if (anim_names == null) { Debug.LogWarning("anim_name is empty!"); yield break; }

            // Only the first name is checked, and the sequence starts only if it exists.
            if (CheckAnimExist(anim_names[0]))
            {
                StopAllAnim();
                PlaySequence(trackIndex, anim_names, true);
            }


            // The current entry is the first animation of the queued sequence, so the text wait
            // covers only that animation's length.
            var animationLast = skeletonAnimation.state.GetCurrent(trackIndex).AnimationEnd;

            string text = animGroupSkeleton[idxGroup].bboxText;
            if (text != null)
            {
                Transform folder_b = GetTextBoxTrf();
                if (text == "")
                {
                    if (folder_b != null)
                    {
                        ISunText field = folder_b.GetComponentInChildren<ISunText>();
                        if (field != null)
                        {
                            field.text = text;
                        }
                    }
                }
                else
                {
                    yield return new WaitForSeconds(animationLast / timeScaleForce);

                    if (folder_b != null)
                    {
                        ISunText field = folder_b.GetComponentInChildren<ISunText>();
                        if (field != null) field.text = text;
                    }
                }
            }

            skeletonAnimation.timeScale = currentTimeScale = timeScaleForce;
        }

    }


    /// <summary>
    /// Writes into the direct child named "folder". Empty text is ignored here, so this cannot
    /// clear the field.
    /// </summary>
    public void SetTextToFolder(string text)
    {
        var folder = transform.Find("folder");
        if (text != "" && folder != null)
        {
            ISunText field = folder.GetComponentInChildren<ISunText>();
            if (field != null)
            {
                field.text = text;
            }
        }
    }


    /// <summary>
    /// Pausing sets the skeleton's scale to 0 and freezes the ePlaySequence timers. Resuming
    /// restores currentTimeScale.
    /// </summary>
    public void SetPause(bool value)
    {
        skeletonAnimation.timeScale = value ? 0 : currentTimeScale;
        _pause = value;
    }

    /// <summary>
    /// A linear search by exact name over the skeleton data's animations.
    /// </summary>
    public bool CheckAnimExist(string name)
    {
        foreach (var anim in skeletonAnimation.skeletonDataAsset.GetSkeletonData(true).Animations.Items)
        {
            if (anim.name == name) return true;
        }

        return false;
    }

    public string[] GetAllAnims()
    {
        var anims = skeletonAnimation.skeletonDataAsset.GetSkeletonData(true).Animations.Items;
        string[] va = new string[anims.Length];
        for (int i = 0; i < anims.Length; i++) va[i] = anims[i].name;

        return va;
    }

    /// <summary>
    /// string.StartsWith(string) compares culture-sensitively. Matches keep the data's order.
    /// </summary>
    public string[] GetAnimsByPrefix(string prefix)
    {
        var anims = skeletonAnimation.skeletonDataAsset.GetSkeletonData(true).Animations.Items;
        List<string> va = new List<string>();
        for (int i = 0; i < anims.Length; i++)
        {
            if (anims[i].name.StartsWith(prefix)) va.Add(anims[i].name);
        }

        return va.ToArray();
    }

    public string GetAnimByIdx(int inx)
    {
        // An index outside the animation array throws IndexOutOfRangeException.
        return skeletonAnimation.skeletonDataAsset.GetSkeletonData(true).Animations.Items[inx].name;
    }

    // вернуть длительность анимации
    public float PlayAnim(int trackIndex, string animName, bool bLoop = false, float playTime = 0, float startTime = 0)
    {
        // Forwards with a time scale of 1.
        return PlayAnim(trackIndex, animName, 1, bLoop, playTime, startTime);
    }

    /// <summary>
    /// Sets the animation without clearing other tracks, and optionally starts it at startTime. A
    /// positive playTime rescales the skeleton so the animation lasts that long: a 4 s animation
    /// with playTime 2 gets scale 2. The return value is the unscaled length, or 0 when the name is
    /// unknown. The scale applies to every track.
    /// </summary>
    public float PlayAnim(int trackIndex, string animName, float timeScale, bool bLoop = false, float playTime = 0, float startTime = 0)
    {
        if (CheckAnimExist(animName))
        {
            var trackEntr = SetAnimation(ref trackIndex, animName, bLoop);
            if (startTime > 0) trackEntr.TrackTime = startTime;
            var animTime = trackEntr.AnimationEnd;

            if (playTime > 0)
            {
                timeScale = animTime / playTime;
            }

            skeletonAnimation.timeScale = currentTimeScale = timeScale;

            return animTime;
        }
        else Debug.LogWarning("animation ''" + animName + "'' not exist!!");

        return 0;
    }

    /// <summary>
    /// True only when the name has a mapped track, that track's current entry is the same
    /// animation, and TrackTime is still below AnimationEnd. A looping animation's TrackTime keeps
    /// growing, so it reports false after its first cycle.
    /// </summary>
    public bool IsPlaying(string animName)
    {
        if (settedAnims.Contains(animName))
        {
            var trackIndex = (int)settedAnims[animName];
            var trackEntry = skeletonAnimation.state.GetCurrent(trackIndex);

            if (trackEntry != null && animName == trackEntry.Animation.Name && trackEntry.TrackTime < trackEntry.AnimationEnd)
            {
                return true;
            }
        }


        return false;
    }

    /// <summary>
    /// Calls StopSpineAudio for every animation in the data, which stops every tracked clip
    /// recorded under a data animation name.
    /// </summary>
    public void StopAllSpineAudio()
    {
        //stop all spine audios
        var anims = skeletonAnimation.skeletonDataAsset.GetSkeletonData(true).Animations.Items;
        for (int i = 0; i < anims.Length; i++)
        {
            StopSpineAudio(anims[i].name);
        }
    }

    /// <summary>
    /// Stops the animation's audio and clears its track at once, then forgets the mapping. Other
    /// animations sharing that track are cleared too.
    /// </summary>
    public void StopAnimIm(string animName)
    {
        StopSpineAudio(animName);
        if (settedAnims.Contains(animName))
        {
            var trackIndex = (int)settedAnims[animName];
            skeletonAnimation.state.ClearTrack(trackIndex);
            settedAnims.Remove(animName);
        }
    }

    /// <summary>
    /// Like StopAnimIm, but the track is cleared one frame later. The mapping is removed
    /// immediately, so the name can be set again before the clear runs.
    /// </summary>
    public void StopAnim(string animName)
    {
        StopSpineAudio(animName);
        if (settedAnims.Contains(animName))
        {
            var trackIndex = (int)settedAnims[animName];
            StartCoroutine(IeStopAnim(trackIndex));
            settedAnims.Remove(animName);
        }
    }

    IEnumerator IeStopAnim(int trackIndex)
    {
        // Applies a zero-time state update, then waits one frame before clearing the track.
        skeletonAnimation.state.Update(0);
        yield return null;
        skeletonAnimation.state.ClearTrack(trackIndex);
    }

    /// <summary>
    /// Clears every track and forgets all mappings, so track assignment for names without a
    /// requested track starts from 0 again.
    /// </summary>
    public void StopAllAnim()
    {
        skeletonAnimation.state.ClearTracks();
        settedAnims.Clear();
    }

    /// <summary>
    /// A known name always returns its stored track and ignores the requested one. A new name takes
    /// the requested index, or max stored index + 1 when the request is -1. For example, with {a:0,
    /// b:2}, a new "c" with -1 gets 3. An empty table gives 0.
    /// </summary>
    int SetTrackIdx(ref int trackIndex, string animName)
    {
        var maxIdx = -1;
        foreach (var tr in settedAnims.Values)
        {
            if ((int) tr > maxIdx) maxIdx = (int) tr;
        }

        if (!settedAnims.Contains(animName))
        {
            trackIndex = ((trackIndex > -1) ? trackIndex : maxIdx + 1);
            settedAnims.Add(animName, trackIndex);
        }
        else trackIndex = (int)settedAnims[animName];
        return trackIndex;
    }

    TrackEntry SetAnimation(ref int trackIndex, string animName, bool loop, bool isMuteSpineAudio = false)
    {
        // The mute flag is set before the state call, and events raised during later updates read
        // it.
        internalMuteSpineAudio = isMuteSpineAudio;
        return skeletonAnimation.state.SetAnimation(SetTrackIdx(ref trackIndex, animName), animName, loop);
    }


    TrackEntry AddAnimation(ref int trackIndex, string animName, bool loop, float delay)
    {
        // Queues after the track's current and queued entries, and resolves the track the same way
        // SetAnimation does.
        return skeletonAnimation.state.AddAnimation(SetTrackIdx(ref trackIndex, animName), animName, loop, delay);
    }

    /// <summary>
    /// Starts the animation at its end and sets the skeleton's scale to -1, so time runs backwards
    /// on every track. The animation's existence is not checked, and the length is returned.
    /// </summary>
    public float PlayReverse(int trackIndex, string animName)
    {
        var trackEntr = SetAnimation(ref trackIndex, animName, false);
        var animTime = trackEntr.AnimationEnd;
        trackEntr.TrackTime = animTime;
        skeletonAnimation.timeScale = currentTimeScale = -1;

        return animTime;
    }

    /// <summary>
    /// The ref trackIndex carries each name's resolved track into the next call, so new names
    /// follow the first name's track, while names already mapped go to their own track. The first
    /// name is set and the rest are queued, with only the last looping when isLastLoop is set. The
    /// returned length is that of the current entry on the last resolved track, which for a
    /// single-track sequence is the first animation.
    /// </summary>
    public float PlaySequence(int trackIndex, string[] anim_name, bool isLastLoop = false)
    {
        for (var i = 0; i < anim_name.Length; i++)
        {
            var inSunLoop = (i == (anim_name.Length - 1) & isLastLoop);
            if (i == 0)
            {
                SetAnimation(ref trackIndex, anim_name[i], false);
            }
            else
            {
                AddAnimation(ref trackIndex, anim_name[i], inSunLoop, 0);
            }

        }

        return skeletonAnimation.state.GetCurrent(trackIndex).AnimationEnd;
    }


    public void PlayReverseSequence(int trackIndex, string[] anim_names)
    {
        StartCoroutine(ReverseAnims(trackIndex, anim_names));
    }


    /// <summary>
    /// Plays the names from last to first, each starting at its end with the animation state's own
    /// TimeScale at -1. Each one waits its length in scaled Unity time. Afterwards the state's
    /// scale returns to 1, while currentTimeScale stays -1.
    /// </summary>
    IEnumerator ReverseAnims(int trackIndex, string[] anim_names)
    {
        for (int i = (anim_names.Length - 1); i >= 0; i--)
        {
            var trackEntr = SetAnimation(ref trackIndex, anim_names[i], false);
            var animTime = trackEntr.AnimationEnd;
            trackEntr.TrackTime = animTime;
            skeletonAnimation.state.TimeScale = currentTimeScale = -1;

            yield return new WaitForSeconds(animTime);
        }
        skeletonAnimation.state.TimeScale = 1;

    }

}
