using System.Linq;
using Cyvibex.Models.Results;
using Cyvibex.Models.TaskParts;

namespace Cyvibex.TaskScripts
{
    /// <summary>
    /// Unjumble letters, traffic view: each line of the text is a word group (task.wordGroups) with the
    /// colour of a traffic light, red, yellow and green in turn. The words in brackets are jumbled
    /// (their wordsUnjuble) and are the answers; the other words stand solved. Played as the letters view.
    /// </summary>
    public class TaskUnjumbleLettersTrafficScript : TaskUnjumbleLettersScript
    {
        static readonly string[] trafficColors = { "#E53935FF", "#FDD835FF", "#43A047FF" };

        protected override void CollectRows()
        {
            if (task.wordGroups == null) return;
            wordGroup[] saved = result != null ? result.wordGroups : null;
            for (int g = 0; g < task.wordGroups.Length; g++) {
                wordGroup group = task.wordGroups[g];
                if (group.words == null) continue;
                for (int j = 0; j < group.words.Length; j++) {
                    string word = group.words[j];
                    bool isAnswer = group.wordsUnjuble != null && !string.IsNullOrEmpty(group.wordsUnjuble[j]);
                    string jumbled = isAnswer ? group.wordsUnjuble[j] : "";
                    // A saved word is kept while it has the word's length; in order it is solved.
                    if (isAnswer && saved != null && g < saved.Length && saved[g] != null && saved[g].wordsResult != null
                        && j < saved[g].wordsResult.Length && saved[g].wordsResult[j].Length == word.Length)
                        jumbled = saved[g].wordsResult[j] == word ? "" : saved[g].wordsResult[j];
                    AddRow(word, jumbled, trafficColors[g % trafficColors.Length], g, j == 0, isAnswer);
                }
            }
        }

        /// <summary>Per group, every word's letters as they stand.</summary>
        protected override void FillResult(TaskUnjumbleResult res)
        {
            res.wordGroups = Enumerable.Range(0, task.wordGroups.Length).Select(g => new wordGroup {
                wordsResult = Enumerable.Range(0, rows.Length).Where(i => rowGroups[i] == g).Select(CurrentOrder).ToArray() }).ToArray();
        }
    }
}
