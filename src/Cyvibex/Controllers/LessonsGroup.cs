/*
 * Opens one shared panel over the home screen. The panel lays out the icons of a group of lessons
 * in centred rows and closes when its dark cover is tapped. Instance creates the panel on demand,
 * and CreateIconsList fills it. The created icon controllers are kept so that
 * GetLessonIconController can find one by lesson. Close and OnDestroy clear the shared reference,
 * so the next Instance call builds a fresh panel.
 */
using System.Collections.Generic;
using Cyvibex.Handlers;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using DG.Tweening;
using UnityEngine;

namespace Cyvibex.Controllers
{
    /// <summary>
    /// The panel that opens over the home screen when a grouped lesson's icon is tapped: the icons of
    /// the group's lessons in rows on a dark cover. While it is open the home screen does not scroll; a
    /// tap on the cover closes it.
    /// </summary>
    public class LessonsGroup : CyvibexController
    {
        /// <summary>
        /// This is the open panel, or null when none is open.
        /// </summary>
        static LessonsGroup instance;
        readonly List<LessonIconController> icons = new List<LessonIconController>();
        SunSprite overlay;

        public static bool IsInstance => instance != null;

        public static LessonsGroup Instance
        {
            get
            {
                if (instance == null)
                {
                    var go = new GameObject("LessonsGroup");
                    go.transform.SetParent(objectsTrf, false);
                    go.transform.localPosition = new Vector3(0, 0, -30);
                    instance = go.AddComponent<LessonsGroup>();
                }
                return instance;
            }
        }

        /// <summary>Shows the lessons' icons, growing out of the tapped icon.</summary>
        public void CreateIconsList(Transform fromIcon, int[] lessonNumbers)
        {
            overlay = TaskUtils.OverlayFadeIn(transform, 1f, 0.6f, 0.3f);
            // Tapping the cover closes the whole panel.
            overlay.gameObject.AddComponent<ButtonS>().SubscribeOnButtonClick((int id) => Close());
            // There is at least one column, so the division and modulo below are never by zero.
            int cols = Mathf.Max(1, LessonIconUI.IconsColumnCount);
            float stepX = LessonIconUI.LessonIconWidth + LessonIconUI.IconPaddingX;
            float stepY = LessonIconUI.LessonIconWidth * LessonIconUI.IconAspect + LessonIconUI.IconPaddingY;
            // Rounded up: 5 lessons in 3 columns make (5 + 2) / 3 = 2 rows.
            int rows = (lessonNumbers.Length + cols - 1) / cols;
            for (int i = 0; i < lessonNumbers.Length; i++)
            {
                Lesson lesson = Lesson.GetLessonByNumber(lessonNumbers[i]);
                // A missing lesson is skipped but keeps its slot, because positions come from i.
                if (lesson == null) continue;
                int row = i / cols, col = i % cols;
                int inRow = Mathf.Min(cols, lessonNumbers.Length - row * cols);
                // Each row is centred on its own length. With 5 lessons and 3 columns, row 0 sits
                // at x -1, 0, 1 and y +0.5, and row 1 sits at x -0.5, 0.5 and y -0.5, in steps.
                var pos = new Vector3((col - (inRow - 1) / 2f) * stepX, ((rows - 1) / 2f - row) * stepY, 0);
                var icon = LessonIconController.CreateInstance(transform, lesson, i, pos, false, true, true);
                if (fromIcon != null)
                {
                    // The icon starts at the tapped icon's world position and slides to its slot
                    // over 0.3 seconds.
                    icon.transform.position = fromIcon.position;
                    icon.transform.DOLocalMove(pos, 0.3f);
                }
                icons.Add(icon);
            }
        }

        public LessonIconController GetLessonIconController(Lesson lesson)
        {
            // A match needs the same number and language. The result is null when none matches.
            return icons.Find(c => c != null && c.Lesson != null && c.Lesson.number == lesson.number && c.Lesson.language == lesson.language);
        }

        void Close()
        {
            TaskUtils.DestroyTrf(transform, false, 0.2f);
            // The reference is cleared at once, not after the 0.2-second delayed destroy, so a new
            // Instance call made meanwhile gets a new panel.
            instance = null;
        }

        void OnDestroy()
        {
            // The reference is cleared only if it still points to this panel, so a newer panel
            // stays registered.
            if (instance == this) instance = null;
        }
    }
}
