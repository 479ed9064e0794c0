/*
 * Models the stored outcome of a lesson task and converts it to and from JSON. TaskResult reads
 * the common fields: id, type, view type, status, score, answer counts, hash and version. When
 * writing, it resolves its Task from the lesson so that the identity fields come from the task.
 * Subclasses call the base methods first and then read or add their own entries inside the nested
 * result object. Result parts are attached to a TaskResult through their result field.
 */
using Cyvibex.Models.LessonParts;
using Cyvibex.Models.Tasks;
using SimpleJSON;
using System;
using UnityEngine;
using Task = Cyvibex.Models.Tasks.Task;

namespace Cyvibex.Models.Results
{
    public class TaskResult
    {
        public enum Status
        {
            Opened, FullyViewed, Done,
            Error // a group stores it as FullyViewed (LessonScene)
        }

        public int taskId;

        public string taskType;

        /// <summary>
        /// Filled only when reading task_version; ToJson writes the resolved task's own version
        /// instead of this field.
        /// </summary>
        public LessonVersion taskVersion;

        public Lesson lesson;
        /// <summary>
        /// Raw JSON last passed to UpdateFromJson; ToJson returns it unchanged when no Task can be
        /// resolved.
        /// </summary>
        public string originalJsonString;
        public int selectedAnswCount;
        public int correctAnswCount;
        public int selectedThumbStarsCount;
        public int taskProgressPc;
        public int currentBestResult;

        /// <summary>
        /// Backing field for the a_score property.
        /// </summary>
        protected int _a_score;
        protected Status _status;
        protected Task task;


        #region Properties

        public string taskViewType = "";

        /// <summary>
        /// Gets the task score.
        /// </summary>
        /// <value>The score.</value>
        public int a_score
        {
            set
            {
                _a_score = value;
            }
            get
            {
                return _a_score;
            }
        }

        /// <summary>
        /// Gets the status of task.
        /// </summary>
        /// <value>The status.</value>
        public Status status
        {
            set
            {
                _status = value;
            }
            get
            {
                return _status;
            }
        }

        #endregion

        /// <summary>
        /// Written to JSON only when non-empty.
        /// </summary>
        public string taskJsonHash = string.Empty;

        public TaskResult()
        {
        }

        public virtual string ToJson()
        {
            // Falls back to the scene's current lesson when none is attached. The task found here
            // is cached in the field, so the lookup runs only while task is null.
            var lessonLocal = lesson == null && CyvibexController._LessonScene != null ? CyvibexController._LessonScene.lesson : lesson;
            if(task == null)
                task = lessonLocal?.GetTaskById(taskId);

            var root = JSON.Parse("{}");
            var resultString = string.IsNullOrEmpty(originalJsonString) ? "{}" : originalJsonString;
            if (task != null)
            {
                // The identity fields are overwritten from the task, so calling ToJson also syncs
                // taskId, taskType and taskViewType.
                taskId = task.taskId;
                taskType = task.type;
                taskViewType = task.viewStr;
                root["task_id"] = task.taskId;
                root["type"] = task.type;
                root["view_type"] = task.viewStr;
                // Status is written as its enum index: Opened 0, FullyViewed 1, Done 2, Error 3.
                root["status"] = (int)status;
                root["a_score"] = _a_score;
                // Starts result as an empty object so that subclass ToJson overrides can add their
                // entries to root["result"].
                root["result"] = JSON.Parse("{}");
                root["sel_answer"] = selectedAnswCount;
                root["correct_answer"] = correctAnswCount;
                if (!string.IsNullOrEmpty(taskJsonHash))
                {
                    root["task_json_hash"] = taskJsonHash;
                }
                if (task.version != null)
                {
                    root["task_version"] = task.version.ToString();
                }
                resultString = root.ToString();
            }
            else
            {
                // With no task, resultString stays as the original JSON or "{}" and is returned as
                // is.
                Debug.Log("No task #" + taskId + " found.");
            }
            return resultString;
        }

