/*
 * Talks to the backend's account endpoints for one lazily created Account. Each public call builds
 * a form with Form, which always carries the device id and the lowercased app flavor and adds the
 * stored session key when asked. The form then goes to Post, which parses the JSON reply and
 * routes it to a success or an error callback. LogIn stores the session key, account id and email
 * token in Settings, and later calls read that key back, so they carry a session only after a
 * successful LogIn; LogOut clears it again.
 */
using System;
using System.Collections.Generic;
using Cyvibex.Common;
using Cyvibex.Net;
using SimpleJSON;
using UnityEngine;

namespace Cyvibex.Models
{
    /// <summary>
    /// The player's account on the app's backend. The session key and account id are kept in
    /// Settings; each call posts a form and reads the JSON answer (error_code 0 is success).
    /// </summary>
    public class Account
    {
        public enum Role { teacher, student }

        const string LoginPath = "/api/account/login";
        const string LogoutPath = "/api/account/logout";
        const string SyncPath = "/api/account/sync";
        const string EmailCheckPath = "/api/account/email/check";
        const string EmailTokenPath = "/api/account/email/token";
        const string AutoTestReportPath = "/api/autotest/report";

        static Account current;
        /// <summary>
        /// Created on first read. The constructor reads role and age from Settings once, so later
        /// changes to those settings do not reach an instance that already exists.
        /// </summary>
        public static Account Current { get { return current ?? (current = new Account()); } }

        public Role role;
        public int age;

        public string SessionKey { get { return Settings.SessionKey; } }
        public int backendId { get { return Settings.BackendAccountId; } }

        Account()
        {
            // Any stored role other than the exact text "teacher", including null or empty, gives
            // student.
            role = Settings.PlayerRole == Role.teacher.ToString() ? Role.teacher : Role.student;
            age = Settings.GetAgeFromLevelOfDifficulty(Settings.LevelOfDifficulty);
        }

        WWWForm Form(bool withSession)
        {
            var form = new WWWForm();
            form.AddField("device_id", SystemInfo.deviceUniqueIdentifier);
            form.AddField("flavor", AppConfig.flavor.ToString().ToLower());
            // With no stored key, the field is left out rather than sent empty.
            if (withSession && !string.IsNullOrEmpty(SessionKey)) form.AddField("session_key", SessionKey);
            return form;
        }

        /// <summary>Posts form to path; ok gets the answer when its error_code is 0, onError the code and message otherwise.</summary>
        static void Post(string path, WWWForm form, Action<JSONNode> ok, Backend.ErrorCallback onError)
        {
            // onError is optional here, but ok is invoked without a null check; every caller in
            // this class passes a success handler.
            Backend.SendPostRequest(path, form, (string json) =>
            {
                if (string.IsNullOrEmpty(json)) { onError?.Invoke(Backend.API_ERROR_EMPTY_JSON, "No JSON received."); return; }
                JSONNode node;
                try { node = JSONNode.Parse(json); }
                catch (Exception e) { onError?.Invoke(Backend.API_ERROR_INVALID_JSON, "Cannot parse JSON: " + e.Message); return; }
                if (node == null) { onError?.Invoke(Backend.API_ERROR_INVALID_JSON, "Cannot parse JSON."); return; }
                int code = node["error_code"].AsInt;
                string message = node["error_message"].Value;
                // A reply fails when the code is nonzero or when any message is present. For
                // example, code 0 with message "x" goes to onError as API_ERROR_UNKNOWN with "x",
                // and code 5 with no message goes as 5 with an empty message.
                if (code != 0 || !string.IsNullOrEmpty(message))
                    onError?.Invoke(code != 0 ? code : Backend.API_ERROR_UNKNOWN, message);
                else
                    ok(node);
            });
        }

        public void LogIn(Backend.VoidCallback onOk, Backend.ErrorCallback onError)
        {
            // Login is sent without the session key, even when one is stored, and carries the
            // role.
            var form = Form(false);
            form.AddField("role", role.ToString());
            Post(LoginPath, form, node =>
            {
                string key = node["session_key"].Value;
                // A success reply with no session key is still treated as an error, and Settings
                // stay unchanged in that case.
                if (string.IsNullOrEmpty(key)) { onError?.Invoke(Backend.API_ERROR_NO_SESSION_KEY_RECEIVED, "No session key received."); return; }
                Settings.SessionKey = key;
                Settings.BackendAccountId = node["account_id"].AsInt;
                // An empty email token in the reply keeps the one already stored.
                if (!string.IsNullOrEmpty(node["email_token"].Value)) Settings.BackendEmailToken = node["email_token"].Value;
                onOk?.Invoke();
            }, onError);
        }

        public void LogOut(Backend.VoidCallback onOk, Backend.ErrorCallback onError)
        {
            Post(LogoutPath, Form(true), node =>
            {
                // Cleared only after the backend confirms; on any error the key and id stay as
                // they were.
                Settings.SessionKey = null;
                Settings.BackendAccountId = 0;
                onOk?.Invoke();
            }, onError);
        }

        /// <summary>Sends the account's role and age.</summary>
        public void Synchronize(Backend.VoidCallback onOk, Backend.ErrorCallback onError)
        {
            var form = Form(true);
            form.AddField("role", role.ToString());
            // An age of zero or less is left out of the form.
            if (age > 0) form.AddField("age", age);
            Post(SyncPath, form, node => onOk?.Invoke(), onError);
        }

        /// <summary>Asks whether the backend got the email sent with the email token.</summary>
        public void CheckEmailReceived(Backend.BoolCallback callback)
        {
            var form = Form(true);
            form.AddField("email_token", Settings.BackendEmailToken ?? string.Empty);
            Post(EmailCheckPath, form, node =>
            {
                // Error replies also give false, so false means either not received or a failed
                // request; BackendEmailReceived changes only on a successful reply.
                bool received = node["received"].AsBool;
                Settings.BackendEmailReceived = received ? 1 : 0;
                callback?.Invoke(received);
            }, (code, message) => callback?.Invoke(false));
        }

        /// <summary>Gets a fresh email token while logged in.</summary>
        public void RefreshEmailToken()
        {
            // Without a session key, nothing is sent and nothing is logged.
            if (string.IsNullOrEmpty(SessionKey)) return;
            Post(EmailTokenPath, Form(true), node =>
            {
                if (!string.IsNullOrEmpty(node["email_token"].Value)) Settings.BackendEmailToken = node["email_token"].Value;
            }, (code, message) => Debug.LogWarning("Email token not refreshed: " + code + " " + message));
        }

        /// <summary>Posts the report; byte[] values go as files (named fileName), the rest as fields.</summary>
        public void SendAutoTestReport(Dictionary<string, object> report, string fileName = "report.png", Action<bool> callback = null)
        {
            var form = Form(true);
            foreach (var pair in report)
            {
                // Every byte array goes with the same fileName and image/png type. Null values are
                // skipped, and other values are sent as their ToString text.
                if (pair.Value is byte[] bytes) form.AddBinaryData(pair.Key, bytes, fileName, "image/png");
                else if (pair.Value != null) form.AddField(pair.Key, pair.Value.ToString());
            }
            Post(AutoTestReportPath, form, node => callback?.Invoke(true), (code, message) =>
            {
                Debug.LogWarning("AutoTest report not sent: " + code + " " + message);
                callback?.Invoke(false);
            });
        }
    }
}
