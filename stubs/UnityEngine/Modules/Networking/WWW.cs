// Stand-in for Unity's legacy UnityEngine.WWW and WWWForm (no engine here): WWW is a yield
// instruction over the same HTTP code as UnityWebRequest; WWWForm builds a real url-encoded or
// multipart/form-data body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine.Networking;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly WebExchange exchange;
        readonly int frame = Time.frameCount;
        Texture2D decoded;

        public string url { get; }

        public WWW(string url) : this(url, null, null) { }

        public WWW(string url, WWWForm form)
            : this(url, form?.data, form?.headers) { }

        /// <summary>Posts postData when given (GET otherwise), with the given request headers.</summary>
        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            this.url = url;
            string contentType = null;
            var hdrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (headers != null)
                foreach (var h in headers) hdrs[h.Key] = h.Value;
            if (postData != null && !hdrs.TryGetValue("Content-Type", out contentType))
                contentType = "application/x-www-form-urlencoded";
            exchange = new WebExchange(postData != null ? "POST" : "GET", url, hdrs, postData, contentType, 0);
        }

        public override bool keepWaiting => !isDone;

        /// <summary>Not in the frame that made the request (as in Unity, a yield on it goes on in a later frame); then it waits for the response.</summary>
        public bool isDone { get { if (Time.frameCount == frame) return false; exchange.Wait(); return exchange.Finished; } }

        public string error { get { exchange.Wait(); return exchange.Error; } }

        /// <summary>Live share of the body received so far (does not wait).</summary>
        public float progress
        {
            get
            {
                if (exchange.Finished) return 1f;
                long exp = exchange.Expected;
                return exp > 0 ? Mathf.Clamp01((float)exchange.Received / exp) : 0f;
            }
        }

        public int bytesDownloaded => (int)exchange.Received;

        /// <summary>
        /// This stub blocks until the response arrives; Unity's WWW waits only for local files, and
        /// during an unfinished download it logs an error and gives an empty array.
        /// </summary>
        public byte[] bytes { get { exchange.Wait(); return exchange.Body ?? new byte[0]; } }

        public string text
        {
            get
            {
                var d = bytes;
                int skip = d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(d, skip, d.Length - skip);
            }
        }

        public Dictionary<string, string> responseHeaders
        {
            get
            {
                exchange.Wait();
                var d = new Dictionary<string, string>(exchange.Headers, StringComparer.OrdinalIgnoreCase);
                // STATUS here holds only the code, as in "HTTP/1.1 404"; Unity's WWW adds the
                // status name after the code.
                if (exchange.StatusCode > 0) d["STATUS"] = "HTTP/1.1 " + exchange.StatusCode;
                return d;
            }
        }

        /// <summary>The body decoded as an image; null when it is not one.</summary>
        public Texture2D textureNonReadable
        {
            get
            {
                if (decoded == null && isDone && string.IsNullOrEmpty(error))
                {
                    var t = new Texture2D(2, 2);
                    if (t.LoadImage(bytes)) decoded = t;
                }
                return decoded;
            }
        }

        /// <summary>A silent clip as long as the downloaded audio file.</summary>
        public AudioClip GetAudioClip(bool threeD, bool stream, AudioType audioType)
        {
            if (!isDone || !string.IsNullOrEmpty(error)) return null;
            return AudioClip.FromFileBytes(Path.GetFileNameWithoutExtension(url ?? ""), bytes, audioType, stream);
        }

        public void Dispose() { exchange.Cancel("Request aborted"); }

        public static string EscapeURL(string s) => EscapeURL(s, Encoding.UTF8);

        /// <summary>Percent-encodes like Unity: space as '+', unreserved characters kept.</summary>
        public static string EscapeURL(string s, Encoding e)
        {
            if (s == null) return null;
            if (s.Length == 0) return "";
            var sb = new StringBuilder();
            foreach (byte b in e.GetBytes(s))
            {
                char c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '*')
                    sb.Append(c);
                else if (c == ' ') sb.Append('+');
                else sb.Append('%').Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        public static string UnEscapeURL(string s)
        {
            if (s == null) return null;
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }
    }

    public class WWWForm
    {
        readonly List<(string name, byte[] data, string fileName, string mime)> fields = new List<(string, byte[], string, string)>();
        readonly string boundary = "----UnityWWWFormBoundary" + Guid.NewGuid().ToString("N").Substring(0, 16);
        bool multipart;

        public void AddField(string fieldName, string value)
        {
            fields.Add((fieldName, Encoding.UTF8.GetBytes(value ?? ""), null, "text/plain; charset=\"utf-8\""));
        }

        public void AddField(string fieldName, int i) { AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture)); }

        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
        {
            multipart = true;
            fields.Add((fieldName, contents ?? new byte[0], fileName ?? fieldName + ".dat",
                string.IsNullOrEmpty(mimeType) ? "application/octet-stream" : mimeType));
        }

        internal string ContentType => multipart ? "multipart/form-data; boundary=\"" + boundary + "\"" : "application/x-www-form-urlencoded";

        public Dictionary<string, string> headers => new Dictionary<string, string> { { "Content-Type", ContentType } };

        public byte[] data
        {
            get
            {
                if (multipart)
                {
                    var sections = new List<IMultipartFormSection>();
                    foreach (var f in fields) sections.Add(new FormSection(f.name, f.data, f.fileName, f.mime));
                    return MultipartBody.Build(sections, boundary);
                }
                var sb = new StringBuilder();
                foreach (var f in fields)
                {
                    if (sb.Length > 0) sb.Append('&');
                    sb.Append(WWW.EscapeURL(f.name)).Append('=').Append(WWW.EscapeURL(Encoding.UTF8.GetString(f.data)));
                }
                return Encoding.UTF8.GetBytes(sb.ToString());
            }
        }

        sealed class FormSection : IMultipartFormSection
        {
            public FormSection(string n, byte[] d, string f, string c) { sectionName = n; sectionData = d; fileName = f; contentType = c; }
            public string sectionName { get; }
            public byte[] sectionData { get; }
            public string fileName { get; }
            public string contentType { get; }
        }
    }
}
