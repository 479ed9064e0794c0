// Stand-in for Unity's UnityEngine.Audio.AudioMixer and AudioMixerGroup (no mixing here): a mixer
// asset with named groups that can be searched by path.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();

        /// <summary>
        /// Host side (not a Unity API; Unity loads mixers from assets): a mixer whose groups have the
        /// given paths, e.g. "Master", "Master/Music".
        /// </summary>
        public AudioMixer(string name, params string[] groupPaths)
        {
            this.name = name ?? "";
            foreach (var p in groupPaths ?? new string[0]) groups.Add(new AudioMixerGroup(this, p));
        }

        /// <summary>Groups whose path is, or ends with, subPath first; then those whose path contains it.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            var exact = new List<AudioMixerGroup>();
            var partial = new List<AudioMixerGroup>();
            foreach (var g in groups)
            {
                if (string.IsNullOrEmpty(subPath) || g.path == subPath || g.path.EndsWith("/" + subPath, StringComparison.Ordinal)) exact.Add(g);
                else if (g.path.IndexOf(subPath, StringComparison.Ordinal) >= 0) partial.Add(g);
            }
            exact.AddRange(partial);
            return exact.ToArray();
        }
    }

    public class AudioMixerGroup : Object
    {
        internal readonly string path;
        public AudioMixer audioMixer { get; }

        internal AudioMixerGroup(AudioMixer mixer, string path)
        {
            audioMixer = mixer;
            this.path = path ?? "";
            int slash = this.path.LastIndexOf('/');
            name = slash >= 0 ? this.path.Substring(slash + 1) : this.path;
        }
    }
}
