using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Cyvibex.Handlers;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.TaskParts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;

namespace Cyvibex.TaskScripts.RevealText
{
    /// <summary>
    /// Find-words task, reveal_text view: a grid of hidden boxes over the letters field. Boxes over a
    /// letter carry the animated dot (mustBeOn); a tap switches a box on (its letter shows) or back
    /// off. A word is revealed when all its boxes are on; done when every word is revealed and no
    /// empty box is left on. The boxes that are on are saved as the selections string, e.g. "0,1,7".
    /// </summary>
    public class TaskRevealTextScript : TaskScript
    {
        private TaskFindWords task;
        private HiddenBoxController[] boxes;
        private ISunText[] letters;
        private List<int[]> wordCells = new List<int[]>();

        void Start()
        {
            task = (TaskFindWords)InitCurrentTask();
            if (task == null || task.matrix == null || task.words == null) return;

            int rows = task.fieldRowNum, cols = task.fieldColNum;
            float cell = Mathf.Min(ScreenWidth * 0.9f / cols, ScreenHeight * 0.6f / rows);
            boxes = new HiddenBoxController[rows * cols];
            letters = new ISunText[rows * cols];
            for (int i = 0; i < boxes.Length; i++)
            {
                int row = i / cols, col = i % cols;
                Vector3 pos = new Vector3((col - (cols - 1) * 0.5f) * cell, ((rows - 1) * 0.5f - row) * cell + ScreenHeight * 0.05f, -1f);
                SunSprite panel = TaskUtils.CreatePanel(transform, pos, Vector2.one * cell * HiddenBoxController.DefaultScale, 0.5f, CyvibexColors.Blue, 0, CyvibexColors.Blue);
                panel.name = "Box_" + i;
                HiddenBoxController box = panel.gameObject.AddComponent<HiddenBoxController>();
                box.Animation = task.animation;
                box.IndexX = col;
                boxes[i] = box;

                letters[i] = UTextCreate.CreateUiTextGO(panel.gameObject, "Letter");
                letters[i].Init(Vector2.one * cell * 0.7f, cell * 0.5f, ColorUtils.cyvibexColors[CyvibexColors.Black], task.letters[i].ToString());
                letters[i].transf.localPosition = new Vector3(0, 0, -2f);
                letters[i].Visible = false;

                ButtonS btn = panel.gameObject.AddComponent<ButtonS>();
                btn.Id = i;
                btn.SubscribeOnButtonClick(OnBoxClick);
            }

            foreach (FwWord w in task.words)
                wordCells.Add(CellsOf(w, rows, cols));

            if (task.showWords)
            {
                ISunText wordsText = UTextCreate.CreateUiTextGO(gameObject, "Words");
                wordsText.Init(new Vector2(ScreenWidth * 0.9f, ScreenHeight * 0.1f), 10f, ScreenHeight * 0.04f, ColorUtils.cyvibexColors[CyvibexColors.Black],
                    string.Join("  ", Array.ConvertAll(task.words, w => w.word)));
                wordsText.transf.localPosition = new Vector3(0, -ScreenHeight * 0.33f, -1f);
            }

            StartCoroutine(RestoreIe());
        }

        /// <summary>
        /// Waits one frame so the boxes have started (their sprite and dot exist), then marks the
        /// letter boxes, leaves the dots clear of taps and turns on the saved boxes, or the first box of each word when showFirstLetter is set.
        /// </summary>
        private IEnumerator RestoreIe()
        {
            yield return null;
            for (int i = 0; i < boxes.Length; i++)
            {
                boxes[i].MustBeOn = task.matrix[i];
                // The dot is a panel one unit in front of its box: shown only, as TextPanel keeps
                // its panel's collider off, so a tap on the dot reaches the box.
                boxes[i].transform.Find("mark").GetComponent<Collider>().enabled = false;
            }
            TaskFindWordsResult saved = LessonResult.GetTaskResult(task) as TaskFindWordsResult;
            if (saved != null && !string.IsNullOrEmpty(saved.selections))
            {
                foreach (string s in saved.selections.Split(','))
                {
                    if (int.TryParse(s, out int idx) && idx >= 0 && idx < boxes.Length) SetBox(idx, true);
                }
                CheckAllCorrect(true);
            }
            else if (task.showFirstLetter)
            {
                foreach (int[] cells in wordCells)
                    if (cells.Length > 0) SetBox(cells[0], true);
            }
            SetTask();
        }

        /// <summary>The cells of a word from its start cell, one step per letter; N is up a row, E right a column.</summary>
        private static int[] CellsOf(FwWord w, int rows, int cols)
        {
            int dr = 0, dc = 0;
            string dir = w.direction.ToString();
            if (dir.Contains("N")) dr = -1;
            if (dir.Contains("S")) dr = 1;
            if (dir.Contains("W")) dc = -1;
            if (dir.Contains("E")) dc = 1;
            var cells = new List<int>();
            for (int k = 0; k < w.word.Length; k++)
            {
                int r = w.posRow + dr * k, c = w.posCol + dc * k;
                if (r < 0 || r >= rows || c < 0 || c >= cols) break;
                cells.Add(r * cols + c);
            }
            return cells.ToArray();
        }

        private void SetBox(int idx, bool on)
        {
            boxes[idx].On = on;
            letters[idx].Visible = on && task.matrix[idx];
        }

        private void OnBoxClick(int idx)
        {
            if (!_loaded || IsPaused || CurrStatus == TaskResult.Status.Done) return;
            SetBox(idx, !boxes[idx].On);
            CheckAllCorrect(false);
        }

        private void CheckAllCorrect(bool isLoad)
        {
            int revealed = wordCells.FindAll(cells => Array.TrueForAll(cells, c => boxes[c].On)).Count;
            bool wrongOn = Array.Exists(boxes, b => b.On && !b.MustBeOn);
            SelectedAnswCount = revealed;
            NotifyOnNewAnswerGiven(revealed == wordCells.Count && !wrongOn, isLoad);
        }

        /// <summary>The hand taps the first letter box still off, or the first empty box left on.</summary>
        protected override bool AnimHelper()
        {
            if (!base.AnimHelper()) return false;
            int idx = Array.FindIndex(boxes, b => b.On != b.MustBeOn);
            if (idx < 0)
            {
                HandHelper.AnimHelperStop();
                return false;
            }
            Vector3 pos = boxes[idx].transform.position;
            HandHelper.Instance.AnimHelper(pos, Vector3.zero, pos, "move1(1.0);down(0.5);upreal(0.5);move3(0.5);upfake(0.1);");
            return true;
        }

        public override void SaveResult()
        {
            if (PreviewMode || !_loaded) return;
            if (task == null || boxes == null)
            {
                Debug.LogWarning("no current task init, can't save result!");
                return;
            }
            var taskResult = new TaskFindWordsResult(task.taskId);
            var on = new List<string>();
            for (int i = 0; i < boxes.Length; i++)
                if (boxes[i].On) on.Add(i.ToString());
            taskResult.selections = string.Join(",", on);
            SaveCurrentResult(taskResult);
        }
    }
}
