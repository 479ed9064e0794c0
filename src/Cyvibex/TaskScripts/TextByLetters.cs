using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using static Cyvibex.TaskScripts.Common.TaskUtils;

namespace Cyvibex.TaskScripts {

    /// <summary>
    /// A text bubble filled letter by letter: the text is laid out one object per letter, and the letters written
    /// in parentheses ("C(A)T") are missing and shown as placeholders. A blinking cursor marks the missing letter
    /// that receives the next key; a typed letter is coloured correct or incorrect, backspace clears it, and a
    /// callback reports when every missing letter is correct. The typed letters are kept in resultChars.
    /// </summary>
    public class TextByLetters : MonoBehaviour {

        public class VColors {
            public Color bubbleColor, textPhCorrectHex, textPhIncorrectHex, verseHighlightedColor, verseTextColor, verseHighlightedTextColor;
        }

        /// <summary>A run of missing letters: its first char index in the converted text and its letters.</summary>
        public class MissingWord {
            public int startIdx;
            public string word;
            public MissingWord(int startIdx, string word) { this.startIdx = startIdx; this.word = word; }
        }

        const char emptyChar = ' ';

        /// <summary>Size of the bubble around the letters.</summary>
        public Vector2 AreaSize { get; private set; }
        /// <summary>Every missing letter holds its correct letter.</summary>
        public bool isAllCorrectDef { get; private set; }
        /// <summary>The text as laid out, lines split by '\n'.</summary>
        public string VerseFormattedStr;
        public int id;
        /// <summary>One typed char per missing letter in text order, ' ' while empty.</summary>
        public char[] resultChars;
        /// <summary>The missing letter under the cursor, null when none.</summary>
        public GameObject selLtrObj { get; private set; }

        VColors colors;
        bool upperCase;
        string fontName, placeholderSprite;
        TaskMemorizeKeyVerse.View view;
        Action<int, int> onClickLetter;
        Action<bool, bool, int> onCheckAllCorrect;
        Vector2 tailPos;
        GameObject[] letterObjs;
        readonly List<GameObject> missObjs = new List<GameObject>();
        readonly List<SunSprite> placeholders = new List<SunSprite>();
        SunSprite cursor;
        bool cursorOn, showAnswers;
        int selIdx = -1;

