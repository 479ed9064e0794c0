/*
 * Exposes one static FriendsCharacterController slot shared across the game.
 */
using UnityEngine;
using DG.Tweening;

namespace Friends2d
{
    public class Inventory : MonoBehaviour
    {
        public static FriendsCharacterController currentObjScrt;
    }
}
