/*
 * Holds the last reward of a dummy task, read from "last_reward" in the result JSON and written
 * back only when it is above zero.
 */
using Cyvibex.Models.Results;
using Cyvibex.Utils;
using SimpleJSON;

namespace Cyvibex.Models.Results
{
    #region TaskDummy Result
    public class TaskDummyResult : TaskResult
    {
        #region Properties

        public int lastReward; 
        #endregion

        public TaskDummyResult()
        {
        }

        public TaskDummyResult(int taskId_)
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
                JSONNode lastRewardJSON = result["last_reward"];
                // A missing or non-numeric value leaves lastReward unchanged.
                if (lastRewardJSON != null && lastRewardJSON.IsNumber)
                {
                    this.lastReward = lastRewardJSON.AsInt;
                }
            }
        }

        public override string ToJson()
        {
            // A reward of zero or less returns the base JSON untouched, so reading it back keeps
            // whatever lastReward the reader already holds.
            if (this.lastReward > 0)
            {
                JSONNode root = JSONNode.Parse(base.ToJson());
                root["result"]["last_reward"] = lastReward;
                return root.ToString();
            }
            else
                return base.ToJson();
        }
        #endregion
    }
    #endregion
}
