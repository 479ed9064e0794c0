/*
 * Tests account actions from a scene. Start finds four buttons by object name and caches
 * Account.Current. Update then polls each button every frame to start log in, log out or
 * synchronization, or to wipe the stored session key and backend id. Each request's success and
 * error callbacks redraw a status TextMesh, so the text follows whichever request finished last.
 */
using Cyvibex.Handlers;
using Cyvibex.Models;
using UnityEngine;
using Cyvibex.Common;
using System;

public class TestAccountScene : MonoBehaviour
{
    private ButtonS loginButtonScript;
    private ButtonS logoutButtonScript;
    private ButtonS syncButtonScript;
    private ButtonS clearDataButtonScript;
    private Account account;

    void Start()
    {
        loginButtonScript = GameObject.Find ("LogIn").GetComponent<ButtonS> ();
        logoutButtonScript = GameObject.Find("LogOut").GetComponent<ButtonS>();
        syncButtonScript = GameObject.Find("Synchronize").GetComponent<ButtonS>();
        clearDataButtonScript = GameObject.Find("ClearData").GetComponent<ButtonS>();
        account = Account.Current;

        UpdateStatus();
    }

    void Update()
    {
        if (loginButtonScript != null && loginButtonScript.IsUpCheckOnce)
        {
            Debug.Log ("Log in button pressed.");
            // The callbacks run when the request finishes, which can be frames later. The error
            // callback ignores errorCode and errorMessage and just redraws the derived status.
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
            Debug.Log ("Log out button pressed.");
            // Log out is only requested when a session key is held locally; otherwise a warning is
            // logged and the status text is left as it is.
            if (String.IsNullOrEmpty(Settings.SessionKey))
            {
                Debug.LogWarning ("No session key is saved locally, cannot log out.");
            }
            else
            {
                account.LogOut(() => 
                {
                    Debug.Log ("Successfully logged out.");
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
            account.Synchronize(() => 
                {
                    Debug.Log ("Account probably synchronized.");
                    UpdateStatus();
                }, (errorCode, errorMessage) =>
                {
                    Debug.LogWarning("Some error occurred while account sychronization.");
                    UpdateStatus(errorMessage);
                });
        }
        if (clearDataButtonScript != null && clearDataButtonScript.IsUpCheckOnce)
        {
            Debug.Log("Clear data button pressed, clearing saved data from preferences.");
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
    /// A null message rebuilds the text; any other message replaces it. The id line prefers
    /// Account.Current.backendId, then Settings.BackendAccountId. With no session key, backendId 0
    /// and a stored id of 42, the text is "Session key: NONE." followed by "Backend account ID:
    /// 42". With both ids at 0 the id line is left out.
    /// </summary>
    private void UpdateStatus(string message_)
    {
        // Read again instead of using the field, so a callback shows whichever account is current
        // when it fires.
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
        }else
        {
            sMsg = message_;
        }
        statusText.text = sMsg;
    }
}
