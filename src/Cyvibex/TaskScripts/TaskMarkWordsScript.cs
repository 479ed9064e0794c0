using System.Collections.Generic;
using UnityEngine;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.Results;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;

namespace Cyvibex.TaskScripts {
    /// <summary>
    /// Mark-words exercise: the verse is shown word by word, and the child taps the words the task
    /// marks with brackets ("[...]" or "{...}") to mark them. Each bracketed run is one answer
    /// star; the task is done when every run is fully marked and no other word is.
    /// </summary>
    public class TaskMarkWordsScript : TaskScript {
        protected TaskMarkWords task;
        protected ItemAnim[] words;
        /// <summary>Index of the bracketed run each word belongs to, -1 for a word outside brackets.</summary>
        protected int[] wordRun;
        /// <summary>True for a run opened with '{', false for '['.</summary>
        protected List<bool> runCurly = new List<bool>();
        TaskMarkWordsResult result;

        void Start() {
            task = (TaskMarkWords)InitCurrentTask();
            if (task == null)
                return;
            if (string.IsNullOrEmpty(task.verse)) {
                Debug.LogWarning("TaskMarkWords: no text, quitting.");
                Quit("");
                return;
            }
            result = (TaskMarkWordsResult)LessonResult.GetTaskResult(task);
            LoadTaskAreas(SetAreas);
        }

        void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider) {
            Vector2 areaSize = (Vector2)oWorkArea.GetComponent<BoxCollider>().size;
            BuildWords(new Vector2(areaSize.x, areaSize.y - BottomSpace), BottomSpace / 2);
            OnWordsBuilt(areaSize);
            LoadResult();
            SetTask();
        }

        /// <summary>Height kept free at the bottom of the work area.</summary>
        protected virtual float BottomSpace { get { return 0f; } }

        protected virtual void OnWordsBuilt(Vector2 areaSize) {}

        /// <summary>
        /// Splits the verse at spaces and line breaks into word plates laid out in lines across the
        /// area; a word overlapping a bracketed run (as the model finds them) belongs to that run,
        /// and the brackets themselves are not shown.
        /// </summary>
        void BuildWords(Vector2 areaSize, float shiftY) {
            string verse = task.verse;
            var runs = new List<Vector2Int>();
            task.CreateMarkWordsObj(verse, false, verse.Length, (word, at, segment, max) => {
                runs.Add(new Vector2Int(at, at + word.Length));
                runCurly.Add(word[0] == '{');
            });

            var content = new GameObject("words");
            content.transform.SetParent(oWorkArea.transform, false);
            content.transform.localPosition = new Vector3(0, shiftY, -1);

            float lineH = ScreenHeight / 14f;
            float fontSize = lineH * 0.6f;
            var items = new List<ItemAnim>();
            var itemRuns = new List<int>();
            float x = -areaSize.x / 2 + padding, y = 0;
            int start = 0;
            for (int i = 0; i <= verse.Length; i++) {
                bool isEnd = i == verse.Length;
                if (!isEnd && verse[i] != ' ' && verse[i] != '\n')
                    continue;
                string text = verse.Substring(start, i - start).Replace("[", "").Replace("]", "").Replace("{", "").Replace("}", "");
                if (text.Length > 0) {
                    int run = runs.FindIndex(r => start < r.y && i > r.x);
                    ISunText label = UTextCreate.CreateUiTextGO(content, "text", true);
                    label.Init(new Vector2(areaSize.x, lineH), fontSize, ColorUtils.cyvibexColors[CyvibexColors.TextDefault], text);
                    float w = label.preferredWidth + padding;
                    if (x + w > areaSize.x / 2 - padding && x > -areaSize.x / 2 + padding) {
                        x = -areaSize.x / 2 + padding;
                        y -= lineH;
                    }
                    SunSprite plate = TaskUtils.CreatePanel(content.transform, new Vector3(x + w / 2, y, 0), new Vector2(w, lineH * 0.9f), 0.5f, CyvibexColors.White, 0, CyvibexColors.White);
                    plate.name = "word_" + items.Count;
                    plate.Color = Color.clear;
                    plate.gameObject.tag = "item";
                    label.TextContainerSize = new Vector2(w, lineH);
                    label.transf.SetParent(plate.transform, false);
                    label.transf.localPosition = new Vector3(0, 0, -0.1f);
                    ItemAnim item = plate.gameObject.AddComponent<ItemAnim>();
                    item.itemId = items.Count;
                    item.text = text;
                    items.Add(item);
                    itemRuns.Add(run);
                    x += w;
                }
                if (!isEnd && verse[i] == '\n') {
                    x = -areaSize.x / 2 + padding;
                    y -= lineH;
                }
                start = i + 1;
            }
            words = items.ToArray();
            wordRun = itemRuns.ToArray();

            // The lines are centred in the area, and shrunk when they are taller than it.
            float height = -y + lineH;
            float scale = height > areaSize.y ? areaSize.y / height : 1f;
            content.transform.localScale = new Vector3(scale, scale, 1);
            for (int i = 0; i < words.Length; i++)
                words[i].transform.localPosition += new Vector3(0, (height - lineH) / 2, 0);
        }

