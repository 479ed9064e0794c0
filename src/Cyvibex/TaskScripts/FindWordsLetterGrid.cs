using System;
using System.Collections.Generic;
using Cyvibex.TaskScripts.Common;
using Cyvibex.TaskScripts.FindWords;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.TaskScripts
{
    /// <summary>
    /// The letter grid of the word search: cols x rows letter cells (row by row, cell index row * cols + col)
    /// filling the area. A drag selects letters, in a straight line (a row, a column or a diagonal) or, angled,
    /// along a path of side-by-side cells that may turn; the release reports the selected letters. Selections
    /// kept as words stay marked, a letter under two words in the second mark colour.
    /// </summary>
    public class FindWordsLetterGrid : MonoBehaviour
    {
        public enum SelectionMode { Straight, Angled }

        /// <summary>A found word: its letters and the indices of its cells.</summary>
        public struct fwWord
        {
            public string word;
            public int[] cellIdxs;
        }

        public GameObject[] LetterGrid { get; private set; }
        /// <summary>Columns (x) and rows (y).</summary>
        public Vector2Int Geometry { get; private set; }
        public List<fwWord> SelectedWords { get; } = new List<fwWord>();
        public int SelectedWordsNum => SelectedWords.Count;
        /// <summary>The letters of the current selection.</summary>
        public string LastSelection => Letters(selection);

        SelectionMode mode;
        string letters;
        float cellSize;
        readonly List<int> selection = new List<int>();
        Action<string> onEndSelection;
        bool selecting;

        public void SubscribeOnEndSelection(Action<string> callback) { onEndSelection = callback; }

        public static FindWordsLetterGrid CreateGrid(Transform parent, Vector2 size, Vector2Int geometry, string letters, SelectionMode mode,
            Color fontColor, Color itemColor, Color selectedColor, Color doubleSelectedColor)
        {
            var go = new GameObject("FindWordsLetterGrid");
            go.transform.SetParent(parent, false);
            var grid = go.AddComponent<FindWordsLetterGrid>();
            grid.mode = mode;
            grid.letters = letters ?? "";
            grid.Geometry = geometry;
            int cols = Mathf.Max(geometry.x, 1), rows = Mathf.Max(geometry.y, 1);
            grid.cellSize = Mathf.Min(size.x / cols, size.y / rows);
            grid.LetterGrid = new GameObject[cols * rows];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    int i = r * cols + c;
                    var cell = SunSprite.CreateSpriteFromCollection("Letter_" + i, go.transform, Vector2.one * grid.cellSize * 0.9f,
                        "FrameCollection", "circleR40", true, false, 0.5f);
                    cell.Color = itemColor;
                    cell.transform.localPosition = new Vector3((c - (cols - 1) / 2f) * grid.cellSize, ((rows - 1) / 2f - r) * grid.cellSize, 0f);
                    var item = cell.gameObject.AddComponent<ItemAnim>();
                    item.itemId = i;
                    item.itemCoord = new Vector2Int(c, r);
                    item.text = i < grid.letters.Length ? grid.letters[i].ToString() : "";
                    item.startPosition = cell.transform.localPosition;
                    var mark = cell.gameObject.AddComponent<LetterMark>();
                    mark.defColor = itemColor;
                    mark.selectedColor = selectedColor;
                    mark.doubleSelectedColor = doubleSelectedColor;
                    var text = UTextCreate.CreateUiTextGO(cell.gameObject, "Text");
                    text.Init(Vector2.one * grid.cellSize, grid.cellSize * 0.6f, fontColor, item.text);
                    text.transf.localPosition = new Vector3(0f, 0f, -1f);
                    grid.LetterGrid[i] = cell.gameObject;
                }
            return grid;
        }

        string Letters(List<int> cells)
        {
            var chars = new char[cells.Count];
            for (int i = 0; i < cells.Count; i++) chars[i] = cells[i] < letters.Length ? letters[cells[i]] : ' ';
            return new string(chars);
        }

        /// <summary>Follows the pointer: a press on a cell starts a selection, the drag extends it, the release reports it.</summary>
        public void UpdateThis(Vector3 posMouse, Vector3 posDrag)
        {
            int cell = CellAt(posDrag);
            if (Input.GetMouseButtonDown(0) && cell >= 0)
            {
                ClearLastSelection(SelectedWordsNum);
                selecting = true;
                SetSelection(new[] { cell });
            }
            else if (selecting && Input.GetMouseButton(0) && cell >= 0)
            {
                if (mode == SelectionMode.Straight) ExtendStraight(cell);
                else ExtendAngled(cell);
            }
            else if (selecting && !Input.GetMouseButton(0))
            {
                selecting = false;
                if (onEndSelection != null) onEndSelection(LastSelection);
            }
        }

        /// <summary>The cell under the world point, or -1.</summary>
        int CellAt(Vector3 world)
        {
            Vector3 p = transform.InverseTransformPoint(world);
            int cols = Geometry.x, rows = Geometry.y;
            int c = Mathf.FloorToInt(p.x / cellSize + cols / 2f), r = Mathf.FloorToInt(rows / 2f - p.y / cellSize);
            return c >= 0 && c < cols && r >= 0 && r < rows ? r * cols + c : -1;
        }

        void ExtendStraight(int cell)
        {
            if (selection.Count == 0) return;
            var start = LetterGrid[selection[0]].GetComponent<ItemAnim>();
            MakeSelection(start, LetterGrid[cell].GetComponent<ItemAnim>(), SelectedWordsNum);
        }

        void ExtendAngled(int cell)
        {
            if (selection.Count == 0 || selection[selection.Count - 1] == cell) return;
            if (selection.Count > 1 && selection[selection.Count - 2] == cell)
            {
                // Back onto the previous cell: the last one is let go.
                Mark(selection[selection.Count - 1], SelectedWordsNum, false);
                selection.RemoveAt(selection.Count - 1);
                return;
            }
            var a = LetterGrid[selection[selection.Count - 1]].GetComponent<ItemAnim>().itemCoord;
            var b = LetterGrid[cell].GetComponent<ItemAnim>().itemCoord;
            if (Mathf.Abs(a.x - b.x) + Mathf.Abs(a.y - b.y) != 1 || selection.Contains(cell)) return;
            selection.Add(cell);
            Mark(cell, SelectedWordsNum, true);
        }

        void Mark(int cell, int id, bool on)
        {
            var m = LetterGrid[cell].GetComponent<LetterMark>();
            if (on) m.idMarkList.Add(id);
            else m.idMarkList.Remove(id);
        }

        /// <summary>
        /// The straight line of cells from start towards end, marked with the id: along the row, the column,
        /// or the diagonal nearest to the direction of the end cell.
        /// </summary>
        public void MakeSelection(ItemAnim start, ItemAnim end, int id)
        {
            foreach (var c in selection) Mark(c, id, false);
            selection.Clear();
            Vector2Int a = start.itemCoord, d = new Vector2Int(end.itemCoord.x - a.x, end.itemCoord.y - a.y);
            int ax = Mathf.Abs(d.x), ay = Mathf.Abs(d.y);
            if (ax >= 2 * ay) d.y = 0;
            else if (ay >= 2 * ax) d.x = 0;
            int len = Mathf.Max(Mathf.Abs(d.x), Mathf.Abs(d.y));
            int sx = Math.Sign(d.x), sy = Math.Sign(d.y);
            for (int i = 0; i <= len; i++)
            {
                var p = new Vector2Int(a.x + sx * i, a.y + sy * i);
                if (p.x < 0 || p.y < 0 || p.x >= Geometry.x || p.y >= Geometry.y) break;
                selection.Add(p.y * Geometry.x + p.x);
            }
            foreach (var c in selection) Mark(c, id, true);
        }

        /// <summary>Starts the current selection at the cell of this index.</summary>
        public void SetSelection(string cellIdx)
        {
            if (int.TryParse(cellIdx, out int i)) SetSelection(new[] { i });
        }

        /// <summary>Makes these cells the current selection.</summary>
        public void SetSelection(int[] cells)
        {
            foreach (var c in selection) Mark(c, SelectedWordsNum, false);
            selection.Clear();
            foreach (var c in cells)
                if (c >= 0 && c < LetterGrid.Length)
                {
                    selection.Add(c);
                    Mark(c, SelectedWordsNum, true);
                }
        }

        /// <summary>Selects the word where it lies in the grid.</summary>
        public void SelectWord(string word)
        {
            if (Exist(word, out int[] cells)) SetSelection(cells);
        }

        /// <summary>Keeps the current selection as a found word; its marks stay.</summary>
        public void StoreLastSelectionAsWord()
        {
            if (selection.Count == 0) return;
            SelectedWords.Add(new fwWord { word = LastSelection, cellIdxs = selection.ToArray() });
            selection.Clear();
        }

        /// <summary>Drops the current selection and its marks of this id.</summary>
        public void ClearLastSelection(int id)
        {
            foreach (var c in selection) Mark(c, id, false);
            selection.Clear();
            selecting = false;
        }

        /// <summary>
        /// Whether the word lies in the grid, in any direction: in a straight line, or (angled) along a
        /// path of side-by-side cells; cells gets them from its first letter to its last.
        /// </summary>
        public bool Exist(string word, out int[] cells)
        {
            cells = null;
            if (string.IsNullOrEmpty(word)) return false;
            for (int start = 0; start < letters.Length; start++)
            {
                if (letters[start] != word[0]) continue;
                var path = new List<int> { start };
                if (mode == SelectionMode.Angled ? FindPath(word, path) : FindLine(word, path))
                {
                    cells = path.ToArray();
                    return true;
                }
            }
            return false;
        }

        bool FindLine(string word, List<int> path)
        {
            int cols = Geometry.x, rows = Geometry.y, c0 = path[0] % cols, r0 = path[0] / cols;
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                {
                    if (dx == 0 && dy == 0 && word.Length > 1) continue;
                    path.RemoveRange(1, path.Count - 1);
                    for (int i = 1; i < word.Length; i++)
                    {
                        int c = c0 + dx * i, r = r0 + dy * i;
                        if (c < 0 || r < 0 || c >= cols || r >= rows || letters[r * cols + c] != word[i]) break;
                        path.Add(r * cols + c);
                    }
                    if (path.Count == word.Length) return true;
                }
            return false;
        }

        bool FindPath(string word, List<int> path)
        {
            if (path.Count == word.Length) return true;
            int cols = Geometry.x, last = path[path.Count - 1];
            int[] next = { last % cols > 0 ? last - 1 : -1, last % cols < cols - 1 ? last + 1 : -1, last - cols, last + cols };
            foreach (int n in next)
            {
                if (n < 0 || n >= letters.Length || letters[n] != word[path.Count] || path.Contains(n)) continue;
                path.Add(n);
                if (FindPath(word, path)) return true;
                path.RemoveAt(path.Count - 1);
            }
            return false;
        }
    }
}
