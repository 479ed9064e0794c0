/*
 * Shows a full-screen loading overlay made of an optional splash background sized to cover the
 * screen, an optional title label and a progress bar, all under one scene object reached through a
 * lazily created static instance. Show computes the screen size and bar layout, rebuilds or reuses
 * the splash, and lifts the bar to at least 10 percent. Update then advances the bar on a
 * logarithmic curve when that mode is on. Two coroutines hold partner splashes on screen for a
 * minimum time, animating the bar by timer, and raise isPartnerBgrLoading meanwhile so Diactivate
 * leaves the overlay up. Partner splash images are cached in Storage under a path built from the
 * partner id.
 */
using UnityEngine;
using Cyvibex.TaskScripts.Common;
using System.Collections;
using Cyvibex.IO;
using Cyvibex.Scenes;
using System;
using Cyvibex.Common;

namespace Cyvibex.Handlers
{
    public class LoadingProgress : MonoBehaviour
    {
        /// <summary>
        /// Set in Show to 2.5 percent of half the screen height; it drives the bar's z offset and
        /// the title's offset and box height.
        /// </summary>
        private float padding;
        private float progressWidth;
        private ISunText titleText;
        private ISunText buttText;
        /// <summary>
        /// Root of the splash quad. Null means the next background Show must build a new one;
        /// otherwise the existing one is only reactivated.
        /// </summary>
        private Transform bgdTrf;
        private GameObject sprT;
        private GameObject sprB;
        private static LoadingProgress instance;
        /// <summary>
        /// Created on the first Show and then only resized and moved, so SetProgress does nothing
        /// before that.
        /// </summary>
        private ProgressIndicator loadingIndicator;
        private bool isSimpleLast;
        private bool isBackGrdLast;
        private Vector3 indLocalPos;
        /// <summary>
        /// Step count for the timer-driven bar in DownloadUbmSplashIe: it adds 100/50 = 2 percent
        /// every 6/50 = 0.12 s, so it goes from 0 to 100 in about 6 s.
        /// </summary>
        private float progressStep = 50f;
        /// <summary>
        /// Countdown for Update's logarithmic ticks. It starts at 0.025 s and is reset to 0.1 s
        /// after each tick, and Show does not reset it.
        /// </summary>
        private float targetTime = 0.025F;
        private float scrH;
        private float scrW;
        private float curAspect;

