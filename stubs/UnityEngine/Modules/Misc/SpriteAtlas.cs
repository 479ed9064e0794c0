// Stand-in for Unity's UnityEngine.U2D.SpriteAtlas (no packed art here): an atlas asset that holds
// no sprites, so lookups find none.
namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        SpriteAtlas() { }

        public int spriteCount => 0;

        public int GetSprites(Sprite[] sprites) => 0;

        /// <summary>Null: the atlas holds no sprite of that (or any) name.</summary>
        public Sprite GetSprite(string name) => null;
    }
}
