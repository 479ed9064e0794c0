/*
 * Sends HTTP POST and GET requests through UnityWebRequest coroutines run on a dedicated
 * GameObject, and reports each outcome through a callback. The public StartPostRequest overloads
 * turn their input (field dictionaries, a WWWForm, a JSON node or image bytes) into a form, a JSON
 * body or multipart sections. Form and JSON requests all end in the five-argument DoPostRequestIe,
 * while image uploads use their own loop. Both POST coroutines destroy the host object via
 * TaskUtils.DestroyTrf after invoking the callback. The GET path never destroys it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;
using UnityEngine.Networking;
using SimpleJSON;

namespace Cyvibex.Net
{
    public class RequestScript : MonoBehaviour
    {
        /// <summary>
        /// Creates a fresh, named GameObject carrying this component, so each request runs its
        /// coroutine on its own host object.
        /// </summary>
        public static RequestScript InstantiateRequest()
        {
            var go = new GameObject();
            go.name = "Request being sent";
            return go.AddComponent<RequestScript>();
        }

        public void StartPostRequest(string url, Dictionary<string, string> fields, Action<string> callback)
        {
            StartCoroutine(DoPostRequestIe(url, fields, callback));
        }

        /// <summary>
        /// Only the fields are required here; a null callback is tolerated because the wrapper
        /// delegate invokes it with ?.
        /// </summary>
        public void StartPostRequest(Dictionary<string, object> fields, string url = null, Dictionary<string, string> headers = null, Action<string, string> callback = null)
        {
            WWWForm form = new WWWForm();
            foreach (var fld in fields)
            {
                // Boxed ints go through the int overload of AddField; every other value is sent as
                // its ToString() text.
                if (fld.Value is int)
                    form.AddField(fld.Key, Convert.ToInt32(fld.Value));
                else
                    form.AddField(fld.Key, fld.Value.ToString());
            }

            StartCoroutine(DoPostRequestIe(url, form, headers, delegate(string sStr, string errStr)
            {
                callback?.Invoke(sStr, errStr);
            }));
        }

        /// <summary>
        /// The callback is passed straight through and invoked without a null check, so it must be
        /// non-null.
        /// </summary>
        public void StartPostRequest(string url, WWWForm form, Dictionary<string, string> headers,
            Action<string, string> callback)
        {
            StartCoroutine(DoPostRequestIe(url, form, headers, callback));
        }

        public void StartPostRequest(string url, Dictionary<string, object> fields,
            Dictionary<string, string> headers,
            Action<string, string> callback)
        {
            WWWForm form = new WWWForm();
            foreach (var fld in fields)
            {
                if (fld.Value is int)
                    form.AddField(fld.Key, Convert.ToInt32(fld.Value));
                else
                    form.AddField(fld.Key, fld.Value.ToString());
            }

            StartCoroutine(DoPostRequestIe(url, form, headers, callback));
        }

        public void StartPostRequest(string url, WWWForm form, Action<string> callback)
        {
            StartCoroutine(DoPostRequestIe(url, form, null, delegate(string s1, string s2)
            {
                callback?.Invoke(s1);
            }));
        }

        /// <summary>
        /// Each dictionary key is used as the uploaded file name and each value as its JPEG bytes.
        /// </summary>
        public void StartPostRequest(string path, Dictionary<string, byte[]> data, Dictionary<string, string> headers,
            Action<bool, string> callback)
        {
            StartCoroutine(DoPostRequestIe(path, data, headers, callback));
        }

        public void StartPostRequest(string url, JSONNode json, Dictionary<string, string> headers,
            Action<string, string> callback)
        {
            // A null JSON node falls back to an empty form, which takes the form branch of the
            // five-argument coroutine.
            if (json != null)
                StartCoroutine(DoPostRequestIe(url, null, json, headers, callback));
            else
                StartCoroutine(DoPostRequestIe(url, new WWWForm(), headers, callback));
        }

        /// <summary>
        /// Uploads one request per image in sequence, then reports once for the whole batch.
        /// </summary>
        IEnumerator DoPostRequestIe(string path, Dictionary<string, byte[]> imgsData, Dictionary<string, string> headers, Action<bool, string> callback)
        {
            string errTexts = string.Empty;

            // The path is turned into a full HTTPS URL by Backend before any request is built.
            string url = Backend.UrlHTTPSFromPath(path);

            foreach (var imgD in imgsData)
            {
                List<IMultipartFormSection> formData = new List<IMultipartFormSection>();

                // Every request carries a single multipart section named "image" with content type
                // image/jpeg.
                formData.Add(new MultipartFormFileSection("image", imgD.Value, imgD.Key, "image/jpeg"));

                using (UnityWebRequest www = UnityWebRequest.Post(url, formData))
                {
                    if (headers != null)
                    {
                        foreach (var key in headers.Keys)
                        {
                            www.SetRequestHeader(key, headers[key]);
                        }
                    }

                    yield return www.SendWebRequest();

                    if (www.result == UnityWebRequest.Result.Success)
                    {
                        Dbg.Log($"Uploaded IMAGE : {imgD.Key}  {www.downloadHandler.text}", Color.green, false);
                    } else 
                    {
                        string errStr = www.error;
                        // Errors accumulate with a ";" after each. For example, if the second of
                        // two uploads fails with "timeout", the callback receives (false,
                        // "timeout;").
                        errTexts += errStr + ";";
                        Dbg.Log($"Error upload {url}”: “{errStr}", Color.yellow, false);
                    }
                }
            }
            
            // Success is true only when no upload added an error, so an empty dictionary reports
            // (true, "").
            callback.Invoke(string.IsNullOrEmpty(errTexts), errTexts);
            TaskUtils.DestroyTrf(transform);
        }

        IEnumerator DoPostRequestIe(string url, WWWForm form, Dictionary<string, string> headers, Action<string, string> callback)
        {
            // Yielding the nested enumerator makes Unity run the five-argument coroutine to
            // completion inside this one.
            yield return DoPostRequestIe(url, form, null, headers, callback);
        }

        IEnumerator DoPostRequestIe(string url, WWWForm form, JSONNode json, Dictionary<string, string> headers, Action<string, string> callback)
        {
            UnityWebRequest www;
            
            // The form is used only when a form is given and no JSON is. Otherwise the JSON text
            // is posted as application/json.
            if (form != null && json == null)
                www = UnityWebRequest.Post(url, form);
            else
                www = UnityWebRequest.Post(url,json.ToString(),"application/json");
            if (headers != null)
            {
                foreach (var key in headers.Keys)
                {
                    www.SetRequestHeader(key, headers[key]);
                }
            }

            yield return www.SendWebRequest();
            Debug.Log("Logs Upload url: " + url);
            
            // On success the callback gets the response body and an empty error string. On failure
            // it gets null and the request's error message.
            if (www.result == UnityWebRequest.Result.Success)
            {
                callback.Invoke(www.downloadHandler.text, string.Empty);
            }
            else
            {
                string errStr = www.error;
                Dbg.LogDebug($"Error upload {url}”: “{errStr}", Color.yellow);
                callback.Invoke(null, errStr);
            }
            
            // The request is disposed before the host is destroyed, because this overload creates
            // it without a using block.
            www?.Dispose();
            TaskUtils.DestroyTrf(transform);
        }

        /// <summary>
        /// Copies string pairs into a form and adapts the one-argument callback, discarding the
        /// error string.
        /// </summary>
        IEnumerator DoPostRequestIe(string url, Dictionary<string, string> data, Action<string> callback)
        {
            WWWForm form = new WWWForm();
            foreach (var s in data.Keys)
            {
                form.AddField(s, data[s]);
            }

            yield return StartCoroutine(DoPostRequestIe(url, form, null, delegate(string s1, string s2)
            {
                callback?.Invoke(s1);
            }));
        }
        
        
        public void StartGetRequest(string url,Action<string> callback)
        {
            StartCoroutine(StartGetRequestIe(url,callback));
        }
        
        /// <summary>
        /// The using declaration disposes the request when the coroutine ends.
        /// </summary>
        IEnumerator StartGetRequestIe(string url, Action<string> callback)
        {
            using UnityWebRequest www = UnityWebRequest.Get(url);
            {
                www.SendWebRequest ();  
                // Polls once per frame until the result leaves the in-progress state, whether it
                // ends in success or in one of the three error kinds.
                while (www.result != UnityWebRequest.Result.ConnectionError &&  www.result != UnityWebRequest.Result.ProtocolError &&  www.result != UnityWebRequest.Result.DataProcessingError && www.result != UnityWebRequest.Result.Success) {  
                    yield return null;  
                }  
               
               
                if(www.result == UnityWebRequest.Result.Success) {  
                    var data = www.downloadHandler.data;
                
                    Dbg.Log("Success! data = " + data.Length,Color.green);
                    // The downloaded bytes are expected to be a zip archive; Unzipper extracts a
                    // single file and returns it as the string passed to the callback.
                    var str = Unzipper.UnzipOneFile(data);
                    
                    callback?.Invoke(str);
                }  
                  
                else {  
                    var errStr = www.error;
                    Dbg.Log("ERROR: "+ errStr,Color.red);
                    // Failure is signalled to the callback only by an empty string, so callers
                    // cannot tell an error from an empty unzipped file.
                    callback?.Invoke(String.Empty);

                }
            }
        }   
        
        
    }
}
