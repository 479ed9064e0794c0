/*
 * Reads one colorable picture of a task from JSON: an id, an optional title and text, vector and
 * raster image paths, and a voiceover for the current audio format. Each file path is prefixed
 * with the matching lesson folder.
 */
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using SimpleJSON;
using UnityEngine;

namespace Cyvibex.Models.TaskParts
{
    public class ColorableImage : TaskPart
    {
        public int imageId;
        public string title;
        public string text;
        public string vectorImagePath;
        public string rasterImagePath;
        public string voiceoverAudioPath;

        public ColorableImage() { }

        public ColorableImage(Task t, JSONNode obj)
        {
            task = t;
            // The id is read as a float and truncated, so 4.9 gives 4.
            imageId = (int)obj["id"].AsFloat;
            if (obj["title"] != null)
                title = obj["title"].Value;
            if (obj["text"] != null)
                text = TextUtils.PreprocessText(obj["text"].Value);

            var imgObj = obj["image"];

            // Each image path is set only when its node converts to true; otherwise the field
            // stays null.
            if (imgObj["vector"])
                vectorImagePath = task.lesson.vectorImagesPath + imgObj["vector"].Value;
            if (imgObj["raster"])
                rasterImagePath = task.lesson.rasterImagesPath + imgObj["raster"].Value;

            string voiceAudioExt = CommonUtils.GetAudioFormatExtension();
            var voiceoverObj = obj["voiceover"];
            // Both the voiceover object and its entry for the current extension must be present
            // and non-null.
            if (voiceoverObj != null && !voiceoverObj.IsNull && voiceoverObj[voiceAudioExt] != null && !voiceoverObj[voiceAudioExt].IsNull)
                voiceoverAudioPath = task.lesson.audiosPath + voiceoverObj[voiceAudioExt].Value;
        }
    }
}
