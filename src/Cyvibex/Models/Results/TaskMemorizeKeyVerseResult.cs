/*
 * Holds the text and the selected text of a memorize-key-verse task, plus a count of additional
 * points. Reading passes both strings through TextUtils.CleanTextFromQuotesAndDot, while writing
 * stores them as they are, so the cleaning happens only on the way in.
 */
using System;
using Cyvibex.Models.Results;
using Cyvibex.Models;
using Cyvibex.Utils;
using SimpleJSON;

namespace Cyvibex.Models.Results
{
    #region TaskMemorizeKeyVerse Result
    public class TaskMemorizeKeyVerseResult : TaskResult
    {
        #region Variables
        public string text = String.Empty;
        public string selected = String.Empty;
        public int additionalPoints;
        #endregion

        public TaskMemorizeKeyVerseResult()
        {

        }
        
        public TaskMemorizeKeyVerseResult(int taskId_)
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
                this.text = TextUtils.CleanTextFromQuotesAndDot(result["text"].Value);
                this.selected = TextUtils.CleanTextFromQuotesAndDot(result["selected"].Value);
                // Truncated from a float, so 4.8 gives 4. A missing key gives 0.
                this.additionalPoints = (int)result["additional_points"].AsFloat;
            }
        }

        public override string ToJson()
        {
            JSONNode root = JSONNode.Parse(base.ToJson());
            JSONNode result = root["result"];

            // All three keys are written on every call, even when empty or zero.
            result["text"] = this.text;
            result["selected"] = this.selected;
            result["additional_points"] = this.additionalPoints;

            return root.ToString();
        }
        #endregion
    }
    #endregion
}
