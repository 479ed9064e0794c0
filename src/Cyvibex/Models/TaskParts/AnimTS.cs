using SimpleJSON;

namespace Cyvibex.Models.TaskParts
{
    /// <summary>
    /// One animation of a story Spine on the voice-over timeline: it plays on trackIdx from startTS
    /// to endTS; type "fit" stretches it over that span and "loop" repeats it until endTS.
    /// </summary>
    public class AnimTS
    {
        public string animName;
        public int trackIdx;
        public float startTS;
        public float endTS;
        public string type;
        public bool isNoTs;
        public int isPlayed;

        /// <summary>
        /// An entry without "start_ts" has no place on the timeline: isNoTs is set and its sound is
        /// muted when the story plays it.
        /// </summary>
        public AnimTS(JSONNode obj)
        {
            animName = obj["anim_name"].Value;
            trackIdx = obj["track_idx"].AsInt;
            isNoTs = obj["start_ts"] == null || obj["start_ts"].IsNull;
            startTS = obj["start_ts"].AsFloat;
            endTS = obj["end_ts"].AsFloat;
            type = obj["type"].Value;
        }
    }
}
