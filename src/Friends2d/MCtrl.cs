using System;
using UnityEngine;
using DG.Tweening;

namespace Friends2d
{
    /// <summary>
    /// Base of the mini-game's controllers. What they share is static: the mini-game room and its
    /// level objects, the screen size in world units, and the progress that the task saves in its
    /// result (the result* fields).
    /// </summary>
    public class MCtrl : MonoBehaviour
    {
        /// <summary>A checkpoint: the player comes back to the last angel reached.</summary>
        public struct Angel
        {
            public string name;
            public Vector3 pos;
            public bool isReach;
        }

        public static bool isDeveloperMode;
        public static bool useMainMenu;
        public static GameObject miniGameObj;      //мини-игровая комната, в ней уровень
        public static string miniGameName;

        // Progress kept in the task result: names are separated by ';'.
        public static string resultFriendsStr = string.Empty;    //освобождённые друзья и использованные ключи
        public static string resultPlayerKeyStr = string.Empty;  //ключ в инвентаре
        public static string resultAngelStr = string.Empty;      //достигнутые ангелы
        public static string resultMusicStr = string.Empty;      //персонаж, чья музыка играет
        public static int resultHealthPoints = HealthHandler.maxPoints;
        public static int resultScores;
        public static float resultPlayerXpos;
        public static float resultPlayerYpos;

        public static MainController mainController;
        public static FollowCamera followCamera;
        public static Camera f_camera;
        public static MainMenu mainMenu;
        public static GameAudio audCrl;
        public static BubbleText bubbleText;
        public static MobileJoystick mobileJoystick;
        public static CharacterSettings playerChSet;
        public static Vector3 playerStartPos;
        public static Transform inventoryTrf;
        public static Transform FriendsTrf;
        public static Angel[] Angels = new Angel[0];

        // Sizes in world units, set from the camera on each layout.
        public static float ScreenWidth;
        public static float ScreenHeight;
        public static float ScreenHeightUnSafe;
        public static float padding;
        public static float skyStarLocPosXdef;
        /// <summary>World units per tile-map unit: the level's tile sizes are given in world units.</summary>
        public static float unitsPerTarget = 1f;

        /// <summary>Clears the saved progress: a new game starts with full health.</summary>
        public static void ResetMiniGameRes()
        {
            resultFriendsStr = string.Empty;
            resultPlayerKeyStr = string.Empty;
            resultAngelStr = string.Empty;
            resultMusicStr = string.Empty;
            resultHealthPoints = HealthHandler.maxPoints;
            resultScores = 0;
            resultPlayerXpos = 0;
            resultPlayerYpos = 0;
        }

        /// <summary>Tweens the sprite's alpha to alpha (0 or 1) in duration seconds.</summary>
        public static void DoFade(tk2dSprite sprite, float alpha, float duration, Action onComplete)
        {
            Color endColor = sprite.color;
            endColor.a = alpha;
            DOTween.To(() => sprite.color, (c) => sprite.color = c, endColor, duration).OnComplete(() =>
            {
                onComplete?.Invoke();
            });
        }
    }
}
