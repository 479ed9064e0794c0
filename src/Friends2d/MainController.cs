using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Friends2d
{
    /// <summary>
    /// The mini-game's host and game loop: loads the level into the mini-game room, moves the
    /// player (the wizard), meets friends and angels, and reports progress and the end of the game
    /// to whoever subscribed (the task).
    /// </summary>
    public class MainController : MCtrl
    {
        /// <summary>The game was won, now or in an earlier run of the task.</summary>
        public static bool isGameFinished;

        private static Action<bool, int> onExit;
        private static Action onSaveNewResult;

        public bool isBgr;                                   //показывать отладочный фон уровня
        public bool DisableAudioListener { get; private set; }  //слушает камера приложения
        public float accelWizard = 6f;                       //ускорение волхва
        public float accelWizardExt = 10f;                   //ускорение со звездой

        private const float maxSpeed = 4f;
        private const float jumpSpeed = 9f;
        private const float gravity = 20f;
        private const float touchDistance = 1f;   //на таком расстоянии игрок встречает персонажа
        private const float respawnTime = 2f;     //столько длится перенос игрока к ангелу

        private int levelOfDifficulty;
        private bool isRunning;
        private float speedX;
        private float speedY;
        private float controlPauseTime;
        private float fallLimitY;
        private Collider2D[] grounds = new Collider2D[0];

        public static void LoadMiniGame(bool disableAudioListener, bool useMainMenu, string gameName, string assetBundleUrl, bool isBgr, int levelOfDifficulty, Action<bool> onLoaded)
        {
            if (miniGameObj != null)
            {
                Destroy(miniGameObj);
            }
            miniGameName = gameName;
            MCtrl.useMainMenu = useMainMenu;
            miniGameObj = new GameObject("MiniGameRoom");
            mainController = miniGameObj.AddComponent<MainController>();
            mainController.DisableAudioListener = disableAudioListener;
            mainController.isBgr = isBgr;
            mainController.levelOfDifficulty = levelOfDifficulty;
            var loader = miniGameObj.AddComponent<LoadGameController>();

            if (!string.IsNullOrEmpty(assetBundleUrl))
            {
                // A bundle downloaded before is loaded from the device; the task deletes it when a
                // newer version is published.
                var localPath = LoadGameController.assetBundleLocalPath;
                if (File.Exists(localPath))
                {
                    loader.LoadFromAssetBundleLocaly(localPath, true, 1, onLoaded);
                }
                else
                {
                    loader.LoadFromUrl(assetBundleUrl, onLoaded);
                }
                return;
            }

            // Without a bundle the level is a prefab of the app or, in the editor, already in the scene.
            if (Resources.Load<GameObject>(gameName) != null)
            {
                loader.LoadGameFromPrefab(gameName, useMainMenu);
            }
            else
            {
                loader.LoadGameFromHierarchy(gameName, useMainMenu);
            }
            onLoaded?.Invoke(loader.gameLevelObj != null);
        }

        /// <summary>callback(isGameFinished, score) runs when the player leaves the game.</summary>
        public static void SubscribeOnExit(Action<bool, int> callback)
        {
            onExit = callback;
        }

        /// <summary>callback runs each time the progress in the result* fields is to be saved.</summary>
        public static void SubscribeOnSaveNewResult(Action callback)
        {
            onSaveNewResult = callback;
        }

        /// <summary>
        /// Camera size for the screen: landscape shows 10 units of height, portrait 9 units of
        /// width. Also the player's place on screen and the width in which the camera stays still.
        /// </summary>
        public static void GetOrfoSize(float aspect, bool isPortrait, out float orfSize, out float cameraShiftYcoef, out float noFollowCoef)
        {
            if (isPortrait)
            {
                orfSize = 4.5f / aspect;
                cameraShiftYcoef = 0.2f;
                noFollowCoef = 0.1f;
            }
            else
            {
                orfSize = 5f;
                cameraShiftYcoef = 0.12f;
                noFollowCoef = 0.3f;
            }
        }

        /// <summary>Starts the game on the level that LoadGameController has just put in place.</summary>
        public void InitControl()
        {
            var level = GetComponent<LoadGameController>().gameLevelObj.transform;
            FriendsTrf = level.Find("Friends");
            int angelsCount = 0;
            while (FriendsTrf.Find("Animated_Angel" + angelsCount) != null)
            {
                angelsCount++;
            }
            Angels = new Angel[angelsCount];
            mainMenu = level.GetComponentInChildren<MainMenu>();
            audCrl = level.GetComponentInChildren<GameAudio>();
            bubbleText = new GameObject("BubbleText").AddComponent<BubbleText>();
            bubbleText.transform.SetParent(followCamera.transform, false);

            var tileMap = level.GetComponentInChildren<tk2dTileMap>();
            if (tileMap != null)
            {
                followCamera.SetTileMapRect(tileMap);
            }
            followCamera.InitObjectAfterSetAssetBundle();

            // The ground is every solid 2D collider of the level except the characters'.
            var solid = new List<Collider2D>(level.GetComponentsInChildren<Collider2D>());
            solid.RemoveAll((col) => col.isTrigger);
            foreach (var col in FriendsTrf.GetComponentsInChildren<Collider2D>())
            {
                solid.Remove(col);
            }
            foreach (var col in playerChSet.GetComponentsInChildren<Collider2D>())
            {
                solid.Remove(col);
            }
            grounds = solid.ToArray();
            fallLimitY = playerStartPos.y;
            foreach (var col in grounds)
            {
                fallLimitY = Mathf.Min(fallLimitY, col.bounds.min.y);
            }
            fallLimitY -= ScreenHeight;

            // The player is placed at its start in 0.1 s (FollowCamera.SetPlayerPos); it waits for that.
            controlPauseTime = Time.time + 0.1f;
            isRunning = true;
        }

        /// <summary>The player leaves: progress is saved and the subscriber learns the outcome.</summary>
        public void ExitFromGame()
        {
            SaveNewResult();
            Exit();
        }

        private void Exit()
        {
            isRunning = false;
            onExit?.Invoke(isGameFinished, ScoreHandler.points);
        }

        private void SaveNewResult()
        {
            resultScores = ScoreHandler.points;
            resultHealthPoints = HealthHandler.points;
            var playerPos = playerChSet.transform.localPosition;
            resultPlayerXpos = playerPos.x;
            resultPlayerYpos = playerPos.y;
            onSaveNewResult?.Invoke();
        }

        private void Update()
        {
            if (!isRunning || (mainMenu != null && mainMenu.IsShown) || Time.time < controlPauseTime)
            {
                return;
            }
            followCamera.ShowInventory(playerChSet.key != null);
            MovePlayer();
            if (!isRunning || Time.time < controlPauseTime)
            {
                return;
            }
            MeetCharacters();
        }

        private void MovePlayer()
        {
            var player = playerChSet.transform;
            float dir = mobileJoystick.Horizontal;
            if (Input.GetKey(KeyCode.RightArrow))
            {
                dir = 1;
            }
            else if (Input.GetKey(KeyCode.LeftArrow))
            {
                dir = -1;
            }
            // The speed goes towards the stick's speed by accelWizard units per second each second.
            float speedStep = accelWizard * Time.deltaTime;
            speedX = Mathf.Clamp(dir * maxSpeed, speedX - speedStep, speedX + speedStep);

            // The player's pivot is at its feet.
            var pos = player.position;
            float groundY;
            bool onGround = FindGround(pos.x, pos.y, out groundY) && pos.y - groundY < 0.01f;
            if (onGround)
            {
                speedY = JumpButton.isJump ? jumpSpeed : 0;
            }
            else
            {
                speedY -= gravity * Time.deltaTime;
            }

            var newPos = pos + new Vector3(speedX, speedY, 0) * Time.deltaTime;
            // Falling through the top of a ground stops on it.
            if (speedY <= 0 && FindGround(newPos.x, pos.y, out groundY) && newPos.y < groundY)
            {
                newPos.y = groundY;
                speedY = 0;
            }
            player.position = newPos;

            if (newPos.y < fallLimitY)
            {
                Fall();
            }
        }

        /// <summary>The top of the highest ground under x that is not above fromY.</summary>
        private bool FindGround(float x, float fromY, out float groundY)
        {
            groundY = float.MinValue;
            foreach (var col in grounds)
            {
                var b = col.bounds;
                if (col.enabled && col.gameObject.activeInHierarchy && x >= b.min.x && x <= b.max.x && b.max.y <= fromY + 0.01f && b.max.y > groundY)
                {
                    groundY = b.max.y;
                }
            }
            return groundY > float.MinValue;
        }

        /// <summary>A fall costs health (more on harder levels) and brings the player back to the last angel.</summary>
        private void Fall()
        {
            speedX = speedY = 0;
            int health = Mathf.Max(0, HealthHandler.points - (20 + 10 * levelOfDifficulty));
            HealthHandler.Init(health);
            if (health == 0)
            {
                Exit();
                return;
            }
            controlPauseTime = Time.time + respawnTime;
            followCamera.SetPlayerPos(health, ScoreHandler.points);
        }

        private void MeetCharacters()
        {
            Vector2 playerPos = playerChSet.transform.position;
            for (int i = 0; i < FriendsTrf.childCount && isRunning; i++)
            {
                var fr_Trf = FriendsTrf.GetChild(i);
                if (!fr_Trf.gameObject.activeInHierarchy || Vector2.Distance(playerPos, fr_Trf.position) > touchDistance)
                {
                    continue;
                }
                if (fr_Trf.name.StartsWith("Animated_Angel", StringComparison.Ordinal))
                {
                    ReachAngel(fr_Trf);
                }
                else
                {
                    var fr_ctrl = fr_Trf.GetComponent<FriendsCharacterController>();
                    fr_ctrl.MeetPlayer();
                    if (fr_Trf.name == "vifliem_star" && playerChSet.key == fr_Trf)
                    {
                        accelWizard = accelWizardExt;
                    }
                }
            }
        }

        /// <summary>A new angel is a checkpoint: its music plays, progress is saved, and the last one wins the game.</summary>
        private void ReachAngel(Transform angelTrf)
        {
            int reached = 0;
            bool isNew = false;
            for (int i = 0; i < Angels.Length; i++)
            {
                if (Angels[i].name == angelTrf.name && !Angels[i].isReach)
                {
                    Angels[i].isReach = true;
                    Angels[i].pos = angelTrf.localPosition;
                    isNew = true;
                }
                if (Angels[i].isReach)
                {
                    reached++;
                }
            }
            if (!isNew)
            {
                return;
            }

            resultAngelStr += angelTrf.name + ";";
            var angelClip = angelTrf.GetComponent<CharacterSettings>().newMusicClip;
            if (angelClip != null)
            {
                resultMusicStr = angelTrf.name;
                audCrl.PlayGameMusic(angelClip, true);
            }

            if (reached == Angels.Length)
            {
                isGameFinished = true;
                ExitFromGame();
            }
            else
            {
                SaveNewResult();
            }
        }
    }
}
