using System;
using UnityEngine;
using DG.Tweening;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;

namespace Cyvibex.TaskScripts
{
    /// <summary>
    /// Match task: the first parts stand in a left column in item order, the second parts in a right
    /// column in part2Position order. Tapping a tile of one column and then one of the other makes a
    /// pair; it is right when both halves come from the same item (same id). Here a right pair turns
    /// green and is kept, a wrong one flashes red and is dropped. Done when every item is paired
    /// right; the pairs are saved as a TaskMatchResult.
    /// </summary>
    public class TaskMatchLettersScript : TaskScript
    {
        protected TaskMatch task;
        protected TaskMatchResult matchResult;
        protected SunSprite[] part1Tiles;
        protected SunSprite[] part2Tiles;
        private int sel1 = -1;
        private int sel2 = -1;

        void Start()
        {
            task = (TaskMatch)InitCurrentTask();
            if (task == null) return;

            int n = task.matchItems.Length;
            part1Tiles = new SunSprite[n];
            part2Tiles = new SunSprite[n];
            for (int i = 0; i < n; i++)
            {
                part1Tiles[i] = CreateTile("Part1_" + i, TilePos(0, i, n), TileSize(n), task.matchItems[i].part1Text, task.matchItems[i].part1ImagePath, i, OnPart1Click);
                part2Tiles[i] = CreateTile("Part2_" + i, TilePos(1, i, n), TileSize(n), task.matchItemsOrderedByPart2[i].part2Text, task.matchItemsOrderedByPart2[i].part2ImagePath, i, OnPart2Click);
            }

            // Saved pairs are replayed through the same rule, so a reopened task shows them again.
            matchResult = new TaskMatchResult(task.taskId);
            TaskMatchResult saved = LessonResult.GetTaskResult(task) as TaskMatchResult;
            if (saved != null && saved.matches.Count > 0)
            {
                foreach (MatchResultPart m in saved.matches)
                    Pair(Array.FindIndex(task.matchItems, it => it.id == m.part1Id), Array.FindIndex(task.matchItemsOrderedByPart2, it => it.id == m.part2Id), true);
                CheckAllCorrect(true);
            }
            SetTask();
        }

        /// <summary>Two columns, top to bottom, each tile a share of the free height.</summary>
        protected virtual Vector3 TilePos(int column, int idx, int count)
        {
            float stepY = ScreenHeight * 0.7f / count;
            return new Vector3((column == 0 ? -0.25f : 0.25f) * ScreenWidth, ScreenHeight * 0.35f - stepY * (idx + 0.5f), -1f);
        }

        protected virtual Vector2 TileSize(int count)
        {
            return new Vector2(ScreenWidth * 0.4f, Mathf.Min(ScreenHeight * 0.7f / count - padding * 0.5f, ScreenHeight * 0.15f));
        }

        private SunSprite CreateTile(string name, Vector3 pos, Vector2 size, string text, string imagePath, int idx, Action<int> onClick)
        {
            SunSprite tile = TaskUtils.CreatePanel(transform, pos, size, 1f, CyvibexColors.White, 0, CyvibexColors.White);
            tile.name = name;
            if (!string.IsNullOrEmpty(imagePath))
            {
                Storage.GetTexture(imagePath, tex => {
                    if (tile != null && tex != null)
                        SunSprite.CreateSpriteFromTexture("Image", tile.transform, size * 0.9f, tex).transform.localPosition = new Vector3(0, 0, -0.1f);
                });
            }
            else
            {
                ISunText label = UTextCreate.CreateUiTextGO(tile.gameObject, "Text");
                label.Init(size * 0.9f, 10f, size.y * 0.6f, ColorUtils.cyvibexColors[CyvibexColors.Black], text);
                label.transf.localPosition = new Vector3(0, 0, -0.1f);
            }
            ButtonS btn = tile.gameObject.AddComponent<ButtonS>();
            btn.Id = idx;
            btn.SubscribeOnButtonClick(onClick);
            return tile;
        }

