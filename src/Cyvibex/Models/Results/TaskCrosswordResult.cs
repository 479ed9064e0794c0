/*
 * Holds a crossword task's typed words as id and word pairs, and converts them to and from JSON
 * under "result" then "words". AddWord keeps at most one entry per id, so the list never holds two
 * words with the same id. UpdateFromJson runs the base parse first and rebuilds the list only when
 * the parsed JSON has a "result" node. ToJson takes the base JSON and adds a new "words" array
 * built from the list.
 */
using System.Collections.Generic;
using SimpleJSON;

namespace Cyvibex.Models.Results
{
    #region TaskCrossword Result
    /// <summary>
    /// Crossword state: the letters typed in each word, keyed by the word's index, with spaces for
    /// empty cells.
    /// </summary>
    public class TaskCrosswordResult : TaskResult
    {
        #region Variables
        public List<CrosswordWordResultPart> words = new List<CrosswordWordResultPart>();
        #endregion

        public TaskCrosswordResult()
        {
        }

        public TaskCrosswordResult(int taskId_)
        {
            this.taskId = taskId_;
        }

        /// <summary>
        /// A word with the same id replaces the earlier one.
        /// </summary>
        public void AddWord(int id, string word)
        {
            // Removing before adding keeps ids unique, and a replaced word moves to the end of the
            // list: adding ids 1, 2 and then 1 again gives the order 2, 1.
            words.RemoveAll(w => w.id == id);
            CrosswordWordResultPart part = new CrosswordWordResultPart();
            // Each part keeps a reference back to the result that owns it.
            part.result = this;
            part.id = id;
            part.word = word;
            words.Add(part);
        }

        /// <summary>
        /// Null when nothing was typed in that word.
        /// </summary>
        public CrosswordWordResultPart GetWord(int id)
        {
            return words.Find(w => w.id == id);
        }

        #region TaskResult Overrided Functions
        public override void UpdateFromJson(string json)
        {
            base.UpdateFromJson(json);
            JSONNode root = JSONNode.Parse(json);
            JSONNode result = root["result"];

            if (result != null)
            {
                // Clearing first means a result whose "words" is missing or not an array leaves
                // the list empty instead of keeping the old entries.
                words.Clear();
                JSONNode wordsArr = result["words"];
                if (wordsArr != null && wordsArr.IsArray)
                {
                    for (int i = 0; i < wordsArr.AsArray.Count; i++)
                    {
                        // Going through AddWord means duplicate ids in the JSON collapse to the
                        // last one read.
                        AddWord(wordsArr.AsArray[i]["id"].AsInt, wordsArr.AsArray[i]["word"].Value);
                    }
                }
            }
        }

        public override string ToJson()
        {
            JSONNode root = JSONNode.Parse(base.ToJson());
            JSONNode wordsArr = new JSONArray();
            // The array is attached before it is filled, and the words added to it later still
            // appear in the output.
            root["result"]["words"] = wordsArr;
            for (int i = 0; i < words.Count; i++)
            {
                JSONNode wordObj = new JSONObject();
                wordObj["id"] = words[i].id;
                wordObj["word"] = words[i].word;
                wordsArr.Add(wordObj);
            }
            return root.ToString();
        }
        #endregion
    }
    #endregion
}
