/*
 * Splits the key verse into words, lays the words out as shuffled tiles and builds the verse word
 * by word as the child picks them. Start creates the phrase text and the tiles, replays any saved
 * text through Press with isLoad set, then calls SetTask. Press checks the picked tile's word
 * against words[next], and next counts the words placed so far. A used tile's slot in tileWords is
 * set to null, so restoring and the hint skip it when a word repeats. SaveResult stores the placed
 * words joined by spaces, which Start splits back on ' '.
 */
using System;
using UnityEngine;
using DG.Tweening;
using Cyvibex.Handlers;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;

namespace Cyvibex.TaskScripts
{
    /// <summary>
    /// Memorize-the-key-verse task, phrase ("gems") view: the verse's words lie shuffled as gems and
    /// the child picks them in the verse's order. A right word joins the phrase at the top and its gem
    /// goes; a wrong one flashes red. Done when the whole verse is built; the built phrase is saved as
    /// the result text.
    /// </summary>
    public class TaskMemorizeKeyVersePhraseScript : TaskScript
    {
        protected TaskMemorizeKeyVerse task;
        protected string[] words;
        protected int next;
        protected string[] tileWords;
        protected SunSprite[] tiles;
        private ISunText phraseText;

        void Start()
        {
            task = (TaskMemorizeKeyVerse)InitCurrentTask();
            // Without a verse, or later without any words, no text or tiles are built and SetTask
            // is never called.
            if (task == null || string.IsNullOrEmpty(task.verse)) return;

            // Words are the runs between spaces and punctuation; brackets play no part here.
            var seps = new System.Collections.Generic.List<char>(TextUtils.punctuationMarks);
            seps.AddRange(TextUtils.spaceChars);
            seps.Add('[');
            seps.Add(']');
            // Brackets act as separators, so "[God] is love." gives "God", "is", "love";
            // RemoveEmptyEntries drops the empty runs between adjacent separators.
            words = task.verse.Split(seps.ToArray(), StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;

            phraseText = UTextCreate.CreateUiTextGO(gameObject, "Phrase");
            phraseText.Init(new Vector2(ScreenWidth * 0.9f, ScreenHeight * 0.3f), 10f, ScreenHeight * 0.06f, ColorUtils.cyvibexColors[CyvibexColors.Black], string.Empty);
            phraseText.transf.localPosition = new Vector3(0, ScreenHeight * 0.25f, -1f);

            CreateTiles();

            TaskMemorizeKeyVerseResult saved = LessonResult.GetTaskResult(task) as TaskMemorizeKeyVerseResult;
            if (saved != null && !string.IsNullOrEmpty(saved.text))
            {
                foreach (string w in saved.text.Split(' '))
                {
                    // FindIndex returns the first tile still holding the word, because placed
                    // tiles were nulled; this lets a repeated word land on its second tile.
                    int idx = Array.FindIndex(tileWords, t => t == w);
                    // A saved word that does not match the next verse word changes nothing, since
                    // Press gives no wrong-word flash while loading.
                    if (idx >= 0) Press(idx, true);
                }
            }
            SetTask();
        }

        /// <summary>One gem per word, shuffled, in rows of up to four.</summary>
        protected virtual void CreateTiles()
        {
            tileWords = TaskUtils.RandomString(words);
            // For 6 words: cols = 4 and rows = (6 + 3) / 4 = 2, which is a ceiling division.
            int cols = Mathf.Min(tileWords.Length, 4), rows = (tileWords.Length + cols - 1) / cols;
            Vector2 size = new Vector2(ScreenWidth * 0.9f / cols, Mathf.Min(ScreenHeight * 0.45f / rows, ScreenHeight * 0.12f));
            tiles = new SunSprite[tileWords.Length];
            for (int i = 0; i < tiles.Length; i++)
            {
                // Columns are centred on x = 0 and rows grow downward. For example, with 4
                // columns, i = 5 sits at x = (1 - 1.5) * size.x and y = -1.5 * size.y.
                Vector3 pos = new Vector3((i % cols - (cols - 1) * 0.5f) * size.x, -(i / cols + 0.5f) * size.y, -1f);
                tiles[i] = CreateTile(i, pos, size * 0.92f, tileWords[i]);
            }
        }

        protected SunSprite CreateTile(int idx, Vector3 pos, Vector2 size, string word)
        {
            SunSprite tile = TaskUtils.CreatePanel(transform, pos, size, 1f, CyvibexColors.BlueLight, 0, CyvibexColors.BlueLight);
            tile.name = "Word_" + idx;
            ISunText label = UTextCreate.CreateUiTextGO(tile.gameObject, "Text");
            label.Init(size * 0.9f, 10f, size.y * 0.5f, ColorUtils.cyvibexColors[CyvibexColors.Black], word);
            label.transf.localPosition = new Vector3(0, 0, -0.1f);
            ButtonS btn = tile.gameObject.AddComponent<ButtonS>();
            btn.Id = idx;
            btn.SubscribeOnButtonClick(OnTileClick);
            return tile;
        }

        private void OnTileClick(int idx)
        {
            if (!_loaded || IsPaused || CurrStatus == TaskResult.Status.Done) return;
            Press(idx, false);
        }

        /// <summary>Right when the gem's word is the verse's next word.</summary>
        private void Press(int idx, bool isLoad)
        {
            // Once the verse is complete, this keeps words[next] in range.
            if (next >= words.Length) return;
            bool right = tileWords[idx] == words[next];
            if (right)
            {
                next++;
                // The phrase is the first next words of the verse, joined by single spaces.
                phraseText.text = string.Join(" ", words, 0, next);
                OnRightWord(idx);
            }
            else if (!isLoad)
            {
                SunSprite tile = tiles[idx];
                // The original colour is captured before the tile turns red, so the tween can fade
                // back to it.
                Color color = tile.Color;
                tile.Color = ColorUtils.cyvibexColors[CyvibexColors.Red];
                DOTween.To(() => tile.Color, c => tile.Color = c, color, 0.6f);
            }
            // The answer count is the number of words placed, and the task is finished only when
            // all of them are placed.
            SelectedAnswCount = next;
            NotifyOnNewAnswerGiven(next == words.Length, isLoad);
        }

        protected virtual void OnRightWord(int idx)
        {
            tiles[idx].gameObject.SetActive(false);
            // Nulling the slot keeps FindIndex in Start and AnimHelper from choosing a tile that
            // is already used.
            tileWords[idx] = null;
        }

        /// <summary>The hand taps the gem of the next word.</summary>
        protected override bool AnimHelper()
        {
            if (!base.AnimHelper()) return false;
            // The index is -1 when the verse is complete or no remaining tile holds the next word;
            // either case stops the hand.
            int idx = next < words.Length ? Array.FindIndex(tileWords, t => t == words[next]) : -1;
            if (idx < 0)
            {
                HandHelper.AnimHelperStop();
                return false;
            }
            Vector3 pos = tiles[idx].transform.position;
            HandHelper.Instance.AnimHelper(pos, Vector3.zero, pos, "move1(1.0);down(0.5);upreal(0.5);move3(0.5);upfake(0.1);");
            return true;
        }

        public override void SaveResult()
        {
            if (PreviewMode || !_loaded) return;
            if (task == null || words == null)
            {
                Debug.LogWarning("no current task init, can't save result!");
                return;
            }
            var taskResult = new TaskMemorizeKeyVerseResult(task.taskId);
            // This uses the same prefix as the phrase text, so a partial answer is restored up to
            // the same word.
            taskResult.text = string.Join(" ", words, 0, next);
            SaveCurrentResult(taskResult);
        }
    }
}
