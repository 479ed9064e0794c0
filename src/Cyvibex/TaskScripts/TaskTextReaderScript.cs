/*
 * Shows a task's formatted text in a scrollable TextViewer with embedded images and optional Spine
 * skeletons, and when the task has a voiceover, highlights the spoken words in time with the
 * audio. Loading runs as a chain of callbacks: SetAreas reads colors and requests textures,
 * TexturesLoaded builds sprites and loads skeletons, and CreateTextViewer builds the viewer,
 * indexes every word of each text paragraph into pWords, and then either applies the saved result
 * or defers it. Each frame, Update drives the viewer, detects when the voiceover starts, pauses or
 * ends, and passes the playback time to HighlightTimestampWord. User marks are saved as
 * per-paragraph index ranges and reapplied by ApplyResult.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.Results;
using Cyvibex.Models.TaskParts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;

namespace Cyvibex.TaskScripts
{
    public class TaskTextReaderScript : TaskScript
    {
        private TaskFillBlanks task;
        private TextViewer textViewer;
        /// <summary>
        /// Static, so it is computed once when the type is first used: screen width minus 16
        /// paddings scaled by safeAspect raised to 2.2. Later instances reuse that value.
        /// </summary>
        private static readonly float contentWidth = CyvibexController.ScreenWidth - 16 * CyvibexController.padding * Mathf.Pow(CyvibexController.safeAspect, 2.2f);
        /// <summary>
        /// Set from the "bible_text" tag in Start. In Update it makes the task Done for those users
        /// without any scrolling.
        /// </summary>
        private bool isBibleText;
        /// <summary>
        /// Extra space below the content. It also positions the voiceover button and sets the
        /// scroll threshold for Done.
        /// </summary>
        private float contentBottomExtend;
        private Color timestampsHighlightColor;
        private Color bgColor, fontColor, markerColor;
        private bool hasVoiceover;
        private bool isBtnTimerSetted;
        /// <summary>
        /// Built in Start from the task's voiceover data. Empty when there is none, which makes the
        /// highlight search a no-op.
        /// </summary>
        private VOTimeStamp[] timeStamps;
        /// <summary>
        /// Last timestamp acted on. Its endTime tells a new word from the same one on a later
        /// frame, and its word detects consecutive repeats.
        /// </summary>
        private VOTimeStamp ts;
        /// <summary>
        /// Cursor into pWords where the next match search starts. It only moves forward during
        /// playback, so repeated words in the text are matched in reading order.
        /// </summary>
        private int wIdx;
        /// <summary>
        /// Paragraph whose highlight marks are currently shown. Its marks are cleared when
        /// highlighting moves to another paragraph.
        /// </summary>
        private int prevPIdx;
        /// <summary>
        /// Last pWords entry examined. The expiry step at the end of HighlightTimestampWord redraws
        /// the highlight in its paragraph.
        /// </summary>
        private ParagraphWords highlightStampPw;
        /// <summary>
        /// How long a highlighted word stays in the trailing highlight run before it is dropped.
        /// </summary>
        private static readonly float timestampsHighlightDelay = 0.55f; //sec
        /// <summary>
        /// Every word of every text paragraph in reading order, lowercased, with its paragraph
        /// index and its word index inside that paragraph.
        /// </summary>
        private List<ParagraphWords> pWords = new List<ParagraphWords>();
        public struct VOTimeStamp
        {
            public string word;
            public float startTime;
            public float endTime;
        }
        public struct ParagraphWords
        {
            public int pIdx;
            public string word;
            public int wIdx;
        }
        /// <summary>
        /// Image sprites in fbImages order, followed by skeleton objects. They are handed to
        /// TextViewer.Create as embeddable items.
        /// </summary>
        private List<GameObject> textViewerItems = new List<GameObject>();
        /// <summary>
        /// Stays empty without skeletons. Otherwise it is "spine" followed by one "key;idle;tap"
        /// line per skeleton.
        /// </summary>
        private string additionalData = string.Empty;
        private ButtonS_UI voBtn;

        void Start()
        {
            // If no task is returned, the load chain never runs, textViewer stays null and Update
            // returns immediately.
            task = (TaskFillBlanks)InitCurrentTask();
            if (task == null) return;
            isBibleText = task.tags != null && task.tags.Length > 0 && task.tags.Contains("bible_text");

            if (task.voiceoverTsDatas != null)
            {
                int len = task.voiceoverTsDatas.Length;
                timeStamps = new VOTimeStamp[len];
                for (int i = 0; i < len; i++)
                {
                    // Passed through the viewer's typograph processing so the timestamp words can
                    // match the text as the viewer displays it.
                    timeStamps[i].word = TextViewer.TypographTextProc(task.voiceoverTsDatas[i].word);
                    timeStamps[i].startTime = task.voiceoverTsDatas[i].startTime;
                    timeStamps[i].endTime = task.voiceoverTsDatas[i].endTime;
                }
            }
            else
            {
                timeStamps = new VOTimeStamp[0];
            }
            // Default highlight color. The work area's selectedItemsBgColor replaces it in
            // SetAreas.
            timestampsHighlightColor = ColorUtils.HexToColor("FFFF86", "");
            // Reading task: every answer counts as correct, no stars are awarded and the automatic
            // hand hint is off.
            task.isAnswersItemAlwaysCorrect = true;
            task.AnswerStarsCount = 0;
            task.autoHandHintOffForLevel = 0;
            if (!string.IsNullOrEmpty(task.voiceoverAudioPath))
            {
                hasVoiceover = true;
            }

            // SetAreas starts the texture and skeleton loading that ends in CreateTextViewer.
            LoadTaskAreas(SetAreas);
            SetTask();
        }

        public override void RunTask(bool isRunPlayVoiceover = true)
        {
            //work area task-hack
            isShowDonePanelOnDone = false;
            // The task awards no stars, so neither the done panel nor a star score is shown.
            bShowStarScoreOnExit = false;
            forceHideDonePanelForOldNav = true;

            base.RunTask();
        }

        private void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider)
        {
            // Only the area named "work" is used. An unset (default) color leaves the field as it
            // was, and alpha is forced to 1 so colors are opaque; bgColor is copied
            // unconditionally.
            for (int i = 0; i < areasData.Length; i++)
            {
                if (areasData[i].name == "work")
                {
                    if (areasData[i].fontColor != default(Color))
                    {
                        fontColor = areasData[i].fontColor;
                        fontColor.a = 1;
                    }
                    bgColor = areasData[i].bgColor;
                    if (areasData[i].itemsBgColor != default(Color))
                    {
                        markerColor = areasData[i].itemsBgColor;
                        markerColor.a = 1;
                    }
                    if (areasData[i].selectedItemsBgColor != default(Color))
                    {
                        timestampsHighlightColor = areasData[i].selectedItemsBgColor;
                        timestampsHighlightColor.a = 1;
                    }
                }
            }

            // TexturesLoaded pairs textures[i] with fbImages[i], so the path order here defines
            // the pairing.
            string[] imgPaths = new string[task.fbImages.Length];
            for (int i = 0; i < task.fbImages.Length; i++)
            {
                imgPaths[i] = task.fbImages[i].imagePath;
            }
            Storage.GetTextures(imgPaths, TexturesLoaded);
        }

        private void TexturesLoaded(Texture2D[] textures)
        {
            int length = textures.Length;
            for (int i = 0; i < length; i++)
            {
                // Wide images shrink to fit. For example, with contentWidth 600 a 1200×800 texture
                // gets scale 0.5 and a 600×400 sprite; narrower images keep their size.
                float scale = textures[i].width > contentWidth ? contentWidth / textures[i].width : 1;
                textViewerItems.Add(SunSprite.CreateSpriteFromTexture(
                        task.fbImages[i].key, this.transform,
                            new Vector2(textures[i].width, textures[i].height) * scale, textures[i]
                    ).gameObject
                );
            }

            if (task.prSpines != null && task.prSpines.Length > 0)
            {
                // For example, one skeleton "a" with idle "idle" and tap "jump" yields
                // "spine\na;idle;jump".
                StringBuilder sb = new StringBuilder("spine", 100);
                foreach (prSpine prSpn in task.prSpines)
                {
                    sb.Append("\n" + prSpn.key + ";" + prSpn.animationOnIdle + ";" + prSpn.animationOnTap);
                }

                additionalData = sb.ToString();
                // The loader calls CreateTextViewer with the created controllers; without
                // skeletons it is called directly with null.
                SpineLoader.LoadSpineSkeletons(gameObject, task.prSpines, CreateTextViewer);
            }
            else
            {
                CreateTextViewer(null);
            }
        }

        private void CreateTextViewer(SkeletAnimControl[] skAnimCtrls)
        {
            if (skAnimCtrls != null && skAnimCtrls.Length > 0)
            {
                GameObject[] gobjs = new GameObject[skAnimCtrls.Length];
                for (int i = 0; i < skAnimCtrls.Length; i++)
                {
                    gobjs[i] = skAnimCtrls[i].gameObject;
                }
                textViewerItems.AddRange(gobjs);
            }

            var btnSize = new Vector2(50, 50);
            // 4 paddings plus the nav bar normally. With a voiceover it is 5 paddings, the nav bar
            // and half the 50-pixel button height, to leave room for the button.
            contentBottomExtend = 4 * CyvibexController.padding + CyvibexController.GetNaviBarHeight();
            if (hasVoiceover)
            {
                contentBottomExtend = 5 * CyvibexController.padding + CyvibexController.GetNaviBarHeight() + btnSize.y / 2;
            }
            var viewSize = new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeight);
            var tvFlags = TextViewer.Flag.ConvertToSuperscript | TextViewer.Flag.SelectVerses;
            // Word spacing is enabled for every language except Chinese ("zh").
            if (Settings.Language != "zh")
            {
                tvFlags = tvFlags | TextViewer.Flag.WithSpaces;
            }
            textViewer = TextViewer.Create(this.transform, new Vector3(0f, 0f, 0f),
                viewSize, task.text, contentWidth, textViewerItems.ToArray(),
                new Vector2(0, contentBottomExtend),
                tvFlags, task.fontSizeMultiplyer,
                bgColor, fontColor, true,
                additionalData);
            textViewer.SliderConstraints = new Vector2(
                         -viewSize.y + CyvibexController.GetNaviBarHeight() + CyvibexController.padding,
                             -CyvibexController.padding);

            textViewer.MarkColor = markerColor;

            // Flattens words into pWords. Each word spans startIdx to endIdx inclusive, so
            // startIdx 4 and endIdx 8 give length 5. pw is a struct, so each Add stores its own
            // copy.
            for (int pIdx = 0; pIdx < textViewer.ParagraphsList.Count; pIdx++)
            {
                var p = textViewer.ParagraphsList[pIdx];
                if (p.type == TextViewer.ParagraphType.Text)
                {
                    ISunText pText = p.obj.GetComponent<ISunText>();
                    List<TextViewer.ParagraphWord> pWList = p.words;
                    var pw = new ParagraphWords();
                    pw.pIdx = pIdx;
                    for (int wIdx = 0; wIdx < pWList.Count; wIdx++)
                    {
                        int startIdx = pWList[wIdx].startIdx;
                        int len = pWList[wIdx].endIdx - pWList[wIdx].startIdx + 1;
                        pw.word = pText.text.Substring(startIdx, len).ToLowerInvariant();
                        pw.wIdx = wIdx;
                        pWords.Add(pw);
                    }
                }
            }

            var result = LoadResult();
            // True when there is no saved result or it is not Done. With a voiceover, selection is
            // then locked and the saved result is applied only after playback stops; otherwise it
            // is applied now.
            bool takeResult = result != null && result.status != TaskResult.Status.Done || result == null;
            if (hasVoiceover && takeResult)
            {
                textViewer.Flags |= TextViewer.Flag.DisableSelection;

                // Runs after playback ends, by which time voBtn below exists, and resets the
                // button to Play.
                CyvibexController.voiceOverAudio.SubscribeOnEndPlay(
                    (string s) => { voBtn.ButtonType = CyvibexController.ButtonTypes.Play; }
                );
            }
            else
            {
                ApplyResult(result);
            }

            if (hasVoiceover)
            {
                // Placed centred below the content at -ScreenHeight/2 + contentBottomExtend - 50,
                // with z -100. It starts as Play when the result was taken, otherwise as Pause.
                voBtn = ButtonS_UI.CreateButtonS(this.transform,
                     new Vector3(0f,
                        -CyvibexController.ScreenHeight / 2 + contentBottomExtend - btnSize.y,
                            -100f),
                        takeResult ? CyvibexController.ButtonTypes.Play : CyvibexController.ButtonTypes.Pause,
                        btnSize, CyvibexController.ButtonColors.Red, "");
                voBtn.SubscribeOnButtonClick(OnVOBtnClick);
            }
        }

        /// <summary>
        /// Finds the timestamp whose range contains time and whose endTime differs from ts, then
        /// searches pWords from wIdx for the first entry containing that word as a whole token. It
        /// extends a run of highlighted words in that paragraph and drops highlights older than
        /// timestampsHighlightDelay. At most one timestamp is handled per call because of the outer
        /// break.
        /// </summary>
        private void HighlightTimestampWord(float time)
        {
            for (int i = 0; i < timeStamps.Length; i++)
            {
                if (timeStamps[i].startTime <= time && timeStamps[i].endTime >= time
                        && ts.endTime != timeStamps[i].endTime)//means word exists and new one
                {
                    // The same word twice in a row would otherwise match the same pWords entry
                    // again, so the cursor steps past it.
                    if (ts.word == timeStamps[i].word)
                    {
                        //words repeat issue
                        wIdx++;
                    }
                    ts = timeStamps[i];
                    for (int idx = wIdx; idx < pWords.Count; idx++)
                    {
                        highlightStampPw = pWords[idx];
                        bool isTsMatch = false;
                        // Lowercased like the pWords entries, with inner spaces turned into
                        // no-break spaces. Non-word characters or string ends must surround the
                        // word, so "in" matches "in," but not "into".
                        string tmpWord = ts.word.Trim().Replace(' ', TextUtils.spaceNoBreake).ToLowerInvariant();
                        var rg = new Regex(@"(\W|^)" + Regex.Escape(tmpWord) + "(\\W|$)");
                        if (rg.IsMatch(highlightStampPw.word))
                        {
                            isTsMatch = true;
                        }

                        if (isTsMatch)
                        {
                            // Moving to a new paragraph discards the old run and its marks so the
                            // run restarts in the new paragraph.
                            if (highlightStampPw.pIdx != prevPIdx)
                            {
                                highlightStamps.Clear();
                                textViewer.ClearParapgraphMarks(textViewer.ParagraphsList[prevPIdx]);
                                prevPIdx = highlightStampPw.pIdx;
                            }
                            wIdx = idx;
                            // Selects a contiguous range from the oldest remaining stamp to the
                            // current word. With stamps at 3 and 4 and current word 5, words 3 to
                            // 5 are selected.
                            textViewer.SelectWords(textViewer.ParagraphsList[highlightStampPw.pIdx],
                                highlightStamps.Count > 0 ? highlightStamps[0].idx
                                    : highlightStampPw.wIdx, highlightStampPw.wIdx,
                                  true, timestampsHighlightColor);
                            //store selected words indexs, which gets unselect after delay
                            var hs = new HightLightStamp();
                            hs.idx = highlightStampPw.wIdx;
                            hs.time = Time.time;
                            highlightStamps.Add(hs);

                            // Auto-scroll only applies when content is taller than 90% of the
                            // view. The word's negated centre y is clamped to 0 up to
                            // contentHeight - ScreenHeight + half the view, then shifted by half
                            // the view to centre it.
                            if (textViewer.ContenSize.y > 0.9f * textViewer.ViewSize.y)
                            {
                                //autoScroll bleck
                                float visiblePos = Mathf.Clamp(
                                    -textViewer.ParagraphsList[highlightStampPw.pIdx]
                                        .words[highlightStampPw.wIdx].boundsList[0].center.y, 0,
                                        textViewer.ContenSize.y - CyvibexController.ScreenHeight
                                            + textViewer.ViewSize.y / 2
                                    );
                                textViewer.ScrollPosition = visiblePos - textViewer.ViewSize.y / 2;
                            }
                            break;
                        }
                    }
                    break;
                }
            }

            //unselect all highlighted stamps
            bool isAnyRemoved = false;
            // Expired stamps are removed. The i-- keeps the index on the element that moved into
            // the freed slot.
            for (int i = 0; i < highlightStamps.Count; i++)
            {
                if ((Time.time - highlightStamps[i].time) > timestampsHighlightDelay)
                {
                    highlightStamps.RemoveAt(i);
                    i--;
                    isAnyRemoved = true;
                }
            }
            //reselect only one first remained word (last hilighted)
            if (isAnyRemoved)
            {
                // Redraws the shortened run. If every stamp expired, only the last matched word
                // stays selected.
                textViewer.SelectWords(textViewer.ParagraphsList[highlightStampPw.pIdx],
                    highlightStamps.Count > 0 ? highlightStamps[0].idx : highlightStampPw.wIdx,
                        highlightStampPw.wIdx,
                            true, timestampsHighlightColor);
            }
        }

        /// <summary>
        /// Toggles playback. Pausing unsubscribes the end callback and shows Play. Playing saves
        /// current marks first (SaveResult skips while voIsPlaying is set), resets the match cursor
        /// and paragraph, clears selections and locks selection.
        /// </summary>
        private void OnVOBtnClick(int num)
        {
            if (CyvibexController.voiceOverAudio != null)
            {
                if (CyvibexController.voiceOverAudio.IsPlaying())
                {
                    CyvibexController.voiceOverAudio.PauseAudio();
                    CyvibexController.voiceOverAudio.SubscribeOnEndPlay(null);
                    voBtn.ButtonType = CyvibexController.ButtonTypes.Play;
                }
                else
                {
                    SaveResult();
                    hasVoiceover = true;

                    wIdx = 0;
                    prevPIdx = 0;
                    for (int i = 0; i < textViewer.ParagraphsList.Count; i++)
                    {
                        textViewer.ClearParapgraphSelection(textViewer.ParagraphsList[i]);
                    }
                    textViewer.Flags |= TextViewer.Flag.DisableSelection;
                    CyvibexController.voiceOverAudio.PlayAudio(false);

                    CyvibexController.voiceOverAudio.SubscribeOnEndPlay(delegate
                    { voBtn.ButtonType = CyvibexController.ButtonTypes.Play; });
                    voBtn.ButtonType = CyvibexController.ButtonTypes.Pause;
                }
            }
        }

        /// <summary>
        /// State seen on earlier frames, used by Update to react only to the moments playback
        /// starts, pauses or stops.
        /// </summary>
        private bool voIsPlaying, voIsPausing;

        void Update()
        {
            // Null until CreateTextViewer runs, or permanently if Start found no task.
            if (textViewer == null) return;

            textViewer.UpdateTextViewer();

            if (User.IsUserVELVATIX && task.isBibleText)
            {
                textViewer.SyncDBScrollPos();
            }

            // Nothing below runs until the base task update allows it.
            if (!(base.InitBaseTaskUpdate()))
            {
                return;
            }

            // hasVoiceover becomes false when playback ends naturally, which stops this block
            // until the button plays again.
            if (hasVoiceover && CyvibexController.voiceOverAudio.audioSource != null)
            {
                if (CyvibexController.voiceOverAudio.audioSource.isPlaying)
                {
                    if (!voIsPlaying)
                    {
                        voIsPlaying = true;
                        textViewer.Flags |= TextViewer.Flag.DisableSelection;
                    }

                    // On resume after a pause, all selections are cleared so highlighting starts
                    // from a clean text.
                    if (voIsPausing)
                    {
                        voIsPausing = false;
                        SaveResult();
                        //unselect all highlight words when voiceOver resumed from pause
                        for (int i = 0; i < textViewer.ParagraphsList.Count; i++)
                        {
                            textViewer.ClearParapgraphSelection(textViewer.ParagraphsList[i]);
                        }
                    }

                    if (!float.IsNaN(CyvibexController.voiceOverAudio.audioSource.time))
                    {
                        //aligning for cycle end without starting word highlight
                        HighlightTimestampWord(CyvibexController.voiceOverAudio.audioSource.time + 0.1f);
                    }
                    // Set once, with the duration truncated to whole seconds; 42.8 s gives a 42 s
                    // timer.
                    if (AppConfig.DisableFwdBtnUntilDoneSlideShow && !float.IsNaN(CyvibexController.voiceOverAudio.audioSource.duration) && !isBtnTimerSetted)
                    {
                        frwButtonTScript.SetCircleTimer((int)(CyvibexController.voiceOverAudio.audioSource.duration), false,
                         CyvibexController.ButtonTypes.NoIcon);

                        isBtnTimerSetted = true;
                    }
                }
                else
                {
                    // Audio counts as stopped when it is paused or its time has reached the
                    // duration.
                    if (CyvibexController.voiceOverAudio.audioSource.isPausing
                        || CyvibexController.voiceOverAudio.audioSource.time >= CyvibexController.voiceOverAudio.audioSource.duration)
                    {
                        // On the stopping frame, highlight marks are cleared and the saved user
                        // marks are restored.
                        if (voIsPlaying)
                        { //vo just stopped playing
                            voIsPlaying = false;
                            for (int i = 0; i < textViewer.ParagraphsList.Count; i++)
                            {
                                textViewer.ClearParapgraphMarks(textViewer.ParagraphsList[i]);
                            }
                            ApplyResult(LoadResult());

                            if (Settings.AutoTest)
                            {
                                CyvibexController._LessonNavigation.AnimHelperToFwd(1f, false);
                            }
                        }

                        // A pause marks the task FullyViewed and remembers the pause. A natural
                        // end reports an answer and turns off voiceover handling.
                        if (CyvibexController.voiceOverAudio.audioSource.isPausing)
                        { //vo just stopped cause of pausing
                            currStatus = TaskResult.Status.FullyViewed;
                            voIsPausing = true;
                        }
                        else
                        {
                            NotifyOnNewAnswerGiven(true, false);
                            hasVoiceover = false;
                        }

                        // User selection is allowed again once audio is not playing.
                        textViewer.Flags = textViewer.Flags & ~(TextViewer.Flag.DisableSelection);
                    }
                }
            }

            // Done once the scroll reaches contentHeight - ScreenHeight - contentBottomExtend, or
            // at once for bible text. With 3000, 1000 and 200 that is a scroll of 1800.
            if (User.IsUserVELVATIX && currStatus != TaskResult.Status.Done)
            {
                if (textViewer.ScrollPosition >=
                        textViewer.ContenSize.y - CyvibexController.ScreenHeight - contentBottomExtend
                                || isBibleText)
                {
                    currStatus = TaskResult.Status.Done;
                }
            }
        }

        /// <summary>
        /// One highlighted word: the Time.time when it was highlighted and its word index within
        /// the paragraph.
        /// </summary>
        private struct HightLightStamp
        {
            public float time; //when was highlighted
            public int idx; //which index
        }

        private List<HightLightStamp> highlightStamps = new List<HightLightStamp>();

        /// <summary>
        /// Skipped in preview, before loading finishes, without a viewer, or while the voiceover is
        /// playing. Each paragraph with marks becomes "index:(start-end)…", where index counts all
        /// paragraphs, for example "2:(0-3)(7-7)".
        /// </summary>
        public override void SaveResult()
        {
            if (PreviewMode || !_loaded
                || textViewer == null || voIsPlaying) return;
            if (task == null)
            {
                Debug.LogWarning("no current task init, can't save result!");
                return;
            }
            var result = new TaskFillBlanksResult(task.taskId);
            result.scrollPos = textViewer.ScrollPosition;
            result.fills = new List<string>();
            int i = 0;
            foreach (var p in textViewer.ParagraphsList)
            {
                if (p.markSelections.Count > 0)
                {
                    var str = i + ":";
                    foreach (var m in p.markSelections)
                    {
                        str += "(" + m.startIdx + "-" + m.endIdx + ")";
                    }
                    result.fills.Add(str);
                }
                ++i;
            }

            SaveCurrentResult(result);
        }

        private TaskFillBlanksResult LoadResult()
        {
            // Null when the task has no stored result, which ApplyResult ignores.
            return (TaskFillBlanksResult)LessonResult.GetTaskResult(task);
        }

        /// <summary>
        /// Restores scroll, then parses fills. "2:(0-3)(7-7)" splits into "2" and "(0-3)(7-7)", and
        /// the parentheses split gives "0-3" and "7-7", so words 0 to 3 and 7 to 7 of paragraph 2
        /// are reselected. Entries with a bad or out-of-range paragraph index are skipped, and a
        /// number that fails to parse becomes 0.
        /// </summary>
        private void ApplyResult(TaskFillBlanksResult result)
        {
            if (result == null) return;

            textViewer.ScrollPosition = result.scrollPos;
            if (result.fills != null && result.fills.Count > 0)
            {
                foreach (var f in result.fills)
                {
                    string str = f.Split(':')[0];
                    int pIdx = int.MaxValue;
                    if (int.TryParse(str, out pIdx) && pIdx < textViewer.ParagraphsList.Count)
                    {
                        foreach (var mstr in f.Split(':')[1].Split(new char[] { '(', ')' },
                                                                System.StringSplitOptions.RemoveEmptyEntries))
                        {
                            var marks = mstr.Split('-');
                            if (marks.Length == 2)
                            {
                                int s, e;
                                int.TryParse(marks[0], out s);
                                int.TryParse(marks[1], out e);
                                textViewer.SelectWords(textViewer.ParagraphsList[pIdx], s, e);
                            }
                        }
                    }
                }
            }
        }
    }
}
