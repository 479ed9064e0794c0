/*
 * Builds letter models from JSON and keeps each one linked to its parent. A Letter parses its id,
 * its character and its images array. Each array entry is turned back into text and handed to an
 * Image, which reads its id and prefixes its raster file name with the owning alphabet's
 * imagesPath. Images point back to their Letter and letters to their Alphabet, so the alphabet
 * must be set, with its imagesPath, before the JSON constructors run.
 */
using SimpleJSON;
using UnityEngine;

namespace Cyvibex.Models.Alphabets
{
    public class Image
    {
        public Letter letter;

        public int id;
        public string imagePath;

        public Image(Letter letter_)
        {
            letter = letter_;
        }

        public Image(Letter letter_, string json)
        {
            letter = letter_;
            UpdateFromJson(json);
        }

        public void UpdateFromJson(string json)
        {
            JSONNode imageObj = JSONNode.Parse(json);

            // The id is read as a float and truncated, so 3.9 becomes 3.
            id = (int)imageObj["id"].AsFloat;
            // Needs letter and letter.alphabet to be non-null; the raster name is joined to
            // imagesPath with no separator added.
            imagePath = letter.alphabet.imagesPath + imageObj["image"]["raster"].Value;
        }
    }

    public class Letter
    {
        public Alphabet alphabet;

        public int letterId;
        public string letter;
        public Image[] images;

        public Letter(Alphabet alphabet_)
        {
            alphabet = alphabet_;
        }

        public Letter(Alphabet alphabet_, string json)
        {
            alphabet = alphabet_;
            UpdateFromJson(json);
        }

        public Image RandomImage
        {
            get
            {
                Image img = null;
                if (images != null && images.Length > 0)
                {
                    // Draws from 0 to 4n-1 and divides by 4, so each of n images gets four equal
                    // slots. With 3 images, 0–3 pick image 0 and 8–11 pick image 2. With no
                    // images, the property returns null.
                    int scatter = UnityEngine.Random.Range(0, images.Length * 4);
                    img = images[Mathf.FloorToInt(scatter / (float)4)];
                }
                return img;
            }
        }

        public Image FirstImage
        {
            get
            {
                Image img = null;
                if (images != null && images.Length > 0)
                {
                    img = images[0];
                }
                return img;
            }
        }

        public void UpdateFromJson(string json)
        {
            JSONNode letterObj = JSONNode.Parse(json);

            letterId = (int)letterObj["id"].AsFloat;
            letter = letterObj["letter"].Value;

            JSONNode imagesArray = letterObj["images"];

            // If images is missing or not an array, the images field keeps its previous value,
            // which is null for a new Letter.
            if (imagesArray != null && imagesArray.IsArray)
            {
                images = new Image[imagesArray.AsArray.Count];
                for (int i = 0; i < imagesArray.AsArray.Count; i++)
                {
                    // Each entry is serialized back to a string because Image.UpdateFromJson
                    // parses from text.
                    images[i] = new Image(this, imagesArray.AsArray[i].ToString());
                }
            }
        }
    }
}
