using System;
using System.Collections;
using UnityEngine;

namespace Friends2d
{
    /// <summary>
    /// A speech bubble in the middle of the mini-game camera, or over a character: a text and,
    /// for a question, the buttons Yes (0) and No (1). Made by MainController.
    /// </summary>
    public class BubbleText : MCtrl
    {
        private TextMesh bubbleText;
        private GameObject[] buttons;
        private Action<int> onButton;
        private Coroutine hideCo;

        private void Awake()
        {
            bubbleText = gameObject.AddComponent<TextMesh>();
            buttons = new GameObject[2];
            string[] captions = { "Да", "Нет" };
            for (int i = 0; i < buttons.Length; i++)
            {
                int btnNum = i;
                buttons[i] = new GameObject("Button" + i);
                buttons[i].transform.SetParent(transform, false);
                buttons[i].AddComponent<TextMesh>().text = LocalizationM.Translate(captions[i]);
                buttons[i].AddComponent<BoxCollider>();
                buttons[i].AddComponent<ClickHelper>().SubscribeOnClick(() =>
                {
                    onButton?.Invoke(btnNum);
                });
            }
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Shows text over target (null: the screen's middle). Unanswered, the bubble gives -1
        /// to the callback after showTime seconds.
        /// </summary>
        public void ShowBubble(Transform target, bool isQuestion, string text, Action<int> callback, int showTime)
        {
            gameObject.SetActive(true);
            var pos = target != null ? transform.parent.InverseTransformPoint(target.position) + new Vector3(0, ScreenHeight * 0.15f, 0) : Vector3.zero;
            transform.localPosition = new Vector3(pos.x, pos.y, 5); // in front of the camera and its game menu
            bubbleText.text = LocalizationM.Translate(text);
            onButton = callback;
            var btnSize = new Vector3(ScreenWidth * 0.15f, ScreenHeight * 0.08f, 1);
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i].SetActive(isQuestion);
                buttons[i].transform.localPosition = new Vector3((i == 0 ? -1 : 1) * btnSize.x * 0.6f, -ScreenHeight * 0.1f, -0.1f);
                buttons[i].GetComponent<BoxCollider>().size = btnSize;
            }
            if (hideCo != null)
            {
                StopCoroutine(hideCo);
            }
            hideCo = StartCoroutine(WaitAnswerIe(showTime));
        }

        public void HideBubble()
        {
            if (hideCo != null)
            {
                StopCoroutine(hideCo);
                hideCo = null;
            }
            onButton = null;
            gameObject.SetActive(false);
        }

        private IEnumerator WaitAnswerIe(float showTime)
        {
            yield return new WaitForSeconds(showTime);
            hideCo = null;
            if (onButton != null)
            {
                onButton(-1);
            }
            else
            {
                HideBubble();
            }
        }
    }
}
