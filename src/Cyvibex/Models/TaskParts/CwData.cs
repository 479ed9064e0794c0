/*
 * Reads one crossword entry: its number, clue, grid column and row, whether it starts shown, and
 * the word with its preset letters. Braces in the word mark letters to preset. The constructor
 * strips the braces and records positions in the stripped word.
 */
using System.Collections.Generic;
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using SimpleJSON;
using UnityEngine;

namespace Cyvibex.Models.TaskParts
{
    public class CwData : TaskPart
    {
        public int id;
        public int number;
        public string word;
        public string description;
        public float iCol;
        public float iRow;
        public bool shown;

        public int[] presetLettersIdxs;

        public CwData()
        {
        }

        public CwData(Task t, JSONNode obj)
        {
            task = t;
            id = obj["id"].AsInt;
            number = obj["number"].AsInt;
            // word_v2 wins when it is non-empty; otherwise the plain word key is used.
            string wordWithStressMark = obj["word_v2"].Value;
            if (string.IsNullOrEmpty(wordWithStressMark))
                wordWithStressMark = obj["word"].Value;

            word = TextUtils.PreprocessText(wordWithStressMark);  // filtering unsupported chars

            List<int> idxsArr = new List<int>();
            string tempWordStr = "";
            // lastIdx counts the braces passed so far, so i - lastIdx turns a position in the
            // marked string into one in the stripped word. In "a{bc}d", 'c' sits at 3 and maps to
            // 2 in "abcd".
            int lastIdx = 0;
            bool isStress = false;
            for (int i = 0; i < word.Length; i++)
            {
                if (word[i] == '{')
                {
                    idxsArr.Add(i - lastIdx); // the stressed letter comes after stress mark, so we mark the next letter index
                    lastIdx++;
                    isStress = true;
                    continue;
                }
                if (word[i] == '}')
                {
                    lastIdx++;
                    isStress = false;
                    continue;
                }
                tempWordStr += word[i];
                if (isStress)
                    idxsArr.Add(i - lastIdx);
            }

            // From here on, word holds no braces, and presetLettersIdxs index into this stripped
            // form.
            word = tempWordStr;
            presetLettersIdxs = idxsArr.ToArray();

            description = TextUtils.PreprocessText(obj["description"].Value);
            shown = obj["shown"].AsBool;
            // Column and row are kept as floats, so fractional grid positions pass through
            // unchanged.
            iCol = obj["position"]["col"].AsFloat;
            iRow = obj["position"]["row"].AsFloat;
        }
    }
}
