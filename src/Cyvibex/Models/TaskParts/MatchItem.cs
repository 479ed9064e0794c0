/*
 * Reads one pair for a matching task: a first and a second part, each with a type, optional text
 * and optional raster image, plus the slot of the second part. The stickers view fixes the types
 * as text for the first part and image for the second instead of reading them.
 */
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using SimpleJSON;
using UnityEngine;

namespace Cyvibex.Models.TaskParts
{
    public class MatchItem : TaskPart
    {
        public int id;
        public string part1Type;
        public string part1Text;
        public string part1ImagePath;
        public string part2Type;
        public string part2Text;
        public string part2ImagePath;
        public int part2Position;

        public MatchItem() { }

        public MatchItem(Task t, JSONNode obj)
        {
            task = t;

            // Read as a float and truncated, so 7.9 gives 7.
            id = (int)obj["id"].AsFloat;
            JSONNode path1n = obj["part1"];
            JSONNode path2n = obj["part2"];

            // The cast needs the task to be a TaskMatch; any other task type throws
            // InvalidCastException here.
            if ("stickers" == ((TaskMatch)t).view)
            {
                part1Type = "text";
            }
            else
                part1Type = path1n["type"].Value;

            if (path1n["image"] != null && !path1n["image"].IsNull && path1n["image"]["raster"] != null && !path1n["image"]["raster"].IsNull)
            {
                part1ImagePath = task.lesson.rasterImagesPath + path1n["image"]["raster"].Value;
            }

            // The first part's text is taken only when it is a string, while the second part's
            // accepts any non-null value.
            if (path1n["text"] != null && path1n["text"].IsString)
            {
                part1Text = TextUtils.PreprocessText(path1n["text"].Value);
            }

            if ("stickers" == ((TaskMatch)t).view)
            {
                part2Type = "image";
            }
            else
                part2Type = path2n["type"].Value;

            if (path2n["image"] != null && !path2n["image"].IsNull && path2n["image"]["raster"] != null && !path2n["image"]["raster"].IsNull)
            {
                part2ImagePath = task.lesson.rasterImagesPath + path2n["image"]["raster"].Value;
            }

            if (path2n["text"] != null && !path2n["text"].IsNull)
            {
                part2Text = TextUtils.PreprocessText(path2n["text"].Value);
            }
            // Read as a float and truncated to an int, so 2.0 gives 2.
            part2Position = (int)path2n["position"].AsFloat;
        }
    }
}
