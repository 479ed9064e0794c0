using DG.Tweening;
using UnityEngine;

namespace Cyvibex.TaskScripts
{
    /// <summary>
    /// The ink pot beside the text input: it bobs when typing starts and dips a little with each
    /// next letter, as if the pen were dipped in it.
    /// </summary>
    public class animInkpot : MonoBehaviour
    {
        Vector3 defScale = Vector3.zero;

        void Remember()
        {
            if (defScale == Vector3.zero) defScale = transform.localScale;
            transform.DOKill(true);
        }

        public void animStart()
        {
            Remember();
            transform.DOPunchScale(defScale * 0.2f, 0.5f);
        }

        public void animNext()
        {
            Remember();
            transform.DOPunchRotation(new Vector3(0, 0, 10f), 0.3f);
        }
    }
}
