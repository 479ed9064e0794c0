/*
 * Shows the current lesson task in an embedded web view when the behaviour starts. The web view
 * game object is created on first use and reused on later calls. On macOS, iOS and Android,
 * DoShowWebView loads either a locally stored index.html or the web client host, and injects a
 * script bridge. Messages coming back from the page are only logged. CleanUp destroys both the
 * component and its object.
 */
using Cyvibex.Models;
using Cyvibex.Models.Tasks;
using Cyvibex.IO;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Cyvibex.L10n;
using Cyvibex.Handlers;

namespace Cyvibex.TaskBehaviours {
    using WebView;


    public class TaskWebViewBehaviour : TaskBehaviour {
		/// <summary>
		/// Holds the WebViewObject component that DoShowWebView adds, so a second call reuses it
		/// instead of creating another.
		/// </summary>
		GameObject webViewObj;
        WebViewObject webView;
		void Start () {
			Debug.Log("TaskWebViewBehaviour.Start() called.");
            ShowWebView();
		}

		/// <summary>
		/// Destroys the component and its game object only if a web view was created; isReplaying
		/// is not consulted.
		/// </summary>
		public override void CleanUp (bool isReplaying)		{
            if (null != webView)            {
                Destroy(webView);
                Destroy(webViewObj);
            }
		}
        void OnDestroy () {
            Debug.Log("TaskWebViewBehaviour.OnDestroy() called.");
            HideWebView();
        }

        protected void ShowWebView() {
			Debug.Log("TaskBehaviour.ShowWebView()");
            DoShowWebView();
        }
        void DoShowWebView() {
			Lesson lesson = CyvibexController._LessonScene ? CyvibexController._LessonScene.lesson : null;
            Task task = Task.CurrentTask;
            // Without a lesson scene or a current task, nothing is created or loaded.
            if (lesson == null || task == null) { return; }
            // Builds a hash route, for example language "en", level 2, lesson 3, task 7 gives
            // "#/en/level2/lessons/3/tasks/7".
            string path = "#/" + lesson.language + "/level" + lesson.level + "/lessons/" + lesson.number + "/tasks/" + task.taskId;
			if (null == webViewObj) {
				webViewObj = new GameObject("WebView");
				webView = webViewObj.AddComponent<WebViewObject>();
				webView.Init(
					cb: (msg) => {
						Debug.Log(string.Format("CallFromJS[{0}]", msg));
					},
					err: null,
					httpErr: null,
					started: null,
					hooked: null,
					cookies: null,
					ld: null,
					transparent: false,
					zoom: true,
					ua: "",
					radius: 0,
					separated: false);
					StartCoroutine(FixWebViewMargins());
				webView.SetVisibility(true);

				webViewObj.SetActive(false);
			}
			// Runs for both new and reused objects, so a previously deactivated web view is shown
			// again.
			webViewObj.SetActive(true);
			webView = webViewObj.GetComponent<WebViewObject>();

			string url = "http://" + Storage.webclientHost + "/" + path;
			RuntimePlatform platform = Application.platform;
			if (platform == RuntimePlatform.OSXEditor || platform == RuntimePlatform.OSXPlayer
				|| platform == RuntimePlatform.IPhonePlayer || platform == RuntimePlatform.Android) {
				if (System.IO.File.Exists(Storage.directory + "/index.html")) {
					// The hash route follows the file name directly, as in
					// ".../index.html#/en/level2/...".
					url = "file://" + Storage.directory + "/index.html" + path;
				}
                if (null == webViewObj) {
                    Debug.Log("WebView object is null!");
                }
                Debug.Log("Loading this URL into webview: " + url);
                webView.LoadURL(url);
                // Once the page loads, the script defines window.Unity if it is not already set.
                // Its call points a temporary iframe at a "unity:" URL carrying the message, then
                // announces LOADED.
                webView.EvaluateJS(
                    "if (!window.Unity) {" +
                        "window.addEventListener('load', function() {" +
                            "window.insideWebView(true);" +
                            "window.Unity = {" +
                                "call:function(msg) {" +
                                    "var iframe = document.createElement('IFRAME');" +
                                    "iframe.setAttribute('src', 'unity:' + msg);" +
                                    "document.documentElement.appendChild(iframe);" +
                                    "iframe.parentNode.removeChild(iframe);" +
                                    "iframe = null;" +
                                "}" +
                            "};" +
                            "window.Unity.call('LOADED');" +
                        "}, false);}"
                );

				// Returning here skips the log below; other platforms only log and never load a
				// URL.
				return;
			}

			Debug.Log("Default action for ShowWebView, Application.platform: " + Application.platform);
        }
        protected void HideWebView () {
        }
        protected IEnumerator FixWebViewMargins() {
            yield return new WaitForSeconds(1.5f);
		}

        void ShowWebViewDisabled() {
            MessageBox.Show("WebView", "WebView disabled".Translate());
            CyvibexController.HideLoadingIndicator();
        }
    }
}
