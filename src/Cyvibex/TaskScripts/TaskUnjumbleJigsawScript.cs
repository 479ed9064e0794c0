using UnityEngine;
using System.Linq;
using Cyvibex.Common;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;

namespace Cyvibex.TaskScripts
{
    /// <summary>
    /// Unjumble jigsaw: the task's picture cut into a grid of pieces (task.geometry columns x rows, or by
    /// the level of difficulty when the task forces it or gives none), laid out jumbled. The child drags
    /// a piece onto another cell and the two change places; the task is done when every piece is home.
    /// The settings dialog lets the child choose another grid unless the task forces the level.
    /// </summary>
    public class TaskUnjumbleJigsawScript : TaskScript
    {
        static readonly int[] gridSizes = { 2, 3, 4, 5, 6 };

        TaskUnjumble task;
        Texture2D picture;
        int cols, rows;
        int[] cellPiece;        // the piece standing in each cell; piece p belongs in cell p
        SunSprite[] pieces;
        Vector2 pieceSize;
        SunSprite dragPiece;
        Vector3 dragShift;

        void Start()
        {
            task = (TaskUnjumble)InitCurrentTask();
            if (task == null) return;
            LoadTaskAreas(SetAreas);
        }

        new void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider)
        {
            bool hasWork = areasData.Any(a => a.name == "work");
            Storage.GetTexture(task.imagePath, (Texture2D tex) => {
                picture = tex;
                bool byLevel = task.forceLevelDifficulty || task.geometry.x < 1 || task.geometry.y < 1;
                int levelSize = gridSizes[Mathf.Clamp(Settings.LevelOfDifficulty, 0, gridSizes.Length - 1)];
                if (hasWork) CreatePuzzle(byLevel ? levelSize : task.geometry.x, byLevel ? levelSize : task.geometry.y, true);
                SetTask();
            });
        }

        void CreatePuzzle(int columns, int rowCount, bool loadResult)
        {
            if (pieces != null) foreach (var piece in pieces) Destroy(piece.gameObject);
            cols = columns;
            rows = rowCount;
            int count = cols * rows;

            // The board keeps the picture's proportions inside the work area less a padding round it.
            Vector2 areaSize = (Vector2)oWorkArea.GetComponent<BoxCollider>().size - Vector2.one * padding * 2;
            float aspect = picture != null && picture.height > 0 ? (float)picture.width / picture.height : 1f;
            Vector2 board = areaSize.x / areaSize.y > aspect ? new Vector2(areaSize.y * aspect, areaSize.y) : new Vector2(areaSize.x, areaSize.x / aspect);
            pieceSize = new Vector2(board.x / cols, board.y / rows);

            pieces = new SunSprite[count];
            for (int p = 0; p < count; p++) {
                pieces[p] = SunSprite.CreateSpriteFromTexture("piece_" + p, oWorkArea.transform, pieceSize * 0.98f, picture, true);
                Material mat = pieces[p].SprRenderer.material;
                mat.SetTextureScale("_MainTex", new Vector2(1f / cols, 1f / rows));
                mat.SetTextureOffset("_MainTex", new Vector2((float)(p % cols) / cols, (float)(rows - 1 - p / cols) / rows));
            }

            TaskUnjumbleResult result = null;
            if (loadResult) {
                try { result = LessonResult.GetTaskResult(task) as TaskUnjumbleResult; } catch { result = null; }
            }
            int parsed = 0;
            if (result != null && result.words != null && result.words.Length == count
                && result.words.Select(w => int.TryParse(w, out parsed) ? parsed : -1).OrderBy(n => n).SequenceEqual(Enumerable.Range(0, count))) {
                currStatus = result.status;
                cellPiece = result.words.Select(int.Parse).ToArray();
            } else {
                cellPiece = Enumerable.Range(0, count).ToArray();
                for (int n = 0; n < 10 && count > 1 && cellPiece.Select((piece, cell) => piece == cell).All(home => home); n++)
                    Common.TaskUtils.ShuffleArray(cellPiece);
            }
            for (int c = 0; c < count; c++) PlacePiece(c);
            if (result != null) Judge(true);
        }

