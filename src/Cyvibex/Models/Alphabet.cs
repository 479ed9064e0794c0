using System.Collections.Generic;
using Cyvibex.Common;
using Cyvibex.IO;
using Cyvibex.Models.Alphabets;
using SimpleJSON;
using UnityEngine;

namespace Cyvibex.Models
{
    /// <summary>
    /// The letters of one language with their pictures, loaded from alphabet-LANG.json. The
    /// pictures come in a zip that is downloaded once and checked file by file on disk.
    /// </summary>
    public class Alphabet
    {
        // time stamp of the alphabets given with the lessons list ("image_alphabet_ts")
        public static ulong remoteTs;
        private static Dictionary<string, Alphabet> alphabets = new Dictionary<string, Alphabet>();

        public string language;
        public Letter[] letters;
        public string imagesPath;
        public string imagesZipPath;
        public long imagesZipSize;
        public bool UpdatedFromJson;
        public bool NeedAssetsUpdate;

        public Alphabet(string language_)
        {
            language = language_;
        }

        /// <summary>
        /// The alphabet of a language, created on first use; it is read from the local JSON when
        /// one was saved.
        /// </summary>
        public static Alphabet GetByLanguage(string language)
        {
            if (!alphabets.TryGetValue(language, out Alphabet alphabet))
            {
                alphabet = new Alphabet(language);
                alphabets.Add(language, alphabet);
                string json = Storage.ReadString(Storage.GetAlphabetJsonPath(language));
                if (!string.IsNullOrEmpty(json))
                    alphabet.UpdateFromJson(json);
                alphabet.NeedAssetsUpdate = !alphabet.CheckAllLocalImages();
            }
            return alphabet;
        }

        public static void ResetAllAlphabets()
        {
            alphabets.Clear();
        }

        /// <summary>
        /// The images zip follows the alphabets' time stamp.
        /// </summary>
        public static ulong getRemoteZipTs()
        {
            return remoteTs;
        }

        /// <summary>
        /// Same layout as a lesson's "multimedia.images": raster path and zip by resolution.
        /// </summary>
        public void UpdateFromJson(string json)
        {
            JSONNode obj = JSON.Parse(json);
            if (obj == null || !obj.IsObject)
            {
                Debug.LogWarning("Alphabet JSON for “" + language + "” can't be parsed.");
                return;
            }
            string resolution = Settings.BestResolution;
            JSONNode imagesNode = obj["multimedia"]["images"];
            imagesPath = imagesNode["raster"]["paths"][resolution].Value;
            JSONNode zipNode = imagesNode["zip"];
            string zipName = zipNode["name"].Value;
            imagesZipPath = string.IsNullOrEmpty(zipName) ? string.Empty : imagesPath + zipName;
            imagesZipSize = zipNode["sizes"][resolution].AsLong;

            JSONNode lettersNode = obj["letters"];
            if (lettersNode != null && lettersNode.IsArray)
            {
                letters = new Letter[lettersNode.AsArray.Count];
                for (int i = 0; i < letters.Length; i++)
                    letters[i] = new Letter(this, lettersNode.AsArray[i].ToString());
            }
            UpdatedFromJson = true;
        }

        /// <summary>
        /// True when every picture of every letter is on disk (and there are letters).
        /// </summary>
        public bool CheckAllLocalImages()
        {
            if (letters == null || letters.Length == 0)
                return false;
            foreach (Letter letter in letters)
            {
                if (letter.images == null)
                    continue;
                foreach (Image image in letter.images)
                    if (!Storage.FileExists(image.imagePath))
                        return false;
            }
            return true;
        }

        public bool ImagesDownloaded
        {
            get { return !NeedAssetsUpdate && letters != null; }
        }

        /// <summary>
        /// A random picture of the letter (case-insensitive); null when the letter is unknown.
        /// </summary>
        public string GetRandomTexturePathForLetter(string letterStr)
        {
            if (letters == null || string.IsNullOrEmpty(letterStr))
                return null;
            foreach (Letter letter in letters)
            {
                if (string.Equals(letter.letter, letterStr, System.StringComparison.OrdinalIgnoreCase))
                {
                    Image img = letter.images != null ? letter.RandomImage : null;
                    return img != null ? img.imagePath : null;
                }
            }
            return null;
        }
    }
}
