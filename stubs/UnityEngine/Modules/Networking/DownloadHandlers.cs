// Stand-in for Unity's download handlers (UnityEngine.Networking): they keep the received body and
// turn it into text, a file, a Texture2D, a silent AudioClip of the file's length, or no AssetBundle.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler : IDisposable
    {
        internal UnityWebRequest owner;
        byte[] body;
        string handlerError;

        /// <summary>Called once with the whole body when the response has arrived.</summary>
        internal virtual void Receive(byte[] bytes, UnityWebRequest request) { body = bytes; }

        protected void Fail(string message) { handlerError = message; }

        protected void WaitForOwner() { owner?.Complete(); }
        public virtual byte[] data { get { WaitForOwner(); return body; } }
        public virtual string text
        {
            get
            {
                var d = data;
                if (d == null) return null;
                // Skip a UTF-8 byte-order mark as Unity does.
                int skip = d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(d, skip, d.Length - skip);
            }
        }
        public string error { get { WaitForOwner(); return handlerError; } }

        public virtual void Dispose() { }

        internal static T HandlerOf<T>(UnityWebRequest www) where T : DownloadHandler
        {
            if (www == null) throw new NullReferenceException();
            var h = www.downloadHandler as T;
            if (h == null) throw new InvalidOperationException("The request's download handler is not a " + typeof(T).Name);
            return h;
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D tex;

        public DownloadHandlerTexture() { }

        internal override void Receive(byte[] bytes, UnityWebRequest request)
        {
            base.Receive(bytes, request);
            if (request.responseCode >= 400) return;
            var t = new Texture2D(2, 2);
            if (t.LoadImage(bytes)) tex = t;
            else Fail("Failed to decode the downloaded image");
        }

        public Texture2D texture { get { WaitForOwner(); return tex; } }

        public static Texture2D GetContent(UnityWebRequest www) => HandlerOf<DownloadHandlerTexture>(www).texture;
    }

    /// <summary>Makes a silent AudioClip as long as the downloaded file (read from its headers).</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string uri;
        readonly AudioType audioType;
        AudioClip clip;

        public bool streamAudio { get; set; }

        public DownloadHandlerAudioClip(string url, AudioType audioType) { uri = url; this.audioType = audioType; }

        internal override void Receive(byte[] bytes, UnityWebRequest request)
        {
            base.Receive(bytes, request);
            if (request.responseCode >= 400) return;
            clip = AudioClip.FromFileBytes(Path.GetFileNameWithoutExtension(uri ?? ""), bytes, audioType, streamAudio);
            if (clip == null) Fail("Failed to read the audio data");
        }

        public AudioClip audioClip { get { WaitForOwner(); return clip; } }

        public static AudioClip GetContent(UnityWebRequest www) => HandlerOf<DownloadHandlerAudioClip>(www).audioClip;
    }

    /// <summary>No bundle format can be read here: the handler keeps the bytes and gives no AssetBundle.</summary>
    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        public DownloadHandlerAssetBundle(string url, uint crc) { }

        public AssetBundle assetBundle { get { WaitForOwner(); return null; } }

        public static AssetBundle GetContent(UnityWebRequest www) => HandlerOf<DownloadHandlerAssetBundle>(www).assetBundle;
    }
}
