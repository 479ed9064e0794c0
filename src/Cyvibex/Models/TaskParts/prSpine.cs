/*
 * Describes a spine animation for a task: texture, data and json file paths, animation names, a
 * reference height, a fallback texture and per-animation timestamps. With a task, each path gets
 * the lesson's raster image folder as a prefix; with a null task, it is used as read. Missing data
 * or json nodes are warned about only when there is a task.
 */
using Cyvibex.Models.Tasks;
using SimpleJSON;
using UnityEngine;
using Cyvibex.Utils;

namespace Cyvibex.Models.TaskParts
{
    public class prSpine : TaskPart
    {
        public int id;
        public string key = null;

        public string[] texturePaths;
        public string dataPath;
        public string jsonPath;
        public int referenceHeight;
        public Vector2 imageSize;
        public string[] animationNames;
        public string animationOnIdle;
        public string animationOnTap;
        public string fallbackTexturePath = string.Empty;

        /// <summary>
        /// Filled only when the caller passes an array of animation timestamps.
        /// </summary>
        public AnimTS[] animTS;
        public bool AllInOne;
        public int idImage = -1;

        public prSpine()
        {

        }

        public prSpine(Task t, JSONNode spineObj, JSONNode animTsObj)
        {
            task = t;
            JSONNode texturesObj = spineObj["textures"];
            if (texturesObj != null && texturesObj.IsArray)
            {
                texturePaths = new string[texturesObj.AsArray.Count];
                for (int i = 0; i < texturesObj.AsArray.Count; i++)
                {
                    // Paths keep the order of the textures array.
                    texturePaths[i] = (task != null ? task.lesson.rasterImagesPath : string.Empty) + texturesObj.AsArray[i].Value;
                }
            }

            JSONNode AnimNamesObj = spineObj["animation_names"];
            if (AnimNamesObj != null && AnimNamesObj.IsArray)
            {
                animationNames = new string[AnimNamesObj.AsArray.Count];
                for (int i = 0; i < AnimNamesObj.AsArray.Count; i++)
                {
                    animationNames[i] = AnimNamesObj.AsArray[i].Value;
                }
            }

            JSONNode dataSpineObj = spineObj["data"];
            if (dataSpineObj != null)
                dataPath = (task != null ? task.lesson.rasterImagesPath : string.Empty) + dataSpineObj.Value;
            else if (task != null)
                Debug.LogWarning("dataSpineObj = NULL !!!");

            JSONNode jsonSpineObj = spineObj["json"];
            if (jsonSpineObj != null)
                jsonPath = (task != null ? task.lesson.rasterImagesPath : string.Empty) + jsonSpineObj.Value;
            else if (task != null)
                Debug.LogWarning("jsonSpineObj = NULL !!!");

            // Truncated to an int, so 720.6 gives 720.
            if (spineObj["reference_height"] != null)
                referenceHeight = (int)spineObj["reference_height"].AsFloat;

            JSONNode fallbackTextureNode = spineObj["fallback_texture"];
            // Stays empty, not null, when there is no fallback_texture node.
            if (fallbackTextureNode != null)
                fallbackTexturePath = (task != null ? task.lesson.rasterImagesPath : string.Empty) + fallbackTextureNode.Value;

            // Callers that pass null, such as answers and item groups, get no animTS array.
            if (animTsObj != null && animTsObj.IsArray)
            {
                animTS = new AnimTS[animTsObj.AsArray.Count];
                for (int i = 0; i < animTS.Length; i++)
                {
                    // Each entry is parsed by AnimTS from its own node.
                    animTS[i] = new AnimTS(animTsObj.AsArray[i]);
                }
            }
        }
    }
}