        /// <summary>
        /// Adding the component runs Awake at once, which already stores the new component in
        /// instance before this getter assigns it again.
        /// </summary>
        public static LoadingProgress Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new GameObject("LoadingProgress").AddComponent<LoadingProgress>();
                }
                return instance;
            }
        }

        /// <summary>
        /// Unlike Instance, this never creates the overlay, so callers can check for it without
        /// side effects.
        /// </summary>
        public static GameObject IsInstance
        {
            get
            {
                if (instance == null)
                {
                    return null;
                }
                return instance.gameObject;
            }
        }

        /// <summary>
        /// Unity's overloaded bool test treats a destroyed instance as absent, so a later copy
        /// takes over. Any other copy destroys its whole game object at once.
        /// </summary>
        void Awake()
        {
            if (!instance)
            {
                instance = this;
            }
            else
            {
                DestroyImmediate(gameObject);
            }
        }

        /// <summary>
        /// Scales the texture to cover the screen, adding one unit on each axis. Example: a 10x20
        /// screen (aspect 0.5) and a 100x100 image give aspRatio 2, so the height fits: vInScrH 0.2
        /// and size (21, 21), with the width overflowing. When the aspects are equal, the size
        /// stays exactly the screen size.
        /// </summary>
        private void CreateSplashBackground(Texture2D splashTex)
        {
            float imH = splashTex.height;
            float imW = splashTex.width;
            Vector2 scrSz = new Vector2(scrW, scrH);
            float iAspect = imW / imH;
            float vInScrH = scrH / imH;
            float hInScrW = scrW / imW;
            Vector2 imgSz = scrSz;
            float aspRatio = (iAspect / curAspect);
            if (aspRatio != 1)
            {
                // Because this is false, the condition below reduces to aspRatio >= 1. With a
                // partner id set, the height always fits, whatever the aspect.
                bool isHhorLowHor = false;

                if (!string.IsNullOrEmpty(Settings.PartnerId))
                {
                    imgSz = new Vector2((imW * vInScrH) + 1, (scrSz.y) + 1);
                }
                else if (isHhorLowHor ? (aspRatio < 1) : (aspRatio >= 1))
                {
                    // crop along height
                    imgSz = new Vector2((imW * vInScrH) + 1, (scrSz.y) + 1);
                } else
                {
                    // crop along width
                    imgSz = new Vector2((scrSz.x) + 1, (imH * hInScrW) + 1);
                }
            }
            var spr = TaskUtils.CreateSpriteQuad(splashTex, imgSz, null, "");
            bgdTrf = spr.transform;
            GameObject bgrPlane = bgdTrf.gameObject;
            // A 2D collider on the quad and a 3D collider on the prot3d child both get the image
            // size, so both physics systems see a collider over the splash.
            BoxCollider2D recBgD = bgrPlane.AddComponent<BoxCollider2D>();
            recBgD.size = imgSz;

            GameObject prot3d = new GameObject("prot3d");
            prot3d.transform.SetParent(bgdTrf);
            prot3d.transform.localPosition = Vector3.zero;
            BoxCollider recBg = prot3d.AddComponent<BoxCollider>();
            recBg.size = imgSz;
            // Parented only after the colliders are built, and centred on the overlay by the zero
            // local position.
            bgdTrf.SetParent(transform);
            bgdTrf.localPosition = Vector3.zero;
        }

        public void Diactivate()
        {
            // Partner splash coroutines set this flag while their minimum display time runs, so
            // the overlay stays up until they finish.
            if (!isPartnerBgrLoading)
            {
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Hiding moves the overlay 2000 units up instead of deactivating it, because deactivating
        /// the object would stop the coroutine waiting out its delay.
        /// </summary>
        private void SetHidden(bool value)
        {
            if (value)
            {
                transform.position = new Vector3(0, 2000, CyvibexController.loadingProgressPosZ);
            } else
            {
                transform.position = new Vector3(0, 0, CyvibexController.loadingProgressPosZ);
            }
        }

        /// <summary>
        /// A simple show drops any splash and starts from startProgressValue. A non-simple show
        /// starts from 0 and, with isBackGrd, builds or reuses a splash. Passing a texture forces
        /// the splash to be rebuilt.
        /// </summary>
        public void Show(bool isSimple = false, bool isLogarithmProgress = false, float indLocalYPos = 0, bool isBackGrd = false, Texture2D splashTex = null, float objWidth = 0, float startProgressValue = 0)
        {
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            this.isLogarithmProgress = isLogarithmProgress;
            scrH = CyvibexController.ScreenHeightUnSafe;
            curAspect = (CyvibexController.safeAspect <= 0) ?
                    CyvibexController.camAspectUnSafe : CyvibexController.safeAspect;

            // In portrait the width is derived as height times the safe aspect, falling back to
            // the unsafe camera aspect when the safe one is not positive.
            scrW = CyvibexController.isLandscape ? CyvibexController.ScreenWidth : (scrH * curAspect);
            padding = scrH / 2 * 0.025f;
            progressWidth = (objWidth > 0) ? objWidth : scrH * 0.42f;
            gameObject.transform.localPosition = new Vector3(0.0f, 0.0f, CyvibexController.loadingProgressPosZ);
            // Restarts the logarithmic curve so Update grows the bar from the start again.
            iCountProgress = 0;
            progressValue = isSimple ? startProgressValue : 0;
            // The bar's y position follows these rules: an explicit value wins; with a partner id
            // it is -scrH/10 for partner_PBS and -scrH/2.8 otherwise; with no partner id it is
            // -scrH/3.49. For scrH 10 these give -1, about -3.57 and about -2.87.
            if (!string.IsNullOrEmpty(Settings.PartnerId) && indLocalYPos == 0)
            {
                if (Settings.PartnerId == "partner_PBS")
                {
                    indLocalYPos = -scrH / 10f;
                } else
                {
                    indLocalYPos = -scrH / 2.8f;
                }
            }
            indLocalPos = new Vector3(0, (indLocalYPos == 0) ? (-scrH / 3.49f) : indLocalYPos, -padding * 0.2f);
            // Clears the old splash before a simple show or a new texture, so the background block
            // below builds a fresh one.
            if ((isSimple || splashTex != null))
            {
                if (bgdTrf != null)
                {
                    TaskUtils.DestroyTrf(bgdTrf);
                    bgdTrf = null;
                }
                if (sprB != null)
                {
                    Destroy(sprB);
                }
                if (sprT != null)
                {
                    Destroy(sprT);
                }

            }
            // Show splash background
            if (!isSimple & isBackGrd)
            {
                if (bgdTrf == null)
                {
                    string pId = Settings.PartnerId;
                    bool isPid = !string.IsNullOrEmpty(pId);
                    
                    // Texture choice: with UbmPartnerId set, the cached file is used if it exists,
                    // otherwise the built-in splashUBM resource, and progress is reset to 0.
                    // Otherwise partner_PBS gets its own resource and everyone else gets the
                    // default.
                    if (splashTex == null)
                    {
                        string ubmBeachId = ActivationCodeScene.UbmPartnerId;
                        string spltxt = string.Empty;
                        if (!string.IsNullOrEmpty(ubmBeachId))
                        {
                            string spltxtPth = GetUbmSplashPath(ubmBeachId);
                            if (Storage.FileExists(spltxtPth))
                            {
                                splashTex = Storage.GetTextureFromByte(Storage.ReadBytes(spltxtPth));
                            }
                            else
                            {
                                spltxt = "Textures/splashUBM";
                            }
                            progressValue = 0;
                        }
                        else if (pId == "partner_PBS")
                        {
                            spltxt = "Textures/splashPBS";
                        }
                        else
                        {
                            spltxt = "Textures/splash";
                        }
                        if (!string.IsNullOrEmpty(spltxt))
                        {
                            splashTex = Resources.Load<Texture2D>(spltxt);
                        }
                    }
                    CreateSplashBackground(splashTex);
                    // The title shows the app version only when a partner id is set; otherwise any
                    // existing title is cleared.
                    if (isPid)
                    {
                        string bldv = Settings.BUILD_VERSION;
                        SetText(Settings.AppVersStr);
                    } else
                    {
                        SetText(null);
                    }
                }
                bgdTrf.gameObject.SetActive(true);
            }
            if (loadingIndicator == null)
            {
                loadingIndicator = ProgressIndicator.CreateNewObj(transform, new Vector2(progressWidth, 16f), indLocalPos,
                    new Color(0.79f, 0.79f, 0.79f, 1f), new Color(0.93f, 0.93f, 0.93f, 1f), false);
            }
            else
            {
                loadingIndicator.Width = progressWidth;
                loadingIndicator.transform.localPosition = indLocalPos;
            }
            // Sets a 10 percent floor. A non-simple show always starts here because progressValue
            // is 0; a simple show with startProgressValue of 10 or more skips this call.
            if (progressValue < 10)
            {
                SetProgress(10f);
            }
            iCountProgress = 0;
        }

        /// <summary>
        /// Example: id ABC maps to /tracking-codes/ABC.jpg. The path is case-sensitive, and
        /// DownloadUbmSplashIe uppercases the ids passed to it.
        /// </summary>
        public static string GetUbmSplashPath(string beachId)
        {
            return "/tracking-codes/" + beachId + ".jpg";
        }

        public bool IsUbmSplashNeedDwn()
        {
            string ubmBeachId = ActivationCodeScene.UbmPartnerId;
            return !string.IsNullOrEmpty(ubmBeachId) && !Storage.FileExists(GetUbmSplashPath(ubmBeachId));
        }

        /// <summary>
        /// Acts only when a partner id, the new-timestamp flag, a timestamp and a cached file are
        /// all present. An unparsable timestamp passes 0. The flag stays set unless the returned
        /// texture is wider than 4 pixels, so a later call tries again.
        /// </summary>
        public static void DwnlSplashNewTs()
        {
            string pId = Settings.PartnerId;
            if (string.IsNullOrEmpty(pId))
            {
                return;
            }
            string ts = Settings.PartnerSplashTs;
            if (Settings.IsSplashTsNew && !string.IsNullOrEmpty(ts))
            {
                string spltxtPth = GetUbmSplashPath(pId);
                if (Storage.FileExists(spltxtPth))
                {
                    ulong tsInt;
                    ulong.TryParse(ts, out tsInt);
                    Storage.GetTexture(spltxtPth, (tex) =>
                    {
                        if (tex.width > 4)
                        {
                            Settings.IsSplashTsNew = false;
                        }
                    }, true, false, tsInt);
                }
            }
        }

        /// <summary>
        /// With a texture, this shows it once and sets the shared flag. With null, it shows the
        /// built-in fallback without setting the flag, so a downloaded texture can still replace
        /// it, since Show rebuilds the splash whenever a texture is passed.
        /// </summary>
        private void ShowUbmSplash(Texture2D beachTex)
        {
            progressValue = 0;
            if (!isBeachSplashWasShown)
            {
                if (beachTex != null)
                {
                    Show(isSimple: false, isLogarithmProgress: true,
                                isBackGrd: true, splashTex: beachTex);
                    isBeachSplashWasShown = true;
                }
                else
                {

                    string spltxt = "Textures/splashUBM";
                    Texture2D splashTex = Resources.Load<Texture2D>(spltxt);
                    Show(isSimple: false, isLogarithmProgress: true,
                                isBackGrd: true, splashTex: splashTex);
                }
            }
        }
        /// <summary>
        /// Static, so these survive new instances. Once the first is set, DownloadAndShowUbmSplash
        /// returns at once.
        /// </summary>
        public static bool isBeachSplashWasShown;
        private static bool isBESsplashWasShown;
        private bool isPartnerBgrLoading;
        /// <summary>
        /// Shared by both splash coroutines and never reset by them, so a second run continues from
        /// where the first stopped.
        /// </summary>
        private float lineProgress;
        private float lineTimer;
        /// <summary>
        /// Last percent applied. Update only moves the bar when its curve exceeds this value.
        /// </summary>
        private float progressValue;
        private int iCountProgress;
        private bool isLogarithmProgress;

        public void TryShowBESsplash(Action callback)
        {
            // StartCoroutine cannot run on an inactive object, so the object is activated first.
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            StartCoroutine(ShowBESsplashIe(callback));
        }

        /// <summary>
        /// If the splash was already shown, nothing yields and the callback runs in the same frame.
        /// </summary>
        private IEnumerator ShowBESsplashIe(Action callback)
        {
            if (!isBESsplashWasShown)
            {
                string spltxt = "Textures/splashPBS";
                Texture2D splashTex = Resources.Load<Texture2D>(spltxt);
                // scrH still holds the value from the previous Show. If it is 0, this passes 0 and
                // Show falls back to its own position rules.
                Show(false, false, -scrH / 10f, isBackGrd: true, splashTex: splashTex);
                isBESsplashWasShown = true;
                float estTime = 0;
                isPartnerBgrLoading = true;
                // Every 2/40 = 0.05 s the bar gains 2.5 percent, reaching 100 from 0 in 2 s and
                // wrapping to 10 past 100. The loop ends after 2.5 s, and logarithmic mode is off
                // so Update does not compete.
                float progressStepN = 40f;
                while (true)
                {
                    lineTimer += Time.deltaTime;
                    if (lineTimer >= 2f / progressStepN)
                    {
                        lineTimer = 0;
                        lineProgress += 100f / progressStepN;
                        if (lineProgress > 100f)
                        {
                            lineProgress = 10f;
                        }
                        SetProgress(lineProgress);
                    }
                    estTime += Time.deltaTime;
                    if (estTime >= 2.5f)
                    {
                        break;
                    }
                    yield return null;
                }
                isPartnerBgrLoading = false;
            }
            // The overlay stays visible unless the main start finished with the home screen.
            if (CyvibexController.mainScript.didMainStartCompletedWithHome)
            {
                gameObject.SetActive(false);
            }
            callback?.Invoke();
        }

        public void DownloadAndShowUbmSplash(string beachId = null, bool isShowProgressByTimer = false, float delay = 0)
        {
            if (isBeachSplashWasShown)
            {
                return;
            }
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            if (delay > 0)
            {
                SetHidden(true);
            }
            StartCoroutine(DownloadUbmSplashIe(beachId, isShowProgressByTimer, delay));
        }

        /// <summary>
        /// Minimum display time: after a usable download, 4 s counted from its arrival; with no
        /// usable texture, 6 s at most, or 4 s once loading has finished. A cached file sets
        /// loadedFinish, so it also ends after 4 s.
        /// </summary>
        private IEnumerator DownloadUbmSplashIe(string beachId, bool isShowProgressByTimer, float delay)
        {
            bool textureReady = false;
            bool loadedFinish = false;
            float estTime = 0;
            if (delay > 0)
            {
                yield return new WaitForSeconds(delay);
                SetHidden(false);
            }
            isPartnerBgrLoading = true;
            if (string.IsNullOrEmpty(beachId))
            {
                beachId = Settings.PartnerId;
            } else
            {
                // Explicit ids are uppercased and stored as the partner id, so later path lookups
                // and DwnlSplashNewTs use the same casing.
                beachId = beachId.ToUpper();
                Settings.PartnerId = beachId;
            }
            string spltxtPth = GetUbmSplashPath(beachId);
            if (!Storage.FileExists(spltxtPth))
            {
                ShowUbmSplash(null);
                // Ids of 3 characters or fewer are not downloaded, so only the fallback shows, for
                // 4 s.
                if (beachId.Length > 3)
                {
                    Storage.GetTexture(spltxtPth, (beachTex) =>
                    {
                        // Textures of 4 pixels or less on a side count as failed loads. A valid
                        // one resets estTime so it stays on screen for the full 4 s.
                        if (beachTex.width > 4 && beachTex.height > 4)
                        {
                            textureReady = true;
                            estTime = 0f;
                            // The component may have been destroyed before the callback runs. It
                            // also skips showing once the overlay is inactive after the home start
                            // completed.
                            if (this != null && (gameObject.activeSelf || !CyvibexController.mainScript.didMainStartCompletedWithHome))
                            {
                                ShowUbmSplash(beachTex);
                            }
                        }
                        else
                        {
                            loadedFinish = true;
                        }
                    }, false, false, 0, false, 3);
                } else
                {
                    loadedFinish = true;
                }
            }
            else
            {
                Texture2D beachTex = Storage.GetTextureFromByte(Storage.ReadBytes(spltxtPth));
                ShowUbmSplash(beachTex);
                loadedFinish = true;
            }
            while (true)
            {
                if (isShowProgressByTimer)
                {
                    lineTimer += Time.deltaTime;
                    if (lineTimer >= 6f / progressStep)
                    {
                        lineTimer = 0;
                        lineProgress += 100f / progressStep;
                        if (lineProgress > 100f)
                        {
                            lineProgress = 10f;
                        }
                        SetProgress(lineProgress);
                    }
                }
                if (textureReady)
                {
                    if (estTime >= 4f)
                    {
                        break;
                    }
                }
                else
                {
                    if (estTime >= 6f || (loadedFinish && estTime >= 4f))
                    {
                        break;
                    }
                }
                estTime += Time.deltaTime;
                yield return null;
            }
            if (CyvibexController.mainScript.didMainStartCompletedWithHome)
            {
                gameObject.SetActive(false);
            }
            // Resets progress so the next Show or logarithmic run starts low again.
            progressValue = 0;
            isPartnerBgrLoading = false;
        }

        /// <summary>
        /// Must follow Show, since placement uses indLocalPos and padding. The first call creates
        /// the label even for empty text, 2.5 paddings above the bar.
        /// </summary>
        public void SetText(string text)
        {
            if (string.IsNullOrEmpty(text) && titleText != null)
            {
                titleText.text = string.Empty;
                return;
            }
            if (titleText == null)
            {
                titleText = UTextCreate.CreateUiTextGO(gameObject, "Title", true);
                titleText.transf.localPosition = new Vector3(0, indLocalPos.y + padding * 2.5f, -1);
                titleText.TextContainerSize = new Vector2(progressWidth * 0.8f, padding * 5f);
                titleText.color = Utils.ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.WarmGray];
                titleText.FontSize(23, 16);
            }
            titleText.text = text;
        }

        /// <summary>
        /// Calls made before the indicator exists are dropped without recording the value.
        /// </summary>
        public void SetProgress(float iPercent)
        {
            if (loadingIndicator == null)
            {
                return;
            }
            progressValue = iPercent;
            loadingIndicator.SetProgress(iPercent);

        }

        /// <summary>
        /// Each 0.1 s tick sets the percent to 20 times log10 of the tick count: 10 ticks give 20,
        /// 100 give 40, and 100000 give 100. Right after Show the bar holds at 10 until tick 4
        /// (about 12). At 100 the count restarts at 1, but the bar does not fall back because only
        /// larger values are applied.
        /// </summary>
        private void Update()
        {
            if (isLogarithmProgress)
            {
                targetTime -= Time.deltaTime;
                if (targetTime <= 0.0f)
                {
                    targetTime = 0.1f;
                    iCountProgress++;
                    float iPercent = Mathf.Log10((float)iCountProgress) * 20;
                    if (iPercent > progressValue)
                    {
                        SetProgress(iPercent);
                    }
                    if (iPercent >= 100)
                    {
                        iCountProgress = 1;
                    }
                }
            }
        }
    }
}
