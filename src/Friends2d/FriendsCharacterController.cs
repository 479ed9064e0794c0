using UnityEngine;

namespace Friends2d
{
    /// <summary>
    /// A character of the level (a child of FriendsTrf) that the player meets. A key character
    /// (CharacterSettings.isKey) goes into the inventory; a character locked by a key
    /// (CharacterSettings.key) is opened with that key, which is used up; a free character joins
    /// the player and leaves the level, for a point of score.
    /// </summary>
    public class FriendsCharacterController : MCtrl
    {
        private CharacterSettings settings;
        private bool isLocked;
        private bool isInInventory;

        private void Awake()
        {
            settings = GetComponent<CharacterSettings>();
            isLocked = settings.key != null;
        }

        public void MeetPlayer()
        {
            if (settings.isKey)
            {
                // Only one key fits into the inventory.
                if (playerChSet.key == null)
                {
                    PickUpToInventory(false);
                }
            }
            else if (isLocked)
            {
                if (playerChSet.key == settings.key)
                {
                    UnLockKey(false);
                }
            }
            else
            {
                ScoreHandler.Init(ScoreHandler.points + 1);
                AddToResult(name);
                DisableFriendToTrash(transform, this);
            }
        }

        /// <summary>The key goes into the inventory and is the player's until it opens its lock.</summary>
        public void PickUpToInventory(bool isRestore)
        {
            isInInventory = true;
            playerChSet.key = transform;
            resultPlayerKeyStr = name;
            Inventory.currentObjScrt = this;
        }

        /// <summary>Opens this character's lock; its key is used up. A restore has the key already in the result.</summary>
        public void UnLockKey(bool isRestore)
        {
            isLocked = false;
            var keyTrf = settings.key;
            var keyCtrl = keyTrf.GetComponent<FriendsCharacterController>();
            keyCtrl.isInInventory = false;
            if (playerChSet.key == keyTrf)
            {
                playerChSet.key = null;
                resultPlayerKeyStr = string.Empty;
            }
            if (!isRestore)
            {
                AddToResult(keyTrf.name);
            }
            keyCtrl.DisableFriendToTrash(keyTrf, keyCtrl);
        }

        /// <summary>Takes the character out of the level (it stays under FriendsTrf, inactive).</summary>
        public void DisableFriendToTrash(Transform fr_Trf, FriendsCharacterController fr_ctrl)
        {
            if (Inventory.currentObjScrt == fr_ctrl)
            {
                Inventory.currentObjScrt = null;
            }
            fr_Trf.gameObject.SetActive(false);
        }

        private static void AddToResult(string friendName)
        {
            resultFriendsStr += friendName + ";";
        }

        private void LateUpdate()
        {
            // A key in the inventory is shown in the inventory frame, just in front of it.
            if (isInInventory)
            {
                var pos = inventoryTrf.position;
                transform.position = new Vector3(pos.x, pos.y, pos.z - 0.1f);
            }
        }
    }
}
