using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Cyvibex.TaskScripts.Common;
using UnityEngine;

namespace Cyvibex.TaskScripts.FindWords
{
    /// <summary>
    /// The text of a word search with its words to find left out: each "[word]" of the text is a blank (dashes,
    /// after the first letter when it is shown, or the word itself dimmed when the words are shown). A found
    /// word is typed into its blank letter by letter, in the link colour. A text taller than its area scrolls
    /// by dragging.
    /// </summary>
    public class TextWithMissingWords : MonoBehaviour
    {
        const float typeDelay = 0.06f;

        /// <summary>The words to find, in the order of the text.</summary>
        public string[] words { get; private set; }

        readonly List<string> parts = new List<string>();   // text pieces, parts[i] before blank i, one more after the last
        int[] typed;                                          // letters shown in each blank
        ISunText sunText;
        Vector2 areaSize;
        string linkColor;
        bool showFirstLetter, showWords;
        float scroll;
        bool dragging;
        Vector3 lastMouse;
        Action onStartType, onEndType;

        public void SubscribOnStartTypeEffect(Action callback) { onStartType = callback; }
        public void SubscribOnEndTypeEffect(Action callback) { onEndType = callback; }

        public static TextWithMissingWords CreateInstance(Transform parent, string text, bool isScrolling, float padding, TaskUtils.Anchor alignment,
            string linkColor, Color fontColor, bool showFirstLetter, bool showWords)
        {
            var go = new GameObject("TextWithMissingWords");
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextWithMissingWords>();
            t.linkColor = string.IsNullOrEmpty(linkColor) ? null : linkColor;
            t.showFirstLetter = showFirstLetter;
            t.showWords = showWords;
            t.areaSize = TaskUtils.GetObjSize(parent.gameObject);
            t.Split(text ?? "");
            t.sunText = UTextCreate.CreateUiTextGO(go, "Text", false, isScrolling);
            t.sunText.Init(new Vector2(t.areaSize.x - 2f * padding, t.areaSize.y), 36f, fontColor, "", TaskUtils.AnchorToTextAlignment(alignment),
                new Vector2(0.5f, 1f));
            t.Refresh();
            // The text box grows to the text's height, its top at the top of the area.
            t.sunText.TextContainerSize = new Vector2(t.sunText.TextContainerSize.x, Mathf.Max(t.sunText.preferredHeight, t.areaSize.y));
            t.SetScroll(0f);
            return t;
        }

        /// <summary>Cuts the text at its "[word]" blanks.</summary>
        void Split(string text)
        {
            var found = new List<string>();
            int pos = 0;
            while (true)
            {
                int open = text.IndexOf('[', pos), close = open < 0 ? -1 : text.IndexOf(']', open + 1);
                if (close < 0) break;
                parts.Add(text.Substring(pos, open - pos));
                found.Add(text.Substring(open + 1, close - open - 1).Trim());
                pos = close + 1;
            }
            parts.Add(text.Substring(pos));
            words = found.ToArray();
            typed = new int[words.Length];
        }

        string Blank(int i)
        {
            string w = words[i];
            int n = typed[i];
            if (n >= w.Length) return linkColor != null ? UTextCreate.ColorOpenTag + linkColor + ">" + w + UTextCreate.ColorCloseTag : "<b>" + w + "</b>";
            string shown = w.Substring(0, n);
            if (n == 0 && showFirstLetter && w.Length > 0) shown = w.Substring(0, 1);
            if (showWords) return shown + "<color=#00000040>" + w.Substring(shown.Length) + UTextCreate.ColorCloseTag;
            return shown + new string('_', w.Length - shown.Length);
        }

        void Refresh()
        {
            var sb = new StringBuilder(parts[0]);
            for (int i = 0; i < words.Length; i++) sb.Append(Blank(i)).Append(parts[i + 1]);
            sunText.text = sb.ToString();
        }

        /// <summary>The word of this index is found: typed into its blank, or written at once while a result loads.</summary>
        public void SetWordDescriptions(int idx, bool isLoading)
        {
            if (idx < 0 || idx >= words.Length) return;
            if (isLoading)
            {
                typed[idx] = words[idx].Length;
                Refresh();
                return;
            }
            StartCoroutine(TypeIe(idx));
        }

        IEnumerator TypeIe(int idx)
        {
            if (onStartType != null) onStartType();
            ScrollToBlank(idx);
            while (typed[idx] < words[idx].Length)
            {
                typed[idx]++;
                Refresh();
                yield return new WaitForSeconds(typeDelay);
            }
            if (onEndType != null) onEndType();
        }

        /// <summary>Scrolls the first blank not filled yet into the area.</summary>
        public void SetWordDescrPositionInVisibleArea()
        {
            for (int i = 0; i < words.Length; i++)
                if (typed[i] < words[i].Length)
                {
                    ScrollToBlank(i);
                    return;
                }
        }

        void ScrollToBlank(int idx)
        {
            int start = 0;
            for (int i = 0; i < idx; i++) start += parts[i].Length + words[i].Length;
            start += parts[idx].Length;
            // The char's y below the text's top, put in the middle of the area.
            float y = -sunText.GetCharPosition(start).y;
            SetScroll(y - areaSize.y / 2f);
        }

        void SetScroll(float value)
        {
            float max = Mathf.Max(0f, sunText.TextContainerSize.y - areaSize.y);
            scroll = Mathf.Clamp(value, 0f, max);
            sunText.transf.localPosition = new Vector3(0f, areaSize.y / 2f + scroll, -1f);
        }

        /// <summary>A drag inside the area moves the text up and down.</summary>
        public void UpdateScroll()
        {
            var cam = CyvibexController.mainCamera != null ? CyvibexController.mainCamera.GetComponent<Camera>() : null;
            if (Input.GetMouseButtonDown(0) && cam != null)
            {
                Vector3 p = transform.parent.InverseTransformPoint(cam.ScreenToWorldPoint(Input.mousePosition));
                dragging = Mathf.Abs(p.x) <= areaSize.x / 2f && Mathf.Abs(p.y) <= areaSize.y / 2f;
                lastMouse = Input.mousePosition;
            }
            else if (dragging && Input.GetMouseButton(0))
            {
                float dy = (Input.mousePosition.y - lastMouse.y) * (Screen.height > 0 ? CyvibexController.ScreenHeight / Screen.height : 1f);
                lastMouse = Input.mousePosition;
                SetScroll(scroll + dy);
            }
            else dragging = false;
        }
    }
}
