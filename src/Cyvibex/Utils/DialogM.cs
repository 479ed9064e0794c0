/*
 * Keeps a single modal dialog on screen over a fading overlay. The standard form stacks an
 * optional icon or custom objects, a title, a description and buttons; popup, checkbox and rating
 * forms are built separately. All state is static, so the one live DialogM component in instance
 * and fields such as shown, isHidden, _type, buttons and the two callbacks always describe
 * whichever dialog is on screen. A Show or Create call builds the panel, pauses the lesson through
 * OnShow and animates the panel in. The component's Update then polls the buttons each frame and
 * hands presses to the subscribed callback, or closes the dialog when none is set, while
 * ButtonsUpdate offers polling instead. DestroyObj slides the panel out, fades the overlay and
 * clears the shared state, and UpdateContent re-lays a shown standard dialog in place by walking a
 * negative offset down from the top and resizing the panel to the result.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using DG.Tweening;
using Cyvibex.Handlers;


using Cyvibex.TaskScripts.Common;
using static Cyvibex.TaskScripts.Common.TaskUtils;

namespace Cyvibex.Utils
{
    /// <summary>    /// This class present Modal Window, means it take all screen by overlay layer,
    /// user can interact only with this Modal Window while it exist.
    /// Modal window in geometrical center of screen, can be shown from top or from side of screen,
    /// have standard view and some additional types: popup and checkbox and singleton state of Modal Window.
    /// </summary>

    public class DialogM : CyvibexController 
    {
        /// <summary>
        /// One row for CreateCheckBoxDialog: id gets "Checkbox" appended to name the row and is
        /// passed back through the toggle subscription, text becomes the row label, and state true
        /// checks the box when it is created.
        /// </summary>
        public struct CbDialogItem
        {
            public string id;
            public string text;
            public bool state;
        }

        /// <summary>
        /// Kind of dialog now in instance. Every Show overload destroys a non-Default dialog before
        /// building its own, and DestroyInstance puts the value back to Default.
        /// </summary>
        private enum Type
        {
            Default,
            Popup,
            Checkbox,
            Rating
        }

        /// <summary>
        /// Buttons of the current dialog. Update and Modal_Update poll them every frame and report
        /// each button's Id. UpdateContent, CheckboxWindow and RatingDlg replace the array, and
        /// DestroyInstance sets it to null.
        /// </summary>
        static ButtonS_UI[] buttons;
        public static ButtonS_UI[] Buttons
        {
            get { return buttons; }
        }

        Vector2 dialogSize;
        /// <summary>
        /// Off-screen start position of the last dialog built; DestroyObj slides a top dialog back
        /// here and a side dialog to the mirrored x.
        /// </summary>
        static Vector3 initPos;
        /// <summary>
        /// acceleratedAnim halves the slide-in and overlay timings in InitInstance; woAnim places
        /// the panel with no tween and cuts the second overlay timing to 1%. DestroyInstance resets
        /// both, so they must be set again before each Show.
        /// </summary>
        public static bool acceleratedAnim;
        public static bool woAnim;
        #region Dialog settings

        /// <summary>
        /// Content size returned by the last layout in InitInstance; the public Size property
        /// exposes it.
        /// </summary>
        static Vector2 panelSize;
        /// <summary>
        /// Fade-out tween started by DestroyObj; DestroyIfHidding completes it so a pending hide
        /// finishes before a new dialog is built.
        /// </summary>
        static DG.Tweening.Tweener overlayTw;
        public static Vector2 Size
        {
            get { return panelSize; }
        }
        /// <summary>
        /// shown is set when a dialog is built and isHidden when its removal starts. isShown needs
        /// shown, not hidden and a live instance, so a dialog that is sliding out already counts as
        /// not shown.
        /// </summary>
        static bool shown = false;
        static bool showFromTop = false;
        static bool isHidden = false;

        /// <summary>
        /// Only one of the two is set at a time (see SubscribeToButtonClick); listCallback also
        /// receives the index of the centred custom object.
        /// </summary>
        static Action<int> callback;
        static Action<int, int> listCallback;
        /// <summary>
        /// Ticked by Update every frame. ArrangeObjs sets it when there is more than one custom
        /// object and clears it otherwise.
        /// </summary>
        static ScrollingHandler iconsScroller = null;
        /// <summary>
        /// While true, DestroyObj returns at once, so UnSubscribeToButtonClick and Modal_Update
        /// also leave the dialog, callbacks and pause in place.
        /// </summary>
        public static bool isPreventDestroy = false;
        static SunSprite dialogSpr;
        static SunSprite iconSpr;
        static Vector2 iconSizeDef;
        static GameObject prefabDialog;
        private static DialogM instance;
        static Type _type = Type.Default;
        static SunSprite dialogOverlay;

        /// <summary>
        /// Set by every string Show call. It makes the panel taller, forces a side slide-in and
        /// stacks custom objects vertically.
        /// </summary>
        static bool isVerticalScroll = false;
        /// <summary>
        /// Content source for the top of the dialog. UpdateContent checks icon type first, then
        /// customIcon, then customObjs; CleanDialog and DestroyInstance clear these.
        /// </summary>
        static List<GameObject> customObjs = null;
        static Texture2D customIcon = null;
        /// <summary>
        /// Popup close callback: PopupIe passes true when the timer ends and Update passes false
        /// when the popup is tapped.
        /// </summary>
        Action<bool> popupAction;
        /// <summary>
        /// When true, UpdateContent always stacks full-width buttons, even for two short titles.
        /// </summary>
        private static bool _verticalAlignment = false;
        #endregion

        #region DestroyDialog

        /// <summary>
        /// Destroy modal window and overlay, checked by <code>DialogM.isPreventDestroy</code>.
        /// </summary>
        /// <param name="immediately"> Destroy modal window immediately</param>
        public static void DestroyObj(bool immediately = false)
        {
            // With the flag set nothing is cleared, including the lesson pause.
            if (isPreventDestroy)
                return;
            
            // Callbacks are dropped first so presses made during the slide-out reach no caller.
            callback = null;
            listCallback = null;
            _selectedItemNum = -1;
            // The pause is lifted even when no dialog is shown.
            if (_LessonScene != null)
                _LessonScene.SetPauseTaskAndNavi(false);

            if (isShown())
            {
                // A top dialog returns to initPos. A side dialog started at x = -2·ScreenWidth and
                // leaves at +2·ScreenWidth, on the opposite side.
                Vector3 targetPos = showFromTop ? initPos : new Vector3(-initPos.x, initPos.y, initPos.z);
                if (immediately)
                {
                    // DestroyInstance also removes the overlay, so the fade below is skipped in
                    // this case.
                    DestroyInstance();
                }
                else
                {
                    // After a 0.35 s slide, the OnComplete callback destroys the panel and resets
                    // the shared state.
                    instance.transform.DOLocalMove(targetPos, 0.35f).OnComplete(() =>
                    {
                        DestroyInstance();
                    });
                }

                // The overlay fades over 0.3 s alongside the slide and is destroyed when the fade
                // ends.
                if (dialogOverlay != null && !immediately)
                    overlayTw = dialogOverlay.DoFade(0f, 0.3f, () =>
                    {
                        DestroyOverlay();
                    });
            }
            // Set even when nothing was shown, so isShown stays false until the next build.
            isHidden = true;
        }
        /// <summary>
        /// Resets every per-dialog static field and destroys the panel and the overlay. It ignores
        /// isPreventDestroy and is also what the Show overloads call to drop a popup, checkbox or
        /// rating dialog before building a standard one.
        /// </summary>
        static void DestroyInstance()
        {
            if (instance != null)
            {
                callback = null;
                listCallback = null;
                _selectedItemNum = -1;
                TaskUtils.DestroyTrf(instance.transform, false);
                shown = false;
                isHidden = false;
                buttons = null;
                acceleratedAnim = false;
                woAnim = false;
                customIcon = null;
                customObjs = null;
                _type = Type.Default;
                // The method ends with isHidden true, so isShown reports false until a new dialog
                // sets it back.
                isHidden = true;
            }
            // Runs even with no instance, so a leftover overlay is still removed.
            DestroyOverlay();
        }
        static void DestroyOverlay()
        {
            if ((dialogOverlay != null) && (dialogOverlay.transform != null))
            {
                TaskUtils.DestroyTrf(dialogOverlay.transform, false);
                dialogOverlay = null;
            }
        }
        /// <summary>
        /// When a hide is in progress, the panel's and overlay's pending tweens are completed so
        /// they finish before the caller builds a new dialog and reassigns instance and
        /// dialogOverlay.
        /// </summary>
        static void DestroyIfHidding()
        {
            if (isHidden)
            {
                if (instance != null)
                    instance.transform.DOComplete();
                if (overlayTw != null)
                    overlayTw.Complete();
            }
        }
        #endregion

        #region ShowFunctions
        /// <summary>
        /// Return true if Modal window is shown.
        /// </summary>
        public static bool isShown()
        {

            return !isHidden && shown && instance != null;
        }
        /// <summary>
        /// Stores the object list, then goes through the string overload with no icon type; only
        /// this overload passes isVertScroll on.
        /// </summary>
        public static bool Show(List<GameObject> customObjList, string title, string description, string[] buttonTitles, bool fromTop = false, bool verticalAlignment = false, bool isVertScroll = false)
        {
            // A popup, checkbox or rating dialog is removed first, so the list is shown in a new
            // standard dialog.
            if (_type != Type.Default)
                DestroyInstance();
            customObjs = customObjList;
            return Show(string.Empty, title, description, buttonTitles, fromTop, verticalAlignment, isVertScroll);
        }
        public static bool Show(GameObject customObj, string title, string description, string[] buttonTitles, bool fromTop = false, bool verticalAlignment = false)
        {

            if (_type != Type.Default)
                DestroyInstance();
            // A single object is wrapped in a one-item list so layout treats both overloads alike.
            customObjs = new List<GameObject>();
            customObjs.Add(customObj);
            return Show(string.Empty, title, description, buttonTitles, fromTop, verticalAlignment);
        }
        public static bool Show(Texture2D iconTexture, string title, string description, string[] buttonTitles, bool fromTop = false, bool verticalAlignment = false)
        {
            if (_type != Type.Default)
                DestroyInstance();
            // The texture takes the icon slot and is drawn as a rounded quad by UpdateContent.
            customIcon = iconTexture;
            return Show(string.Empty, title, description, buttonTitles, fromTop, verticalAlignment);
        }
        /// <summary>
        /// type picks the icon sprite "icon-" + type, and an empty type means no named icon. The
        /// method returns true in every case.
        /// </summary>
        public static bool Show(string type, string title, string description, string[] buttonTitles, bool fromTop = false, bool verticalAlignment = false, bool isVertScroll = false)
        {
            

            if (_type != Type.Default)
                DestroyInstance();
            // Assigned before InitDialog because the initial panel height and the slide direction
            // depend on it.
            isVerticalScroll = isVertScroll;
            // With no dialog shown, a new one is built; otherwise the shown standard dialog gets
            // its content replaced in place.
            if (!isShown())
            {
                // A dialog still sliding out is finished first so its callbacks do not act on the
                // new one.
                DestroyIfHidding();

                InitDialog(type, title, description, buttonTitles, fromTop, verticalAlignment);
            }
            else if (_type == Type.Default)
            {
                // The refresh keeps the existing panel, buttons container and text objects and
                // only re-lays them.
                UpdateContentConditions(title, description, buttonTitles, fromTop, verticalAlignment);
            }

            // Every string Show leaves the type as Default, which the next Show relies on to skip
            // DestroyInstance.
            _type = Type.Default;
            OnShow();
            HandHelper.AnimHelperStop(false);
            return true;
        }

        /// <summary>
        /// Set pause for all tasks and navigation.
        /// </summary>
        private static void OnShow()
        {
            // The pause set here is cleared by DestroyObj and by both popup close paths.
            if (_LessonScene != null)
                _LessonScene.SetPauseTaskAndNavi(true);
        }
        /// <summary>
        /// Depending on the conditions, update dialog content.
        /// </summary>
        private static void UpdateContentConditions(string title, string description, string[] buttonTitles, bool fromTop, bool verticalAlignment)
        {
            // A refresh through the list or texture overloads runs CleanDialog, which clears
            // iconType, so a named icon from the first Show is dropped in those cases; the plain
            // overload keeps it.
            if (customObjs != null)
                UpdateContent(customObjs, title, description, buttonTitles);
            else if (customIcon != null)
                UpdateContent(customIcon, title, description, buttonTitles);
            else
                UpdateContent(title, description, buttonTitles);
        }
        /// <summary>
        /// Clears listCallback so that Update calls only this one, with the pressed button's Id.
        /// </summary>
        public static void SubscribeToButtonClick(Action<int> action)
        {
            listCallback = null;
            callback = action;
        }

        /// <summary>
        /// Clears callback; this one receives the button Id and the index of the centred custom
        /// object, or -1 when none is centred.
        /// </summary>
        public static void SubscribeToButtonClick(Action<int, int> action)
        {
            callback = null;
            listCallback = action;
        }
        
        /// <summary>
        /// Destroy Modal window and removed callbacks, then set pause off.
        /// </summary>
        public static void UnSubscribeToButtonClick()
        {
            // Callbacks are cleared only as part of closing the dialog, so this does nothing while
            // isPreventDestroy is true.
            DestroyObj();
        }
        #endregion

        /// <summary>
        /// Runs on the component attached to the current panel.
        /// </summary>
        void Update()
        {
            // Drives custom-object scrolling only while ArrangeObjs has set a scroller.
            if (iconsScroller != null)
                iconsScroller.ScrollController();

            // A click that hits a collider named "Popup", the name CreatePopup gives its
            // background, closes the popup early. The panel slides up over 0.4 s, then the pause
            // is lifted, popupAction gets false and the object is destroyed. The return skips
            // button polling for that frame.
            if (Input.GetMouseButtonDown(0))
            {
                RaycastHit hit;
                if (Physics.Raycast(mainCamera.ScreenPointToRay(InputS.mousePosition), out hit, RayDistance)
                    && hit.collider != null 
                    && hit.collider.name == "Popup")
                {
                    TaskUtils.OverlayFadeOut(popupOverlay, 0.2f, null);
                    transform.DOLocalMoveY(ScreenHeight, 0.4f).OnComplete(() =>
                    {
                        if (_LessonScene != null)
                            _LessonScene.SetPauseTaskAndNavi(false);
                        if (popupAction != null)
                            popupAction(false);

                        if (gameObject != null)
                            Destroy(gameObject);
                    });
                    return;
                }
            }

            // With buttons null, i < null is false, so the loop does not run.
            for (int i = 0; i < buttons?.Length; i++)
            {
                if (buttons[i] != null && buttons[i].IsUpCheckOnce)
                {
                    // callback takes precedence over listCallback. With neither set, the first
                    // press closes the dialog and ends the loop, because DestroyObj is about to
                    // clear the array.
                    if (callback != null)
                        callback(buttons[i].Id);
                    else if (listCallback != null)
                        listCallback(buttons[i].Id, SelectedItemNum);
                    else
                    {
                        DestroyObj();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Return id of pressed button or -1.
        /// Destroy Modal window.
        /// </summary>
        public static int ButtonsUpdate()
        {
            // Polling alternative to the callbacks: it returns the Id of the first button
            // reporting a press and closes the dialog, or returns -1.
            return Modal_Update();
        }
        static int Modal_Update()
        {
            for (int i = 0; i < buttons?.Length; i++)
            {
                if (buttons[i].IsUpCheckOnce)
                {
                    int id = buttons[i].Id;
                    DestroyObj();
                    return id;
                }
            }
            return -1;
        }

        #region Content managment

        /// <summary>
        /// Descriptions longer than this many characters get a shorter title box, a 25-point
        /// description font and a tighter title height limit.
        /// </summary>
        public static int charCountTr = 100;
        private static string iconType = string.Empty;
        /// <summary>
        /// Spacing between horizontally arranged custom objects. ArrangeObjs recomputes it, and the
        /// SelectedItemNum getter uses it as the distance from centre that counts as selected.
        /// </summary>
        private static float customObjsStep = 180f;
        /// <summary>
        /// Call constructor Modal window.
        /// </summary>
        static void InitDialog(string type, string title, string description, string[] options, bool fromTop = false, bool verticalAlignment = false)
        {
            // Builds the panel sprite under objectsTrf at 80% of screen width and 65% of screen
            // height (90% for vertical scroll), attaches the DialogM component, adds the icon
            // sprite and hands off to InitInstance. The flags are set first so isShown is true as
            // soon as instance exists.
            shown = true;
            isHidden = false;

            //bg
            panelSize = new Vector2(0.8f * ScreenWidth, (isVerticalScroll? 0.9f:0.65f) * ScreenHeight);
            // This size is only a starting value; UpdateContent resizes the panel to its content.
            dialogSpr = SunSprite.CreateSpriteFromAtlas("DialogM", objectsTrf, panelSize, "ButtonIconsAtlas", "panelBorder",
                false, true);
            dialogSpr.Color = Color.white;
            showFromTop = fromTop;

            // From here on all static layout code works on this component and its transform.
            instance = dialogSpr.gameObject.AddComponent<DialogM>();
            instance.transform.localPosition = new Vector3(0f, panelSize.y * 0.5f, 500f);

            //icon
            iconSizeDef = new Vector2(80f, 80f);
            iconType = type;
            // With no type, the icon sprite is created without a sprite name; UpdateContent later
            // sets or hides it.
            string iconName = string.IsNullOrEmpty(iconType) ? string.Empty : "icon-" + iconType;
            //icons
            iconSpr = SunSprite.CreateSpriteFromCollection("Icon", instance.transform, iconSizeDef,
                "FrameCollection", iconName, true, false);
            // Children sit at negative y below the panel's top: UpdateContent lays content from y
            // 0 down to -height, and the panel is then placed at y = height/2.
            iconSpr.transform.localPosition = new Vector3(0f, -72f, -3f);

            #region Create title and description

            instance.InitInstance(type, title, description, options, verticalAlignment);
            #endregion
        }

        /// <summary>
        /// Lays out the content without tweening, then places the panel off screen and slides it to
        /// its resting position while the overlay fades in behind it.
        /// </summary>
        void InitInstance(string type, string title, string description, string[] buttonTitles, bool verticalAlignment = false)
        {
            _verticalAlignment = verticalAlignment;
            //content
            panelSize = UpdateContent(title, description, buttonTitles, false);
            // Vertically scrolling dialogs always come in from the side.
            if (isVerticalScroll)
                showFromTop = false;

            // Example with ScreenHeight 1000 and content height 600: a top dialog starts at y
            // 2100. A side dialog starts two screen widths to the left at y 300, its resting
            // height.
            if (showFromTop)
                initPos = new Vector3(0f, 1.5f * ScreenHeight + panelSize.y, dialogPosZ);
            else
                initPos = new Vector3(-ScreenWidth * 2, panelSize.y / 2f, dialogPosZ);

            // Overrides the position set in InitDialog so the tween starts off screen.
            transform.localPosition = initPos;

            Vector3 targetPos = new Vector3(0f, panelSize.y / 2f, initPos.z);
            // The slide takes 0.5 s normally and 0.25 s with acceleratedAnim.
            if (woAnim)
                transform.localPosition = targetPos;
            else
                transform.DOLocalMove(targetPos, (0.5f * (acceleratedAnim ? 0.5f : 1f))).SetEase(Ease.OutSine);

            // The overlay shares the dialog's parent and sits one z unit behind the dialog's
            // current z. Both timing arguments are halved by acceleratedAnim, and woAnim cuts the
            // second one to 1%.
            dialogOverlay = TaskUtils.OverlayFadeIn(transform.parent, transform.localPosition.z + 1, 
                (0.52f * (acceleratedAnim ? 0.5f : 1f)), (0.3f * (woAnim ? 0.01f : acceleratedAnim ? 0.5f : 1f)));
        }

        /// <summary>
        /// The public content-swapping overloads run CleanDialog first, which removes the previous
        /// object list and masks and clears the icon settings, and then install the new source. By
        /// default they tween the panel to its new size.
        /// </summary>
        public static Vector2 UpdateContent(List<GameObject> customObjList, string title, string description, string[] buttonTitles, bool updateDialogPosition = true) 
        {
            CleanDialog();
            customObjs = customObjList;
            return UpdateContent(title, description, buttonTitles, updateDialogPosition);
        }
        public static Vector2 UpdateContent(GameObject customObj, string title, string description, string[] buttonTitles, bool updateDialogPosition = true)
        {
            CleanDialog();
            customObjs = new List<GameObject>();
            customObjs.Add(customObj);
            return UpdateContent(title, description, buttonTitles, updateDialogPosition);
        }
        public static Vector2 UpdateContent(Texture2D iconTexture, string title, string description, string[] buttonTitles, bool updateDialogPosition = true)
        {
            CleanDialog();
            customIcon = iconTexture;
            return UpdateContent(title, description, buttonTitles, updateDialogPosition);
        }
        /// <summary>
        /// Lays the content out top-down. topOffset starts at 0 and drops by each element's height
        /// and the gaps between them, and the final height is -topOffset. With no instance it
        /// returns Vector2.zero.
        /// </summary>
        public static Vector2 UpdateContent(string title, string description, string[] buttonTitles, bool updateDialogPosition = true)
        {
            if (instance == null)
                return Vector2.zero;

            #region Settings
            float topOffset = 0;
            Vector3 currPos = Vector3.zero;
            // The current panel width is kept and only the height is recomputed, except that
            // vertical scroll widens the panel to 95% of screen width.
            Vector2 contentSize = dialogSpr.Size;
            
            ISunText titleSpr;
            Transform trf;

            ISunText desctiptionSpr;

            // Starts from the icon position so the custom-icon branch keeps its x and only moves
            // y.
            currPos = iconSpr.transform.localPosition;
            currPos.z = -1;

            Transform btnsContainerTrf;
            #endregion

            #region Icon create
            //icon
            if ((iconType != string.Empty) && (iconSpr != null))
            {
                // A named icon is enlarged to 88×88 and topOffset is set to its bottom edge; with
                // the icon at y -72 that gives -116.
                iconSpr.gameObject.SetActive(true);
                iconSpr.SetSprite("icon-" + iconType);
                iconSpr.Size = iconSizeDef * 1.1f;
                topOffset = iconSpr.transform.localPosition.y - iconSpr.Size.y * 0.5f;

            }
            else if (customIcon != null)
            {
                // A custom texture is drawn as a rounded 128×128 quad on the icon object, with its
                // collider sized to match. It is centred 64 + 3·padding below the top, and
                // topOffset is set to its bottom at -128 - 3·padding.
                iconSpr.gameObject.SetActive(true);
                Vector2 texturePixelSize = new Vector2(128, 128);
                
                CreateSpriteQuadRounded(customIcon, texturePixelSize, iconSpr.gameObject, "", 0.3f);
                iconSpr.GetComponent<BoxCollider>().size = texturePixelSize;

                currPos.y = -texturePixelSize.y * 0.5f - 3 * padding;
                iconSpr.transform.localPosition = currPos;

                topOffset = currPos.y - texturePixelSize.y * 0.5f;
            }
            else if (customObjs != null && customObjs.Count > 0)
            {
                // Custom objects replace the icon. topOffset becomes the arranged height below the
                // top plus three paddings.
                iconSpr.gameObject.SetActive(false);

                if (isVerticalScroll)
                {
                    contentSize = new Vector2(ScreenWidth * 0.95f, contentSize.y);
                    dialogSpr.Size = contentSize;
                }

                float selNum = 0;
                topOffset = -ArrangeObjs(customObjs, (int)selNum);
                topOffset -= 3 * padding;
                // The setter moves the scroller only when there are at least three objects, and
                // ArrangeObjs always creates a scroller in that case; smaller lists are left where
                // they were placed.
                SelectedItemNum = 2;
            }
            #endregion

            // One padding separates the top content from the title.
            topOffset -= 1f * padding;

            #region Allocate size for text containers

            // Text boxes span the panel width minus two paddings on each side.
            float textWidth = contentSize.x - 4f * padding;

            #endregion

            //Title
            trf = instance.transform.Find("Title");
            // An existing Title child is reused so a refresh updates it; an empty title destroys
            // any existing one.
            if (!string.IsNullOrEmpty(title))
            {
                if (trf == null)
                {
                    titleSpr = UTextCreate.CreateUiTextGO(instance.gameObject, "Title", true);
                    titleSpr.alignment = TextAnchor.UpperCenter;
                    titleSpr.Pivot = new Vector2(0.5f, 1);
                    titleSpr.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
                    // The box is 5 paddings high for long descriptions and 9 otherwise. It is set
                    // only when the text is created, so a reused title keeps its first box.
                    titleSpr.TextContainerSize = new Vector2(textWidth, padding * ((description.Length > charCountTr) ? 5 : 9));
                    titleSpr.FontSize(40,26);
                }
                else
                {
                    titleSpr = trf.GetComponent<ISunText>();
                }
                currPos = titleSpr.transf.localPosition;
                currPos.y = topOffset;
                currPos.z = -1;
                titleSpr.transf.localPosition = currPos;

                // Trailing newlines and spaces are trimmed so they do not add height.
                titleSpr.text = title.TrimEnd(new char[] { '\n', ' ' }); 

                // For long descriptions the title shrinks until it fits 22% of screen height when
                // there is neither an icon nor custom objects, or 12% otherwise.
                if (description.Length > charCountTr)
                    DecreaseFontSize(titleSpr, ((!iconSpr.gameObject.activeSelf && !(customObjs?.Count > 0)) ? 0.22f : 0.12f) * ScreenHeight);
                topOffset -= titleSpr.preferredHeight;
                topOffset -= padding * 2;

            }
            else if (trf != null)
            {
                GameObject.Destroy(trf.gameObject);
            }


            //Description
            string[] words = description.Split(new char[] { ' ', TextUtils.hairSpaceChar }, System.StringSplitOptions.RemoveEmptyEntries);
            string maxWordLength = string.Empty;
            for (int i = 0; i < words.Length; i++)
            {
                if (words[i].Length > maxWordLength.Length)
                    maxWordLength = words[i];
            }

            desctiptionSpr = null;
            // The description text is reused the same way as the title, but its box and font are
            // reset on every layout.
            if (!string.IsNullOrEmpty(description))
            {
                trf = instance.transform.Find("Description");
                if (trf == null)
                {
                    desctiptionSpr = UTextCreate.CreateUiTextGO(instance.gameObject, "Description", true);
                    desctiptionSpr.Pivot = new Vector2(0.5f, 1);
                    desctiptionSpr.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
                }
                else
                {
                    desctiptionSpr = trf.GetComponent<ISunText>();
                }
                desctiptionSpr.TextContainerSize = new Vector2(textWidth, padding * 5);
                // Long descriptions start at 25 points and others at 35; DecreaseFontSize may
                // shrink them further.
                desctiptionSpr.FontSize(description.Length > charCountTr ? 25 : 35);

                desctiptionSpr.alignment = TextAnchor.UpperCenter;

                currPos = desctiptionSpr.transf.localPosition;
                currPos.y = topOffset;
                currPos.z = -1;

                desctiptionSpr.transf.localPosition = currPos;

                // Link handling applies when the text contains "{http" and a "}" anywhere. Link
                // text is coloured blue, and any link action also closes the dialog through
                // DestroyObj.
                bool isLinkText = description.IndexOf("{http") > -1 && description.IndexOf("}") > -1;
                if (isLinkText)
                    desctiptionSpr.TextLinkColor = ColorUtils.ColorToHex(Color.blue, true);


                // Hair spaces also count as word separators in the split above, and are shown as
                // ordinary spaces.
                description = description.Replace(TextUtils.hairSpaceChar, ' ');
                desctiptionSpr.text = description.TrimEnd(new char[] { '\n', ' ' });
                if (isLinkText)
                {
                    desctiptionSpr.NotBoxColliderForAllTextOnTextLink = true;
                    TextUtils.TrySetHttpLinkForText(desctiptionSpr, () => { DestroyObj(); });
                }

                // The description may take at most 45% of screen height before its font is
                // reduced.
                DecreaseFontSize(desctiptionSpr, 0.45f * ScreenHeight);

                float descriptionRenderWidth = desctiptionSpr.renderedWidth;
                // A short text gets a box only as wide as its rendered width instead of the full
                // text width.
                if (descriptionRenderWidth < textWidth)
                {
                    desctiptionSpr.TextContainerSize = new Vector2(descriptionRenderWidth,
                    desctiptionSpr.TextContainerSize.y);
                }

                topOffset -= desctiptionSpr.preferredHeight + padding * 1.5f;

            }
            else
            {
                // With no description, one padding of the earlier gap is given back.
                topOffset += padding;
            }

            // Buttons from the previous layout are destroyed before the new set is built.
            for (int i = 0; buttons != null && i < buttons.Length; i++)
            {
                if (buttons[i] != null && buttons[i].gameObject != null)
                    Destroy(buttons[i].gameObject);
            }


            //buttons
            Vector2 buttonSize = new Vector2(230, 60);
            // Buttons are 230×60. btnsLineWidth sums a side-by-side row and btnsLineHeight sums a
            // stacked column, so only one of them grows.
            float btnsLineWidth = 0;
            float btnsLineHeight = 0;

            // With null titles no buttons are built and the previous array keeps its entries.
            if (buttonTitles != null)
            {
                buttons = new ButtonS_UI[buttonTitles.Length];
                // Moves topOffset down to the centre line of the first button.
                topOffset -= buttonSize.y * 0.5f;
                string longest = "";


                // Finds the longest non-empty title, which decides whether the buttons fit on one
                // line.
                for (int i = 0; i < buttonTitles.Length; i++)
                {
                    string currTitle = buttonTitles[i];
                    if (string.IsNullOrEmpty(currTitle))
                        continue;

                    if (currTitle.Length > longest.Length)
                        longest = currTitle;
                }
                // One line needs at most two titles, none longer than 12 characters, and no forced
                // vertical alignment; for example ["Cancel", "OK"] passes, while a 15-character
                // title or three buttons are stacked.
                bool oneLine = buttonTitles.Length <= 2 && longest.Length <= 12 && !_verticalAlignment;

                // The container is reused between layouts and its scale is reset, since a previous
                // row may have shrunk it.
                btnsContainerTrf = instance.transform.Find("Buttons Container");
                if (btnsContainerTrf == null)
                {
                    GameObject go = new GameObject("Buttons Container");
                    btnsContainerTrf = go.transform;
                    btnsContainerTrf.SetParent(instance.transform);
                }

                btnsContainerTrf.localScale = Vector3.one;

                // Custom objects push the buttons 14 units further forward so they draw in front
                // of them.
                btnsContainerTrf.localPosition = new Vector3(0, topOffset,
                    (-1f) - (customObjs != null && customObjs.Count > 0 ? 14f : 0f));

                string lbl = "Button_";
                ISunText[] btnLabels = new ISunText[buttonTitles.Length];
                // Starts high and ends as the smallest label size, which is then applied to every
                // label so all buttons read alike.
                int sameFontSize = 100;

                for (int i = 0; i < buttonTitles.Length; i++)
                {

                    // Empty titles become "Button i" and are written back into the caller's array.
                    if (buttonTitles[i] == string.Empty)
                        buttonTitles[i] = $"Button {i}";

                    // The creation position is replaced below in both layout branches.
                    buttons[i] = ButtonS_UI.CreateButtonS(instance.transform, new Vector3(0f, -contentSize.y * 0.5f + buttonSize.y, -1f),
                        ButtonTypes.NoIcon,
                        buttonSize, ButtonColors.Blue, buttonTitles[i]);
                    buttons[i].name = lbl + i;
                    buttons[i].transform.SetParent(btnsContainerTrf);
                    // Id is the index in buttonTitles and is what callbacks and ButtonsUpdate
                    // report.
                    buttons[i].Id = i;

                    btnLabels[i] = buttons[i].GetComponentInChildren<ISunText>();

                    // A single button fails the count check and is stacked at full width. For two
                    // buttons the centres are x 115 and 345 + padding, and each adds 230 +
                    // padding/2 to the row width used for centring.
                    if (oneLine && buttonTitles.Length > 1)
                    {
                        if (i == 0)
                        {
                            currPos = buttons[i].transform.localPosition;
                            currPos.x = buttonSize.x / 2f;
                            currPos.z = currPos.y = 0;
                            buttons[i].transform.localPosition = currPos;
                        }
                        else if (i == 1)
                        {
                            currPos = buttons[i].transform.localPosition;
                            currPos.x = buttonSize.x * i + padding + buttonSize.x / 2f;
                            currPos.z = currPos.y = 0;
                            buttons[i].transform.localPosition = currPos;
                        }
                        btnsLineWidth += buttonSize.x + padding * 0.5f;
                    }
                    else
                    {
                        // Both aspect cases use the same 85% of panel width; the label box is 90%
                        // of the button size.
                        buttons[i].ButtonWidth = contentSize.x * (safeAspect > 0.6f ? 0.85f : 0.85f);
                        buttons[i].ButtonTextObj.TextContainerSize = buttons[i].Size * 0.9f;

                        btnLabels[i].FontSize(30,10);

                        // Each stacked button sits below the previous one by its height plus one
                        // padding.
                        buttons[i].transform.localPosition = new Vector3(0f, -btnsLineHeight, 0);
                        btnsLineHeight += buttons[i].Size.y + padding;
                    }

                    if (btnLabels[i].fontSize < sameFontSize)
                        sameFontSize = (int)btnLabels[i].fontSize;
                }

                foreach (ISunText item in btnLabels) { item.FontSize(sameFontSize); }
                
                // A row wider than the panel minus five paddings is scaled down uniformly; the
                // width is scaled too so the centring below uses the drawn size.
                float dialogWidth = contentSize.x - 5f * padding;
                if (btnsLineWidth > dialogWidth)
                {
                    float scale = dialogWidth / btnsLineWidth;
                    btnsContainerTrf.localScale = new Vector3(scale, scale, 1);
                    btnsLineWidth *= scale;
                }

                // A row moves topOffset by the lower half of the button plus two paddings, and a
                // column by its full height.
                if (btnsLineHeight == 0)
                {
                    topOffset -= buttonSize.y * 0.5f;
                    topOffset -= padding * 2;
                }
                else
                {
                    topOffset -= btnsLineHeight;
                }

                currPos = btnsContainerTrf.localPosition;
                // The container is shifted left by half the row width to centre the row; a column
                // has width 0 and stays at x 0.
                btnsContainerTrf.localPosition = new Vector3(-btnsLineWidth * 0.5f, currPos.y, currPos.z);
            }
            else if (desctiptionSpr != null)
            {
                // With no buttons, extra space equal to the description's scaled height minus 1.2
                // paddings is added below it.
                topOffset -= desctiptionSpr.preferredHeight * desctiptionSpr.transf.localScale.y
                           - padding * 1.2f;
            }

            // The height covers everything from the top down to the final offset.
            contentSize.y = -topOffset;

            if (updateDialogPosition)
            {
                // The size and the position are tweened together over 0.2 s, so the panel stays
                // centred at y = height/2 while it grows or shrinks.
                DOTween.To(() => dialogSpr.Size, (x) => dialogSpr.Size = x, contentSize, 0.2f);
                Vector3 targetPos = new Vector3(0f, contentSize.y / 2f, dialogPosZ);
                instance.transform.DOLocalMove(targetPos, 0.2f);
            }
            else
                dialogSpr.Size = contentSize;

            // InitInstance stores this value as panelSize.
            return contentSize;
        }
        /// <summary>
        /// Lowers the font by 3 points per step, for at most 8 steps, while the rendered height
        /// exceeds the limit and the size is above 10. For example 35 can fall to 11, each step
        /// reading the height produced by the previous size.
        /// </summary>
        private static void DecreaseFontSize(ISunText text, float desiredHeight)
        {
            float fontsize = text.fontSize;
            for (int i = 0; i < 8; i++)
            {
                if (text.renderedHeight > desiredHeight && fontsize > 10)
                    text.FontSize(fontsize -= 3);
                else
                    break;
            }
        }

        /// <summary>
        /// Clear objetcs list and customIcon values. Destroy objetcs list tranform.
        /// </summary>
        static void CleanDialog()
        {
            // The icon settings are always cleared; the object list and both scroll masks are
            // removed only when custom objects are set.
            iconType = string.Empty;
            customIcon = null;
            if (customObjs != null && instance != null)
            {
                Transform objsList = instance.transform.Find("ObjsList");
                if (objsList != null)
                    GameObject.Destroy(objsList.gameObject);

                if (instance != null)
                {
                    objsList = instance.transform.Find("leftMask");
                }
                if (objsList != null)
                    GameObject.Destroy(objsList.gameObject);

                if (instance != null)
                {
                    objsList = instance.transform.Find("rightMask");
                }
                if (objsList != null)
                    GameObject.Destroy(objsList.gameObject);
            }
        }
        #endregion

        #region CustomObjsController
        /// <summary>
        /// Arrange list of objects, move objects with finger is standart. 
        /// Return amount of objects widhth for own step scroll params.
        /// Return vertical scrolling paramaters when isVertScroll is TRUE.
        /// </summary>
        static float ArrangeObjs(List<GameObject> ol, int selNum = 0)
        {
            // Moves each object under a new ObjsList parent and measures it by its largest child
            // BoxCollider times the object's scale. Horizontal mode scales the object so its
            // smaller side is at most 152, places it at index × step and returns the tallest
            // scaled height. Vertical mode stacks the objects downward and returns 70% of screen
            // height.
            Vector2 controllerSize = dialogSpr.Size;
            // For example, a 400-wide panel gives a step of 176; narrower or wider panels are held
            // between 165 and 190.
            customObjsStep = Mathf.Clamp(controllerSize.x * 0.44f, 165f, 190f);
            //parant tranform
            Transform objsListTrf = new GameObject("ObjsList").transform;
            selNum = Mathf.Clamp(selNum, 0, ol.Count - 1);
            float heightArranged = 1f;
            for (int i = 0; i < ol.Count; i++)
            {
                ol[i].transform.SetParent(objsListTrf);
                // Horizontal mode resets each scale to 1 before measuring, while vertical mode
                // keeps the caller's scale.
                if (!isVerticalScroll)
                    ol[i].transform.localScale = Vector3.one;

                Vector2 objSize = Vector2.zero;
                BoxCollider[] objsCollArr = ol[i].GetComponentsInChildren<BoxCollider>();
                foreach (BoxCollider bc in objsCollArr)
                {
                    float cSizeY = bc.size.y * ol[i].transform.localScale.y;
                    float cSizeX = bc.size.x * ol[i].transform.localScale.x;
                    if (cSizeY > objSize.y) objSize.y = cSizeY;
                    if (cSizeX > objSize.x) objSize.x = cSizeX;
                }

                if(isVerticalScroll)
                {
                    // Each object sits (index + 1) times 1.1 of its own height below the top.
                    ol[i].transform.localPosition = new Vector3(0f, -(i + 1) * objSize.y * 1.1f, -1f);
                    heightArranged = ScreenHeight * 0.7f;
                }
                else
                {
                    float objSizeMinVal = 152f;
                    // For a 300×200 object the height is the smaller side, so the factor is
                    // 152/200 = 0.76 and the object becomes 228×152; objects whose smaller side is
                    // 152 or less are not scaled.
                    float scaleKoef = objSize.y > objSize.x
                                    ? objSize.x > objSizeMinVal ? objSizeMinVal / objSize.x : 1f
                                    : objSize.y > objSizeMinVal ? objSizeMinVal / objSize.y : 1f;

                    ol[i].transform.localScale *= scaleKoef;
                    heightArranged = objSize.y * scaleKoef > heightArranged
                                   ? objSize.y * scaleKoef: heightArranged;
                    ol[i].transform.localPosition = new Vector3(i * customObjsStep, 0f, 0f);
                }
            }

            objsListTrf.SetParent(instance.transform);
            // A horizontal row is centred half its tallest height plus 2.3 paddings below the top,
            // and the list is placed slightly in front of the panel.
            objsListTrf.localPosition = new Vector3(0f, isVerticalScroll? 0f
                                                                        : -heightArranged / 2f - 2.3f * padding,
                                                        -padding * 0.7f);
            // Scrolling is set up only for more than one object; a single object stays fixed and
            // the scroller is cleared.
            if (ol.Count > 1)
            {
               ScrollingHelper sc = objsListTrf.gameObject.AddComponent<ScrollingHelper>();
                if (isVerticalScroll)
                {
                    iconsScroller = sc.SetScrollController(
                        DirectionMode.Vertical,
                        new Vector2(controllerSize.x, heightArranged),
                        true,
                        true, padding,0);
                }
                else
                {
                    iconsScroller = sc.SetScrollController(
                        DirectionMode.Horizontal,
                        new Vector2(controllerSize.x, 200f),
                        false,
                        true, controllerSize.x / 2,
                        customObjsStep);

                    // The two masks are three screen widths wide; their inner edges sit 1.2
                    // paddings inside the panel's left and right edges, so objects scrolled past
                    // those edges are hidden.
                    Vector2 maskSize = new Vector2(3 * ScreenWidth, 200f);

                    Vector3 maskPos = objsListTrf.localPosition;
                    maskPos.x = -controllerSize.x / 2f + 1.2f * padding - maskSize.x / 2f;
                    maskPos.z = 0;
                    Cyvibex.TaskScripts.Common.TaskUtils.CreateTK2DMask("leftMask", instance.transform, maskSize,
                        maskPos, 15, tk2dBaseSprite.Anchor.MiddleCenter, true);
                    maskPos.x = -maskPos.x;
                    Cyvibex.TaskScripts.Common.TaskUtils.CreateTK2DMask("rightMask", instance.transform, maskSize,
                        maskPos, 15, tk2dBaseSprite.Anchor.MiddleCenter, true);
                }
            }
            else
                iconsScroller = null;

            return heightArranged;
        }

        /// <summary>
        /// Written by DestroyObj, DestroyInstance and the setter; the getter does not read it and
        /// computes the selection from positions.
        /// </summary>
        static int _selectedItemNum = -1;
        //property get and set
        static int SelectedItemNum
        {
            get
            {
                // Returns the first object whose world x is within one step of 0, which is the one
                // centred on screen; for example, with a step of 176 an object at x 40 is chosen.
                // It returns -1 when there is none.
                if ((customObjs != null) && customObjs.Count > 0)
                {
                    for (int i = 0; i < customObjs.Count; i++)
                    {
                        if ((customObjs[i] != null) &&
                        (Mathf.Abs(customObjs[i].transform.position.x) < customObjsStep))
                            return i;
                    }
                }

                return -1;
            }

            set
            {
                // Values not below the object count are ignored; otherwise the scroller animates
                // to value × step over 0.3 s.
                if ((customObjs != null) && customObjs.Count > value)
                {
                    _selectedItemNum = value;
                    iconsScroller.AnimToPos(new Vector2(value * customObjsStep,0), 0.3f, false, Ease.Linear);
                }
            }
        }

        #endregion

        #region PopupW dialog

        /// <summary>
        /// Show popup window that close by tap.
        /// Disable BackButtonExitButton and tak all Screen.
        /// </summary>
        public static void CreatePopup(Transform parentTrf,
            Vector2 size, string msg, float duration = 2f, Action<bool> callback = null)
        {
            // Built only when no dialog is shown. The background is named "Popup", which is what
            // Update's tap check looks for. It starts just above the screen and takes the Popup
            // type, so the next Show destroys it before building a standard dialog.
            if (!isShown())
            {
                DestroyIfHidding();
                SunSprite bgSpr = SunSprite.CreateSpriteFromAtlas("Popup", parentTrf,
                    size, "ButtonIconsAtlas", "panelCircle", false, true);

                _type = Type.Popup;
                shown = true;
                isHidden = false;

                instance = bgSpr.gameObject.AddComponent<DialogM>();
                instance.transform.localPosition = new Vector3(0f, ScreenHeight / 2f
                                                              + size.y / 2f, dialogPosZ);
                instance.PopupWindow(size, msg, duration, callback);
                OnShow();
            }
        }

        Coroutine _PopupCoroutine;

        #region Popup1
        /// <summary>
        /// Adds a centred caption covering 75% of the popup size, slides the popup to 14% of screen
        /// height over 0.25 s and then starts the timer. The this == null check stops the start if
        /// the popup was destroyed during the slide.
        /// </summary>
        void PopupWindow(Vector2 size, string msg, float duration, Action<bool> callback)
        {
            //Message
            ISunText msgLabel = UTextCreate.CreateUiTextGO(transform.gameObject, "Caption", false);
            msgLabel.TextContainerSize = new Vector2(size.x * 0.75f, size.y * 0.75f);
            msgLabel.EnableCanvas = true;
            msgLabel.canvasOverrideSorting = true;
            msgLabel.FontSize(45,10);
            msgLabel.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
            msgLabel.transf.localPosition = new Vector3(0f, 0f, -1f);
            msgLabel.alignment = TextAnchor.MiddleCenter;
            msgLabel.text = msg;

            popupAction = callback;

            transform.DOLocalMoveY(0.14f * ScreenHeight, 0.25f).SetEase(Ease.OutSine).OnComplete(() =>
            {
                if (this == null)
                    return;
                if (_PopupCoroutine != null)
                    StopCoroutine(_PopupCoroutine);
                StartCoroutine(PopupIe(duration));
            });

            // Kept in a static field so both the tap handler in Update and PopupIe can fade it
            // out.
            popupOverlay = TaskUtils.OverlayFadeIn(transform.parent, transform.localPosition.z + 1, 0.4f, 0.5f);
        }
        static SunSprite popupOverlay;
        /// <summary>
        /// After the delay, fades the overlay and slides the popup up. It stops if the overlay is
        /// gone or the component has already been destroyed.
        /// </summary>
        IEnumerator PopupIe(float delay)
        {
            yield return new WaitForSeconds(delay);
            if (popupOverlay == null || this == null)
                yield break;

            TaskUtils.OverlayFadeOut(popupOverlay, 0.2f, null);
            // The popup is destroyed through Destroy(gameObject), not DestroyObj, so shown and
            // instance stay set after a popup closes; the lesson pause is lifted here.
            transform.DOLocalMoveY(ScreenHeight, 0.4f).OnComplete(() =>
            {
                if (this != null && gameObject != null)
                {
                    if (_LessonScene != null)
                        _LessonScene.SetPauseTaskAndNavi(false);
                    if (popupAction != null)
                        popupAction(true);

                    if (gameObject != null)
                        Destroy(gameObject);
                }
            });
        }
        #endregion


        /// <summary>
        /// Create checkbox dialig window.
        /// </summary>
        public static void CreateCheckBoxDialog(Transform parentTrf, CbDialogItem[] cbItems,
            Action<bool, string> onCheckbox, Action<string> onOkBtn = null, Action<string> onFlagBtn = null,
            Action<string> onCloseBtn = null)
        {
            // Built only when no dialog is shown. The starting height of 40% of the screen grows
            // by four paddings per item beyond two; CheckboxWindow then recomputes it. The panel
            // is placed by world position at one screen height up.
            if (!isShown())
            {
                DestroyIfHidding();

                shown = true;
                isHidden = false;

                Vector2 dialogSize = new Vector2(0.8f * ScreenWidth,
                    0.4f * ScreenHeight + ((cbItems.Length > 2) ? padding * 4 * (cbItems.Length - 2) : 0));

                initPos = new Vector3(0f, ScreenHeight, dialogPosZ);
                SunSprite dialogSpr = SunSprite.CreateSpriteFromAtlas("CheckboxDialog",
                parentTrf, dialogSize, "ButtonIconsAtlas", "panelCircle",
                false, true);

                _type = Type.Checkbox;

                instance = dialogSpr.gameObject.AddComponent<DialogM>();
                instance.transform.position = initPos;

                instance.CheckboxWindow(cbItems, onCheckbox, onOkBtn, onFlagBtn, onCloseBtn);

                OnShow();
            }
        }
        /// <summary>
        /// Fits the panel to its rows, adds the checkbox rows and the OK button from the top down,
        /// slides the panel to y 0, fades the overlay in and adds the optional corner buttons.
        /// </summary>
        void CheckboxWindow(CbDialogItem[] cbItems, Action<bool, string> onCheckbox,
           Action<string> onOkBtn, Action<string> onFlagBtn, Action<string> onCloseBtn)
        {
            int cbItemsLen = cbItems.Length;
            #region Content settings
            Cyvibex.Handlers.CheckBoxWithLabel cb;
            SunSprite bgSpr = gameObject.GetComponent<SunSprite>();

            //dialog
            Vector2 dialogSize = bgSpr.Size;
            //checkbox
            Vector2 cbContainerSize = new Vector2(0.75f * dialogSize.x, padding * 4);
            //button
            Vector2 okBtnContainerSize = new Vector2(cbContainerSize.x, 50);
            //calculation of dialog height
            float _offset = padding * 4f;
            // Height is 4·p + n·5·p + 50 + 4·p for padding p; three items give 23·p + 50. This
            // panel's origin is its centre, so rows are placed at half the height minus their
            // offset.
            dialogSize.y = _offset + cbItemsLen * (cbContainerSize.y + padding) + okBtnContainerSize.y + 4 * padding;
            bgSpr.Size = dialogSize;

            //CBS
            float offset = padding * 4 + cbContainerSize.y / 2f;
            for (int i = 0; i < cbItemsLen; i++)
            {
                // The first row's centre is 6 paddings below the top edge, and each next row is 5
                // paddings lower.
                cb = Cyvibex.Handlers.CheckBoxWithLabel.CreateObj(cbItems[i].id + "Checkbox", gameObject.transform,
                    cbContainerSize, cbItems[i].text);

                cb.Transform.localPosition = new Vector3(0f, dialogSize.y / 2f - offset, -1f);
                cb.SubscribeToToggleCheck(onCheckbox, cbItems[i].id);
                // Rows with state true start checked.
                if (cbItems[i].state)
                    cb.Check();

                offset += cbContainerSize.y + padding;
            }

            //Buttons
            offset += okBtnContainerSize.y / 2;
            // The OK button is also in buttons, so Update polls it too; with no
            // SubscribeToButtonClick callback, a press there also runs DestroyObj.
            buttons = new ButtonS_UI[1];
            buttons[0] = Cyvibex.Handlers.ButtonS_UI.CreateButtonS(gameObject.transform, new Vector3(0f, dialogSize.y / 2f - offset, -1f),
                ButtonTypes.NoIcon,
                    okBtnContainerSize, ButtonColors.Blue, "OK");
            buttons[0].SubscribeOnButtonClick(onOkBtn);
            #endregion

            //anim
            gameObject.transform.DOLocalMoveY(0, 0.4f);

            dialogOverlay = TaskUtils.OverlayFadeIn(transform.parent, transform.localPosition.z + 1, 0.4f, 0.5f);
            #region Buttons
            // The corner buttons are placed right to left: close in the corner, flag to its left,
            // each shifting btnMargin by 45 + padding.
            float btnMargin = 0;
            Vector2 btnSize = new Vector2(45, 45);
            if (onCloseBtn != null)
            {
                //back
                Cyvibex.Handlers.ButtonS_UI backBtn = Cyvibex.Handlers.ButtonS_UI.CreateButtonS(gameObject.transform,
                new Vector3(dialogSize.x / 2f - 2f * padding - btnMargin, dialogSize.y / 2f - padding / 2f, -1f),
                ButtonTypes.Close, btnSize, ButtonColors.Blue, "",borderWidth:10);
                // The close icon is turned a quarter turn clockwise.
                backBtn.IconSprite.transform.localEulerAngles = new Vector3(0f, 0f, -90f);
                backBtn.BorderColor = ColorUtils.cyvibexColors[CyvibexColors.ShadeWhite];
                backBtn.SubscribeOnButtonClick((string s) => { onCloseBtn?.Invoke(s); });
                btnMargin += btnSize.x + padding;
            }

            if (onFlagBtn != null)
            {
                //flag
                Cyvibex.Handlers.ButtonS_UI flagBtn = Cyvibex.Handlers.ButtonS_UI.CreateButtonS(gameObject.transform,
                new Vector3(dialogSize.x / 2f - 2f * padding - btnMargin, dialogSize.y / 2f - padding / 2f, -1f),
                ButtonTypes.FlagSolid, btnSize, ButtonColors.Red, "",borderWidth:10);
                flagBtn.BorderColor = ColorUtils.cyvibexColors[CyvibexColors.ShadeWhite];
                flagBtn.SubscribeOnButtonClick((string s) => { onFlagBtn?.Invoke(s); });
                btnMargin += btnSize.x + padding;
            }
            #endregion

        }
        #endregion

        /// <summary>
        /// Returns false and builds nothing when a dialog is already shown. A z of 0 means
        /// dialogPosZ is used, and the panel starts 1.5 screen heights up.
        /// </summary>
        public static bool CreateRating(Transform parentTrf, Rating[] ratings, string[] ratingTitles,
            string title = "", bool hideFeedbackBtn = false, float customZpos = 0f)
        {
            if (!isShown())
            {
                DestroyIfHidding();

                if (customZpos == 0)
                    customZpos = dialogPosZ;

                initPos = new Vector3(0f, 1.5f * ScreenHeight,
                   customZpos);
                SunSprite dialogSpr = SunSprite.CreateSpriteFromAtlas("Ratings", parentTrf,
                new Vector2(ScreenWidth * 0.8f, ScreenHeight * 0.65f), "ButtonIconsAtlas", "panelBorder",
                false, true);

                _type = Type.Rating;

                instance = dialogSpr.gameObject.AddComponent<DialogM>();
                instance.transform.localPosition = initPos;

                instance.RatingDlg(ratings, ratingTitles, title, hideFeedbackBtn);

                OnShow();
                return true;
            }
            return false;
        }


        /// <summary>
        /// Lays the content out downward from y 0 with heightDelta: an optional title, then
        /// per-rating labels and the given Rating objects, then a row of three buttons. It then
        /// sets the panel height to the content plus two paddings and slides the panel to half that
        /// height.
        /// </summary>
        void RatingDlg(Rating[] ratings, string[] ratingTitles, string title, bool hideFeedbackBtn)
        {
            shown = true;
            isHidden = false;

            SunSprite dialogSpr = gameObject.GetComponent<SunSprite>();
            Vector2 dialogSize = dialogSpr.Size;

            ISunText tempText;
            float cont = dialogSize.x - 4 * padding;
            float heightDelta = 0;

            //title
            if (!string.IsNullOrEmpty(title))
            {
                tempText = UTextCreate.CreateUiTextGO(instance.gameObject, "Title", true);
                tempText.Pivot = new Vector2(0.5f, 1);
                tempText.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
                tempText.TextContainerSize = new Vector2(cont, padding * 5);
                tempText.alignment = TextAnchor.UpperCenter;
                tempText.FontSize(40);

                tempText.text = title;

                heightDelta -= 3 * padding;
                tempText.transf.localPosition = new Vector3(0f, heightDelta, -1f);
                heightDelta -= tempText.preferredHeight + padding;
            }
            heightDelta -= 1.5f * padding;
            //ratings

            for (int i = 0; i < ratingTitles.Length; i++)
            {
                // Per-rating labels are added only when there is more than one rating title.
                if (ratingTitles.Length > 1)
                {
                    tempText = UTextCreate.CreateUiTextGO(instance.gameObject, "RatingTitle_" + i, true);
                    tempText.Pivot = new Vector2(0.5f, 1);
                    tempText.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
                    // Every label uses the width of the first rating; an empty label gets a 1-unit
                    // box so it takes almost no space.
                    tempText.TextContainerSize = new Vector2(ratings[0].Size.x, ratingTitles[i].Length > 0 ? padding * 3 : 1);
                    tempText.alignment = TextAnchor.MiddleLeft;
                    tempText.FontSize(25, 20);

                    tempText.text = ratingTitles[i];
                    tempText.transf.localPosition = new Vector3(0f, heightDelta, -1f);
                    heightDelta -= tempText.TextContainerSize.y;
                }

                if (ratings[i] != null)
                {
                    // The caller's Rating objects are moved onto the dialog, centred half their
                    // height below the current offset, followed by the other half and a padding.
                    ratings[i].transform.SetParent(transform);
                    heightDelta -= ratings[i].Size.y * 0.5f;
                    ratings[i].transform.localPosition = new Vector3(0f, heightDelta, -1f);
                    heightDelta -= ratings[i].Size.y + padding;
                }
            }

            Vector2 btnSize = Cyvibex.Handlers.ButtonS_UI.DefButtonSize;
            heightDelta -= btnSize.y * 0.5f + padding * 0.5f;

            //buttons

            buttons = new Cyvibex.Handlers.ButtonS_UI[3];

            // The side buttons sit at plus and minus this offset; it grows by 1.8 paddings when
            // the larger feedback button is shown between them.
            float btnOffset = btnSize.x + padding * 1.5f + (hideFeedbackBtn ? 0 : padding * 1.8f);
            buttons[0] = Cyvibex.Handlers.ButtonS_UI.CreateButtonS(transform, new Vector3(-btnOffset, heightDelta, -1), ButtonTypes.Close, btnSize, ButtonColors.Red);


            buttons[1] = Cyvibex.Handlers.ButtonS_UI.CreateButtonS(transform, new Vector3(0, heightDelta, -1), ButtonTypes.Feedback,
                Cyvibex.Handlers.ButtonS_UI.IncreasedButtonSize, ButtonColors.Yellow);
            // Feedback reports Id 1 and the check mark Id 2.
            buttons[1].Id = 1;

            if (hideFeedbackBtn)
            {
                // A hidden feedback button stays in buttons but is disabled and scaled to nearly
                // nothing.
                buttons[1].Enabled = false;
                buttons[1].transform.localScale = nearZeroVector;
            }
            

            buttons[2] = Cyvibex.Handlers.ButtonS_UI.CreateButtonS(transform, new Vector3(btnOffset, heightDelta, -1), ButtonTypes.CheckMark, btnSize, ButtonColors.Blue);
            buttons[2].Id = 2;

            heightDelta -= btnSize.y * 0.5f + padding;
            // Two paddings are added to the content height to give the bottom margin.
            dialogSize = new Vector2(dialogSize.x, -heightDelta + 2*padding);
            dialogSpr.Size = dialogSize;

            transform.DOLocalMoveY(dialogSize.y / 2f, 0.3f).SetEase(Ease.OutSine);
            dialogOverlay = TaskUtils.OverlayFadeIn(transform.parent, transform.localPosition.z + 1, 0.4f, 0.5f);
        }

        /// <summary>
        /// Moves the current dialog to a given world z and keeps the overlay one unit behind it;
        /// nothing happens without an instance.
        /// </summary>
        public static void SetDialogZPos(float customZPos)
        {
            if (instance != null)
            {
                Vector3 newPos = instance.transform.position;
                newPos.z = customZPos;
                instance.transform.position = newPos;

                if (dialogOverlay != null)
                {
                    newPos = dialogOverlay.transform.position;
                    newPos.z = customZPos + 1;
                    dialogOverlay.transform.position = newPos;
                }
            }
        }
        /// <summary>
        /// Puts the dialog back at dialogPosZ and the overlay one unit behind, the same way
        /// SetDialogZPos moves them.
        /// </summary>
        public static void ResetDialogZPos()
        {
            if (instance != null)
            {
                Vector3 newPos = instance.transform.position;
                newPos.z = dialogPosZ;
                instance.transform.position = newPos;

                if (dialogOverlay != null)
                {
                    newPos = dialogOverlay.transform.position;
                    newPos.z = dialogPosZ + 1;
                    dialogOverlay.transform.position = newPos;
                }
            }
        }
    }
}
