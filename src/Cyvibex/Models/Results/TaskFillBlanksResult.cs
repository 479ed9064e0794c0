/*
 * Keeps the text entered into each blank, a reward per blank and a scroll position for a
 * fill-blanks task. UpdateFromJson clears both lists and refills them from "fills" and "rewards".
 * ToJson writes both arrays and the scroll position on every call, so what it writes mirrors the
 * lists as they are.
 */
using Cyvibex.Models.Results;
using Cyvibex.Models;
using Cyvibex.Utils;
using System.Collections.Generic;
using SimpleJSON;

namespace Cyvibex.Models.Results
{
    #region TaskFillBlanks Result
    public class TaskFillBlanksResult : TaskResult
    {
        #region Variables

        public List<string> fills = new List<string>();
        public List<int> rewards = new List<int>();
        public float scrollPos;
        #endregion

        public TaskFillBlanksResult()
        {
        }

        public TaskFillBlanksResult(int taskId_)
        {
            this.taskId = taskId_;
        }

        #region TaskResult Overrided Functions
        public override void UpdateFromJson(string json)
        {
            base.UpdateFromJson(json);
            JSONNode root = JSONNode.Parse(json);

            // Both lists are cleared before the "result" check, so JSON without "result" leaves
            // them empty while scrollPos keeps its value.
            this.fills.Clear();
            this.rewards.Clear();
            JSONNode result = root["result"];
            if (result != null)
            {
                JSONNode fillsJSON = result["fills"];
                if (fillsJSON != null && fillsJSON.IsArray)
                {
                    for (int i = 0; i < fillsJSON.AsArray.Count; i++)
                    {
                        this.fills.Add(fillsJSON.AsArray[i].Value);
                    }
                }

                JSONNode rewardsJSON = result["rewards"];
                if (rewardsJSON != null && rewardsJSON.IsArray)
                {
                    for(int i = 0; i < rewardsJSON.AsArray.Count; i++)
                    {
                        this.rewards.Add(rewardsJSON[i].AsInt);
                    }
                }

                JSONNode scrollJSON = result["scroll_pos"];
                // A missing or non-numeric scroll_pos keeps the previous scrollPos.
                if (!scrollJSON.IsNull && scrollJSON.IsNumber)
                {
                    this.scrollPos = scrollJSON.AsFloat;
                }
            }
        }

        public override string ToJson()
        {
            JSONNode root = JSONNode.Parse(base.ToJson());
            JSONNode result = root["result"];

            JSONNode fillsJSON = new JSONArray();
            JSONNode rewardsJSON = new JSONArray();
            result["fills"] = fillsJSON;
            result["rewards"] = rewardsJSON;
            for (int i = 0; i < this.fills.Count; i++)
            {
                // Index -1 appends in SimpleJSON. Null fills become empty strings, so the array
                // keeps one entry per fill: ["a", null] is written as ["a", ""].
                fillsJSON[-1] = (this.fills[i] == null ? "" : this.fills[i]);
            }

            if(this.rewards.Count > 0)
            {
                for(int i = 0; i < this.rewards.Count; i++)
                {
                    rewardsJSON[-1] = this.rewards[i];
                }
            }

            // Written even when it is 0.
            result["scroll_pos"] = this.scrollPos;
            return root.ToString();
        }
        #endregion
    }
    #endregion
}