        void Update() {
            if (!InitBaseTaskUpdate())
                return;
            RaycastHit hit;
            if (InputS.GetMouseButtonDown(0) && Physics.Raycast(mainCamera.ScreenPointToRay(posMouse), out hit, RayDistance) && hit.collider.tag == "item") {
                ItemAnim item = hit.collider.GetComponent<ItemAnim>();
                if (item != null)
                    OnTap(item);
            }
        }

        protected virtual void OnTap(ItemAnim item) {
            TapWord(item.itemId);
        }

        /// <summary>Marks the word, or unmarks it when it is marked, and judges the task again.</summary>
        public virtual void TapWord(int idx) {
            SetWordMark(idx, !words[idx].isSelected);
            soundControl.PlayNewAudioOnce(soundControl.buttonClickDown);
            CheckAllCorrect();
        }

        protected void SetWordMark(int idx, bool isSelected, Color color = default(Color)) {
            words[idx].isSelected = isSelected;
            if (isSelected && color == default(Color))
                color = ColorUtils.cyvibexColors[CyvibexColors.Yellow];
            words[idx].GetComponent<SunSprite>().Color = isSelected ? color : Color.clear;
        }

        /// <summary>Whether the word is as the task wants it: marked inside a run, unmarked outside.</summary>
        protected virtual bool IsWordRight(int idx) {
            return words[idx].isSelected == (wordRun[idx] >= 0);
        }

        /// <summary>
        /// Counts the runs whose words are all rightly marked; the task is done when that is every
        /// run and no word outside the runs is marked.
        /// </summary>
        public bool CheckAllCorrect(bool isLoad = false) {
            var runRight = new bool[runCurly.Count];
            for (int r = 0; r < runRight.Length; r++)
                runRight[r] = true;
            bool isWrong = false;
            for (int i = 0; i < words.Length; i++) {
                if (wordRun[i] >= 0)
                    runRight[wordRun[i]] &= IsWordRight(i);
                else if (!IsWordRight(i))
                    isWrong = true;
            }
            int found = 0;
            foreach (bool right in runRight)
                if (right)
                    found++;
            bool isAll = found == runRight.Length && !isWrong;
            SelectedAnswCount = found;
            NotifyOnNewAnswerGiven(isAll, isLoad);
            return isAll;
        }

        public override void SaveResult() {
            if (PreviewMode || !_loaded)
                return;
            if (task == null || words == null) {
                Debug.LogWarning("no current task init, can't save result!");
                return;
            }
            var taskResult = new TaskMarkWordsResult(task.taskId);
            for (int i = 0; i < words.Length; i++) {
                taskResult.selects.Add(words[i].isSelected);
                taskResult.selectsColors.Add(words[i].isSelected ? ColorUtils.ColorToHex(words[i].GetComponent<SunSprite>().Color) : string.Empty);
                if (words[i].isSelected)
                    taskResult.selCount++;
            }
            SaveCurrentResult(taskResult);
        }

        /// <summary>Marks the saved words again, when the saved list still fits the verse.</summary>
        void LoadResult() {
            if (result == null)
                return;
            currStatus = result.status;
            if (result.selects.Count != words.Length)
                return;
            for (int i = 0; i < words.Length; i++) {
                Color color = i < result.selectsColors.Count && !string.IsNullOrEmpty(result.selectsColors[i]) ? ColorUtils.HexToColor(result.selectsColors[i]) : default(Color);
                SetWordMark(i, result.selects[i], color);
            }
            CheckAllCorrect(true);
        }

        /// <summary>The hand points at the first word that is not as the task wants it.</summary>
        protected override bool AnimHelper() {
            if (!base.AnimHelper())
                return false;
            for (int i = 0; words != null && i < words.Length; i++) {
                if (!IsWordRight(i)) {
                    Vector3 pos = words[i].transform.position;
                    HandHelper.Instance.AnimHelper(pos, pos, Vector3.zero, "move1(1.0);clreal(0.5);move2(0.5)", true);
                    return true;
                }
            }
            HandHelper.AnimHelperStop();
            return false;
        }
    }
}
