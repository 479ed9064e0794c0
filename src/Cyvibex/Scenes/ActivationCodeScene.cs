/*
 * Runs the activation-code screen as one reusable scene object that moves through up to three
 * screens: an optional install-reward screen (0), a prompt screen (1), and a code-entry screen (2)
 * with a hex keyboard. CreateInstance builds or reuses the singleton, and InitScene picks the
 * starting screen. Symbols typed or auto-entered gather in coderesultStr and are checked on OK.
 * Checks run in order against the master list, prefixes sent to the backend, the UBM list,
 * configured prefixes and then arithmetic rules on the hex value. A match gives diamonds or opens
 * the users scene. Failures count toward a timed lockout, and every exit path ends in
 * ExitFromScene, which logs an event, navigates and destroys the singleton.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Spine.Unity;
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.Net;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using DG.Tweening;
using UnityEngine;

namespace Cyvibex.Scenes
{
    public class ActivationCodeScene : TaskScript
    {
        #region Init+auxiliary

        /// <summary>
        /// Singleton backing field; CreateInstance reuses it and DestroyInstance nulls it, so at
        /// most one scene object exists through these entry points.
        /// </summary>
        private static ActivationCodeScene instance;
        private GameObject bgrSpr;
        private BubbleUI_Script titleBubble;

        private Vector2 titleSize;
        private string titleText = "";

        public float sceneStartTime;

        /// <summary>
        /// Hides any waiting indicator that a pending connectivity probe or backend check left on
        /// screen when the task is torn down.
        /// </summary>
        protected override void OnDestroyTask()
        {
            CyvibexController.HideWaitingIndicator(true);
        }

        private ButtonS_UI getDiamondsButton;
        private ButtonS_UI questionBtn;
        private ButtonS_UI iDoButton;
        private ButtonS_UI skipButton;
        private ButtonS_UI okButton;
        private float buttonsZpos;

        private Vector2 buttonSize;
        private Vector2 codeAreaSize;
        private GameObject codeAreaObj;

        /// <summary>
        /// Uniform scale of the code slots after layout, read from the first slot and used to turn
        /// its sprite dimensions into on-screen size.
        /// </summary>
        private float scaleCodeObjs;

        /// <summary>
        /// Number of symbols entered so far (0 to 5). It stays equal to coloredBtnForCodeObjs.Count
        /// and coderesultStr.Length, and it is also the index of the next free slot.
        /// </summary>
        private int codePosIdx;

        private Vector2 coloredBtnObjSize;
        private Vector2 codeObjSize;


        private ParticleSystem starsParticles;
        private Vector2 lockSize;
        private tk2dSlicedSprite lockSpr;
        /// <summary>
        /// Code built from the entered symbols, in entry order; backspace and ClearCode trim it in
        /// step with codePosIdx.
        /// </summary>
        private string coderesultStr = "";


        private GameObject[] ColoredButtonObjs;
        private GameObject[] codeObjs;
        private List<GameObject> coloredBtnForCodeObjs = new List<GameObject>();

        /// <summary>
        /// Time (realtimeSinceStartup) of the second failed attempt, used for the lockout. -1 means
        /// unset; InitScene turns it into -tryDelay so the lockout counts as already expired.
        /// </summary>
        public static float timeFromLastTry = -1;
        /// <summary>
        /// Lockout length in seconds, measured from the second failure before OnClickDoBtn resets
        /// the try counter.
        /// </summary>
        private float tryDelay = 60;

        private bool isFirstTime;

        private SkeletonAnimation skeletonAnimation;

        /// <summary>
        /// Current screen: -1 before any screen is shown, then 0, 1 or 2 as set by ShowScreen0/1/2.
        /// Update uses 0 to treat any tap as a reward claim.
        /// </summary>
        private int sceneNum = -1;
        /// <summary>
        /// True when the scene was started at screen 0. It hides the lock sprite and the gift hint,
        /// and it makes rewards of 500 or less exit at once with no animation.
        /// </summary>
        private bool skipGiftTexts = true;
        private bool showScreen0;
        private bool alreadyGiveOnInstallReward;

        private float buttonOkPosY;
        private float shiftObjY;

        private CustomKeyboard customKeyboard;
        /// <summary>
        /// Creates the scene object on first use (parented to oObjects at local origin with z -1,
        /// home background unloaded, optional custom background), then always re-runs InitScene so
        /// a reused instance starts again on the requested screen.
        /// </summary>
        public static ActivationCodeScene CreateInstance(bool isFirstTime, int sceneStartNum = 1)
        {
            if (instance == null)
            {
                var obj = new GameObject("ActivationCodeScene");
                instance = obj.AddComponent<ActivationCodeScene>();
                instance.transform.SetParent(CyvibexController.oObjects.transform);
                var pos = instance.transform.localPosition;
                pos.z = -1;
                pos.x = 0;
                pos.y = 0;
                instance.transform.localPosition = pos;
                CyvibexController.UnloadHomeBackground();
                if (AppConfig.isCustomBackGrdForSomeScene)
                {
                    instance.bgrSpr = TaskUtils.CreateSpriteInScreen(instance.gameObject, UnityEngine.Resources.Load<Texture2D>("Textures/someSceneBgd"), TaskUtils.Anchor.MiddleCenter, true);
                }
            }
            instance.InitScene(isFirstTime, sceneStartNum);
            return instance;
        }

        /// <summary>
        /// Resets per-visit state and builds the parts that are made only once: particles, title,
        /// question button and click blocker in the starsParticles block, and the Spine box in the
        /// skeleton block. Both are guarded by null checks so repeat calls don't duplicate them.
        /// Example: sceneStartNum 0 with isFirstTime false gives showScreen0 false and
        /// skipGiftTexts true, then goes to screen 2 if a code is pending, otherwise screen 1.
        /// </summary>
        private void InitScene(bool isFirstTime, int sceneStartNum)
        {
            sceneStartTime = Time.time;
            showScreen0 = sceneStartNum == 0 & isFirstTime;
            skipGiftTexts = sceneStartNum == 0;
            this.isFirstTime = isFirstTime;
            isSkipWasLast = false;
            // Y of the OK button near the screen bottom; with the home border it moves one padding
            // lower, and shiftObjY pushes the title, lock and code area down under the frame.
            buttonOkPosY = -CyvibexController.ScreenHeight / 2 + 5 * CyvibexController.padding;
            if (AppConfig.EnableHomeSceneBorder)
            {
                CyvibexController.SetFlavorFrame(CyvibexController.settingsScenePosZ - CyvibexController.padding * 0.8f);
                buttonOkPosY = -CyvibexController.ScreenHeight / 2 + 4 * CyvibexController.padding;
                shiftObjY = CyvibexController.padding * 1.5f;
            }
            // Buttons go just in front of the border frame when it is enabled, otherwise slightly
            // in front of the scene plane.
            buttonsZpos = AppConfig.EnableHomeSceneBorder ? CyvibexController.borderFramePosZ - 1 : -0.1f;

            if (DiamondScorePanel.IsInstance)
            {
                DiamondScorePanel.Instance.SetVisibilityMode(2);
            }

            if (starsParticles == null)
            {
                var obj = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Prefabs/Particles/Diamonds1"));
                starsParticles = ((GameObject)obj).GetComponent<ParticleSystem>();
                starsParticles.transform.SetParent(this.transform);
                var pr = starsParticles.GetComponent<ParticleSystemRenderer>();
                var tex2D = (Texture2D)UnityEngine.Resources.Load("Textures/diamond_100");
                if (tex2D != null) {
                    pr.material.mainTexture = tex2D;
                }

                titleText = "";
                titleSize = new Vector2(CyvibexController.ScreenWidth * 0.99f, CyvibexController.ScreenHeight * (AppConfig.EnableHomeSceneBorder ? 0.14f : 0.15f));
                titleBubble = BubbleUI_Script.Create(titleText, titleSize, "Title", transform, -1, false, 0, 0, new Vector4(CyvibexController.padding, CyvibexController.padding, CyvibexController.padding,0));

                titleBubble.ForceSetFontSize(52);

                titleBubble.BubbleAllUpdate(titleText, "", titleSize, false);
                titleBubble.transform.localPosition = new Vector3(0, CyvibexController.ScreenHeight / 2 - titleSize.y / 2 - shiftObjY, -300 / 1000.0f);
                // The title gets a collider so that Update's raycast can hit it by name and open
                // the hint dialog.
                titleBubble.gameObject.AddComponent<BoxCollider>().size = titleSize;

                var cmp = gameObject.GetComponent<Canvas>();
                if(cmp == null)
                {
                    cmp = gameObject.AddComponent<Canvas>();
                }
                // overrideSorting gives this scene's Canvas its own sort order rather than the
                // parent's.
                cmp.overrideSorting = true;

                var size = Vector2.one * CyvibexController.padding * 2.5f;
                questionBtn = ButtonS_UI.CreateButtonS(titleBubble.transform, Vector3.zero, CyvibexController.ButtonTypes.Asterisk, size, CyvibexController.ButtonColors.Red);
                questionBtn.SubscribeOnButtonClick(OnClickQuestBtn);
                // Hidden until ShowScreen1 places it after the last character of the title.
                questionBtn.isVisible = false;

                var overlaySize = new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeight);
                // Full-screen click blocker under the scene, created once with the other one-time
                // objects.
                var obj2 = new GameObject("ClickProtection2d");
                obj2.transform.SetParent(this.transform);
                var cp = obj2.AddComponent<ClickProtection2d>();
                cp.SetSize(overlaySize);
            }


            if (skeletonAnimation == null)
            {
                var obj = new GameObject("boxReward");
                obj.transform.SetParent(this.transform);
                obj.transform.localPosition = new Vector3(0, -30, -250);
                SpineLoader.CreateSkeletonObjFromLocal("Prefabs/Spine/boxReward/skeleton", obj, 1, 0);
                obj.transform.localScale = new Vector3(0.35f, 0.35f, 1);
                skeletonAnimation = obj.GetComponentInChildren<SkeletonAnimation>();
                skeletonAnimation.loop = true;
                skeletonAnimation.timeScale = 2;
                // The reward box starts at near-zero scale so it stays invisible until ShowScreen0
                // or DiamondEmmit scales it up.
                skeletonAnimation.transform.localScale = CyvibexController.nearZeroVector;
            }

            // Only the first init in the process rewrites the sentinel; later visits keep the
            // recorded time of the second failure.
            if (timeFromLastTry == -1)
            {
                timeFromLastTry = -tryDelay;
            }

            if (showScreen0)
            {
                ShowScreen0();
            }
            else
            {
                if (sceneStartNum == 2 || !string.IsNullOrEmpty(codeAddedForInput))
                {
                    ShowScreen2(false);
                }
                else
                {
                    ShowScreen1();
                }
            }
            // Marks the task as loaded; Update returns early through InitBaseTaskUpdate until the
            // base task is ready.
            _loaded = true;
        }

        public static ActivationCodeScene Instance => instance;
        /// <summary>
        /// Returns the scene's GameObject or null; callers use it as an existence check rather than
        /// a bool.
        /// </summary>
        public static GameObject IsInstance
        {
            get
            {
                if (instance == null)
                    return null;

                return instance.gameObject;
            }
        }

        /// <summary>
        /// Tears the scene down only if it exists. It marks activation as shown, closes dialogs,
        /// disables and destroys the object, and clears the pending auto-entry code so the next
        /// visit won't auto-enter it.
        /// </summary>
        public static void DestroyInstance()
        {
            if (IsInstance != null)
            {
                Settings.ActivationWasShown = true;
                DialogM.DestroyObj(false);
                instance.enabled = false;
                TaskUtils.DestroyTrf(instance.transform, false);
                instance = null;
                codeAddedForInput = string.Empty;
            }
        }


        /// <summary>
        /// Accepts beachId as a UBM code only after main start has completed. A code already stored
        /// in Settings counts as accepted; otherwise each configured entry is trimmed and
        /// upper-cased in place and compared exactly with beachId, which is not normalized here. A
        /// match is recorded through Settings.GiftCodes. Returns false before main start completes
        /// or when nothing matches.
        /// </summary>
        public static bool AddUBMcode(string beachId)
        {
            var wasInit = false;
            if (CyvibexController.mainScript.didMainStartCompleted)
            {
                if (!Settings.HasGiftCode(beachId))
                {
                    var codesLst = Features.UbmCodesLst;
                    for (int i = 0; i < codesLst.Count; i++)
                    {
                        codesLst[i] = codesLst[i].Trim().ToUpper();
                    }
                    foreach (var code in codesLst)
                    {
                        if (beachId == code)
                        {
                            Settings.GiftCodes = beachId;
                            wasInit = true;
                            break;
                        }
                    }
                }
                else
                {
                    wasInit = true;
                }

            }

            return wasInit;
        }

        /// <summary>
        /// Partner id accepted only if, after upper-casing, it starts with BC, is at most 5
        /// characters long and has no underscore. Example: "bc12" is returned as is, while "BC_1"
        /// and "BC1234" give an empty string.
        /// </summary>
        public static string UbmPartnerId
        {
            get
            {
                var id = Settings.PartnerId;
                return id.ToUpper().StartsWith("BC") && id.Length <= 5 && id.IndexOf('_') == -1 ? id : string.Empty;
            }
        }

        public static bool IsUbmSplashExist()
        {
            var id = UbmPartnerId;
            return !string.IsNullOrEmpty(id) && Storage.FileExists(LoadingProgress.GetUbmSplashPath(id));
        }

        /// <summary>
        /// Accepts a UBM code and, when the partner changed or a splash file already exists for the
        /// current partner, clears the shown flag on a partner change and shows the splash if it
        /// has not been shown. skipDelay picks a delay argument of 0 instead of 2. Returns the
        /// acceptance result; a miss is logged only for codes starting with BC.
        /// </summary>
        public static bool TryAddUBMcode(string beachId, bool skipDelay = true)
        {
            var wasInit = AddUBMcode(beachId);
            if (wasInit)
            {
                if (Settings.PartnerId != beachId || IsUbmSplashExist())
                {
                    if (Settings.PartnerId != beachId) { LoadingProgress.isBeachSplashWasShown = false; }
                    if (!LoadingProgress.isBeachSplashWasShown)
                    {
                        LoadingProgress.Instance.DownloadAndShowUbmSplash(beachId, true, skipDelay ? 0: 2);
                    }
                }
            }
            if (wasInit)
            {
                Dbg.Log("AddUBMcode from TryAddUBMcode");
                return wasInit;
            }
            if (beachId.StartsWith("BC"))
            {
                Dbg.Log("Code " + beachId + " not found in UBM list");
            }
            return wasInit;
        }

        /// <summary>
        /// /меняем текст
        /// </summary>
        private void ShowScreen0()
        {
            // Install-reward screen: the box is shown at full size and the title is built from a
            // localized template with the reward value (default 500) substituted.
            sceneNum = 0;
            skeletonAnimation.transform.localScale = Vector3.one;
            titleText = Localization.Translate("GetRewardOnInstall");
            titleText = titleText.Replace("<rewardValue>", Features.GetInt("rewardOnInstall",500).ToString());
            // Normalizes spaced and differently-cased tag spellings so the next Replace finds one
            // canonical form, then swaps the placeholder tag for a line break plus the renderer's
            // color tags.
            titleText = titleText.Replace("< ", "<").Replace("</ ", "</");
            titleText = titleText.Replace("<ColorYellow>", "<colorYellow>").Replace("</CloseColor>", "</closeColor>");
            titleText = titleText.Replace("<colorYellow>", "\n" + UTextCreate.ColorOpenTag + "#ffd403>").Replace("</closeColor>", UTextCreate.ColorCloseTag);

            titleSize = new Vector2(CyvibexController.ScreenWidth * 0.99f, CyvibexController.ScreenHeight * 0.25f);
            titleBubble.ForceSetFontSize(40);
            titleBubble.BubbleAllUpdate(titleText, "", titleSize, false);
            titleBubble.transform.localPosition = new Vector3(0, CyvibexController.ScreenHeight / 2 - titleSize.y / 2 - shiftObjY, -300 / 1000.0f);

            // The OK button gets no click handler; Update grants the reward on the first tap
            // anywhere while sceneNum is 0.
            getDiamondsButton = ButtonS_UI.CreateButtonS(transform, new Vector3(0, -CyvibexController.ScreenHeight / 4, -0.1f), CyvibexController.ButtonTypes.CheckMark, new Vector2(170, 80), CyvibexController.ButtonColors.Blue, "OK");
        }

        /// <summary>
        /// Creates the lock under the title on first call. Later calls only tween it to the new Y
        /// when the title height changed by more than TOLERANCE, for example when screen 2 shrinks
        /// the title from 25% to 15% of screen height.
        /// </summary>
        private void CreateLockSprite()
        {
            if (lockSpr == null)
            {
                lockSize = Vector2.one * CyvibexController.padding * (AppConfig.EnableHomeSceneBorder ? 7 : 8);
                var obj = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Prefabs/Collections/FrameCollection"));
                lockSpr = ((GameObject)obj).GetComponent<tk2dSlicedSprite>();
                lockSpr.gameObject.AddComponent<BoxCollider>();
                lockSpr.anchor = tk2dBaseSprite.Anchor.MiddleCenter;
                lockSpr.name = "lockObj";
                lockSpr.SetSprite("diamond_br");

                lockSpr.dimensions = lockSize;
                lockSpr.transform.SetParent(this.transform);
                lockSpr.transform.localPosition = new Vector3(0, CyvibexController.ScreenHeight / 2 - titleSize.y - lockSize.y * 0.46f - shiftObjY, -0.1f);
                // The lock is shown only when gift texts are not skipped, that is when the scene
                // did not start at screen 0.
                lockSpr.gameObject.SetActive(!skipGiftTexts);
            }
            else
            {
                var targPosY = CyvibexController.ScreenHeight / 2 - titleSize.y - lockSize.y * 0.46f - shiftObjY;
                if (Math.Abs(lockSpr.transform.localPosition.y - targPosY) > TOLERANCE)
                {
                    lockSpr.transform.DOLocalMoveY(targPosY, 0.5f);
                }
            }
        }

        /// <summary>
        /// Builds the code strip: an area with a collider, filled with slot clones of a temporary
        /// outlined template that is parked off-screen and destroyed once cloned.
        /// </summary>
        private void CreateCodeArea()
        {
            codeAreaObj = new GameObject("codeArea", new System.Type[] { typeof(BoxCollider) });
            codeAreaObj.transform.SetParent(this.transform);
            // Width shrinks for wider safe aspects: safeAspect 0.5 gives factor 1 (95% of screen
            // width), and safeAspect 1.0 gives 0.5 (47.5%).
            codeAreaSize = new Vector2(CyvibexController.ScreenWidth * 0.95f * Mathf.Clamp01(0.5f / CyvibexController.safeAspect), CyvibexController.ScreenHeight * 0.1f);
            codeAreaObj.GetComponent<BoxCollider>().size = codeAreaSize;
            codeAreaObj.transform.localPosition = new Vector3(0, CyvibexController.padding * 2 - shiftObjY, -0.1f);

            var collBtn = SunSprite.CreateSpriteFromCollection("prefLetter3", transform, new Vector3(100, 100, 0), "OptionCollection", "8primitiv_0").gameObject;
            collBtn.transform.localPosition = new Vector3(-CyvibexController.ScreenHeight, 0, CyvibexController.ScreenHeight * 2);
            collBtn.GetComponent<tk2dSlicedSprite>().SetSprite("btnOutline");
            collBtn.GetComponent<tk2dSlicedSprite>().color = new Color(0.9f, 0.9f, 0.9f, 0.7f);
            codeObjs = TaskUtils.CreatePrefabsInArea(collBtn, null, codeAreaObj, 5, 5, 1, new Vector2(CyvibexController.padding * 0.7f, CyvibexController.padding * 0.7f), -4f,
                false, Vector3.zero, TaskUtils.Anchor.MiddleCenter, false, false);

            // Slot colliders are turned off so Update's raycast hits the codeArea collider, whose
            // name it checks, rather than a slot.
            foreach (var elem in codeObjs)
            {
                elem.GetComponent<BoxCollider>().enabled = false;
            }

            // Slot size in scene units is taken from the first slot; OnMouseUpColoredBtn scales
            // key clones to this width.
            scaleCodeObjs = codeObjs[0].transform.localScale.x;
            codeObjSize = codeObjs[0].GetComponent<tk2dSlicedSprite>().dimensions * scaleCodeObjs;
            Destroy(collBtn);
        }

        private void ShowScreen1()
        {
            if (sceneNum == 0) { Destroy(getDiamondsButton.gameObject); }
            // Two non-breaking spaces at the end leave room on the last line for the question
            // button placed after the final character.
            titleText = Localization.Translate("IsActivationCode") + Cyvibex.Utils.TextUtils.spaceNoBreake + Cyvibex.Utils.TextUtils.spaceNoBreake;
            questionBtn.isVisible = true;
            sceneNum = 1;
            titleSize = new Vector2(CyvibexController.ScreenWidth * 0.99f, CyvibexController.ScreenHeight * 0.25f);
            titleBubble.ForceSetFontSize(52);
            titleBubble.BubbleAllUpdate(titleText, "", titleSize, false);
            titleBubble.transform.localPosition = new Vector3(0, CyvibexController.ScreenHeight / 2 - titleSize.y / 2 - shiftObjY, -300 / 1000.0f);

            var isTi = titleBubble.TitleTextMesh;
            var letNum = isTi.text.Length;
            // Bounds of the last character; the button sits at its right edge and slightly above
            // it.
            var bd = isTi.GetPhraseBounds(letNum - 1, letNum - 1);
            var pos = new Vector3(bd.center.x, bd.center.y, 1);
            questionBtn.transform.localPosition = new Vector3(pos.x + bd.size.x / 2, pos.y + CyvibexController.padding * 0.9f, pos.z - 2);
            CreateLockSprite();
            CreateCodeArea();

            buttonSize = new Vector2(270, 100);
            iDoButton = ButtonS_UI.CreateButtonS(transform, new Vector3(0, -CyvibexController.padding * 18, buttonsZpos), CyvibexController.ButtonTypes.CheckMark, new Vector2(270, 80), CyvibexController.ButtonColors.Blue, Localization.Translate("IDo"));
            iDoButton.SubscribeOnButtonClick(OnClickDoBtn);

            skipButton = ButtonS_UI.CreateButtonS(transform, new Vector3(0, -CyvibexController.ScreenHeight / 2 + buttonSize.y / 2 + CyvibexController.padding * 7, buttonsZpos), CyvibexController.ButtonTypes.Close, new Vector2(324, 100), CyvibexController.ButtonColors.Red, Localization.Translate("Skip"));
            skipButton.SubscribeOnButtonClick(OnClickSkip);
            var iDoText = iDoButton.gameObject.GetComponentInChildren<ISunText>();
            var skipButText = skipButton.gameObject.GetComponentInChildren<ISunText>();
            // Both buttons get the smaller of their two font sizes so their labels match.
            if (iDoText.fontSize < skipButText.fontSize)
            {
                skipButText.FontSize(iDoText.fontSize);
            }
            else
            {
                iDoText.FontSize(skipButText.fontSize);
            }
        }

        /// <summary>
        /// Code-entry screen: it shrinks the title, moves the code strip under the lock, slides
        /// screen-1 buttons off to the left and slides the hex keyboard in from the right.
        /// longTitle is false when the scene opens straight on this screen, so the Awesome prefix
        /// is skipped.
        /// </summary>
        private void ShowScreen2(bool longTitle = true)
        {
            sceneNum = 2;
            questionBtn.isVisible = false;
            titleText = Localization.Translate("EnterActivationCode");
            if(longTitle) { titleText = Localization.Translate("Awesome") + "[" + titleText + "]"; }
            titleSize.y = CyvibexController.ScreenHeight * 0.15f;
            titleSize.x = CyvibexController.ScreenWidth - 120;
            titleBubble.BubbleAllUpdate(titleText, "", titleSize, false);
            titleBubble.transform.localPosition = new Vector3(0, CyvibexController.ScreenHeight / 2 - titleSize.y / 2 - shiftObjY, -300 / 1000.0f);

            CreateLockSprite();
            // The strip already exists when coming from screen 1; it is created here only when the
            // scene opens directly on screen 2.
            if(codeAreaObj == null) { CreateCodeArea(); }

            codeAreaSize.y = CyvibexController.ScreenHeight * 0.12f;
            codeAreaObj.GetComponent<BoxCollider>().size = codeAreaSize;
            var targPos = new Vector3(0, CyvibexController.ScreenHeight / 2 - titleSize.y - lockSize.y - codeAreaSize.y / 2 - shiftObjY, -0.1f);
            // The pending code is auto-entered only after the move finishes, because
            // OnMouseUpColoredBtn places symbols at the slots' world positions and would use the
            // old positions during the tween.
            codeAreaObj.transform.DOLocalMoveY(targPos.y, 0.5f).OnComplete(() =>
            {
                for (int i = 0; i < codeObjs.Length; i++)
                {
                    codeObjs[i].GetComponent<tk2dSlicedSprite>().color = new Color(1, 1, 1, 1);
                }
                if (!string.IsNullOrEmpty(codeAddedForInput)) { AutoEnterCode(codeAddedForInput); }
            });

            var shiftX = CyvibexController.ScreenWidth + CyvibexController.padding;
            if (iDoButton != null) { iDoButton.transform.DOLocalMoveX(-shiftX, 0.5f); }
            if (skipButton != null) { skipButton.transform.DOLocalMoveX(-shiftX, 0.5f); }
            if (bgrSpr != null) { bgrSpr.transform.DOLocalMoveX (-CyvibexController.ScreenWidth * 0.1f, 0.5f); }
            // Keyboard Y offset from the top: title, code strip and lock stacked.
            var iniPosY4keyb = titleSize.y + codeAreaSize.y + lockSize.y;

            var letterAreaSize = new Vector2(CyvibexController.ScreenWidth * 0.9f, CyvibexController.ScreenHeight*0.45f);
            try
            {
                // The keyboard alphabet is the 16 hex symbols. AutoEnterCode looks symbols up in
                // the same string, so a symbol's position there is used as its button index.
                customKeyboard = CustomKeyboard.CreateInstance(this.transform, CustomKeyboard.KeybType.ColoredCircle, "1234567890ABCDEF", false,
                    letterAreaSize, CustomKeyboard.BackSpcPos.Separate);
                ColoredButtonObjs = customKeyboard.GetButtonsObjs();

                var keybLetter = gameObject.GetComponentInChildren<CustomKeyboard>();
                keybLetter.AnimDuration = 0.12f;
                keybLetter.OnClickScaleValue = 1.2f;
            }
            catch (Exception e)
            {
                Dbg.LogWarning(e.Message);
            }
            // If the keyboard buttons could not be obtained, a timed popup is shown and then the
            // scene exits.
            if ( ColoredButtonObjs == null)
            {
                DialogM.CreatePopup(transform, new Vector2(CyvibexController.ScreenWidth * 0.75f, 200), Localization.Translate("TimeoutLock"), 2.5f, (timeout) =>
                {
                    StopRunningCoroutines();
                    ExitFromScene(timeout ? "ColoredButtonObjs=null!!!" : "OK on TooManyWarn");
                });
            }

            coloredBtnObjSize = ColoredButtonObjs[0].GetComponent<tk2dSlicedSprite>().dimensions; 
            var iniPos = new Vector3(CyvibexController.ScreenWidth / 2 + letterAreaSize.x/2 + CyvibexController.padding, CyvibexController.ScreenHeight / 2 - iniPosY4keyb - letterAreaSize.y / 2 - shiftObjY, -0.1f);
            // The keyboard stays disabled while it slides in from the right and is enabled in the
            // tween callback, so taps are ignored until it is in place.
            customKeyboard.Enable = false;
            customKeyboard.transform.localPosition = iniPos;

            customKeyboard.SupscribeOnInputEvents(null, OnClickBackSpBtn, (s, i) => OnMouseUpColoredBtn(s, i, true));

            customKeyboard.transform.DOLocalMoveX(0, 0.5f).OnComplete(() =>
            {
                customKeyboard.Enable = true;
            });

            iniPos = new Vector3(0, buttonOkPosY, buttonsZpos);
            okButton = ButtonS_UI.CreateButtonS(transform, iniPos, CyvibexController.ButtonTypes.CheckMark);
            okButton.gameObject.name = "ButtonOk";
            okButton.SubscribeOnButtonClick(OnClickOk);

            // Close button in the top-right corner, slightly in front of other buttons; it exits
            // the same way as Skip.
            iniPos = new Vector3(CyvibexController.ScreenWidth / 2 - CyvibexController.padding * 7f/3, CyvibexController.ScreenHeight / 2 - CyvibexController.padding * 7f/3, buttonsZpos - 0.5f);
            var closeButton = ButtonS_UI.CreateButtonS(transform, iniPos, CyvibexController.ButtonTypes.Close, CyvibexController.ButtonColors.Blue);
            closeButton.SubscribeOnButtonClick(OnClickSkip);
            lockSpr.SetSprite("code-lock");
        }

        /// <summary>
        /// Removes the last entered symbol: its clone, list entry and character. It does nothing
        /// when the code is empty or an exit delay is running.
        /// </summary>
        private void OnClickBackSpBtn()
        {
            if (codePosIdx <= 0 || DelayOnExitCo != null)
            {
                return;
            }
            codePosIdx -= 1;
            Destroy(coloredBtnForCodeObjs[codePosIdx]);
            coloredBtnForCodeObjs.RemoveAt(codePosIdx);
            coderesultStr = coderesultStr.Remove(codePosIdx, 1);
        }

        /// <summary>
        /// Removes all entered symbols at once, with the same empty-code and exit-delay guards as
        /// backspace.
        /// </summary>
        private void ClearCode()
        {
            if (codePosIdx <= 0 || DelayOnExitCo != null)
            {
                return;
            }
            foreach (var codeObj in coloredBtnForCodeObjs)
            {
                Destroy(codeObj);
            }
            codePosIdx = 0;
            coloredBtnForCodeObjs.Clear();

            coderesultStr = string.Empty;
        }
        #endregion

        /// <summary>
        /// Set when the user leaves with Skip, so other code can read how the last visit ended; it
        /// is reset on each InitScene.
        /// </summary>
        private static bool isSkipWasLast;

        public static bool IsSkipWasLast => isSkipWasLast;


        public static bool IsAddedActCodeProcces => !string.IsNullOrEmpty(codeAddedForInput);


        /// <summary>
        /// Code queued through AddAnyCode. When set, InitScene opens screen 2 and the code is typed
        /// in after the strip settles; OnClickOk and DestroyInstance clear it.
        /// </summary>
        private static string codeAddedForInput;

        public static void AddAnyCode(string codeId)
        {
            codeAddedForInput = codeId;
        }

        /// <summary>
        /// Types a code as if from the keyboard, without sound. Codes longer than the 5 slots are
        /// ignored whole, and each symbol is upper-cased and mapped to its position in the keyboard
        /// alphabet, for example "a1" gives indices 10 and 0.
        /// </summary>
        public void AutoEnterCode(string code)
        {
            if (code.Length > 5) { return; }
            code = code.ToUpper();

            for (int i = 0; i < code.Length; i++)
            {
                var oneSumb = code[i];
                var idx = "1234567890ABCDEF".IndexOf(oneSumb);
                OnMouseUpColoredBtn(oneSumb.ToString(), idx, false);
            }
        }

        /// <summary>
        /// Clones the pressed key into the next slot. Input beyond 5 symbols is dropped. The clone
        /// loses its ItemAnim, is placed at the slot's world position nudged by +1, +1 and -1 so it
        /// draws in front, and is scaled so its width is 93% of the slot width.
        /// </summary>
        private void OnMouseUpColoredBtn(string colorBtnText, int idx, bool isPlayAudio = true)
        {
            if (codePosIdx >= 5)
                return;

            var targetButtonObj = Instantiate(ColoredButtonObjs[idx]);
            targetButtonObj.transform.SetParent(transform);
            targetButtonObj.name = "CodeSymbol_" + codePosIdx;
            Destroy(targetButtonObj.GetComponent<ItemAnim>());
            coloredBtnForCodeObjs.Add(targetButtonObj);
            var targetPos = codeObjs[codePosIdx].transform.parent.TransformPoint(codeObjs[codePosIdx].transform.localPosition);
            targetPos.x += 1;
            targetPos.y += 1;
            targetPos.z += -1;
            targetButtonObj.transform.position = targetPos;
            var scale = codeObjSize.x / coloredBtnObjSize.x;
            targetButtonObj.transform.localScale = Vector3.one * scale * 0.93f;
            coderesultStr += colorBtnText;
            codePosIdx += 1;
            if (isPlayAudio)
            {
                CyvibexController.soundControl.PlayRandomAudio(CyvibexController.soundControl.notes, "xylophone_");
            }
        }

        /// <summary>
        /// Grants diamonds once: it disables and shrinks the reward button if present, adds to the
        /// current language score, updates the panel and shows the fly-up text and success effect.
        /// </summary>
        private void OnGetDiamond(int rewardedScore)
        {
            alreadyGiveOnInstallReward = true;
            if (getDiamondsButton != null)
            {
                getDiamondsButton.EnableButtonUI(false, null);
                getDiamondsButton.transform.DOScale(CyvibexController.nearZeroVector, PERCENT_WIDTH_TO_MOVE_IN);
            }

            Scores.currLangScores.CurrentLangTotalAdditionalScore += rewardedScore;
            DiamondScorePanel.Instance.UpdateScore();
            ScoreFly.Show(this.transform, "+" + rewardedScore, Vector2.zero);

            SuccessEffect();
        }

        /// <summary>
        /// Stores a new code, then either exits at once (start at screen 0 and reward of 500 or
        /// less) or grants the reward, shows the unlocked lock and exits after 3 seconds.
        /// DelayOnExitCo being set also blocks further OK, backspace and clear input.
        /// </summary>
        private void OnGoodCodeEntry(int rewardedScore)
        {
            if(!Settings.HasGiftCode(coderesultStr))
            {
                Settings.GiftCodes = coderesultStr;
            }

            if (skipGiftTexts && rewardedScore <= 500)
            {
                ExitFromScene("success");
                return;
            }
            OnGetDiamond(rewardedScore);
            lockSpr.SetSprite("code_unlock");
            DelayOnExitCo = StartCoroutine(DelayOnExit(3, "success"));
        }


        #region velvatix
        /// <summary>
        /// Resets input for another attempt: it clears the code, re-enables the keyboard and
        /// re-enables OK, which DoOnClickOk disables.
        /// </summary>
        public void InitCode()
        {
            ClearCode();
            customKeyboard.Enable = true;
            okButton.EnableButtonUI(true, null);
        }

        /// <summary>
        /// Ignored while exiting or with no input. It locks the keyboard and clears the queued
        /// auto-code, and whether the code was used before is read before validation could store
        /// it.
        /// </summary>
        private void OnClickOk(string name)
        {
            if (DelayOnExitCo != null || string.IsNullOrEmpty(coderesultStr))
            {
                return;
            }

            customKeyboard.Enable = false;

            codeAddedForInput = string.Empty;
            var isUsedEarlier = Settings.HasGiftCode(coderesultStr);

            DoOnClickOk(isUsedEarlier);

        }

        // should return status via callback
        private static void SendToBackendForCheck(string activCode, Action<bool, string> callback = null)
        {
            var url = Storage.GetUrlFromPath("/api/codes/check");
            if (url.StartsWith("http:")) { url = url.Replace("http:", "https:"); }      

            var dict = new Dictionary<string, object>();

            dict.Add("pbscode", activCode);

            Backend.SendSomeFields(dict, null, url, null, (success, errStr) =>
            {
                if (success)
                {
                    Dbg.Log("Success UPLOAD activCode: " + activCode, Color.magenta);
                }
                else
                {
                    Dbg.Log("Fail UPLOAD activCode: " + activCode + " err: " + errStr, Color.yellow);

                    if (!string.IsNullOrEmpty(errStr))
                    {
                        if (errStr.IndexOf("not found") == -1)
                        {
                            DownloadScript.DownloadFailedCheckNetworkMessage("Fail UPLOAD activCode: " + errStr, false);
                        }
                        else
                        {
                            DialogM.Show("alert", "", Localization.Translate("CodeIncorrect"), new string[] { Localization.Translate("TryAgain") });
                        }
                    }

                }

                if (callback != null)
                {
                    callback(success, errStr);
                }
            });
        }

        /// <summary>
        /// Disables OK and validates the code. If the server is not known to be reachable, it first
        /// probes hosts behind a waiting indicator and on failure shows a network message and
        /// re-arms input through InitCode.
        /// </summary>
        private void DoOnClickOk(bool isUsedEarlier)
        {
            okButton.EnableButtonUI(false, null);

            if (!DownloadScript.IsServerReachable)
            {
                CyvibexController.ShowWaitingIndicator();
                DownloadScript.DetectReachableHost((addJson) =>
                {
                    CyvibexController.HideWaitingIndicator(true);
                    if (!string.IsNullOrEmpty(addJson))
                    {
                        MessageBox.DestroyAll(false);
                        DoObClick();
                    }
                    else
                    {
                        DownloadScript.DownloadFailedCheckNetworkMessage("Not connection to server!", false);
                        InitCode();
                    }
                });
            }
            else
            {
                DoObClick();
            }

            // Runs the checks in order and stops at the first match: the flavor-only master,
            // backend-prefix and UBM checks, then the activationCodes prefixes, then the
            // arithmetic rules for 5-symbol codes. Codes shorter than 3 symbols, codes used
            // earlier and codes matching nothing all end in ExitOnWrongWithDialog.
            void DoObClick()
            {
                if (coderesultStr.Length >= 3)
                {
                    var intPart = Features.GetString("activationCodes", string.Empty).Split(new[] {','},
                        StringSplitOptions.RemoveEmptyEntries);

                    var codePartVELVATIX = Features.GetString("VELVATIXCodes", string.Empty).Split(new[] {','},
                        StringSplitOptions.RemoveEmptyEntries);

                    if (!isUsedEarlier)
                    {
                        if ((int) AppConfig.flavor == (int) AppConfig.Flavor.PBSKIDS)
                        {
                            // A master code skips rewards and goes straight to the users scene.
                            if (PBSmasterCodes.Contains(coderesultStr))
                            {
                                CodePBSmaster = coderesultStr;
                                SetUsersScene();
                                return;
                            }

                            foreach (var velvatixPart in codePartVELVATIX)
                            {
                                var pp = velvatixPart.Trim();
                                // Prefix match: an entry "AB" matches code "AB123". Such codes are
                                // sent to the backend, and this path returns without reaching the
                                // checks below.
                                if (coderesultStr.Length >= pp.Length && coderesultStr.Substring(0, pp.Length) == pp)
                                {
                                    CyvibexController.ShowWaitingIndicator();

                                    SendToBackendForCheck(coderesultStr, (success, errStr) =>
                                    {
                                        if (success)
                                        {
                                            CyvibexController.HideWaitingIndicator(true);

                                            SetUsersScene();
                                        }
                                        else
                                        {
                                            // A failure with no error text counts as a wrong code.
                                            // A failure with error text is treated as a connection
                                            // problem: hosts are probed and, if one answers,
                                            // DoObClick runs again from the top.
                                            if (string.IsNullOrEmpty(errStr))
                                            {
                                                CyvibexController.HideWaitingIndicator(true);
                                                InitCode();
                                                ExitOnWrongWithDialog();
                                            }
                                            else
                                            {
                                                // check connection
                                                CyvibexController.ShowWaitingIndicator();
                                                DownloadScript.DetectReachableHost((addJson) =>
                                                {
                                                    CyvibexController.HideWaitingIndicator(true);
                                                    if (!string.IsNullOrEmpty(addJson))
                                                    {
                                                        MessageBox.DestroyAll(false);
                                                        DoObClick();
                                                    }
                                                    else
                                                    {
                                                        DownloadScript.DownloadFailedCheckNetworkMessage("Not connection to server!", false);
                                                        InitCode();
                                                    }
                                                });
                                            }

                                        }

                                    });

                                    return;
                                }
                            }

                            if (TryAddUBMcode(coderesultStr, skipGiftTexts))
                            {
                                OnGoodCodeEntry(isUsedEarlier ? 10 : 500);
                                return;
                            }
                        }

                        foreach (var intP in intPart)
                        {
                            // Prefix match against the configured activationCodes list, as for the
                            // backend prefixes.
                            if (coderesultStr.Length >= intP.Length &&
                                coderesultStr.Substring(0, intP.Length) == intP)
                            {
                                OnGoodCodeEntry(isUsedEarlier ? 10 : 500);
                                return;
                            }
                        }

                        if (coderesultStr.Length == 5)
                        {
                            // The 5 symbols are read as a hex number. Example: "00011" is 17,
                            // which is divisible by 17 and so gives 500.
                            var intRes = Cyvibex.Utils.TextUtils.IntFromHex(coderesultStr);

                            if ((intRes % 17) == 0)
                            {
                                OnGoodCodeEntry(isUsedEarlier ? 10 : 500);
                                return;
                            }

                            // Multiples of 144 give 500 plus 500 for each step of (value/144) mod
                            // 8. Example: 432 = 144*3 gives rem 3 and 2000; 1296 = 144*9 gives rem
                            // 1 and 1000. Multiples of both 17 and 144 are already taken by the
                            // branch above.
                            if ((intRes % 144) == 0)
                            {
                                var rem = (intRes / 144) % 8;

                                OnGoodCodeEntry(isUsedEarlier ? 10 : (rem * 500 + 500));
                                return;
                            }
                        }
                    }
                }

                ExitOnWrongWithDialog();
            }
        }

        /// <summary>
        /// Returns early if the scene was destroyed while waiting for the backend. Otherwise it
        /// pushes the scene back to z 10 instead of destroying it, opens the users scene with the
        /// code and marks the wizard shown.
        /// </summary>
        private void SetUsersScene()
        {
            if (this == null || this.transform == null)
                return;

            var pos = this.transform.localPosition;
            pos.z = 10;
            this.transform.localPosition = pos;
            CyvibexController.LoadUsersScene(coderesultStr);
            CyvibexController.mainScript.SetWizardShown();
        }


        /// <summary>
        /// Parsed lazily from feature "PBSmaster" (upper-cased, spaces removed, split on commas)
        /// and parsed again while the result is empty. The default "---" cannot be typed on the hex
        /// keyboard.
        /// </summary>
        public static string[] PBSmasterCodes
        {
            get
            {
                if(_PBSmasterCodes == null || _PBSmasterCodes.Length == 0)
                {
                    _PBSmasterCodes = Features.GetString("PBSmaster", "---").ToUpper().Replace(" ",string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    return _PBSmasterCodes;
                }
                else
                {
                    return _PBSmasterCodes;
                }
            }
        }

        public static string CodePBSmaster = string.Empty;
        private static string[] _PBSmasterCodes;
        #endregion

        private Coroutine DiamondEmmitCo;
        private Coroutine DelayOnExitCo;
        private float elapcedTime;

        /// <summary>
        /// Counts a failed attempt. On failures 1 and 2 of a new code it shows Try again / Skip,
        /// and the second failure starts the lockout clock. On the third, or for a code used
        /// before, it shows a timed popup after which the scene exits with a response naming the
        /// cause.
        /// </summary>
        private void ExitOnWrongWithDialog()
        {
            var isUsedEarlier = Settings.HasGiftCode(coderesultStr);

            DialogM.SubscribeToButtonClick(ReplayDialogClick);

            Settings.ActivationTryCount += 1;
            if (!isUsedEarlier && Settings.ActivationTryCount < 3)
            {
                if (Settings.ActivationTryCount == 2) { timeFromLastTry = Time.realtimeSinceStartup; }
                var buttonsAr = new[] {Localization.Translate("TryAgain"), Localization.Translate("Skip")};
                DialogM.Show("alert", "", Localization.Translate("CodeIncorrect"), buttonsAr);
            }
            else
            {
                var code = isUsedEarlier ? "CodeUsedEarlier" : "TimeoutLock";
                DialogM.CreatePopup(transform, new Vector2(CyvibexController.ScreenWidth * 0.75f, 200), Localization.Translate(code), 4.5f, (timeout) =>
                {
                    StopRunningCoroutines();
                    ExitFromScene(timeout ? isUsedEarlier ? "CodeUsedEarlier":"Timeout on TooManyWarn" : "OK on TooManyWarn");
                });
            }
        }
        /// <summary>
        /// Stops the exit-delay and diamond coroutines and nulls their handles so the exit-delay
        /// guards stop blocking input.
        /// </summary>
        private void StopRunningCoroutines()
        {
            if (DelayOnExitCo != null) { StopCoroutine(DelayOnExitCo); }
            DelayOnExitCo = null;
            if (DiamondEmmitCo != null) { StopCoroutine(DiamondEmmitCo); }
            DiamondEmmitCo = null;
        }

        /// <summary>
        /// Handles the wrong-code dialog: button 0 (Try again) retries below 3 failures or exits,
        /// and button 1 (Skip) exits after half a second. It unsubscribes after any button so the
        /// handler is not called twice.
        /// </summary>
        private void ReplayDialogClick(int buttonId)
        {
            switch (buttonId)
            {
                case 0:
                    if (Settings.ActivationTryCount < 3)
                    {
                        InitCode();
                    }
                    else
                    {
                        DelayOnExitCo = StartCoroutine(DelayOnExit(0.5f, "exit on TooManyFails"));
                    }

                    break;
                case 1:
                    DelayOnExitCo = StartCoroutine(DelayOnExit(0.5f, "skip after fail"));
                    break;

            }

            DialogM.UnSubscribeToButtonClick();
        }

        private void SuccessEffect()
        {
            DiamondEmmitCo = StartCoroutine(DiamondEmmit());
            CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.magicMallet);
        }
        /// <summary>
        /// Reward animation. Away from screen 0 it dims the screen with a click-blocking overlay
        /// and shows the diamond animation. On screen 0 it plays the open animation at triple speed
        /// until 0.1 s before its end, then switches to the diamond animation. Stars burst, the box
        /// shrinks after 1 s, and screen 0 then moves on after another second.
        /// </summary>
        private IEnumerator DiamondEmmit()
        {
            SpriteRenderer sr = null;
            if (!showScreen0)
            {
                var overlaySize = new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeight);
                var sprite = TaskUtils.CreateOverlay(transform, overlaySize, new Color(0, 0, 0, 0), "Overlay", false, true);
                sprite.gameObject.AddComponent<BoxCollider>();
                var posEff = sprite.transform;
                posEff.localPosition = new Vector3(0, 0, -160);
                sr = sprite.GetComponent<SpriteRenderer>();
                sr.DOFade(0.4f, PERCENT_WIDTH_TO_MOVE_IN);
                skeletonAnimation.state.ClearTracks();
                skeletonAnimation.AnimationName = "3_diamond";
                skeletonAnimation.timeScale = 2;
                skeletonAnimation.transform.localScale = Vector3.one;
            }
            else
            {
                skeletonAnimation.state.ClearTracks();
                skeletonAnimation.state.SetAnimation(0, "2_open", true);
                skeletonAnimation.timeScale = 3;
                var ti = skeletonAnimation.state.GetCurrent(0);
                while (ti.TrackTime < ti.AnimationEnd - 0.1f)
                {
                    yield return null;
                }
                skeletonAnimation.state.ClearTracks();
                skeletonAnimation.AnimationName = "3_diamond";
                skeletonAnimation.timeScale = 2;
            }

            starsParticles.transform.localPosition = new Vector3(0, 0, -200);
            starsParticles.Play();

            yield return new WaitForSeconds(1);
            skeletonAnimation.transform.DOScale(CyvibexController.nearZeroVector, 0.9f);
            if (!showScreen0) { sr.DOFade(0, 0.9f); }

            yield return new WaitForSeconds(1);
            if (showScreen0)
            {
                var ubmPartnerId = Settings.PartnerId;
                // Unlike UbmPartnerId, no BC prefix is needed here: any partner id of at most 5
                // characters without an underscore is tried as a UBM code and the scene is then
                // left as a skip.
                var partnerId2 = ubmPartnerId.Length <= 5 && ubmPartnerId.IndexOf('_') == -1 ? ubmPartnerId : string.Empty;
                if (!string.IsNullOrEmpty(partnerId2))
                {
                    TryAddUBMcode(partnerId2, skipGiftTexts);
                    OnClickSkip("UBM");
                }
                else if (!string.IsNullOrEmpty(codeAddedForInput))
                {
                    ShowScreen2();
                }
                else
                {
                    ShowScreen1();
                }
            }
        }

        #region CodeEntryMetods

        /// <summary>
        /// Builds the hint from the skip and card texts and adds the gift text only when gift texts
        /// are not skipped.
        /// </summary>
        private void OnClickQuestBtn(string name)
        {
            var text = Localization.Translate("ActivationCodeHintSkip");
            text = text + "\n\n" + Localization.Translate("ActivationCodeHintCard");
            if (!skipGiftTexts) { text = text + "\n\n" + Localization.Translate("ActivationCodeHintGift"); }
            DialogM.Show("info", "", text, new string[] {"OK"});
        }

        /// <summary>
        /// Opens code entry unless locked out. Example: after three failures the counter stays at
        /// 3, and once more than 60 s have passed since the second failure it resets to 0 and entry
        /// opens again; before that a timed popup exits the scene.
        /// </summary>
        private void OnClickDoBtn(string name)
        {
            if (Settings.ActivationTryCount > 2 && Time.realtimeSinceStartup - timeFromLastTry > tryDelay)
            {
                Settings.ActivationTryCount = 0;
            }
            
            if (Settings.ActivationTryCount < 3)
            {
                ShowScreen2();
            }
            else
            {
                DialogM.CreatePopup(transform, new Vector2(CyvibexController.ScreenWidth * 0.75f, 200), Localization.Translate("TimeoutLock"), 4.5f, (timeout) =>
                {
                    StopRunningCoroutines();
                    ExitFromScene(timeout ? "Timeout on TooManyWarn" : "OK on TooManyWarn");
                });
            }
        }

        private void OnClickSkip(string name)
        {
            isSkipWasLast = true;
            ExitFromScene("Skip");
        }

        private IEnumerator DelayOnExit(float delay, string response)
        {
            yield return new WaitForSeconds(delay);
            ExitFromScene(response);
        }

        /// <summary>
        /// Sends an activationCode analytics event with the response, the code, its first three
        /// symbols ("AB" gives "AB") and time on the scene, then removes the symbol clones and
        /// navigates. Returning from the users scene only notifies the main script on a first run;
        /// otherwise it goes to the age scene on a first run and to settings otherwise. It always
        /// ends by destroying the singleton.
        /// </summary>
        public void ExitFromScene(string response, bool fromUsersScene = false)
        {
            var deltaTime = Time.time - sceneStartTime;
            var eventId = "activationCode";
            var par = new Dictionary<string, object>
            {
                {"response", response},
                {"codeLen", coderesultStr.Length},
                {"code", coderesultStr},
                {"code3d", coderesultStr.Substring(0, Mathf.Min(3, coderesultStr.Length))},
                {"totalTimeOnScene", deltaTime.ToString("f1")}
            };

            Main.SendEvent(eventId, par);

            Settings.ActivationWasShown = true;
            foreach (var codeObj in coloredBtnForCodeObjs)
            {
                Destroy(codeObj);
            }

            if (fromUsersScene)
            {
                if (isFirstTime && CyvibexController.mainScript != null)
                {
                    CyvibexController.mainScript.OnAccountSceneDone();
                }
            }
            else
            {
                if (isFirstTime)
                {
                    CyvibexController.LoadAgeScene(true);
                }
                else
                {
                    CyvibexController.LoadSettings(false);
                }
            }

            DestroyInstance();
        }
        #endregion

        private void Update()
        {
            if (!InitBaseTaskUpdate()) { return; }
            if (customKeyboard != null)
            {
                customKeyboard.UpdateThis(InputS.mousePosition);
            }
            if (InputS.GetMouseButtonDown(0))
            {
                if (sceneNum == 0)
                {
                    if (!alreadyGiveOnInstallReward)
                    {
                        OnGetDiamond(Features.GetInt("rewardOnInstall", 500));
                    }
                    return;
                }

                Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(posMouse), out var hit, CyvibexController.RayDistance);

                if(customKeyboard == null && hit.collider != null)
                {
                    if (hit.collider.name.IndexOf("codeArea") > -1)
                    {
                        OnClickDoBtn("");
                        hit.collider.enabled = false;
                    }
                    else if (hit.collider.name == titleBubble.name || hit.collider.name == lockSpr.name)
                    {
                        OnClickQuestBtn("");
                    }
                }
            }

            // Checked every frame, so turning the flag on from elsewhere closes the scene at once.
            if (CyvibexController.disableActivationCode)
            {
                ExitFromScene("disableActivationCode=true");
            }
        }
    }
}
