// Stand-in for Unity's native web-request transport (no engine here): one shared .NET HttpClient
// does the real HTTP; file:// URLs (and plain local paths) are read from disk. A host name that the player
// lists in WebHosts connects to its endpoint on this machine, as a hosts file would point it there.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>Not a Unity API: host names that resolve to an endpoint on this machine (the host sets them).</summary>
    public static class WebHosts
    {
        public static readonly ConcurrentDictionary<string, IPEndPoint> OnThisMachine =
            new ConcurrentDictionary<string, IPEndPoint>(StringComparer.OrdinalIgnoreCase);

        internal static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken token)
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(OnThisMachine.TryGetValue(context.DnsEndPoint.Host, out var local)
                    ? local : (EndPoint)context.DnsEndPoint, token).ConfigureAwait(false);
                return new NetworkStream(socket, true);
            }
            catch { socket.Dispose(); throw; }
        }
    }

    /// <summary>One HTTP exchange running in the background. Not a Unity API.</summary>
    internal sealed class WebExchange
    {
        // Bound for a wait when the caller set no timeout (Unity's 0 means "none").
        internal const int DefaultWaitSeconds = 100;

        /// <summary>
        /// Redirects are followed up to .NET's default of 50 for every request, not up to Unity's
        /// per-request redirectLimit, whose default is 32.
        /// </summary>
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = true, ConnectCallback = WebHosts.ConnectAsync })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        readonly CancellationTokenSource cts = new CancellationTokenSource();
        readonly Task task;
        readonly int timeoutSeconds;
        string cancelReason;

        // Live progress (written by the background task).
        long received;
        long expected = -1;

        public bool Finished { get; private set; }
        public long StatusCode { get; private set; }
        public string Error { get; private set; }
        public bool IsConnectionError { get; private set; }
        public bool IsProtocolError { get; private set; }
        public byte[] Body { get; private set; }
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public long Received => Interlocked.Read(ref received);
        public long Expected => Interlocked.Read(ref expected);

        public WebExchange(string method, string url, IDictionary<string, string> headers, byte[] body,
            string contentType, int timeoutSeconds)
        {
            this.timeoutSeconds = timeoutSeconds;
            var hdrs = headers == null ? new Dictionary<string, string>() : new Dictionary<string, string>(headers);
            task = Task.Run(() => RunAsync(method ?? "GET", url, hdrs, body, contentType));
        }

        /// <summary>Waits (blocking) for the response, at most the request's timeout.</summary>
        public void Wait()
        {
            if (Finished) return;
            int seconds = timeoutSeconds > 0 ? timeoutSeconds : DefaultWaitSeconds;
            bool done;
            try { done = task.Wait(TimeSpan.FromSeconds(seconds)); }
            catch (AggregateException) { done = true; }
            if (!done)
            {
                Cancel("Request timeout");
                try { task.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
            }
        }

        public void Cancel(string reason)
        {
            if (Finished) return;
            cancelReason = reason;
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
        }

        async Task RunAsync(string method, string url, Dictionary<string, string> headers, byte[] body, string contentType)
        {
            if (timeoutSeconds > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            try
            {
                string localPath = LocalPath(url);
                if (localPath != null) ReadFile(localPath);
                else await SendHttpAsync(method, url, headers, body, contentType).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                Fail(cancelReason ?? "Request timeout");
            }
            catch (HttpRequestException e)
            {
                var sock = e.InnerException as SocketException;
                Fail(sock != null && (sock.SocketErrorCode == SocketError.HostNotFound || sock.SocketErrorCode == SocketError.NoData)
                    ? "Cannot resolve destination host" : "Cannot connect to destination host");
            }
            catch (Exception e) when (e is UriFormatException || e is InvalidOperationException || e is NotSupportedException)
            {
                Fail("Malformed URL");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Fail("Cannot connect to destination host");
            }
            finally
            {
                Finished = true;
            }
        }

        void Fail(string error)
        {
            IsConnectionError = true;
            Error = error;
            StatusCode = 0;
        }

        /// <summary>The disk path of a file:// URL or a plain rooted path; null for other URLs.</summary>
        internal static string LocalPath(string url)
        {
            if (string.IsNullOrEmpty(url)) throw new UriFormatException();
            if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                string p = url.Substring(5);
                while (p.StartsWith("//")) p = p.Substring(1);
                p = Uri.UnescapeDataString(p);
                // "file:///C:/x" on Windows
                if (p.Length > 2 && p[0] == '/' && p[2] == ':') p = p.Substring(1);
                return p;
            }
            if (url.Contains("://")) return null;
            return Path.IsPathRooted(url) ? url : null;
        }

        void ReadFile(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            Interlocked.Exchange(ref expected, data.LongLength);
            Body = data;
            Interlocked.Exchange(ref received, data.LongLength);
            StatusCode = 0; // Unity reports no HTTP code for local files
        }

        async Task SendHttpAsync(string method, string url, Dictionary<string, string> headers, byte[] body, string contentType)
        {
            using var msg = new HttpRequestMessage(new HttpMethod(method), url);
            if (body != null)
            {
                msg.Content = new ByteArrayContent(body);
                if (!string.IsNullOrEmpty(contentType))
                    msg.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            }
            foreach (var h in headers)
            {
                if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase) && msg.Content != null)
                {
                    msg.Content.Headers.Remove("Content-Type");
                    msg.Content.Headers.TryAddWithoutValidation("Content-Type", h.Value);
                }
                else if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content != null)
                    msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }

            using var resp = await client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            StatusCode = (long)resp.StatusCode;
            foreach (var h in resp.Headers) Headers[h.Key] = string.Join(", ", h.Value);
            foreach (var h in resp.Content.Headers) Headers[h.Key] = string.Join(", ", h.Value);
            if (resp.Content.Headers.ContentLength.HasValue)
                Interlocked.Exchange(ref expected, resp.Content.Headers.ContentLength.Value);

            using var stream = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            var ms = new MemoryStream();
            var buf = new byte[64 * 1024];
            int n;
            while ((n = await stream.ReadAsync(buf, 0, buf.Length, cts.Token).ConfigureAwait(false)) > 0)
            {
                ms.Write(buf, 0, n);
                Interlocked.Add(ref received, n);
            }
            Body = ms.ToArray();

            if (StatusCode >= 400)
            {
                IsProtocolError = true;
                string reason = string.IsNullOrEmpty(resp.ReasonPhrase) ? resp.StatusCode.ToString() : resp.ReasonPhrase;
                Error = "HTTP/1.1 " + StatusCode + " " + reason;
            }
        }
    }
}
