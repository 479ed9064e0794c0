using UnityEngine;
using System.Linq;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using Cyvibex.TaskScripts.Common;

namespace Cyvibex.TaskScripts
{
    /// <summary>
    /// Unjumble as a code lock: the upper half holds an empty slot for every letter of the text (its
    /// spaces are gaps), the lower half a key for every letter, jumbled. A tapped key puts its letter
    /// into the first empty slot and goes out; a tapped slot gives its letter back to its key. When all
    /// slots are full the code is judged: the text opens the lock, anything else plays the failure sound.
    /// The keys are the jumbled_text's letters, in its order when keep_answers_order is set.
    /// </summary>
    public class TaskUnjumbleCodelockScript : TaskScript
    {
        const float keySize = 90f;

        TaskUnjumble task;
        string code;
        string keyLetters;
        int[] slotKey;      // the key whose letter stands in each slot, -1 for empty (and for a gap)
        SunSprite[] slots, keys;

        void Start()
        {
            task = (TaskUnjumble)InitCurrentTask();
            if (task == null) return;
            LoadTaskAreas(SetAreas);
        }

        new void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider)
        {
            for (int i = 0; i < areasData.Length; ++i)
                if (areasData[i].name == "work") CreateLock();
            SetTask();
        }

        void CreateLock()
        {
            code = (task.text ?? "").Replace('\n', ' ').Trim();
            string letters = code.Replace(" ", "");
            string jumbled = string.IsNullOrEmpty(task.jumbledText) ? letters : task.jumbledText.Replace(" ", "").Replace("\n", "");
            keyLetters = task.keepAnswersOrder && jumbled.Length == letters.Length ? jumbled : TaskUtils.RandomString(letters);

            Vector2 areaSize = oWorkArea.GetComponent<BoxCollider>().size;
            Rect halfArea = new Rect(0, 0, areaSize.x, areaSize.y / 2f);
            Vector2 spacing = new Vector2(padding * 0.3f, padding * 0.3f);
            Vector2[] slotSizes = code.Select(c => new Vector2(c == ' ' ? keySize / 2f : keySize, keySize)).ToArray();
            Vector2[] slotPos = new Vector2[code.Length], keyPos = new Vector2[keyLetters.Length];
            float slotScale = CalcScaleIcon.GetObjsScaleToFitArea(slotSizes, spacing, halfArea, ref slotPos, spacing, 1f);
            float keyScale = CalcScaleIcon.GetObjsScaleToFitArea(Enumerable.Repeat(Vector2.one * keySize, keyLetters.Length).ToArray(),
                spacing, halfArea, ref keyPos, spacing, 1f);

            slots = new SunSprite[code.Length];
            slotKey = Enumerable.Repeat(-1, code.Length).ToArray();
            for (int i = 0; i < code.Length; i++)
                if (code[i] != ' ')
                    slots[i] = CreateButton("slot_" + i, "", new Vector3(slotPos[i].x, slotPos[i].y + areaSize.y / 4f, -100), slotScale, "block-2");
            keys = new SunSprite[keyLetters.Length];
            for (int k = 0; k < keyLetters.Length; k++)
                keys[k] = CreateButton("key_" + k, keyLetters[k].ToString(), new Vector3(keyPos[k].x, keyPos[k].y - areaSize.y / 4f, -100), keyScale, "block-1");

            LoadResult();
        }

        SunSprite CreateButton(string name, string letter, Vector3 pos, float scale, string spriteName)
        {
            var spr = SunSprite.CreateSpriteFromCollection(name, oWorkArea.transform, Vector2.one * keySize, "FrameCollection", spriteName, true, false);
            spr.transform.localPosition = pos;
            spr.transform.localScale = Vector3.one * scale;
            ISunText letterText = UTextCreate.CreateUiTextGO(spr.gameObject, "letter");
            letterText.transf.localPosition = new Vector3(0, 0, -2);
            letterText.color = ColorUtils.HexToColor("#6E3000FF");
            letterText.TextContainerSize = Vector2.one * keySize;
            letterText.FontSize(keySize * 0.6f);
            letterText.text = letter;
            return spr;
        }

        /// <summary>A saved code is entered again, letter by letter, from the keys still free.</summary>
        void LoadResult()
        {
            TaskUnjumbleResult result = null;
            try { result = LessonResult.GetTaskResult(task) as TaskUnjumbleResult; } catch { result = null; }
            if (result == null || result.words == null || result.words.Length != code.Length) return;
            currStatus = result.status;
            for (int i = 0; i < code.Length; i++) {
                if (slots[i] == null || string.IsNullOrEmpty(result.words[i])) continue;
                for (int k = 0; k < keys.Length; k++)
                    if (keys[k].gameObject.activeSelf && keyLetters[k] == result.words[i][0]) { SetSlot(i, k); break; }
            }
            Judge(true);
        }

        void Update()
        {
            if (!InitBaseTaskUpdate(false, true)) return;
            if (!InputS.GetMouseButtonDown(0)) return;
            RaycastHit hit;
            if (!Physics.Raycast(mainCamera.ScreenPointToRay(posMouse), out hit, RayDistance)) return;
            string name = hit.collider.name;
            if (name.StartsWith("key_")) PressKey(int.Parse(name.Substring(4)));
            else if (name.StartsWith("slot_")) ClearSlot(int.Parse(name.Substring(5)));
        }

        /// <summary>The tap on a key: its letter goes into the first empty slot; a full lock is judged.</summary>
        public void PressKey(int key)
        {
            int slot = 0;
            while (slot < code.Length && (slots[slot] == null || slotKey[slot] > -1)) slot++;
            if (slot == code.Length || !keys[key].gameObject.activeSelf) return;
            soundControl.PlayNewAudioOnce(soundControl.buttonClickDown);
            SetSlot(slot, key);
            if (slot == code.Length - 1 || Enumerable.Range(slot + 1, code.Length - slot - 1).All(i => slots[i] == null || slotKey[i] > -1)) Judge(false);
        }

        /// <summary>The tap on a filled slot: the letter goes back to its key.</summary>
        public void ClearSlot(int slot)
        {
            if (slots[slot] == null || slotKey[slot] == -1) return;
            soundControl.PlayNewAudioOnce(soundControl.buttonClickUp);
            keys[slotKey[slot]].gameObject.SetActive(true);
            slotKey[slot] = -1;
            slots[slot].GetComponentInChildren<ISunText>().text = "";
        }

        void SetSlot(int slot, int key)
        {
            slotKey[slot] = key;
            slots[slot].GetComponentInChildren<ISunText>().text = keyLetters[key].ToString();
            keys[key].gameObject.SetActive(false);
        }

        void Judge(bool isLoad)
        {
            bool isDone = string.Concat(Enumerable.Range(0, code.Length).Select(i => slots[i] == null ? " " : slotKey[i] == -1 ? "_" : keyLetters[slotKey[i]].ToString())) == code;
            if (!isDone && !isLoad) soundControl.PlayNewAudioOnce(soundControl.failureClip);
            SelectedAnswCount = isDone ? 1 : 0;
            NotifyOnNewAnswerGiven(isDone, isLoad);
        }

        /// <summary>The letter in each slot, "" for an empty slot and for a gap.</summary>
        public override void SaveResult()
        {
            if (PreviewMode || !_loaded || slots == null) return;
            TaskUnjumbleResult res = new TaskUnjumbleResult(task.taskId, task.view);
            res.words = Enumerable.Range(0, code.Length).Select(i => slots[i] == null || slotKey[i] == -1 ? "" : keyLetters[slotKey[i]].ToString()).ToArray();
            SaveCurrentResult(res);
        }
    }
}
