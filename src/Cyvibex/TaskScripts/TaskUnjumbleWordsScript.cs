/*
 * Runs a drag-to-reorder exercise: the words of a text are shown shuffled as 3D blocks, and the
 * player drags them back into order. Start reads the task and the feature flags, then SetAreas
 * hands the work area to CreateUnjamble. CreateUnjamble splits the text into tokens, restores a
 * saved order or shuffles, builds one block per token and fits them all to the area. Update turns
 * pointer input into drags, and ProcessCollision raycasts for the dragged block's neighbours to
 * either move a gap cursor or call ReinitWords, which reorders iListWord and lays the blocks out
 * again. On release, CheckCorrectWords and CheckAllCorrect compare the order with the answer,
 * AnimHelper hints at the first misplaced word, and SaveResult/LoadResult persist the order as a
 * braced string.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using System.Linq;
using Cyvibex.Utils;
using Cyvibex.TaskScripts.Common;
using DG.Tweening;
using Cyvibex.Common;
using Cyvibex.Controls;

namespace Cyvibex.TaskScripts
{
    /// <summary>
    /// A block's on-screen position is the index in iListWord that holds its creation index.
    /// wordObjs, words and the word_ names use creation indices, while wordsDef and the answer text
    /// are indexed by correct position.
    /// </summary>
    public class TaskUnjumbleWordsScript : TaskScript
    {
        /// <summary>
        /// Creation index of the block being dragged, taken from its WordScript and passed through
        /// ProcessCollision to ReinitWords.
        /// </summary>
        int inxWord = -1;
        /// <summary>
        /// Depth of resting blocks; a grabbed block is moved off it by half a word height and set
        /// back on release.
        /// </summary>
        float rowPosZ = -100f;
        /// <summary>
        /// Display positions of the last neighbour pair applied by ReinitWords; reset to -1 on each
        /// grab so that the first pair of a drag is always applied.
        /// </summary>
        int inxColisL_prev = -1;
        int inxColisR_prev = -1;
        string sText = "No text!";
        /// <summary>
        /// Answer text with braces stripped, built by PreProcessVerse; CheckAllCorrect compares the
        /// joined block texts against it.
        /// </summary>
        string verseText = "";
        /// <summary>
        /// Start scale handed to GetObjsScaleToFitArea by both layout passes.
        /// </summary>
        float scaleMax = 1.6f;
        float currentDefScale = 1f;
        /// <summary>
        /// Set from feature flags in Start. moveYellow lets fixed words follow the pointer and play
        /// a failure sound on release; moveUpSel lifts the dragged block above the pointer; cursor
        /// mode shows a gap marker during the drag and reorders only on release.
        /// </summary>
        bool improvingUX_moveYellow = true;
        bool improvingUX_moveUpSel = true;
        bool isCursorMode = true;

        /// <summary>
        /// Shared template from CreateRotWordPrefab, cloned for each block and for the placeholder.
        /// </summary>
        GameObject unjumObj;
        TaskUnjumble task;
        GameObject dragObj;
        WordScript m_wordScript;
        int countWords;
        Vector2 _wordsPaddingDef = Vector2.zero;
        float wordHeight = 0f;
        Rect rectWorkArea = new Rect();
        GameObject[] wordObjs;
        /// <summary>
        /// Display order: entry i is the creation index of the block at position i. It starts as
        /// 0..n-1 because the tokens are already shuffled.
        /// </summary>
        List<int> iListWord;
        bool bLoadResult = false;
        TaskUnjumbleResult result = null;

        /// <summary>
        /// Tokens in correct order, with '^' kept on fixed words; AnimHelper compares against
        /// these.
        /// </summary>
        List<string> wordsDef;
        /// <summary>
        /// Tokens in starting order (shuffled or restored); CreateUnjumbleWords strips their '^'
        /// marks in place.
        /// </summary>
        List<string> words;
        Vector2[] wordsPosition;
        /// <summary>
        /// True while a fixed word is carried; this suppresses neighbour detection and selects the
        /// failure sound.
        /// </summary>
        bool hitToStaticWord = false;


        bool bNoRef = false;
        public TaskUtils.Anchor itemsAlignment;

        /// <summary>
        /// Pointer-to-block offset held for the whole drag. With moveUpSel its y is a fixed lift
        /// instead of the grab offset.
        /// </summary>
        Vector2 shiftDrag;
        /// <summary>
        /// Lift of the sprite set by MoveWordSprite; ProcessCollision adds it to its ray origins.
        /// </summary>
        float vShift;

        /// <summary>
        /// Neighbour pairs from the last ProcessCollision call. Element 0 comes from the block
        /// centre and element 1 from the leading edge, with x = left creation index, y = right, and
        /// -1 for none. The first array tracks the last reorder, the R array the last cursor
        /// placement.
        /// </summary>
        Vector2[] idxsLeftRightLast = new Vector2[2];
        Vector2[] idxsLeftRightLastR = new Vector2[2];

        int firstIncorrectIdxLast = -1;
        /// <summary>
        /// Static, so a single template serves every instance of this script.
        /// </summary>
        static GameObject rotWordPrefab = null;
        /// <summary>
        /// Position from which the movement threshold in Update is measured.
        /// </summary>
        Vector3 dragPosLast = Vector3.zero;
        /// <summary>
        /// Red top pointer and flipped bottom pointer marking the insertion gap in cursor mode;
        /// created on first use by ShowCursor.
        /// </summary>
        SunSprite cursorSpr = null, cursorSprB = null;

        /// <summary>
        /// Builds the block template on first use: a face sprite plus a top sprite turned 90
        /// degrees about x. Unity's null test is also true for a destroyed object, so a destroyed
        /// template is rebuilt.
        /// </summary>
        public static GameObject CreateRotWordPrefab()
        {
            if (rotWordPrefab == null)
            {
                rotWordPrefab = new GameObject("RotWordPrefab");
                rotWordPrefab.transform.SetParent(CyvibexController.objectsTrf);
                // Parks the template one screen height to the left and two screen heights along z,
                // away from the work area.
                rotWordPrefab.transform.localPosition = new Vector3(-CyvibexController.ScreenHeight, 0, CyvibexController.ScreenHeight * 2);
                SunSprite faceSpr = SunSprite.CreateSpriteFromCollection(
                    name: "faceSpr",
                    parentTrf: rotWordPrefab.transform,
                    size: new Vector2(63, 65),
                    collectionName: "FrameCollection",
                    spriteName: "block-1",
                    markAsStatic: true,
                    createCanvas: false,
                    sortingOrder: 0.1f,
                    colorBrightness: 1.0f);
                faceSpr.transform.localPosition = new Vector3(-0.52f, -0.31f, -33);

                Component topSpr = SunSprite.CreateSpriteFromCollection(
                    name: "topSpr",
                    parentTrf: faceSpr.transform,
                    size: new Vector2(62, 66),
                    collectionName: "FrameCollection",
                    spriteName: "block-2",
                    markAsStatic: false,
                    createCanvas: false,
                    sortingOrder: 0.1f,
                    colorBrightness: 1.0f);
                topSpr.transform.eulerAngles = new Vector3(90, 0, 0);
                topSpr.transform.localPosition = new Vector3(-0.22f, 33.8f, 36.3f);
            }

            return rotWordPrefab;
        }
        // Use this for initialization
        void Start()
        {
            task = (TaskUnjumble)InitCurrentTask();
            // Without a task, nothing is built.
            if (task == null) return;

            // An empty text keeps the placeholder string, which then becomes the words shown.
            if (!string.IsNullOrEmpty(task.text)) sText = task.text;
            else Debug.LogWarning("No text!");
            string numberVerse = task.viewStr;

            unjumObj = CreateRotWordPrefab();


            if (Cyvibex.Common.Features.HasFlag("disableUnjumbleWordImprovingUX_moveYellow")) improvingUX_moveYellow = false;
            if (Cyvibex.Common.Features.HasFlag("disableUnjumbleWordImprovingUX_upSelected")) improvingUX_moveUpSel = false;
            isCursorMode = !Cyvibex.Common.Features.HasFlag("disableUnjumbleCursorMode");

            // Blocks are built later, in SetAreas, once the task areas have loaded.
            LoadTaskAreas(SetAreas);
        }

        /// <summary>
        /// Only the area named "work" is used. Its alignment has to be stored before
        /// CreateUnjamble, because the layout reads it.
        /// </summary>
        new void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider)
        {
            for (int i = 0; i < areasData.Length; ++i)
            {
                if (areasData[i].name == "work")
                {
                    itemsAlignment = areasData[i].itemsAlignment;
                    CreateUnjamble(oWorkArea);
                }
            }
        }

        /// <summary>
        /// Full build of the exercise. AnimHelper also calls it after clearing the area, and
        /// LoadResult then picks up the order that SaveResult has just stored.
        /// </summary>
        void CreateUnjamble(GameObject areaParent)
        {
            // Turns line breaks and hair spaces into plain spaces; empty entries left by repeated
            // spaces are dropped by the later splits.
            sText = sText.Replace('\n', ' ');
            sText = sText.Replace("  ", " ");
            sText = sText.Replace(TextUtils.hairSpaceChar, ' ');

            // The answer and the correct tokens come from the cleaned text. LoadResult must run
            // before CreateUnjumbleWords because it fills words.
            verseText = PreProcessVerse(sText);
            wordsDef = PreProcessWords(sText, false);

            LoadResult();

            // The same padding serves as block spacing and as area margin.
            Vector2 rectAreaPadding = new Vector2(CyvibexController.padding, CyvibexController.padding);
            Vector2 sizeWorkArea = areaParent.GetComponent<BoxCollider>().size;
            rectWorkArea = new Rect(0, 0, sizeWorkArea.x, sizeWorkArea.y);

            CreateUnjumbleWords(areaParent, rectWorkArea, rectAreaPadding);

            // Created after the blocks; ReinitWords measures text through it.
            CreateTmpUObj();

            SetTask();
        }

        /// <summary>
        /// Splits a text into block tokens. Angle-bracket parts not already braced get braces;
        /// braces then become '|' separators, with '^' on fixed segments. Free segments split on
        /// spaces and, when bRandom is set, are shuffled within the segment only. Fixed segments
        /// yield one '^' token per word, except a '^&lt;' segment, which stays whole. Example: "a b
        /// {c} d e" becomes "a b |^c| d e", giving a and b in some order, then ^c, then d and e.
        /// </summary>
        List<string> PreProcessWords(string strVerse, bool bRandom = false)
        {
            List<string> wordsList = new List<string>();
            string[] ssVerseByNoRef = null;
            strVerse = strVerse.Trim();
            int idxOpenRef = strVerse.IndexOf("<");
            // A '<' at index 0 is not wrapped. Once the test passes, every '<' and '>' in the text
            // is replaced.
            if (idxOpenRef > 0 && strVerse[idxOpenRef - 1] != '{') strVerse = strVerse.Replace("<", "{<").Replace(">", ">}");
            // Runs after the wrapping, so a text marked only with angle brackets is still split.
            if (strVerse.IndexOf("}") > -1) strVerse = strVerse.Replace("{", "|^").Replace("}", "|");
            ssVerseByNoRef = strVerse.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < ssVerseByNoRef.Length; i++)
            {
                ssVerseByNoRef[i] = ssVerseByNoRef[i].Trim();
                if (ssVerseByNoRef[i] != string.Empty)
                {
                    if (ssVerseByNoRef[i][0] != '^')
                    {
                        string[] words = ssVerseByNoRef[i].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        string[] rndWords = new string[words.Length];
                        for (int j = 0; j < rndWords.Length; j++) rndWords[j] = words[j].ToString();
                        // Shuffles only this segment, so free words never cross a fixed word.
                        string[] rndStr = TaskUtils.RandomString(rndWords);
                        for (int j = 0; j < words.Length; j++)
                        {
                            if (bRandom) { if (rndStr[j].Trim().Length > 0) wordsList.Add(rndStr[j]); }
                            else { if (words[j].Trim().Length > 0) wordsList.Add(words[j]); }
                        }
                    }
                    else
                    {
                        // A braced angle-bracket part stays a single token, keeping its '^' and
                        // brackets.
                        if (ssVerseByNoRef[i][1] == '<') wordsList.Add(ssVerseByNoRef[i]);
                        else
                        {
                            ssVerseByNoRef[i] = ssVerseByNoRef[i].Replace("^", "");
                            string[] words = ssVerseByNoRef[i].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            for (int j = 0; j < words.Length; j++)
                                if (words[j].Trim().Length > 0) wordsList.Add("^" + words[j]);
                        }
                    }
                }
            }

            return wordsList;
        }



        /// <summary>
        /// Builds one block per token, sizes each block's face to its text, then fits all blocks
        /// with one shared scale. Each block gets a WordScript with its creation index and mark
        /// group, plus matching face and top texts. A free block gets a thin root collider for
        /// neighbour rays; a fixed block gets only a top collider.
        /// </summary>
        void CreateUnjumbleWords(GameObject parentArea, Rect parentAreaRect, Vector2 wordsPaddingDef)
        {
            countWords = words.Count;
            iListWord = new List<int>();
            wordObjs = new GameObject[countWords];
            // Unscaled block sizes in display order, fed to the layout.
            Vector2[] collWorkspase = new Vector2[countWords];

            _wordsPaddingDef = wordsPaddingDef;
            Vector2 iconSpacing = _wordsPaddingDef;
            Vector2 areaPadding = _wordsPaddingDef;

            BoxCollider objCollider;
            float objWidth = 0, objHeight = 0;
            int inxMarkGroup = 0;

            for (int i = 0; i < countWords; i++)
            {
                iListWord.Add(i);
                wordObjs[i] = Instantiate(unjumObj, Vector3.zero, Quaternion.identity);
                wordObjs[i].name = "word_" + i;
                wordObjs[i].transform.parent = parentArea.transform;
                wordObjs[i].AddComponent<WordScript>().inxWord = i;

                Component word_faseSpr = wordObjs[i].transform.Find("faceSpr");
                var faceSpr = word_faseSpr.GetComponent<tk2dSlicedSprite>();

                ISunText ISunTextWord = UTextCreate.CreateUiTextGO(word_faseSpr.gameObject, "tMesh");
                ISunTextWord.transf.localPosition = new Vector3(0, 0, -2);
                ISunTextWord.color = ColorUtils.HexToColor("#6E3000FF");
                ISunTextWord.TextContainerSize = faceSpr.dimensions;
                ISunTextWord.horizontalOverflow = HorizontalWrapMode.Overflow;
                ISunTextWord.FontSize(40);

                var wordScript = wordObjs[i].GetComponent<WordScript>();
                bool needMarkDone = false;
                // A leading '^' marks a fixed word. Each fixed word raises the group counter, and
                // a free word takes the number of fixed words before it. Example: a b ^c d gives a
                // and b group 0 and d group 1; c keeps the default.
                if (words[i][0] == '^')
                {
                    words[i] = words[i].Replace("^", "");
                    needMarkDone = true;
                    inxMarkGroup++;
                }
                else
                {
                    wordScript.iMarkGroup = inxMarkGroup;
                }
                ISunTextWord.text = words[i];
                // Width is text width plus padding on both sides; height is text height plus
                // padding once. Only the width is written to the face, which keeps the template's
                // height.
                objWidth = ISunTextWord.preferredWidth + CyvibexController.padding * 2;
                objHeight = ISunTextWord.preferredHeight + CyvibexController.padding;

                collWorkspase[i] = new Vector2(objWidth, objHeight);

                float faceDimH = faceSpr.dimensions.y;

                faceSpr.dimensions = new Vector2(objWidth, faceDimH);


                objCollider = word_faseSpr.GetComponent<BoxCollider>();
                // The face collider matches the resized face, so pointer rays hit the whole block.
                objCollider.size = (Vector2)faceSpr.dimensions;

                Vector3 word_texPos = ISunTextWord.transf.localPosition;
                word_texPos.y = 3;
                ISunTextWord.transf.localPosition = word_texPos;


                var word_faceSprSptrf = wordObjs[i].transform.Find("faceSpr/topSpr");

                word_faceSprSptrf.GetComponent<tk2dSlicedSprite>().dimensions = faceSpr.dimensions;
                if (needMarkDone)
                {
                    // A fixed word's face collider is turned off and its top sprite gets one
                    // instead.
                    wordScript.MarkDone();
                    objCollider.enabled = false;
                    word_faceSprSptrf.gameObject.AddComponent<BoxCollider>().size = faceSpr.dimensions;
                }
                else
                {
                    // A free block gets a thin collider on its root (the object named word_i),
                    // which ProcessCollision's sideways rays hit. Example: a face 65 high gives
                    // size (2, 97.5, 65), with the centre raised 16.25 and moved 1 along z.
                    var objCollider2 = wordObjs[i].AddComponent<BoxCollider>();
                    objCollider2.size = new Vector3(2, faceDimH * 1.5f, faceDimH); // 150%
                    var centerValue = objCollider2.center;
                    centerValue.y += faceDimH * 0.25f;
                    centerValue.z += 1;
                    objCollider2.center = centerValue;

                    objCollider2.enabled = true;
                }




                ISunText ISunTextWordTop = UTextCreate.CreateUiTextGO(word_faceSprSptrf.gameObject, "tMesh");
                ISunTextWordTop.transf.localPosition = new Vector3(0, 0, -2);
                ISunTextWordTop.transf.localRotation = Quaternion.identity;
                ISunTextWordTop.color = ColorUtils.HexToColor("#6E3000FF");
                ISunTextWordTop.TextContainerSize = word_faceSprSptrf.GetComponent<tk2dSlicedSprite>().dimensions;
                ISunTextWordTop.horizontalOverflow = HorizontalWrapMode.Overflow;
                ISunTextWordTop.FontSize(40);
                ISunTextWordTop.canvasOverrideSorting = true;
                ISunTextWordTop.text = ISunTextWord.text;

                word_texPos = ISunTextWordTop.transf.localPosition;
                word_texPos.y = 3;
                ISunTextWordTop.transf.localPosition = word_texPos;
            }//for

            wordsPosition = new Vector2[countWords];
            // Returns a single scale for all blocks and fills wordsPosition in the same order as
            // the sizes, which is display order.
            currentDefScale = CalcScaleIcon.GetObjsScaleToFitArea(
                objsSizes: collWorkspase,
                objSpacing: wordsPaddingDef,
                rectParentArea: new Rect(0, 0, parentAreaRect.width, parentAreaRect.height),
                objPosition: ref wordsPosition,
                objsPadding: areaPadding,
                startScale: scaleMax,
                anchor: itemsAlignment
            );

            // Half the first block's height at the final scale; used for the drag lift, the drag
            // depth and the hint offset.
            wordHeight = collWorkspase[0].y / 2 * currentDefScale;
            wordsPaddingDef.x *= currentDefScale;
            wordsPaddingDef.y *= currentDefScale;

            for (int i = 0; i < countWords; i++)
            {
                wordObjs[i].transform.localScale = Vector3.one * currentDefScale;
                wordObjs[i].transform.localPosition = new Vector3(wordsPosition[i].x, wordsPosition[i].y, rowPosZ);
                // startPosition is the slot a block returns to after a drag; ReinitWords moves it
                // as the order changes.
                wordObjs[i].AddComponent<ItemAnim>().startPosition = wordObjs[i].transform.localPosition;
            }//for

            // A restored order that is already correct plays the rotate effect straight away.
            if(bLoadResult && CheckAllCorrect(bLoadResult))
                StartCoroutine(EffectWordRotate());
        }
        void ResetCollisions()
        {
        }
        public override void SetPause(bool enable)
        {
            _pause = enable;
            // Disabling the component stops Update, so no input is read while paused.
            this.enabled = !enable;
        }

        bool fixReinit = false;
        /// <summary>
        /// Releases the hint's reorder lock and sends any carried block back to its slot at default
        /// scale.
        /// </summary>
        protected override void OnInterruptHelper()
        {
            fixReinit = false;
            if (dragObj != null)
            {
                dragObj.GetComponent<ItemAnim>().setToStartPos();
                dragObj.GetComponent<ItemAnim>().ScaleObjToDefault();
                dragObj = null;
            }

        }
        /// <summary>
        /// Handles grab, release and carry once per frame. A press picks the block under the
        /// pointer; a free block is lifted, its placeholder is shown and its root collider is
        /// disabled. While the block is carried, neighbour detection runs once it has moved far
        /// enough. Release settles the block, checks the answer and clears the drag.
        /// </summary>
        void Update()
        {
            // The hint hand may animate only while nothing is carried.
            isCanAnimHelper = dragObj == null;
            if (!InitBaseTaskUpdate(false, true)) return;

            if (InputS.GetMouseButtonDown(0) && dragObj == null)
            {
                fixReinit = false;
                RaycastHit hit;
                if (Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(posMouse), out hit, CyvibexController.RayDistance))
                {
                    // Face colliders sit under the block root, so the WordScript is looked up on
                    // the hit collider's parent.
                    m_wordScript = hit.collider.transform.parent != null ? hit.collider.transform.parent.GetComponent<WordScript>() : null;

                    if (m_wordScript != null)
                    {
                        dragObj = m_wordScript.gameObject;
                        shiftDrag = new Vector2(dragObj.transform.position.x - posDrag.x,
                            improvingUX_moveUpSel ? wordHeight + CyvibexController.padding * 0.7f : dragObj.transform.position.y - posDrag.y);

                        if (!m_wordScript.isMarkDef)
                        {
                            hitToStaticWord = false;
                            CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.buttonClickDown);

                            Vector3 dragObjPos = dragObj.transform.localPosition;
                            // Takes the carried block off the row depth by half a word height.
                            dragObjPos.z = rowPosZ - wordHeight / 2;
                            dragObj.transform.localPosition =
                                new Vector3(dragObjPos.x + shiftDrag.x, dragObjPos.y + shiftDrag.y, dragObjPos.z);

                            inxWord = m_wordScript.inxWord;
                            // Cleared so that ReinitWords applies this drag's first neighbour
                            // pair, even if it equals the last one.
                            inxColisL_prev = -1;
                            inxColisR_prev = -1;
                            m_wordScript.Dragged = true;
                            dragPosLast = dragObj.transform.localPosition;

                            // The grey placeholder marks the block's slot, at its position before
                            // the lift.
                            setTmpUObj(dragObj, dragObjPos);
                            // Turns off the block's own thin collider so it does not stop the
                            // sideways rays in ProcessCollision.
                            dragObj.GetComponent<BoxCollider>().enabled = false;
                        }
                        else
                        {
                            // Fixed words are never reordered; with the flag set they still follow
                            // the pointer at depth -220.
                            if (improvingUX_moveYellow) hitToStaticWord = true;
                        }
                    }
                }
            }
            else if (InputS.GetMouseButtonUp(0))
            {
                if (dragObj == null) return;

                // In cursor mode the reorder happens only now. The cursors are hidden far along z,
                // and ProcessCollision runs with reordering on if the block moved past the
                // threshold.
                if (isCursorMode)
                {
                    if (cursorSpr != null)
                    {
                        Vector3 cursorPos = cursorSpr.transform.localPosition;
                        cursorPos.z = CyvibexController.padding * 100f;
                        cursorSpr.transform.localPosition = cursorPos;
                        cursorSprB.transform.localPosition = cursorPos;
                    }
                    // Compares the squared lengths of the two local positions. Example: (10,0) to
                    // (20,0) gives |400 - 100| = 300, which passes the 200 limit.
                    if (Mathf.Abs(dragObj.transform.localPosition.sqrMagnitude - dragPosLast.sqrMagnitude) > 200 && !hitToStaticWord)
                    {
                        // +1 for a rightward move, -1 leftward, 0 none; ProcessCollision casts its
                        // second ray from the leading edge in this direction.
                        int dragDirection = dragObj.transform.localPosition.x > dragPosLast.x ? 1 :
                            dragObj.transform.localPosition.x == dragPosLast.x ? 0 : -1;
                        ProcessCollision(inxWord, m_wordScript, dragDirection);
                        dragPosLast = dragObj.transform.localPosition;
                    }

                }

                m_wordScript.Dragged = false;
                m_wordScript.ClearListColl();

                // Re-enables the collider only for free words, matching the grab branch that
                // disabled it.
                if (!m_wordScript.isMarkDef) dragObj.GetComponent<BoxCollider>().enabled = true;
                dragObj.transform.localPosition = new Vector3(dragObj.transform.localPosition.x, dragObj.transform.localPosition.y, rowPosZ);
                CyvibexController.soundControl.PlayNewAudioOnce(hitToStaticWord ? CyvibexController.soundControl.failureClip : CyvibexController.soundControl.buttonClickUp);

                ItemAnim itemAnim = dragObj.GetComponent<ItemAnim>();
                // ItemAnim carries the block back to startPosition, which ReinitWords may have
                // moved to a new slot.
                itemAnim.animToStart = true;
                CheckCorrectWords();
                CheckAllCorrect();

                dragObj = null;
            }

            if (dragObj != null)
            {
                // The carried block follows the pointer plus the grab offset; a fixed word is held
                // at depth -220, a free block keeps its lifted depth.
                dragObj.transform.position = new Vector3(posDrag.x + shiftDrag.x, posDrag.y + shiftDrag.y, hitToStaticWord ? -220 : dragObj.transform.position.z);
                if (Mathf.Abs(dragObj.transform.localPosition.sqrMagnitude - dragPosLast.sqrMagnitude) > 200 && !hitToStaticWord)
                {
                    int dragDirection = dragObj.transform.localPosition.x > dragPosLast.x ? 1 :
                        dragObj.transform.localPosition.x == dragPosLast.x ? 0 : -1;
                    // In cursor mode this only moves the gap cursor, and dragPosLast stays at the
                    // grab point. Otherwise the blocks reflow at once and the threshold restarts
                    // from here.
                    ProcessCollision(inxWord, m_wordScript, dragDirection, !isCursorMode);
                    if (!isCursorMode) dragPosLast = dragObj.transform.localPosition;
                }

            }
        }

        public override void DoEffectsOnDoneTask(bool isResultLoading)
        {
            base.DoEffectsOnDoneTask(isResultLoading);
            StartCoroutine(EffectWordRotate());
        }

        /// <summary>
        /// Tweens the block's first sliced sprite up by half its scaled height plus 0.7 padding
        /// over 0.15 s, or back to 0, and stores the shift in vShift. It reads dragObj's scale, so
        /// a block must be carried.
        /// </summary>
        void MoveWordSprite(GameObject dragWordObj, bool up = false)
        {
            if (!improvingUX_moveUpSel) return;

            var spr = dragWordObj.GetComponentInChildren<tk2dSlicedSprite>();
            vShift = up ? spr.dimensions.y * dragObj.transform.localScale.x * 0.5f + CyvibexController.padding * 0.7f : 0f;
            spr.transform.DOLocalMoveY(vShift, 0.150f);
        }
        /// <summary>
        /// Finds the blocks left and right of the carried block by casting rays both ways from two
        /// origins: the block centre and, when moving, the leading edge. Only colliders named
        /// word_, the thin roots of free blocks, count. With isReinit false it only updates the
        /// cursor; with true it stores the pair and asks ReinitWords to move the block between its
        /// neighbours.
        /// </summary>
        void ProcessCollision(int inxWDrag, WordScript wordScript, int dragDirection, bool isReinit = true)
        {
            int inxMarkGroup = wordScript.iMarkGroup;
            int inxLeft = -1, inxRight = -1;

            // 90% of the scaled width, halved below. Example: a face 100 wide at scale 1.2 gives
            // 108, so the edge origin is 54 ahead of the centre.
            float currWordWidth = dragObj.GetComponentInChildren<tk2dSlicedSprite>().dimensions.x * dragObj.transform.localScale.x * 0.9f;
            Vector2[] idxsLeftRight = new Vector2[2];
            int markGroupRight = 0;
            for (int i = 0; i < idxsLeftRight.Length; i++)
            {
                idxsLeftRight[i].x = -1f;// left
                idxsLeftRight[i].y = -1f;
                Vector3 dragOrigin = dragObj.transform.position;
                dragOrigin.y += vShift;
                if (i == 1)
                {
                    if (dragDirection > 0) dragOrigin.x += currWordWidth / 2;
                    else if (dragDirection < 0) dragOrigin.x -= currWordWidth / 2;
                }

                RaycastHit hotHit;
                if (Physics.Raycast(dragOrigin, Vector3.right, out hotHit, CyvibexController.ScreenWidth))
                {
                    if (hotHit.collider.name.IndexOf("word_") > -1)
                    {
                        var ws = hotHit.collider.transform.GetComponent<WordScript>();
                        markGroupRight = ws.iMarkGroup;
                        idxsLeftRight[i].y = ws.inxWord;
                    }
                }
                RaycastHit hitHot;
                if (Physics.Raycast(dragOrigin, Vector3.left, out hitHot, CyvibexController.ScreenWidth))
                {
                    if (hitHot.collider.name.IndexOf("word_") > -1)
                    {
                        var ws = hitHot.collider.transform.GetComponent<WordScript>();
                        // markGroupRight ends as the group of the last word hit; the edge origin's
                        // left ray runs last.
                        markGroupRight = ws.iMarkGroup;
                        idxsLeftRight[i].x = ws.inxWord;
                    }
                }

            }

            // The edge pair is the default. If the centre pair changed since the last stored call,
            // the centre pair is used instead.
            inxRight = (int)idxsLeftRight[1].y;
            inxLeft = (int)idxsLeftRight[1].x;
            if (isReinit ? idxsLeftRightLast[0] != idxsLeftRight[0] : idxsLeftRightLastR[0] != idxsLeftRight[0])
            {
                inxRight = (int)idxsLeftRight[0].y;
                inxLeft = (int)idxsLeftRight[0].x;
            }

            if (!isReinit && idxsLeftRightLastR[0] != idxsLeftRight[0])
            {
                // Stores the array reference. A fresh array is made on each call, so later calls
                // leave it unchanged.
                idxsLeftRightLastR = idxsLeftRight;
                ShowCursor(inxLeft, inxRight, dragObj.transform.localPosition.z);
            }
            if (isReinit)
            {
                idxsLeftRightLast = idxsLeftRight;
                idxsLeftRightLastR = idxsLeftRight;
                // Reorders only when the neighbours differ, the hint lock is off, and the last
                // word hit shares the dragged word's group, which keeps words between their fixed
                // words.
                if (inxRight != inxLeft && !fixReinit && markGroupRight == inxMarkGroup) ReinitWords(inxWDrag, inxLeft, inxRight);
            }
        }

        /// <summary>
        /// Places the two pointers in the gap beside the nearest neighbour: left of the right
        /// neighbour if there is one, else right of the left one. The top pointer sits at that
        /// word's top edge and the flipped pointer at its bottom edge.
        /// </summary>
        void ShowCursor(int inxLeft, int inxRight, float dragObjZpos)
        {

            if (cursorSpr == null)
            {
                cursorSpr = SunSprite.CreateSpriteFromCollection(name: "Cursor", parentTrf: oWorkArea.transform, size: new Vector2(CyvibexController.padding, CyvibexController.padding * 2), collectionName: "FrameCollection", spriteName: "pointer", markAsStatic: false, createCanvas: false,
                sortingOrder: 0.0f,
                colorBrightness: 1.0f,
                TaskUtils.Anchor.MiddleCenter,
                useCollider: false
                );
                cursorSpr.Color = Color.red;
                cursorSprB = SunSprite.CreateSpriteFromCollection(name: "CursorB", parentTrf: oWorkArea.transform, size: new Vector2(CyvibexController.padding, CyvibexController.padding * 2), collectionName: "FrameCollection", spriteName: "pointer", markAsStatic: false, createCanvas: false,
                sortingOrder: 0.0f,
                colorBrightness: 1.0f,
                TaskUtils.Anchor.MiddleCenter,
                useCollider: false
                );
                cursorSprB.Color = Color.red;
                cursorSprB.FlipY = true;
            }

            int inxCahced = inxRight > -1 ? inxRight : inxLeft > -1 ? inxLeft : -1;
            if (inxCahced > -1)
            {
                Vector3 objPos = wordObjs[inxCahced].transform.localPosition;
                Vector2 sizeObj = wordObjs[inxCahced].GetComponentInChildren<tk2dSlicedSprite>().dimensions * dragObj.transform.localScale.x;
                // Example: a right neighbour 80 wide after scaling, with padding 20, moves x by
                // -(40 + 10) = -50.
                objPos.x += (((inxRight > -1) ? -1 : 1) * (sizeObj.x / 2 + CyvibexController.padding / 2));
                objPos.y += (sizeObj.y / 2);
                objPos.z = dragObjZpos + CyvibexController.padding * 0.2f;
                cursorSpr.transform.localPosition = objPos;

                objPos.y -= (sizeObj.y);
                objPos.z = dragObjZpos + CyvibexController.padding * 0.2f;
                cursorSprB.transform.localPosition = objPos;

            }
            else
            {
                // With no neighbour, both pointers are pushed far along z.
                cursorSpr.transform.localPosition = new Vector3(0, 0, CyvibexController.padding * 50);
                cursorSprB.transform.localPosition = new Vector3(0, 0, CyvibexController.padding * 50);
            }


        }






        /// <summary>
        /// Alternative neighbour test using WordScript's collision list; it acts only when exactly
        /// one block is touched. That block becomes the left neighbour when the carried block's
        /// right edge lies in its right half, or the right neighbour when an edge lies in its left
        /// half. The group and lock checks then match ProcessCollision.
        /// </summary>
        void ProcessCollisionNew(int inxWDrag, WordScript wordScript)
        {
            string str = "";
            float dragObjPosX = dragObj.transform.position.x;
            float dragObjWidth = dragObj.GetComponent<BoxCollider>().size.x;
            float dragObjLeft = dragObjPosX - dragObjWidth / 2;
            float dragObjRight = dragObjPosX + dragObjWidth / 2;
            int inxLeft = -1;
            int inxRight = -1;
            int markGroupRight = 0;
            int inxMarkGroup = wordScript.iMarkGroup;
            for (int i = 0; i < wordScript.listCollisionObjs.Count; i++)
            {
                GameObject colObj = wordScript.listCollisionObjs[i];
                str += colObj.transform.parent.name + "   ";
                float objPosX = colObj.transform.parent.position.x;
                float objWidth = colObj.GetComponent<BoxCollider>().size.x;
                float objLeft = colObj.transform.parent.position.x - objWidth / 2;
                float objRight = colObj.transform.parent.position.x + objWidth / 2;

                if (wordScript.listCollisionObjs.Count == 1)
                {
                    var ws = colObj.transform.parent.GetComponent<WordScript>();
                    markGroupRight = ws.iMarkGroup;
                    if (dragObjRight > objPosX && dragObjRight < objRight)
                    {
                        inxLeft = ws.inxWord;
                    }
                    else if (dragObjLeft < objPosX && dragObjLeft > objLeft
                        || dragObjRight > objLeft && dragObjRight < objPosX)
                    {
                        inxRight = ws.inxWord;
                    }
                    Debug.Log("inxLeft = " + inxLeft + "   inxRight = " + inxRight);
                }

            }
            if (inxRight != inxLeft && !fixReinit && markGroupRight == inxMarkGroup) ReinitWords(inxWDrag, inxLeft, inxRight);
        }

        /// <summary>
        /// Moves the carried word next to its neighbours in iListWord, then lays every block out
        /// again. With a left neighbour the word goes just after it; with only a right one, just
        /// before it. Insert indices allow for the shift caused by removing the word. Example:
        /// [A,B,C,D] with A dropped between C and D removes A, leaving C at 1, and inserts at 2,
        /// giving [B,C,A,D].
        /// </summary>
        void ReinitWords(int inxWDrag, int inxWColisL, int inxWColisR)
        {
            int inxCached = -1;

            int inxLeft = inxWColisL > -1 ? iListWord.IndexOf(inxWColisL) : -1;
            int inxRight = inxWColisR > -1 ? iListWord.IndexOf(inxWColisR) : -1;



            // When the pair matches the last one applied, inxCached stays -1 and the method
            // returns without a layout.
            if (inxLeft != inxColisL_prev || inxRight != inxColisR_prev)
            {
                inxColisL_prev = inxLeft; inxColisR_prev = inxRight;
                if (inxLeft != -1 && inxRight != -1)
                {
                    inxCached = inxLeft;
                    int inxDrag = iListWord.IndexOf(inxWDrag);
                    iListWord.RemoveAt(inxDrag);
                    if (inxDrag > inxCached) iListWord.Insert(inxCached + 1, inxWDrag);
                    else if (inxDrag < inxCached) iListWord.Insert(inxCached, inxWDrag);
                }
                else if (inxLeft == -1 && inxRight != -1)
                {

                    inxCached = inxRight;
                    int inxDrag = iListWord.IndexOf(inxWDrag);
                    if (inxDrag > -1 && inxDrag < iListWord.Count)
                        iListWord.RemoveAt(inxDrag);
                    if (inxDrag > inxCached) iListWord.Insert(inxCached, inxWDrag);
                    else if (inxDrag < inxCached) iListWord.Insert(inxCached - 1, inxWDrag);
                }
                else if (inxLeft != -1 && inxRight == -1)
                {

                    inxCached = inxLeft;
                    int inxDrag = iListWord.IndexOf(inxWDrag);
                    iListWord.RemoveAt(inxDrag);
                    if (inxDrag > inxCached) iListWord.Insert(inxCached + 1, inxWDrag);
                    else if (inxDrag < inxCached) iListWord.Insert(inxCached, inxWDrag);
                }
            }
            if (inxCached == -1) return;

            // Texts in the new display order, measured through the placeholder so the blocks' own
            // texts stay untouched.
            string[] tex = new string[countWords];
            for (int i = 0; i < countWords; i++)
            {
                if (i < iListWord.Count)
                {
                    Transform word_faceSpr = wordObjs[iListWord[i]].transform.Find("faceSpr");
                    tex[i] = word_faceSpr.GetComponentInChildren<ISunText>().text;
                }
            }

            var tmpWord = tmpUObj.transform.Find("tmpSpr").GetComponentInChildren<ISunText>();
            Vector2[] collWorkspase = new Vector2[countWords];
            Vector2 iconSpacing = _wordsPaddingDef;
            Vector2 areaPadding = _wordsPaddingDef;

            float objWidth = 0f, objHeight = 0f;
            for (int i = 0; i < countWords; i++)
            {
                if (tex[i] != null)
                {
                    tmpWord.text = tex[i];
                    objWidth = tmpWord.preferredWidth + CyvibexController.GetPadding() * 2;
                    objHeight = tmpWord.preferredHeight + CyvibexController.GetPadding(); ;
                    collWorkspase[i] = new Vector2(objWidth, objHeight);
                }
            }
            Vector2[] wordsPosition = new Vector2[countWords];
            // Same fit as the first layout, but with the area rectangle starting half its width to
            // the left.
            currentDefScale = CalcScaleIcon.GetObjsScaleToFitArea(
                objsSizes: collWorkspase,
                objSpacing: iconSpacing,
                rectParentArea: new Rect(-rectWorkArea.width / 2, 0, rectWorkArea.width, rectWorkArea.height),
                objPosition: ref wordsPosition,
                objsPadding: areaPadding,
                startScale: scaleMax,
                anchor: itemsAlignment
            );

            wordHeight = collWorkspase[0].y / 2 * currentDefScale;

            Dbg.Log("wordSpacing = " + iconSpacing, Color.magenta, false);
            Vector3 wordPosition = Vector3.zero;
            for (int i = 0; i < countWords; i++)
            {
                if (i < iListWord.Count)
                {
                    wordPosition = new Vector3(wordsPosition[i].x, wordsPosition[i].y, rowPosZ);

                    wordObjs[iListWord[i]].transform.localScale = new Vector3(currentDefScale, currentDefScale, currentDefScale);

                    // The carried block stays under the pointer; only its placeholder moves to the
                    // new slot, and startPosition sends the block there on release.
                    if (iListWord[i] != inxWDrag) wordObjs[iListWord[i]].transform.localPosition = wordPosition;
                    else setTmpUObj(wordObjs[iListWord[i]], wordPosition);

                    wordObjs[iListWord[i]].GetComponent<ItemAnim>().startPosition = wordPosition;
                }
            }

        }
        /// <summary>
        /// Sets x for all objects in one row from the left edge: x = -width/2 + half the object
        /// width + offset. The offset starts at padding and grows by width plus spacing. Example:
        /// width 400, padding 10, sizes 50 and 60, spacing 5 give -165 and -105. It also caches the
        /// largest height and width in fields the first time; y values are left unchanged.
        /// </summary>
        void WordsShiftRightAndFit(ref Vector2[] objsPositions, int startObjIdx, Vector2[] objsSizes, Vector2 objSpacing, Vector2 objsPadding, float parentAreaWidth)
        {
            float offsetX = 0f;
            float maxLineYPosition = 0;
            bool dirUp = false;

            int numObjs = objsSizes.Length;
            for (int i = 0; i < numObjs; i++)  //Left to right
            {
                if (maxHieghtIcon == 0f)
                {
                    for (int m = 0; m < numObjs; m++) //find max height of object
                    {
                        if (maxHieghtIcon < objsSizes[m].y) maxHieghtIcon = objsSizes[m].y;
                    }
                }

                if (offsetX == 0f) offsetX = objsPadding.x;
                if (maxLineYPosition == 0f) maxLineYPosition = objsPadding.y;
                objsPositions[i].x = -parentAreaWidth / 2 + objsSizes[i].x / 2 + offsetX;   //Left

                if (i < numObjs)
                {
                    offsetX += objsSizes[i].x + objSpacing.x;
                }

            }//for objsNum

            if (!dirUp)
            {
                if (objWidthMax == 0f)
                {
                    for (int m = 0; m < numObjs; m++) //find max width of object
                    {
                        if (objsSizes[m].x > objWidthMax) objWidthMax = objsSizes[m].x;

                    }

                }
                float minY = 7777777f; // max
                for (int i = 0; i < objsPositions.Length; i++)
                {
                    if (objsPositions[i].y < minY) minY = objsPositions[i].y;
                }
            }

        }

        /// <summary>
        /// Zero means not yet computed; once set, the values are kept for later calls.
        /// </summary>
        float maxHieghtIcon = 0;
        float objWidthMax = 0;
        GameObject tmpUObj;
        /// <summary>
        /// Builds the placeholder from the same template and renames its face to tmpSpr. It serves
        /// both as the grey slot marker during a drag and as the text element ReinitWords measures
        /// with.
        /// </summary>
        void CreateTmpUObj()
        {
            tmpUObj = Instantiate(unjumObj, Vector3.zero, Quaternion.identity);
            tmpUObj.transform.parent = oWorkArea.transform;

            tmpUObj.name = "tmpUObj";
            Transform faceSpr = tmpUObj.transform.Find("faceSpr");
            faceSpr.name = "tmpSpr";

            Vector3 dragObjP = tmpUObj.transform.position;
            dragObjP.z = transform.position.z + 50; // position word in front of a canvas
            tmpUObj.transform.position = dragObjP;

            var tmpWord = UTextCreate.CreateUiTextGO(faceSpr.gameObject, "tMesh");
            tmpWord.TextContainerSize = faceSpr.GetComponent<tk2dSlicedSprite>().dimensions;
            tmpWord.horizontalOverflow = HorizontalWrapMode.Overflow;
            tmpWord.FontSize(40);
            tmpWord.canvasOverrideSorting = true;
        }

        int indexRepetitionsCount = 0;
        int attemptsCount = 0;
        /// <summary>
        /// Turns the placeholder into an empty grey, 35% opaque copy of a block's face at the given
        /// slot. The placeholder is unscaled, so its size is the face size times the block's scale;
        /// z is always 10.
        /// </summary>
        void setTmpUObj(GameObject wordObj, Vector3 pos)
        {
            var tmpWord = tmpUObj.transform.Find("tmpSpr").GetComponentInChildren<ISunText>();
            tmpWord.horizontalOverflow = HorizontalWrapMode.Overflow;
            tmpWord.text = "";
            Transform word_faceSpr = wordObj.transform.Find("faceSpr");
            tmpWord.transf.parent.GetComponent<tk2dSlicedSprite>().dimensions = word_faceSpr.GetComponent<tk2dSlicedSprite>().dimensions * wordObj.transform.localScale.x;
            tmpWord.transf.parent.GetComponent<tk2dSlicedSprite>().color = new Color(0.7f, 0.7f, 0.7f, 0.35f);
            pos.z = 10;
            tmpUObj.transform.localPosition = pos;
        }

        /// <summary>
        /// Finds the first display position whose free word differs from the correct token there,
        /// then animates the hand dragging the block with the right word to that spot. Returns
        /// false if the base declines or every free word is in place.
        /// </summary>
        protected override bool AnimHelper()
        {
            if (!base.AnimHelper()) return false;

            int SecondIncorrect = -1;
            int firstIncorrect = 0;
            int _firstIncorrectIdxLast = -1;

            for (int i = 0; i < wordObjs.Length; i++)
            {
                // Fixed words are skipped because their wordsDef tokens keep the '^', so the text
                // comparison would fail for them.
                if (!wordObjs[iListWord[i]].GetComponent<WordScript>().isMarkDef
                    && wordObjs[iListWord[i]].GetComponentInChildren<ISunText>().text != wordsDef[i])
                {
                    _firstIncorrectIdxLast = i;
                    break;
                }
            }
            if (_firstIncorrectIdxLast == -1) return false;

            // Counts consecutive calls that found the same first error.
            if (_firstIncorrectIdxLast == firstIncorrectIdxLast) indexRepetitionsCount++;
            else indexRepetitionsCount = 0;

            firstIncorrectIdxLast = _firstIncorrectIdxLast;

            // From the fourth call on the same position, and at most twice, the area is rebuilt at
            // a different size: children destroyed, order saved, collider resized, and
            // CreateUnjamble rerun, which reloads the saved order.
            if (indexRepetitionsCount > 2 && attemptsCount < 2)
            {
                foreach (Transform childObj in oWorkArea.transform)
                    Destroy(childObj.gameObject);

                SaveResult();

                // Resizes relative to rectWorkArea, which the rebuild then updates. Example:
                // padding 10 and 800x400 give 820x380 on the first rebuild and 780x420 on the
                // second.
                oWorkArea.GetComponent<BoxCollider>().size = new Vector3(rectWorkArea.width + (attemptsCount == 0 ? 2 : -4) * CyvibexController.padding, rectWorkArea.height - (attemptsCount == 0 ? 2 : -4) * CyvibexController.padding, 0);
                CreateUnjamble(oWorkArea);
                attemptsCount++;
            }

            firstIncorrect = iListWord[firstIncorrectIdxLast];
            for (int i = firstIncorrectIdxLast + 1; i < wordObjs.Length; i++)
            {
                // Searches after the error for a block holding the correct word for that position;
                // with duplicates, the first match is used.
                if (wordObjs[iListWord[i]].GetComponentInChildren<ISunText>().text == wordsDef[firstIncorrectIdxLast])
                {
                    SecondIncorrect = iListWord[i];
                    break;
                }
            }

            if (SecondIncorrect > -1)
            {
                Vector3 posSecondIncorrect = wordObjs[SecondIncorrect].transform.position;
                Vector2 sizeSecondIncorrect = wordObjs[SecondIncorrect].GetComponentInChildren<tk2dSlicedSprite>().dimensions;
                Vector3 posfirstIncorrectIndex = wordObjs[firstIncorrect].transform.position;
                Vector2 sizeFirstIncorrectIndex = wordObjs[firstIncorrect].GetComponentInChildren<tk2dSlicedSprite>().dimensions;
                if (sizeFirstIncorrectIndex.x > sizeSecondIncorrect.x) posfirstIncorrectIndex.x -= sizeFirstIncorrectIndex.x * 0.45f;
                else posfirstIncorrectIndex.x -= sizeSecondIncorrect.y / 3f;

                Vector3 posDragHotPoint = posSecondIncorrect;  // Offcet drag Hot Point to down
                // A normal hint grabs half a hand height below the block; in auto-testing the grab
                // point is the target plus 20 on x.
                if (!isAutoTestingByHelper) posDragHotPoint.y -= HandHelper.size.y / 2;
                else
                {
                    posDragHotPoint = posfirstIncorrectIndex;
                    posDragHotPoint.x += 20;
                }
                posfirstIncorrectIndex.y -= wordHeight * 1.3f;

                // The callback sets fixReinit on "fix" and clears it on "unfix", so the hand's
                // moves between those marks trigger no reorder.
                HandHelper.Instance.AnimHelper(posSecondIncorrect, posfirstIncorrectIndex, posDragHotPoint,
                    "move1(1.0);down(0.5);cafake(fix);move2(1.0);upreal(0.5);mofake(1.0);upfake(0.5);cafake(unfix);mofake3(0.2)", true, (string s) =>
                    {
                        if (s == "fix") fixReinit = true;
                        else if (s == "unfix") fixReinit = false;
                    });

            }
            else HandHelper.AnimHelperStop(false);

            return true;
        }

        /// <summary>
        /// Holds the reorder lock for four seconds, then releases it.
        /// </summary>
        IEnumerator FixUntilAnim()
        {
            fixReinit = true;
            yield return new WaitForSeconds(4f);
            fixReinit = false;
        }

        protected override void OnDestroyTask()
        {
            base.OnDestroyTask();

            // Also stops every coroutine started by this component.
            StopAllCoroutines();
        }

        /// <summary>
        /// Builds the answer text by removing braces. A '{' directly after a non-space character
        /// becomes a space; this keeps the length unchanged, so the search index stays valid.
        /// Example: "a{b} c{d}" becomes "a{b c{d", then "a b c d".
        /// </summary>
        string PreProcessVerse(string sText)
        {
            string newStr = sText.Replace("}", "");
            int ind = 0;
            int dPos = 0;
            while (ind > -1)
            {
                ind = newStr.IndexOf('{', dPos);
                if (ind < 0) break;
                dPos = ind + 1;
                if (ind > 0 && newStr.Substring((ind - 1), 1) != " ")
                {
                    newStr = newStr.Substring(0, ind) + " " + newStr.Substring(ind + 1);
                }
            }
            newStr = newStr.Replace("{", "").Replace("}", "").Trim();
            return newStr;
        }

        int wordCorrectCount;
        int wordCorrectCountLast;
        /// <summary>
        /// Counts blocks whose text equals the answer word at the same position, using only the
        /// answer before the first '&lt;'. A rise in the count since the last check stops the hint.
        /// </summary>
        void CheckCorrectWords()
        {
            wordCorrectCount = 0;
            string strStandardVerse = verseText;
            int inxOfs = verseText.IndexOf("<");
            if (inxOfs > -1) strStandardVerse = verseText.Substring(0, inxOfs);
            string[] standardVerse = strStandardVerse.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < wordObjs.Length; i++)
            {
                string word = wordObjs[iListWord[i]].GetComponentInChildren<ISunText>().text;
                if (word.IndexOf('<') == -1 && i < standardVerse.Length &&  //Ref doesnt count
                    standardVerse[i] == word)
                    wordCorrectCount++;
            }

            if (wordCorrectCount > wordCorrectCountLast)
            {
                StopHintHelper();
            }
            wordCorrectCountLast = wordCorrectCount;
        }
        /// <summary>
        /// Joins the block texts in display order with single spaces and compares the result with
        /// the answer, after turning non-breaking spaces into plain ones. Reports the outcome
        /// through SelectedAnswCount and NotifyOnNewAnswerGiven.
        /// </summary>
        bool CheckAllCorrect(bool isLoad = false)
        {
            string strVerseNew = "";
            for (int i = 0; i < wordObjs.Length; i++)
            {
                strVerseNew += wordObjs[iListWord[i]].GetComponentInChildren<ISunText>().text + " ";
            }

            bool isDone = verseText.Replace(TextUtils.spaceNoBreake, TextUtils.spaceChar) == strVerseNew.Trim();
            SelectedAnswCount = isDone ? 1 : 0;
            NotifyOnNewAnswerGiven(isDone, isLoad);
            return isDone;
        }

        public override void OnClickCheckMarkBtn()
        {
            // A replay earns no bonus. Otherwise a positive bonus already on the task is kept, and
            // anything else becomes the default diamond reward.
            task.additionalPoints = task.lesson.TaskReplaysGetCount(task.taskId) > 0 ? 0 :
            (task.additionalPoints > 0 ? task.additionalPoints : CyvibexController.diamondsRewardForUnjumbleWords);
        }

        /// <summary>
        /// Stores the current order as one string with fixed words in braces, so that
        /// PreProcessWords marks them fixed again on reload. Skipped in preview, before loading, or
        /// when the task or work area is missing.
        /// </summary>
        public override void SaveResult()
        {
            if (PreviewMode || !_loaded)
                return;

            if (task == null)
            {
                Debug.LogWarning("no current task init, can't save result!");
                return;
            }
            if (oWorkArea == null)
            {
                // abort if no workArea found
                Debug.LogWarning("No working area found, thus no result saved.");
                return;
            }
            TaskUnjumbleResult res = new TaskUnjumbleResult(task.taskId, task.view);
            string strVerse = "";
            for (int i = 0; i < wordObjs.Length; i++)
            {
                // Blocks with empty text are left out.
                if (wordObjs[iListWord[i]].GetComponentInChildren<ISunText>().text.Length > 0)
                {
                    if (wordObjs[i].GetComponent<WordScript>().isMarkDef) 
                        strVerse += "{" + wordObjs[iListWord[i]].GetComponentInChildren<ISunText>().text + "} ";
                    else
                        strVerse += wordObjs[iListWord[i]].GetComponentInChildren<ISunText>().text + " ";
                }
            }
            res.verse = strVerse.Trim();
            SaveCurrentResult(res);
        }

        /// <summary>
        /// Chooses the starting tokens: a saved, non-empty verse is used in its saved order;
        /// otherwise the task text is shuffled. An exception while reading counts as no result, and
        /// a found result also restores the status.
        /// </summary>
        void LoadResult()
        {
            bLoadResult = false;
            try
            {
                result = (TaskUnjumbleResult)LessonResult.GetTaskResult(task);
            }
            catch
            {
                result = null;
            }
            if (result != null)
            {
                bLoadResult = !string.IsNullOrEmpty(result.verse);
                currStatus = result.status;
            }
            if (bLoadResult)
                words = PreProcessWords(result.verse, false);
            else
                words = PreProcessWords(sText, true);
        }

        /// <summary>
        /// After 0.2 s, sets bStartRotate on every block.
        /// </summary>
        IEnumerator EffectWordRotate()
        {
            yield return new WaitForSeconds(0.2f);
            for (int i = 0; i < wordObjs.Length; i++)
                wordObjs[i].GetComponent<WordScript>().bStartRotate = true;
        }
        /// <summary>
        /// Turns blocks 270 degrees about x at once: all of them when bNoRef is set, otherwise all
        /// but the last.
        /// </summary>
        void SetDone()
        {
            for (int i = 0, ncount = bNoRef ? wordObjs.Length : wordObjs.Length - 1; i < ncount; i++)
                wordObjs[i].transform.Rotate(270, 0, 0);
        }
        public void OnVoiceoverFinished()
        {
            // Starts the forward button's circle timer with the value 15 once the voiceover ends.
            frwButtonTScript.SetCircleTimer(15);
        }
    }
}
