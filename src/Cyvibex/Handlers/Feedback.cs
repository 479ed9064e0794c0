/*
 * Collects a feedback message, an optional rating, optional lesson and task ids and an optional
 * screenshot, and posts them as a multipart form to the feedback endpoint. SendFeedback starts a
 * coroutine that may capture the screen at the end of the frame, copies its arguments into the
 * singleton's public fields and then calls Send. Send makes sure a session key exists: with no key
 * it logs in first, and on a session-related error it clears the key, logs in again and retries
 * once. DoSend builds the form from those shared fields and reads the JSON reply, where only a
 * positive error_code counts as failure.
 */
using Cyvibex.Common;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.Models;
using Cyvibex.Net;
using static Cyvibex.Net.Backend;
using Cyvibex.Utils;
using SimpleJSON;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Cyvibex.Handlers
{
    /// <summary>
    /// This class implements sending feedback to the server.
    /// </summary>
    public class Feedback : MonoBehaviour
    {
        /// <summary>
        /// Relative path handed to Backend.SendPostRequest.
        /// </summary>
        readonly string feedbackUrl = "/api/feedback";

        /// <summary>
        /// The first access attaches a new Feedback component to the main controller's game object;
        /// later accesses return that same component.
        /// </summary>
        public static Feedback Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = CyvibexController.mainScript.gameObject.AddComponent<Feedback>();
                }
                return instance;
            }
        }
        private
        static Feedback instance;

        public string text;
        /// <summary>
        /// -1 means no lesson; DoSend adds lesson_id only when the value is above -1.
        /// </summary>
        public int lesson_id = -1;
        /// <summary>
        /// -1 means no task; DoSend adds task_id only when the value is above -1.
        /// </summary>
        public int task_id = -1;
        /// <summary>
        /// A non-empty rating switches feedback_type to "rating" and is sent as ratingJson.
        /// </summary>
        public string rating;
        /// <summary>
        /// PNG bytes from the last SendFeedback call with a screenshot; null means the form has no
        /// screenshot part.
        /// </summary>
        byte[] _screenShotBytes;


        // ----------------------------------------------------------------

        /// <summary>
        /// Sends a feedback to server.
        /// </summary>
        public void Send(VoidCallback successCallback, ErrorCallback errorCallback)
        {
            Account account = Account.Current;
            // With no session key, DoSend is postponed until a login succeeds; a failed login goes
            // straight to the caller's errorCallback.
            if (string.IsNullOrEmpty(Settings.SessionKey))
            {
                account.LogIn(
                    () =>
                    {
                        DoSend(successCallback, errorCallback);
                    },
                    (int errorCode, string errorMessage) =>
                    {
                        errorCallback(errorCode, errorMessage);
                        Debug.Log(String.Concat("Tried to log in while synchronizing, error message: “", errorMessage, "”."));
                    }
                );
                return;
            }

            // Only the three session error codes lead to a fresh login and one more DoSend; that
            // retry uses the caller's own errorCallback, so a second session error is not retried
            // again.
            DoSend(successCallback, (int errorCode, string errorMessage) =>
            {
                if (errorCode == API_ERROR_SESSION_EXPIRED || errorCode == API_ERROR_SESSION_NOT_FOUND || errorCode == API_ERROR_SESSION_INVALID)
                {
                    // Session key was invalid
                    Settings.SessionKey = null;
                    account.LogIn(
                        () =>
                        {
                            DoSend(successCallback, errorCallback);
                        },
                        (int errorCode_, string errorMessage_) =>
                        {
                            Debug.Log(String.Concat("Session key was invalid, failed to log in again: “", errorMessage_, "”."));
                            errorCallback(errorCode_, errorMessage_);
                        }
                    );
                }
                else
                {
                    Debug.Log(String.Concat("In Feedback.Send(), error message: “", errorMessage, "”."));
                    errorCallback(errorCode, errorMessage);
                }
            });
        }

        /// <summary>
        /// Do the actual sending.
        /// </summary>
        private void DoSend(VoidCallback successCallback, ErrorCallback errorCallback)
        {
            Debug.Log("Started send feedback.");
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["session_key"] = Settings.SessionKey;
            // The app flavor is sent lowercased.
            parameters["flavor"] = AppConfig.flavor.ToString().ToLower();

            // For example, rating "" and text "Hello" give feedback_type "default" with a text
            // field and no ratingJson.
            parameters["feedback_type"] = string.IsNullOrEmpty(rating) ? "default" : "rating";
            if (!string.IsNullOrEmpty(text))
            {
                parameters["text"] = text;
            }
            if (!string.IsNullOrEmpty(rating))
            {
                parameters["ratingJson"] = rating;
            }
            if (lesson_id > -1)
            {
                parameters["lesson_id"] = lesson_id.ToString();
            }
            if (task_id > -1)
            {
                parameters["task_id"] = task_id.ToString();
            }
            // The JSON is built by string concatenation, so a difficulty level of 2 gives
            // {"level":2}.
            parameters["userJson"] = "{\"level\":" + Cyvibex.Common.Settings.LevelOfDifficulty + "}";

            parameters["language"] = Cyvibex.Common.Settings.Language;
            parameters["sysLanguage"] = PlatformAPIs.getLocale();
            parameters["outputVolume"] = PlatformAPIs.outputVolume().ToString();

            if (_screenShotBytes != null)
            {
                parameters["screenshot"] = _screenShotBytes;
            }

            const string fileKey = "bug_screenshot";
            WWWForm form = new WWWForm();
            foreach (string key in parameters.Keys)
            {
                // Null values, such as a missing session key, are left out of the form.
                if (parameters[key] is null)
                {
                    continue;
                }
                // The byte array becomes a file part named "bug_screenshot" with type image/png;
                // every other value is sent as text through ToString.
                if (parameters[key].GetType() == typeof(byte[]) && !String.IsNullOrEmpty(fileKey))
                {
                    // Add BINARY DATA of file found under the key "fileKey"
                    form.AddBinaryData(key, (byte[])parameters[key], fileKey, "image/png");
                }
                else
                {
                    // Add plain text key value pair.
                    form.AddField(key, parameters[key].ToString());
                }
            }

            Backend.SendPostRequest(feedbackUrl, form,
                (string json) =>
                {
                    // The defaults are no message and -1; the -1 is replaced only when a reply or
                    // parse error supplies a code.
                    String errorMessage = null;
                    int errorCode = -1;
                    if (!string.IsNullOrEmpty(json))
                    {
                        Debug.Log(String.Concat("Feedback response: “", json, "”."));

                        JSONNode node = null;
                        try
                        {
                            node = JSONNode.Parse(json);
                        }
                        catch (Exception exception)
                        {
                            errorMessage = String.Concat("Cannot parse JSON: “", exception.Message, "”.");
                            errorCode = API_ERROR_INVALID_JSON;
                        }

                        if (node != null)
                        {
                            // The code is read as a float and cast to int; zero or a negative
                            // value means success below.
                            errorCode = (int)node["error_code"].AsFloat;
                            errorMessage = node["error_message"].Value;
                        }
                    }
                    else
                    {
                        errorCode = API_ERROR_EMPTY_JSON;
                        errorMessage = "No JSON received.";
                    }

                    // A message with no code, for example a reply whose error_code is -1, is given
                    // API_ERROR_UNKNOWN.
                    if (errorMessage != null)
                    {
                        if (errorCode == -1)
                        {
                            errorCode = API_ERROR_UNKNOWN;
                        }
                    }

                    // Only a positive code is a failure; an error_code of 0 calls successCallback.
                    if (errorCode > 0)
                    {
                        errorCallback(errorCode, errorMessage);
                    }
                    else
                    {
                        successCallback();
                    }
                }
            );
        }


        /// <summary>
        /// Sends a feedback to server.
        /// </summary>
        public void SendFeedback(string feedbackText, int lessonId, int taskId, string ratingJson = "", bool doScreenShot = false)
        {
            // A coroutine is needed because taking a screenshot waits for the end of the frame.
            StartCoroutine(SendFeedbackIe(feedbackText, lessonId, taskId, ratingJson, doScreenShot));
        }

        /// <summary>
        /// Sends a feedback to server corutine
        /// </summary>
        private IEnumerator SendFeedbackIe(string feedbackText, int lessonId, int taskId, string ratingJson, bool doScreenShot)
        {
            if (doScreenShot)
            {
                // The capture waits until the frame has been fully rendered.
                yield return new WaitForEndOfFrame();

                Texture2D tex = TextureUtils.GetScreenshot();
                _screenShotBytes = tex.EncodeToPNG();

                // The PNG is also written to local storage as /BugScreenShot.png.
                Storage.WriteBytes("/BugScreenShot.png", _screenShotBytes, false);

                if (tex != null)
                {
                    UnityEngine.Object.Destroy(tex);
                }
            }
            else
            {
                // Clearing the bytes keeps an earlier screenshot from being sent again.
                _screenShotBytes = null;
            }

            // DoSend reads these fields, so they are set before Send is called.
            text = feedbackText;
            rating = ratingJson;
            lesson_id = lessonId;
            task_id = taskId;

            CyvibexController.ShowLoadingIndicatorSimple();

            // Both outcomes show a localized message box and hide the loading indicator shown
            // above.
            Send(() =>
            {
                Debug.Log("Feedback sent!");

                MessageBox.Show(Localization.Translate("FeedbackSent"), "");

                CyvibexController.HideLoadingIndicatorSimple();

            }, (int errorCode, string errorMessage) =>
            {
                MessageBox.Show(Localization.Translate("FeedbackNotSent"), "");

                Dbg.LogDevWarning("Some error occurred while sending feeback!", errorMessage, "feedback");

                CyvibexController.HideLoadingIndicatorSimple();
            });

            // Log upload starts right after Send returns, without waiting for the feedback result,
            // and only when the text contains "BugReport".
            if (feedbackText.Contains("BugReport"))
            {
                Debug.Log("Send logs on BugReport");
                Cyvibex.IO.Logs.UploadLogFiles();
            }
        }
    }
}
