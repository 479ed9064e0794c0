// Stand-in for Unity's UnityEngine.Video.VideoPlayer (a renderer: no decoder, no picture here): preparing reads
// the clip at the url (a file or http) and takes from its MP4 header the length, the video track's size and its
// frame count; a clip so read plays for its length as game time moves (frame, isPlaying), reports each new frame
// when asked and its end (loopPointReached) as the plug-in does; a file that can't be read reports an error.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Video
{
    public enum VideoSource { Url = 1 }
    public enum VideoRenderMode { RenderTexture = 2, MaterialOverride = 3 }
    public enum VideoAudioOutputMode { AudioSource = 1, Direct = 2 }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        public event EventHandler prepareCompleted;
        public event ErrorEventHandler errorReceived;
        public event EventHandler seekCompleted;
        public event FrameReadyEventHandler frameReady;
        public event EventHandler loopPointReached;

        AudioSource[] targetAudio = new AudioSource[1];

        bool preparing, playing, playWhenPrepared, hooked;
        double length, position;  // the clip's length; the position (s) while not playing
        float startTime;          // game time at which position 0 was, while playing
        long lastFrame = -1;

        public string url { get; set; }
        public VideoSource source { get; set; }
        public bool playOnAwake { get; set; } = true;
        /// <summary>
        /// skipOnDrop is only stored: frames always follow the clock, as if it were true, whereas
        /// Unity with false shows every frame and falls behind.
        /// </summary>
        public bool skipOnDrop { get; set; } = true;
        public bool isLooping { get; set; }
        public bool sendFrameReadyEvents { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public ushort controlledAudioTrackCount { get; set; }
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.MaterialOverride;
        public string targetMaterialProperty { get; set; } = "_MainTex";
        public RenderTexture targetTexture { get; set; }

        public bool isPrepared { get; private set; }
        public bool isPlaying => playing;
        public bool canStep => isPrepared;
        public ulong frameCount { get; private set; }
        public float frameRate => length > 0 ? (float)(frameCount / length) : 0f;
        public uint width { get; private set; }
        public uint height { get; private set; }
        public Texture texture { get; private set; }

        /// <summary>
        /// Position follows Time.time, so the game's timeScale slows or stops the clip; Unity's
        /// player by default runs on its own clock instead.
        /// </summary>
        double Position => playing ? Time.time - startTime : position;

        /// <summary>The frame shown: -1 before the clip is prepared; setting it seeks (seekCompleted next frame).</summary>
        public long frame
        {
            get => isPrepared ? Math.Min((long)(Position * frameRate), (long)frameCount - 1) : -1;
            set
            {
                if (!isPrepared) return;
                position = Math.Clamp(value / (double)frameRate, 0, length);
                startTime = (float)(Time.time - position);
                EngineLoop.Post(() => { if (this) seekCompleted?.Invoke(this); });
            }
        }

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source)
        {
            if (trackIndex >= targetAudio.Length) Array.Resize(ref targetAudio, trackIndex + 1);
            // The source is only stored and no sound plays through it, unlike Unity, which sends
            // the track's audio to it.
            targetAudio[trackIndex] = source;
        }

        public void Prepare()
        {
            if (isPrepared || preparing) return;
            preparing = true;
            string what = url;
            Task.Run(() => ReadHeader(Fetch(what))).ContinueWith(t => EngineLoop.Post(() => Prepared(what, t)));
        }

        void Prepared(string what, Task<(double length, ulong frames, uint w, uint h)> read)
        {
            preparing = false;
            if (!this) return;
            if (what != url) { Prepare(); return; }
            if (read.IsFaulted)
            {
                playWhenPrepared = false;
                errorReceived?.Invoke(this, "Cannot play " + what + ": " + read.Exception.GetBaseException().Message);
                return;
            }
            (length, frameCount, width, height) = read.Result;
            // The texture is only a blank Texture2D of the track's size; Unity's texture holds the
            // decoded frames.
            texture = new Texture2D((int)width, (int)height);
            isPrepared = true;
            position = 0;
            prepareCompleted?.Invoke(this);
            if (playWhenPrepared) Play();
        }

        public void Play()
        {
            if (!isPrepared) { playWhenPrepared = true; Prepare(); return; }
            playWhenPrepared = false;
            if (playing) return;
            if (position >= length) position = 0;
            startTime = (float)(Time.time - position);
            playing = true;
            if (!hooked) { hooked = true; EngineLoop.OnFrame += Tick; }
        }

        public void Pause()
        {
            playWhenPrepared = false;
            if (!playing) return;
            position = Math.Min(Position, length);
            playing = false;
        }

        /// <summary>Stops and releases the clip: it is prepared again before it plays.</summary>
        public void Stop()
        {
            playing = playWhenPrepared = isPrepared = false;
            position = 0;
            lastFrame = -1;
        }

        public void StepForward()
        {
            if (!isPrepared) return;
            Pause();
            position = Math.Min(length, (frame + 1) / (double)frameRate);
            if (sendFrameReadyEvents) frameReady?.Invoke(this, frame);
        }

        // Once a frame while playing: the new frame when asked, and the clip's end (looping or stopping there).
        void Tick()
        {
            if (!this || !playing) { hooked = false; EngineLoop.OnFrame -= Tick; return; }
            long f = frame;
            if (sendFrameReadyEvents && f != lastFrame) frameReady?.Invoke(this, f);
            lastFrame = f;
            if (Position < length) return;
            if (isLooping) startTime += (float)length;
            else { position = length; playing = false; }
            loopPointReached?.Invoke(this);
        }

        static byte[] Fetch(string url)
        {
            var uri = new Uri(url, UriKind.RelativeOrAbsolute);
            if (!uri.IsAbsoluteUri || uri.IsFile) return File.ReadAllBytes(uri.IsAbsoluteUri ? uri.LocalPath : url);
            using var http = new HttpClient();
            return http.GetByteArrayAsync(uri).GetAwaiter().GetResult();
        }

        // The MP4 header: moov/mvhd the length, and of the video track (its hdlr "vide") tkhd the size and stsz
        // the number of frames.
        static (double, ulong, uint, uint) ReadHeader(byte[] b)
        {
            // Only an MP4 header is read here, so a clip in another container that Unity plays,
            // such as WebM, ends in errorReceived.
            var moov = Box(b, (0, b.Length), "moov");
            var mvhd = Box(b, moov, "mvhd");
            bool v1 = b[mvhd.start] == 1;
            double length = (v1 ? U64(b, mvhd.start + 24) : U32(b, mvhd.start + 16)) / (double)U32(b, mvhd.start + (v1 ? 20 : 12));
            foreach (var trak in Boxes(b, moov).Where(x => x.type == "trak"))
            {
                var mdia = Box(b, (trak.start, trak.end), "mdia");
                var hdlr = Box(b, mdia, "hdlr");
                if (Encoding.ASCII.GetString(b, hdlr.start + 8, 4) != "vide") continue;
                var tkhd = Box(b, (trak.start, trak.end), "tkhd");
                var stsz = Box(b, Box(b, Box(b, mdia, "minf"), "stbl"), "stsz");
                ulong frames = U32(b, stsz.start + 8);
                if (frames == 0 || !(length > 0)) break;
                return (length, frames, (uint)(U32(b, tkhd.end - 8) >> 16), (uint)(U32(b, tkhd.end - 4) >> 16));
            }
            throw new InvalidDataException("no video track in an MP4 header");
        }

        static (int start, int end) Box(byte[] b, (int start, int end) parent, string type)
        {
            foreach (var x in Boxes(b, parent)) if (x.type == type) return (x.start, x.end);
            throw new InvalidDataException("not an MP4 video (no " + type + ")");
        }

        static System.Collections.Generic.IEnumerable<(string type, int start, int end)> Boxes(byte[] b, (int start, int end) parent)
        {
            for (long at = parent.start; at + 8 <= parent.end; )
            {
                long size = U32(b, (int)at), head = 8;
                if (size == 1) { size = (long)U64(b, (int)at + 8); head = 16; }
                else if (size == 0) size = parent.end - at;
                if (size < head || at + size > parent.end) yield break;
                yield return (Encoding.ASCII.GetString(b, (int)at + 4, 4), (int)(at + head), (int)(at + size));
                at += size;
            }
        }

        static uint U32(byte[] b, int i) => (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);
        static ulong U64(byte[] b, int i) => (ulong)U32(b, i) << 32 | U32(b, i + 4);
    }
}
