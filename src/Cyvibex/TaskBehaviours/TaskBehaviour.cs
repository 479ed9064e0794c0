/*
 * Base component for a task on screen: subclasses override Init to build a child object in
 * taskObj. InitTb runs Init and sets up the background image; for non-system lessons it then
 * raises task_started and starts the task timer. While the task runs, HintPanelShown and
 * HintRequested count hint usage. CleanUp calls BeforeCleanUp, which builds a taskEnd event from
 * the stored result, elapsed time and hint counts and sends it through Main.SendEvent, then
 * destroys taskObj.
 */
using System.Collections.Generic;
using Cyvibex.Common;
using Cyvibex.Controllers;
using Cyvibex.Handlers;
using Cyvibex.Models;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts.Common;
using UnityEngine;

namespace Cyvibex.TaskBehaviours
{
	public class TaskBehaviour : MonoBehaviour
	{
		protected GameObject taskObj;
		/// <summary>
		/// Main.AppTimeActive value captured in InitTb; the elapsed times sent at the end are
		/// measured from it.
		/// </summary>
		public float timeOnTask;
		/// <summary>
		/// Stays -1 until the hint panel is first shown, then holds seconds since the task started.
		/// </summary>
		public float hintPanelFirstShownTime = -1;
		public int hintPanelShowCount;
		/// <summary>
		/// Request count per hint type; each entry becomes a hint_&lt;type&gt; field in the taskEnd
		/// data.
		/// </summary>
		public Dictionary<string, int> hintsShowCount = new Dictionary<string, int>();
		Task currentTask;

		public void HintPanelShown()
		{
			if (hintPanelShowCount < 1)
			{
				// Only the first showing records a time: a task started at 10.0 with the panel
				// shown at 14.5 stores 4.5.
				hintPanelFirstShownTime = Main.AppTimeActive() - timeOnTask;
			}
			hintPanelShowCount++;
		}

		public void HintRequested(string hintType)
		{
			// A missing key counts as zero, so the first request for a type stores 1.
			var requestCount = 0;
			if (hintsShowCount.ContainsKey(hintType))
			{
				requestCount = hintsShowCount[hintType];
			}
			hintsShowCount[hintType] = requestCount + 1;
		}

		public void InitTb()
		{
			// Init must run before InitBackground, because the background setup reads taskObj.
			// System lessons stop after the background and are neither timed nor reported.
			Init ();
			InitBackground();

			if (CurrentTask.lesson.isSystem)
				return;
				
			// Preview copies skip the start event but still record the start time and call
			// Main.TaskStarted.
			if (gameObject.name != "PreviewTask")
			{
				Events.TEventManager.InvokeEvent (CurrentTask, "task_started");
			}

			timeOnTask = Main.AppTimeActive ();

			Main.TaskStarted(CurrentTask);
		}

		protected Task CurrentTask
		{
			get
			{
				if (currentTask == null)
				{
					// Resolved on first use from the CurrentTask component on the same object and
					// cached afterwards, so that component must already be attached.
					currentTask = gameObject.GetComponent<CurrentTask>().task;
				}
				
				return currentTask;
			}
		}

		protected void TaskDone()
		{
			Events.TEventManager.InvokeEvent(CurrentTask, "task_finished");
		}

