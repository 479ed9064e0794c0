using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Cyvibex.IO;
using Cyvibex.Utils;
using Cyvibex.TaskScripts.Common;
using Cyvibex.TaskScripts.UnjumbleLetters;

namespace Cyvibex.TaskScripts
{
    /// <summary>
    /// Unjumble letters: every word of the text is a row of letter blocks in jumbled order. The child
    /// drags a block along its row; the drop slot takes it and the blocks between move up one. A row
    /// in order turns over (WordRowScript2) and counts as one answer; the task is done when all rows are.
    /// The images view is the same with the images' words, each row with its picture on the left.
    /// </summary>
    public class TaskUnjumbleLettersScript : TaskScript
    {
        protected const float letterSize = 90f;
        const float rowPosZ = -100f;

        protected TaskUnjumble task;
        protected TaskUnjumbleResult result;
        // Per row: the word to make, the jumbled order shown ("" for a row shown solved), the
        // colour of its top faces, its group, whether it starts a new line and whether it counts.
        protected List<string> rowWords = new List<string>(), rowJumbled = new List<string>(), rowColors = new List<string>();
        protected List<int> rowGroups = new List<int>();
        protected List<bool> rowNewLine = new List<bool>(), rowCounts = new List<bool>();

        protected WordRowScript2[] rows;
        List<Transform>[] rowTiles;
        float[] rowX0;
        LetterScript dragLetter;
        Vector3 dragShift;

        void Start()
        {
            task = (TaskUnjumble)InitCurrentTask();
            if (task == null) return;
            LoadTaskAreas(SetAreas);
        }

        new void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider)
        {
            for (int i = 0; i < areasData.Length; ++i)
                if (areasData[i].name == "work") CreateRows(areasData[i].itemsAlignment);
            SetTask();
        }

