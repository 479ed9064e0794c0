/*
 * Shows a privacy page in an embedded web view over a dark overlay, with Reject and Accept buttons
 * underneath. The static Instance builds the scene on first use, ShowWebView then creates or
 * reuses the web view and loads the page. Stored profile values from PlayerPrefs go into the
 * page's query string. Messages sent back from the page's JavaScript are either a close command or
 * key=value pairs, and these are saved into PlayerPrefs. Pressing a button reports the choice
 * through the single subscribed callback and destroys the scene, which also tears down the web
 * view.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using DG.Tweening;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.TaskScripts.Common;

namespace Cyvibex.Scenes {
    public class PrivacyScene : GenericScene {

        /// <summary>
        /// Holder for the web view component. DoShowWebView uses null here to decide whether to
        /// create a new web view or reuse the current one, and every failure path sets it back to
        /// null.
        /// </summary>
        private GameObject webViewObj;
        private WebView.WebViewObject webView;

        private static PrivacyScene instance;
        /// <summary>
        /// The scene is created lazily on first access and parented under
        /// CyvibexController.objectsTrf. Once it is destroyed, the next access builds a fresh one
        /// with new buttons.
        /// </summary>
        public static PrivacyScene Instance {
            get {
                if (instance == null) {
                    GameObject temp = new GameObject("PrivacyScene");
                    temp.transform.SetParent(CyvibexController.objectsTrf);
                    instance = temp.AddComponent<PrivacyScene>();
                    instance.CreateObj();
                }
                return instance;
            }
        }

        /// <summary>
        /// Created in CreateObj and polled each frame in Update.
        /// </summary>
        private ButtonS_UI cancelButtonScrt;
        private ButtonS_UI doneButtonScrt;
        /// <summary>
        /// Only one callback is held: each call to SubscribeToDoneEvent replaces the one stored
        /// before it.
        /// </summary>
        private Action<bool> OnDoneEvent;

        /// <summary>
        /// Builds the overlay and both buttons, each placed padding away from its side edge and
        /// from the bottom edge. For example, with ScreenWidth 1024 and padding 20, Reject sits at
        /// x = -(512 - 20 - 100) = -392, so its left edge falls at -492, which is 20 in from -512.
        /// </summary>
        void CreateObj() {
            float padding = CyvibexController.padding;
            Vector2 imgSize = new Vector2(CyvibexController.ScreenWidth + padding, CyvibexController.ScreenHeight);
            transform.localPosition = new Vector3(0, 0, CyvibexController.SharingDialogPosZ - padding * 0.5f);
            TaskUtils.CreateOverlay(transform, imgSize, new Color(0f, 0f, 0f, 0.7f), "WebViewObj");
            Vector2 buttonSize = new Vector2(200, 64);
            cancelButtonScrt = ButtonS_UI.CreateButtonS(transform, new Vector3(-(CyvibexController.ScreenWidth / 2 - padding - buttonSize.x / 2), -CyvibexController.ScreenHeight / 2 + padding + buttonSize.y / 2, -padding / 10), CyvibexController.ButtonTypes.NoIcon, buttonSize, CyvibexController.ButtonColors.Red, Localization.Translate("Reject"));
            doneButtonScrt = ButtonS_UI.CreateButtonS(transform, new Vector3(CyvibexController.ScreenWidth / 2 - padding - buttonSize.x / 2, -CyvibexController.ScreenHeight / 2 + padding + buttonSize.y / 2, -padding / 10), CyvibexController.ButtonTypes.NoIcon, buttonSize, CyvibexController.ButtonColors.Blue, Localization.Translate("Accept"));
        }

        /// <summary>
        /// Assigning the callback rather than adding it means an earlier subscriber stops being
        /// notified.
        /// </summary>
        public void SubscribeToDoneEvent(Action<bool> callback) {
            OnDoneEvent = callback;
        }

        /// <summary>
        /// Accept is tested first, so if both buttons report a release in the same frame the result
        /// is true. Destroying the scene triggers OnDestroy, and the next Instance access then
        /// builds a new scene.
        /// </summary>
        private void Update() {
            if (doneButtonScrt != null && doneButtonScrt.IsUpCheckOnce) {
                OnDoneEvent?.Invoke(true);
                Destroy(gameObject);
            }
            else if (cancelButtonScrt != null && cancelButtonScrt.IsUpCheckOnce) {
                OnDoneEvent?.Invoke(false);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Removes the web view together with the scene, since it lives on its own child object.
        /// </summary>
        private void OnDestroy() {
            if (webView != null) {
                Destroy(webView);
                Destroy(webViewObj);
            }
        }

        public void ShowWebView(string htmlPage) {
            Debug.Log("TaskBehaviour.ShowWebView()");
            DoShowWebView(htmlPage);
        }

        /// <summary>
        /// The catch block destroys the whole scene. In that case webViewObj is null when
        /// LoadCachedPage runs below, so the page is opened with Application.OpenURL instead of
        /// inside the scene.
        /// </summary>
        private void DoShowWebView(string htmlPage) {
            // if the webViewObj is not initialized, create a new webView and init.  otherwise simply reload existing.
            if (null == webViewObj) {
                webViewObj = new GameObject("WebView");
                webViewObj.transform.SetParent(transform);
                webView = webViewObj.AddComponent<WebView.WebViewObject>();
                try {
                    // Each string the page posts back to Unity is logged and then passed to
                    // ParseJavascript.
                    webView.Init((msg) => {
                        Debug.Log(string.Format("CallFromJS[{0}]", msg));
                        ParseJavascript(msg);
                    },
                        cached: true);
                    // We are setting these parameters in each case
                    webView.SetMargins(
                        (int)CyvibexController.padding, (int)CyvibexController.padding,
                        (int)CyvibexController.padding, (int)CyvibexController.padding * 20
                        );
                    webView.SetVisibility(true);
                    webViewObj.SetActive(true);
                }
                catch (System.Exception e) {
                    Debug.LogError("Error webView.Init: " + e.Message);
                    if (webViewObj != null) {
                        Destroy(webViewObj);
                        webViewObj = null;
                        Destroy(gameObject);
                    }
                }
            }
            else // webviewobj exists, just re-use it
            {
                // The component is fetched again so webView matches the object being reused.
                webView = webViewObj.GetComponent<WebView.WebViewObject>();
                webViewObj.SetActive(true);
            }

            switch (Application.platform) {
                case RuntimePlatform.Android:
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.IPhonePlayer:
                    LoadCachedPage(htmlPage);
                    break;
                default:
                    LoadCachedPage(htmlPage);
                    Debug.Log("Default action for ShowWebView, Application.platform: " + Application.platform);
                    break;
            }
        }

        // Javascript from the HTML pages is passed here.  This can be commands, or key=value strings, or urlencoded key=value string pairs (multiple pairs separated by &)
        private void ParseJavascript(string javascript) {
            // Empty messages carry no pairs, so nothing is stored for them.
            if (javascript == "") {
                Debug.Log("Empty response in ParseJavascript()");
                return;
            }

            // "CloseWindow" is called from the HTML to shut down the webview
            if (javascript == "CloseWindow") {
                try {
                    // Runs getInfo() in the page before the home scene loads. If evaluation
                    // throws, the web view object is dropped, but LoadHome still runs.
                    if (webView != null) { webView.EvaluateJS("getInfo();"); }
                }
                catch (System.Exception e) {
                    Debug.LogError("Error webView.EvaluateJS: " + e.Message);
                    if (webViewObj != null) {
                        Destroy(webViewObj);
                        webViewObj = null;
                    }
                }
                CyvibexController.LoadHome(false, true);
                return;
            }

            // Javascript usually passes its strings as URLEncoded pairs
            string[] pairs = javascript.Split('&');
            foreach (string pair in pairs) {
                string[] info = pair.Split('=');
                if (info.Length < 2) {
                    continue;
                }
                string key = info[0]; string val = WWW.UnEscapeURL(info[1]);
                Debug.Log("Saving Account Info: " + key + " = " + val);

                // Any key the page sends is written straight into PlayerPrefs under the same name.
                PlayerPrefs.SetString(key, val);

                // The email is also stored as the address the results are sent to
                if (key == "email") {
                    PlayerPrefs.SetString("email-results-to", val);
                }
            }
        }

        // interior function of DoShowWebView(), loads the file from PersistentData, appending the cached creds
        private void LoadCachedPage(string htmlPage) {
            string url;

            string lang = WWW.EscapeURL(PlayerPrefs.GetString("language"));
            string realname = WWW.EscapeURL(PlayerPrefs.GetString("realname"));
            string email = WWW.EscapeURL(PlayerPrefs.GetString("email"));
            string age = WWW.EscapeURL(PlayerPrefs.GetString("age"));
            string country = WWW.EscapeURL(PlayerPrefs.GetString("country"));
            lang = (lang.Length > 0) ? "lang=" + lang : "";
            realname = (realname.Length > 0) ? "&realname=" + realname : "";
            email = (email.Length > 0) ? "&email=" + email : "";
            age = (age.Length > 0) ? "&age=" + age : "";
            country = (country.Length > 0) ? "&country=" + country : "";
            string passstringthing = "?" + lang + realname + email + age + country;

            // Adds a leading slash so that "privacy.html" becomes "/privacy.html", which joins
            // cleanly onto Storage.directory and onto the remote base.
            if (htmlPage.StartsWith("/") == false)
                htmlPage = "/" + htmlPage;
            string fullpath = Storage.directory + htmlPage;
            Debug.Log(fullpath);
            // A local copy in storage takes priority. If there is none, the same path is requested
            // from the remote site, with the same query string.
            if (System.IO.File.Exists(fullpath)) {

                url = Storage.DiskFilePrefix + fullpath + passstringthing;
            }
            else {
                url = "https://www.learning-portal.example" + htmlPage + passstringthing;
            }

            // Without a web view the URL opens through the system handler, outside the scene.
            if (null == webViewObj) {
                Debug.Log("WebView object is null!");
                Application.OpenURL(url);
                return;
            }
            Debug.Log("Loading this URL into webview: " + url);
            try {
                if (webView != null) {
                    webView.LoadURL(url);
                }
            }
            catch (System.Exception e) {
                Debug.LogError("Error webView.LoadURL(" + url + ")" + e.Message);
                if (webViewObj != null) {
                    Destroy(webViewObj);
                    webViewObj = null;
                }
            }
        }
    }
}
