using UnityEngine;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;

namespace Cyvibex.TaskScripts {
    /// <summary>
    /// Colorize view of mark words: under the verse a palette offers one colour for the "[...]"
    /// runs and, when the verse has them, one for the "{...}" runs. A tapped word is painted with
    /// the chosen colour (tapped again in that colour, it is cleared); a run is found when all its
    /// words have the colour of its bracket kind, and the task is done when every run is found and
    /// no other word is painted.
    /// </summary>
    public class TaskMarkWordsColorizeScript : TaskMarkWordsScript {
        Color[] palette;
        SunSprite[] swatches;
        int colorIdx;

        protected override float BottomSpace { get { return ScreenHeight / 8f; } }

        protected override void OnWordsBuilt(Vector2 areaSize) {
            palette = new Color[runCurly.Contains(true) ? 2 : 1];
            palette[0] = ColorUtils.cyvibexColors[CyvibexColors.Yellow];
            if (palette.Length > 1)
                palette[1] = ColorUtils.cyvibexColors[CyvibexColors.Cyan];
            swatches = new SunSprite[palette.Length];
            float size = BottomSpace * 0.7f;
            for (int i = 0; i < palette.Length; i++) {
                Vector3 pos = new Vector3((i - (palette.Length - 1) / 2f) * size * 1.5f, -areaSize.y / 2 + BottomSpace / 2, -1);
                swatches[i] = TaskUtils.CreatePanel(oWorkArea.transform, pos, Vector2.one * size, 1f, CyvibexColors.White, 0, CyvibexColors.White);
                swatches[i].name = "color_" + i;
                swatches[i].Color = palette[i];
                swatches[i].gameObject.tag = "item";
                ItemAnim item = swatches[i].gameObject.AddComponent<ItemAnim>();
                item.itemId = i;
                item.tag1 = "color";
            }
            SelectColor(0);
        }

        protected override void OnTap(ItemAnim item) {
            if (item.tag1 == "color")
                SelectColor(item.itemId);
            else
                base.OnTap(item);
        }

        /// <summary>Chooses the palette colour the next tapped words get; the chosen swatch is shown larger.</summary>
        public void SelectColor(int idx) {
            colorIdx = idx;
            for (int i = 0; i < swatches.Length; i++)
                swatches[i].transform.localScale = Vector3.one * (i == idx ? 1.2f : 1f);
        }

        public override void TapWord(int idx) {
            bool isSameColor = words[idx].isSelected && IsColor(idx, palette[colorIdx]);
            SetWordMark(idx, !isSameColor, palette[colorIdx]);
            soundControl.PlayNewAudioOnce(soundControl.buttonClickDown);
            CheckAllCorrect();
        }

        /// <summary>A run's word must have its bracket kind's colour; any other word no colour.</summary>
        protected override bool IsWordRight(int idx) {
            if (wordRun[idx] < 0)
                return !words[idx].isSelected;
            Color want = palette[runCurly[wordRun[idx]] ? 1 : 0];
            return words[idx].isSelected && IsColor(idx, want);
        }

        /// <summary>Compared as saved (hex), so a colour read back from a result matches its palette colour.</summary>
        bool IsColor(int idx, Color color) {
            return ColorUtils.ColorToHex(words[idx].GetComponent<SunSprite>().Color) == ColorUtils.ColorToHex(color);
        }
    }
}
