/*
 * Holds an animated-story task's outcome: a selections string and an array of result strings, both
 * stored under the "result" object of the task JSON. UpdateFromJson lets the base class read its
 * own part first, then copies "selections" and "resultStrs". ToJson starts from the base class's
 * JSON and adds the same two keys, so a write followed by a read gives back the same values.
 */
using System;
using Cyvibex.Models.Results;
using SimpleJSON;

namespace Cyvibex.Models.Results
{
    #region TaskAnimatedStory Result
    public class TaskAnimatedStoryResult : TaskResult
    {
        #region Variables

        public string selections = String.Empty;
        public string[] textByLettersRes;
        #endregion

        public TaskAnimatedStoryResult()
        {
        }

        public TaskAnimatedStoryResult(int taskId_)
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
                // A missing "selections" key gives an empty string through SimpleJSON's Value, not
                // null.
                selections = result["selections"].Value;

                JSONNode textByLettersResJSON = result["resultStrs"];
                if (textByLettersResJSON != null && textByLettersResJSON.IsArray)
                {
                    // The array is allocated again on every read, so earlier entries are replaced.
                    // If "resultStrs" is absent, the previous array is kept.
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
            // When selections is empty and the array is null, the base JSON is returned untouched,
            // with neither key written.
            if (!String.IsNullOrEmpty(this.selections) || this.textByLettersRes != null)
            {
                JSONNode root = JSONNode.Parse(base.ToJson());
                JSONNode result = root["result"];
                result["selections"] = this.selections;
                // When selections is set but the array is null, an empty "resultStrs" array is
                // still written. Reading that back gives a zero-length array instead of null.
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
			else
				return base.ToJson();
		}
        #endregion
    }
    #endregion
}
