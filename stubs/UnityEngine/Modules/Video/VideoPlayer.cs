// Stand-in for Unity's UnityEngine.Video.VideoPlayer (no video decoder here): it keeps its settings,
// and preparing or playing a clip reports an error (next frame) instead of pretending to play.
using System;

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

        AudioSource[] targetAudio = new AudioSource[1];

        public string url { get; set; }
        public VideoSource source { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public bool isLooping { get; set; }
        public bool sendFrameReadyEvents { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public ushort controlledAudioTrackCount { get; set; }
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.MaterialOverride;
        public string targetMaterialProperty { get; set; } = "_MainTex";
        public RenderTexture targetTexture { get; set; }
        public long frame { get; set; } = -1;

        // Nothing is ever decoded: no frames, no size, no picture.
        public bool isPrepared => false;
        public bool isPlaying => false;
        public bool canStep => false;
        public ulong frameCount => 0;
        public float frameRate => 0f;
        public uint width => 0;
        public uint height => 0;
        public Texture texture => null;

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source)
        {
            if (trackIndex >= targetAudio.Length) Array.Resize(ref targetAudio, trackIndex + 1);
            targetAudio[trackIndex] = source;
        }

        public void Prepare() => ReportNoDecoder();
        public void Play() => ReportNoDecoder();
        public void Pause() { }
        public void Stop() { frame = -1; }
        public void StepForward() { }

        void ReportNoDecoder()
        {
            string what = source == VideoSource.Url ? url : "clip";
            EngineLoop.Post(() =>
            {
                if (this) errorReceived?.Invoke(this, "Cannot play " + what + ": no video decoder is available");
            });
        }
    }
}
