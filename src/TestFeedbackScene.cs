/*
 * Drives the same button scene as the account test, but for feedback. Start finds four buttons by
 * object name, caches Feedback.Instance and Account.Current, draws the status and fills the
 * feedback text. Update polls the buttons every frame. Log in, log out and data clearing behave as
 * in the account test, while the Synchronize button sends the feedback. Success and error
 * callbacks redraw a status TextMesh from the session key and backend id.
 */
using Cyvibex.Handlers;
using Cyvibex.Models;
using UnityEngine;
using Cyvibex.Common;
using System;

public class TestFeedbackScene : MonoBehaviour
{
    private ButtonS loginButtonScript;
    private ButtonS logoutButtonScript;
    private ButtonS syncButtonScript;
    private ButtonS clearDataButtonScript;
    private Feedback feedback;
    private Account account;

    void Start()
    {
        loginButtonScript = GameObject.Find("LogIn").GetComponent<ButtonS>();
        logoutButtonScript = GameObject.Find("LogOut").GetComponent<ButtonS>();
        syncButtonScript = GameObject.Find("Synchronize").GetComponent<ButtonS>();
        clearDataButtonScript = GameObject.Find("ClearData").GetComponent<ButtonS>();
        feedback = Feedback.Instance;
        account = Account.Current;

        UpdateStatus();
        // Filled once in Start; the Synchronize handler below sends this feedback object without
        // changing its text.
        feedback.text = "new test Feedback";   
    }

    void Update()
    {
        if (loginButtonScript != null && loginButtonScript.IsUpCheckOnce)
        {
            Debug.Log("Log in button pressed.");
            account.LogIn(() =>
            {
                Debug.Log("Logged in.");
                UpdateStatus();
            }, (errorCode, errorMessage) =>
            {
                Debug.LogWarning("Some error occurred while trying to log in.");
                UpdateStatus();
            });
        }

        if (logoutButtonScript != null && logoutButtonScript.IsUpCheckOnce)
        {
            Debug.Log("Log out button pressed.");
            // With no session key held, log out is skipped with only a warning, so no request is
            // made.
            if (String.IsNullOrEmpty(Settings.SessionKey))
            {
                Debug.LogWarning("No session key is saved locally, cannot log out.");
            }
            else
            {
                account.LogOut(() =>
                {
                    Debug.Log("Successfully logged out.");
                    UpdateStatus();
                }, (errorCode, errorMessage) =>
                {
                    UpdateStatus(errorMessage);
                    Debug.LogWarning("Cannot log out, error message: “" + errorMessage + "”.");
                });
            }
        }

        if (syncButtonScript.IsUpCheckOnce)
        {
            // The success path redraws the derived status, while the error path shows errorMessage
            // in its place until another update rebuilds the text.
            feedback.Send(() =>
            {
                Debug.Log("Feedback send.");
                UpdateStatus();
            }, (errorCode, errorMessage) =>
            {
                Debug.LogWarning("Some error occurred while senf feedback.");
                UpdateStatus(errorMessage);
            });
        }
        if (clearDataButtonScript != null && clearDataButtonScript.IsUpCheckOnce)
        {
            Debug.Log("Clear data button pressed, clearing saved data from preferences.");
            // Clearing both values means the next rebuilt status shows "NONE." and drops the id
            // line, unless Account.Current still has a positive backendId.
            Settings.SessionKey = null;
            Settings.BackendAccountId = 0;
            UpdateStatus("Cleaned locally saved data.");
        }
    }

    private void UpdateStatus()
    {
        UpdateStatus(null);
    }

    /// <summary>
    /// Null rebuilds the text from the session key plus an id line. The id comes from
    /// Account.Current.backendId, or else from Settings.BackendAccountId, whichever is positive
    /// first. Any other message is shown unchanged.
    /// </summary>
    private void UpdateStatus(string message_)
    {
        var account = Account.Current;

        Debug.Log("Updating text status.");
        var statusText = GameObject.Find("StatusText").GetComponent<TextMesh>();
        string sMsg;
        if (message_ == null)
        {
            if (String.IsNullOrEmpty(Settings.SessionKey))
            {
                sMsg = "Session key: NONE.";
            }
            else
            {
                sMsg = "Session key: “" + Settings.SessionKey + "”.";
            }
            if (account != null && account.backendId > 0)
            {
                sMsg = sMsg + "\nBackend account ID: " + Convert.ToString(account.backendId);
            }
            else if (Settings.BackendAccountId > 0)
            {
                sMsg = sMsg + "\nBackend account ID: " + Convert.ToString(Settings.BackendAccountId);
            }
        }
        else
        {
            sMsg = message_;
        }
        statusText.text = sMsg;
    }
}
