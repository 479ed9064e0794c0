/*
 * Records which words were marked in a mark-words task: a count, one bool per word and a color
 * string per mark. UpdateFromJson clears both lists, then refills them from "selects" and
 * "selectsColors". ToJson writes the count and both arrays on every call. The two lists are read
 * and written independently, so nothing here keeps their lengths equal.
 */
using Cyvibex.Models.Results;
using Cyvibex.Models;
using Cyvibex.Utils;
using System.Collections.Generic;
using SimpleJSON;

namespace Cyvibex.Models.Results
{
    #region TaskMarkWords Result
    public class TaskMarkWordsResult : TaskResult
    {
        #region Variables

        public int selCount = 0;
        public List<bool> selects = new List<bool>();
        public List<string> selectsColors = new List<string>();
        #endregion

        public TaskMarkWordsResult()
        {

        }

        public TaskMarkWordsResult(int taskId_)
        {
            this.taskId = taskId_;
        }

        #region TaskResult Overrided Functions
        public override void UpdateFromJson(string json)
        {
            base.UpdateFromJson(json);

            // Cleared before parsing and before the "result" check, so JSON without "result"
            // empties both lists but leaves selCount unchanged.
            this.selects.Clear();
            this.selectsColors.Clear();

            JSONNode root = JSONNode.Parse(json);
            JSONNode result = root["result"];

            if (result != null)
            {
                // Read as a float and truncated, so 2.9 gives 2. A missing key gives 0.
                this.selCount = (int)result["sel_count"].AsFloat;
                JSONNode selectsArr = result["selects"];
                if (selectsArr != null && selectsArr.IsArray)
                {
                    for(int i = 0; i < selectsArr.AsArray.Count; i++)
                    {
                        // Each element is converted with AsBool, so every array entry adds one
                        // item regardless of its JSON type.
                        this.selects.Add(selectsArr.AsArray[i].AsBool);
                    }
                }

                JSONNode selectsColorsArr = result["selectsColors"];
                if(selectsColorsArr != null && selectsColorsArr.IsArray)
                {
                    for(int i = 0; i < selectsColorsArr.AsArray.Count; i++)
                    {
                        selectsColors.Add(selectsColorsArr.AsArray[i].Value);
                    }
                }
            }
        }

        public override string ToJson()
        {
            JSONNode root = JSONNode.Parse(base.ToJson());
            JSONNode result = root["result"];
            // Written even when 0.
            result["sel_count"] = this.selCount;

            JSONNode selectsArr = new JSONArray();
            result["selects"] = selectsArr;
            if(this.selects != null)
            {
                for(int i = 0; i < this.selects.Count; i++)
                {
                    selectsArr.Add(this.selects[i]);
                }
            }

            JSONNode selectsColorsArr = new JSONArray();
            result["selectsColors"] = selectsColorsArr;
            if(this.selectsColors != null)
            {
                for(int i = 0; i < this.selectsColors.Count; i++)
                {
                    selectsColorsArr.Add(this.selectsColors[i]);
                }
            }
            return root.ToString();
        }
        #endregion
    }
    #endregion
}
