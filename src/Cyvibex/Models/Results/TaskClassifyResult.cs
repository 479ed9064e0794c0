/*
 * Keeps a classify task's answers as a string array, read from and written to the "answers" array
 * of the result JSON after the base class has handled its own part.
 */
using Cyvibex.Models.Results;
using Cyvibex.Models;
using SimpleJSON;

namespace Cyvibex.Models.Results
{
    #region TaskClassify Result
    public class TaskClassifyResult : TaskResult
    {
        #region variables
        public string[] answers;
        #endregion

        public TaskClassifyResult()
        {

        }

        public TaskClassifyResult(int taskId_)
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
                JSONNode answersArr = result["answers"];
                // A missing key keeps the previous answers. An empty array gives a zero-length
                // array.
                if (answersArr != null && answersArr.IsArray)
                {
                    this.answers = new string[answersArr.AsArray.Count];
                    for (int i = 0; i < answers.Length; i++)
                    {
                        this.answers[i] = answersArr.AsArray[i].Value;
                    }
                }
            }
        }

        public override string ToJson()
        {
            JSONNode root = JSONNode.Parse(base.ToJson());
            JSONNode result = root["result"];

            // Null or empty answers omit the key, so a later read of this JSON leaves the object's
            // existing answers untouched.
            if(this.answers != null && this.answers.Length > 0)
            {
                JSONNode answersJSON = new JSONArray();
                for (int i = 0; i < answers.Length; i++)
                {
                    answersJSON.Add(answers[i]);
                }
                result["answers"] = answersJSON;
            }
            return root.ToString();
        }
        #endregion
    }
    #endregion
}
