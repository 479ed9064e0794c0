/*
 * Tracks a colorize-image task. For each image it keeps an id, color, svg and base64 PNG strings,
 * a timestamp and painted flags in a list of ColorizedImageData, and for the task it keeps paint
 * colors and a painted percentage as strings. UpdateFromJson rebuilds the list from the "images"
 * array and ToJson writes it back. Between reads, AddImageData and GetImageData find entries by
 * image id. Every entry created here points back to this result through its result field.
 */
using System;
using UnityEngine;
using Cyvibex.Models;
using SimpleJSON;
using Cyvibex.Models.Results;

namespace Cyvibex.Models.Results
{
    #region TaskColorizeImage Result
    public class TaskColorizeImageResult : TaskResult
    {
        #region Variables

        public string paintColors;
        public string paintedPercent;

        /// <summary>
        /// Initialized here and cleared at the start of each UpdateFromJson.
        /// </summary>
        public System.Collections.Generic.List<ColorizedImageData> colorizedImageData = new System.Collections.Generic.List<ColorizedImageData>();
        #endregion

        public TaskColorizeImageResult()
        {

        }

        public TaskColorizeImageResult(int taskId_)
        {
            this.taskId = taskId_;
        }

        #region TaskResult Overrided Functions
        public override void UpdateFromJson(string json)
        {
            base.UpdateFromJson(json);
            JSONNode root = JSONNode.Parse(json);
            JSONNode result = root["result"];

            // The list is cleared before the "result" check, so JSON without "result" leaves it
            // empty.
            colorizedImageData.Clear();
            if (result != null)
            {
                JSONNode imagesArr = result["images"];
                if (imagesArr != null && imagesArr.IsArray)
                {
                    for (int i = 0; i < imagesArr.AsArray.Count; i++)
                    {
                        ColorizedImageData imgData = new ColorizedImageData();
                        colorizedImageData.Add(imgData);
                        imgData.result = this;
                        JSONNode imgDataJSON = imagesArr.AsArray[i];
                        // A missing id reads as 0.
                        imgData.imageId = imgDataJSON["id"].AsInt;
                        JSONNode formatsJSON = imgDataJSON["formats"];
                        // Each format string is copied only when its key exists; otherwise the new
                        // entry keeps its default.
                        if (formatsJSON != null)
                        {
                            if (formatsJSON["colors"] != null)
                            {
                                imgData.colors = formatsJSON["colors"].Value;
                            }
                            if (formatsJSON["svg"] != null)
                            {
                                imgData.svg = formatsJSON["svg"].Value;
                            }
                            if (formatsJSON["png"] != null)
                            {
                                imgData.base64EncodedPng = formatsJSON["png"].Value;
                            }
                        }
                        // The timestamp is a ulong and is set only when the key exists.
                        if (imgDataJSON["img_ts"] != null)
                            imgData.imgTs = imgDataJSON["img_ts"].AsULong;
                        if (imgDataJSON["new_painted"] != null)
                            imgData.isNewPainted = false;
                    }
                }
                if (result["paints"] != null)
                {
                    this.paintColors = result["paints"].Value;
                }
                if (result["painted_percent"] != null)
                {
                    this.paintedPercent = result["painted_percent"].Value;
                }
            }
        }

        public override string ToJson()
        {
            JSONNode root = JSONNode.Parse(base.ToJson());
            JSONNode result = root["result"];

            JSONNode imagesArr = new JSONArray();
            // Every entry writes id, img_ts, new_painted and a formats object. Each format string
            // is added only when non-empty, so the formats object can be empty.
            for (int i = 0; i < colorizedImageData.Count; i++)
            {
                JSONNode imgData = new JSONObject();
                JSONNode formatsJSON = new JSONObject();
                imgData["id"] = colorizedImageData[i].imageId;
                imgData["img_ts"] = colorizedImageData[i].imgTs;
                imgData["new_painted"] = colorizedImageData[i].isNewPainted;
                imgData["formats"] = formatsJSON;
                if (!String.IsNullOrEmpty(colorizedImageData[i].colors))
                {
                    formatsJSON["colors"] = colorizedImageData[i].colors;
                }
                if (!String.IsNullOrEmpty(colorizedImageData[i].svg))
                {
                    formatsJSON["svg"] = colorizedImageData[i].svg;
                }
                if (!String.IsNullOrEmpty(colorizedImageData[i].base64EncodedPng))
                {
                    formatsJSON["png"] = colorizedImageData[i].base64EncodedPng;
                }

                imagesArr.Add(imgData);
            }
            result["images"] = imagesArr;
            // Empty paint colors or percentage omit their keys, and a later read then keeps the
            // current values.
            if (!String.IsNullOrEmpty(this.paintColors))
            {
                result["paints"] = this.paintColors;
            }
            if (!String.IsNullOrEmpty(this.paintedPercent))
            {
                result["painted_percent"] = this.paintedPercent;
            }
            return root.ToString();
        }

        /// <summary>
        /// Updates the entry with this image id, or appends a new one if none exists.
        /// </summary>
        public void AddImageData(int imageId, string colors, string svg, string png, bool isPainted, bool isNewPainted, ulong imgTs)
        {
            ColorizedImageData imgData = null;
            for (int i = 0; i < colorizedImageData.Count; i++)
            {
                // The loop does not stop at a match, so with duplicate ids the last one is
                // updated, while GetImageData returns the first.
                if (colorizedImageData[i].imageId == imageId)
                    imgData = colorizedImageData[i];
            }

            if (imgData == null)
            {
                imgData = new ColorizedImageData();
                imgData.imageId = imageId;
                imgData.result = this;
                colorizedImageData.Add(imgData);
            }

            // Null format strings keep the stored ones, so a caller can pass only svg and leave
            // colors and png as they were. The two flags and the timestamp are always overwritten.
            if (colors != null)
            {
                imgData.colors = colors;
            }
            if (svg != null)
            {
                imgData.svg = svg;
            }
            if (png != null)
            {
                imgData.base64EncodedPng = png;
            }
            imgData.isPainted = isPainted;
            imgData.isNewPainted = isNewPainted;
            imgData.imgTs = imgTs;
        }

        /// <summary>
        /// Returns the first entry with this image id, or null when there is none.
        /// </summary>
        public ColorizedImageData GetImageData(int imageId)
        {
            for (int i = 0; i < this.colorizedImageData.Count; i++)
            {
                if (this.colorizedImageData[i].imageId == imageId)
                    return this.colorizedImageData[i];
            }
            return null;
        }
        #endregion
    }
    #endregion
}
