/*
 * Keeps the single text string of an input-text task, mapped to the "text" key of the result JSON
 * after the base class has handled its part.
 */
using Cyvibex.Models.Results;
using Cyvibex.Utils;
using SimpleJSON;

namespace Cyvibex.Models.Results
{
    #region TaskInputText Result
    public class TaskInputTextResult : TaskResult
    {
        #region Variables

        public string text;
        #endregion

        public TaskInputTextResult()
        {
        }

        public TaskInputTextResult(int taskId_)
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
                // A missing "result" keeps the old text. A missing "text" key gives an empty
                // string.
                this.text = result["text"].Value;
            }
        }

        public override string ToJson()
        {
            JSONNode root = JSONNode.Parse(base.ToJson());
            root["result"]["text"] = this.text;
            return root.ToString();
        }
        #endregion
    }
    #endregion
}
