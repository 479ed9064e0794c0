/*
 * Plays one music clip at a time through a single AudioSource, which the component adds to its own
 * object the first time music is asked for.
 */
using UnityEngine;

namespace Friends2d
{
    /// <summary>The level's music: defaultMusicClip plays until a character brings its own.</summary>
    public class GameAudio : MonoBehaviour
    {
        public AudioClip defaultMusicClip;
        private AudioSource musicSource;

        public void PlayGameMusic(AudioClip clip, bool isLoop)
        {
            if (musicSource == null)
            {
                musicSource = gameObject.AddComponent<AudioSource>();
            }
            // Each call replaces the clip and calls Play, so the new music starts from its
            // beginning.
            musicSource.clip = clip;
            musicSource.loop = isLoop;
            musicSource.Play();
        }
    }
}
