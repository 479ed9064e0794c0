/*
 * Holds a map task's selections string and result-strings array, mapped to "selections" and
 * "resultStrs" in the result JSON. ToJson writes both keys on every call, with an empty array when
 * the field is null, so a read after a write yields a zero-length array instead of null.
 */
using Cyvibex.Models.Results;
using Cyvibex.Models;
using Cyvibex.Utils;
using SimpleJSON;

namespace Cyvibex.Models.Results
{
    #region TaskMap Result
    public class TaskMapResult : TaskResult
    {
        #region Variables

        public string selections;
        public string[] textByLettersRes;
        #endregion


        public TaskMapResult()
        {
        }

        public TaskMapResult(int taskId_)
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
                // A missing key gives an empty string.
                this.selections = result["selections"].Value;

                JSONNode textByLettersResJSON = result["resultStrs"];
                if (textByLettersResJSON != null && textByLettersResJSON.IsArray)
                {
                    // The array is allocated again on each read. A missing key keeps the previous
                    // array.
                    textByLettersRes = new string[textByLettersResJSON.AsArray.Count];

                    for (int i = 0; i < textByLettersResJSON.AsArray.Count; i++)
                    {
                        if (i < this.textByLettersRes.Length)
                        {
                            this.textByLettersRes[i] = textByLettersResJSON.AsArray[i].Value;
                        }
                    }
                }
            }
        }

        public override string ToJson()
        {
            JSONNode root = JSONNode.Parse(base.ToJson());
            JSONNode result = root["result"];
            result["selections"] = this.selections;
            JSONNode textByLettersResJSON = new JSONArray();
            result["resultStrs"] = textByLettersResJSON;
            if (this.textByLettersRes != null)
            {
                for (int i = 0; i < this.textByLettersRes.Length; i++)
                {
                    textByLettersResJSON.Add(this.textByLettersRes[i]);
                }
            }
            return root.ToString();
        }
        #endregion
    }
    #endregion
}
