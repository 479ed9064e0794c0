/*
 * Reads one slide of a timed sequence: its text, optional raster image, start time, text fit mode
 * and spine animation name.
 */
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using SimpleJSON;
using UnityEngine;

namespace Cyvibex.Models.TaskParts
{
    public class Slide : TaskPart
    {
        public string text;
        public string imagePath;
        public float timestamp;
        /// <summary>
        /// Set to FitEachLine only when fit_mode is exactly "fit_each_line"; otherwise it keeps the
        /// enum's default.
        /// </summary>
        public SunTextBase.TextFitMode fitMode;
        public string spineAnimName = string.Empty;

        public Slide() { }

        public Slide(Task t, JSONNode obj)
        {
            task = t;

            // Missing or null text becomes "", so text is never null after this constructor.
            if (obj["text"] != null && !obj["text"].IsNull)
                text = TextUtils.PreprocessText(obj["text"].Value);
            else
                text = "";

            if (obj["fit_mode"].IsString && obj["fit_mode"].Value == "fit_each_line")
                fitMode = SunTextBase.TextFitMode.FitEachLine;

            // -1 marks a slide with no numeric timestamp.
            if (obj["timestamp"] != null && obj["timestamp"].IsNumber)
                timestamp = obj["timestamp"].AsFloat;
            else
                timestamp = -1;

            JSONNode imgObj = obj["image"];
            if (imgObj != null && !imgObj.IsNull && imgObj["raster"] != null && imgObj["raster"].IsString)
            {
                imagePath = task.lesson.rasterImagesPath + imgObj["raster"].Value;
            }

            JSONNode spineAnimNode = obj["animation_name"];
            // Stays empty, not null, when animation_name is missing or null.
            if (spineAnimNode != null && !spineAnimNode.IsNull)
                spineAnimName = spineAnimNode.Value;
        }
    }
}
