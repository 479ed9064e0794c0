/*
 * Result part for a first-letter task that reads and writes char_id and letter_id as a small flat
 * JSON object.
 */
using SimpleJSON;

namespace Cyvibex.Models.Results
{
    public class FlCharData : TaskResultPart
    {
        public TaskFirstLetterResult taskResult;

        public int charId;
        public int letterId;

        /// <summary>
        /// The taskResult back-reference is left null by this constructor.
        /// </summary>
        public FlCharData(string json)
        {
            JSONNode charDataObj = JSONNode.Parse(json);

            // Both ids are read as floats and truncated to int.
            charId   = (int)charDataObj["char_id"].AsFloat;
            letterId = (int)charDataObj["letter_id"].AsFloat;
        }

        public string ToJson()
        {
            var charObj = new JSONObject();

            charObj["char_id"]   = charId;
            charObj["letter_id"] = letterId;

            return charObj.ToString();
        }
    }
}
