/*
 * Builds one story element from its JSON node: the image path, size, position, an optional Spine,
 * visibility rules, text styling, a semicolon-separated data list, clickability, and links to
 * another element's Spine animation or bounding box. An optional section that is missing or null
 * leaves its fields at their defaults: white text, visible, and -1 for both spine ids. The Spine
 * and the visibility parts get the same task as the image.
 */
using System;
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using SimpleJSON;
using UnityEngine;

namespace Cyvibex.Models.TaskParts
{
    /// <summary>
    /// One picture, text or Spine character of an animated story, placed on the story background by
    /// its top-left position (z orders the layers).
    /// </summary>
    public class storyImage : TaskPart
    {
        public string id;
        public string key;
        public string imagePath;
        public Vector2 size;
        public Vector3 position;
        public prSpine storySpine;
        public objVisibility[] objVisibilites;

        // text shown on the image
        public string textContent;
        public string textColorHex = "#FFFFFF";
        public string textBubbleColorHex;
        public string textPhCorrectHex;
        public string textPhIncorrectHex;
        public string textPhHighlightHex;
        public bool textInput;

        // subtask data: entries like "answ_c", "insert_ltrs1_2", "tail_ltrs1", "keyb_bottom"
        public string data;
        public string[] dataArr;

        public bool isClickable;
        public bool isVisible = true;
        public bool isSelected;

        // animation played on another story image's spine when this one is clicked or selected
        public int animSpineId = -1;
        public string animName;
        // bounding box of another story image's spine that receives the clicks of this one
        public int bboxSpineId = -1;
        public string bboxName;

        /// <summary>
        /// t must have a lesson whenever "image.raster" is non-empty, because the image path is
        /// prefixed with the lesson's raster folder.
        /// </summary>
        public storyImage(Task t, JSONNode obj)
        {
            task = t;
            id = obj["id"].Value;
            key = obj["key"].Value;

            string raster = obj["image"]["raster"].Value;
            if (!string.IsNullOrEmpty(raster))
                imagePath = task.lesson.rasterImagesPath + raster;
            size = new Vector2(obj["size"]["width"].AsFloat, obj["size"]["height"].AsFloat);
            position = new Vector3(obj["position"]["x"].AsFloat, obj["position"]["y"].AsFloat, obj["position"]["z"].AsFloat);

            JSONNode spineNode = obj["spine"];
            if (spineNode != null && !spineNode.IsNull)
            {
                storySpine = new prSpine(task, spineNode, obj["anim_ts"]);
                // Without its own "id", the Spine takes the element's "id" read as a float and
                // truncated, so "3.0" becomes 3.
                storySpine.id = spineNode["id"] != null ? spineNode["id"].AsInt : (int)obj["id"].AsFloat;
                storySpine.key = key;
            }

            JSONNode visiNode = obj["visibility"];
            if (visiNode != null && visiNode.IsArray)
            {
                objVisibilites = new objVisibility[visiNode.AsArray.Count];
                for (int i = 0; i < objVisibilites.Length; i++)
                {
                    objVisibilites[i] = new objVisibility(visiNode.AsArray[i]);
                    // objVisibility is built from the node alone, so its task is set afterwards.
                    objVisibilites[i].task = task;
                }
            }

            JSONNode textNode = obj["text"];
            if (textNode != null && !textNode.IsNull)
            {
                textContent = TextUtils.PreprocessText(textNode["content"].Value);
                // An empty or missing colour keeps the white default.
                if (!string.IsNullOrEmpty(textNode["color"].Value))
                    textColorHex = textNode["color"].Value;
                textBubbleColorHex = textNode["bubble_color"].Value;
                textPhCorrectHex = textNode["correct_color"].Value;
                textPhIncorrectHex = textNode["incorrect_color"].Value;
                textPhHighlightHex = textNode["highlight_color"].Value;
                textInput = textNode["input"].AsBool;
            }

            data = obj["data"].Value;
            if (!string.IsNullOrEmpty(data))
            {
                // Empty pieces are dropped before trimming, so "answ_c; tail_ltrs1;" gives
                // "answ_c" and "tail_ltrs1". A piece that is only spaces survives as an empty
                // string. dataArr stays null when data is empty.
                dataArr = data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < dataArr.Length; i++)
                    dataArr[i] = dataArr[i].Trim();
            }

            isClickable = obj["clickable"].AsBool;
            // "visible" overrides the default only when it is present, so an element without it
            // stays visible.
            if (obj["visible"] != null)
                isVisible = obj["visible"].AsBool;

            JSONNode animNode = obj["animation"];
            if (animNode != null && !animNode.IsNull)
            {
                animSpineId = animNode["spine_id"].AsInt;
                animName = animNode["name"].Value;
            }
            JSONNode bboxNode = obj["bounding_box"];
            if (bboxNode != null && !bboxNode.IsNull)
            {
                bboxSpineId = bboxNode["spine_id"].AsInt;
                bboxName = bboxNode["name"].Value;
            }
        }
    }
}
