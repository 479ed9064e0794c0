/*
 * Builds the classify exercise: the group items are flattened into one list of keys, the group and
 * item textures are loaded in one request, and then the group cells and the shuffled item cards
 * are built, a saved result is replayed and the task starts. Update handles one drag at a time. A
 * press on an unplaced item picks it up; on release, the card's position is tested against each
 * group cell and DropItem gets the item and the group. LoadResult replays saved answers through
 * the same DropItem with isLoad set, which skips sound, hint stop and the per-drop check, and then
 * calls CheckAllCorrect once. Items are indexed everywhere by their place in itemKeys, which also
 * links them to saved answers.
 */
using System.Collections.Generic;
using UnityEngine;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.Results;
using Cyvibex.Models.TaskParts;
using Cyvibex.IO;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;

namespace Cyvibex.TaskScripts {
    /// <summary>
    /// Classify exercise: the groups are cells of a rows x cols grid with their titles, and the items
    /// of all groups lie shuffled below them. The child drags each item into its group's cell; an item
    /// dropped on another group flies back. Every item is one star, and the task is done when all
    /// items are in their groups.
    /// </summary>
    public class TaskClassifyScript : TaskScript {
        TaskClassify task;
        TaskClassifyResult result;
        /// <summary>Group and index in the group of each item, in task order.</summary>
        List<Vector2Int> itemKeys = new List<Vector2Int>();
        ItemAnim[] items;
        SunSprite[] groupCells;
        /// <summary>
        /// Number of items laid into each group so far. It gives the slot for the next item in that
        /// cell and never goes down.
        /// </summary>
        int[] placedInGroup;
        /// <summary>
        /// The card being dragged, or null. While it is set, a new press does not start another
        /// drag.
        /// </summary>
        GameObject dragObj;
        /// <summary>
        /// Offset from the pointer to the card at the press, so the card does not jump under the
        /// pointer.
        /// </summary>
        Vector2 dragShift;

        void Start() {
            task = (TaskClassify)InitCurrentTask();
            if (task == null)
                return;
            if (task.itemGroups == null || task.itemGroups.Length == 0) {
                Debug.LogWarning("TaskClassify: no item groups, quitting.");
                Quit("");
                return;
            }
            // A group with null items adds no keys. Groups of 2 and 3 items give
            // (0,0),(0,1),(1,0),(1,1),(1,2).
            for (int g = 0; g < task.itemGroups.Length; g++)
                for (int j = 0; task.itemGroups[g].items != null && j < task.itemGroups[g].items.Length; j++)
                    itemKeys.Add(new Vector2Int(g, j));
            // The saved result is only read here. LoadResult applies it once the cards exist.
            result = (TaskClassifyResult)LessonResult.GetTaskResult(task);
            LoadTaskAreas(SetAreas);
        }

        void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider) {
            // Group pictures first, then item pictures; empty paths stay without a texture.
            var paths = new string[task.itemGroups.Length + itemKeys.Count];
            for (int g = 0; g < task.itemGroups.Length; g++)
                paths[g] = task.itemGroups[g].imagePath;
            for (int i = 0; i < itemKeys.Count; i++)
                paths[task.itemGroups.Length + i] = ItemOf(i).imagePath;
            // The textures come back in path order: group g at g, item i at itemGroups.Length + i.
            // Cells and cards must exist before LoadResult replays drops, and SetTask runs last.
            Storage.GetTextures(paths, textures => {
                CreateGroups(textures);
                CreateItems(textures);
                LoadResult();
                SetTask();
            });
        }

        /// <summary>
        /// Looks up an item's data through its key, e.g. key (1,2) is the third item of the second
        /// group.
        /// </summary>
        itemGroup.Items ItemOf(int i) {
            return task.itemGroups[itemKeys[i].x].items[itemKeys[i].y];
        }

