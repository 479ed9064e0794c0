/*
 * Runs a word-search task: a letter grid is built from the task's letters, a text with gaps
 * supplies the words to find, and each finished drag on the grid is matched against those words.
 * Start checks the task and requests area data, and SetAreas builds the grid from the "work" area
 * and the text from the "work2" area. InitTask then sets up per-word state, finds where each word
 * lies for hints and the hand helper, and restores a saved result. The "work" area must come
 * before "work2" in the area data, because InitTask reads the grid. Grid selections arrive in
 * OnLetterGridSelection, which fills selectedWords and drains lstWordToFind. SaveResult encodes
 * the grid's stored selections as a string, and LoadResult replays that string through the same
 * selection path.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using Cyvibex.Models.Tasks;
using Cyvibex.Models.Results;

using Cyvibex.Utils;

using Cyvibex.Common;

using Cyvibex.TaskScripts.Common;
using Cyvibex.TaskScripts.FindWords;

using DG.Tweening;

namespace Cyvibex.TaskScripts
{
    public class TaskFindWordsScript : TaskScript
    {
        /// <summary>
        /// Set in Start from InitCurrentTask; when it is null, setup stops before any areas are
        /// loaded.
        /// </summary>
        private TaskFindWords task;

        /// <summary>
        /// Source text for TextWithMissingWords; Start quits when the task gives none.
        /// </summary>
        private string sWordsDescription = "";

        /// <summary>
        /// Taken from textWithMissingWords.words, not from task.words; index i of a word is its
        /// slot in selectedWords, gridWords, firstLettersIdxs and lstWordToFind.
        /// </summary>
        private string[] words;

        /// <summary>
        /// Static so that the instance field letterSelectItemColor can be initialised from it.
        /// </summary>
        private static Color markDefColor = (Color)new Color32(0x00, 0x94, 0xBF, 0xFF);

        /// <summary>
        /// Defaults; SetAreas replaces each one with the "work" area's colour unless that colour
        /// equals TaskUtils.colorZero.
        /// </summary>
        private Color letterItemColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White];
        private Color letterSelectItemColor = markDefColor;
        private Color letterDoubleSelectItemColor = (Color)new Color32(0x0A, 0xAB, 0xC0, 0xFF);
        private Color letterFontColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Black];

        /// <summary>
        /// One slot per entry of words; an empty word means not found yet, and CheckAllCorrect
        /// counts the non-empty slots.
        /// </summary>
        private GridWord[] selectedWords;
        /// <summary>
        /// Flat cell indices (row * fieldColNum + col) of each word, from FindWordsInGrid; word
        /// stays null when a word was not located.
        /// </summary>
        private GridWord[] gridWords;

        /// <summary>
        /// Hex form of the "work2" area's itemsFontEffectColor, or empty when that colour is clear.
        /// </summary>
        private string bibleLinkColorStr = string.Empty;

        /// <summary>
        /// Holds a saved result only when its runtime type is exactly TaskFindWordsResult.
        /// </summary>
        private TaskFindWordsResult result;
        /// <summary>
        /// True while LoadResult replays saved selections; passed to SetWordDescriptions and reset
        /// at the end of CheckAllCorrect.
        /// </summary>
        private bool isLoadingResult;

        private enum Direction
        {
            N, S, W, E, NW, NE, SW, SE, Z
        }

        private struct GridWord
        {
            public int[] cells;
            public string word;
        }

        /// <summary>
        /// Indices into words still to be found, filled in ascending order by InitTask;
        /// FindNextWord always takes the first entry.
        /// </summary>
        private List<int> lstWordToFind = new List<int>();

        Color letterFontHintColor;

        /// <summary>
        /// Cell index of the first letter of each word; the hint coroutine colours and resets these
        /// cells.
        /// </summary>
        int[] firstLettersIdxs;

        TextWithMissingWords textWithMissingWords;

        FindWordsLetterGrid findWordsLetterGrid;

        /// <summary>
        /// True for the FindWordsAngled view, which changes the grid selection mode, the star
        /// count, how words are located and the save format.
        /// </summary>
        bool angledSelection;

        private void Start()
        {
            task = (TaskFindWords)InitCurrentTask();

            if (task == null)
            {
                Debug.LogWarning("No find words task! , quiting");
                return;
            }

            if (!string.IsNullOrEmpty(task.wordsDescription))
            {
                sWordsDescription = task.wordsDescription;
            }
            else
            {
                Debug.LogWarning("No wordsDescription text! , quiting");
                Quit("");
                return;
            }

            // Each cell must hold exactly one character, e.g. a 5 x 4 field needs a 20-character
            // letters string.
            if (task.fieldColNum * task.fieldRowNum != task.letters.Length)
            {
                Debug.LogWarning("Chars number != cells number. Multiple chars per cell are not supported yet!");
                Quit("Chars number != cells number");
                return;
            }

            angledSelection = task.view == TaskFindWords.View.FindWordsAngled;

            LetterZoom.CreateGObj(transform);

            // SetAreas runs as the callback once area data is available; all further setup happens
            // there.
            LoadTaskAreas(SetAreas);
        }



        /// <summary>
        /// Builds the grid and the text from the area data; each area's colours and padding
        /// override the defaults only when set.
        /// </summary>
        void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider)
        {
            for (int i = 0; i < areasData.Length; i++)
            {
                if (areasData[i].name == "work")
                {
                    letterItemColor = areasData[i].itemsBgColor != TaskUtils.colorZero ? areasData[i].itemsBgColor : letterItemColor;
                    letterSelectItemColor = areasData[i].selectedItemsBgColor != TaskUtils.colorZero ? areasData[i].selectedItemsBgColor : letterSelectItemColor;
                    letterDoubleSelectItemColor = areasData[i].selectedItemsFontColor != TaskUtils.colorZero ? areasData[i].selectedItemsFontColor : letterDoubleSelectItemColor;
                    letterFontColor = areasData[i].fontColor != TaskUtils.colorZero ? areasData[i].fontColor : letterFontColor;

                    letterFontHintColor = areasData[i].itemsFontEffectColor != TaskUtils.colorZero ? areasData[i].itemsFontEffectColor : ColorUtils.HexToColor("#F15A24FF");
                    

                    // The work area's collider size sets the space the grid is laid out in.
                    Vector3 size = oWorkArea.GetComponent<BoxCollider>().size;

                    findWordsLetterGrid = FindWordsLetterGrid.CreateGrid(
                        oWorkArea.transform, size, new Vector2Int(task.fieldColNum, task.fieldRowNum), task.letters,
                        angledSelection ? FindWordsLetterGrid.SelectionMode.Angled : FindWordsLetterGrid.SelectionMode.Straight,
                        letterFontColor, letterItemColor, letterSelectItemColor, letterDoubleSelectItemColor);

                    // From here on every finished drag on the grid ends up in
                    // OnLetterGridSelection.
                    findWordsLetterGrid.SubscribeOnEndSelection(OnLetterGridSelection);
                }
                else if (areasData[i].name == "work2")
                {
                    Vector3 p = oWorkArea2.transform.localPosition;
                    p.z = -1;
                    oWorkArea2.transform.localPosition = p;

                    bibleLinkColorStr = areasData[i].itemsFontEffectColor != Color.clear ? ColorUtils.ColorToHex(areasData[i].itemsFontEffectColor, true) : string.Empty;

                    // Padding defaults to 8 and takes the area value only when it is nonzero,
                    // clamped to 0..20, so 35 becomes 20 and -4 becomes 0.
                    Vector2 padding = new Vector2(8, 0);
                    if (areasData[i].itemsPadding.x != 0)
                    {
                        padding.x = Mathf.Clamp(areasData[i].itemsPadding.x, 0, 20);
                    }

                    textWithMissingWords = TextWithMissingWords.CreateInstance(oWorkArea2.transform, sWordsDescription, true, padding.x, areasData[i].itemsAlignment, bibleLinkColorStr, areasData[i].fontColor, task.showFirstLetter, task.showWords);
                    words = textWithMissingWords.words;

                    // In angled mode one star is available per word.
                    if (angledSelection)
                    {
                        task.AnswerStarsCount = words.Length;
                    }

                    // When the text's type effect starts, the answer state is checked and the
                    // answer animation is flagged as playing.
                    textWithMissingWords.SubscribOnStartTypeEffect(delegate
                    {
                        SetCorrectnessTimer();

                        CheckAllCorrect();

                        isAnswerAnimationPlaying = true;

                    });

                    // When the type effect ends, the description is scrolled into view unless
                    // every word is found, and any running hint is stopped.
                    textWithMissingWords.SubscribOnEndTypeEffect(delegate
                    {

                        if (!isCorrectAllAnswers)
                        {
                            textWithMissingWords.SetWordDescrPositionInVisibleArea();
                        }

                        StopHintHelper();

                        isAnswerAnimationPlaying = false;
                    });

                    // Runs only here, after both words and the grid exist.
                    InitTask();
                }
            }
        }

        void InitTask()
        {
            // Every slot starts with an empty word, so nothing counts as found until a selection
            // is accepted.
            selectedWords = new GridWord[words.Length];
            for (int i = 0; i < words.Length; i++)
            {
                lstWordToFind.Add(i);
            }

            // Screen y has its origin at the centre, so this is the screen bottom raised by the
            // navigation bar height.
            float iBarHeight = -CyvibexController.ScreenHeight / 2 + CyvibexController.GetNaviBarHeight();

            var colTop = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.PanelGradientStart] * PERCENT_WIDTH_TO_MOVE_IN;
            var colBottom = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.PanelGradientEnd] * PERCENT_WIDTH_TO_MOVE_IN;

            var goLine = gameObject;
            List<Vector3> lines = new List<Vector3>();
            // A vertical gradient strip from two paddings below to four paddings above that level,
            // screen-wide, bottom colour at the lower point.
            lines.Add(new Vector3(0, iBarHeight - 2 * CyvibexController.padding, -100));
            lines.Add(new Vector3(0, iBarHeight + 4 * CyvibexController.padding, -100));

            var colors = new List<Color>();
            colors.Add(colBottom);

            colors.Add(colTop);

            DrawingUtils.DrawLine(goLine, lines, colors, CyvibexController.ScreenWidth, -1).numCapVertices = 0;



            // firstLettersIdxs takes cells[0] of each word; straight-mode words that are not found
            // at their given position have null cells and use cell 0, as angled mode does.
            gridWords = FindWordsInGrid(findWordsLetterGrid, words, task, angledSelection);

            firstLettersIdxs = new int[gridWords.Length];
            for (int i = 0; i < gridWords.Length; i++)
            {
                firstLettersIdxs[i] = gridWords[i].cells != null ? gridWords[i].cells[0] : 0;
            }

            // A result of another type, including a subclass, is ignored and the task starts
            // empty.
            var ret = LessonResult.GetTaskResult(task);
            result = ret != null && ret.GetType() == typeof(TaskFindWordsResult) ? (TaskFindWordsResult)LessonResult.GetTaskResult(task) : null;

            // Saved selections are replayed before SetTask runs.
            if (result != null)
            {
                LoadResult();
            }

            SetTask();
        }

        Coroutine showWordsCoroutine;
        /// <summary>
        /// Stops a hint coroutine that is still running, so two never overlap on the same letters.
        /// </summary>
        public override void StartTaskHintsEffect(float time = 0)
        {
            if (showWordsCoroutine != null)
            {
                StopCoroutine(showWordsCoroutine);
            }
            showWordsCoroutine = StartCoroutine(ShowWordsFirstLetters(time));
        }

        /// <summary>
        /// After a short delay, colours the first letter of each word not yet found with the hint
        /// colour, holds it for showTime seconds, then sets every first letter back to the font
        /// colour.
        /// </summary>
        private IEnumerator ShowWordsFirstLetters(float time)
        {
            float showTime = 5;
            Color showColor = letterFontHintColor;
            Color hideColor = letterFontColor;

            yield return new WaitForSeconds(0.1f);

            if (currStatus != TaskResult.Status.Done)
            {
                for (int i = 0; i < gridWords.Length; i++)
                {
                    // A word counts as found when a mark on its first cell has an id that indexes
                    // a selectedWords slot holding the same word; ids at or past the slot count
                    // are skipped.
                    bool bCorrecSelect = true;

                    var l = findWordsLetterGrid.LetterGrid[firstLettersIdxs[i]].GetComponent<LetterMark>();
                    if (l != null && l.idMarkList.Count>0)
                    {
                        foreach (int k in l.idMarkList)
                        {
                            if (k < selectedWords.Length && gridWords[i].word == selectedWords[k].word)
                            {
                                bCorrecSelect = false;
                            }
                        }
                    }

                    if (bCorrecSelect)
                    {
                        // Cells can be null only in straight mode, for a word not found at its
                        // given position.
                        if (gridWords[i].cells != null)
                        {
                            findWordsLetterGrid.LetterGrid[gridWords[i].cells[0]].GetComponentInChildren<ISunText>().DoColor(showColor);
                        }
                        else
                        {
                            Dbg.LogWarning("!!! ShowWordsFirstLetters ------gridWords[i].cells = null  i = " + i.ToString(), Color.yellow);
                        }
                    }
                }

                yield return new WaitForSeconds(showTime);
            }

            if (showTime>0)
            {
                // Resets all first letters, including ones that were never coloured, so no hint
                // colour is left behind.
                for (int i = 0; i < firstLettersIdxs.Length; i++)
                {
                    findWordsLetterGrid.LetterGrid[firstLettersIdxs[i]].GetComponentInChildren<ISunText>().DoColor(hideColor);
                }
            }
        }

        /// <summary>
        /// When the hand helper is interrupted, the selection it was dragging is dropped from the
        /// grid.
        /// </summary>
        protected override void OnInterruptHelper()
        {
            
            findWordsLetterGrid.ClearLastSelection(findWordsLetterGrid.SelectedWordsNum);
        }

        private void Update()
        {
            // Scrolling is updated every frame, even while the base update reports that the task
            // is not ready.
            if (textWithMissingWords != null)
                textWithMissingWords.UpdateScroll();

            if (!InitBaseTaskUpdate())
            {
                return;
            }
            

            // Grid dragging is driven by the pointer positions that the base update has just
            // refreshed.
            findWordsLetterGrid.UpdateThis(posMouse, posDrag);
        }



        /// <summary>
        /// Accepts a selection that spells a word not yet found, in either reading direction, and
        /// rejects everything else by clearing the grid's last selection.
        /// </summary>
        void OnLetterGridSelection(string selection)
        {
            if (string.IsNullOrEmpty(selection))
            {
                return;
            }

            bool blnCorrectStrFind = false;
            for (int i = 0; i < words.Length; i++)
            {
                if (selection == words[i])
                {
                    blnCorrectStrFind = true;
                    break;
                }
            }

            // A drag made from the last letter to the first arrives reversed, e.g. "TAC" becomes
            // "CAT" and is then matched.
            if (!blnCorrectStrFind)
            {
                selection = TextUtils.InverseString(selection);
            }


            bool exist = false;
            for (int w = 0; w < selectedWords.Length; w++)
            {
                if (selection == selectedWords[w].word)
                {
                    exist = true;
                }
            }

            // Keeps 0 when the word already exists, but that case returns before the index is
            // used.
            int iIndWord = 0;

            bool foundInWords = false;
            if (!exist)
            {
                for (iIndWord = 0; iIndWord < words.Length; iIndWord++)
                {
                    if (selection == words[iIndWord])
                    {
                        foundInWords = true;
                        break;
                    }
                }
            }


            // Selections made while the hand helper is animating as task helper are rejected
            // unless auto-testing runs through the helper.
            if (!foundInWords || exist || (HandHelper.isAnimation && HandHelper.IsTaskHelper && !isAutoTestingByHelper))
            {
                findWordsLetterGrid.ClearLastSelection(findWordsLetterGrid.SelectedWordsNum);
                return;
            }


            // The found word leaves the queue, so the hand helper moves on to the next word.
            RemoveWordFromNeed(selection);
            selectedWords[iIndWord].word = selection;

            // Only accepted selections are kept as words in the grid; SaveResult later reads them
            // from there.
            findWordsLetterGrid.StoreLastSelectionAsWord();

            textWithMissingWords.SetWordDescriptions(iIndWord, isLoadingResult);
        }


        /// <summary>
        /// Removes every index whose word equals sWord, so duplicate entries leave the queue
        /// together.
        /// </summary>
        private void RemoveWordFromNeed(string sWord)
        {
            for (int i = 0; i < words.Length; i++)
            {
                if (words[i] == sWord)
                {
                    lstWordToFind.Remove(i);
                }
            }
        }

        /// <summary>
        /// Plays the hand demonstration for the next unfound word; returns false when there is
        /// nothing left to show, which stops the helper.
        /// </summary>
        protected override bool AnimHelper()
        {
            if (!base.AnimHelper())
            {
                return false;
            }

            int[] nWordInd = FindNextWord();
            if (nWordInd == null)
            {
                HandHelper.AnimHelperStop(false);
                return false;
            }


            // Angled words can bend, so the hand follows every cell of the word; straight words
            // need only the two end cells.
            if (angledSelection)
            {
                List<Vector3> posLetters = new List<Vector3>();
                for (int i = 0; i < nWordInd.Length; i++)
                {
                    posLetters.Add(findWordsLetterGrid.LetterGrid[nWordInd[i]].transform.position);
                }
                
                HandHelper.Instance.AnimHelperPath(posLetters.ToArray(), true, 1f / 10f, null);
            }
            else
            {
                int letterStartInd = nWordInd[0];
                int letterEndInd = nWordInd[nWordInd.Length - 1];
                Vector3 posLetterStart = findWordsLetterGrid.LetterGrid[letterStartInd].transform.position;
                Vector3 posLetterEnd = findWordsLetterGrid.LetterGrid[letterEndInd].transform.position;

                // The hand hides a quarter of its height below the first letter.
                Vector3 posHideHand = posLetterStart;
                posHideHand.y -= HandHelper.size.y / 4;

                HandHelper.Instance.AnimHelper(posLetterStart, posLetterEnd, posHideHand, "move1(1.0);down(0.8);move2(1.0);upreal(0.5);move1(1.0);upfake(0.5);move3(0.2)", true, null);
            }

            return true; // not finished yet
        }

        /// <summary>
        /// Returns the cells of the first word still in the queue, or null when the queue is empty
        /// or that word has no located cells.
        /// </summary>
        private int[] FindNextWord()
        {
            if (lstWordToFind.Count == 0)
            {
                return null;
            }
            int curWordInd = lstWordToFind[0];
            string curWord = words[curWordInd];

            for (int w = 0; w < gridWords.Length; w++)
            {
                if (gridWords[w].word == curWord)
                {
                    return gridWords[w].cells;
                }
            }
            return null;
        }


        /// <summary>
        /// Finds each word's cells. Angled mode searches the grid itself; straight mode starts from
        /// the 1-based position stored in task.words, indexed by the same w as words.
        /// </summary>
        static GridWord[] FindWordsInGrid(FindWordsLetterGrid grid, string[] words, TaskFindWords task, bool angledSelection = false)
        {
            int wordCount = words.Length;
            GridWord[] result = new GridWord[wordCount];

            for (int w = 0; w < wordCount; w++) // process each word
            {
                if (angledSelection)
                {
                    if (grid.Exist(words[w], out int[] coords))
                    {
                        result[w].cells = coords;
                        result[w].word = words[w];
                    }
                    else
                    {
                        // An angled word not found gets a single cell 0 and a null word, so hints
                        // fall back to cell 0 and FindNextWord cannot return it.
                        result[w].cells = new int[1];
                    }

                    continue;

                }


                int wordRow = task.words[w].posRow - 1;
                int wordCol = task.words[w].posCol - 1;
                // E.g. posRow 2 and posCol 3 give row 1 and column 2.
                int[] selection = CheckAllDirection(task, wordRow, wordCol, task.words[w].word);

                if (selection != null)
                {
                    // CheckAllDirection fills only indices 1 and up, so the start cell is added
                    // here; with 5 columns, row 1 and column 2 give cell 7.
                    selection[0] = wordRow * task.fieldColNum + wordCol;
                    if (w < wordCount)
                    {
                        result[w].cells = selection;
                        result[w].word = task.words[w].word;
                    }
                }

            }

            return result;
        }

        /// <summary>
        /// Tries eight straight lines from the start cell in a fixed order: column +1, column -1,
        /// row +1, row -1, then row -1/col +1, row -1/col -1, row +1/col +1, row +1/col -1. It
        /// returns the first line whose letters match. The start letter itself is never compared,
        /// and index 0 of the result is left for the caller.
        /// </summary>
        static int[] CheckAllDirection(TaskFindWords task, int iRowSelStart, int iColSelStart, string wordForFind)
        {
            char[] field_chars = task.letters.ToCharArray();
            int iRow = iRowSelStart;
            int iCol = iColSelStart;
            int index = -1;

            // Shared by all directions; a successful direction rewrites every index from 1 up, so
            // values left by a failed attempt never leak into the result.
            int[] selCells = new int[wordForFind.Length];

            // With 5 columns and start row 1 column 2, "CAT" checks cells 8 and 9 against 'A' and
            // 'T'.
            for (int i = 1; i < wordForFind.Length; i++)
            {
                if (iCol + i >= task.fieldColNum)
                {
                    index = -1;
                    break;
                }
                index = iRow * task.fieldColNum + iCol + i;

                if (wordForFind[i] != field_chars[index])
                {
                    index = -1;
                    break;
                }
                selCells[i] = index;
            }

            // index is -1 after a bounds failure or mismatch; any other value means the previous
            // direction matched completely.
            if (index == -1)
            {
                for (int i = 1; i < wordForFind.Length; i++)
                {
                    if (iCol - i < 0)
                    {
                        index = -1;
                        break;
                    }
                    index = iRow * task.fieldColNum + iCol - i;

                    if (wordForFind[i] != field_chars[index])
                    {
                        index = -1;
                        break;
                    }
                    selCells[i] = index;
                }
            }
            else
            {
                return selCells;
            }

            if (index == -1)
            {
                for (int i = 1; i < wordForFind.Length; i++)
                {
                    if (iRow + i >= task.fieldRowNum)
                    {
                        index = -1;
                        break;
                    }
                    index = (iRow + i) * task.fieldColNum + iCol;

                    if (wordForFind[i] != field_chars[index])
                    {
                        index = -1;
                        break;
                    }
                    selCells[i] = index;
                }
            }
            else
            {
                return selCells;
            }

            if (index == -1)
            {
                for (int i = 1; i < wordForFind.Length; i++)
                {
                    if (iRow - i < 0)
                    {
                        index = -1;
                        break;
                    }
                    index = (iRow - i) * task.fieldColNum + iCol;

                    if (wordForFind[i] != field_chars[index])
                    {
                        index = -1;
                        break;
                    }
                    selCells[i] = index;
                }
            }
            else
            {
                return selCells;
            }

            if (index == -1)
            {
                for (int i = 1; i < wordForFind.Length; i++)
                {
                    if (iRow - i < 0)
                    {
                        index = -1;
                        break;
                    }
                    if (iCol + i >= task.fieldColNum)
                    {
                        index = -1;
                        break;
                    }
                    index = (iRow - i) * task.fieldColNum + iCol + i;

                    if (wordForFind[i] != field_chars[index])
                    {
                        index = -1;
                        break;
                    }
                    selCells[i] = index;
                }
            }
            else
            {
                return selCells;
            }

            if (index == -1)
            {
                for (int i = 1; i < wordForFind.Length; i++)
                {
                    if (iRow - i < 0)
                    {
                        index = -1;
                        break;
                    }
                    if (iCol - i < 0)
                    {
                        index = -1;
                        break;
                    }
                    index = (iRow - i) * task.fieldColNum + iCol - i;

                    if (wordForFind[i] != field_chars[index])
                    {
                        index = -1;
                        break;
                    }
                    selCells[i] = index;
                }
            }
            else
            {
                return selCells;
            }

            if (index == -1)
            {
                for (int i = 1; i < wordForFind.Length; i++)
                {
                    if (iRow + i >= task.fieldRowNum)
                    {
                        index = -1;
                        break;
                    }
                    if (iCol + i >= task.fieldColNum)
                    {
                        index = -1;
                        break;
                    }
                    index = (iRow + i) * task.fieldColNum + iCol + i;

                    if (wordForFind[i] != field_chars[index])
                    {
                        index = -1;
                        break;
                    }
                    selCells[i] = index;
                }
            }
            else
            {
                return selCells;
            }

            if (index == -1)
            {
                for (int i = 1; i < wordForFind.Length; i++)
                {
                    if (iRow + i >= task.fieldRowNum)
                    {
                        index = -1;
                        break;
                    }
                    if (iCol - i < 0)
                    {
                        index = -1;
                        break;
                    }
                    index = (iRow + i) * task.fieldColNum + iCol - i;

                    if (wordForFind[i] != field_chars[index])
                    {
                        index = -1;
                        break;
                    }
                    selCells[i] = index;
                }
            }
            else
            {
                return selCells;
            }

            // A one-letter word never enters a loop, so index stays -1 and the result is null.
            if (index == -1)
            {
                return null;
            }

            return selCells;
        }



        /// <summary>
        /// Counts the found words for SelectedAnswCount and reports to the base class whether all
        /// are found. Called when the type effect starts and once at the end of LoadResult.
        /// </summary>
        private void CheckAllCorrect(bool isLoad = false)
        {
            bool allSelected = true;
            int selections = 0;
            for (int i = 0; i < selectedWords.Length; i++)
            {
                if (string.IsNullOrEmpty(selectedWords[i].word))
                {
                    allSelected = false;
                }
                else
                {
                    selections++;
                }
            }
            SelectedAnswCount = selections;

            NotifyOnNewAnswerGiven(allSelected, isLoad);

            // When loading leaves words unfound, the description is scrolled so it can be seen.
            if (allSelected && currStatus < TaskResult.Status.FullyViewed)
            {
                Debug.Log("CheckAllCorrect(): everything is correct, task is done.");
            }
            else if (isLoad)
            {
                textWithMissingWords.SetWordDescrPositionInVisibleArea();
            }

            isLoadingResult = false;
        }

        // from Task
        public override void OnClickCheckMarkBtn()
        {
            // No extra points on a replay; otherwise a positive value from the task is kept, and
            // zero or less becomes the default reward.
            task.additionalPoints = task.lesson.TaskReplaysGetCount(task.taskId) > 0 ? 0 : task.additionalPoints > 0 ? task.additionalPoints : CyvibexController.diamondsRewardForFindWords;
        }

        public override void SaveResult()
        {
            // Nothing is written in preview mode or before the task has loaded.
            if (PreviewMode || !_loaded)
            {
                return;
            }


            if (task == null)
            {
                Debug.LogWarning("no current task init, can't save result!");
                return;
            }

            var taskResult = (TaskFindWordsResult)LessonResult.GetTaskResult(task);

            if (taskResult == null)
            {
                taskResult = new TaskFindWordsResult(task.taskId);
            }

            if (words == null)
            {
                return;
            }

            string sSaveMissedWords = string.Empty;

            // Angled format: each word is written as its start cell, every turning cell and its
            // end cell joined by '-'. Words are separated by ';'.
            if (angledSelection)
            {
                foreach (FindWordsLetterGrid.fwWord selWord in findWordsLetterGrid.SelectedWords)
                {
                    if (selWord.cellIdxs.Length == 0)
                        continue;

                    Vector2Int prevCoords = findWordsLetterGrid.LetterGrid[selWord.cellIdxs[0]].GetComponent<ItemAnim>().itemCoord;

                    // True when the first two cells share y, meaning the path starts along x.
                    bool isPrevCoordX = prevCoords.y == findWordsLetterGrid.LetterGrid[selWord.cellIdxs[1]].GetComponent<ItemAnim>().itemCoord.y;

                    sSaveMissedWords += selWord.cellIdxs[0].ToString();
                    for (int i = 1; i < selWord.cellIdxs.Length; i++)
                    {
                        bool addItem = false;
                        Vector2Int coords = findWordsLetterGrid.LetterGrid[selWord.cellIdxs[i]].GetComponent<ItemAnim>().itemCoord;
                        // Only steps where exactly one coordinate changes are checked for a change
                        // of axis.
                        if ((coords.x == prevCoords.x) ^ (coords.y == prevCoords.y))
                        {
                            // A step along the axis the path was not moving on makes the previous
                            // cell a turning point, e.g. a path 0,1,2,7,12 that runs along a row
                            // and then down a column is saved as "0-2-12".
                            if ((coords.y != prevCoords.y) && isPrevCoordX || (coords.x != prevCoords.x) && !isPrevCoordX)
                            {
                                addItem = true;
                                // prevCoords still holds the previous cell here, so this records
                                // the axis of the new leg.
                                isPrevCoordX = prevCoords.y == findWordsLetterGrid.LetterGrid[selWord.cellIdxs[i]].GetComponent<ItemAnim>().itemCoord.y;
                            }
                        }

                        if (addItem)
                            sSaveMissedWords += "-" + selWord.cellIdxs[i - 1].ToString();

                            prevCoords = coords;
                    }
                    sSaveMissedWords += "-" + selWord.cellIdxs[selWord.cellIdxs.Length - 1].ToString();
                    sSaveMissedWords += ";";
                }
            }
            else
            {
                // Straight format: "first,last" per word, since the cells in between follow from
                // the line.
                foreach (var word in findWordsLetterGrid.SelectedWords)
                {
                    int[] cells = word.cellIdxs; // indexes
                    if (cells == null || cells.Length == 0)
                    {
                        continue;
                    }

                    sSaveMissedWords += cells[0] + "," + cells[cells.Length - 1] + ";";
                }
            }

            if (sSaveMissedWords.Length > 0)
            {
                // Drops the trailing ';' after the last word.
                sSaveMissedWords = sSaveMissedWords.Substring(0, sSaveMissedWords.Length - 1);
            }

            // Any saved word contains '-' or ',', so the task is at least FullyViewed once one
            // word is saved.
            if (sSaveMissedWords.IndexOf('-') > -1 || sSaveMissedWords.IndexOf(',') > -1)
            {
                if (currStatus < TaskResult.Status.FullyViewed)
                {
                    currStatus = TaskResult.Status.FullyViewed;
                }
            }

            taskResult.selections = sSaveMissedWords;
            SaveCurrentResult(taskResult);
        }

        /// <summary>
        /// Rebuilds grid selections from the saved string and passes each through
        /// OnLetterGridSelection, so restored words follow the same acceptance rules as live ones.
        /// </summary>
        void LoadResult()
        {
            if (result == null || string.IsNullOrEmpty(result.selections))
            {
                return;
            }

            isLoadingResult = true;

            string[] selections = result.selections.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);

            // Row stride used to step between saved cells.
            int fieldWidth = findWordsLetterGrid.Geometry.x;
            foreach (var s in selections)
            {
                string stringFromInd = s;
                if (angledSelection)
                {
                    var lres = new List<int>();
                    var inds = stringFromInd.Split(new char[] { '-' }, System.StringSplitOptions.RemoveEmptyEntries);
                    foreach (var ind in inds)
                    {
                        if (int.TryParse(ind, out var ires))
                        {
                            lres.Add(ires);
                        }
                    }

                    if (lres.Count>0)
                    {
                        var ra = new List<int>();
                        // Expands each leg between saved points one cell at a time: by ±fieldWidth
                        // when the gap is at least a row, else by ±1. With width 5, "0-2-12" gives
                        // 0,1 then 2,7 then 12, i.e. 0,1,2,7,12.
                        for (int i = 0; i < lres.Count - 1; i++)
                        {
                            int previous = lres[i];
                            int dif = lres[i+1] - lres[i];

                            do
                            {
                                ra.Add(previous);
                                if (Mathf.Abs(dif) >= fieldWidth) previous += (int)(dif / Mathf.Abs(dif)) * fieldWidth;
                                else previous += (int)(dif / Mathf.Abs(dif));
                            }
                            while(previous != lres[i + 1]);
                        }
                        ra.Add(lres[lres.Count-1]);
                        findWordsLetterGrid.SetSelection(ra.ToArray());
                    }
                }
                else
                {
                    int iSepar = stringFromInd.IndexOf(',');
                    // Entries with nothing before the comma are skipped.
                    if (iSepar > 0)
                    {
                        int.TryParse(stringFromInd.Substring(0, iSepar), out int firstLetterInd);
                        int.TryParse(stringFromInd.Substring(iSepar + 1), out int lastLetterInd);

                        if (firstLetterInd < findWordsLetterGrid.LetterGrid.Length && lastLetterInd < findWordsLetterGrid.LetterGrid.Length)
                        {
                            ItemAnim itemMarkStart = findWordsLetterGrid.LetterGrid[firstLetterInd].GetComponent<ItemAnim>();
                            ItemAnim itemMarkEnd = findWordsLetterGrid.LetterGrid[lastLetterInd].GetComponent<ItemAnim>();

                            // The start cell is selected first so that MakeSelection can extend
                            // the line to the end cell.
                            findWordsLetterGrid.SetSelection("" + itemMarkStart.itemId);
                            findWordsLetterGrid.MakeSelection(itemMarkStart, itemMarkEnd, findWordsLetterGrid.SelectedWordsNum);

                        }
                    }
                }

                // A restored selection that is no longer a valid, unfound word is cleared like a
                // live one.
                OnLetterGridSelection(findWordsLetterGrid.LastSelection);
            }

            LetterZoom.Deactivate();
            // Passing true flags the load, so unfound words cause the description to be scrolled
            // into view.
            CheckAllCorrect(true);
        }
    }
}
