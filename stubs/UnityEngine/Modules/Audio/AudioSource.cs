// Stand-in for Unity's UnityEngine.AudioSource and AudioListener (no sound output here): a source
// keeps its settings and tracks playback against game time, so isPlaying and time read as they would.
using System;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        AudioClip clipField;
        bool playing, paused, autoPlayed;
        float startTime;      // game time at which position 0 was (or will be) reached
        float heldPosition;   // position while paused or stopped
        float oneShotEnd = -1f;

        public AudioClip clip { get => clipField; set { clipField = value; } }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public UnityEngine.Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        float Length => clipField == null ? 0f : clipField.length;

        void Rebase(float position) { startTime = Time.time - position; heldPosition = position; }

        float RawPosition => Mathf.Max(0f, Time.time - startTime);

        /// <summary>True from Play until the clip's length of game time has passed (forever when looping), or Stop/Pause.</summary>
        public bool isPlaying
        {
            get
            {
                if (oneShotEnd >= 0f && Time.time < oneShotEnd) return true;
                if (!playing || paused) return false;
                if (clipField == null) { playing = false; return false; }
                if (loop && Length > 0f) return true;
                if (RawPosition < Length) return true;
                playing = false;
                heldPosition = 0f;
                return false;
            }
        }

        /// <summary>Playback position in seconds.</summary>
        public float time
        {
            get
            {
                if (!playing) return heldPosition;
                if (paused) return heldPosition;
                float len = Length;
                float pos = RawPosition;
                if (len <= 0f) return 0f;
                return loop ? pos % len : Mathf.Min(pos, len);
            }
            set
            {
                float pos = Mathf.Clamp(value, 0f, Mathf.Max(0f, Length));
                if (playing && !paused) Rebase(pos); else heldPosition = pos;
            }
        }

        public void Play()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            playing = true; paused = false;
            Rebase(0f);
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !isActiveAndEnabled) return;
            float end = Time.time + clip.length;
            oneShotEnd = Mathf.Max(oneShotEnd, end);
        }

        public void Stop()
        {
            playing = false; paused = false; heldPosition = 0f; oneShotEnd = -1f;
        }

        public void Pause()
        {
            if (!playing || paused) return;
            heldPosition = time;
            paused = true;
        }

        public void UnPause()
        {
            if (!playing || !paused) return;
            paused = false;
            Rebase(heldPosition);
        }

        // Play On Awake when the source first becomes active; a disabled source stops.
        internal override void SyncState()
        {
            if (isActiveAndEnabled)
            {
                if (!autoPlayed) { autoPlayed = true; if (playOnAwake && clipField != null) Play(); }
            }
            else if (playing || oneShotEnd >= 0f) Stop();
        }
    }

    public class AudioListener : Behaviour
    {
        /// <summary>No mix is made here: the output is silence.</summary>
        public static void GetOutputData(float[] samples, int channel)
        {
            if (samples != null) Array.Clear(samples, 0, samples.Length);
        }
    }
}