		protected void BeforeCleanUp(bool isTaskReplaying = false)
		{
			// System-lesson tasks report nothing on leaving, matching InitTb.
			if (CurrentTask.lesson.isSystem)
				return;

			Events.TEventManager.InvokeEvent (CurrentTask, "task_before_leave");
			Main.TaskFinished(CurrentTask);
	
			var result = LessonResult.GetTaskResult (CurrentTask);

			string resultStatus = "";
			string json = "";
			int taskProgress = 0;

			if (result != null) {
				resultStatus = result.status.ToString ();
				// A task in a group (belongsToGroupId above -1) with isAllCorrect is reported as
				// Done at 100. Otherwise, FullyViewed uses taskProgressPc, maps 100 to 50 and
				// keeps 0 when the value is not positive. Any other status gives 100 for Done and
				// 0 for everything else. For example, FullyViewed at 40 reports 40, and
				// FullyViewed at 100 reports 50.
				if(CurrentTask.belongsToGroupId > - 1 && CurrentTask.isAllCorrect)
				{
					resultStatus = TaskResult.Status.Done.ToString();
					taskProgress = 100; //task group done
				}
				if(taskProgress < 100)
					if(result.status == TaskResult.Status.FullyViewed) {
						if(result.taskProgressPc > 0) {
							taskProgress = result.taskProgressPc;
							if(result.taskProgressPc == 100)
								taskProgress = 50;
						}
					}
					else {
						taskProgress = result.status == TaskResult.Status.Done ? 100 : 0;
					}

				var jsonResult = result.ToJson ();
				// Only results shorter than 2048 characters are parsed. Their result node is sent
				// as JSON text cut to 512 characters; longer results send an empty string.
				if (jsonResult.Length < 2048 && !string.IsNullOrEmpty (jsonResult)) 
				{
					json = SimpleJSON.JSONNode.Parse (jsonResult) ["result"].ToString ();
					if (json.Length > 512)
						json = json.Substring (0, 512);
				}
			}

			// The group override above changes only the reported status string, not result.status,
			// so only a real Done result counts toward Main.TaskDone and achievements.
			if (result != null && result.status == TaskResult.Status.Done) {
				Main.TaskDone(CurrentTask);
				CyvibexController.achievementHandler.TaskDone (CurrentTask);
			}

			var data = new Dictionary<string, object> {
				{"taskID", CurrentTask.taskId.ToString()},
				{"taskType", CurrentTask.type},
				{"taskSubtype", CurrentTask.TaskTypeView},
				{"lessonID", CurrentTask.lesson.number.ToString()},
				{"language", CurrentTask.lesson.language},
				{"taskScore", CurrentTask.points},
				{"taskStatus", resultStatus},
				{"taskProgress", taskProgress},
				{"result", json},
				{"timeOnTask", (Main.AppTimeActive() - timeOnTask).ToString("f1")},
				{"teamTag", CurrentTask.lesson.CurrentTag},
				{"isReplay", isTaskReplaying},
				{"historyStr", CurrentTask.historyStr}
				
			};
			// History is cleared after being copied into the event, so the next report for this
			// task starts empty.
			CurrentTask.historyStr = string.Empty;
			if(!string.IsNullOrEmpty(CurrentTask.lesson.GetBTIdString))
				data.Add("btLessonID", CurrentTask.lesson.GetBTIdString);

			if (hintPanelShowCount > 0)
			{
				data.Add("hintPanelShown", hintPanelShowCount);
				data.Add("hintPanelFirstTime", hintPanelFirstShownTime.ToString("f1"));
			}
				
			if (CurrentTask.isAnimatedStory)
			{
				var animatedStoryTask = (TaskAnimatedStory) CurrentTask;

				data.Add ("ccClicks", animatedStoryTask.ccBtnPushCount);
				data.Add ("ccShown", !Settings.HasFlag("hideHeaderText"));

	            if (animatedStoryTask.clickablePoints > 0) // we'll show this param only if is not zero
	            {
	                var cl_anim_time = (float)System.Math.Round(animatedStoryTask.clickAnimTime, 1);
	                data.Add("cl_anim_time", cl_anim_time);
	                data.Add("cl_points", animatedStoryTask.clickablePoints);
	                data.Add("cl_clicked_points", animatedStoryTask.clickedPointsCount);
	                data.Add("cl_total_count", animatedStoryTask.clicksTotalCount);
				}
			}
			else
			{
				// Non-story tasks report music as playing only when it is on in settings and the
				// output volume is not too low.
				data.Add("isMusicPlaying", Settings.MusicOn && !PlatformAPIs.isOutputVolumeTooLow());
				data.Add("isMusicDefault", CyvibexController.backgrdMusicController.backgrdAudioPath == BackgrdMusicController.DEFAULT_MUSIC_PATH);
			}

			foreach (var keyValuePair in hintsShowCount)
			{
				// The prefix keeps hint keys apart from the fixed fields; for example, 3 requests
				// of type word are sent as hint_word = 3.
				data.Add("hint_" + keyValuePair.Key, keyValuePair.Value);
			}

			Main.SendEvent ("taskEnd", data);

            if (isTaskReplaying && result != null)
            {
                // A replay deletes the stored result after the report, so replaying leaves no
                // saved result for this task.
                LessonResult.DeleteTaskResult(CurrentTask);
            } 
		}

		public virtual void CleanUp(bool isTaskReplaying = false)
		{
			// Reporting runs before taskObj is destroyed; an override needs to keep this order.
			BeforeCleanUp(isTaskReplaying);

			if (taskObj != null)
			{
				Destroy(taskObj);
			}
		}

		protected virtual void Init ()
		{
			// Subclasses assign taskObj first and then call this to place it under this behaviour
			// at the local origin; a null taskObj is skipped.
			if (taskObj != null)
			{
				taskObj.transform.SetParent (transform);
				taskObj.transform.localPosition = Vector3.zero;
			}
		}

		protected void InitBackground ()
		{
			// With an image, animated stories initialise the background only when no background
			// object exists yet, while other tasks always initialise it. Without an image, any
			// existing background object is destroyed.
			if (CurrentTask.backgroundImage != null) {
				if (!taskObj)
				{
					Debug.LogWarning("taskObj = null!");
					return;
				}
				//animated story has own renderer
				if (!CurrentTask.isAnimatedStory || !BackgroundImageScript.isGameObject)
				{
					BackgroundImageScript.Instance.InitWithTask (CurrentTask.backgroundImage, taskObj.transform.localPosition);
				}
			}
			else if (BackgroundImageScript.isGameObject)
			{
				BackgroundImageScript.DestroyGO();
			}
		}
	}
}
