/*
 * Sort task result that stores the chosen order as an int array. The array is read from and
 * written to result.answers on top of the base fields.
 */
using SimpleJSON;
using System;

namespace Cyvibex.Models.Results
{
    [Serializable]
    public class TaskSortResult : TaskResult
    {
        public int[] answers;

        public TaskSortResult()
        {
        }

        public TaskSortResult(int taskId_)
        {
            taskId = taskId_;
        }

        public override void UpdateFromJson(string json)
        {
            base.UpdateFromJson(json);

            var resultRoot = JSONNode.Parse(json);
            var resultObj = resultRoot["result"];

            if (resultObj != null)
            {
                var answersArr = resultObj["answers"];

                if (answersArr != null && answersArr.IsArray)
                {
                    // Values are read as floats and truncated. A fresh array replaces the old one,
                    // while a missing answers key keeps the old array.
                    answers = new int[answersArr.AsArray.Count];

                    for (int i = 0; i < answers.Length; i++)
                    {
                        answers[i] = (int)answersArr.AsArray[i].AsFloat;
                    }
                }
            }
        }

        public override string ToJson()
        {
            // Adds to the result object that base.ToJson creates empty when the task resolves.
            var root = JSON.Parse(base.ToJson());
            var resultRoot = root["result"];

            // A null or empty array writes no answers key, so reading that JSON back leaves
            // answers unchanged rather than empty.
            if (answers != null && answers.Length > 0)
            {
                var answersArr = new JSONArray();

                for (int i = 0; i < answers.Length; i++)
                {
                    answersArr.Add(answers[i]);
                }

                resultRoot["answers"] = answersArr;
            }

            return root.ToString();
        }
    }

}
