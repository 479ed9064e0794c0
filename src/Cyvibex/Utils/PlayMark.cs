/*
 * Wraps a play-icon sprite so it can be faded in and out over its parent.
 */
using UnityEngine;
using Cyvibex.TaskScripts.Common;

namespace Cyvibex.Utils
{
    public class PlayMark : MonoBehaviour
    {
        SunSprite playMarkSpr;

        /// <summary>
        /// Creates the icon at the parent's centre at local z posZ, fully transparent, and attaches
        /// a PlayMark that holds the sprite.
        /// </summary>
        public static PlayMark CreateObj(Transform parentTrf, Vector2 size, float posZ = -1)
        {
            var playMarkSpr = SunSprite.CreateSpriteFromCollection("playMarkGbj", parentTrf, size, "FrameCollection", "playIcon");
            playMarkSpr.transform.localPosition = new Vector3(0, 0, posZ);
            playMarkSpr.Color = new Color(0.9f, 0.9f, 0.9f, 0);
            var playMark = playMarkSpr.gameObject.AddComponent<PlayMark>();
            playMark.playMarkSpr = playMarkSpr;
            return playMark;
        }

        /// <summary>
        /// Fades to half opacity when shown and to zero when hidden, over 0.2 s; it does nothing if
        /// the sprite was never assigned.
        /// </summary>
        public void Show(bool value)
        {
            if (playMarkSpr != null) playMarkSpr.DoFade(value ? 0.5f : 0, 0.2f);
        }
    }
}
