using System.Collections.Generic;
using UnityEngine;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.Results;
using Cyvibex.Models.TaskParts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;

namespace Cyvibex.TaskScripts {
    /// <summary>
    /// Snake view of choose answers: every answer's word is hidden in a colNum x rowNum letter grid
    /// as a snake of neighbouring cells, the other cells get random letters of the task's alphabet.
    /// The child taps the letters of a word one after another, each next to the one before; a
    /// traced correct answer is found and stays coloured, a traced wrong one or a trace that spells
    /// nothing is cleared. The task is done when every correct answer is found.
    /// </summary>
    public class TaskSnakeScript : TaskScript {
        TaskChooseAnswers task;
        TaskChooseAnswersResult result;
        ItemAnim[] cells;
        bool[] found;
        List<int> trace = new List<int>();
        int maxWordLength;

        void Start() {
            task = (TaskChooseAnswers)InitCurrentTask();
            if (task == null)
                return;
            if (task.answers == null || task.answers.Length == 0) {
                Debug.LogWarning("TaskSnake: no answers, quitting.");
                Quit("");
                return;
            }
            result = (TaskChooseAnswersResult)LessonResult.GetTaskResult(task);
            LoadTaskAreas(SetAreas);
        }

        void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider) {
            CreateGrid();
            LoadResult();
            SetTask();
        }

        static string Word(Answer answer) {
            return (answer.text ?? string.Empty).Replace(" ", "").ToUpperInvariant();
        }

        /// <summary>
        /// Lays each word as a random path of free neighbouring cells (a word that finds no room
        /// after some tries is left out with a warning), fills the rest and builds the letter cells.
        /// </summary>
        void CreateGrid() {
            int cols = Mathf.Max(task.colNum, 1), rows = Mathf.Max(task.rowNum, 1);
            var letters = new char[cols * rows];
            var owner = new int[letters.Length];
            var order = new int[letters.Length];
            for (int i = 0; i < owner.Length; i++)
                owner[i] = -1;
            found = new bool[task.answers.Length];
            for (int a = 0; a < task.answers.Length; a++) {
                string word = Word(task.answers[a]);
                maxWordLength = Mathf.Max(maxWordLength, word.Length);
                List<int> path = null;
                for (int tryNum = 0; tryNum < 200 && path == null && word.Length > 0; tryNum++)
                    path = FindPath(Random.Range(0, letters.Length), word.Length, owner, cols, rows);
                if (path == null) {
                    Dbg.LogWarning("TaskSnake: no room for the word '" + word + "'");
                    continue;
                }
                for (int k = 0; k < path.Count; k++) {
                    letters[path[k]] = word[k];
                    owner[path[k]] = a;
                    order[path[k]] = k;
                }
            }
            string alphabet = !string.IsNullOrEmpty(task.alphabet) ? task.alphabet.ToUpperInvariant() : "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            for (int i = 0; i < letters.Length; i++)
                if (owner[i] < 0)
                    letters[i] = alphabet[Random.Range(0, alphabet.Length)];

            Vector2 area = (Vector2)oWorkArea.GetComponent<BoxCollider>().size - Vector2.one * 2 * padding;
            float size = Mathf.Min(area.x / cols, area.y / rows);
            cells = new ItemAnim[letters.Length];
            for (int i = 0; i < letters.Length; i++) {
                Vector3 pos = new Vector3((i % cols - (cols - 1) / 2f) * size, ((rows - 1) / 2f - i / cols) * size, -1);
                SunSprite cell = TaskUtils.CreatePanel(oWorkArea.transform, pos, Vector2.one * size * 0.9f, 0.5f, CyvibexColors.White, 0, CyvibexColors.White);
                cell.name = "cell_" + i;
                cell.gameObject.tag = "item";
                ISunText text = UTextCreate.CreateUiTextGO(cell.gameObject, "letter", true);
                text.Init(Vector2.one * size, size * 0.6f, ColorUtils.cyvibexColors[CyvibexColors.TextDefault], letters[i].ToString());
                text.transf.localPosition = new Vector3(0, 0, -0.1f);
                cells[i] = cell.gameObject.AddComponent<ItemAnim>();
                cells[i].itemId = i;
                cells[i].text = letters[i].ToString();
                cells[i].itemCoord = new Vector2Int(i % cols, i / cols);
                // The word's answer id and the letter's place in it, for the hand helper.
                cells[i].idMark = owner[i] >= 0 ? task.answers[owner[i]].id : -1;
                cells[i].tag1 = owner[i] >= 0 ? order[i].ToString() : string.Empty;
            }
        }

        /// <summary>A random self-avoiding path of free cells from start, or null when it runs into a dead end.</summary>
        static List<int> FindPath(int start, int length, int[] owner, int cols, int rows) {
            if (owner[start] >= 0)
                return null;
            var path = new List<int> { start };
            while (path.Count < length) {
                int last = path[path.Count - 1];
                var next = new List<int>();
                foreach (Vector2Int d in new[] { new Vector2Int(-1, 0), new Vector2Int(1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) }) {
                    int x = last % cols + d.x, y = last / cols + d.y;
                    int idx = y * cols + x;
                    if (x >= 0 && x < cols && y >= 0 && y < rows && owner[idx] < 0 && !path.Contains(idx))
                        next.Add(idx);
                }
                if (next.Count == 0)
                    return null;
                path.Add(next[Random.Range(0, next.Count)]);
            }
            return path;
        }

