using UnityEngine;

namespace Friends2d
{
    /// <summary>Set on each character of the level (and on the player) in the level prefab.</summary>
    public class CharacterSettings : MonoBehaviour
    {
        public bool isKey;             //персонаж - ключ, его можно взять в инвентарь
        public Transform key;          //ключ, которым открывается персонаж (у игрока - ключ в инвентаре)
        public AudioClip newMusicClip; //музыка, которая играет после встречи с персонажем
    }
}
