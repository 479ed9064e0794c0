/*
 * Declares a Unity component with entry points for starting background music from a file at a
 * start time with optional artwork, stopping it with a float callback, and releasing a native
 * player, plus an array of per-track records holding file, artwork, title and artist.
 */
using System;
using UnityEngine;

namespace Cyvibex.Handlers
{
    public class AndroidExoPlayer : MonoBehaviour
    {
        class PlaybackStruct
        {
            public string audioFile;
            public string artworkPath;
            public string title;
            public string artist;
        };
        PlaybackStruct[] playbackStructs;

        public void PlayBackgroundMusic(string audioFile, float stime, string artworkPath = "")
        {

            ;
        }
        public void StopBackgroundMusic(Action<float> callback)
        {

            ;
        }

        public void ReleaseNativePlayer(){

        }
    }
}
