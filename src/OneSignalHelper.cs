/*
 * Asks for push permission through OneSignal when the app has never asked or the platform reports
 * no permission, then records in PlayerPrefs that it asked. Acceptance lifts OneSignal's
 * privacy-consent requirement, and InitPushNotifications only yields one frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using OneSignalSDK;
using Cyvibex.Utils;

public class OneSignalHelper : MonoBehaviour {

    /// <summary>
    /// As async void it returns to the caller at the await and resumes once the user answers.
    /// </summary>
    public async void RegisterForPushNotificationsNow() {
        bool needToAskPermission = !DidAskForPushNotificationPermission() || !PlatformAPIs.isNotificationsPermissionGiven();
        if (needToAskPermission)
        {
            NotificationPermission res = await OneSignal.Default.PromptForPushNotificationsWithUserResponse();
            if (res == NotificationPermission.Authorized) {
                Dbg.Log("OneSignal* promptForPushNotificationsResponse: Accepted");
                OneSignal.Default.RequiresPrivacyConsent = false;
            } else {
                Dbg.Log("OneSignal* promptForPushNotificationsResponse: " + res);
            }

            // Recorded whatever the answer, so a declined prompt still counts as asked and later
            // asks depend only on platform permission.
            SetAskedForPushNotificationsPermission();
        }
    }

    public IEnumerator InitPushNotifications(bool isAutoPrompt) {
        yield return null;
    }

    public bool DidAskForPushNotificationPermission() {
        // A missing key reads as 0, which counts as not asked.
        return PlayerPrefs.GetInt("asked_for_push_notifications_permission") == 1;
    }

    void SetAskedForPushNotificationsPermission() {
        PlayerPrefs.SetInt("asked_for_push_notifications_permission", 1);
    }
}
