using SimpleJSON;

namespace Cyvibex.Models.TaskParts
{
    /// <summary>
    /// One row of an unjumble task: the words, the jumbled words offered, and the words the user
    /// placed.
    /// </summary>
    public class wordGroup
    {
        public string[] words;
        public string[] wordsUnjuble;
        public string[] wordsResult;

        public wordGroup()
        {
        }

        /// <summary>
        /// Takes the row's "words" when the node lists them; the task fills them from its text
        /// otherwise.
        /// </summary>
        public wordGroup(JSONNode obj)
        {
            JSONNode wordsNode = obj["words"];
            if (wordsNode != null && wordsNode.IsArray)
            {
                words = new string[wordsNode.AsArray.Count];
                for (int i = 0; i < words.Length; i++)
                {
                    words[i] = wordsNode.AsArray[i].Value;
                }
            }
        }
    }
}
