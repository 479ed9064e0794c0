using UnityEngine;
using Cyvibex.Utils;

namespace Cyvibex.TaskScripts
{
    /// <summary>
    /// Memorize-the-key-verse task, follow-the-arrows view: the verse is walked step by step. Each
    /// step offers two ways, up-left and up-right, one with the verse's next word and one with
    /// another word of the verse; following the right arrow builds the phrase and opens the next
    /// step, the wrong one flashes red.
    /// </summary>
    public class TaskMemorizeKeyVerseArrowScript : TaskMemorizeKeyVersePhraseScript
    {
        protected override void CreateTiles()
        {
            tileWords = new string[2];
            tiles = new SunSprite[2];
            Vector2 size = new Vector2(ScreenWidth * 0.4f, ScreenHeight * 0.12f);
            for (int i = 0; i < 2; i++)
            {
                tiles[i] = CreateTile(i, new Vector3((i == 0 ? -0.25f : 0.25f) * ScreenWidth, -ScreenHeight * 0.05f, -1f), size, string.Empty);
                ISunText arrow = UTextCreate.CreateUiTextGO(gameObject, "Arrow_" + i);
                arrow.Init(Vector2.one * size.y, size.y * 0.8f, ColorUtils.cyvibexColors[CyvibexColors.Blue], i == 0 ? "\u2196" : "\u2197");
                arrow.transf.localPosition = new Vector3((i == 0 ? -0.1f : 0.1f) * ScreenWidth, -ScreenHeight * 0.2f, -1f);
            }
            SetStep();
        }

        protected override void OnRightWord(int idx)
        {
            SetStep();
        }

        /// <summary>Puts the next word on a random side and another verse word on the other.</summary>
        private void SetStep()
        {
            if (next >= words.Length)
            {
                tiles[0].gameObject.SetActive(false);
                tiles[1].gameObject.SetActive(false);
                return;
            }
            int right = Random.Range(0, 2);
            string[] others = System.Array.FindAll(words, w => w != words[next]);
            tileWords[right] = words[next];
            tileWords[1 - right] = others.Length > 0 ? others[Random.Range(0, others.Length)] : null;
            for (int i = 0; i < 2; i++)
            {
                // The text is found only on an active tile, so the tile is shown before it is written.
                tiles[i].gameObject.SetActive(true);
                tiles[i].GetComponentInChildren<ISunText>().text = tileWords[i] ?? string.Empty;
                tiles[i].gameObject.SetActive(tileWords[i] != null);
            }
        }
    }
}
