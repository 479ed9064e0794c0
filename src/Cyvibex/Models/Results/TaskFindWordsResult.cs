/*
 * Stores a find-words task's selections as a single string, copied from and to "selections" in the
 * result JSON after the base class's own fields.
 */
using Cyvibex.Models.Results;
using Cyvibex.Models;
using Cyvibex.Utils;
using SimpleJSON;

namespace Cyvibex.Models.Results
{
    #region TaskFindWords Result
    public class TaskFindWordsResult : TaskResult
    {
        #region Variables

        public string selections;
        #endregion

        public TaskFindWordsResult()
        {
        }

        public TaskFindWordsResult(int taskId_)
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
                // A missing key gives an empty string. A missing "result" keeps the old value.
                this.selections = result["selections"].Value;
            }
        }

        public override string ToJson()
        {
            JSONNode root = JSONNode.Parse(base.ToJson());
            root["result"]["selections"] = this.selections;
            return root.ToString();
        }
        #endregion
    }
    #endregion
}
