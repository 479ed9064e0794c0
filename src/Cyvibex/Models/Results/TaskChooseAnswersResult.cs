/*
 * Stores the answers chosen in a choose-answers task as ids, along with a play time, an audio path
 * and an answers string, and maps them to and from the task's "result" JSON. The string
 * constructor reads "answer_ids" from the top level of the JSON. UpdateFromJson reads it from
 * inside "result", after the base class has read, and only while taskId is non-zero. answerInxs is
 * neither read nor written here.
 */
using System;
using Cyvibex.Models.Results;
using Cyvibex.Utils;
using SimpleJSON;

namespace Cyvibex.Models.Results
{
	#region TaskChooseAnswers Result
	public class TaskChooseAnswersResult : TaskResult
    {
        #region Variables
        //ids of choosed answers
        public int[] answerIds;
        public float playTime;
        public string playAudioPath;
        public string answersStr;
        public int[] answerInxs;
        #endregion

        public TaskChooseAnswersResult()
        {
        }

        public TaskChooseAnswersResult(int taskId_)
		{
            this.taskId = taskId_;
		}

        public TaskChooseAnswersResult(int taskId_, int[] answerIds_)
        {
            this.taskId = taskId_;
            this.answerIds = answerIds_;
        }

        /// <summary>
        /// Unlike UpdateFromJson, this does not call the base class or look under "result", and
        /// taskId stays 0.
        /// </summary>
        public TaskChooseAnswersResult(string json)
        {
            JSONNode root = JSONNode.Parse(json);
			JSONNode answersArr = root["answer_ids"];
            if(answersArr != null && answersArr.IsArray)
			{
                this.answerIds = new int[answersArr.AsArray.Count];
                for(int i = 0; i < this.answerIds.Length; i++)
				{
                    // Ids are read as floats and truncated, so 3.0 and 3.7 both give 3.
                    this.answerIds[i] = (int)answersArr.AsArray[i].AsFloat;
				}
			}
        }

        #region TaskResult Overrided Functions
        public override void UpdateFromJson(string json)
        {
            base.UpdateFromJson(json);
            JSONNode root = JSONNode.Parse(json);

            if (this.taskId == 0)
                return;

            JSONNode result = root["result"];
            if (result != null)
            {
                JSONNode answersArr = result["answer_ids"];
                // A missing or empty array keeps the previous answerIds.
                if (answersArr != null && answersArr.IsArray && answersArr.AsArray.Count > 0)
                {
                    answerIds = new int[answersArr.AsArray.Count];
                    for (int i = 0; i < answersArr.AsArray.Count; i++)
                    {
                        answerIds[i] = (int)answersArr.AsArray[i].AsFloat;
                    }
                }
                // A missing play_time reads as 0.
                playTime = result["play_time"].AsFloat;
                playAudioPath = result["play_audio_path"];
                JSONNode answersStrJSON = result["answers_str"];
                // answersStr is replaced only when the key holds a JSON string.
                if (answersStrJSON.IsString)
                    answersStr = answersStrJSON.Value;
            }
        }

        public override string ToJson()
        {
            JSONNode root = JSONNode.Parse(base.ToJson());

            JSONNode result = root["result"];

            JSONNode answersJSON = new JSONArray();
            result["answer_ids"] = answersJSON;
            // "answer_ids" is always written; with null answerIds it is an empty array.
            if (answerIds != null)
            {
                for (int i = 0; i < answerIds.Length; i++)
                {
                    answersJSON.Add(answerIds[i]);
                }
            }
            // A zero play time and an empty audio path are omitted. answers_str is assigned
            // unconditionally.
            if (this.playTime > 0)
                result["play_time"] = this.playTime;
            if (!String.IsNullOrEmpty(this.playAudioPath))
                result["play_audio_path"] = this.playAudioPath;
            result["answers_str"] = this.answersStr;

            return root.ToString();
        }

        #endregion
    }
	#endregion
}
