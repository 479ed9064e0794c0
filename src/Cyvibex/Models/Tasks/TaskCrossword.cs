/*
 * Builds a crossword task from JSON: the keyboard style, the zoom, the grid size and the vertical
 * and horizontal word lists. It then gives a clue number to each word that has none. While both
 * lists are built, the numbers already present are marked in a shared usedNumbers table. A local
 * finder closure then hands out the lowest free numbers, first to the vertical words and then to
 * the horizontal ones, so the result depends on that order.
 */
using Cyvibex.Models.TaskParts;
using SimpleJSON;
using Cyvibex.Common;
using Cyvibex.Utils;

namespace Cyvibex.Models.Tasks
{
    public class TaskCrossword : TaskWithResult
    {
        public string view;
        public float width;
        public float height;

        public CwData[] vcwData;
        public CwData[] hcwData;

        /// <summary>
        /// Default index 7 is replaced when data has keyb_color_idx.
        /// </summary>
        internal int keybTextBgColorIndex = 7;
        public CustomKeyboard.KeybType keyboardType = CustomKeyboard.KeybType.ColoredCircle;
        public bool followNsequenceNumber;
        public bool isZoomMode;

        private delegate int FinderDelegate();

        public override string ThumbnailAlias { get { return "tn_crossword"; } }
        public override void UpdateFromJson(JSONNode obj)
        {
            base.UpdateFromJson(obj);
            JSONNode data = obj["data"];
            if (data["keyboard"] != null) {
                string keybType = data["keyboard"].Value;
                // Only the exact value "system" selects no custom keyboard; any other value gives
                // the coloured-circle keyboard.
                keyboardType = keybType == "system" ? CustomKeyboard.KeybType.None : CustomKeyboard.KeybType.ColoredCircle;
            }
            if (data["zoom"] != null) {
                isZoomMode = data["zoom"].AsBool;
            }
            if (data["keyb_color_idx"] != null) {
                keybTextBgColorIndex = data["keyb_color_idx"].AsInt;
            }

            // Runs after the JSON keys, so when the flag is set it overrides both the keyboard and
            // the zoom read above.
            if(Features.HasFlag("disableCrosswordQwertyKeyb")) {
                keyboardType = CustomKeyboard.KeybType.None;
                isZoomMode = true;
            }

            width = data["geometry"]["width"].AsFloat;
            height = data["geometry"]["height"].AsFloat;
            followNsequenceNumber = data["follow_number"].AsBool;

            JSONNode vertWords = data["words"]["vertical"];
            JSONNode horWords = data["words"]["horizontal"];
            // Sized to the word count plus one so that the index equals the clue number, with 0
            // meaning no number. For 3 vertical and 2 horizontal words the valid numbers are 1 to
            // 5, and numbers outside that range are not marked.
            bool[] usedNumbers = new bool[vertWords.AsArray.Count + horWords.AsArray.Count + 1];

            if (vertWords.IsArray) {
                vcwData = new CwData[vertWords.AsArray.Count];
                for (int i = 0; i < vertWords.AsArray.Count; i++) {
                    CwData vcw = new CwData(this, vertWords.AsArray[i]);
                    vcwData[i] = vcw;
                    if (vcw.number > 0 && vcw.number < usedNumbers.Length)
                        usedNumbers[vcw.number] = true;
                }
            }

            if (horWords.IsArray) {
                hcwData = new CwData[horWords.AsArray.Count];
                for (int i = 0; i < horWords.AsArray.Count; i++) {
                    CwData hcw = new CwData(this, horWords.AsArray[i]);
                    hcwData[i] = hcw;
                    if (hcw.number > 0 && hcw.number < usedNumbers.Length)
                        usedNumbers[hcw.number] = true;
                }
            }

            // One star for each word in both directions.
            AnswerStarsCount = vertWords.AsArray.Count + horWords.AsArray.Count;
            isAnswersItemAlwaysCorrect = true;
            // Scans upward from 1 for the first unmarked number, marks it and returns it, or
            // returns 0 when every slot is taken. With 1 and 3 preset among four words, the two
            // unnumbered words get 2 and then 4.
            FinderDelegate finder = delegate {
                int number = 0;
                for (int i = 1; i < usedNumbers.Length; i++) {
                    if (!usedNumbers[i]) {
                        number = i;
                        usedNumbers[i] = true;
                        break;
                    }
                }
                return number;
            };
            // Vertical words are numbered before horizontal ones, so vertical words get the lower
            // free numbers.
            for (int i = 0; i < vcwData.Length; i++) {
                var vcw = vcwData[i];
                if(vcw.number == 0) {
                    vcw.number = finder();
                }
            }
            for (int i = 0; i < hcwData.Length; i++) {
                var hcw = hcwData[i];
                if(hcw.number == 0) {
                    hcw.number = finder();
                }
            }
        }
    }
}
