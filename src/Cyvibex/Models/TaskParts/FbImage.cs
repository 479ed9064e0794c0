/*
 * Reads one picture card for a word task: its id, an uppercased key, the word and its accepted
 * forms, a raster image path and a voiceover path. The word and each form are trimmed, have spaces
 * turned into non-breaking spaces and have soft hyphens removed, so both follow the same string
 * rules.
 */
using System;
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using SimpleJSON;
using UnityEngine;

namespace Cyvibex.Models.TaskParts
{
    public class FbImage : TaskPart
    {
        public int id;
        public string word;
        public string[] wordForms;
        public string key;

        public string imagePath;
        public string voiceOverPath;

        public FbImage()
        {
        }

        public FbImage(Task t, JSONNode obj)
        {
            task = t;

            JSONNode node = obj["id"];
            if (node != null)
                id = node.AsInt;

            node = obj["key"];
            if (node != null)
            {
                key = node.Value;
                // Trimmed and uppercased with the invariant culture, so keys compare the same on
                // every locale.
                key = key.Trim().ToUpperInvariant();
            }

            node = obj["word"];
            if (node != null)
            {
                word = TextUtils.PreprocessText(node.Value);                
                word = word.Trim().Replace(' ', TextUtils.spaceNoBreake).Replace(TextUtils.hyphenSoft.ToString(), "");
            }
            else if(string.IsNullOrEmpty(key))
            {
                // Reached only when both word and key are missing, and the word is then set to
                // empty. When a key is present but the word is missing, word stays null.
                Dbg.LogDevWarning("Task: " + task.type + "   image word fild = null !!!", "word = null", task.type, true);
                word = "";
            }

            node = obj["word_forms"];

            if (node != null)
            {
                string wfs = TextUtils.PreprocessText(node.Value);
                // Forms are comma separated, and empty pieces are dropped before trimming.
                wordForms = wfs.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (var i = 0; i < wordForms.Length; i++)
                {
                    wordForms[i] = wordForms[i].Trim().Replace(' ', TextUtils.spaceNoBreake);
                    wordForms[i] = wordForms[i].Replace(TextUtils.hyphenSoft.ToString(), "");
                }
            }

            node = obj["image"];
            if (node != null)
            {
                if (node["raster"])
                    imagePath = task.lesson.rasterImagesPath + node["raster"].Value;
            }
            else
            {
                Debug.LogWarning(" field image = null");
            }

            string voiceAudioExt = CommonUtils.GetAudioFormatExtension();
            // The key is "vo_" followed by the current audio extension, and the value is stored as
            // read.
            voiceOverPath = obj["vo_" + voiceAudioExt].Value;
        }
    }
}
