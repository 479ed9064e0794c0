/*
 * Reads one phrase overlay from JSON: top and bottom keyframe points at a start time and at an end
 * time, the phrase text, and the times at which parts of it are highlighted. Both keyframes are
 * parsed the same way, reusing the same local nodes.
 */
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using SimpleJSON;
using UnityEngine;

namespace Cyvibex.Models.TaskParts
{
    public class phrasesData : TaskPart
    {
        public Vector3 start_keyTop;
        public Vector3 start_keyBottom;
        public float start_timestamp;
        public Vector3 end_keyTop;
        public Vector3 end_keyBottom;
        public float end_timestamp;
        public string phrasesText;
        /// <summary>
        /// One entry per highlight time, in the order the JSON gives them.
        /// </summary>
        public float[] highlight_ts;

        public phrasesData()
        {
        }

        public phrasesData(JSONNode obj)
        {

            JSONNode keyframeNode = obj["start_keyframe"];
            JSONNode topNode = keyframeNode["top"];
            // A point is taken only from an array of exactly three numbers. Otherwise it stays
            // Vector3.zero, so a two-element [1, 2] is ignored.
            if (topNode.AsArray.Count == 3)
                start_keyTop = new Vector3(topNode.AsArray[0].AsFloat, topNode.AsArray[1].AsFloat, topNode.AsArray[2].AsFloat);
            JSONNode bottomNode = keyframeNode["bottom"];
            if (bottomNode.AsArray.Count == 3)
                start_keyBottom = new Vector3(bottomNode.AsArray[0].AsFloat, bottomNode.AsArray[1].AsFloat, bottomNode.AsArray[2].AsFloat);
            // The start time is read even when neither point was valid.
            start_timestamp = keyframeNode["timestamp"].AsFloat;

            keyframeNode = obj["end_keyframe"];
            topNode = keyframeNode["top"];
            if (topNode.AsArray.Count == 3)
                end_keyTop = new Vector3(topNode.AsArray[0].AsFloat, topNode.AsArray[1].AsFloat, topNode.AsArray[2].AsFloat);
            bottomNode = keyframeNode["bottom"];
            if (bottomNode.AsArray.Count == 3)
                end_keyBottom = new Vector3(bottomNode.AsArray[0].AsFloat, bottomNode.AsArray[1].AsFloat, bottomNode.AsArray[2].AsFloat);
            end_timestamp = keyframeNode["timestamp"].AsFloat;

            // The text and highlight times sit under the key "string".
            JSONNode storyNode = obj["string"];
            // Stored as read, without TextUtils.PreprocessText.
            phrasesText = storyNode["text"].Value;

            JSONNode tsNode = storyNode["highlight_timestamps"];
            // Sized from the highlight_timestamps array and filled in the same order.
            highlight_ts = new float[tsNode.AsArray.Count];

            for (int i = 0; i < highlight_ts.Length; i++)
            {
                highlight_ts[i] = tsNode.AsArray[i].AsFloat;
            }
        }
    }
}
