/*
 * Holds the assets of a task that scores zero stars: texts, audio, images, binary files and spine
 * animations, each in its own dictionary keyed by a trimmed string. UpdateFromJson fills the
 * dictionaries from data.files and reads a welcome_scene marker from additional_data.
 * GetAssetByKey later finds an asset by type and key through GetFilesByType.
 */
using System.Collections.Generic;
using SimpleJSON;
using Cyvibex.Utils;
using Cyvibex.Models.TaskParts;

namespace Cyvibex.Models.Tasks
{
    public class TaskDummy : TaskWithResult
    {
        public enum FileTypes : int { Text=0, Audio=1, Image=2, Binary=3, Spine=4 };
        public enum View : int {Default=0, Welcome=1};
        
        /// <summary>
        /// The text, audio, image and binary dictionaries hold strings, while dummySpines holds
        /// prSpine objects, so callers of GetAssetByKey must cast to match the type they asked for.
        /// </summary>
        public Dictionary<string, object> dummyTexts = new Dictionary<string, object>();
        public Dictionary<string, object> dummyAudios = new Dictionary<string, object>();
        public Dictionary<string, object> dummyImages = new Dictionary<string, object>();
        public Dictionary<string, object> dummyBinaries = new Dictionary<string, object>();
        public Dictionary<string, object> dummySpines = new Dictionary<string, object>();

        private FileTypes fileTypes;
       
        public View view = View.Default;
        /// <summary>
        /// Returns null both for a type with no dictionary and for a missing key, so a caller
        /// cannot tell the two cases apart.
        /// </summary>
        public object GetAssetByKey(FileTypes fileType, string key)
        {
            Dictionary<string, object> files = GetFilesByType(fileType);
            object ret;
            if (files != null && files.TryGetValue(key, out ret))
                return ret;
            else return null;
        }

        private Dictionary<string, object> GetFilesByType(FileTypes fileType)
        {

            switch (fileType)
            {
                case FileTypes.Text: return dummyTexts;
                case FileTypes.Audio: return dummyAudios;
                case FileTypes.Image: return dummyImages;
                case FileTypes.Binary: return dummyBinaries;
                case FileTypes.Spine: return dummySpines;

            }
            // Reached only for enum values outside the five named ones, for example an int cast to
            // FileTypes.
            return null;
        }

        public override void UpdateFromJson(JSONNode obj)
        {
            base.UpdateFromJson(obj);
            JSONNode data = obj["data"];
            if (data != null)
            {
                JSONNode filesObj = data["files"];
                if (filesObj.IsArray)
                {
                    for (int idx = 0; idx < filesObj.AsArray.Count; ++idx)
                    {
                        JSONNode fileObj = filesObj.AsArray[idx];
                        string type = fileObj["type"].Value;
                        string key = fileObj["key"].Value;
                        // Keys are stored trimmed, so a lookup only matches when its key is
                        // trimmed the same way.
                        key = key.Trim();
                        string assetPath = string.Empty;
                        switch (type)
                        {
                            // A text entry stores its preprocessed text under the key in
                            // dummyTexts and its audio path under the same key in dummyAudios. A
                            // key can therefore be fetched as both Text and Audio.
                            case "text":
                                string fullString = fileObj["text"].IsNull ? string.Empty : fileObj["text"].Value;
                                assetPath = TextUtils.PreprocessText(fullString, "");
                                // When a key repeats within one type, the first entry is kept and
                                // later ones are skipped rather than throwing.
                                if (!dummyTexts.ContainsKey(key))
                                    dummyTexts.Add(key, assetPath);
                                assetPath = fileObj["audio"].Value;
                                if (!dummyAudios.ContainsKey(key))
                                    dummyAudios.Add(key, assetPath);
                                break;
                            case "audio":
                                assetPath = fileObj["audio"].Value;
                                if (!dummyAudios.ContainsKey(key))
                                    dummyAudios.Add(key, assetPath);
                                break;
                            case "image":
                                assetPath = fileObj["image"].Value;
                                if (!dummyImages.ContainsKey(key))
                                    dummyImages.Add(key, assetPath);
                                break;
                            case "binary":
                                assetPath = fileObj["binary_file_url"].Value;
                                if (!dummyBinaries.ContainsKey(key))
                                    dummyBinaries.Add(key, assetPath);
                                break;
                            case "spine":
                                // The key is set on the spine after construction so the stored
                                // object carries the same trimmed key it is filed under.
                                prSpine spineObj = new prSpine(this, fileObj["spine"], null);
                                spineObj.key = key;
                                if (!dummySpines.ContainsKey(key))
                                    dummySpines.Add(key, spineObj);
                                break;
                        }
                    }
                }

                // Reads additional_data from the top-level object, not from data, but only when
                // data is present.
                JSONNode additionalData = obj["additional_data"];
                if (additionalData.IsObject)
                {
                    JSONNode additionalDataType = additionalData["type"];
                    if (additionalDataType != null)
                    {
                        // viewStr takes any type string, but only welcome_scene changes the view;
                        // every other value keeps Default.
                        viewStr = additionalDataType.Value;
                        if (additionalDataType.Value == "welcome_scene")
                            view = View.Welcome;
                    }
                }

                isAnswersItemAlwaysCorrect = true;
                AnswerStarsCount = 0;
            }
        }
    }
}
