using System.Collections.Generic;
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
    /// Memorize-the-key-verse task, default view: the verse stands at the top with every letter
    /// outside square brackets hidden as "_" (bracketed text is shown as is). The child types the
    /// hidden letters in order on letter keys: the verse's letters and the remaining letters, plus
    /// one random keyboard letter when the task asks for it. A right key opens the next letter, a
    /// wrong one flashes red. Done when all hidden letters are open; the typed letters are saved as
    /// the result text.
    /// </summary>
    public class TaskMemorizeKeyVerseScript : TaskScript
    {
        protected TaskMemorizeKeyVerse task;
        protected string keys;
        protected SunSprite[] keyTiles;
        private List<int> hidden = new List<int>();   // verse indices of the letters to type
        private int typed;
        private ISunText verseText;

        void Start()
        {
            task = (TaskMemorizeKeyVerse)InitCurrentTask();
            if (task == null || string.IsNullOrEmpty(task.verse)) return;

            bool inBrackets = false;
            string need = string.Empty;
            for (int i = 0; i < task.verse.Length; i++)
            {
                char ch = task.verse[i];
                if (ch == '[' || ch == ']') inBrackets = ch == '[';
                else if (!inBrackets && char.IsLetterOrDigit(ch))
                {
                    hidden.Add(i);
                    need += char.ToUpperInvariant(ch);
                }
            }

            verseText = UTextCreate.CreateUiTextGO(gameObject, "Verse");
            verseText.Init(new Vector2(ScreenWidth * 0.9f, ScreenHeight * 0.35f), 10f, ScreenHeight * 0.06f, ColorUtils.cyvibexColors[CyvibexColors.Black], string.Empty);
            verseText.transf.localPosition = new Vector3(0, ScreenHeight * 0.22f, -1f);
            ShowVerse();

            string extra = string.Empty;
            foreach (char ch in (task.remainingLetters ?? string.Empty).ToUpperInvariant())
                if (char.IsLetterOrDigit(ch)) extra += ch;
            if (task.addRandomLetter)
            {
                string abc = TextUtils.GetKeboardLetters();
                var others = new List<char>();
                foreach (char ch in abc)
                    if (char.IsLetter(ch) && need.IndexOf(ch) < 0) others.Add(ch);
                if (others.Count > 0) extra += others[Random.Range(0, others.Count)];
            }
            keys = KeyLetters(need, extra);
            CreateKeys();

            TaskMemorizeKeyVerseResult saved = LessonResult.GetTaskResult(task) as TaskMemorizeKeyVerseResult;
            if (saved != null && !string.IsNullOrEmpty(saved.text))
            {
                foreach (char ch in saved.text)
                {
                    int idx = KeyIndex(char.ToUpperInvariant(ch));
                    if (idx >= 0) Press(idx, true);
                }
            }
            SetTask();
        }

        /// <summary>One key per letter, shuffled.</summary>
        protected virtual string KeyLetters(string need, string extra)
        {
            return TextUtils.Shuffle(TextUtils.GetNotDuplicateLetters(need + extra));
        }

        /// <summary>Whether the keys show their letters (the sea battle hides them until shot).</summary>
        protected virtual bool KeysShown
        {
            get { return true; }
        }

        /// <summary>The keys in rows of up to eight in the lower part of the screen.</summary>
        private void CreateKeys()
        {
            int cols = Mathf.Min(keys.Length, 8), rows = (keys.Length + cols - 1) / Mathf.Max(cols, 1);
            float side = Mathf.Min(ScreenWidth * 0.9f / Mathf.Max(cols, 1), ScreenHeight * 0.4f / Mathf.Max(rows, 1));
            keyTiles = new SunSprite[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                Vector3 pos = new Vector3((i % cols - (cols - 1) * 0.5f) * side, -ScreenHeight * 0.05f - (i / cols + 0.5f) * side, -1f);
                SunSprite tile = TaskUtils.CreatePanel(transform, pos, Vector2.one * side * 0.9f, 1f, CyvibexColors.White, 0, CyvibexColors.White);
                tile.name = "Key_" + i;
                ISunText label = UTextCreate.CreateUiTextGO(tile.gameObject, "Letter");
                label.Init(Vector2.one * side * 0.8f, side * 0.5f, ColorUtils.cyvibexColors[CyvibexColors.Black], keys[i].ToString());
                label.transf.localPosition = new Vector3(0, 0, -0.1f);
                label.Visible = KeysShown;
                ButtonS btn = tile.gameObject.AddComponent<ButtonS>();
                btn.Id = i;
                btn.SubscribeOnButtonClick(OnKeyClick);
                keyTiles[i] = tile;
            }
        }

        /// <summary>The key a saved letter was typed on, and the key the hint points at.</summary>
        protected virtual int KeyIndex(char letter)
        {
            return keys.IndexOf(letter);
        }

        private void OnKeyClick(int idx)
        {
            if (!_loaded || IsPaused || CurrStatus == TaskResult.Status.Done) return;
            Press(idx, false);
        }

        protected virtual void Press(int idx, bool isLoad)
        {
            bool right = Answer(keys[idx], isLoad);
            if (!isLoad) Flash(keyTiles[idx], right);
        }

        protected void Flash(SunSprite tile, bool right)
        {
            tile.Color = ColorUtils.cyvibexColors[right ? CyvibexColors.Green : CyvibexColors.Red];
            DOTween.To(() => tile.Color, c => tile.Color = c, ColorUtils.cyvibexColors[CyvibexColors.White], 0.6f);
        }

        /// <summary>Right when the letter is the next hidden one (case aside); a right letter opens it.</summary>
        protected bool Answer(char letter, bool isLoad)
        {
            if (typed >= hidden.Count) return false;
            bool right = char.ToUpperInvariant(letter) == char.ToUpperInvariant(task.verse[hidden[typed]]);
            if (right)
            {
                typed++;
                ShowVerse();
            }
            SelectedAnswCount = typed;
            NotifyOnNewAnswerGiven(typed == hidden.Count, isLoad);
            return right;
        }

        private void ShowVerse()
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < task.verse.Length; i++)
            {
                char ch = task.verse[i];
                if (ch == '[' || ch == ']') continue;
                int h = hidden.IndexOf(i);
                sb.Append(h >= typed ? '_' : ch);
            }
            verseText.text = sb.ToString();
        }

        /// <summary>The hand taps the key of the next hidden letter.</summary>
        protected override bool AnimHelper()
        {
            if (!base.AnimHelper()) return false;
            int idx = typed < hidden.Count ? KeyIndex(char.ToUpperInvariant(task.verse[hidden[typed]])) : -1;
            if (idx < 0)
            {
                HandHelper.AnimHelperStop();
                return false;
            }
            Vector3 pos = keyTiles[idx].transform.position;
            HandHelper.Instance.AnimHelper(pos, Vector3.zero, pos, "move1(1.0);down(0.5);upreal(0.5);move3(0.5);upfake(0.1);");
            return true;
        }

        public override void SaveResult()
        {
            if (PreviewMode || !_loaded) return;
            if (task == null)
            {
                Debug.LogWarning("no current task init, can't save result!");
                return;
            }
            var taskResult = new TaskMemorizeKeyVerseResult(task.taskId);
            for (int i = 0; i < typed; i++)
                taskResult.text += task.verse[hidden[i]];
            SaveCurrentResult(taskResult);
        }
    }
}
