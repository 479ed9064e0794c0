/*
 * Keeps the words entered in a first-letter task as a string array, mapped to the "words" array of
 * the result JSON. The base class reads and writes its own part first.
 */
using Cyvibex.Models.Results;
using Cyvibex.Utils;
using SimpleJSON;

namespace Cyvibex.Models.Results
{
    #region TaskFirstLetter Result
    public class TaskFirstLetterResult : TaskResult
    {
        #region Variables

        public string[] words;
        #endregion

        public TaskFirstLetterResult()
        {
        }

        public TaskFirstLetterResult(int taskId_)
        {
            this.taskId = taskId_;
        }

        #region TaskResult Overrided Functions
        public override void UpdateFromJson(string json)
        {
            base.UpdateFromJson(json);
            JSONNode root = JSONNode.Parse(json);
            JSONNode result = root["result"];

            if (result != null)
            {
                JSONNode wordsArr = result["words"];
                // A missing key leaves words unchanged. An empty array gives a zero-length array.
                if (wordsArr != null && wordsArr.IsArray)
                {
                    this.words = new string[wordsArr.AsArray.Count];
                    for (int i = 0; i < words.Length; i++)
                    {
                        this.words[i] = wordsArr.AsArray[i].Value;
                    }
                }
            }
        }

        public override string ToJson()
        {
            JSONNode root = JSONNode.Parse(base.ToJson());
            JSONNode result = root["result"];

            // Null or empty words omit the key, so a later read keeps the reader's current words.
            if(this.words != null && this.words.Length > 0)
            {
                JSONNode wordsJSON = new JSONArray();
                for (int i = 0; i < words.Length; i++)
                {
                    wordsJSON.Add(words[i]);
                }
                result["words"] = wordsJSON;
            }
            return root.ToString();
        }
        #endregion
    }
    #endregion
}
