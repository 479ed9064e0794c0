/*
 * Exposes one playback interface over the voice-over audio or, in timeline mode, over a clock that
 * only counts time. RunTimeLine sets the mode and duration and starts a coroutine that advances
 * the clock each frame. The flag methods then pause, resume or stop it, and each property reads
 * the audio or the clock depending on isTLMode.
 */
using Cyvibex.Controllers;
using System.Collections;
using UnityEngine;

namespace Cyvibex.TaskScripts
{
    class VoiceOverDummy : CyvibexController
    {
        internal bool isTLMode = false;

        /// <summary>
        /// -1 means no timeline duration is set; IsEnable checks for it in timeline mode.
        /// </summary>
        internal float _duration = -1;
        internal float _time = 0;
        internal bool _stop = true;
        internal bool _pause = false;
        internal bool _playing = false;

        private Coroutine RunTimeLineCo;

        private IEnumerator RunTimeLineIe(float startTime = 0)
        {
            _time = startTime;
            _playing = true;
            _pause = false;
            _stop = false;

            while (!_stop)
            {
                // The clock waits a frame, then adds Time.deltaTime unless paused. With a duration
                // of 2 at a steady 60 fps, it ends after 121 frames.
                yield return null;

                if (!_pause)
                    _time += Time.deltaTime;

                if (_time > _duration)
                    break;
            }

            // Reaching the end, or a Stop noticed at the loop check, resets the clock to 0 and
            // marks it stopped.
            _time = 0;
            _pause = false;
            _playing = false;
            _stop = true;

            RunTimeLineCo = null;
        }

        public void RunTimeLine(bool isTimelineMode, float duration)
        {
            isTLMode = isTimelineMode;
            _duration = duration;

            // Only one clock runs: a running coroutine is stopped before a new one starts from 0.
            if (RunTimeLineCo != null)
            {
                StopCoroutine(RunTimeLineCo);
                RunTimeLineCo = null;
            }

            RunTimeLineCo = StartCoroutine(RunTimeLineIe());
        }

        //----------- public functions -------------

        public float time
        {
            get
            {
                if (!isTLMode)
                    return voiceOverAudio.audioSource.time;
                else
                    return _time;
            }
            set
            {
                // Setting the time jumps the clock, and the coroutine keeps adding from the new
                // value.
                if (isTLMode)
                {
                    _time = value;
                    return;
                }
                voiceOverAudio.audioSource.time = value;
            }
        }
        public float duration { get { if (!isTLMode) return voiceOverAudio.audioSource.duration; else return _duration; } }
        public bool IsEnable
        {
            get
            {
                if (!isTLMode)
                    return voiceOverAudio != null && voiceOverAudio.audioSource != null;
                else
                    return _duration != -1;
            }
        }
        public bool IsPlaying { get { if (!isTLMode) return voiceOverAudio.IsPlaying(); else return _playing; } }
        public bool IsPausing { get { if (!isTLMode) return voiceOverAudio.IsPausing(); else return _pause; } }
        /// <summary>
        /// In timeline mode these only change flags; time advances only while the coroutine from
        /// RunTimeLine runs.
        /// </summary>
        public void PlayAudio() { if (isTLMode) { _playing = true; _pause = false; } else voiceOverAudio.PlayAudio(); }
        public void Stop() { if (isTLMode) { _playing = false; _pause = false; _stop = true; } else voiceOverAudio.audioSource.Stop(); }
        /// <summary>
        /// True when the audio neither plays nor is paused: never started or stopped, as in
        /// timeline mode.
        /// </summary>
        public bool IsStop { get { if (!isTLMode) return !voiceOverAudio.IsPlaying() && !voiceOverAudio.IsPausing(); else return _stop; } }

        public void PauseAudio() { if (isTLMode) { _pause = true; _playing = false; } else voiceOverAudio.PauseAudio(); }
        /// <summary>
        /// Resuming marks the clock as playing only if it was paused.
        /// </summary>
        public void UnPauseAudio() { if (isTLMode) { if (_pause) _playing = true; _pause = false; } else voiceOverAudio.UnPauseAudio(); }
    }
}
