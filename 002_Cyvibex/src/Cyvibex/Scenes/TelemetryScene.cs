using UnityEngine;
using Cyvibex.Models.Results;

namespace Cyvibex.Scenes
{
    /// <summary>The teacher's panel with a lesson run's data: lesson, language and progress.</summary>
    public class TelemetryScene : MonoBehaviour
    {
        string runText = string.Empty;
        TextMesh label;

        public void FillRunData(Lesson lesson, string locale)
        {
            runText = lesson == null ? "No lesson (" + locale + ")" :
                "#" + lesson.number + " " + lesson.title + " (" + locale + ")\n" + Mathf.RoundToInt(LessonResult.GetProgress(lesson.number)) + "%";
        }

        public void Show()
        {
            if (label == null)
            {
                var go = new GameObject("TelemetryText");
                go.transform.SetParent(transform, false);
                label = go.AddComponent<TextMesh>();
            }
            label.text = runText;
            gameObject.SetActive(true);
        }
    }
}
