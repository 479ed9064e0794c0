/*
 * Base scene for system screens built from an animated-story task: it loads the task, sets up its
 * areas, loads images and Spine skeletons, then lets subclasses build the scene. Control runs
 * Start, then SetAreas through the LoadTaskAreas callback, then LoadTextures, and once textures
 * arrive, LoadSpine. InitScene and SetTask run only after that chain, either at once or from the
 * SetSpineGO callback once skeletons load. Subclasses fill in the virtual hooks for bubbles,
 * images, text and scene setup. They end the scene through ActionOnScene, CloseScene or
 * CloseSceneNoAction, and award score through AddScoreAndSave.
 */
using Cyvibex.Common;
using Cyvibex.Events;
using Cyvibex.IO;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.TaskParts;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using UnityEngine;
using Spine.Unity;
using System.Collections.Generic;

namespace Cyvibex.Scenes
{
    public class SystemScene : TaskScript
    {
	/// <summary>
	/// Descriptors for the task objects of type "spine", appended by LoadSpine and passed to
	/// SpineLoader as one array.
	/// </summary>
	protected List<prSpine> lstSpines = new List<prSpine>();
        public List<TEventObjectAudio> soundsList = new List<TEventObjectAudio>();

        protected GameObject bubbleObj, titleBubbleObj, subTitleBubbleObj;
        /// <summary>
        /// Set in Start from the "enableSysScenesVoiceover" feature flag before the task is loaded.
        /// </summary>
        public bool isVoiceSystemScenes = false;

		public const string keyTitle = "TITLE";
		public const string keySubtitle = "SUBTITLE";
		public const string keyHint = "HINT";

		protected SkeletAnimControl skelAnimCtrl;
        protected Spine.TrackEntry ti;
        protected SkeletAnimControl[] skeletonAnimCtrls;

        protected TaskAnimatedStory task;
        protected GameObject[] taskAnswerImageObjs;

        private TaskAnimatedStoryResult result;

        protected void LoadSpine() {
            if (task.taskObjects != null && task.taskObjects.Length > 0) {
                for (int i = 0; i < task.taskObjects.Length; i++) {

                    // The null-conditional lets null entries in taskObjects fall through both type
                    // checks without throwing.
                    if (task.taskObjects[i]?.type == "spine") {
                        prSpine sPine = new prSpine();
                        TEventObjectSpine spineObj = (TEventObjectSpine)task.taskObjects[i];

                        sPine.jsonPath = spineObj.jsonPath;
                        sPine.referenceHeight = spineObj.referenceHeight;
                        sPine.texturePaths = spineObj.texturePaths;
                        sPine.animationNames = spineObj.animationNames;
                        sPine.dataPath = spineObj.dataPath;

                        int outId;
                        // A non-numeric id leaves outId at 0, so such a Spine gets id 0.
                        int.TryParse(spineObj.id, out outId);
                        sPine.id = outId;
                        lstSpines.Add(sPine);
                    }

                    if (task.taskObjects[i]?.type == "audio") {
                        TEventObjectAudio soundObj = (TEventObjectAudio)task.taskObjects[i];
                        soundsList.Add(soundObj);
                    }
                }
            } else {
                // With no task objects at all, the scene is still set up, just without Spines or
                // sounds.
                InitScene();
                SetTask();
                return;
            }

            // When task objects exist but none is "spine", the scene is set up at once.
            if (lstSpines != null && lstSpines.Count > 0) { 
                SpineLoader.LoadSpineSkeletons(gameObject, lstSpines.ToArray(), SetSpineGO);
            } else {
                InitScene();
                SetTask();
            }
        }

        /// <summary>
        /// The loaded controllers are not kept here; an override must store them if it needs them.
        /// </summary>
        protected virtual void SetSpineGO(SkeletAnimControl[] skAnimCtrls) {
            InitScene();
            SetTask();
        }

        protected virtual void SetBubbles(Task.Area areaData, int i) { }

        void Start() {
			isVoiceSystemScenes = Features.HasFlag("enableSysScenesVoiceover");
            // If the current task is not available, setup stops here and the star panel is left as
            // it is.
            task = (TaskAnimatedStory)InitCurrentTask();

            if (task == null) {
                return;
            }

            LoadTaskAreas(SetAreas);
            StarScorePanel.Instance.HidePanel();

            OnStart();
        }

        protected virtual void OnStart() { }

