// Stand-in for Unity's UnityEngine.AudioClip (no sound output here): a silent clip that knows its
// sample count, rate and channels; clips made from downloaded files take them from the file's headers.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Loading = 1, Loaded = 2, Failed = 3 }

    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public enum AudioClipLoadType { DecompressOnLoad = 0, Streaming = 2 }

    public sealed class AudioClip : Object
    {
        // A blank clip (Resources placeholder): no samples.
        AudioClip() : this(0, 1, 44100, false) { }

        AudioClip(int samples, int channels, int frequency, bool stream)
        {
            this.samples = Math.Max(0, samples);
            this.channels = channels;
            this.frequency = frequency;
            loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad;
        }

        public int samples { get; }
        public int channels { get; }
        public int frequency { get; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType { get; }
        public bool preloadAudioData => loadType != AudioClipLoadType.Streaming;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency must be greater than 0");
            return new AudioClip(lengthSamples, channels, frequency, stream) { name = name };
        }

        /// <summary>A silent clip as long as the encoded file; null when the bytes are not audio. Not a Unity API.</summary>
        internal static AudioClip FromFileBytes(string name, byte[] bytes, AudioType type, bool stream)
        {
            if (!AudioFileInfo.TryRead(bytes, type, out int rate, out int ch, out long samples)) return null;
            return new AudioClip((int)Math.Min(int.MaxValue, samples), ch, rate, stream) { name = name ?? "" };
        }
    }
}
