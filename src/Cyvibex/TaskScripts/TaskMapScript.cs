/*
 * Runs a map-style animated story with two kinds of sub-task read from each story image's data
 * strings: selectable "answ" items, and "insert" texts whose bracketed letters are typed on a
 * custom on-screen keyboard. CreateExObjs builds the letter texts, grouped by storyId, then
 * measures the free height under the lowest visible text in every frame and sizes the bottom
 * keyboard to fit it. Key presses go to the text chosen through OnClickLetter, held in
 * selectedTextByLetter. Answer clicks and each text's correctness callback go through
 * CheckAllCorrect, which updates the star count, rewards or advances slides as groups finish, and
 * notifies the base class. Saved selections and per-text strings are restored when texts are
 * built, and again once playback ends or pauses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Cyvibex.TaskScripts.Common;
using static Cyvibex.TaskScripts.Common.TaskUtils;
using Cyvibex.Common;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.Results;
using Cyvibex.Utils;

namespace Cyvibex.TaskScripts {

    public class TaskMapScript : TaskAnimatedStoryScript {
        TaskAnimatedStory task;
        /// <summary>
        /// Taken from the lesson's stored results, so it can be null until SaveResult creates one.
        /// </summary>
        TaskAnimatedStoryResult result;
        UnityEngine.Color verseHighlightedColor;
        CustomKeyboard customKeyboard;
        GameObject[] keybLettersObjs;
        Coroutine OnClickVisibilityCo = null;
        /// <summary>
        /// A text's position in this list equals the id it was created with, so
        /// selectedTextByLetter and the group index lists all point into it.
        /// </summary>
        List<TextByLetters> allTextsByLetters = new List<TextByLetters>();
        /// <summary>
        /// Maps a storyId to a List&lt;int&gt; of indexes into allTextsByLetters.
        /// </summary>
        Hashtable textsByLetersGroups = new Hashtable();
        /// <summary>
        /// -1 means no text is selected, and keyboard input is then ignored.
        /// </summary>
        int selectedTextByLetter = -1;
        /// <summary>
        /// Maps each data string containing "tail_" to the local position of the image that carries
        /// it.
        /// </summary>
        Hashtable tailList = new Hashtable();
        /// <summary>
        /// Entries are used as substrings to find answer items in data strings; only "answ" is ever
        /// added, so the list holds at most one entry.
        /// </summary>
        List<string> answerGroup = new List<string>();
        Hashtable selectedImageIdxs = new Hashtable();
        /// <summary>
        /// Unselected answer items and unfinished texts from the last check; both are subtracted
        /// from AnswerStarsCount.
        /// </summary>
        int notAnswerSelectCount;
        int notInsertWordsCount;
        /// <summary>
        /// storyIds whose texts are all correct, so each group triggers its reward or slide step
        /// only once.
        /// </summary>
        List<string> groupDoneList = new List<string>();
        /// <summary>
        /// Makes LoadAnswersResult run only once, on the first frame where playback has ended or
        /// paused.
        /// </summary>
        bool isResultWasLoaded = false;
        bool isAnswersCorrect = true;
        /// <summary>
        /// Comma-terminated ids of the selected answer items, e.g. "3,7,"; saved as
        /// result.selections.
        /// </summary>
        string selectionRes = string.Empty;
        GameObject selLtrObj = null;
        /// <summary>
        /// Flips on every AnimHelper call to reverse the key scan direction.
        /// </summary>
        bool isOdd;

        void Start() {
            task = (TaskAnimatedStory)InitCurrentTask();
            if (task == null)
                return;

            IsBackGrdImg = true;
            // The result must be in place before any text is built, because
            // LoadTextByLettersResult reads it.
            result = (TaskAnimatedStoryResult)LessonResult.GetTaskResult(task);
            OnStart(task);
            EnableSubTitles(true);
        }

        protected override void OnRunTask() {
            RunAnimOnStart();
        }

        protected override void CreateExObjs() {
            int idx = 0;
            string keybStr = string.Empty;
            string keybStrAll = string.Empty;

            // tail pos
            for (int i = 0; i < task.storyImages.Length; i++) {
                if (task.storyImages[i].dataArr != null) {
                    foreach (string data in task.storyImages[i].dataArr) {
                        if (data.IndexOf("tail_") > -1)
                            tailList.Add(data, (Vector2)images[i].transform.localPosition);
                    }
                }
            }

            List<int> textByLettersList = new List<int>();
            for (int i = 0; i < task.storyImages.Length; i++) {
                if (task.storyImages[i].dataArr != null) {
                    foreach (string data in task.storyImages[i].dataArr) {
                        string strType, strVal, storyId;
                        task.GetSubTaskData(data, out strType, out strVal, out storyId);

                        // A new list starts only when a storyId is seen for the first time. Data
                        // with an empty or already registered storyId adds to the most recently
                        // started list, which is the same object stored under the last new
                        // storyId.
                        if (!string.IsNullOrEmpty(storyId) && !textsByLetersGroups.Contains(storyId))
                            textByLettersList = new List<int>();

                        if (strType == "answ")
                        {
                            // strType is already "answ" in this branch.
                            if (!string.IsNullOrEmpty(strType) && !answerGroup.Contains(strType)) {
                                answerGroup.Add(strType);
                            }
                        } else if (strType == "insert" && strVal.IndexOf("ltrs") > -1) {
                            // Pairs a text with its tail image by value: strVal "a_ltrs" looks for
                            // the key "tail_a_ltrs". With no match, the tail stays at the zero
                            // vector.
                            string keyTail = "tail_" + strVal;
                            Vector2 tailPos = tailList.Contains(keyTail) ? (Vector2)tailList[keyTail] : new Vector2();
                            TextByLetters text = CreateTextByLettersObj(images[i].transform, task.storyImages[i].textContent, task.storyImages[i].textColorHex, task.storyImages[i].textPhCorrectHex, task.storyImages[i].textPhIncorrectHex, task.storyImages[i].textPhHighlightHex, task.storyImages[i].textBubbleColorHex, idx, tailPos, task.fontSizeMaxPc);
                            allTextsByLetters.Add(text);
                            textByLettersList.Add(idx);
                            // Collects the uppercased content of every text; the letters inside
                            // parentheses become the keyboard keys.
                            keybStrAll += task.storyImages[i].textContent.ToUpperS();
                            // idx always equals the count of texts already created, which keeps
                            // ids aligned with list positions.
                            idx++;
                        }

                        // Registered after any text has been added, so a storyId first seen on an
                        // insert entry already includes that text: new "s1" with text 0 gives s1 →
                        // [0].
                        if (!string.IsNullOrEmpty(storyId) && !textsByLetersGroups.Contains(storyId)) {
                            textsByLetersGroups.Add(storyId, textByLettersList);
                        }
                    }
                }
            }

            //===================

            float freeAreaHeightMin = CyvibexController.ScreenHeight;
            for (int fid = 0; fid < task.FramesData.Length; fid++) {
                Vector3 imgPos;
                float bgImageScale = GetBgImageScaleAndPos(out imgPos, fid);
                Dbg.Log("bgScale = " + bgImageScale + "  pos = " + imgPos, Color.cyan);

                float texOneAreaBottomPosY = 0f;
                // Only texts that lie wholly on screen, between the two navigation bars, count.
                // Their local positions are mapped with the frame's background scale and offset;
                // for example, local y -100 with scale 2 and imgPos.y 50 gives -150.
                for (int aid = 0; aid < allTextsByLetters.Count; aid++) {
                    Vector2 texP = (Vector2)allTextsByLetters[aid].transform.parent.transform.localPosition;
                    texP.y = texP.y * bgImageScale + imgPos.y;
                    texP.x = texP.x * bgImageScale + imgPos.x;
                    float texSzX2 = allTextsByLetters[aid].AreaSize.x * 0.5f * bgImageScale;
                    float texSzY2 = allTextsByLetters[aid].AreaSize.y * 0.5f * bgImageScale;
                    if (texP.x - texSzX2 >= -CyvibexController.ScreenWidth * 0.5f && texP.x + texSzX2 <= CyvibexController.ScreenWidth * 0.5f &&
                        texP.y - texSzY2 >= -CyvibexController.ScreenHeight * 0.5f + CyvibexController.NaviBarHeight && texP.y + texSzY2 <= CyvibexController.ScreenHeight * 0.5f - CyvibexController.NaviBarHeight) {
                        float bottomPosY = texP.y - allTextsByLetters[aid].AreaSize.y * 0.5f * bgImageScale;
                        // Starts at 0, so only bottoms below the screen center can lower it.
                        texOneAreaBottomPosY = (bottomPosY < texOneAreaBottomPosY) ? bottomPosY : texOneAreaBottomPosY;
                        Dbg.Log(allTextsByLetters[aid].transform.parent.name + " idx = " + aid + "  bottomPosY = " + bottomPosY, Color.cyan);
                    }
                }
                if (texOneAreaBottomPosY < 0f) {
                    // Free height between the top of the lower navigation bar and the lowest text,
                    // less padding. For example, screen 1000, bar 50, bottom -300 and padding 10
                    // give 500 - 50 - 300 - 10 = 140.
                    float pos = CyvibexController.ScreenHeight * 0.5f - CyvibexController.NaviBarHeight + texOneAreaBottomPosY - CyvibexController.padding;
                    freeAreaHeightMin = (pos < freeAreaHeightMin) ? pos : freeAreaHeightMin;
                }
            }
            Dbg.Log("===> freeAreaHeightMin = " + freeAreaHeightMin, Color.cyan);
            Vector3 imgPos0;
            float bgImageScale0 = GetBgImageScaleAndPos(out imgPos0);
            //---------

            // keybordCustom
            for (int i = 0; i < task.storyImages.Length; i++) {
                if (task.storyImages[i].dataArr != null) {
                    foreach (string data in task.storyImages[i].dataArr) {
                        // The first data string containing "keyb_" on an image makes its keyboard,
                        // and the break below stops scanning that image's remaining data.
                        if (data.IndexOf("keyb_") > -1) {
                            GameObject bg = images[i];
                            // "_bottom" creates a keyboard object pinned above the navigation bar;
                            // otherwise the keyboard is built on the image itself.
                            if (data.IndexOf("_bottom") > -1) {
                                bg = new GameObject("customKeybObj", typeof(BoxCollider2D));
                                bg.transform.SetParent(this.transform);
                                // Keys are the letters between '(' and ')'. For example,
                                // "A(BC)D(E)" splits into "A", "BC)D", "E)", which gives "BC" +
                                // "E"; a piece without ')' adds nothing.
                                string[] verseArr = keybStrAll.Split('(', System.StringSplitOptions.RemoveEmptyEntries);
                                for (int chIdx = 0; chIdx < verseArr.Length; chIdx++) {
                                    int endIdx = verseArr[chIdx].IndexOf(')');
                                    if (endIdx > -1)
                                        keybStr += verseArr[chIdx].Substring(0, endIdx);
                                }

                                keybStr = TextUtils.GetNotDuplicateLetters(keybStr);

                                float maxHeight = freeAreaHeightMin;
                                // Minimum keyboard height is 7% of the screen for up to 6 keys,
                                // 20% for over 20 keys, and 10% otherwise. With a 2000 screen, 8
                                // keys and 150 free, the height is raised to 200.
                                if (maxHeight < CyvibexController.ScreenHeight * (keybStr.Length <= 6 ? 0.07f : keybStr.Length > 20 ? 0.2f : 0.1f)) {
                                    // трабл. недостаточно места для клавиатуры, часть буквок наверняка перекроется словами
                                    Dbg.LogDevWarning("Free height for Keyboard very small", "keyboard overlaps text", "MapKeyboard");
                                    Dbg.LogShowOnScreen("!!! Free height for Keyboard very small, it is necessary to free up space for the keyboard by raising the words higher in one of the regions.", Color.red);
                                    maxHeight = CyvibexController.ScreenHeight * (keybStr.Length <= 6 ? 0.07f : keybStr.Length > 20 ? 0.2f : 0.1f);
                                } else if (maxHeight > CyvibexController.ScreenHeight * 0.21f) {
                                    maxHeight = CyvibexController.ScreenHeight * (CyvibexController.safeAspect < 0.57f ? keybStr.Length > 20 ? 0.21f : 0.17f : keybStr.Length > 20 ? 0.18f : 0.15f);
                                }

                                // Only a keyboard at least 14% tall (up to 6 keys), or 16% tall
                                // otherwise, gets extra letters.
                                if (maxHeight >= CyvibexController.ScreenHeight * (keybStr.Length <= 6 ? 0.14f : 0.16f)) {
                                    keybStr = GetAdditionalKeybStr(keybStrAll, keybStr);
                                }

                                Vector2 colliderSize = new Vector2(CyvibexController.ScreenWidth * (CyvibexController.safeAspect < 0.57f ? 0.99f : 0.9f), maxHeight);
                                bg.GetComponent<BoxCollider2D>().size = colliderSize;

                                float keyRealH = CreateButtonsByLettersObj(bg, keybStr, task.storyImages[i].textColorHex, data.IndexOf("_circle") > -1);
                                // When the built keys are shorter than the collider, the object is
                                // lowered by the difference. A height of 200 with 150 real puts
                                // the center at NaviBarTopYPos + 50 instead of + 100.
                                float localPosYOffset = colliderSize.y - keyRealH;
                                bg.transform.localPosition = new Vector3(0, CyvibexController.NaviBarTopYPos + (colliderSize.y * 0.5f) - localPosYOffset, -CyvibexController.padding);
                            }
                            else
                            {
                                // keybStr here holds whatever an earlier bottom keyboard built,
                                // and is empty otherwise.
                                CreateButtonsByLettersObj(bg, keybStr, task.storyImages[i].textColorHex, data.IndexOf("_circle") > -1);
                            }
                            break;
                        }
                    }
                }
            }

            // isLoad true counts restored progress without playing rewards, then the first text
            // with an open letter gets focus.
            CheckAllCorrect(true);
            SelectNextTextByLetters();
        }

        /// <summary>
        /// Pads a short key set with extra letters. The limit is 9, or 11 when the raw text exceeds
        /// 20 characters, for up to 6 keys; it is 11, or 13 past 25 characters, for up to 10 keys;
        /// longer key sets are returned unchanged.
        /// </summary>
        string GetAdditionalKeybStr(string keybStrAll, string keybStr) {
            // add additonal letters to keyb
            int maxLenDebugKeyb = 0;
            if (keybStr.Length <= 6)
                maxLenDebugKeyb = keybStrAll.Length > 20 ? 11 : 9;
            else if (keybStr.Length <= 10)
                maxLenDebugKeyb = keybStrAll.Length > 25 ? 13 : 11;

            if (maxLenDebugKeyb > 0) {
                keybStrAll = TextUtils.GetNotDuplicateLetters(keybStrAll);
                keybStrAll = TextUtils.RemovePunctuationMark(keybStrAll);
                keybStrAll = TextUtils.RemoveSpaceMark(keybStrAll);

                string phraseTextStr = string.Empty;
                // Uses the cleaned letters of all texts when they exceed the key count by more
                // than 2; otherwise it uses the first frame's phraseText without braces,
                // punctuation or spaces, uppercased.
                if (keybStrAll.Length > keybStr.Length + 2) {
                    phraseTextStr = keybStrAll;
                } else if (!string.IsNullOrEmpty(task.FramesData[0].phraseText)) {
                    phraseTextStr = TextUtils.RemovePunctuationMark(task.FramesData[0].phraseText.Replace("{", "").Replace("}", ""));
                    phraseTextStr = TextUtils.RemoveSpaceMark(phraseTextStr).ToUpper();
                }

                if (!string.IsNullOrEmpty(phraseTextStr)) {
                    // Digits and letters already present are skipped. For example, keys "AB" with
                    // a limit of 9 and source "ABCDEFGHIJ" give "ABCDEFGHI".
                    foreach (char ch in phraseTextStr) {
                        if (!char.IsNumber(ch) && keybStr.Length < maxLenDebugKeyb && !keybStr.Contains(ch)) {
                            keybStr += ch;
                        }
                    }
                }
            }

            return keybStr;
        }

        void Update() {
            if (!InitBaseTaskUpdate(false, true))
                return;

            // Saved answer selections are restored only after playback ends or pauses, once.
            if(endPlay || _PauseMoving) {
                if (!isResultWasLoaded) {
                    isResultWasLoaded = true;
                    LoadAnswersResult();
                }
            }

            foreach (TextByLetters txt in allTextsByLetters) {
                txt.UpdateThis();
            }

            if(customKeyboard != null) {
                // Only the last keyboard created receives pointer updates, because each
                // CreateButtonsByLettersObj call replaces customKeyboard.
                customKeyboard.UpdateThis((Vector2)InputS.mousePosition);
            }
        }

        /// <summary>
        /// The verseHighlightedColor parameter receives the textPhHighlightHex string and hides the
        /// field of the same name.
        /// </summary>
        TextByLetters CreateTextByLettersObj( Transform parentTrf, string text, string textColorHex, string textPhCorrectHex,  string textPhIncorrectHex, string verseHighlightedColor, string textBubbleColorHex, int id, Vector2 tailPos, float fontSizeMaxPc ) {
            TextByLetters.VColors vColors = new TextByLetters.VColors();
            vColors.bubbleColor = ColorUtils.HexToColor(textBubbleColorHex);
            vColors.textPhCorrectHex = ColorUtils.HexToColor(textPhCorrectHex);
            vColors.textPhIncorrectHex = ColorUtils.HexToColor(textPhIncorrectHex);
            vColors.verseHighlightedColor = ColorUtils.HexToColor(verseHighlightedColor);
            // Falls back to cyan when the hex converts to Color.clear. The highlighted text color
            // below reuses the same hex without this fallback.
            if (vColors.verseHighlightedColor == Color.clear)
                vColors.verseHighlightedColor = Color.cyan;
            vColors.verseTextColor = ColorUtils.HexToColor(textColorHex);
            vColors.verseHighlightedTextColor = ColorUtils.HexToColor(verseHighlightedColor);

            // Starts from the parent's BoxCollider2D size; GetAreaSizeByMaxFontSize adjusts it by
            // ref before the text object is created with it.
            Vector2 areaSize = parentTrf.GetComponent<BoxCollider2D>().size;
            // for keyb not overlaps text with letters in two or more rows
            Vector2 sizeImproveFactor = new Vector2(2f, 4f);
            float widthOffsetPc = 1f;
            GameObject[] letterObjs = TextByLetters.GetAreaSizeByMaxFontSize(this.gameObject, text, Vector2.zero, ref areaSize, fontSizeMaxPc, sizeImproveFactor, widthOffsetPc, out string formatedStr, out string verseDiapText, out string convertStr, out List<TextByLetters.MissingWord> missingWords);
            TextByLetters obj = TextByLetters.CreateInstance(parentTrf, string.Empty, false, areaSize, Vector2.zero, Anchor.MiddleCenter, vColors, "", "", TaskMemorizeKeyVerse.View.Default, OnClickLetter, tailPos);
            obj.VerseFormattedStr = formatedStr;
            obj.id = id;
            obj.InitLettersObjs(null,false, sizeImproveFactor, widthOffsetPc, true, letterObjs);
            // Restores the letters saved for this id before the letters are preprocessed.
            obj.resultChars = LoadTextByLettersResult(id);
            obj.PreProcessingLetterObjects(verseDiapText, convertStr, missingWords);
            // Every correctness change in the text rechecks the whole task, passing the text's own
            // load flag.
            obj.SubscribeOnCheckAllCorrect((bool isAllCorrect, bool isLoad, int notSelectedCount) => {
                CheckAllCorrect(isLoad);
            });
            return obj;
        }

        char[] LoadTextByLettersResult( int idx ) {
            // Returns null when there is no saved data or the index is past it; for example, with
            // 2 saved strings, idx 2 gives null.
            if (result != null && result.textByLettersRes != null && result.textByLettersRes.Length > 0 && idx < result.textByLettersRes.Length ) {
                return result.textByLettersRes[idx].ToCharArray();
            }
            return null;
        }

        /// <summary>
        /// id is the text's list index; every other text's cursor is turned off so only one text
        /// takes keyboard input.
        /// </summary>
        void OnClickLetter(int idx, int id) {
            selectedTextByLetter = id;
            for (int i = 0; i < allTextsByLetters.Count; i++) {
                if (i != id)
                    allTextsByLetters[i].EnableCursor(false);
            }
        }

        /// <summary>
        /// Replaces customKeyboard and keybLettersObjs on every call, so hints and updates use the
        /// keyboard built last. Returns the keys' real height so the caller can position the
        /// object.
        /// </summary>
        float CreateButtonsByLettersObj( GameObject parentObj, string verseStrFormated, string textColorHex, bool isCircleBtn) {
            CustomKeyboard.KeybType type = isCircleBtn ? CustomKeyboard.KeybType.ColoredCircle : CustomKeyboard.KeybType.WoodenSquare;
            customKeyboard = CustomKeyboard.CreateInstance(parentObj.transform, type, verseStrFormated, true, new Vector2(), CustomKeyboard.BackSpcPos.Default, true, Vector2.one*CyvibexController.padding * 0.9f);
            keybLettersObjs = customKeyboard.GetButtonsObjs();
            customKeyboard.SupscribeOnInputEvents(null, OnMouseUpBackSpBtn, OnMouseUpButton);
            return customKeyboard.RealHeight;
        }

        void SelectNextTextByLetters() {
            if (allTextsByLetters.Count > 0) {
                for (int i = 0; i < allTextsByLetters.Count; i++) {
                    // Selects the first text, in list order, that still has a letter to fill; if
                    // none has one, the selection is left as it was.
                    if (allTextsByLetters[i].SelectNextLetter(-1) != null) {
                        OnClickLetter(0, i);
                        return;
                    }
                }
            }
        }

        public void OnMouseUpBackSpBtn() {
            if (selectedTextByLetter > -1 && allTextsByLetters[selectedTextByLetter] != null) {
                allTextsByLetters[selectedTextByLetter].OnMouseUpBackSpBtn();
            }
        }

        public void OnMouseUpButton( string btnText, int btnIdx = -1) {
            // Ignored for empty key text or when no text is selected.
            if (!string.IsNullOrEmpty(btnText) && selectedTextByLetter > -1 && allTextsByLetters[selectedTextByLetter] != null) {
                allTextsByLetters[selectedTextByLetter].OnMouseUpButton(btnText);
            }
        }

        protected override bool OnClickVisibility(int itemIdx, string itemName = null) {
            // Out-of-range indexes are refused. While the coroutine runs, further clicks are
            // dropped but still return true.
            if (itemIdx < 0 || itemIdx >= task.storyImages.Length)
                return false;

            if(OnClickVisibilityCo== null)
                OnClickVisibilityCo = StartCoroutine(OnClickVisibilityIe(itemIdx));

            return true;
        }

        IEnumerator OnClickVisibilityIe(int itemIdx) {
            Models.TaskParts.storyImage selItemGruop1 = task.storyImages[itemIdx];
            string dt = selItemGruop1.data;
            task.GetSubTaskData(dt, out string strType, out string strVal, out string storyId);

            // Clicks act only after playback has ended or paused, and only while the answers are
            // not yet correct.
            if (endPlay || _PauseMoving) {
                if (!isAnswersCorrect) {
                    if (!string.IsNullOrEmpty(dt) && dt.IndexOf("answ") > -1) {
                        // For single-answer tasks, any other selected item whose data contains the
                        // clicked item's type is deselected first.
                        if (task.isSingleAnswer) {
                            // deselect another answer items
                            for (int i = 0; i < task.storyImages.Length; i++) {
                                string idataStr = task.storyImages[i].data;
                                if (itemIdx != i && task.storyImages[i].isSelected && !string.IsNullOrEmpty(idataStr) && idataStr.IndexOf(strType) > -1) {
                                    PlaySelectAnim(task.storyImages[i], false);
                                    task.storyImages[i].isSelected = false;
                                }
                            }
                        }

                        if (!selItemGruop1.isSelected) {
                            PlaySelectAnim(selItemGruop1, true);
                            CyvibexController.soundControl.PlayRandomAudio(CyvibexController.soundControl.notes, "xylophone_");
                        } else {
                            PlaySelectAnim(selItemGruop1, false);
                        }

                        // Flipped after the animation choice above, which read the old state.
                        selItemGruop1.isSelected = !selItemGruop1.isSelected;

                        // isLoad false here, so a correct selection triggers the reward.
                        CheckAllCorrect();
                    } else {
                        base.OnClickVisibility(itemIdx);
                    }
                }
            }
            yield return new WaitForSeconds(0.2f);
            OnClickVisibilityCo = null;
        }

        void OnAnswersCorrect() {
            EffectStarsFly();
            DoPause(false);
        }

        /// <summary>
        /// Checks every item whose data contains an answer key. A selected item counts as correct
        /// only with value "c", and an unselected "c" item fails the check. Every unselected item
        /// adds to notAnswerSelectCount: items 1 (c, selected), 2 (not c, unselected) and 3 (c,
        /// unselected) give "1,", false and 2.
        /// </summary>
        bool CheckAnswersCorrect() {
            bool allCorrect = true;
            notAnswerSelectCount = 0;
            selectionRes = string.Empty;
            for (int a = 0; a < answerGroup.Count; a++) {
                for (int i = 0; i < task.storyImages.Length; i++) {
                    string idataStr = task.storyImages[i].data;
                    if (!string.IsNullOrEmpty(idataStr) && idataStr.IndexOf(answerGroup[a]) > -1) {
                        task.GetSubTaskData(task.storyImages[i].data, out string strType, out string strVal, out string storyId);
                        if (task.storyImages[i].isSelected) {
                            // The leading comma stops partial id matches: with "11," stored,
                            // ",11," does not contain ",1,".
                            if (("," + selectionRes).IndexOf("," + task.storyImages[i].id + ",") == -1) {
                                selectionRes += task.storyImages[i].id + ",";
                            }
                            if (strVal != "c")
                                allCorrect = false;
                        } else {
                            if (strVal == "c") {
                                allCorrect = false;
                            }
                            notAnswerSelectCount++;
                        }
                    }
                }
            }

            isAnswersCorrect = allCorrect;

            return allCorrect;
        }

        bool CheckTextByLettersCorrect(bool isLoad) {
            bool allCorrect = true;
            notInsertWordsCount = 0;

            // setPages
            int setSlide = 0;
            // Hashtable keys are not enumerated in insertion order. While not loading, the first
            // newly completed group rewards and ends the scan, and later groups are handled on
            // following calls. While loading, completed groups are counted as slides to advance.
            foreach (string storyId in textsByLetersGroups.Keys) {
                List<int> textIdxs = (List<int>)textsByLetersGroups[storyId];
                if (!groupDoneList.Contains(storyId) && textIdxs.Count > 0) {
                    bool isAllTextGroupChecked = true;
                    for (int l = 0; l < textIdxs.Count; l++) {
                        if (!allTextsByLetters[textIdxs[l]].isAllCorrectDef) {
                            isAllTextGroupChecked = false;
                            break;
                        }
                    }

                    if (isAllTextGroupChecked) {
                        groupDoneList.Add(storyId);
                        if (isLoad)
                            setSlide++;
                        else {
                            OnAnswersCorrect();
                            break;
                        }
                    }
                }
            }

            for (int a = 0; a < allTextsByLetters.Count; a++) {
                if (!allTextsByLetters[a].isAllCorrectDef) {
                    allCorrect = false;
                    notInsertWordsCount++;
                } else {
                    // select next textbyletters object for insertion
                    if (!isLoad && selectedTextByLetter == a) {
                        SelectNextTextByLetters();
                    }
                }
            }

            if (setSlide > 0)
                SetSlide(setSlide);

            return allCorrect;
        }

        bool CheckAllCorrect(bool isLoad = false) {
            bool allCorrect = true;

            // check answers
            if (answerGroup.Count > 0) {
                isAnswersCorrect = CheckAnswersCorrect();
                if (isAnswersCorrect && !isLoad) {
                    OnAnswersCorrect();
                }
                allCorrect &= isAnswersCorrect;
            }

            allCorrect &= CheckTextByLettersCorrect(isLoad);

            // Stars earned are the total minus unfinished items: 5 stars, 1 unselected item and 2
            // unfinished texts give 2. forceFinalizingTask sets the count to 1.
            SelectedAnswCount = AppConfig.forceFinalizingTask ? 1 : task.AnswerStarsCount - notAnswerSelectCount - notInsertWordsCount;

            NotifyOnNewAnswerGiven(allCorrect, isLoad);
            return allCorrect;
        }

        public override void OnClickCheckMarkBtn() {
            // A replayed task earns no bonus. Otherwise a positive preset bonus is kept, and the
            // map diamond reward is used when there is none.
            task.additionalPoints = task.lesson.TaskReplaysGetCount(task.taskId) > 0 ? 0 : task.additionalPoints > 0 ? task.additionalPoints : CyvibexController.diamondsRewardForMap;
        }

        void LoadAnswersResult() {
            // All selections are cleared first, so only the saved ids end up selected.
            foreach (Models.TaskParts.storyImage item in task.storyImages)
                item.isSelected = false;

            if (result != null && !string.IsNullOrEmpty(result.selections)) {
                for (int i = 0; i < task.storyImages.Length; i++) {
                    if (("," + result.selections).IndexOf("," + task.storyImages[i].id + ",") > -1) {
                        Models.TaskParts.storyImage item = task.storyImages[i];
                        // Only items with a Spine animation (animSpineId above -1) are restored as
                        // selected.
                        if (item.animSpineId > -1) {
                            task.storyImages[i].isSelected = true;
                            PlaySelectAnim(item, true, false);
                        }
                    }
                }

                // Rechecks as a load, so restored state updates counts and slides without rewards.
                if (answerGroup.Count > 0 || textsByLetersGroups.Count > 1) {
                    CheckAllCorrect(true);
                }
            }
        }

        protected override bool AnimHelper() {
            if (!base.AnimHelper())
                return false;

            int hIdx = -1;
            string letterstr = string.Empty;
            if (allTextsByLetters != null) {
                // selLtrObj keeps its last value when no text is selected.
                if (selectedTextByLetter > -1)
                    selLtrObj = allTextsByLetters[selectedTextByLetter].selLtrObj;
            }
            if (selLtrObj != null)
                letterstr = selLtrObj.GetComponent<ItemAnim>().text;

            if (keybLettersObjs != null) {
                // Scans forward on one call and backward on the next, so when two keys share the
                // letter the hint alternates between them.
                for (int i = isOdd ? 0 : keybLettersObjs.Length - 1; isOdd ? i < keybLettersObjs.Length : i >= 0; i += isOdd ? 1 : -1) {
                    if (keybLettersObjs[i].GetComponentInChildren<ISunText>().text == letterstr) {
                        hIdx = i;
                        break;
                    }
                }
            }

            isOdd = !isOdd;

            if (hIdx > -1) {
                Vector3 pos = keybLettersObjs[hIdx].transform.position;
                // The hand moves down by 0.7 of the first key's scaled height.
                float offsetY = keybLettersObjs[0].GetComponent<tk2dSlicedSprite>().dimensions.y * keybLettersObjs[0].transform.localScale.y * 1.4f / 2f;
                Vector3 posEnd = pos;
                posEnd.y -= offsetY;

                HandHelper.Instance.AnimHelper(pos, Vector3.zero, posEnd, "move1(1.0);down(0.5);upreal(0.5);move3(0.5);upfake(0.1);", true);
            } else {
                // The hint stops when no key matches the selected letter.
                HandHelper.AnimHelperStop();
            }
            return true;
        }

        // Save results
        public override void SaveResult() {
            // Nothing is saved in preview mode or before loading has finished.
            if (PreviewMode || !_loaded)
                return;

            if (task == null) {
                Debug.LogWarning("no current task init, can't save result!");
                return;
            }

            if (result == null) {
                result = new TaskAnimatedStoryResult(task.taskId);
            }

            result.selections = selectionRes;

            if (allTextsByLetters != null) {
                // One result string per text, in list order, which is the order
                // LoadTextByLettersResult reads them back by id.
                result.textByLettersRes = new string[allTextsByLetters.Count];
                for (int i = 0; i < allTextsByLetters.Count; i++) {
                    result.textByLettersRes[i] = allTextsByLetters[i].CreateResultStr();
                }
            }

            SaveCurrentResult(result);
        }
    }
}
