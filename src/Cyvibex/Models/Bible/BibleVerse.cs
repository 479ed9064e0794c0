/*
 * Fills a Bible verse model from a JSON node: its id, its reference text, and the text and audio
 * path for one translation. The translation is looked up by key in versions. If that entry is
 * missing or null, the code falls back to the first element when versions is an array, and
 * otherwise only logs. Text and reference go through TextUtils.PreprocessText when they are
 * non-empty.
 */
using Cyvibex.Utils;
using SimpleJSON;
using UnityEngine;

namespace Cyvibex.Models.Bible
{
    public class BibleVerse
    {
        public int id;
        public string text;
        public string reference;
        public string audioPath;

        private void GetBibleTextAndAudioFiles(JSONNode versionObj)
        {
            // A version can be an object with a text field or a bare string; for a bare string,
            // its own value is used as the text.
            if (versionObj["text"] != null)
            {
                text = versionObj["text"].Value;
            }
            else
            {
                text = versionObj.Value;
            }
            if (!string.IsNullOrEmpty(text))
            {
                text = TextUtils.PreprocessText(text);
            }
            var audioExtension = CommonUtils.GetAudioFormatExtension();
            // The audio path is read from audio.voiceover under the platform's format extension,
            // and only for object versions; a bare-string version gets an empty path.
            audioPath = versionObj.IsObject ? versionObj["audio"]["voiceover"][audioExtension].Value : "";
        }

        public void UpdateFromJson(JSONNode obj, string bibleTranslation)
        {
            // Fields that are absent from this JSON keep their earlier values, because id and
            // reference are not reset first.
            JSONNode idObj = obj["id"];
            if (idObj != null)
            {
                id = idObj.AsInt;
            }

            JSONNode referenceObj = obj["reference"];

            if (referenceObj != null && referenceObj["text"] != null)
            {
                reference = referenceObj["text"].Value;
            }

            if (!string.IsNullOrEmpty(reference))
            {
                reference = TextUtils.PreprocessText(reference);
            }

            JSONNode versionsArr = obj["versions"];
            JSONNode versionObj = versionsArr[bibleTranslation];
            // A missing or JSON-null entry for the requested translation falls through to the
            // array fallback below.
            if (versionObj != null && !versionObj.IsNull)
            {
                GetBibleTextAndAudioFiles(versionObj);
            }
            else if (versionsArr != null && versionsArr.IsArray)
            {
                if (versionsArr.AsArray.Count > 0)
                {
                    GetBibleTextAndAudioFiles(versionsArr.AsArray[0]);
                }
                else
                {
                    Dbg.Log("BibleVerse.cs: No Bible text is found for version " + bibleTranslation + " out of " + versionsArr.ToString());
                }
            }
            else
            {
                Dbg.Log("BibleVerse.cs: versionObj = null  for version " + bibleTranslation, Color.yellow, false);
            }
        }
    }
}
