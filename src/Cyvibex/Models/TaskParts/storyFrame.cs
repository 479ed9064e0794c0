/*
 * Reads one camera frame of a story: a viewport size and position at a start time and at an end
 * time, optional tags, a phrase with highlight times, a pause flag and a text fit mode. Start and
 * end are parsed the same way, reusing the same local nodes. This constructor does not set the
 * frame index and audio time fields, so they keep their -1 defaults.
 */
using System;
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using SimpleJSON;
using UnityEngine;

namespace Cyvibex.Models.TaskParts
{
    public class storyFrame : TaskPart
    {
        public Vector2 start_size;
        public Vector2 start_position;
        public float start_timestamp;
        public Vector2 end_size;
        public Vector2 end_position;
        public float end_timestamp;
        public string phraseText;
        public float[] highlight_ts;
        public bool pauseAtEnd;
        public SunTextBase.TextFitMode fitMode;
        /// <summary>
        /// Stays null unless the tag string yields at least one entry.
        /// </summary>
        public string[] frTags = null;
        /// <summary>
        /// -1 until other code assigns a frame index.
        /// </summary>
        public int startFrIdx = -1;
        public int endFrIdx = -1;
        /// <summary>
        /// -1 until other code assigns an audio time.
        /// </summary>
        public float macroStartAudioTime = -1;
        public float macroEndAudioTime = -1;

        public storyFrame()
        {
        }

        public storyFrame(JSONNode obj)
        {
            JSONNode viewport = null;

            JSONNode frameNode = obj["start"];
            start_timestamp = frameNode["timestamp"].AsFloat;
            viewport = frameNode["viewport"];
            JSONNode sizeNode = viewport["size"];
            // Width and height come from viewport.size, and x and y from viewport.position.
            start_size = new Vector2(sizeNode["width"].AsFloat, sizeNode["height"].AsFloat);
            JSONNode positionNode = viewport["position"];
            start_position = new Vector2(positionNode["x"].AsFloat, positionNode["y"].AsFloat);

            frameNode = obj["end"];
            end_timestamp = frameNode["timestamp"].AsFloat;
            viewport = frameNode["viewport"];
            sizeNode = viewport["size"];
            end_size = new Vector2(sizeNode["width"].AsFloat, sizeNode["height"].AsFloat);
            positionNode = viewport["position"];
            end_position = new Vector2(positionNode["x"].AsFloat, positionNode["y"].AsFloat);

            JSONNode tagNode = obj["tag"];
            if (tagNode != null)
            {
                string frTagsStr = tagNode.Value.Trim();
                if (!string.IsNullOrEmpty(frTagsStr))
                {
                    // Tags are separated by semicolons and each one is trimmed, so "a; b" gives
                    // ["a", "b"].
                    frTags = frTagsStr.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < frTags.Length; i++)
                    {
                        frTags[i] = frTags[i].Trim();
                    }
                }
            }

            JSONNode phraseNode = obj["phrase"];
            if (phraseNode != null)
            {
                // An empty phrase text becomes string.Empty; other text is preprocessed.
                phraseText = (string.IsNullOrEmpty(phraseNode["text"].Value)) ? string.Empty : TextUtils.PreprocessText(phraseNode["text"].Value);
                JSONNode tsNode = phraseNode["highlight_timestamps"];
                // highlight_ts stays null when the phrase has no timestamp array.
                if (tsNode != null && tsNode.IsArray)
                {
                    highlight_ts = new float[tsNode.AsArray.Count];

                    for (int i = 0; i < highlight_ts.Length; i++)
                    {
                        highlight_ts[i] = tsNode.AsArray[i].AsFloat;
                    }
                }
            }

            // A missing pause_at_end gives false.
            pauseAtEnd = obj["pause_at_end"].AsBool;

            // Any other value keeps the enum default, the same rule as in Slide.
            if (obj["fit_mode"].IsString && obj["fit_mode"].Value == "fit_each_line")
                fitMode = SunTextBase.TextFitMode.FitEachLine;
        }
    }
}