        /// <summary>The grid of groups fills the work area, or its upper 60% when there is no second work area for the items.</summary>
        void CreateGroups(Texture2D[] textures) {
            Vector2 area = (Vector2)oWorkArea.GetComponent<BoxCollider>().size;
            float top = 0;
            // With a height of 100 the grid becomes 60 high and is shifted up by 20, so it spans y
            // 50 down to -10.
            if (oWorkArea2 == null) {
                top = area.y * 0.2f;
                area.y *= 0.6f;
            }
            int rows = task.rows, cols = task.cols;
            // The task's rows and cols are used only when their product equals the group count
            // exactly. Otherwise a layout is computed from the area.
            if (rows * cols != task.itemGroups.Length) {
                Vector2 colRow = TaskUtils.GetSimpleOptColRowCount(area, task.itemGroups.Length);
                cols = (int)colRow.x;
                rows = (int)colRow.y;
            }
            Vector2 cell = new Vector2(area.x / cols, area.y / rows);
            groupCells = new SunSprite[task.itemGroups.Length];
            placedInGroup = new int[task.itemGroups.Length];
            for (int g = 0; g < groupCells.Length; g++) {
                // Cells fill row by row from the top left. With 3 cols, group 4 sits in column 1
                // of row 1.
                Vector3 pos = new Vector3(-area.x / 2 + cell.x * (g % cols + 0.5f), top + area.y / 2 - cell.y * (g / cols + 0.5f), -1);
                groupCells[g] = TaskUtils.CreatePanel(oWorkArea.transform, pos, cell - Vector2.one * padding, 0.5f, CyvibexColors.WhiteTransp, 0, CyvibexColors.White);
                groupCells[g].name = "group_" + g;
                if (textures != null && textures[g] != null)
                    SunSprite.CreateSpriteFromTexture("groupImage", groupCells[g].transform, cell * 0.8f, textures[g], false, false, 0, 0, TaskUtils.Anchor.MiddleCenter, true).transform.localPosition = new Vector3(0, 0, -0.1f);
                ISunText title = UTextCreate.CreateUiTextGO(groupCells[g].gameObject, "groupName", true);
                title.Init(new Vector2(cell.x - 2 * padding, task.groupNameFontSize * 1.5f), task.groupNameFontSize, task.groupNameFontColor, task.itemGroups[g].title ?? string.Empty, TaskUtils.AnchorToTextAlignment(task.groupNameAlignment));
                // The title sits near the top of the cell, moved by the task's offset.
                title.transf.localPosition = new Vector3(0, cell.y / 2 - task.groupNameFontSize + task.groupNameOffset, -0.2f);
            }
        }

        /// <summary>The items lie in random order in a grid of the second work area (or the lower part of the work area).</summary>
        void CreateItems(Texture2D[] textures) {
            GameObject areaObj = oWorkArea2 != null ? oWorkArea2 : oWorkArea;
            Vector2 area = (Vector2)areaObj.GetComponent<BoxCollider>().size;
            float centerY = 0;
            if (oWorkArea2 == null) {
                // Items take the lower 40%. With a height of 100 they span y -50 to -10, below the
                // groups.
                centerY = -area.y * 0.3f;
                area.y *= 0.4f;
            }
            Vector2 colRow = TaskUtils.GetSimpleOptColRowCount(area, itemKeys.Count);
            int cols = (int)colRow.x;
            Vector2 cell = new Vector2(area.x / cols, area.y / colRow.y);
            // Cards are square, sized from the smaller side of a cell.
            Vector2 size = Vector2.one * Mathf.Min(cell.x, cell.y) - Vector2.one * padding;
            // Slot k shows item order[k], but items[] is indexed by the item index i, so it stays
            // aligned with itemKeys.
            int[] order = TaskUtils.RandomInt(itemKeys.Count);
            items = new ItemAnim[itemKeys.Count];
            for (int k = 0; k < order.Length; k++) {
                int i = order[k];
                itemGroup.Items data = ItemOf(i);
                Vector3 pos = new Vector3(-area.x / 2 + cell.x * (k % cols + 0.5f), centerY + area.y / 2 - cell.y * (k / cols + 0.5f), -2);
                SunSprite card = TaskUtils.CreatePanel(areaObj.transform, pos, size, 0.5f, CyvibexColors.White, 0, CyvibexColors.White);
                card.name = "item_" + i;
                if (!string.IsNullOrEmpty(data.colorBg))
                    card.Color = ColorUtils.GetColorFromRGBAstr(data.colorBg);
                Texture2D tex = textures != null ? textures[task.itemGroups.Length + i] : null;
                if (tex != null)
                    SunSprite.CreateSpriteFromTexture("image", card.transform, size * 0.9f, tex, false, false, 0, 0, TaskUtils.Anchor.MiddleCenter, true).transform.localPosition = new Vector3(0, 0, -0.1f);
                if (!string.IsNullOrEmpty(data.text)) {
                    ISunText text = UTextCreate.CreateUiTextGO(card.gameObject, "text", true);
                    text.Init(size - Vector2.one * padding, 12, 36, ColorUtils.cyvibexColors[CyvibexColors.TextDefault], data.text);
                    text.transf.localPosition = new Vector3(0, 0, -0.2f);
                }
                card.gameObject.tag = "item";
                items[i] = card.gameObject.AddComponent<ItemAnim>();
                items[i].itemId = i;
                items[i].text = data.text;
                items[i].startPosition = pos;
            }
        }

