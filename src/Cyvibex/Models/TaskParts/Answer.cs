/*
 * Builds one answer option of a choose-answers task from its JSON node, copying flags, text,
 * language tags, audio, anchors and image data into public fields that later code reads. The
 * constructor keeps the owning task and puts its lesson's raster image folder in front of every
 * image path it stores. Which fields get filled depends on the task's view. The positioned-buttons
 * view reads only a button side and offset. Other views read either an images array or a single
 * short text and image, plus an optional spine animation.
 */
using System;
using System.Collections.Generic;
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using SimpleJSON;
using UnityEngine;

namespace Cyvibex.Models.TaskParts
{
    public class Answer : TaskPart
    {
        // common
        public int id;
        /// <summary>
        /// Stays -1 unless the node has goto_task_id.
        /// </summary>
        public int gotoTaskId = -1;

        public bool isCorrect;
        public bool isNecessary;
        public bool isPreferred;
        public string text;

        public string itemBgColor;

        // answer with text and/or image
        public string bgImagePath;

        public string imageSoundPath = "";
        public string imageVideoUrl = "";

        /// <summary>
        /// (-1, -1) marks an anchor the JSON did not give. Both anchors keep it when their string
        /// is empty or absent.
        /// </summary>
        public Vector2 textAnchor = new Vector2(-1, -1);
        public Vector2 imageAnchor = Vector2.one * -1;
        /// <summary>
        /// Only a JSON value above 0.01 replaces this, so a zero or negative scale keeps 1.
        /// </summary>
        public float spineScale = 1;

        /// <summary>
        /// Filled index by index from the images array. An entry stays null where its element is
        /// null.
        /// </summary>
        public string[] imageTexts; // for multi image mode
        public string[] imagePaths; // for multi image mode

        public prSpine storySpine;

        // answer with positioned button
        public string buttonPosition;
        public float buttonOffset;

        public bool isDefaultAudio;
        /// <summary>
        /// Stays null when the node has no languages array, so a null list and an empty one mean
        /// different things.
        /// </summary>
        public List<string> lgTags = null;

        public Answer()
        {
        }

        public Answer(TaskChooseAnswers t, JSONNode obj)
        {
            task = t;

            id = obj["id"].AsInt;
            text = obj["text"].Value;
            // A literal "null" string becomes empty. Any other text goes through
            // TextUtils.PreprocessText.
            text = (text == "null") ? string.Empty : TextUtils.PreprocessText(text);
            if (obj["is_correct"] != null)
                isCorrect = obj["is_correct"].AsBool;
            if (obj["goto_task_id"] != null)
                gotoTaskId = obj["goto_task_id"].AsInt;

            if (obj["preferred"] != null)
                isPreferred = obj["preferred"].AsBool;

            var lgObj = obj["languages"];
            if (lgObj.IsArray)
            {
                lgTags = new List<string>();
                for (int i = 0; i < lgObj.AsArray.Count; i++)
                {
                    lgTags.Add(lgObj.AsArray[i].Value);
                }
            }

            string voiceAudioExt = CommonUtils.GetAudioFormatExtension();
            // Prefers the voiceover key for the current audio extension and falls back to the
            // sound key with the same extension. The value is stored as read.
            imageSoundPath = obj[$"voiceover_{voiceAudioExt}"].Value;
            if (string.IsNullOrEmpty(imageSoundPath))
                imageSoundPath = obj[$"sound_{voiceAudioExt}"].Value;

            imageVideoUrl = obj["video_url"].Value;

            string textAnchStr = obj["text_anchor"].Value;
            if (!string.IsNullOrEmpty(textAnchStr))
            {
                // The anchor is "x,y", split at the first comma and parsed with the invariant
                // culture, so "0.5,1" gives (0.5, 1) on any device locale. A half that fails to
                // parse becomes 0.
                int iComa = textAnchStr.IndexOf(',');
                float.TryParse(textAnchStr.Substring(0, iComa), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x);
                float.TryParse(textAnchStr.Substring(iComa + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y);
                textAnchor = new Vector2(x, y);
            }

            string imgAnchStr = obj["image_anchor"].Value;
            if (!string.IsNullOrEmpty(imgAnchStr))
            {
                int iComa = imgAnchStr.IndexOf(',');
                float.TryParse(imgAnchStr.Substring(0, iComa), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x);
                float.TryParse(imgAnchStr.Substring(iComa + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y);
                imageAnchor = new Vector2(x, y);
            }

            // IsNumber keeps a missing or string value from touching the default scale.
            if (obj["spine_scale"].IsNumber)
            {
                float scaleTemp = obj["spine_scale"].AsFloat;
                if (scaleTemp > 0.01f)
                    spineScale = scaleTemp;
            }

            itemBgColor = obj["bg_color"].Value;

            if (obj["is_necessary"] != null)
                isNecessary = obj["is_necessary"].AsBool;

            string bgRaster = obj["bg_raster"].Value;
            if (!string.IsNullOrEmpty(bgRaster))
            {
                bgImagePath = t.lesson.rasterImagesPath + bgRaster;
            }

            if (t.view == TaskChooseAnswers.View.PositionedButtons)
            {
                JSONNode buttonObj = obj["button"];
                if (buttonObj != null && !buttonObj.IsNull)
                {
                    // Anything other than the exact string "right", including a missing position,
                    // gives "left".
                    buttonPosition = ("right" == buttonObj["position"].Value) ? "right" : "left";
                    buttonOffset = buttonObj["offset"].AsFloat;
                }
            }
            else
            {
                // Without an images array the answer falls back to a single text slot from
                // short_text and at most one image.
                var imagesObj = obj["images"];
                if (imagesObj != null && imagesObj.IsArray)
                {
                    // Both arrays share the images array's length, so index i pairs a caption with
                    // an image.
                    imagePaths = new string[imagesObj.AsArray.Count];
                    imageTexts = new string[imagesObj.AsArray.Count];
                    for (int i = 0; i < imagesObj.AsArray.Count; i++)
                    {
                        var element = imagesObj.AsArray[i];
                        if (element.IsNull)
                            continue;

                        if (!element["text"].IsNull)
                        {
                            imageTexts[i] = TextUtils.PreprocessText(element["text"].Value);
                        }

                        if (element["image"] != null && element["image"]["raster"] != null)
                        {
                            imagePaths[i] = t.lesson.rasterImagesPath + element["image"]["raster"].Value;
                        }
                    }
                }
                else
                {
                    // imageTexts always gets one entry here. imagePaths is only created when the
                    // image has a raster value, so it can stay null.
                    imageTexts = new string[1];
                    imageTexts[0] = TextUtils.PreprocessText(obj["short_text"].Value);
                    var imgObj = obj["image"];
                    if (imgObj != null && !imgObj.IsNull && imgObj["raster"] != null && !imgObj["raster"].IsNull)
                    {
                        imagePaths = new string[1];
                        imagePaths[0] = t.lesson.rasterImagesPath + imgObj["raster"].Value;
                    }
                }

                JSONNode spineObj = obj["spine"];
                if (spineObj != null && !spineObj.IsNull)
                {
                    // No animation timestamps are passed, so this spine gets no animTS entries.
                    storySpine = new prSpine(t, spineObj, null);
                }
            }
        }

    }
}