        void Update() {
            if (!InitBaseTaskUpdate())
                return;
            RaycastHit hit;
            if (InputS.GetMouseButtonDown(0) && Physics.Raycast(mainCamera.ScreenPointToRay(posMouse), out hit, RayDistance) && hit.collider.tag == "item")
                TapCell(hit.collider.GetComponent<ItemAnim>().itemId);
        }

        /// <summary>
        /// Adds the cell to the trace (a cell not next to the last one starts a new trace) and judges
        /// it: spelling an answer not yet found ends the trace, found for a correct answer and
        /// cleared with the failure sound for a wrong one; a trace as long as the longest word that
        /// spells none is cleared too.
        /// </summary>
        public void TapCell(int idx) {
            if (cells[idx].isSelected)
                return;
            if (trace.Count > 0 && Mathf.Abs(cells[idx].itemCoord.x - cells[trace[trace.Count - 1]].itemCoord.x) + Mathf.Abs(cells[idx].itemCoord.y - cells[trace[trace.Count - 1]].itemCoord.y) != 1)
                ClearTrace();
            trace.Add(idx);
            cells[idx].GetComponent<SunSprite>().Color = ColorUtils.cyvibexColors[CyvibexColors.Yellow];
            soundControl.PlayNewAudioOnce(soundControl.buttonClickDown);

            string traced = string.Empty;
            foreach (int t in trace)
                traced += cells[t].text;
            int answer = System.Array.FindIndex(task.answers, a => Word(a) == traced);
            if (answer >= 0 && !found[answer] && task.answers[answer].isCorrect) {
                MarkFound(answer, trace);
                trace.Clear();
                StopHintHelper();
                CheckAllCorrect();
            } else if (answer >= 0 && !found[answer] || traced.Length >= maxWordLength) {
                soundControl.PlayNewAudioOnce(soundControl.failureClip);
                ClearTrace();
            }
        }

        void MarkFound(int answer, List<int> path) {
            found[answer] = true;
            foreach (int t in path) {
                cells[t].isSelected = true;
                cells[t].GetComponent<SunSprite>().Color = ColorUtils.cyvibexColors[CyvibexColors.Green];
            }
        }

        void ClearTrace() {
            foreach (int t in trace)
                cells[t].GetComponent<SunSprite>().Color = ColorUtils.cyvibexColors[CyvibexColors.White];
            trace.Clear();
        }

        /// <summary>A star for each correct answer found; done when all are.</summary>
        public bool CheckAllCorrect(bool isLoad = false) {
            int count = 0;
            bool isAll = true;
            for (int a = 0; a < found.Length; a++) {
                if (found[a])
                    count++;
                else if (task.answers[a].isCorrect)
                    isAll = false;
            }
            SelectedAnswCount = count;
            NotifyOnNewAnswerGiven(isAll, isLoad);
            return isAll;
        }

        /// <summary>Saves the ids (and indices) of the answers found, as the other choose-answers views do.</summary>
        public override void SaveResult() {
            if (PreviewMode || !_loaded)
                return;
            if (task == null || found == null) {
                Debug.LogWarning("no task init, can't save result!");
                return;
            }
            var ids = new List<int>();
            var inxs = new List<int>();
            for (int a = 0; a < found.Length; a++) {
                if (found[a]) {
                    ids.Add(task.answers[a].id);
                    inxs.Add(a);
                }
            }
            var taskResult = new TaskChooseAnswersResult(task.taskId);
            taskResult.answerIds = ids.ToArray();
            taskResult.answerInxs = inxs.ToArray();
            SaveCurrentResult(taskResult);
        }

        /// <summary>Shows the saved answers found again, on the cells their words lie in.</summary>
        void LoadResult() {
            if (result == null)
                return;
            currStatus = result.status;
            if (result.answerIds == null)
                return;
            for (int a = 0; a < task.answers.Length; a++) {
                if (System.Array.IndexOf(result.answerIds, task.answers[a].id) < 0)
                    continue;
                var path = new List<int>();
                foreach (ItemAnim cell in cells)
                    if (cell.idMark == task.answers[a].id)
                        path.Add(cell.itemId);
                MarkFound(a, path);
            }
            CheckAllCorrect(true);
        }

        /// <summary>The hand shows the first letter of the first correct word not found yet.</summary>
        protected override bool AnimHelper() {
            if (!base.AnimHelper())
                return false;
            for (int a = 0; found != null && a < found.Length; a++) {
                if (found[a] || !task.answers[a].isCorrect)
                    continue;
                foreach (ItemAnim cell in cells) {
                    if (cell.idMark == task.answers[a].id && cell.tag1 == "0") {
                        Vector3 pos = cell.transform.position;
                        HandHelper.Instance.AnimHelper(pos, pos, Vector3.zero, "move1(1.0);clreal(0.5);move2(0.5)", true);
                        return true;
                    }
                }
            }
            HandHelper.AnimHelperStop();
            return false;
        }
    }
}