        /// <summary>
        /// Bubble areas are all handled before any work area, whatever their order in areasData.
        /// </summary>
        protected void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider) {
            for (int i = 0; i < areasData.Length; i++) {
                if (areasData[i].name == "bubble") {
                    SetBubbles(areasData[i], i);
                }
            }
            for (int i = 0; i < areasData.Length; i++) {
                if (areasData[i].name == "work") {
                    // Texture loading runs once for each area named "work".
                    LoadTextures();
                }
            }

			var pos = transform.localPosition;
			// Moves the scene to z = -10 in local space.
			pos.z = -10f;
			transform.localPosition = pos;
        }

        private void LoadTextures() {
            var storyImg = new List<storyImage>();
            // Story images that carry a Spine are skipped here and get no texture request.
            for (int i = 0; i < task.storyImages.Length; i++) {
                if (task.storyImages[i].storySpine == null) {
                    storyImg.Add(task.storyImages[i]);
                }
            }
            // Sorted by x position before the request is built, so textures[i] matches storyImg[i].
            storyImg.Sort(delegate (storyImage obj1, storyImage obj2) {
                // Sorts by ascending x, so images at x = 3, -1 and 2 end up in the order -1, 2, 3.
                return obj1.position.x >= obj2.position.x ? 1 : -1;
            });
            // Holds only the images that do not use a Spine, in sorted order.
            string[] files = new string[storyImg.Count];
            for (int i = 0; i < storyImg.Count; i++) {
                files[i] = storyImg[i].imagePath;
            }
            // Sized to every story image, while SetImage receives the index in the sorted,
            // filtered list.
            taskAnswerImageObjs = new GameObject[task.storyImages.Length];

            Storage.GetTextures(files, (textures) => {

                for (int i = 0; i < storyImg.Count; i++) {
                    // A missing texture, or one no wider than 1 pixel, falls back to showing the
                    // image entry as text.
                    if (textures[i] != null && textures[i].width > 1) {
                        SetImage(textures[i], storyImg[i], i);
                    } else {
                        if (storyImg[i] != null)
                            SetText(storyImg[i]);
                    }
                }
                // Spine loading starts only after the texture callback, so images are placed
                // before InitScene runs.
                LoadSpine();
            });
        }

        protected virtual void SetImage(Texture2D texture, storyImage storyImg, int idx) { }
        protected virtual void SetText(storyImage storyImg) { }

        public override void RunTask(bool isRunPlayVoiceover = true) {
            forceHintHide = true;
            forceNotToPlayVoiceover = true;
            // The caller's argument is ignored: hints stay hidden and voiceover is always off for
            // system scenes.
            base.RunTask(false);
        }

        protected virtual void InitScene() { }

        protected virtual string sceneName() {
            return "system";
        }

        /// <summary>
        /// Leaves without reporting to the controller, unlike CloseScene.
        /// </summary>
        protected void CloseSceneNoAction(bool isRestart = false) {
            GoHome(isRestart);
        }

        /// <summary>
        /// Reports the result under sceneName() but keeps the scene open.
        /// </summary>
        protected void ActionOnScene(bool isHelping, string response = "", string param = "") {
            CyvibexController.mainScript.OnSystemSceneEnd(sceneName(), isHelping, response, param);
        }

        protected void CloseScene(bool isHelping, string response = "", string param = "", bool isRestart = false) {
            CyvibexController.mainScript.OnSystemSceneEnd(sceneName(), isHelping, response, param);

            GoHome(isRestart);
        }

        protected void GoHome(bool isRestart = false) {
            // Cleared before the delayed navigation so the scene counts as not loaded during the
            // wait.
            _loaded = false;
            StartCoroutine(GoHomeWithBlurIe(isRestart));
        }

        System.Collections.IEnumerator GoHomeWithBlurIe(bool isRestart) {
            float gotoDelay = 0.4f;
            // Waits 0.2 seconds, half of gotoDelay, before restarting the lesson or going home.
            yield return new WaitForSeconds(gotoDelay / 2);
            CyvibexController.mainScript.RestartLessonOrGoHome(isRestart);
        }

        protected void AddScoreAndSave(int rewardedScore) {
            // Reuses any stored result for this task; a new one is created from the task id only
            // when none exists.
            result = (TaskAnimatedStoryResult)LessonResult.GetTaskResult(task);

            if (result == null) {
                result = new TaskAnimatedStoryResult(task.taskId);
            }

            AddTaskAdditionalScore(rewardedScore);
            SaveCurrentResult(result);

            DiamondScorePanel.Instance.UpdateScore();
        }

        /// <summary>
        /// The base save is replaced by a no-op; in this class results are saved only through
        /// AddScoreAndSave.
        /// </summary>
        public override void SaveResult() { }
        public void LoadResult() { }
    }
}