        void Update() {
            if (!InitBaseTaskUpdate())
                return;
            RaycastHit hit;
            // Only a collider tagged "item" that is not yet placed starts a drag. Placed items
            // stay where they are.
            if (dragObj == null && InputS.GetMouseButtonDown(0) && Physics.Raycast(mainCamera.ScreenPointToRay(posMouse), out hit, RayDistance)
                && hit.collider.tag == "item" && !hit.collider.GetComponent<ItemAnim>().isSelected) {
                dragObj = hit.collider.gameObject;
                dragShift = (Vector2)dragObj.transform.position - (Vector2)posDrag;
                soundControl.PlayNewAudioOnce(soundControl.buttonClickDown);
            }
            if (dragObj == null)
                return;
            // x and y follow the pointer. z is kept so the card stays in front.
            dragObj.transform.position = new Vector3(posDrag.x + dragShift.x, posDrag.y + dragShift.y, dragObj.transform.position.z);
            if (InputS.GetMouseButtonUp(0)) {
                int group = -1;
                for (int g = 0; g < groupCells.Length; g++) {
                    Bounds cell = groupCells[g].Collider3d.bounds;
                    Vector3 pos = dragObj.transform.position;
                    // Only the card's centre is tested, with strict bounds. If cells overlap, the
                    // last matching group wins.
                    if (pos.x > cell.min.x && pos.x < cell.max.x && pos.y > cell.min.y && pos.y < cell.max.y)
                        group = g;
                }
                int idx = dragObj.GetComponent<ItemAnim>().itemId;
                // Cleared before DropItem, so the next press can start a new drag.
                dragObj = null;
                DropItem(idx, group);
            }
        }

