using System;
using Cyvibex.Controllers;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.Handlers
{
    /// <summary>
    /// The task thumbnails of a lesson: slot 0 is the first screen, then one slot per starred task,
    /// then the result screen. A subclass lays them out (a strip or a wheel) and moves the selection;
    /// the selected slot is reported with its task index.
    /// </summary>
    public abstract class ThumbnailsWidgetBase : CyvibexController
    {
        public const int firstScreenTaskIdx = -1;

        public TaskThumbnailControllerBase[] thumbControllers;
        public bool IsEnabledInput = true;
        protected int[] slotTaskIdxs;
        protected int selectedIdx;
        protected Vector2 thumbSize;
        Action<int, int> onSelectItem;

        public int CurrentSelectedIdx => selectedIdx;

        public int ThumbnailsCount => thumbControllers != null ? thumbControllers.Length : 0;

        public AnswerItems GetCurrAnswerItems => thumbControllers != null ? thumbControllers[selectedIdx].AnswerItems : null;

        /// <summary>Makes the thumbnails (with their star rows when isAnswerItems) as children of the parent, laid out at zero.</summary>
        protected void CreateThumbnails(Transform parent, bool isAnswerItems)
        {
            int[] tasks = _LessonNavigation.GetTasksListForThumnails();
            int count = tasks.Length + 2;
            thumbSize = new Vector2(padding * 10, padding * 8);
            thumbControllers = new TaskThumbnailControllerBase[count];
            slotTaskIdxs = new int[count];
            for (int i = 0; i < count; i++)
            {
                // The thumbnail is its frame: a bordered sprite hanging from its top centre, which the controller colours.
                var go = SunSprite.CreateSpriteFromCollection("thumb_" + i, parent, thumbSize, "TaskCollection", "thumbBorder", false, false, 0.5f, 1f, TaskUtils.Anchor.UpperCenter).gameObject;
                var ctrl = go.AddComponent<TaskThumbnailControllerNew>();
                if (i == 0)
                {
                    slotTaskIdxs[i] = firstScreenTaskIdx;
                    ctrl.InitializeAsFirstScreen(thumbSize, false, slotTaskIdxs[i]);
                }
                else if (i == count - 1)
                {
                    slotTaskIdxs[i] = LessonNavigation.resultScreenTaskIdx;
                    ctrl.InitializeAsResult(thumbSize, false, slotTaskIdxs[i]);
                }
                else
                {
                    slotTaskIdxs[i] = tasks[i - 1];
                    ctrl.Initialize(thumbSize, _LessonScene.lesson.GetTaskByIndex(tasks[i - 1]), isAnswerItems, slotTaskIdxs[i]);
                }
                // The item reads the controller's size when it wakes, so it comes after the controller.
                go.AddComponent<ThumbnailItem>().taskIdx = slotTaskIdxs[i];
                thumbControllers[i] = ctrl;
            }
            RefreshAllStatus();
        }

        public void RefreshAllStatus()
        {
            if (thumbControllers != null) TaskThumbnailControllerBase.RefreshAllThumbnailsStatus(thumbControllers);
        }

        /// <summary>The slot of the task; a task without a thumbnail gives the nearest slot before it.</summary>
        public int GetItemIdxFromTaskIdx(int taskIdx)
        {
            int idx = 0;
            for (int i = 0; i < slotTaskIdxs.Length; i++)
                if (slotTaskIdxs[i] <= taskIdx) idx = i;
            return idx;
        }

        /// <summary>Moves to the task's slot at once and returns the slot.</summary>
        public int SetToTaskIdx(int taskIdx)
        {
            int idx = GetItemIdxFromTaskIdx(taskIdx);
            MoveToItem(idx, true);
            SetSelected(idx);
            return idx;
        }

        public void AnimToTaskIdx(int taskIdx)
        {
            MoveToItem(GetItemIdxFromTaskIdx(taskIdx), false);
        }

        public void GoToNextItem()
        {
            if (selectedIdx < ThumbnailsCount - 1) MoveToItem(selectedIdx + 1, false);
        }

        public void GoToPrevItem()
        {
            if (selectedIdx > 0) MoveToItem(selectedIdx - 1, false);
        }

        /// <summary>The first-screen thumbnail shows the lesson's picture.</summary>
        public void SetFirstThumbIcon(Texture2D texture)
        {
            if (texture != null && thumbControllers != null) thumbControllers[0].CreateThumbnailIcon(texture, true);
        }

        /// <summary>Only the thumbnail of the task gets the bordered "current" effect.</summary>
        public void SetEffectForThumbBorded(int taskIdx)
        {
            int idx = GetItemIdxFromTaskIdx(taskIdx);
            for (int i = 0; i < ThumbnailsCount; i++) thumbControllers[i].EffectOnCurrentSelect(i == idx);
        }

        /// <summary>The callback gets the selected slot's task index and the slot.</summary>
        public void SubscribeOnSelectItem(Action<int, int> callback)
        {
            onSelectItem = callback;
        }

        protected void SetSelected(int idx)
        {
            idx = Mathf.Clamp(idx, 0, ThumbnailsCount - 1);
            if (idx == selectedIdx) return;
            selectedIdx = idx;
            onSelectItem?.Invoke(slotTaskIdxs[idx], idx);
        }

        public abstract void CompleteAnimToTask();

        protected abstract void MoveToItem(int idx, bool instantly);
    }
}
