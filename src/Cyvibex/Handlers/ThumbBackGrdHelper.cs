using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using UnityEngine;

namespace Cyvibex.Handlers
{
    /// <summary>
    /// The star row on a thumbnail background of the navigation panel: one star per answer of the
    /// background's task, filled as many as the task's result has selected.
    /// </summary>
    public class ThumbBackGrdHelper : CyvibexController
    {
        AnswerItems answerItems;
        Task shownTask;

        /// <summary>For a background that belongs to one task: the row is made once and only refilled.</summary>
        public void RefreshAnwrItemsSelected(bool isDone, Task task)
        {
            if (task == null) return;
            if (answerItems == null) CreateRow(task);
            FillRow(isDone, task);
        }

        /// <summary>For the one background shared by all tasks: the row is made again whenever the task changes.</summary>
        public void RefreshAnwrItemsSelected1(bool isDone, Task task)
        {
            if (task != shownTask)
            {
                if (answerItems != null) Destroy(answerItems.gameObject);
                answerItems = null;
                shownTask = task;
                if (task == null) return;
                CreateRow(task);
            }
            FillRow(isDone, task);
        }

        public void SetActiveAnswersObj(bool value)
        {
            if (answerItems != null) answerItems.gameObject.SetActive(value);
        }

        void CreateRow(Task task)
        {
            Vector2 size = GetComponent<tk2dSlicedSprite>() != null ? GetComponent<tk2dSlicedSprite>().dimensions : new Vector2(ScreenWidth, padding * 10);
            // The row is 60% of the background wide and sits along its bottom edge.
            Vector2 rowSize = new Vector2(size.x * 0.6f, padding * 3.5f);
            answerItems = AnswerItems.Init(transform, rowSize, new Vector3(0, -size.y / 2 + rowSize.y, -1), true);
            answerItems.SetAnswerCount(task.AnswerStarsCount, -1);
        }

        void FillRow(bool isDone, Task task)
        {
            TaskResult result = LessonResult.GetTaskResult(task);
            answerItems.SetAnswerSelected(result != null ? result.selectedThumbStarsCount : 0, task.minAnswerCount, isDone);
        }
    }
}
