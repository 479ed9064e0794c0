/*
 * Drives the game camera: each FixedUpdate it re-checks device orientation, re-lays out the HUD
 * when the orientation changes, moves the camera after the player within a horizontal dead zone
 * limited by the tile map rectangle, and scrolls the background in proportion. Awake caches the
 * HUD transforms and wires their click handlers. InitObjectAfterSetAssetBundle must run once the
 * level exists: it finds the player, restores saved friends, keys, angels and points from the
 * result strings, and places the player with a fade tween. Camera following starts only after
 * SetTileMapRect gives the map a non-zero width. The sky star HUD element slides over to the
 * spr_svet_cheta object while that object is in view, and slides back to its corner slot
 * otherwise.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

namespace Friends2d
{
    //камера должна следовать за главным персонажем
    public class FollowCamera : MCtrl  //производятся анимации, следование за игроком и тд
    {
        /// <summary>
        /// Fraction of the screen height added above the player's Y; InitScr overwrites it through
        /// the out parameter of MainController.GetOrfoSize, so 0.12 holds only until the first
        /// layout.
        /// </summary>
        private float cameraShiftYcoef = 0.12f;  //camera shift in Y coordinate
        /// <summary>
        /// Stays zero-sized until SetTileMapRect runs; UpdateCamPos treats width &gt; 0 as the sign
        /// that the map bounds are known.
        /// </summary>
        private Rect rectTileMap = new Rect(0, 0, 0, 0);
        /// <summary>
        /// Player transform, found by name in InitObjectAfterSetAssetBundle; while it is null,
        /// UpdateCamPos leaves the camera where it is.
        /// </summary>
        private Transform target;
        /// <summary>
        /// Optional; when the object is absent, FixedUpdate keeps the sky star at its default slot.
        /// </summary>
        private Transform svetaChetaTrf;

        /// <summary>
        /// Camera target coordinates kept between steps, so the camera holds still while the player
        /// stays inside the dead zone or near a map edge.
        /// </summary>
        private float camPosX;
        private float camPosY;
        /// <summary>
        /// Dead-zone width, ScreenWidth times the coefficient returned by GetOrfoSize.
        /// </summary>
        private float noFollowWidth;
        private float bgdWidth;
        /// <summary>
        /// Background width divided by map width, so moving the camera across the whole map shifts
        /// the background by its full width.
        /// </summary>
        private float bgdCoeff;

        private Transform bgdTrf;
        private Transform heartPanelTrf;
        private Transform scorePanelTrf;
        private Transform heartTextTrf;
        private Transform scoreTextTrf;
        private Transform menuPanelTrf;
        private Transform skyStarTrf;

        private ISunText heartText;
        private ISunText scoreText;
        private ISunText debugText;

        private tk2dSlicedSprite inventorySpr;

        /// <summary>
        /// Orientation the last layout was started for; it starts at the enum default (Unknown),
        /// which ResizeOnOrient never passes on, so the first check always counts as a change.
        /// </summary>
        private DeviceOrientation orientationLast;
        /// <summary>
        /// Pending layout coroutine, kept so that a newer orientation change can stop it.
        /// </summary>
        private Coroutine InitCo;

        /// <summary>
        /// isInSvSheta marks that the slide toward spr_svet_cheta has started;
        /// isCompleteSkyStarMove marks that it has finished, after which the star is pinned to the
        /// object's X on every step.
        /// </summary>
        private bool isInSvSheta;
        private bool isCompleteSkyStarMove;

        /// <summary>
        /// Registers this instance as followCamera and caches the HUD transforms before Start,
        /// which relies on skyStarTrf and inventorySpr.
        /// </summary>
        private void Awake()
        {
            f_camera = gameObject.GetComponent<Camera>();
            followCamera = this;

            // This camera's listener is turned off only when the main camera already has an
            // enabled listener and DisableAudioListener is set, so two listeners are not active
            // together.
            if (Camera.main != null &&
                Camera.main.GetComponent<AudioListener>() != null &&
                Camera.main.GetComponent<AudioListener>().enabled &&
                mainController.DisableAudioListener)
            {
                f_camera.GetComponent<AudioListener>().enabled = false;
            }
            var debugBackGrd = GameObject.Find("DebugBackGrd");

            // The debug background is destroyed unless isBgr is set.
            if (!mainController.isBgr && debugBackGrd != null)
            {
                Destroy(debugBackGrd);
            }

            var gameMenu = transform.Find("GameMenu");
            bgdTrf = transform.Find("GameMenu/BackGrd");
            skyStarTrf = transform.Find("GameMenu/SkyStar");

            // Debug text is created hidden under GameMenu at local z -1.
            debugText = UTextCreate.CreateUiTextGO(gameMenu.gameObject, "DebugText");
            debugText.Visible = false;
            debugText.transf.localPosition = new Vector3(0, 0, -1);
            debugText.text = "";

            inventoryTrf = transform.Find("GameMenu/Inventory");
            inventorySpr = inventoryTrf.GetComponent<tk2dSlicedSprite>();


            scorePanelTrf = transform.Find("GameMenu/ScorePanel");
            scorePanelTrf.GetComponentInChildren<ScoreHandler>();
            ScoreHandler.Init();



            // A click on the score, heart or menu panel opens the main menu when one exists and
            // useMainMenu is set; otherwise it shows the exit confirmation.
            scorePanelTrf.gameObject.AddComponent<ClickHelper>().SubscribeOnClick(() =>
            {
                if (mainMenu != null && useMainMenu)
                {
                    mainMenu.Show();
                }
                else
                {
                    ShowExitMenu();
                }
            });


            heartPanelTrf = transform.Find("GameMenu/HeartPanel");
            HealthHandler.Init();

            heartPanelTrf.gameObject.AddComponent<ClickHelper>().SubscribeOnClick(() =>
            {
                if (mainMenu != null && useMainMenu)
                {
                    mainMenu.Show();
                }
                else
                {
                    ShowExitMenu();
                }
            });


            // The menu panel is looked up with a null check, and its click handler is attached
            // only when the panel exists.
            menuPanelTrf = transform.Find("GameMenu/MenuPanel");
            if (menuPanelTrf != null)
            {
                menuPanelTrf.gameObject.AddComponent<ClickHelper>().SubscribeOnClick(() =>
                {
                    if (mainMenu != null && useMainMenu)
                    {
                        mainMenu.Show();
                    }
                    else
                    {
                        ShowExitMenu();
                    }
                });
            }
            mobileJoystick = gameObject.GetComponentInChildren<MobileJoystick>();
           
        }

        /// <summary>
        /// Shows a question bubble: button index 0 exits the game through MainController, and any
        /// button closes the bubble.
        /// </summary>
        public void ShowExitMenu()
        {
            bubbleText.ShowBubble(null, true, "Выйти из игры?", (btnNum) =>
            {
                if (btnNum == 0)
                {
                    mainController.ExitFromGame();
                }

                bubbleText.HideBubble();
            }, 7);
        }

        /// <summary>
        /// Hides the inventory frame and records the star's current X as its return slot; each
        /// later InitScr run overwrites that slot.
        /// </summary>
        private void Start()
        {
            ShowInventory(false);
            skyStarLocPosXdef = skyStarTrf.localPosition.x;
        }

        /// <summary>
        /// Finds objects by name, so it must run after the level is in the scene; if AnimatedPlayer
        /// is missing, reading .transform from the null result throws.
        /// </summary>
        public void InitObjectAfterSetAssetBundle()
        {
            target = GameObject.Find("AnimatedPlayer").transform;
            var svetaChetaGO = GameObject.Find("spr_svet_cheta");
            if (svetaChetaGO)
            {
                svetaChetaTrf = svetaChetaGO.transform;
            }

            playerChSet = target.GetComponent<CharacterSettings>();
            playerStartPos = playerChSet.transform.localPosition;
         
            // Centres the camera on the player plus the vertical shift, then forces an immediate
            // layout and camera update without waiting for the orientation to settle.
            var targetPos = target.position;
            camPosX = targetPos.x;
            camPosY = targetPos.y + ScreenHeight * cameraShiftYcoef;
            UpdateCamPos(true);
            playerStartPos = playerChSet.transform.localPosition;

            // When a PosForStart marker exists, the player moves to the marker's X and Y and keeps
            // its own Z, and playerStartPos is read again so that later respawns use the marker.
            var PosForStart = GameObject.Find("PosForStart");

            if(PosForStart!=null)
            {
                var pos = PosForStart.transform.localPosition;
                pos.z = playerStartPos.z;
                playerChSet.transform.localPosition = pos;
            }

            playerStartPos = playerChSet.transform.localPosition;
            // Records each Animated_Angel{i} child's name and position as an unreached checkpoint;
            // an index with no such child keeps whatever its Angels entry already holds.
            for (int i = 0; i < Angels.Length; i++)
            {
                var fr_Trf = FriendsTrf.Find("Animated_Angel" + i);
                if (fr_Trf != null)
                {
                    Angels[i].pos = fr_Trf.localPosition;
                    Angels[i].name = fr_Trf.name;
                    Angels[i].isReach = false;
                }
            }

            // Runs after the angel table is filled, because it marks saved angels as reached.
            LoadSavedState();

            // Music starts only when no main menu is showing; if the friend named by
            // resultMusicStr has its own clip, that clip replaces the default.
            if (mainMenu == null || !mainMenu.IsShown)
            {
                var gameMusicClip = audCrl.defaultMusicClip;
                if (!string.IsNullOrEmpty(resultMusicStr))
                {
                    var angelClip = FriendsTrf.Find(resultMusicStr).GetComponent<CharacterSettings>().newMusicClip;
                    if (angelClip != null)
                    {
                        gameMusicClip = angelClip;
                    }
                }

                audCrl.PlayGameMusic(gameMusicClip, true);
            }
        }

        /// <summary>
        /// Entries are separated by semicolons; collected non-key friends are sent to the trash,
        /// key friends stay, the player's key is restored, and then the points are restored and the
        /// player is placed.
        /// </summary>
        private void LoadSavedState()  //чтобы вернуть неигровых персонажей в начале игры и ангелов
        {
            List<string> friendsWithKey = new List<string>();

            if (!string.IsNullOrEmpty(resultFriendsStr))
            {
                // RemoveEmptyEntries drops blanks, so "a;;b;" yields two names.
                var friends = resultFriendsStr.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < friends.Length; i++)
                {
                    var fr_Trf = FriendsTrf.Find(friends[i]);
                    if (fr_Trf != null)
                    {
                        var fr_ctrl = fr_Trf.GetComponent<FriendsCharacterController>();
                        // Key friends stay in the scene; their names are collected so that the
                        // locks they open can be released below.
                        if (fr_Trf.GetComponent<CharacterSettings>().isKey)
                        {
                            friendsWithKey.Add(fr_Trf.name);
                        }
                        else
                        {
                            fr_ctrl.DisableFriendToTrash(fr_Trf, fr_ctrl);
                        }
                    }

                    // A vifliem_star entry switches the wizard acceleration to its extended value,
                    // even when no friend by that name is found.
                    if (friends[i] == "vifliem_star")
                    {
                        mainController.accelWizard = mainController.accelWizardExt;
                    }
                }
            }

            if (!string.IsNullOrEmpty(resultPlayerKeyStr))
            {
                var key = FriendsTrf.Find(resultPlayerKeyStr);
                // Transform.Find returns null for an unknown name, which leaves the player without
                // a key.
                playerChSet.key = key;

                if (resultPlayerKeyStr == "vifliem_star")
                {
                    mainController.accelWizard = mainController.accelWizardExt;
                }
            }

            // Scans every child of FriendsTrf: a friend whose CharacterSettings.key names a
            // collected key friend is unlocked, and the friend that matches the player's key goes
            // back into the inventory.
            if (playerChSet.key != null || friendsWithKey.Count > 0)
            {
                for (int i = 0; i < FriendsTrf.childCount; i++)
                {
                    var fr_Trf = FriendsTrf.GetChild(i);

                    if (friendsWithKey.Count > 0)
                    {
                        var cTrs = fr_Trf.GetComponent<CharacterSettings>();
                        if (cTrs.key!=null && friendsWithKey.Contains(cTrs.key.name))
                        {
                            fr_Trf.GetComponent<FriendsCharacterController>().UnLockKey(true);
                        }
                    }

                    if (playerChSet.key != null && playerChSet.key.name == fr_Trf.name)
                    {
                        fr_Trf.GetComponent<FriendsCharacterController>().PickUpToInventory(true);
                    }
                }
            }

            // Each saved angel name marks the matching Angels entry as reached and refreshes its
            // position from the scene; names that match no entry are ignored.
            if (!string.IsNullOrEmpty(resultAngelStr))
            {
                var angels = resultAngelStr.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (angels.Length > 0)
                {
                    for (int i = 0; i < angels.Length; i++)
                    {
                        var name = angels[i];
                        var angelTrf = FriendsTrf.Find(name);

                        if (angelTrf != null)
                        {
                            for (int j = 0; j < Angels.Length; j++)
                            {
                                if (Angels[j].name == angelTrf.name)
                                {
                                    Angels[j].pos = angelTrf.localPosition;
                                    Angels[j].isReach = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            HealthHandler.points = resultHealthPoints;

            // Health is always restored, but a saved score of zero or less leaves ScoreHandler's
            // current points unchanged.
            if(resultScores>0)
            {
                ScoreHandler.points = resultScores;
            }

            SetPlayerPos(HealthHandler.points, ScoreHandler.points, true);
        }

        /// <summary>
        /// Respawns the player at playerStartPos, or at the angel named last in resultAngelStr. The
        /// sprite fades out over 0.2 s while it moves there (0.1 s if showImmediately, else 2 s);
        /// then the points are applied, Z is restored and the sprite fades in over 0.5 s.
        /// </summary>
        public void SetPlayerPos(int healthPoints, int scorePoints, bool showImmediately = false)  //проставление игрока
        {
            var startPos = playerStartPos;
            var playerPos = playerChSet.transform.localPosition;
         
            if (!string.IsNullOrEmpty(resultAngelStr))
            {
                var allAngels = resultAngelStr.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                // Only the last saved angel counts: "Animated_Angel0;Animated_Angel2" respawns at
                // the entry named Animated_Angel2.
                for (int i = 0; allAngels.Length > 0 && i < Angels.Length; i++)
                {
                    if (allAngels[allAngels.Length - 1] == Angels[i].name)
                    {
                        startPos = Angels[i].pos;
                        break;
                    }
                }
            }

            // During the move both positions sit at z -4, and the target is raised by 1.26 units;
            // the completion callback restores the start Z, so the player ends 1.26 units above
            // the checkpoint.
            startPos.z = playerPos.z = -4;
            startPos.y += 1.26f;
            playerChSet.transform.localPosition = playerPos;

            DoFade(playerChSet.GetComponent<tk2dSprite>(), 0, 0.2f, null);
            playerChSet.transform.DOLocalMove(startPos, showImmediately ? 0.1f : 2)
                .OnComplete(() =>
                {
                    // Health and score are applied only after the move completes.
                    HealthHandler.Init(healthPoints);
                    ScoreHandler.Init(scorePoints);

                    startPos.z = playerStartPos.z;
                    playerChSet.transform.localPosition = startPos;
                    DoFade(playerChSet.GetComponent<tk2dSprite>(), 1, 0.5f, null);
                });
        }



        /// <summary>
        /// Toggles only the inventory frame's renderer; its GameObject stays active.
        /// </summary>
        public void ShowInventory(bool value)
        {
            inventorySpr.GetComponent<Renderer>().enabled = value;
        }

        //инит игрового экрана на портретный и альбомный режимы
        private void ResizeOnOrient(bool isForce = false)
        {
            // A device that reports Unknown gets an orientation from the camera aspect: below 1
            // means Portrait, otherwise LandscapeLeft.
            var orient = Input.deviceOrientation;
            if (orient == DeviceOrientation.Unknown)
            {
                if (f_camera.aspect < 1)
                {
                    orient = DeviceOrientation.Portrait;
                }
                else
                {
                    orient = DeviceOrientation.LandscapeLeft;
                }
            }

            // A new layout starts only on a change to Portrait or LandscapeLeft, or when forced;
            // other orientations keep the current layout. Any pending layout coroutine is stopped
            // so that only the latest one runs.
            if ((orientationLast != orient &&
                (orient == DeviceOrientation.Portrait ||
                orient == DeviceOrientation.LandscapeLeft)) || isForce)
            {
                orientationLast = orient;

                if (InitCo != null)
                {
                    StopCoroutine(InitCo);
                }

                InitCo = StartCoroutine(InitIE(orient == DeviceOrientation.Portrait, isForce));
            }
        }

        /// <summary>
        /// Unless forced, waits up to 500 frames for the camera aspect to match the new
        /// orientation, plus one more frame, then lays out anyway. With isForce there is no yield,
        /// so InitScr runs inside StartCoroutine itself.
        /// </summary>
        private IEnumerator InitIE(bool isPortrait, bool isForce)
        {
            if (!isForce)
            {
                for (int i = 0; i < 500; i++)
                {
                    yield return null;

                    if ((isPortrait && f_camera.aspect < 1) || (!isPortrait && f_camera.aspect > 1))
                    {
                        yield return null;
                        break;
                    }
                }
            }

            InitScr(isPortrait);
            InitCo = null;
        }


        /// <summary>
        /// Converts the map size from partitions to world units through unitsPerTarget; the bounds
        /// are lowered and trimmed by half a tile width. Example: width 10 with tile width 2 gives
        /// x at the map origin, y 1 unit lower and width 19. Also derives bgdCoeff, so Awake must
        /// have found bgdTrf first.
        /// </summary>
        public void SetTileMapRect(tk2dTileMap tileMapScript)
        {
            var tileWidth = tileMapScript.partitionSizeX * unitsPerTarget;    //ширина тайла 
            var tileHeight = tileMapScript.partitionSizeY * unitsPerTarget;   //высота тайла
            var mapWidth = tileMapScript.width * tileWidth;
            var mapHeight = tileMapScript.height * tileHeight;

            rectTileMap = new Rect(tileMapScript.transform.position.x,
                                   tileMapScript.transform.position.y -(tileWidth / 2),   //плитки смещаются вниз на половину тайла
                                   mapWidth - (tileWidth / 2),
                                   mapHeight - (tileWidth / 2));

            bgdWidth = bgdTrf.GetComponent<BoxCollider>().size.x;
            bgdCoeff = bgdWidth / rectTileMap.width;
        }

        private void InitScr(bool isPortrait)  //метод инициализирует размер камеры и позицию игровых элементов
        {
            float orfSize;
            float noFollowCoef = 1f;

            // GetOrfoSize supplies the orthographic size, vertical shift and dead-zone coefficient
            // for this aspect; for example, size 5 at aspect 1.6 gives height 10, width 16 and
            // padding 0.1.
            MainController.GetOrfoSize(f_camera.aspect, isPortrait, out orfSize, out cameraShiftYcoef, out noFollowCoef);

            f_camera.orthographicSize = orfSize;

            mobileJoystick.InitOnOrient(isPortrait);

            ScreenHeight =  ScreenHeightUnSafe = f_camera.orthographicSize * 2f;
            ScreenWidth = ScreenHeight * f_camera.aspect;
            padding = ScreenHeight * 0.01f;
            noFollowWidth = ScreenWidth * noFollowCoef;


            // Panels are pinned to the top edge and offset from the right edge by amounts that
            // differ between landscape (aspect > 1) and portrait: heart by W/6 or half padding,
            // score by W/3 or W/4, menu by W/1.5 or W/2.
            float smplShift = f_camera.aspect > 1 ? ScreenWidth / 6 : padding * 0.5f;
            heartPanelTrf.localPosition = new Vector3(ScreenWidth / 2 - smplShift, ScreenHeight / 2 - padding * 0.5f, heartPanelTrf.localPosition.z);

            float scoreShift = f_camera.aspect > 1 ? ScreenWidth / 3 : ScreenWidth / 4;
            scorePanelTrf.localPosition = new Vector3(ScreenWidth / 2 - scoreShift, ScreenHeight / 2 - padding * 0.5f, scorePanelTrf.localPosition.z);

            float menuShift = f_camera.aspect > 1 ? ScreenWidth / 1.5f : ScreenWidth / 2;
            if (menuPanelTrf != null)
            {
                menuPanelTrf.localPosition = new Vector3(ScreenWidth / 2 - menuShift, ScreenHeight / 2 - padding * 0.5f, scorePanelTrf.localPosition.z);
            }

            // The inventory frame hugs the top-left corner using its collider size, inset by the
            // heart panel's horizontal shift.
            Vector2 invSize = inventorySpr.GetComponent<BoxCollider>().size;
            inventoryTrf.localPosition = new Vector3(-ScreenWidth / 2 + invSize.x / 2 + smplShift,
                                                     ScreenHeight / 2 - invSize.y / 2 - padding * 0.5f,
                                                     inventoryTrf.localPosition.z);

            // The star sits in the top-right corner, inset by W/20 in landscape or by padding and
            // 1.25 padding in portrait; its new X becomes the slot that FixedUpdate returns it to.
            var starStopcoordX = f_camera.aspect > 1 ? ScreenWidth / 20 : padding;
            var starStopcoordY = f_camera.aspect > 1 ? 0 : padding * 1.25f;

            skyStarTrf.localPosition = new Vector3(ScreenWidth / 2 - skyStarTrf.GetComponent<SpriteRenderer>().size.x / 2 - starStopcoordX,
                                                   ScreenHeight / 2 - skyStarTrf.GetComponent<SpriteRenderer>().size.y / 2 - starStopcoordY,
                                                   skyStarTrf.localPosition.z);

            skyStarLocPosXdef = skyStarTrf.localPosition.x;

            if (mainMenu != null)
            {
                mainMenu.ResizeScene(isPortrait);
            }
        }
        


        /// <summary>
        /// Moves the camera first, then places the sky star relative to the camera's fresh
        /// position.
        /// </summary>
        private void FixedUpdate()
        {
            UpdateCamPos();


            var camPos = followCamera.transform.position;


            var SvetaChetaPos = followCamera.svetaChetaTrf != null ? followCamera.svetaChetaTrf.position : Vector3.zero;

            if (followCamera.svetaChetaTrf != null && camPos.x + ScreenWidth * 0.5f > SvetaChetaPos.x && camPos.y + ScreenHeight * 0.5f > SvetaChetaPos.y)
            {
                // When spr_svet_cheta is left of the camera's right edge and below its top edge, a
                // 3 s slide to its X starts once if the star is more than 5 padding away. After
                // that slide completes, the star is pinned to the object's X; if the star starts
                // within 5 padding, neither happens.
                if (Mathf.Abs(followCamera.skyStarTrf.position.x - SvetaChetaPos.x) > padding * 5 && !isInSvSheta)
                {
                    followCamera.skyStarTrf.DOMoveX(SvetaChetaPos.x, 3).OnComplete(() => { isCompleteSkyStarMove = true; });
                    isInSvSheta = true;
                }
                else if (isCompleteSkyStarMove)
                {
                    var skyStarPos = followCamera.skyStarTrf.position;
                    skyStarPos.x = SvetaChetaPos.x;
                    followCamera.skyStarTrf.position = skyStarPos;
                }
            }
            else
            {
                // With the object out of view the flags reset, and a 3 s slide back to the default
                // local X starts on each step while the star is more than one padding away.
                isInSvSheta = false;
                isCompleteSkyStarMove = false;
                if (Mathf.Abs(followCamera.skyStarTrf.localPosition.x - skyStarLocPosXdef) > padding)
                {
                    followCamera.skyStarTrf.DOLocalMoveX(skyStarLocPosXdef, 3);
                }
            }
        }

        /// <summary>
        /// Checks orientation first, then follows the player horizontally with a dead zone: the
        /// camera moves only when the player passes noFollowWidth/2 from its centre, and it stops
        /// with the player on the dead-zone edge. Example: camera X 10, dead zone 4, player X 13
        /// gives camPosX 11.
        /// </summary>
        private void UpdateCamPos(bool isForce = false)
        {
            ResizeOnOrient(isForce);

            // Horizontal following is skipped while the screen around the player, widened by the
            // dead zone, would pass a map edge; the camera then keeps its last X.
            if (target != null && rectTileMap.width > 0)
            {
                //границы карты

                if (target.position.x + noFollowWidth / 2.0f - ScreenWidth / 2 >= rectTileMap.x &&
                   target.position.x - noFollowWidth / 2.0f + ScreenWidth / 2 <= rectTileMap.x + rectTileMap.width)
                {
                    if (target.position.x > transform.position.x + noFollowWidth / 2.0f)
                    {
                        camPosX = target.position.x - noFollowWidth / 2.0f;
                    }
                    else if (target.position.x < transform.position.x - noFollowWidth / 2.0f)
                    {
                        camPosX = target.position.x + noFollowWidth / 2.0f;
                    }
                    else
                    {
                        // Inside the dead zone, the camera is pushed right if its left edge falls
                        // below world X 0: camPosX 3 with width 10 gives delta -2 and camPosX 5.
                        var leftXposDelta = camPosX - ScreenWidth / 2.0f;
                        if (leftXposDelta < 0)
                        {
                            camPosX -= leftXposDelta;
                        }
                    }
                }
                // Vertical following has no dead zone: Y tracks the player plus the shift whenever
                // a full screen height around the player fits in the map; otherwise the last Y is
                // kept.
                if (target.position.y - ScreenHeight / 2 >= rectTileMap.y &&
                    target.position.y + ScreenHeight / 2 <= rectTileMap.y + rectTileMap.height)
                {
                    camPosY = target.position.y + ScreenHeight * cameraShiftYcoef;
                }

                transform.position = new Vector3(camPosX, camPosY, -50f);

                BackgrdFollowUpdate();
            }
        }

        /// <summary>
        /// Scrolls the background against the camera, scaled by bgdCoeff: bgdWidth 20, map width
        /// 100 and camera X 50 give 20/2 - 50*0.2 = 0.
        /// </summary>
        private void BackgrdFollowUpdate()
        {
            var bgdPos = bgdTrf.localPosition;
            var camPosX = transform.position.x * bgdCoeff;
            bgdPos.x = bgdWidth / 2 - camPosX;
            bgdTrf.localPosition = bgdPos;
        }
    }
}