        public static TextByLetters CreateInstance(Transform parent, string name, bool upperCase, Vector2 areaSize, Vector2 pos, Anchor anchor,
            VColors colors, string fontName, string placeholderSprite, TaskMemorizeKeyVerse.View view, Action<int, int> onClickLetter, Vector2 tailPos) {
            GameObject go = new GameObject(string.IsNullOrEmpty(name) ? "TextByLetters" : name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = (Vector3)(pos + AnchorCenter(anchor, areaSize));
            TextByLetters t = go.AddComponent<TextByLetters>();
            t.AreaSize = areaSize;
            t.colors = colors ?? new VColors();
            t.upperCase = upperCase;
            t.fontName = fontName;
            t.placeholderSprite = string.IsNullOrEmpty(placeholderSprite) ? (view == TaskMemorizeKeyVerse.View.Default ? "panelCircle" : "primitiv_9s") : placeholderSprite;
            t.view = view;
            t.onClickLetter = onClickLetter;
            t.tailPos = tailPos;
            return t;
        }

        /// <summary>
        /// Lays the text out in the area at the largest font (from fontSizeMaxPc percent of the screen height down)
        /// at which its wrapped lines fit, leaving sizeImproveFactor letter gaps of padding around them, and makes
        /// one object per letter under the parent, centred on pos. The area becomes the size taken. convertStr is
        /// the text without parentheses, verseDiapText the same with '_' for every missing letter.
        /// </summary>
        public static GameObject[] GetAreaSizeByMaxFontSize(GameObject parent, string text, Vector2 pos, ref Vector2 areaSize, float fontSizeMaxPc,
            Vector2 sizeImproveFactor, float widthOffsetPc, out string formatedStr, out string verseDiapText, out string convertStr, out List<MissingWord> missingWords) {
            StringBuilder conv = new StringBuilder(), diap = new StringBuilder();
            missingWords = new List<MissingWord>();
            bool inside = false;
            foreach (char ch in text ?? string.Empty) {
                if (ch == '(') { inside = true; missingWords.Add(new MissingWord(conv.Length, string.Empty)); continue; }
                if (ch == ')') { inside = false; continue; }
                if (inside && !TextUtils.IsSpaceMark(ch)) missingWords[missingWords.Count - 1].word += ch;
                conv.Append(ch);
                diap.Append(inside && !TextUtils.IsSpaceMark(ch) ? '_' : ch);
            }
            missingWords.RemoveAll(w => w.word.Length == 0);
            convertStr = conv.ToString();
            verseDiapText = diap.ToString();
            string[] words = convertStr.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            float fontSize = fontSizeMaxPc > 0f ? CyvibexController.ScreenHeight * fontSizeMaxPc / 100f : areaSize.y * 0.25f;
            List<string> lines = new List<string>();
            float cellW = 0f, cellH = 0f, gap = 0f, lineW = 0f;
            for (int step = 0; step < 40; step++, fontSize *= 0.95f) {
                cellW = fontSize * 0.75f; cellH = fontSize * 1.25f; gap = fontSize * 0.1f;
                Vector2 pad = sizeImproveFactor * gap;
                float maxW = areaSize.x * widthOffsetPc - pad.x * 2f;
                lines.Clear(); lineW = 0f;
                string line = string.Empty;
                foreach (string w in words) {
                    string next = line.Length == 0 ? w : line + " " + w;
                    if (line.Length > 0 && next.Length * (cellW + gap) > maxW) { lines.Add(line); line = w; }
                    else line = next;
                }
                if (line.Length > 0) lines.Add(line);
                foreach (string l in lines) lineW = Mathf.Max(lineW, l.Length * (cellW + gap));
                if (lineW <= maxW && lines.Count * (cellH + gap) <= areaSize.y - pad.y * 2f) break;
            }
            formatedStr = string.Join("\n", lines);
            areaSize = new Vector2(lineW, lines.Count * (cellH + gap)) + sizeImproveFactor * gap * 2f;

            // Letters are laid out over the lines in the order of convertStr, whose single spaces split the words.
            List<GameObject> objs = new List<GameObject>();
            int charIdx = 0;
            for (int li = 0; li < lines.Count; li++) {
                float y = pos.y + (lines.Count - 1) * 0.5f * (cellH + gap) - li * (cellH + gap);
                float x0 = pos.x - lines[li].Length * (cellW + gap) * 0.5f + (cellW + gap) * 0.5f;
                for (int c = 0; c < lines[li].Length; c++) {
                    while (charIdx < convertStr.Length && convertStr[charIdx] == ' ' && lines[li][c] != ' ') charIdx++;
                    if (lines[li][c] != ' ') {
                        GameObject go = new GameObject("ltr_" + charIdx);
                        go.transform.SetParent(parent.transform, false);
                        go.transform.localPosition = new Vector3(x0 + c * (cellW + gap), y, 0f);
                        ItemAnim item = go.AddComponent<ItemAnim>();
                        item.itemId = charIdx;
                        item.tag1 = convertStr[charIdx].ToString();
                        item.text = item.tag1.ToUpperInvariant();
                        ISunText st = UTextCreate.CreateUiTextGO(go, "Text");
                        st.Init(new Vector2(cellW + gap, cellH), fontSize, Color.white, verseDiapText[charIdx].ToString());
                        go.AddComponent<BoxCollider>().size = new Vector3(cellW, cellH, 1f);
                        objs.Add(go);
                    }
                    charIdx++;
                }
            }
            return objs.ToArray();
        }

        /// <summary>
        /// Takes the letter objects in (under lettersParent, or this object when null), keeping their places. With
        /// showAnswers the missing letters start filled with the right letters (unless a saved result is given). The area grows by sizeImproveFactor letter gaps and its
        /// width by widthOffsetPc; with isBubble a bubble of the bubble colour is drawn behind, its tail pointing at tailPos.
        /// </summary>
        public void InitLettersObjs(Transform lettersParent, bool showAnswers, Vector2 sizeImproveFactor, float widthOffsetPc, bool isBubble, GameObject[] letterObjs) {
            this.letterObjs = letterObjs ?? new GameObject[0];
            Transform p = lettersParent != null ? lettersParent : transform;
            float gap = 0f;
            foreach (GameObject ltr in this.letterObjs) {
                ltr.transform.SetParent(p, false);
                ISunText st = ltr.GetComponentInChildren<ISunText>();
                if (!string.IsNullOrEmpty(fontName)) st.SetFont(fontName);
                st.color = colors.verseTextColor;
                gap = st.TextContainerSize.x - ltr.GetComponent<BoxCollider>().size.x;
            }
            this.showAnswers = showAnswers;
            AreaSize = new Vector2(AreaSize.x * widthOffsetPc, AreaSize.y) + sizeImproveFactor * gap;

            if (isBubble && colors.bubbleColor.a > 0f) {
                SunSprite bubble = CreateCustomPanel(transform, new Vector3(0f, 0f, 2f), AreaSize, "panelCircle", 1f);
                bubble.Color = colors.bubbleColor;
                if (tailPos != Vector2.zero && transform.parent != null) {
                    Vector2 d = tailPos - (Vector2)transform.parent.localPosition;
                    float t = Mathf.Min(d.x != 0f ? AreaSize.x * 0.5f / Mathf.Abs(d.x) : float.MaxValue, d.y != 0f ? AreaSize.y * 0.5f / Mathf.Abs(d.y) : float.MaxValue);
                    float side = Mathf.Min(AreaSize.x, AreaSize.y) * 0.3f;
                    SunSprite tail = CreateCustomPanel(transform, new Vector3(d.x * t, d.y * t, 2.1f), Vector2.one * side, "primitiv_9s", 0f);
                    tail.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
                    tail.Color = colors.bubbleColor;
                }
            }
        }

        /// <summary>
        /// Marks the letters of missingWords as missing (placeholders, tappable) and shows the others as in
        /// verseDiapText; letters of resultChars set before (a saved result) are put back.
        /// </summary>
        public void PreProcessingLetterObjects(string verseDiapText, string convertStr, List<MissingWord> missingWords) {
            HashSet<int> missIdxs = new HashSet<int>();
            foreach (MissingWord w in missingWords)
                for (int i = 0, c = w.startIdx; i < w.word.Length && c < convertStr.Length; c++)
                    if (!TextUtils.IsSpaceMark(convertStr[c])) { missIdxs.Add(c); i++; }

            missObjs.Clear();
            placeholders.Clear();
            Vector2 cell = Vector2.zero;
            foreach (GameObject ltr in letterObjs) {
                int ci = ltr.GetComponent<ItemAnim>().itemId;
                ISunText st = ltr.GetComponentInChildren<ISunText>();
                if (!missIdxs.Contains(ci)) {
                    string s = verseDiapText[ci].ToString();
                    st.text = upperCase ? s.ToUpperInvariant() : s;
                    Destroy(ltr.GetComponent<BoxCollider>());
                    continue;
                }
                ltr.name = "ltrMiss_" + missObjs.Count;
                cell = ltr.GetComponent<BoxCollider>().size;
                SunSprite ph = CreateCustomPanel(ltr.transform, new Vector3(0f, 0f, 0.5f), cell, placeholderSprite, 0.5f);
                missObjs.Add(ltr);
                placeholders.Add(ph);
            }

            if (resultChars == null || resultChars.Length != missObjs.Count) {
                resultChars = new char[missObjs.Count];
                for (int i = 0; i < resultChars.Length; i++) resultChars[i] = showAnswers ? missObjs[i].GetComponent<ItemAnim>().tag1[0] : emptyChar;
            }

            cursor = CreateCustomPanel(transform, new Vector3(0f, 0f, 1f), cell * 1.2f, placeholderSprite, 0.5f);
            cursor.Color = colors.verseHighlightedColor;
            cursor.gameObject.SetActive(false);

            for (int i = 0; i < missObjs.Count; i++) Refresh(i);
            CheckAllCorrect(true);
        }

        public void SubscribeOnCheckAllCorrect(Action<bool, bool, int> callback) { onCheckAllCorrect = callback; }

        bool IsCorrect(int i) {
            return char.ToUpperInvariant(resultChars[i]) == missObjs[i].GetComponent<ItemAnim>().text[0];
        }

        /// <summary>Shows the typed char of a missing letter, its placeholder in the correct, incorrect or empty colour.</summary>
        void Refresh(int i) {
            ISunText st = missObjs[i].GetComponentInChildren<ISunText>();
            char ch = resultChars[i];
            string shown = ch == emptyChar ? string.Empty : IsCorrect(i) ? missObjs[i].GetComponent<ItemAnim>().tag1 : ch.ToString();
            st.text = upperCase ? shown.ToUpperInvariant() : shown;
            st.color = (i == selIdx && cursorOn) ? colors.verseHighlightedTextColor : colors.verseTextColor;
            placeholders[i].Color = ch == emptyChar ? Color.white : IsCorrect(i) ? colors.textPhCorrectHex : colors.textPhIncorrectHex;
        }

        void Select(int i) {
            int old = selIdx;
            selIdx = i;
            selLtrObj = i > -1 ? missObjs[i] : null;
            if (selLtrObj != null) cursor.transform.localPosition = new Vector3(selLtrObj.transform.localPosition.x, selLtrObj.transform.localPosition.y, 1f);
            EnableCursor(selLtrObj != null);
            if (old > -1 && old != i) Refresh(old);
        }

        /// <summary>Puts the cursor on the first missing letter after fromIdx (wrapping) that is not correct; null when all are.</summary>
        public GameObject SelectNextLetter(int fromIdx) {
            int n = missObjs.Count;
            for (int k = 1; k <= n; k++) {
                int j = ((fromIdx + k) % n + n) % n;
                if (!IsCorrect(j)) {
                    Select(j);
                    return selLtrObj;
                }
            }
            Select(-1);
            return null;
        }

        public void EnableCursor(bool enable) {
            cursorOn = enable && selLtrObj != null;
            if (cursor != null) cursor.gameObject.SetActive(cursorOn);
            if (selIdx > -1) Refresh(selIdx);
        }

        /// <summary>A key: its letter goes into the selected missing letter; a correct one moves the cursor on.</summary>
        public void OnMouseUpButton(string btnText) {
            if (selIdx < 0 || string.IsNullOrEmpty(btnText))
                return;
            resultChars[selIdx] = btnText[0];
            Refresh(selIdx);
            if (IsCorrect(selIdx))
                SelectNextLetter(selIdx);
            CheckAllCorrect(false);
        }

        /// <summary>Backspace clears the selected letter, or when it is empty the previous one not yet correct.</summary>
        public void OnMouseUpBackSpBtn() {
            if (selIdx < 0)
                return;
            if (resultChars[selIdx] == emptyChar) {
                for (int j = selIdx - 1; j >= 0; j--) {
                    if (!IsCorrect(j)) { Select(j); break; }
                }
            }
            resultChars[selIdx] = emptyChar;
            Refresh(selIdx);
            CheckAllCorrect(false);
        }

        void CheckAllCorrect(bool isLoad) {
            int notCorrect = 0, notSelected = 0;
            for (int i = 0; i < resultChars.Length; i++) {
                if (!IsCorrect(i)) notCorrect++;
                if (resultChars[i] == emptyChar) notSelected++;
            }
            isAllCorrectDef = notCorrect == 0;
            if (onCheckAllCorrect != null)
                onCheckAllCorrect(isAllCorrectDef, isLoad, notSelected);
        }

        public string CreateResultStr() {
            return resultChars == null ? string.Empty : new string(resultChars);
        }

        /// <summary>Blinks the cursor; a tap on a missing letter not yet correct selects it and reports it.</summary>
        public void UpdateThis() {
            if (cursor != null && cursorOn)
            {
                float t = Time.time * 2f % 2f;
                cursor.Alpha = 0.4f + 0.6f * (t > 1f ? 2f - t : t);
            }
            if (!InputS.GetMouseButtonUp(0))
                return;
            RaycastHit hit;
            Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(InputS.mousePosition), out hit, CyvibexController.RayDistance);
            if (hit.collider == null)
                return;
            int i = missObjs.IndexOf(hit.collider.gameObject);
            if (i < 0 || IsCorrect(i))
                return;
            Select(i);
            if (onClickLetter != null)
                onClickLetter(i, id);
        }
    }
}
