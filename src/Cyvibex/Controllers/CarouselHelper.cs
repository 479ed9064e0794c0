/*
 * Builds a ring of answer items under a parent area, then reads back which of them are selected.
 * CreateTaskCarousel stores the layout settings, derives a short name and a text for each answer,
 * and creates a CarouselController child. It then either loads textures through Storage or uses
 * the ones passed in; both paths end in SetCarousel, which creates the item objects, tags their
 * ItemAnim components, lays them out and hands them to the callback. When textures are loaded, the
 * controller is returned before its items exist, so callers must wait for the callback.
 * SelectCloud must come after the items are built: its coroutine waits for the spin animation,
 * joins the selected items' texts into answerText and reports it with two flags.
 */
using System;
using System.Collections.Generic;
using Cyvibex.IO;
using Cyvibex.Models;
using Cyvibex.Models.TaskParts;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.Controllers
{
    public class CarouselHelper: MonoBehaviour
    {
        //init
        public Answer[] answers;
        
        //radius and positions
        private GameObject clouds;
        /// <summary>
        /// Returned to the caller and used for layout; its GameObject is kept in clouds as the
        /// parent of every item.
        /// </summary>
        private CarouselController cloudsByCircle;
        /// <summary>
        /// Alpha given to new items, and reapplied to the 2D items' sprite colour on each selection
        /// pass.
        /// </summary>
        private float cloudAlfa = 0.7f;
        
        /// <summary>
        /// Filled by SetCarousel with one object per answer, in answer order; SelectCloudIe does
        /// nothing while it is null.
        /// </summary>
        protected GameObject[] answerObjects;
        /// <summary>
        /// For each answer, its first image text, or "ShortText" plus the index when it has none.
        /// </summary>
        protected string[] texShortNames;
        protected string[] answerTxts;
        /// <summary>
        /// Reset and rebuilt on every selection pass, then returned through the SelectCloud
        /// callback.
        /// </summary>
        protected string answerText = "";
        
        //pool
        protected bool choiceSingle;
        
        //positioning
        private TaskChooseAnswers.ItemType itemType;

        /// <summary>
        /// Requested radii: 3D layouts clamp them and 2D layouts ignore them.
        /// </summary>
        private float radiuseV;
        private float radiuseH;
        private float _itemHeight;

        //callbacks
        private Action<int, bool> OnClickUpEffect;
        
        
        private bool isCarousel3d;
        /// <summary>
        /// Final Z of the carousel, applied only once the items are laid out.
        /// </summary>
        private float cloudsZpos;
        /// <summary>
        /// Vertical placement as a percentage of the parent area height, used only in 3D.
        /// </summary>
        private float cloudsYpos;
        private float screenWidth;
        private float screenHeight;
        private Transform parentAreaTrf;
        private Vector2 parentAreaSize;

        
        /// <summary>
        /// parentTrf must carry a BoxCollider, because its size bounds the radii. Returns null when
        /// textures are to be loaded and any answer lacks an image path.
        /// </summary>
        public CarouselController CreateTaskCarousel(Transform parentTrf, bool is3d,bool choiceSingle, float cloudsZpos, float cloudsYpos, 
            float itemHeight, float radiuseV, float radiuseH, Answer[] answers, Texture2D[] textures, Texture2D[] hlTextures, Action<GameObject[]> callback = null)
        {

            this.choiceSingle = choiceSingle;
            _itemHeight = itemHeight;
            this.isCarousel3d = is3d;
            this.cloudsZpos = cloudsZpos;
            this.cloudsYpos = cloudsYpos;
            this.radiuseV = radiuseV;
            this.radiuseH = radiuseH;

            parentAreaTrf = parentTrf;
            parentAreaSize = parentTrf.GetComponent<BoxCollider>().size;
            screenWidth = CyvibexController.ScreenWidth;
            screenHeight = CyvibexController.ScreenHeight;

            this.answers = answers;
            texShortNames = new string[answers.Length];
            answerTxts = new string[answers.Length];
            for (var i = 0; i < answers.Length; i++)
            {
                if (answers[i].imageTexts != null && answers[i].imageTexts.Length > 0)
                {
                    texShortNames[i] = answers[i].imageTexts[0];
                }
                else
                {
                    texShortNames[i] = "ShortText" + i;
                }
                // An answer with empty text leaves a null entry, which SetCarousel copies into
                // ItemAnim.tag1.
                if (!string.IsNullOrEmpty(this.answers[i].text)) answerTxts[i] = this.answers[i].text;
            }
            
            //Create Clouds
            cloudsByCircle = CarouselController.CreateNewObj(parentTrf);
            clouds = cloudsByCircle.gameObject;
            
            //Clouds position z
            SetCloudsZPos(screenHeight * 0.5f);

            //Create content objects
            answerObjects = new GameObject[answerTxts.Length];

            // With no textures given, each answer's first image path is loaded; in 3D,
            // ItemsTexturesLoaded then loads the second path as highlight textures.
            if (textures == null)
            {
                var images = new string[answers.Length];
                
                for (var i = 0; i < answers.Length; i++)
                {
                    if (answers[i].imagePaths != null && answers[i].imagePaths.Length > 0)
                    {
                        images[i] = answers[i].imagePaths[0];
                    }
                }

                for (var i = 0; i < answers.Length; i++)
                {
                    // One missing path aborts the build, but the carousel object created above
                    // stays under parentTrf.
                    if (images[i] == null)
                    {
                        Debug.LogWarning("answers[i].imagePaths[0] = null , Quiting!");
                        return null;
                    }
                }
                // Returns before loading completes; layout continues in ItemsTexturesLoaded.
                Storage.GetTextures(images, tex => { ItemsTexturesLoaded(tex, callback); });
            }
            else
            {
                if (isCarousel3d)
                {
                    // The drag centre sits three quarters of an item height above the carousel's
                    // local Y.
                    var pos = new Vector2(0, clouds.transform.localPosition.y + _itemHeight * 0.75f);
                    // Each radius is clamped between 30 and half the area height (or half the
                    // screen width), then truncated; radiuseV 200 in a 300-high area gives 150.
                    var rv = (int) Mathf.Clamp(this.radiuseV, 30f, parentAreaSize.y / 2);
                    var rh = (int) Mathf.Clamp(this.radiuseH, 30f, screenWidth / 2);
                    SetCarousel(textures, hlTextures, pos, new Vector2(rh, rv), callback);
                }
                else
                {
                    var pos = new Vector2(0, parentAreaTrf.position.y);
                    // 2D radii ignore the requested values: at most 120 vertically and 160
                    // horizontally, less in small areas; a 420-wide screen gives rh = 420/3.5 =
                    // 120.
                    var rv = (int)Mathf.Min(120f, parentAreaSize.y / 2);
                    var rh = (int) Mathf.Min(160f, screenWidth / 3.5f);
                    SetCarousel(textures, null, pos, new Vector2(rh, rv), callback);
                }
            }
            
            return cloudsByCircle;
        }

        private void ItemsTexturesLoaded(Texture2D[]textures, Action<GameObject[]> callback)                        
        {
            if (isCarousel3d)
            {
                var images = new string[answers.Length];
                
                for (var i = 0; i < answers.Length; i++)
                {
                    // Answers with fewer than two image paths leave a null entry in the highlight
                    // path list.
                    if (answers[i].imagePaths != null && answers[i].imagePaths.Length > 1)
                    {
                        images[i] = answers[i].imagePaths[1];
                    }
                }
               
                // The closure captures the first-pass textures, so both sets reach SetCarousel
                // together.
                Storage.GetTextures(images, tex =>
                {
                    var pos = new Vector2(0, clouds.transform.localPosition.y + _itemHeight * 0.75f);
                    var rv = (int) Mathf.Clamp(this.radiuseV, 30f, parentAreaSize.y / 2);
                    var rh = (int) Mathf.Clamp(this.radiuseH, 30f, screenWidth / 2);
                    this.SetCarousel(textures, tex, pos, new Vector2(rh, rv), callback);
                });
            }
            else
            {
                var pos = new Vector2(0, parentAreaTrf.position.y);
                var rv = (int) Mathf.Min(120f, parentAreaSize.y / 2);
                var rh = (int) Mathf.Min(160f, screenWidth / 3.5f);
                this.SetCarousel(textures, null, pos, new Vector2(rh, rv), callback);
            }
        }

        private void SetCarousel(Texture2D[] textures, Texture2D[] hlTexture, Vector2 dragCentreShift, Vector2 radius, Action<GameObject[]> callback)
        {
            // Items come back in answer order; the loop below assumes there is at least one per
            // answer.
            SunItemBase[] objs = TaskUtils.CreateCloudsObjs(clouds.transform, texShortNames, answerTxts, textures, cloudAlfa, -55f, isCarousel3d, _itemHeight, hlTexture);
            for (var k = 0; k < answerObjects.Length; k++)
            {
                answerObjects[k] = objs[k].gameObject;
                // ItemAnim carries the index, the answer id and, in tag1, the answer text, which
                // SelectCloudIe reads back in 2D mode.
                answerObjects[k].GetComponent<ItemAnim>().itemId = k;
                answerObjects[k].GetComponent<ItemAnim>().idMark = answers[k].id;
                answerObjects[k].GetComponent<ItemAnim>().tag1 = answerTxts[k];
                if (isCarousel3d)
                {
                    // In 3D the item's own BoxCollider is turned off.
                    answerObjects[k].GetComponent<BoxCollider>().enabled = false;
                }
            }
            cloudsByCircle.SetRadiusAndPositions(objs, dragCentreShift, radius, choiceSingle, 150f, isCarousel3d, isCarousel3d);
            SetCloudsZPos(cloudsZpos);
            
            // The callback gets the same array that is kept in answerObjects.
            callback?.Invoke(answerObjects);
        }

        private void SetCloudsZPos(float posZ)
        {
            if (isCarousel3d)
            {
                // cloudsYpos is clamped to 0..100 and mapped from the bottom to the top of the
                // parent area: with height 400 and cloudsYpos 75, h = 300 - 200 = 100.
                var h = Mathf.Clamp(cloudsYpos, 0f, 100f) * parentAreaSize.y / 100 - parentAreaSize.y / 2;
                clouds.transform.localPosition = new Vector3(0f, h, posZ);
            }
            else clouds.transform.localPosition = new Vector3(0,0,posZ);
        }

        public void SelectCloud(bool isChoiceSingle, bool isLoadResult, int selIdx, Action<string, bool, bool> callback)
        {
            // Runs as a coroutine on this component, so the callback fires on a later frame.
            StartCoroutine(SelectCloudIe(isChoiceSingle, isLoadResult, selIdx, callback));
        }
        
        
        private IEnumerator<YieldInstruction> SelectCloudIe(bool isChoiceSingle, bool isLoadResult, int selIdx, Action<string, bool, bool> callback)
        {
            if (answerObjects != null)
            {
                answerText = "";
                // The items' parent holds the CarouselItem animation state, and that parent's
                // parent holds the CarouselController.
                CarouselItem carouselItemAnim =answerObjects[0].transform.parent.GetComponent<CarouselItem>();
                // When a saved single choice is restored, the circle animation flag is cleared and
                // the carousel jumps straight to selIdx, so the wait below ends at once.
                if (isLoadResult && isChoiceSingle)
                {
                    carouselItemAnim.animToCircle = false;
                    carouselItemAnim.transform.parent.GetComponent<CarouselController>().SetCarouselByItemIdx(selIdx);
                }
                if (isChoiceSingle)
                {
                    float elapsedTime = 0;
                    // Waits frame by frame until the animation flag clears, giving up after 10
                    // seconds of accumulated frame time.
                    while (carouselItemAnim.animToCircle)
                    {
                        elapsedTime += Time.deltaTime;
                        if (elapsedTime >= 10) break;//10 sec, stop anim
                        yield return null;
                    }
                    yield return new WaitForSeconds(0.01f);//The time for update
                }
                else
                {
                    yield return new WaitForSeconds(0.05f);//The time for update
                }

                // Reference item for OnClickUpEffect; it stays the first item if nothing below
                // replaces it.
                ItemAnim itemAnimR = answerObjects[0].GetComponent<ItemAnim>();
                string selAnswersStr = "";
                // True except when HandHelper.isAnimation is set outside auto-test; it gates the
                // select effect and both reporting flags.
                var charsCollidersOff = HandHelper.isInAutoTest || (!HandHelper.isInAutoTest && !HandHelper.isAnimation);
                for (var i = 0; i < answerObjects.Length; i++)
                {
                    ItemAnim itemAnim = answerObjects[i].GetComponent<ItemAnim>();
                    // 3D items are read through ItemAnim.text, 2D items through tag1.
                    var textL = isCarousel3d ? itemAnim.text : itemAnim.tag1;
                    if (!string.IsNullOrEmpty(textL))
                    {
                        // For single choice in 3D, answerText becomes the text of the selected
                        // item, or of the last one if several are selected.
                        if (isChoiceSingle && isCarousel3d)// only one selected
                        {
                            if (itemAnim.isSelected)
                            {
                                answerText = itemAnim.text;
                                itemAnimR = itemAnim;
                            }
                            else
                            {
                                answerText.Replace(textL, "");
                            }
                        }
                        else //putting all selected answers in one string
                        {
                            if (itemAnim.isSelected)
                            {
                                // Each selected item adds a line; multi-choice lines start with "-
                                // " and single-choice ones with a space, so selecting "A" and "B"
                                // gives "\n- A\n- B".
                                selAnswersStr = selAnswersStr + "\n" + (isChoiceSingle ? " " : "- ") + textL;
                                // In single choice the last selected item becomes the reference;
                                // in multi-choice, only the one at selIdx does.
                                if (isChoiceSingle || i == selIdx) itemAnimR = itemAnim;
                            }
                            else
                            {
                                answerText = answerText.Replace("\n" + (isChoiceSingle ? " " : "- ")  + textL, "");
                            }
                        }
                    }

                    //set items color
                    if (!isCarousel3d)
                        answerObjects[i].GetComponent<tk2dSlicedSprite>().color = new Color(1, 1, 1, cloudAlfa);

                    
                    if (charsCollidersOff)
                        answerObjects[i].GetComponent<CircleSprite>().SelectEffect(itemAnim.isSelected);


                    // Unselected 2D items move 5 units down Z on every pass, so repeated calls add
                    // up.
                    if (!itemAnim.isSelected && !isCarousel3d)
                    {
                        var posNew = answerObjects[i].transform.localPosition;
                        posNew.z -= 5;
                        answerObjects[i].transform.localPosition = posNew;
                    }
                }
                // A non-empty joined list replaces whatever answerText holds.
                if (selAnswersStr.Length > 0) answerText = selAnswersStr;
                
                bool isDragAndSelected =false;
                bool isLoadResults =false;
                if(charsCollidersOff)
                {
                    if (!isLoadResult)
                    {
                        // The effect fires for single choice, and for multi-choice only when the
                        // reference item is the one at selIdx.
                        if (isChoiceSingle || (itemAnimR.itemId == selIdx))
                        {
                            OnClickUpEffect?.Invoke(itemAnimR.itemId, false);
                        }
                        isDragAndSelected = true;
                    }
                    else
                    {
                        isLoadResults = true;
                    }
                }
                // isDragAndSelected is true for a live selection and isLoadResults for a restored
                // one; both stay false when charsCollidersOff is false.
                callback?.Invoke(answerText, isDragAndSelected, isLoadResults);
            }
        }
        
        /// <summary>
        /// Only one subscriber is kept; a new call replaces the previous one.
        /// </summary>
        public void SubscribeOnClickUpItemEffectEvent(Action<int, bool> callback)
        {
            OnClickUpEffect = callback;
        }
    }
}