        Vector3 CellPosition(int cell)
        {
            return new Vector3((cell % cols - (cols - 1) / 2f) * pieceSize.x, ((rows - 1) / 2f - cell / cols) * pieceSize.y, -100);
        }

        void PlacePiece(int cell)
        {
            pieces[cellPiece[cell]].transform.localPosition = CellPosition(cell);
        }

        void Update()
        {
            isCanAnimHelper = dragPiece == null;
            if (!InitBaseTaskUpdate(false, true)) return;

            if (InputS.GetMouseButtonDown(0) && dragPiece == null) {
                RaycastHit hit;
                if (Physics.Raycast(mainCamera.ScreenPointToRay(posMouse), out hit, RayDistance) && hit.collider.name.StartsWith("piece_")) {
                    dragPiece = hit.collider.GetComponent<SunSprite>();
                    dragShift = dragPiece.transform.position - posDrag;
                    soundControl.PlayNewAudioOnce(soundControl.buttonClickDown);
                }
            } else if (InputS.GetMouseButtonUp(0) && dragPiece != null) {
                int piece = System.Array.IndexOf(pieces, dragPiece);
                Vector3 pos = dragPiece.transform.localPosition;
                int col = Mathf.RoundToInt(pos.x / pieceSize.x + (cols - 1) / 2f), row = Mathf.RoundToInt((rows - 1) / 2f - pos.y / pieceSize.y);
                dragPiece = null;
                soundControl.PlayNewAudioOnce(soundControl.buttonClickUp);
                int from = System.Array.IndexOf(cellPiece, piece);
                if (col >= 0 && col < cols && row >= 0 && row < rows) SwapPieces(from, row * cols + col);
                else PlacePiece(from);
            }

            if (dragPiece != null)
                dragPiece.transform.position = new Vector3(posDrag.x + dragShift.x, posDrag.y + dragShift.y, oWorkArea.transform.position.z - 150);
        }

        /// <summary>The drop of a dragged piece: the pieces in the two cells change places, then the board is judged.</summary>
        public void SwapPieces(int cellA, int cellB)
        {
            int piece = cellPiece[cellA];
            cellPiece[cellA] = cellPiece[cellB];
            cellPiece[cellB] = piece;
            PlacePiece(cellA);
            PlacePiece(cellB);
            Judge(false);
        }

        void Judge(bool isLoad)
        {
            bool isDone = cellPiece.Select((piece, cell) => piece == cell).All(home => home);
            SelectedAnswCount = isDone ? 1 : 0;
            NotifyOnNewAnswerGiven(isDone, isLoad);
        }

        /// <summary>
        /// Called by the navigation's settings button: a dialog with the grids to choose; the choice
        /// starts the puzzle again, jumbled, with that grid.
        /// </summary>
        public void SettingsDialog()
        {
            if (DialogM.isShown() || task == null || task.forceLevelDifficulty || pieces == null) return;
            DialogM.Show("info", Localization.Translate("Settings"), "", gridSizes.Select(n => n + " x " + n).ToArray());
            DialogM.SubscribeToButtonClick((int idx) => {
                DialogM.UnSubscribeToButtonClick();
                CreatePuzzle(gridSizes[idx], gridSizes[idx], false);
                Judge(false);
            });
        }

        /// <summary>The piece in each cell, as numbers.</summary>
        public override void SaveResult()
        {
            if (PreviewMode || !_loaded || cellPiece == null) return;
            TaskUnjumbleResult res = new TaskUnjumbleResult(task.taskId, task.view);
            res.words = cellPiece.Select(p => p.ToString()).ToArray();
            SaveCurrentResult(res);
        }
    }
}
