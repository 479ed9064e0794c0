/*
 * Shows a single shared background picture behind lesson tasks. The Instance accessor lazily
 * creates one GameObject holding this component and keeps it in static fields, and DestroyGO tears
 * it down again. InitWithTask positions that object and picks an image path from the task or the
 * lesson. It requests the texture from storage only when the request differs from the one last
 * loaded; otherwise it marks loading done at once. The storage callback BackgroundTextureLoaded
 * builds a sized sprite quad and, if needed, a filler strip above it, then sets isBgTextureLoaded
 * so callers can poll that flag.
 */
using Cyvibex.Models.TaskParts;
using UnityEngine;

namespace Cyvibex.TaskScripts.Common
{
    /// <summary>
    /// Background image script is used in lessons to display background images.
    /// </summary>
    public class BackgroundImageScript : CyvibexController
    {
        /// <summary>
        /// Last task background that triggered a load; each new request is compared against it to
        /// decide whether a reload is needed.
        /// </summary>
        BackgroundImage bgImageScrt;
        Texture2D bgTexture;
        /// <summary>
        /// Cleared at the start of each InitWithTask and set true once that request finishes,
        /// whether or not a texture arrived.
        /// </summary>
        private bool bgTextureLoaded;
        /// <summary>
        /// Static and assigned only in CreateGO; InitWithTask moves this object, so Instance must
        /// have created it first.
        /// </summary>
        private static GameObject bgImageObj;

        public bool isBgTextureLoaded {
            get {
                return bgTextureLoaded;
            }
        }
        
        public static BackgroundImageScript instance;
        
        /// <summary>
        /// Creates the shared object on first access; after DestroyGO the next access builds a
        /// fresh one.
        /// </summary>
        public static BackgroundImageScript Instance {
            get {
                if(instance == null)
                {
                    instance = CreateGO().GetComponent<BackgroundImageScript>();
                }
                return instance;
            }
        }

        static GameObject CreateGO()
        {
            bgImageObj = new GameObject("SharedBackgroundImage", new System.Type[]{ typeof(BackgroundImageScript) });
            bgImageObj.transform.SetParent(oObjects.transform);
            return bgImageObj;
        }

        /// <summary>
        /// Unlike Instance, this never creates the object and yields null when none exists.
        /// </summary>
        public static GameObject isGameObject {
            get {
                return (instance != null) ? instance.gameObject : null;
            }
        }

        public static void DestroyGO()
        {
            if (instance != null && instance.gameObject != null)
            {
                Destroy(instance.gameObject);
                instance = null;
            }
        }

        void OnDestroy()
        {
        }

        /// <summary>
        /// Inits the with task.
        /// </summary>
        /// <param name='bgImage'>
        /// Bg image.
        /// </param>
        public void InitWithTask(BackgroundImage bgImage, Vector3 taskObjPos, Transform parentTrf = null, bool isNoBgImage = false)
        {
            // Only a null parent moves the object under the lesson scene; a given parentTrf leaves
            // the current parent as it is.
            if(parentTrf == null)
            {
                bgImageObj.transform.SetParent(_LessonScene.transform);
            }
            taskObjPos.z = -0.4f;
            bgImageObj.transform.localPosition = taskObjPos;

            // Reset first so callers polling isBgTextureLoaded wait for this request; with a null
            // image there is nothing to load, so it completes at once.
            bgTextureLoaded = false;
            if (bgImage == null)
            {
                bgTextureLoaded = true;
                mainScript.HideLoadingIndicatorSimple();
                return;
            }
            bool isDifBgImage = bgImage.Equals(bgImageScrt);
            var lesson = _LessonScene.lesson;
            // The task's own bgPath is used whenever set; the lesson's shared image, then its
            // general image, serve as fallbacks only when isNoBgImage is false.
            if (!string.IsNullOrEmpty(bgImage.bgPath) || ((!string.IsNullOrEmpty(lesson.sharedBgImagePath) || !string.IsNullOrEmpty(lesson.imagePath)) && !isNoBgImage))
            {
                string imgPath = !string.IsNullOrEmpty(bgImage.bgPath) ? bgImage.bgPath : (!string.IsNullOrEmpty(lesson.sharedBgImagePath) ? lesson.sharedBgImagePath : lesson.imagePath);
                // Reloads when nothing was loaded yet, when the path changed, or when the new
                // image object does not equal the stored one; otherwise the current texture stays
                // and loading completes immediately.
                if (bgImageScrt == null || imgPath != bgImageScrt.bgPath || !isDifBgImage)
                {
                    bgImageScrt = bgImage;
                    Cyvibex.IO.Storage.GetTexture(imgPath, BackgroundTextureLoaded, false, false);
                }
                else
                {
                    bgTextureLoaded = true;
                    mainScript.HideLoadingIndicatorSimple();
                }
            }
            else
            {
                bgTextureLoaded = true;
                mainScript.HideLoadingIndicatorSimple();
            }
        }

        public Texture2D BgTexture {
            get {
                return bgTexture;
            }
        }

