/*
 * Reads one group of items: each item's text, background color and image, the group's position and
 * title, and an optional group image block. That block holds a raster path, a background raster
 * and a spine animation. Items is a struct, so the loop writes each array element in place.
 */
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using SimpleJSON;
using UnityEngine;

namespace Cyvibex.Models.TaskParts
{
    public class itemGroup : TaskPart
    {
        public struct Items
        {
            public string text;
            public string colorBg;
            public string imagePath;
            public string audioPath;
        }

        public int position;
        public Items[] items;

        public prSpine storySpine;

        public string title;
        /// <summary>
        /// Empty strings rather than null mark a group without an image or a background image.
        /// </summary>
        public string imagePath = "";
        public string imageBgPath = "";

        public itemGroup() { }

        public itemGroup(Task t, JSONNode obj)
        {
            task = t;

            JSONNode itemsArrayNode = obj["items"];
            if (itemsArrayNode != null && itemsArrayNode.IsArray)
            {
                items = new Items[itemsArrayNode.AsArray.Count];
                for (int i = 0; i < items.Length; i++)
                {
                    var txt = itemsArrayNode.AsArray[i]["text"].Value;
                    // Item text goes through TextUtils.PreprocessText, like the answer and slide
                    // texts.
                    items[i].text = (txt == null) ? string.Empty : TextUtils.PreprocessText(txt);
                    if (itemsArrayNode.AsArray[i]["bg_color"] != null)
                        items[i].colorBg = itemsArrayNode.AsArray[i]["bg_color"].Value;
                    // The item image is stored as read, without the lesson folder prefix used for
                    // the group image.
                    var imgPath = itemsArrayNode.AsArray[i]["image"].Value;
                    if (!string.IsNullOrEmpty(imgPath))
                    {
                        items[i].imagePath = imgPath;
                    }
                }
            }

            position = obj["position"].AsInt;

            title = TextUtils.PreprocessText(obj["title"].Value);
            // The check runs after preprocessing, so only a title that is still "null" afterwards
            // is cleared.
            if (title == "null")
                title = string.Empty;
            var imgObj = obj["image"];
            // The whole image block, spine included, is skipped only when image is a JSON null.
            if (!imgObj.IsNull)
            {
                var rasterPath = imgObj["raster"].Value;
                if (!string.IsNullOrEmpty(rasterPath))
                {
                    imagePath = t.lesson.rasterImagesPath + rasterPath;
                }
                imageBgPath = imgObj["bg_raster"].Value;

                JSONNode spineObj = imgObj["spine"];
                if (spineObj != null)
                {
                    // The spine gets the group's task, so its paths take the lesson prefix, and no
                    // animation timestamps.
                    storySpine = new prSpine(t, spineObj, null);
                }
            }
        }
    }
}