        /// <summary>A word in braces is given: shown solved and not counted.</summary>
        protected virtual void CollectRows()
        {
            string[] saved = result != null ? result.words : null;
            List<string> words = new List<string>();
            List<bool> newLines = new List<bool>();
            if (task.view == TaskUnjumble.View.Images && task.fbImages != null) {
                foreach (var img in task.fbImages) { words.Add(img.word); newLines.Add(true); }
            } else if (!string.IsNullOrEmpty(task.text)) {
                foreach (var line in task.text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                    var lineWords = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int j = 0; j < lineWords.Length; j++) {
                        words.Add(lineWords[j]);
                        newLines.Add(j == 0 || task.lineView == TaskUnjumble.LineView.Words);
                    }
                }
            } else if (task.words != null) {
                words.AddRange(task.words);
                newLines.AddRange(task.words.Select(w => true));
            }
            for (int i = 0; i < words.Count; i++) {
                bool given = words[i].IndexOf('{') > -1;
                string word = words[i].Replace("{", "").Replace("}", "");
                // A saved row is kept only as long as the word; "" there means it was solved.
                string jumbled = given ? "" : saved != null && saved.Length == words.Count && saved[i] != null
                    && (saved[i] == "" || saved[i].Length == word.Length) ? saved[i] : Jumble(word);
                AddRow(word, jumbled, null, 0, newLines[i], !given);
            }
        }

        protected void AddRow(string word, string jumbled, string color, int group, bool newLine, bool counts)
        {
            rowWords.Add(word); rowJumbled.Add(jumbled); rowColors.Add(color);
            rowGroups.Add(group); rowNewLine.Add(newLine); rowCounts.Add(counts);
        }

        /// <summary>The word's letters shuffled, tried again while they come out in order.</summary>
        protected static string Jumble(string word)
        {
            string s = TextUtils.Shuffle(word);
            for (int n = 0; s == word && n < 10; n++) s = TextUtils.Shuffle(word);
            return s;
        }

        void CreateRows(TaskUtils.Anchor alignment)
        {
            try { result = LessonResult.GetTaskResult(task) as TaskUnjumbleResult; } catch { result = null; }
            if (result != null) currStatus = result.status;
            CollectRows();

            bool withPics = task.view == TaskUnjumble.View.Images;
            float step = letterSize + padding * 0.2f;
            int count = rowWords.Count;
            Vector2[] sizes = new Vector2[count], positions = new Vector2[count];
            for (int i = 0; i < count; i++)
                sizes[i] = new Vector2(step * (rowWords[i].Length + (withPics ? 2 : 0)) - padding * 0.2f, letterSize);
            Vector2 areaSize = oWorkArea.GetComponent<BoxCollider>().size;
            float scale = CalcScaleIcon.GetObjsScaleToFitArea(sizes, new Vector2(padding, padding * 0.5f),
                new Rect(0, 0, areaSize.x, areaSize.y), ref positions, new Vector2(padding, padding), 1f, alignment, rowNewLine.ToArray());

            GameObject letterPrefab = CreateLetterPrefab();
            rows = new WordRowScript2[count];
            rowTiles = new List<Transform>[count];
            rowX0 = new float[count];
            for (int i = 0; i < count; i++) {
                var rowObj = new GameObject("row_" + i);
                rowObj.transform.SetParent(oWorkArea.transform, false);
                rowObj.transform.localPosition = new Vector3(positions[i].x + (withPics ? step * scale : 0), positions[i].y, rowPosZ);
                rowObj.transform.localScale = Vector3.one * scale;
                rows[i] = rowObj.AddComponent<WordRowScript2>();
                rows[i].CreateLetters(new Rect(0, 0, 0, letterSize), letterPrefab, rowWords[i], rowJumbled[i], rowColors[i], 0,
                    new Vector2(padding * 0.2f, padding * 0.2f), letterSize, 0, i, rowGroups[i], 1f);
                rowTiles[i] = rowObj.GetComponentsInChildren<LetterScript>().OrderBy(l => l.inxLetter).Select(l => l.transform).ToList();
                rowX0[i] = -(rowWords[i].Length - 1) * step / 2f;
                if (withPics && !string.IsNullOrEmpty(task.fbImages[i].imagePath)) {
                    Transform picParent = rowObj.transform;
                    float picX = rowX0[i] - step * 1.5f;
                    Storage.GetTexture(task.fbImages[i].imagePath, (Texture2D tex) => {
                        if (tex != null && picParent != null)
                            SunSprite.CreateSpriteFromTexture("pic", picParent, Vector2.one * letterSize * 1.5f, tex).transform.localPosition = new Vector3(picX, 0, 0);
                    });
                }
            }
            Destroy(letterPrefab);
            if (result != null) Judge(true);
        }

        /// <summary>
        /// The block WordRowScript2 copies: a face with its letter (letterMesh) and a top face turned
        /// up that shows when the solved row turns over, plus the trigger named "check" by the row.
        /// </summary>
        GameObject CreateLetterPrefab()
        {
            var letterObj = new GameObject("letter");
            letterObj.transform.SetParent(oWorkArea.transform, false);
            letterObj.transform.localPosition = new Vector3(0, -ScreenHeight * 2, 0);
            letterObj.AddComponent<LetterScript>();
            var face = SunSprite.CreateSpriteFromCollection("faceSpr", letterObj.transform, Vector2.one * letterSize, "FrameCollection", "block-1", true, false);
            CreateLetterText(face.gameObject, "letterMesh");
            var top = SunSprite.CreateSpriteFromCollection("topSpr", face.transform, Vector2.one * letterSize, "FrameCollection", "block-2");
            top.transform.localEulerAngles = new Vector3(90, 0, 0);
            top.transform.localPosition = new Vector3(0, letterSize / 2f, letterSize / 2f);
            CreateLetterText(top.gameObject, "tMesh");
            var check = new GameObject("check");
            check.transform.SetParent(letterObj.transform, false);
            check.AddComponent<scheck>();
            var trigger = check.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(letterSize * 0.5f, letterSize * 0.5f, letterSize);
            return letterObj;
        }

        static void CreateLetterText(GameObject parent, string name)
        {
            ISunText letterText = UTextCreate.CreateUiTextGO(parent, name);
            letterText.transf.localPosition = new Vector3(0, 0, -2);
            letterText.color = ColorUtils.HexToColor("#6E3000FF");
            letterText.TextContainerSize = Vector2.one * letterSize;
            letterText.FontSize(letterSize * 0.6f);
        }

        void Update()
        {
            isCanAnimHelper = dragLetter == null;
            if (!InitBaseTaskUpdate(false, true)) return;

            if (InputS.GetMouseButtonDown(0) && dragLetter == null) {
                RaycastHit hit;
                if (Physics.Raycast(mainCamera.ScreenPointToRay(posMouse), out hit, RayDistance)) {
                    var letter = hit.collider.GetComponentInParent<LetterScript>();
                    // Blocks of a solved row are renamed by the row and can't be picked.
                    if (letter != null && letter.name == "ltr" + letter.inxWord) {
                        dragLetter = letter;
                        dragLetter.Dragged = true;
                        dragShift = letter.transform.position - posDrag;
                        soundControl.PlayNewAudioOnce(soundControl.buttonClickDown);
                    }
                }
            } else if (InputS.GetMouseButtonUp(0) && dragLetter != null) {
                int row = dragLetter.inxWord;
                int slot = Mathf.Clamp(Mathf.RoundToInt((dragLetter.transform.localPosition.x - rowX0[row]) / dragLetter.stepLetter), 0, rowTiles[row].Count - 1);
                dragLetter.Dragged = false;
                soundControl.PlayNewAudioOnce(soundControl.buttonClickUp);
                MoveLetter(row, rowTiles[row].IndexOf(dragLetter.transform), slot);
                dragLetter = null;
            }

            if (dragLetter != null)
                dragLetter.transform.position = new Vector3(posDrag.x + dragShift.x, posDrag.y + dragShift.y, dragLetter.transform.parent.position.z - letterSize);
        }

        /// <summary>
        /// The drop of a dragged block: the block at slot from goes to slot to of the row, the ones
        /// between move one slot towards from. Then the rows are judged.
        /// </summary>
        public void MoveLetter(int row, int from, int to)
        {
            var tiles = rowTiles[row];
            Transform tile = tiles[from];
            if (tile.name != "ltr" + row) return;
            tiles.RemoveAt(from);
            tiles.Insert(to, tile);
            for (int k = 0; k < tiles.Count; k++) {
                var letter = tiles[k].GetComponent<LetterScript>();
                letter.StartXpos = rowX0[row] + k * letter.stepLetter;
                tiles[k].localPosition = new Vector3(letter.StartXpos, letter.StartYpos, letter.StartZpos);
            }
            Judge(false);
        }

        /// <summary>The letters of the row in slot order.</summary>
        protected string CurrentOrder(int row)
        {
            return string.Concat(rowTiles[row].Select(t => t.GetComponentInChildren<ISunText>().text));
        }

        void Judge(bool isLoad)
        {
            int correctCount = 0;
            bool allCorrect = true;
            for (int i = 0; i < rows.Length; i++) {
                bool isCorrect = rows[i].isCorrect || rows[i].CheckCorrect(!isLoad);
                if (isCorrect && rowCounts[i]) correctCount++;
                allCorrect &= isCorrect;
            }
            SelectedAnswCount = correctCount;
            NotifyOnNewAnswerGiven(allCorrect, isLoad);
        }

        public override void SaveResult()
        {
            if (PreviewMode || !_loaded || rows == null) return;
            TaskUnjumbleResult res = new TaskUnjumbleResult(task.taskId, task.view);
            FillResult(res);
            SaveCurrentResult(res);
        }

        /// <summary>Each row's letters as they stand, "" for a solved row.</summary>
        protected virtual void FillResult(TaskUnjumbleResult res)
        {
            res.words = new string[rows.Length];
            for (int i = 0; i < rows.Length; i++) res.words[i] = rows[i].isCorrect ? "" : CurrentOrder(i);
        }
    }
}
