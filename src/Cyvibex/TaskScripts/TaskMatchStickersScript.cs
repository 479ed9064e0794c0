using UnityEngine;
using DG.Tweening;

namespace Cyvibex.TaskScripts
{
    /// <summary>
    /// Match task, stickers / puzzle / images views: the first parts are slots in an upper row and the
    /// second parts are stickers in a lower row. Putting a sticker on a slot moves it there and keeps
    /// the pair whether right or not (putting another sticker there, or this one elsewhere, re-makes
    /// it); done when every sticker sits on its own slot.
    /// </summary>
    public class TaskMatchStickersScript : TaskMatchLettersScript
    {
        protected override Vector3 TilePos(int column, int idx, int count)
        {
            float stepX = ScreenWidth * 0.9f / count;
            return new Vector3(-ScreenWidth * 0.45f + stepX * (idx + 0.5f), (column == 0 ? 0.15f : -0.2f) * ScreenHeight, column == 0 ? -1f : -2f);
        }

        protected override Vector2 TileSize(int count)
        {
            float side = Mathf.Min(ScreenWidth * 0.9f / count - padding * 0.5f, ScreenHeight * 0.25f);
            return new Vector2(side, side);
        }

        protected override bool KeepsWrongPairs
        {
            get { return true; }
        }

        protected override void OnPaired(int i1, int i2, bool right, bool isLoad)
        {
            // A sticker pushed off its slot by this pair goes back to its place in the lower row.
            for (int j = 0; j < part2Tiles.Length; j++)
            {
                if (j != i2 && matchResult.CheckForPart2(task.matchItemsOrderedByPart2[j].id) == -1)
                    part2Tiles[j].transform.localPosition = TilePos(1, j, part2Tiles.Length);
            }
            Vector3 slot = part1Tiles[i1].transform.localPosition;
            slot.z = -2f;
            if (isLoad) part2Tiles[i2].transform.localPosition = slot;
            else part2Tiles[i2].transform.DOLocalMove(slot, 0.3f);
        }
    }
}
