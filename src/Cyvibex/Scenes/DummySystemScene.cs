/*
 * Base task scene that loads the current task's images, audio clips and skeleton animations by
 * key, then lets a subclass build its content from them. Start resolves the task and hands
 * SetAreas to LoadTaskAreas as a callback. SetAreas reads the "work" area colors and starts the
 * loading coroutine. That coroutine waits on three readiness flags before calling InitScene and
 * then SetTask. Closing goes through CloseScene, which reports the outcome to the main script, or
 * through CloseSceneNoAction, which does not report. Both blur the camera and then restart the
 * lesson or go home.
 */
using DG.Tweening;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.Models.TaskParts;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Cyvibex.Scenes
{
    public class DummySystemScene : TaskScript
    {
        protected TaskDummy task;

        /// <summary>
        /// Keyed by the task's asset keys and filled by the loading callbacks. Subclasses read them
        /// in InitScene, which runs only after loading finishes.
        /// </summary>
        protected Dictionary<string, Texture2D> images = new Dictionary<string, Texture2D>();
        protected Dictionary<string, StreamingAudioSourceInterop> audios = new Dictionary<string, StreamingAudioSourceInterop>();
        protected Dictionary<string, SkeletAnimControl> spines = new Dictionary<string, SkeletAnimControl>();

        /// <summary>
        /// Sent as the scene name to OnSystemSceneEnd. A subclass may overwrite it in InitScene.
        /// </summary>
        protected string _sceneName = "system";

        protected Color bgColor;
        protected Color fontColor;

        protected const float AspectThreshold = 0.66f;

        private void Start()
        {
            task = (TaskDummy)InitCurrentTask();
            // With no task, areas are never loaded and OnStart is not called.
            if (task == null)
                return;

            LoadTaskAreas(new TaskAreas(SetAreas));

            StarScorePanel.Instance.HidePanel();

            OnStart();
        }

        protected virtual void OnStart()
        {
        }

        /// <summary>
        /// When several areas are named "work", the last one wins. When none is, both colors stay
        /// default, and subclasses test for that.
        /// </summary>
        protected void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider)
        {
            for (int i = 0; i < areasData.Length; i++)
            {
                if (areasData[i].name == "work")
                {
                    bgColor = areasData[i].bgColor;
                    fontColor = areasData[i].fontColor;
                }
            }
            var tempPos = transform.localPosition;
            // Only z changes; the x and y of the local position are kept.
            tempPos.z = -10;
            transform.localPosition = tempPos;

            // Loading starts after the colors are set, so InitScene can use them.
            LoadAssets();
        }

        private void LoadAssets()
        {
            StartCoroutine(LoadAssetsIE());
        }

        private IEnumerator LoadAssetsIE()
        {
            //images
            List<string> imagesKeys = new List<string>();
            // Keys and paths are index-aligned, so results can be mapped back by position.
            List<string> imagesList = new List<string>();
            foreach (var item in task.dummyImages)
            {
                imagesKeys.Add(item.Key);
                imagesList.Add(task.lesson.rasterImagesPath + item.Value);
            }
            // An empty key list counts as ready without waiting for a callback.
            bool imagesReady = imagesKeys.Count == 0;

            //audios
            List<string> audioKeys = new List<string>();
            List<string> audioList = new List<string>();
            foreach (var item in task.dummyAudios)
            {
                // Entries with an empty key or an empty value are skipped.
                if (string.IsNullOrEmpty(item.Key) || string.IsNullOrEmpty((string)item.Value))
                {
                    continue;
                }
                audioKeys.Add(item.Key);
                audioList.Add(task.lesson.audiosPath + item.Value);
            }
            bool audiosReady = audioKeys.Count == 0;
            // Shared with every audio callback below.
            int audiosLoaded = 0;

            //spines            
            List<string> spineKeys = new List<string>();
            List<prSpine> spineList = new List<prSpine>();
            foreach (var item in task.dummySpines)
            {
                spineKeys.Add(item.Key);
                spineList.Add((prSpine)item.Value);
            }
            bool spinesReady = spineKeys.Count == 0;

            Storage.GetTextures(imagesList.ToArray(),
                delegate (Texture2D[] textures)
                {
                    // Pairs by index up to the shorter length, so extra textures or keys are
                    // ignored.
                    for (int i = 0; i < textures.Length && i < imagesKeys.Count; i++)
                    {
                        images.Add(imagesKeys[i], textures[i]);
                    }
                    imagesReady = true;
                });

            for (int i = 0; i < audioKeys.Count; i++)
            {
                // Copied to a local so each callback captures its own key instead of the single
                // shared loop variable.
                string key = audioKeys[i];
                Storage.GetAudioSource(audioList[i],
                    delegate (StreamingAudioSourceInterop audioSource)
                    {
                        audios.Add(key, audioSource);
                        audiosLoaded++;
                        // Readiness follows a count of loaded clips, so the scene waits for all of
                        // them. Duplicate keys make Add throw.
                        if (audiosLoaded == audioKeys.Count)
                        {
                            audiosReady = true;
                        }
                    });

            }
            SpineLoader.LoadSpineSkeletons(gameObject, spineList.ToArray(), delegate (SkeletAnimControl[] skAnimCtrls)
            {
                for (int i = 0; i < skAnimCtrls.Length && i < spineKeys.Count; i++)
                {
                    spines.Add(spineKeys[i], skAnimCtrls[i]);
                }
                spinesReady = true;
            });

            // After 20 seconds of frames without all three flags, the coroutine ends and neither
            // InitScene nor SetTask runs.
            float elapsedTime = 0f;
            while (!imagesReady || !audiosReady || !spinesReady)
            {
                yield return null;
                elapsedTime += Time.deltaTime;
                if (elapsedTime >= 20f)
                {
                    yield break;
                }
            }

            // The scene is built before SetTask runs.
            InitScene();
            SetTask();
            yield return true;
        }

        public override void RunTask(bool isRunPlayVoiceover = true)
        {
            // Hints and voiceover are suppressed, and the caller's argument is ignored.
            forceHintHide = true;
            forceNotToPlayVoiceover = true;
            base.RunTask(false);
        }

        protected virtual void InitScene()
        {
        }

        /// <summary>
        /// Leaves without reporting to OnSystemSceneEnd.
        /// </summary>
        protected void CloseSceneNoAction(bool isRestart = false)
        {
            GoHome(isRestart);
        }

        protected void ActionOnScene(bool isHelping, string response = "", string param = "")
        {
            CyvibexController.mainScript.OnSystemSceneEnd(_sceneName, isHelping, response, param);
        }

        protected void CloseScene(bool isHelping, string response = "", string param = "", bool isRestart = false)
        {
            // Turns the flavor frame back on, since a subclass may hide it.
            if (CyvibexController.flavorFrameSpr != null)
            {
                CyvibexController.flavorFrameSpr.gameObject.SetActive(true);
            }
            ActionOnScene(isHelping, response, param);
            GoHome(isRestart);
        }

        protected void GoHome(bool isRestart = false)
        {
            _loaded = false;

            StartCoroutine(GoHomeWithBlurIe(isRestart));
        }

        private IEnumerator GoHomeWithBlurIe(bool isRestart)
        {
            // Blurs for half the duration (0.1 s) and waits for the same time before navigating.
            float animDuration = 0.2f;
            CyvibexController.mainCamera.GetComponent<CameraEffects>().DoBlur(animDuration / 2);
            yield return new WaitForSeconds(animDuration / 2);

            CyvibexController.mainScript.RestartLessonOrGoHome(isRestart);
        }
    }
}
