using System.Collections;
using UnityEngine;
using Cyvibex.Handlers;
using Cyvibex.Utils;

namespace Cyvibex.TaskScripts
{
    /// <summary>
    /// Memorize-the-key-verse task, sea battle view: the same hidden verse, but the letters lie face
    /// down in a sea of cells, one cell for each letter to type plus the remaining letters (and the
    /// random one). A shot at the cell holding the next letter is a hit: the cell shows its letter for
    /// good and the verse opens it. Any other shot is a miss: the letter shows for a moment and hides
    /// again, so the child has to remember where it lies.
    /// </summary>
    public class TaskSeaBattleScript : TaskMemorizeKeyVerseScript
    {
        private bool[] hit;

        /// <summary>Every letter gets its own cell (repeats too), shuffled.</summary>
        protected override string KeyLetters(string need, string extra)
        {
            hit = new bool[need.Length + extra.Length];
            return TextUtils.Shuffle(need + extra);
        }

        protected override bool KeysShown
        {
            get { return false; }
        }

        /// <summary>The first cell not yet hit that holds the letter.</summary>
        protected override int KeyIndex(char letter)
        {
            for (int i = 0; i < keys.Length; i++)
                if (!hit[i] && keys[i] == letter) return i;
            return -1;
        }

        protected override void Press(int idx, bool isLoad)
        {
            if (hit[idx]) return;
            ISunText label = keyTiles[idx].GetComponentInChildren<ISunText>();
            hit[idx] = Answer(keys[idx], isLoad);
            label.Visible = true;
            if (hit[idx])
            {
                keyTiles[idx].Color = ColorUtils.cyvibexColors[CyvibexColors.Green];
                keyTiles[idx].GetComponent<ButtonS>().Enabled = false;
            }
            else
            {
                Flash(keyTiles[idx], false);
                StartCoroutine(HideLetterIe(label));
            }
        }

        private IEnumerator HideLetterIe(ISunText label)
        {
            yield return new WaitForSeconds(0.8f);
            label.Visible = false;
        }
    }
}
