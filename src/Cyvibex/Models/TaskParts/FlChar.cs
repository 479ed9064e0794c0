/*
 * Describes one cell of a letter-based task: a letter, a line break, a space or a hyphen, plus the
 * image paths of that letter in the current language's alphabet. One constructor starts from a
 * letter id alone; the other parses a JSON string. Both look the id up in the alphabet. When its
 * images are downloaded, they copy the matching letter text and all its image paths. Neither
 * constructor sets the task.
 */
using SimpleJSON;
using Cyvibex.Common;
using Cyvibex.Utils;

namespace Cyvibex.Models.TaskParts
{
    public class FlChar : TaskPart
    {
        /// <summary>
        /// Letter is the default value, which a JSON node without a string kind also gets.
        /// </summary>
        public enum Kind { Letter = 0, Newline = 1, Space = 2, Hyphen = 3 }

        public Kind kind;
        public int id;
        public int letterId;
        public string letter;
        public string[] imagePaths;

        public FlChar(int letterId_)
        {
            letterId = letterId_;

            // Nothing is filled when there is no alphabet for the language, its images are not
            // downloaded or it has no letters. In that case letter and imagePaths stay null.
            Alphabet alphabet = Alphabet.GetByLanguage(Settings.Language);
            if (alphabet != null && alphabet.ImagesDownloaded && alphabet.letters != null)
            {
                // The loop does not stop at the first match, so if two letters share the id, the
                // last one wins.
                for (int i = 0; i < alphabet.letters.Length; i++)
                {
                    if (alphabet.letters[i].letterId == letterId)
                    {
                        letter = alphabet.letters[i].letter;
                        imagePaths = new string[alphabet.letters[i].images.Length];
                        for (int j = 0; j < alphabet.letters[i].images.Length; j++)
                        {
                            imagePaths[j] = alphabet.letters[i].images[j].imagePath;
                        }
                    }
                }
            }
        }

        public FlChar(string json)
        {
            JSONNode obj = JSONNode.Parse(json);
            id = obj["id"].AsInt;
            letterId = obj["letter_id"].AsInt;
            letter = TextUtils.PreprocessText(obj["letter"].Value);
            if (obj["kind"].IsString)
            {
                switch (obj["kind"].Value)
                {
                    case "space":
                        kind = Kind.Space;
                        break;
                    case "newline":
                        kind = Kind.Newline;
                        break;
                    case "hyphen":
                        kind = Kind.Hyphen;
                        // The hyphen character is set here, but a matching alphabet letter below
                        // replaces it.
                        letter = TextUtils.hyphen.ToString();
                        break;
                    default:
                        kind = Kind.Letter;
                        break;
                }
            }

            Alphabet alphabet = Alphabet.GetByLanguage(Settings.Language);
            if (alphabet != null && alphabet.ImagesDownloaded && alphabet.letters != null)
            {
                for (int i = 0; i < alphabet.letters.Length; i++)
                {
                    if (alphabet.letters[i].letterId == letterId)
                    {
                        // Minus signs in the alphabet letter become hyphens, which the id-only
                        // constructor does not do.
                        letter = alphabet.letters[i].letter.Replace(TextUtils.minusSign.ToString(), TextUtils.hyphen.ToString());
                        imagePaths = new string[alphabet.letters[i].images.Length];
                        for (int j = 0; j < alphabet.letters[i].images.Length; j++)
                        {
                            imagePaths[j] = alphabet.letters[i].images[j].imagePath;
                        }
                    }
                }
            }
        }
    }
}