        /// <summary>
        /// Each field is set only when its key is present with the expected JSON type, so absent or
        /// mistyped keys keep the current values.
        /// </summary>
        public virtual void UpdateFromJson(string json)
        {
            originalJsonString = json;
            var resultRoot = JSON.Parse(json);
            if (resultRoot["task_id"] != null && resultRoot["task_id"].IsNumber)
            {
                taskId = resultRoot["task_id"].AsInt;
            }

            if (resultRoot["type"] != null && resultRoot["type"].IsString)
            {
                taskType = resultRoot["type"].Value;
            }

            if (resultRoot["view_type"] != null && resultRoot["view_type"].IsString)
            {
                taskViewType = resultRoot["view_type"].Value;
            }

            if (resultRoot["status"] != null && resultRoot["status"].IsNumber)
            {
                // The number is cast straight to the enum, so 2 gives Done.
                _status = (Status)resultRoot["status"].AsFloat;
            }

            if (resultRoot["a_score"] != null && resultRoot["a_score"].IsNumber)
            {
                _a_score = resultRoot["a_score"].AsInt;
            }

            if (resultRoot["sel_answer"] != null && resultRoot["sel_answer"].IsNumber)
            {
                selectedAnswCount = resultRoot["sel_answer"].AsInt;
            }

            if (resultRoot["correct_answer"] != null && resultRoot["correct_answer"].IsNumber)
            {
                correctAnswCount = resultRoot["correct_answer"].AsInt;
            }

            if (resultRoot["task_json_hash"] != null && resultRoot["task_json_hash"].IsString)
            {
                taskJsonHash = resultRoot["task_json_hash"].Value;
            }

            if (resultRoot["task_version"] != null
                && resultRoot["task_version"].IsString && !string.IsNullOrEmpty(resultRoot["task_version"].Value))
            {
                // taskId comes from this same JSON if it was present, and is passed as info so
                // that parse warnings name the task.
                taskVersion = new LessonVersion(resultRoot["task_version"].Value, " taskId=" + taskId);
            }
        }

        /// <summary>
        /// Only Done counts; FullyViewed and Error do not.
        /// </summary>
        public virtual bool IsDone()
        {
            return this.status == Status.Done;
        }
    }
    /// <summary>
    /// Video task result with no extra fields, only a constructor that sets the task id.
    /// </summary>
    [Serializable]
    public class TaskVideoResult : TaskResult
    {
        public TaskVideoResult() { }

        public TaskVideoResult(int taskId_)
        {
            taskId = taskId_;
        }
    }

    /// <summary>
    /// Mini-game result that keeps friends, player, angel and music strings plus health, score and
    /// player position inside the nested result object.
    /// </summary>
    [Serializable]
    public class TaskMiniGameResult : TaskResult
    {
        public string resultFriendsStr = String.Empty;
        public string resultPlayerKeyStr = String.Empty;
        public string resultAngelStr = String.Empty;

        public int resultHealthPoints;
        public int resultScores;
        public float resultPlayerXpos;
        public float resultPlayerYpos;

        public string resultMusicStr = String.Empty;

        public TaskMiniGameResult()
        {
        }

        public TaskMiniGameResult(int taskId_)
        {
            taskId = taskId_;
        }

        public override void UpdateFromJson(string json)
        {
            base.UpdateFromJson(json);
            // Parses the JSON a second time to reach the result object, which the base class does
            // not read.
            var resultRoot = JSONNode.Parse(json);
            var resultObj = resultRoot["result"];

            if (resultObj != null)
            {
                resultFriendsStr = resultObj["res_friends"].Value;
                resultPlayerKeyStr = resultObj["res_player"].Value;
                resultAngelStr = resultObj["res_angel"].Value;

                resultHealthPoints = resultObj["res_health"].AsInt;
                resultScores = resultObj["res_scores"].AsInt;
                resultPlayerXpos = resultObj["res_player_xpos"].AsFloat;
                resultPlayerYpos = resultObj["res_player_ypos"].AsFloat;

                resultMusicStr = resultObj["res_music"].Value;
            }
        }
        public override string ToJson()
        {
            // Round-trips through the base.ToJson text to get a root that already holds the empty
            // result object.
            var root = JSON.Parse(base.ToJson());
            var resultRoot = root["result"];

            // The three string entries are written only when non-null; the numbers and res_music
            // are written every time.
            if (resultFriendsStr != null)
            {
                resultRoot["res_friends"] = resultFriendsStr;
            }
            if (resultPlayerKeyStr != null)
            {
                resultRoot["res_player"] = resultPlayerKeyStr;
            }
            if (resultAngelStr != null)
            {
                resultRoot["res_angel"] = resultAngelStr;
            }

            resultRoot["res_health"] = resultHealthPoints;
            resultRoot["res_scores"] = resultScores;
            resultRoot["res_player_xpos"] = resultPlayerXpos;
            resultRoot["res_player_ypos"] = resultPlayerYpos;

            resultRoot["res_music"] = resultMusicStr;
            return root.ToString();
        }
    }

    /// <summary>
    /// Records one matched pair as the id and name of each side.
    /// </summary>
    [Serializable]

    public class MatchResultPart : TaskResultPart
    {
        public int part1Id;
        public string part1Name;
        public int part2Id;
        public string part2Name;

        public MatchResultPart()
        {
        }

        public MatchResultPart(int part1Id_, string part1Name_, int part2Id_, string part2Name_)
        {
            part1Id = part1Id_;
            part2Id = part2Id_;
            part1Name = part1Name_;
            part2Name = part2Name_;
        }
    }

    /// <summary>
    /// Base for per-item result pieces. Its result field points back to the owning TaskResult and
    /// is not set by the constructor.
    /// </summary>
    public class TaskResultPart
    {
        public TaskResult result;
        public TaskResultPart()
        {
        }
    }
}