        GameObject bgSprObj;
        Transform overlayTrf;
        void BackgroundTextureLoaded(Texture2D tex)
        {
            bgTexture = tex;

            // Unity's overloaded null check is true once this component is destroyed, which can
            // happen while the storage request is still pending.
            if (this == null)
            {
                Debug.LogWarning("Background image object has already been destroyed, doing nothing.");
                return;
            }

            Vector2 screenRes = new Vector2(ScreenWidth, ScreenHeight);
            if (bgTexture != null)
            {
                float bgImgHeight = bgTexture.height;
                float bgImgWidth = bgTexture.width;
                float texAspect = bgImgWidth / bgImgHeight;
                float yRatio = screenRes.y / bgImgHeight;
                float xRatio = screenRes.x / bgImgWidth;
                // The previous background and filler strip are destroyed first so repeated loads
                // do not stack sprites.
                if (bgSprObj != null)
                {
                    Destroy(bgSprObj);
                }
                if (overlayTrf != null)
                {
                    Destroy(overlayTrf.gameObject);
                }
                Vector2 posOffset = Vector2.zero;
                Vector3 bgSpriteSize;
                // scaleHeight sizes like the width fit (screen width, height scaled by the same
                // factor) and keeps the quad centred with no anchor offset.
                if (bgImageScrt.scaleHeight)
                {
                    bgSprObj = TaskUtils.CreateSpriteQuad(bgTexture, new Vector2(screenRes.x + 1, bgTexture.height * xRatio + 1));
                    bgSpriteSize = bgSprObj.AddComponent<BoxCollider>().size;
                }
                else
                {
                    // An empty fit value is written back as best, so the stored image keeps that
                    // choice for later loads.
                    if(string.IsNullOrEmpty(bgImageScrt.fit))
                    {
                        bgImageScrt.fit = "best";
                    }
                    if(bgImageScrt.fit == "width")
                    {
                        bgSprObj = TaskUtils.CreateSpriteQuad(bgTexture, new Vector2(screenRes.x + 1, bgTexture.height * xRatio + 1));
                    }
                    else if(bgImageScrt.fit == "height")
                    {
                        bgSprObj = TaskUtils.CreateSpriteQuad(bgTexture, new Vector2(bgTexture.width * yRatio + 1, screenRes.y + 1));
                    }
                    else if(bgImageScrt.fit == "stretch")
                    {
                        bgSprObj = TaskUtils.CreateSpriteQuad(bgTexture, new Vector2(screenRes.x + 1, screenRes.y + 1));
                    }
                    else
                    {
                        // Best fit covers the screen in one dimension: an image relatively wider
                        // than safeAspect is fitted to height, a narrower one to width. For
                        // example, a 2048x1024 texture on a 1500x1000 screen with safeAspect 1.5
                        // gives 2/1.5 ≈ 1.33, so height fit: about 2001 by 1001.
                        float imgAspectRatioCoef = (texAspect / safeAspect);
                        if (imgAspectRatioCoef >= 1f)
                        {
                            bgSprObj = TaskUtils.CreateSpriteQuad(bgTexture, new Vector2(bgTexture.width * yRatio + 1, screenRes.y + 1));
                        }
                        else
                        {
                            bgSprObj = TaskUtils.CreateSpriteQuad(bgTexture, new Vector2(screenRes.x + 1, bgTexture.height * xRatio + 1));
                        }
                    }
                    bgSpriteSize = bgSprObj.AddComponent<BoxCollider>().size;
                    // The box collider's size supplies the quad's measured size for anchoring.
                    posOffset = TaskUtils.PositionFromAnchor(bgImageScrt.anchor, new Vector2(ScreenWidth, ScreenHeight), bgSpriteSize);
                }
                bgSprObj.transform.SetParent(transform);
                bgSprObj.name = "background";
                bgSprObj.transform.localPosition = new Vector3(posOffset.x, posOffset.y, 0f);

                // When the sprite is shorter than the screen, a strip coloured from a pixel near
                // the texture's top-left corner fills from the sprite's top edge up to the unsafe
                // screen top.
                if (bgSpriteSize.y < ScreenHeight)
                {
                    int pw = (int)(padding / 4);
                    Texture2D overlayTex = TaskUtils.CreateTexture2x2(bgTexture.GetPixel(pw, (int)bgImgHeight - pw));
                    Vector2 overlayTrfSize = new Vector2(ScreenWidth + padding, ScreenHeightUnSafe / 2 - (posOffset.y + bgSpriteSize.y / 2 + objectsPosYoffset) + pw * 2);
                    overlayTrf = TaskUtils.CreateSpriteQuad(overlayTex, overlayTrfSize).transform;
                    overlayTrf.name = "bgdExTop";
                    overlayTrf.SetParent(transform);
                    overlayTrf.localPosition = new Vector3(0, ScreenHeight / 2 - overlayTrfSize.y / 2, -0.2f);
                }

                bgTextureLoaded = true;
                mainScript.HideLoadingIndicatorSimple();
                // Only a successfully loaded texture unloads the home background.
                UnloadHomeBackground();
            }
            else
            {
                // A null texture still marks the request finished but leaves any previous sprite
                // in place.
                bgTextureLoaded = true;
            }
            mainScript.HideLoadingIndicatorSimple();
        }
    }
}