        private bool CanAnswer
        {
            get { return _loaded && !IsPaused && CurrStatus != TaskResult.Status.Done; }
        }

        // Either column may be tapped first; a tap on the other column then makes the pair.
        private void OnPart1Click(int idx)
        {
            if (!CanAnswer) return;
            if (sel1 >= 0) part1Tiles[sel1].GetComponent<ButtonS>().Highlight(false);
            sel1 = idx;
            if (sel2 >= 0) Pair(sel1, sel2, false);
            else part1Tiles[idx].GetComponent<ButtonS>().Highlight(true);
        }

        private void OnPart2Click(int idx)
        {
            if (!CanAnswer) return;
            if (sel2 >= 0) part2Tiles[sel2].GetComponent<ButtonS>().Highlight(false);
            sel2 = idx;
            if (sel1 >= 0) Pair(sel1, sel2, false);
            else part2Tiles[idx].GetComponent<ButtonS>().Highlight(true);
        }

        /// <summary>i1 indexes matchItems, i2 matchItemsOrderedByPart2.</summary>
        private void Pair(int i1, int i2, bool isLoad)
        {
            sel1 = sel2 = -1;
            if (i1 < 0 || i2 < 0) return;
            part1Tiles[i1].GetComponent<ButtonS>().Highlight(false);
            part2Tiles[i2].GetComponent<ButtonS>().Highlight(false);

            bool right = task.matchItems[i1].id == task.matchItemsOrderedByPart2[i2].id;
            if (right || KeepsWrongPairs)
            {
                matchResult.AddMatch(task.matchItems[i1].id, task.matchItems[i1].part1Text ?? task.matchItems[i1].part1ImagePath,
                    task.matchItemsOrderedByPart2[i2].id, task.matchItemsOrderedByPart2[i2].part2Text ?? task.matchItemsOrderedByPart2[i2].part2ImagePath);
            }
            OnPaired(i1, i2, right, isLoad);
            if (!isLoad) CheckAllCorrect(false);
        }

        /// <summary>Whether a wrong pair stays on the board (and in the result) until it is re-made.</summary>
        protected virtual bool KeepsWrongPairs
        {
            get { return false; }
        }

        protected virtual void OnPaired(int i1, int i2, bool right, bool isLoad)
        {
            Color color = ColorUtils.cyvibexColors[right ? CyvibexColors.Green : CyvibexColors.Red];
            foreach (SunSprite tile in new[] { part1Tiles[i1], part2Tiles[i2] })
            {
                tile.Color = color;
                if (right) tile.GetComponent<ButtonS>().Enabled = false;
                else DOTween.To(() => tile.Color, c => tile.Color = c, ColorUtils.cyvibexColors[CyvibexColors.White], 0.6f);
            }
        }

        private void CheckAllCorrect(bool isLoad)
        {
            int right = matchResult.matches.FindAll(m => m.part1Id == m.part2Id).Count;
            SelectedAnswCount = right;
            NotifyOnNewAnswerGiven(right == task.matchItems.Length, isLoad);
        }

        /// <summary>The hand drags from the first item not yet paired right to its second part.</summary>
        protected override bool AnimHelper()
        {
            if (!base.AnimHelper()) return false;
            int i1 = Array.FindIndex(task.matchItems, it => matchResult.CheckForPart1(it.id) != it.id);
            if (i1 < 0)
            {
                HandHelper.AnimHelperStop();
                return false;
            }
            int i2 = Array.FindIndex(task.matchItemsOrderedByPart2, it => it.id == task.matchItems[i1].id);
            Vector3 from = part1Tiles[i1].transform.position, to = part2Tiles[i2].transform.position;
            HandHelper.Instance.AnimHelper(from, to, to, "move1(1.0);down(0.5);upreal(0.5);move2(1.0);down(0.5);upreal(0.5)");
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
            SaveCurrentResult(matchResult);
        }
    }
}
