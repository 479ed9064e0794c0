// Stand-in for Unity's UnityEngine.Networking.UnityWebRequest (no engine here): real HTTP through the
// shared HttpClient; reading the request's state waits for the pending response (bounded by timeout).
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>
    /// SendWebRequest builds one WebExchange from the method, URL, headers, upload body, content
    /// type and timeout. A second call returns the same operation, where Unity throws because the
    /// request was already sent. isDone, result, error, responseCode and the handler getters all go
    /// through Complete. Complete gives the whole body to the download handler just once, and not
    /// at all on a connection error. result checks for a connection error first, then a protocol
    /// error, then a handler error. downloadedBytes and downloadProgress read live counts without
    /// waiting. Dispose cancels an unfinished exchange and then disposes the handlers.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal const string kHttpVerbGET = "GET";
        internal const string kHttpVerbPOST = "POST";

        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        WebExchange exchange;
        UnityWebRequestAsyncOperation operation;
        bool handlerFed;

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        DownloadHandler download;
        public DownloadHandler downloadHandler
        {
            get => download;
            set { download = value; if (value != null) value.owner = this; }
        }
        public UploadHandler uploadHandler { get; set; }
        public CertificateHandler certificateHandler { get; set; }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri)
            => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), null);
            if (formData != null)
            {
                r.uploadHandler = new UploadHandlerRaw(formData.data) { contentType = formData.ContentType };
                foreach (var h in formData.headers) r.SetRequestHeader(h.Key, h.Value);
            }
            return r;
        }

        /// <summary>Posts the text as the body with the given content type.</summary>
        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), null);
            r.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType };
            return r;
        }

        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            var r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), null);
            string boundary = "----UnityFormBoundary" + Guid.NewGuid().ToString("N").Substring(0, 16);
            byte[] body = MultipartBody.Build(multipartFormSections, boundary);
            r.uploadHandler = new UploadHandlerRaw(body) { contentType = "multipart/form-data; boundary=" + boundary };
            return r;
        }

        public void SetRequestHeader(string name, string value) { requestHeaders[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (exchange == null)
            {
                byte[] body = uploadHandler?.data;
                exchange = new WebExchange(method, url, requestHeaders, body, uploadHandler?.contentType, timeout);
                operation = new UnityWebRequestAsyncOperation(this);
            }
            return operation;
        }

        /// <summary>Waits for a sent request's response and hands the body to the download handler once.</summary>
        internal void Complete()
        {
            if (exchange == null) return;
            exchange.Wait();
            if (!handlerFed && exchange.Finished)
            {
                handlerFed = true;
                if (!exchange.IsConnectionError && downloadHandler != null)
                    downloadHandler.Receive(exchange.Body ?? new byte[0], this);
            }
        }

        public bool isDone
        {
            get { if (exchange == null) return false; Complete(); return exchange.Finished; }
        }

        public Result result
        {
            get
            {
                if (exchange == null) return Result.InProgress;
                Complete();
                if (!exchange.Finished) return Result.InProgress;
                if (exchange.IsConnectionError) return Result.ConnectionError;
                if (exchange.IsProtocolError) return Result.ProtocolError;
                if (downloadHandler != null && !string.IsNullOrEmpty(downloadHandler.error)) return Result.DataProcessingError;
                return Result.Success;
            }
        }

        public string error
        {
            get
            {
                if (exchange == null) return null;
                Complete();
                if (!string.IsNullOrEmpty(exchange.Error)) return exchange.Error;
                if (downloadHandler != null && !string.IsNullOrEmpty(downloadHandler.error)) return "Data Processing Error, see Download Handler error";
                return null;
            }
        }

        public bool isNetworkError => result == Result.ConnectionError;

        public long responseCode { get { if (exchange == null) return 0; Complete(); return exchange.StatusCode; } }

        /// <summary>Live: bytes of the body received so far (does not wait).</summary>
        public ulong downloadedBytes => exchange == null ? 0UL : (ulong)exchange.Received;

        /// <summary>Live: share of the body received so far, 1 when finished (does not wait).</summary>
        public float downloadProgress
        {
            get
            {
                if (exchange == null) return -1f;
                if (exchange.Finished) return 1f;
                long exp = exchange.Expected;
                return exp > 0 ? Mathf.Clamp01((float)exchange.Received / exp) : 0f;
            }
        }

        internal bool FinishedNoWait => exchange != null && exchange.Finished;

        public void Dispose()
        {
            if (exchange != null && !exchange.Finished) exchange.Cancel("Request aborted");
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
            certificateHandler?.Dispose();
        }
    }

    /// <summary>The operation SendWebRequest returns; a coroutine yielding it waits for the response.</summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public override bool isDone => webRequest.isDone;
        public override float progress => webRequest.FinishedNoWait ? 1f : Mathf.Max(0f, webRequest.downloadProgress);
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(), null);
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }

    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri, 0), null);
        public static UnityWebRequest GetAssetBundle(string uri, uint version, uint crc)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri, crc), null);
        public static UnityWebRequest GetAssetBundle(string uri, Hash128 hash, uint crc)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri, crc), null);
    }
}
