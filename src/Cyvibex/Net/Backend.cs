/*
 * Static helpers for talking to the API server. They build the request URL from a path, hand form
 * or field data to a new RequestScript instance, and turn the server's JSON reply into a success
 * flag and error text for the caller. A session token is kept in a static field and in
 * PlayerPrefs, and is sent as a cookie header. A CertificateHandler subclass accepts a server
 * certificate only when X509Certificate2.Verify passes.
 */
using System.Collections.Generic;
using Cyvibex.IO;
using Cyvibex.Utils;
using SimpleJSON;

namespace Cyvibex.Net
{
    using System; using System.Security.Cryptography.X509Certificates; using UnityEngine; using UnityEngine.Networking; 
    
    public class Backend
    {
        // API error codes //
        public const int API_ERROR_SESSION_EXPIRED = 10;
        public const int API_ERROR_SESSION_NOT_FOUND = 11;

        public const int API_ERROR_CANNOT_CREATE_ACCOUNT = 25;
        public const int API_ERROR_ACCOUNT_NOT_FOUND = 26;

        public const int API_ERROR_EMPTY_JSON = 90;
        public const int API_ERROR_INVALID_JSON = 91;
        public const int API_ERROR_NO_SESSION_KEY_RECEIVED = 92;

        public const int API_ERROR_UNKNOWN = 99;
        public const int API_ERROR_SESSION_INVALID = 38;

        public delegate void ErrorCallback(int errorCode, string errorMessage);
        public delegate void ErrorCallback2(int errorCode, string errorMessage, string contextMessage);
        public delegate void BoolCallback(bool res);
        public delegate void VoidCallback();
        public delegate void StringCallback(string str);

        /// <summary>
        /// Cached session token; it stays empty until SetToken is called or GetTokenHeaders loads
        /// it from PlayerPrefs.
        /// </summary>
        private static string TOKEN = string.Empty;

        /// <summary>
        /// Read from Storage on each use.
        /// </summary>
        private static string ApiHost
        {
            get
            {
                return Storage.ApiHost;
            }
        }

        //main api point POST request
        public static void SendPostRequest(string path, Dictionary<string, string> fields, Action<string> callback)
        {
            // A new RequestScript is instantiated for every request.
            RequestScript.InstantiateRequest().StartPostRequest(UrlHTTPSFromPath(path), fields, callback);
        }

        //main api point POST request
        public static void SendPostRequest(string path, WWWForm form, Action<string> callback, string absUrl = null)
        {
            // When given, an absolute URL replaces the path-based one entirely.
            RequestScript.InstantiateRequest().StartPostRequest(absUrl ?? UrlHTTPSFromPath(path), form, callback);
        }

        //main api point POST request
        public static void SendPostRequest(string path, WWWForm form, Dictionary<string, string> headers, Action<string, string> callback, string absUrl = null)
        {
            // This overload's callback receives the response text and an error string, which
            // ParseResultResponse interprets.
            RequestScript.InstantiateRequest().StartPostRequest(absUrl ?? UrlHTTPSFromPath(path), form, headers, callback);
        }

        private const string defAttachmentSendPath = "/api/result/attachment/save";

        public static void SendAttachment(string name, Dictionary<string, string> fields, byte[] bytes, string fileName, string path = null, 
            Dictionary<string, string> headers = null, Action<bool, string> callback = null)
        {
            var form = new WWWForm();
            // Extra text fields are added to the form before the file, which is sent under the
            // given field name.
            if (fields != null)
            {
                foreach (var pair in fields)
                {
                    form.AddField(pair.Key, pair.Value);
                }
            }
            form.AddBinaryData(name, bytes, fileName, "image/png"); // Applies to all file types
            path = string.IsNullOrEmpty(path) ? defAttachmentSendPath : path;
            // Always uses the path-based URL because absUrl is passed as null. The reply goes
            // through ParseResultResponse, so callback gets a success flag and error text.
            SendPostRequest(path, form, headers, (string res, string errStr) => { ParseResultResponse(res, errStr, callback); }, null);
        }

        /// <summary>
        /// Four outcomes are possible. A null res passes errStr on with false. Unparsable JSON
        /// gives false with the parse message. A non-empty error_message gives false. Otherwise the
        /// success field is reported, with a warning logged when it is false.
        /// </summary>
        private static void ParseResultResponse(string res, string errStr, Action<bool, string> callback=null)
        {
            if (res != null)
            {
                JSONNode resJSON = null;
                try
                {
                    resJSON = JSONNode.Parse(res);
                }
                catch(Exception error)
                {
                    Debug.LogWarning("Exception while parsing response JSON: “" + error.Message + "”.");
                    if (callback != null)
                    {
                        callback(false, "Err parsing JSON: " + error.Message);
                    }
                }

                // resJSON stays null after a parse exception, so the callback is not called a
                // second time.
                if (resJSON != null)
                {
                    string resultErrStr = resJSON["error_message"].Value;
                    if (!string.IsNullOrEmpty(resultErrStr))
                    {
                        if (callback != null)
                        {
                            callback(false, "response = " + resultErrStr);
                        }
                        Debug.LogWarning("Got error while sending : “" + resultErrStr + "”.");
                    }
                    else
                    {
                        var success = resJSON["success"].AsBool;
                        if (callback != null)
                        {
                            callback(success, string.Empty);
                        }
                        if (!success)
                        {
                            Debug.LogWarning("Some reason, success value not TRUE !");
                        }
                    }
                }
            }
            else
            {
                if (callback != null)
                {
                    callback(false, errStr);
                }
            }
        }

        public static string UrlHTTPSFromPath(string path)
        {
            string proto = "https";
            string host = ApiHost;
            if (ApiHost.IndexOf("local") >= 0)
            {
                proto = "http";
            }
            else
            {
                host = DownloadScript.IsCFHttpsReachable ? DownloadScript.allApiHosts[0] : ApiHost;
            }
            return proto + "://" + host + path;
        }

        /// <summary>
        /// Handles replies the same way as SendAttachment, but sends an object dictionary as fields
        /// and lets absUrl override the URL.
        /// </summary>
        public static void SendSomeFields(Dictionary<string, object> fields, string path, string absUrl = null, Dictionary<string, string> headers = null, Action<bool, string> callback = null)
        {
            RequestScript.InstantiateRequest().StartPostRequest(absUrl ?? UrlHTTPSFromPath(path), fields, headers,
                (string res, string errStr) => { ParseResultResponse(res, errStr, callback); });
        }

        /// <summary>
        /// Keeps the token in memory and saves it under "user_token" so that GetTokenHeaders can
        /// restore it after a restart.
        /// </summary>
        public static void SetToken(string token)
        {
            TOKEN = token;
            PlayerPrefs.SetString("user_token", TOKEN);
        }

        public static Dictionary<string, string> GetTokenHeaders()
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            // Reloads the token from PlayerPrefs while the cached value is empty; an empty stored
            // value still produces the header "token=".
            if (string.IsNullOrEmpty(TOKEN))
            {
                TOKEN = PlayerPrefs.GetString("user_token", string.Empty);
            }
            headers.Add("Cookie", "token=" + TOKEN);
            
            return headers;
        }
    }

    /// <summary>
    /// Accepts a server certificate only if X509Certificate2.Verify succeeds on it; any exception
    /// while loading or verifying counts as a rejection.
    /// </summary>
    public class CertificateWhore : CertificateHandler
    {
        protected override bool ValidateCertificate(byte[] certificateData)
        {
            try
            {
                var certificate = new X509Certificate2(certificateData);
                return certificate.Verify();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