        /// <summary>
        /// Drops the item on the group (-1: on no group). In its own group it is laid into the cell
        /// and counts; anywhere else it flies back to its place, with the failure sound over a wrong
        /// group. Returns whether it was placed.
        /// </summary>
        public bool DropItem(int idx, int group, bool isLoad = false) {
            // Right only when the group matches the group in the item's key.
            if (group < 0 || itemKeys[idx].x != group) {
                items[idx].animToStart = true;
                if (group >= 0)
                    soundControl.PlayNewAudioOnce(soundControl.failureClip);
                return false;
            }
            // Placed items line up in the lower part of the cell at half size.
            Vector2 cell = groupCells[group].Size;
            Vector2 size = items[idx].GetComponent<SunSprite>().Size * 0.5f;
            // How many half-size items fit side by side, at least 1. A cell 200 wide with 60-wide
            // items gives 3, so the fifth item (n = 4) goes to column 1 of the second row.
            int perRow = Mathf.Max(1, (int)(cell.x / size.x));
            // Post-increment: the first item gets slot 0. Items fill from the bottom left, row by
            // row upward.
            int n = placedInGroup[group]++;
            items[idx].isSelected = true;
            // Reparenting keeps the world position, and then the local scale and position are set
            // outright inside the cell.
            items[idx].transform.SetParent(groupCells[group].transform, true);
            items[idx].transform.localScale = Vector3.one * 0.5f;
            items[idx].transform.localPosition = new Vector3(-cell.x / 2 + size.x * (n % perRow + 0.5f), -cell.y / 2 + size.y * (n / perRow + 0.5f), -0.5f);
            // Replayed drops stay silent and leave the count to the single CheckAllCorrect at the
            // end of LoadResult.
            if (!isLoad) {
                soundControl.PlayNewAudioOnce(soundControl.buttonClickUp);
                StopHintHelper();
                CheckAllCorrect();
            }
            return true;
        }

        public bool CheckAllCorrect(bool isLoad = false) {
            int placed = 0;
            foreach (ItemAnim item in items)
                if (item.isSelected)
                    placed++;
            // Each placed item is one star, and the task is done only when every item is placed.
            bool isAll = placed == items.Length;
            SelectedAnswCount = placed;
            NotifyOnNewAnswerGiven(isAll, isLoad);
            return isAll;
        }

        /// <summary>
        /// Saves, for each group, the indices in the group of the items placed there, each followed
        /// by "|" (e.g. "0|2|").
        /// </summary>
        public override void SaveResult() {
            // Nothing is saved in preview or before the task has loaded.
            if (PreviewMode || !_loaded)
                return;
            if (task == null || items == null) {
                Debug.LogWarning("no current task init, can't save result!");
                return;
            }
            var taskResult = new TaskClassifyResult(task.taskId);
            taskResult.answers = new string[task.itemGroups.Length];
            for (int g = 0; g < taskResult.answers.Length; g++)
                taskResult.answers[g] = string.Empty;
            for (int i = 0; i < items.Length; i++)
                if (items[i].isSelected)
                    taskResult.answers[itemKeys[i].x] += itemKeys[i].y + "|";
            SaveCurrentResult(taskResult);
        }

        void LoadResult() {
            if (result == null)
                return;
            currStatus = result.status;
            // The status is still taken, but items are restored only when the saved answers have
            // one entry per group.
            if (result.answers == null || result.answers.Length != task.itemGroups.Length)
                return;
            for (int g = 0; g < result.answers.Length; g++) {
                foreach (string part in (result.answers[g] ?? string.Empty).Split(new[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries)) {
                    int j;
                    // A part that is not a number, or not an index in that group, maps to -1 and
                    // is skipped. The isSelected check skips duplicates.
                    int idx = int.TryParse(part, out j) ? itemKeys.IndexOf(new Vector2Int(g, j)) : -1;
                    if (idx >= 0 && !items[idx].isSelected)
                        DropItem(idx, g, true);
                }
            }
            // A single check after all replayed drops sets the star count and the done state.
            CheckAllCorrect(true);
        }

        /// <summary>The hand drags the first item still lying out into its group.</summary>
        protected override bool AnimHelper() {
            // The base method decides whether a hint may be shown at all.
            if (!base.AnimHelper())
                return false;
            for (int i = 0; items != null && i < items.Length; i++) {
                if (!items[i].isSelected) {
                    // The hand goes from the item to the centre of its group's cell and back to
                    // the item.
                    HandHelper.Instance.AnimHelper(items[i].transform.position, groupCells[itemKeys[i].x].transform.position, items[i].transform.position,
                        "move1(1.0);down(0.5);move2(1.0);upfake(0.5);move3(0.2)");
                    return true;
                }
            }
            // When every item is placed there is nothing left to show, so the hand stops.
            HandHelper.AnimHelperStop();
            return false;
        }
    }
}
