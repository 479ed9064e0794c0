/*
 * Builds and runs the home screen: a single scene object that creates a bottom navigation bar,
 * loads the lessons JSON, and lays out lesson icons grouped by tag inside a vertical scroller.
 * Creation goes through the Instance getter, which runs Init and then RefreshScene; RefreshScene
 * reads the JSON and calls InitLessonsAndIcons, which leads through CreateIcons to RecreateIcons
 * to rebuild the icon grid, tag headers and scroller. Update drives scroll state, lazy icon
 * texture loading, download priorities, visibility analytics, the idle hand helper and queued
 * app-update prompts, and does nothing while the scene is hidden. Static fields carry the hidden
 * flag, pending lessons JSON, scroll bookkeeping and analytics counters across DestroyInstance and
 * RecreateInstance, so static entry points such as MaybeRefreshLessons work with or without a live
 * instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using SimpleJSON;
using Cyvibex.Common;
using Cyvibex.Controllers;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.Models;
using Cyvibex.Models.TaskParts;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;
using Cyvibex.L10n;
using Action = System.Action;
using Debug = Cyvibex.Utils.Dbg;
using Image = UnityEngine.UI.Image;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;

namespace Cyvibex.Scenes
{
    /// <summary>
    /// Hiding moves the object far along z rather than disabling it (see HideSceneInternal), so the
    /// component keeps receiving Update calls; Update returns at once while the static hidden flag
    /// is set.
    /// </summary>
    public class HomeScene : GenericScene
    {
        #region Fields

        /// <summary>
        /// Fixes the bottom bar layout when the instance is constructed. When true,
        /// SetupBottomBarButtons creates a short main row ending in a GroupV toggle, plus a sliding
        /// panel with the remaining buttons. The feature flag turns grouping off even when
        /// AppConfig enables it.
        /// </summary>
        private bool groupBtn = !Features.HasFlag("disableHomeNaviGroupBtns") && AppConfig.EnableHomeNaviGroupBtns;
        //btn grouping:
        private bool groupHidden = true;
        /// <summary>
        /// Navigation bar sprite built in Init; it stays null until Init has run on this instance.
        /// </summary>
        public Cyvibex.Utils.SunSprite BottomBar => bottomBarObj;

        /// <summary>
        /// True while the list moves. Update keeps it true for one extra frame after movement stops
        /// by OR-ing in prevScrolling, and also while the scrolling helper is sliding.
        /// ButtonCollider uses it to pause icon buttons.
        /// </summary>
        private bool scrolling;
        private bool prevScrolling;
        /// <summary>
        /// contentHeight is set by UpdateScrollerContentSize and viewHeight by RecreateIcons;
        /// IconToScrollPosition uses their difference as the largest reachable scroll offset.
        /// </summary>
        private float contentHeight;
        private float viewHeight;
        private ScrollingHandler scroller;
        /// <summary>
        /// One controller per visible lesson icon, in creation (visual) order. The array is
        /// replaced whenever RecreateIcons runs, which is why stored indexes such as
        /// selectedIconIdx are reset there.
        /// </summary>
        private LessonIconController[] iconCtrls;
        private ButtonS_UI[] bottombarButtons;
        private ButtonS_UI[] bottombarGroupedButtons;
        /// <summary>
        /// Panel holding the grouped buttons; it slides between groupBtnPanelHidePos and
        /// groupBtnPanelShowPos, both computed in SetupBottomBarButtons from the x of the last
        /// main-row button.
        /// </summary>
        private Cyvibex.Utils.SunSprite groupBtnPanel;
        private Vector3 groupBtnPanelHidePos, groupBtnPanelShowPos;
        /// <summary>
        /// isLoaded becomes true in CreateIcons. Until then Update skips the helper, lazy loading
        /// and download checks, and SetButtonsPause only records the requested state.
        /// </summary>
        private bool isLoaded;
        private bool isPaused;
        /// <summary>
        /// Static so it survives DestroyInstance: the Instance getter passes it to RefreshScene, so
        /// a recreated scene comes back in whichever visible or hidden mode it was last in.
        /// </summary>
        private static bool _isCurrenStateHidden = false; // if HomeScene disabled
        /// <summary>
        /// Read in Awake from feature flags and teacher mode and passed to every icon that
        /// RecreateIcons creates and to status refreshes. RefreshIconsBTLabels recomputes the label
        /// visibility on its own and does not update this field.
        /// </summary>
        private static bool _showLessonIconLabel = true; // uc labels flag
        private static bool _longLessonIconLabel = false; // lang labels flag
        private float topbarHeight;
        private float botbarHeight;
        /// <summary>
        /// Cleared by RefreshLessons before it rebuilds icons, so CreateIcons skips its own lessons
        /// JSON update request for that pass; CreateIcons sets it back to true afterwards.
        /// </summary>
        private bool shouldTryToUpdateLessonsJson = true;
        private GameObject scrollerViewArea;
        private GameObject topbarObj;
        private static HomeScene instance = null;
        private Cyvibex.Utils.SunSprite bottomBarObj;
        /// <summary>
        /// Pending lessons JSON stored by StoreNewLessonsJson and consumed by MaybeRefreshLessons,
        /// which applies it only when its language equals both the settings language and
        /// currentLessonsLanguage. An empty string means nothing is pending.
        /// </summary>
        private static string newLessonsJsonString = ""; // new Lessons.json string assigned on Lesson.Level.refreshed()
        private static JSONNode newLessonsJsonObj = null; // new Lessons.json JSONNode obj
        private static string newLessonsLanguage = ""; // new Lessons.json language
        /// <summary>
        /// Keys of Lesson.lessonsIdx seen so far. MaybeRefreshLessons compares its size with the
        /// current index to detect added or removed lessons and to scroll to a newly added one.
        /// </summary>
        public static List<int> lessonsIdxForScroll = new List<int>(); // store lessons idxs for detect new lessons to focus

        /// <summary>
        /// Frame countdown that throttles Resources.UnloadUnusedAssets in Update. After an unload
        /// triggered by over-scrolling it restarts at 1000, so the next such unload needs 1000 more
        /// frames.
        /// </summary>
        private int countDelay = 1000;
        /// <summary>
        /// Lesson number the home list scrolls to and the avatar stands on. Zero means unknown, in
        /// which case Init and RecreateIcons read the stored Settings.LessonNumScrollLast.
        /// </summary>
        public static int lessonNumberLast = 0;
        /// <summary>
        /// Component added to the scroll view area in RecreateIcons. It owns the scroll controller
        /// and the content size, and it reports sliding, which feeds the scrolling flag.
        /// </summary>
        private ScrollingHelper scrollingHelper;
        /// <summary>
        /// When true, Update keeps running the lazy loader while scrolling, so icons that leave the
        /// view drop their textures. Init can clear it by feature flag, and OnLowMemory sets it
        /// again.
        /// </summary>
        private bool unloadIcons = true;
        private Cyvibex.Utils.SunSprite newMessageMark;
        /// <summary>
        /// Size of the lessons list button. It is computed from static screen values when the
        /// instance is constructed, not when the button is created.
        /// </summary>
        private Vector2 btnSize = new Vector2(CyvibexController.ScreenWidth * 0.9f, CyvibexController.padding * 3f);
        /// <summary>
        /// Language of the lessons last loaded by RefreshScene. A change from a non-empty value
        /// forces a lesson refresh, and MaybeRefreshLessons refuses pending JSON in another
        /// language.
        /// </summary>
        public static string currentLessonsLanguage;
        private float topbarHightBase;
        private float btmbarHightBase;
        /// <summary>
        /// LessonInfo entries for the lessons list scene. FillLessonsTitles fills them during
        /// RecreateIcons, the list is cleared when the first icon of a rebuild is created, and each
        /// entry's idx is the icon's visual index.
        /// </summary>
        private ArrayList lessonsTitles = new ArrayList();
        /// <summary>
        /// Icon highlighted after picking a lesson from the list. Its original frame colour is kept
        /// in selectedIconColorDef so the next pick can restore it; -1 means no icon is
        /// highlighted.
        /// </summary>
        private int selectedIconIdx = -1;
        private Color selectedIconColorDef = Color.clear;
        /// <summary>
        /// Title and subtitle of the group currently being built in RecreateIcons;
        /// FillLessonsTitles copies them into each lesson's list entry.
        /// </summary>
        private string groupTitle = string.Empty;
        private string groupSubtitle = string.Empty;
        /// <summary>
        /// Per-group layout data keyed by the running group counter from RecreateIcons, not by the
        /// sorted tag index (that is stored in tagIdx). Used for collapsing, submit buttons, path
        /// lines and avatar parenting.
        /// </summary>
        private Dictionary<int, GroupPropEx> groupPropsEx = new Dictionary<int, GroupPropEx>();
        /// <summary>
        /// Spine resources collected from tag headers that carry spine data; CreateSpineInHeader
        /// loads them in one call.
        /// </summary>
        private List<prSpine> storySpinesLst = new List<prSpine>();
        /// <summary>
        /// Cached result of suggestedLessonVisibleIdx; -1 means recompute.
        /// LessonVisibleIdxForAnimHelper clears it after each successful read.
        /// </summary>
        private int visIdxLast = -1;
        /// <summary>
        /// State of the lazy icon loader. iconsLazyIdxs holds the indexes of icons currently
        /// treated as near the view, and GetVisIconTexAndSetIfNeedN walks it to restore textures.
        /// </summary>
        int iconsLazyDelay;
        int startVisibleIconIdx;
        int endVisibleIconIdx;
        bool iconsLazyLoaderDone;
        int endIdxLast;
        int startIdxLast;
        List<int> iconsLazyIdxs = new List<int>();
        /// <summary>
        /// Download and visibility statistics shared across instances. UpdateForAnalytics updates
        /// them each frame and ResetDnldAnalyticsProp zeroes them. The bucket suffixes follow the
        /// thresholds used there: up to 0.5 s, up to 1.5 s, up to 5 s, and longer.
        /// </summary>
        public static int totalIcons = 0;
        public static List<int> iconsQueueList = new List<int>();
        public static List<int> good_icons_dnList = new List<int>();
        public static int icons_dn = 0;
        public static bool icons_failed = false;
        public static int gray2tex_b0_5 = 0;
        public static int gray2tex_b1_5 = 0;
        public static int gray2tex_b5 = 0;
        public static int gray2tex_b5plus = 0;
        public static int stayedGrayOnScroll = 0;
        public static int stayedGrayOnExit = 0;
        public static int scroll_in_icons = 0;
        public static float dn_stable_period_last = 0;
        public static float stayedGrayOnExit_maxVisibleTime = 0f;
        public static float stayedGrayOnScroll_maxVisibleTime = 0f;
        /// <summary>
        /// Visibility map from the previous frame (icon index to whether it had a texture);
        /// UpdateForAnalytics compares the current map against it.
        /// </summary>
        static Dictionary<int, bool> iconsVisIdxsPrev = null;
        public static int icon_low_dn_b0_5 = 0;
        public static int icon_low_dn_b1_5 = 0;
        public static int icon_low_dn_b5 = 0;
        public static int icon_low_dn_b5plus = 0;
        public static int icon_good_dn_b0_5 = 0;
        public static int icon_good_dn_b1_5 = 0;
        public static int icon_good_dn_b5 = 0;
        public static int icon_good_dn_b5plus = 0;
        /// <summary>
        /// tagHeaderHeight depends on AppConfig and is set in RecreateIcons. firstIconShiftPosY is
        /// half an icon height plus vertical padding; it offsets the first row and is also used by
        /// the visibility tests.
        /// </summary>
        private float tagHeaderHeight;
        private float firstIconShiftPosY;
        /// <summary>
        /// Running y of the next tag area in RecreateIcons. It starts at zero and moves down by
        /// each group's header height or full height.
        /// </summary>
        private float tagPosY; 
        private Color tagAreaColor;
        private float tagAreaHeight;
        private float iconHeight;
        private float iconWidth;
        /// <summary>
        /// Body transform of the most recently created tag area; RecreateIcons parents new icons to
        /// it.
        /// </summary>
        private Transform tagBodyTrf;
        /// <summary>
        /// Layout cursor for CalculateIconsPos. colShift pads the visual index so every group
        /// starts in column zero, rowLast detects row changes to step y down, and isRev sets the
        /// serpentine direction per group.
        /// </summary>
        private bool isRev;
        private int colShift;
        private int rowLast;
        /// <summary>
        /// Offsets for adventure mode: padding2 is the random jitter added to icons and
        /// iconShiftXforZigZag the sideways shift on alternating rows. Both are set per group in
        /// RecreateIcons.
        /// </summary>
        private float padding2;
        private float iconShiftXforZigZag;
        /// <summary>
        /// Tag texture request counters (St) and completion counters, kept per kind. SetTagSpr
        /// writes the timestamp list to storage once completions equal requests.
        /// </summary>
        private int dnldTagBgrCountSt;
        private int dnldTagImgCountSt;
        private int dnldTagBgrCount;
        private int dnldTagImgCount;
        /// <summary>
        /// Timestamp lists read from storage in RecreateIcons, stored as 'fileName,timestamp;'
        /// entries. SetTagSpr compares a URL's query timestamp against them to decide whether to
        /// force a fresh download.
        /// </summary>
        private string tagBgrTSlist;
        private string tagImgTSlist;
        /// <summary>
        /// Plain white 2x2 texture, tinted through the sprite colour for tag headers, bodies and
        /// extension areas.
        /// </summary>
        private Texture2D tagBgrEmptyTex;
        /// <summary>
        /// Extension area below the last group. Its y moves when tags open or close, and
        /// UpdateScrollerContentSize derives the content height from it.
        /// </summary>
        private Transform bottomExtAreaTrf;
        private LineRenderer lineRenderer;
        private Transform avatarTrf;
        /// <summary>
        /// Published lesson count, saved to PlayerPrefs together with the scroll position in
        /// StoreScrollerPosition.
        /// </summary>
        private int activeIconsCount;
        /// <summary>
        /// Keys of opened tags, each made of the tag name followed by its course label (empty when
        /// there is none). Loaded in Init, saved on every toggle in OnClickTagObjIe, and cleared in
        /// Init for the avatars scene so tags start collapsed.
        /// </summary>
        private static List<string> openedTagList = new List<string>();
        /// <summary>
        /// Collapsing applies if either AppConfig or the user setting asks for it. It switches icon
        /// lookup to the lazy list and changes the header font size and unfold controls.
        /// </summary>
        bool isCollapseIconsByTag => AppConfig.collapseLessIconsByTag || Settings.HasFlag(Settings.CollapseIconsByTag);
        bool isSimpleTagTitle => AppConfig.simpleTagTitle;
        int IconsColumnCount => LessonIconUI.IconsColumnCount;
        float IconsPaddingX => LessonIconUI.IconPaddingX;
        float iconsPaddingY => LessonIconUI.IconPaddingY;
        float topPaddingForIcons => LessonIconUI.TopPaddingForIcons;
        float bottomPaddingForIcons => LessonIconUI.BottomPaddingForIcons;

        // helper show vars
        const float AnimHelperScrollTime = 2.3f;
        /// <summary>
        /// Time.time stamps used by AnimHelperUpdate: last input, last scroll, last helper shown,
        /// and last helper-driven scroll.
        /// </summary>
        float timeSinceLastTouch;
        float timeSinceLastScroll;
        float timeSinceLastHelper;
        float timeSinceLastHelperScroll;
        bool helperShown;
        /// <summary>
        /// Index into helperShowDelays for the wait between helper shows. It advances after each
        /// lesson helper and restarts at helperShowDelaysMinIdx when the suggested lesson stays the
        /// same.
        /// </summary>
        static int helperShowDelaysIdx = 0; 
        static int helperShowDelaysMinIdx = 0; // helperShowDelaysIdx can't be less then helperShowDelaysMinIdx
        /// <summary>
        /// Icon index the helper last pointed at. It starts at -2, which no lookup returns, so the
        /// first AnimHelperInit starts from the shortest delay.
        /// </summary>
        static int helperLastLessonId = -2;
        /// <summary>
        /// Seconds of idle time. Index 0 is the initial wait before any helper, later entries
        /// lengthen the gap after each shown helper, and index 4 is also the idle time required
        /// before the helper scrolls the list.
        /// </summary>
        static readonly float[] helperShowDelays = { 4.0f, 7.0f, 12.0f, 17.0f, 20.0f };
        /// <summary>
        /// Counts shop-helper opportunities. The shop hint is shown when this count is odd and
        /// below 6, so on the first, third and fifth opportunity.
        /// </summary>
        static int helperShownStore = 0;
        /// <summary>
        /// helperScrolled marks a helper scroll in progress. helperDidScrollOnce limits the helper
        /// to one automatic scroll per app run outside auto-test.
        /// </summary>
        static bool helperScrolled = false;
        static bool helperDidScrollOnce = false;
        // helper show vars [ENDED]

        private bool isInitProgress;
        /// <summary>
        /// Progress ring on the Shop button. It ends up on the last Shop button created by
        /// SetupBottomBarButtons, in the main row or in the grouped panel, and follows background
        /// music progress.
        /// </summary>
        private CircleTimerScript musicCircleTimer;
        private bool isShowMusicProgress;

        //=======App update message vars and consts
        static bool showUpdateMessage = false;
        /// <summary>
        /// App update prompt state. TestForAppUpdate queues a request, TestForMustUpdate_Update
        /// runs it from Update, and showUpdateMessage stays true while the dialog is open so no
        /// second request is queued or shown.
        /// </summary>
        static bool updateMessageWasShown = false;
        static bool isMustUpdate = false;
        static bool isNeedNotify = false;
        static bool testForAppUpdateMessage = false;
        static string lessonMinAppVersion = "";
        static bool shouldTestForAppUpdate = false;
        #endregion

        #region Init
        /// <summary>
        /// Creates the scene object lazily on first access. AddComponent runs Awake, which
        /// registers the instance; Init and RefreshScene then build it in the last remembered
        /// visibility mode.
        /// </summary>
        public static HomeScene Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new GameObject("Home").AddComponent<HomeScene>();
                    instance.Init();
                    instance.RefreshScene(_isCurrenStateHidden); // Create current mode
                    if (User.IsUserVELVATIX)
                    {
                        // VELVATIX users log a home activity each time the scene is created.
                        User.AddActivity(User.ActivityType.Home);
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Keeps a single instance: a second component destroys its own GameObject immediately. The
        /// label flags and the list of icons that need full resolution are read here so that
        /// RecreateIcons can use them.
        /// </summary>
        private void Awake()
        {
            if (instance)
            {
                DestroyImmediate(gameObject); // Here we are! Destroying the newly created object.
            }
            else
            {
                instance = this; // If no instance already, make this instance
            }
            _showLessonIconLabel = Features.HasFlag("hideBTCheckboxInSettings") || CyvibexController.IsTeacherMode;
            _longLessonIconLabel = Features.HasFlag("longBTLabelOnIcons");
            // The list is read from storage only when empty, so later instances reuse what is
            // already in memory.
            if (Cyvibex.Controllers.LessonIconController.iconOptimResolutionDnld.Count == 0)
            {
                Storage.DeSerealizeListInResult<string>(Storage.iconsFullResDnldFileName, Settings.Language, out Cyvibex.Controllers.LessonIconController.iconOptimResolutionDnld);
            }
        }

        /// <summary>
        /// Tears down the scene and the difficulty selector. The component is disabled first so no
        /// further Update runs before destruction completes; the next Instance access builds a new
        /// one.
        /// </summary>
        public static void DestroyInstance()
        {
            if (isGameObject != null)
            {
                DifficultySelector.DestroyInstance();
                instance.enabled = false;
                TaskUtils.DestroyTrf(instance.transform);
                instance = null;
            }
        }

        /// <summary>
        /// Rebuilds the scene from scratch and reapplies the remembered visibility. The Instance
        /// getter only refreshes, while HideSceneInternal also sets up panels, music and helper
        /// timing.
        /// </summary>
        public static void RecreateInstance()
        {
            DestroyInstance();
            Instance.HideSceneInternal(_isCurrenStateHidden);
        }

        /// <summary>
        /// Shows or hides the existing label sprites on icons that have label text, using the same
        /// flags as Awake; icons without label text are left as they are.
        /// </summary>
        public void RefreshIconsBTLabels()
        {
            bool showLessonIconLabel = Features.HasFlag("hideBTCheckboxInSettings") || CyvibexController.IsTeacherMode;
            for (int i = 0; i < iconCtrls.Length; i++)
            {
                if (!string.IsNullOrEmpty(iconCtrls[i].LabelText))
                {
                    iconCtrls[i].LabelSpr.gameObject.SetActive(showLessonIconLabel);
                }
            }
        }

        /// <summary>
        /// Rebuilds the icon grid after the difficulty level changes. Cached sorted tags are
        /// cleared so visibility is recomputed, VELVATIX user data is updated, the scroll position
        /// is saved, then icons are recreated with the level-change flag and markers are refreshed.
        /// </summary>
        public void RefreshIconsOnLevelOfDiffChanged(bool tryUploadLvl = true)
        {
            Lesson.sortedTagsProp = null; // reset to regenerate according to LevelOfDifficulty
            if (User.IsUserVELVATIX)
            {
                User.SetAlwUnlokedLessonsForCurLvl(); // регенерация с учетом уровня     
                Settings.UserAgeString = Settings.GetAgeFromLevelOfDifficulty(Settings.LevelOfDifficulty).ToString();
            }
            if (DifficultySelector.IsInstance)
            {
                Handlers.DifficultySelector.Instance.HilightLevel(Settings.LevelOfDifficulty);
            }
            StoreScrollerPosition();
            RecreateIcons(true);
            Resources.UnloadUnusedAssets();
            if (User.IsUserVELVATIX)
            {
                UpdateLessonIconMarkers();
            }
        }
        #endregion


        #region Init
        /// <summary>
        /// Setup called once from the Instance getter, before RefreshScene. It parents the scene,
        /// creates the navigation bar and its buttons, hooks score panel clicks and memory
        /// warnings, and loads the opened-tag list used when collapsing groups.
        /// </summary>
        private void Init()
        {
            Lesson.LoadPurchasedLessonsDef();

            transform.SetParent(CyvibexController.oObjects.transform);
            transform.localPosition = Vector3.zero;

            StarScorePanel.Instance.enabled = true;
            DiamondScorePanel.Instance.enabled = true;

            topbarObj = ScorePanel.topbarObj;

            bottomBarObj = Cyvibex.Utils.SunSprite.CreateSpriteFromAtlas("BottomBar", transform,
                new Vector2(CyvibexController.ScreenWidth + CyvibexController.padding, CyvibexController.GetNaviBarHeight()), "ButtonIconsAtlas",
                "64naviBar", true, false, 0.5f, 1, TaskUtils.Anchor.UpperCenter);
            Vector3 bottomBarObjPos = bottomBarObj.transform.localPosition;
            bottomBarObjPos.z = CyvibexController.naviBarPosZ;
            bottomBarObj.transform.localPosition = bottomBarObjPos;
            // Color.clear hides the bar graphic while its buttons stay in place.
            Color barColor = AppConfig.naviBarTransparent ? Color.clear : Color.white;
            bottomBarObj.Color = barColor;

            tagBgrEmptyTex = TaskUtils.CreateTexture2x2(Color.white);
            ScorePanel.ShowLessonProgressInd(false);
            if (User.DisplayUserName)
            {
                User.ShowUserName(bottomBarObj.transform);
            }

            SetupBottomBarButtons();

            ShowDifficultySelector();

            CheckNewChatMessages();

            // The diamond panel opens the shop only after the story system scene has been
            // downloaded; before that the click does nothing.
            DiamondScorePanel.SubscribeOnClick((n) =>
                                      {
                                          if (Lesson.IsSystemSceneDownloaded(CyvibexController.SystemLesson.StoryScene))
                                          {
                                              CyvibexController.LoadShopScene();
                                          }
                                      });
            DiamondScorePanel.ButtonScript.IsPaused = false;

            // The star panel click calls SwitchScoreLangPanel with false; ButtonCollider calls it
            // with true when a click lands elsewhere.
            StarScorePanel.SubscribeOnClick((n) =>
                                  {
                                      StarScorePanel.Instance.SwitchScoreLangPanel(false);
                                  });

            StarScorePanel.ButtonScript.IsPaused = false;

            if (Features.HasFlag("enableBackController"))
            {
                Settings.SetFlag(Settings.IsBackController, true);
            }

            if (!Features.HasFlag("disableLowMemoryWarning"))
            {
                SignUpToLowMemoryCallback();
            }

            // A feature flag can turn off unloading of off-screen icon textures; OnLowMemory turns
            // it on again.
            unloadIcons = !Features.HasFlag("disableUnloadIcons") && unloadIcons;
            Storage.LoadList<string>(Storage.openedLessGroupFileName, out openedTagList);

            // The avatars scene starts with every tag collapsed and restores the last lesson the
            // avatar stood on.
            if (AppConfig.isAvatarsScene)
            {
                openedTagList.Clear();
                if (lessonNumberLast == 0)
                {
                    lessonNumberLast = Settings.LessonNumScrollLast;
                }
            }
        }

        /// <summary>
        /// Rebuilds the bottom bar buttons from AppConfig, user type and grouping mode; the old
        /// buttons are destroyed first, so the method can be called again. The main row is spread
        /// evenly between the screen edges, and in grouping mode a vertical panel above the last
        /// button holds the rest.
        /// </summary>
        public void SetupBottomBarButtons()
        {
            Vector2 btnSize = new Vector2(CyvibexController.padding * 5.0f, CyvibexController.padding * 5.0f);
            // Both branches add at least two buttons (Shop or Teacher plus GroupV, or Shop or
            // Teacher, UserBoy and Settings), so the spacing division by btnsCount - 1 never
            // divides by zero.
            List<CyvibexController.ButtonTypes> listButtons = new List<CyvibexController.ButtonTypes>();
            if (groupBtn)
            {
                if (CyvibexController.enableFullBible)
                {
                    listButtons.Add(CyvibexController.ButtonTypes.Bible);
                }
                else if (AppConfig.EnableAchievements)
                {
                    listButtons.Add(CyvibexController.ButtonTypes.Achievement);
                }

                // In grouping mode the main row gets Shop for regular users and Teacher for
                // VELVATIX users; the grouped panel gets the other one.
                listButtons.Add(User.IsUserVELVATIX ? CyvibexController.ButtonTypes.Teacher : CyvibexController.ButtonTypes.Shop);
                if (AppConfig.isLessonsIndexesBtn && !User.IsUserVELVATIX)
                {
                    listButtons.Add(CyvibexController.ButtonTypes.ListSearch);
                }

                if (AppConfig.EnableChatList && CyvibexController.enableChat)
                {
                    listButtons.Add(CyvibexController.ButtonTypes.Chat);
                }

                listButtons.Add(CyvibexController.ButtonTypes.GroupV);
            }
            else
            {
                if (AppConfig.EnableInfoButton)
                {
                    listButtons.Add(CyvibexController.ButtonTypes.Info);
                }
                listButtons.Add(User.IsUserVELVATIX ? CyvibexController.ButtonTypes.Teacher : CyvibexController.ButtonTypes.Shop);
                if (AppConfig.EnableChatList && CyvibexController.enableChat)
                {
                    listButtons.Add(CyvibexController.ButtonTypes.Chat);
                }
                else if (AppConfig.flavor == AppConfig.Flavor.ElriRa)
                {
                    listButtons.Add(CyvibexController.ButtonTypes.Gift);
                }

                if (AppConfig.EnableAchievements)
                {
                    listButtons.Add(CyvibexController.ButtonTypes.Achievement);
                }
                listButtons.Add(CyvibexController.ButtonTypes.UserBoy);
                if (AppConfig.flavor == AppConfig.Flavor.ElriRa)
                {
                    listButtons.Add(CyvibexController.ButtonTypes.Heart);
                }
                listButtons.Add(CyvibexController.ButtonTypes.Settings);
            }

            int btnsCount = listButtons.Count;
            // The first button sits one padding in from the left edge, and indent spreads the rest
            // so the last one mirrors it on the right. With ScreenWidth 640, padding 10 (so the
            // button is 50) and 5 buttons: x starts at -285 and indent = 570 / 4 = 142.5, giving
            // -285, -142.5, 0, 142.5 and 285.
            Vector3 buttonPos = new Vector3(-CyvibexController.ScreenWidth / 2 + CyvibexController.padding + btnSize.x / 2,
                -btnSize.y / 2 - CyvibexController.padding * 0.8f, -1.0f);
            float indent = Mathf.Abs(buttonPos.x) * 2 / (btnsCount - 1);

            #region Destroying Of The Buttons
            //Destroying of the bottom bar buttons
            if (bottombarButtons != null)
            {
                // Unity's Destroy takes effect at the end of the frame; the arrays are released
                // now so the new buttons can replace them.
                foreach (var variable in bottombarButtons)
                {
                    Destroy(variable.gameObject);
                }

                bottombarButtons = null;
            }

            if (bottombarGroupedButtons != null)
            {
                foreach (var variable in bottombarGroupedButtons)
                {
                    Destroy(variable.gameObject);
                }

                bottombarGroupedButtons = null;
            }
            #endregion

            #region Create Bottom Bar Buttons

            bottombarButtons = new ButtonS_UI[btnsCount];
            for (int i = 0; i < btnsCount; i++)
            {
                bottombarButtons[i] = ButtonS_UI.CreateButtonS(bottomBarObj.transform,
                    new Vector3(0,0,-2),
                    listButtons[i], btnSize, CyvibexController.ButtonColors.Red);
                bottombarButtons[i].SubscribeOnButtonClick(OnBottomBarButton);
                bottombarButtons[i].transform.localPosition = buttonPos;

                buttonPos.x += indent;
                #region Music Circle progress indicator
                // The music progress ring is added only to a Shop button; HideSceneInternal and
                // UpdatePlayProgress drive it.
                if (listButtons[i] == CyvibexController.ButtonTypes.Shop)
                {
                    musicCircleTimer = bottombarButtons[i].gameObject.AddComponent<CircleTimerScript>();
                    musicCircleTimer.SetShowMode(false, false, 1.0f, 12.0f, ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Yellow],
                        28.0f);
                }
                #endregion

            } 

            #endregion

            if (groupBtn)
            {
                // The panel repeats Achievement only when the main row shows Bible instead. It
                // also holds the Shop or Teacher button that is missing from the main row, plus
                // Info and Settings.
                List<CyvibexController.ButtonTypes> listBtns = new List<CyvibexController.ButtonTypes>();
                if (AppConfig.EnableAchievements && CyvibexController.enableFullBible)
                {
                    listBtns.Add(CyvibexController.ButtonTypes.Achievement);
                }
                if (AppConfig.EnableInfoButton)
                {
                    listBtns.Add(CyvibexController.ButtonTypes.Info);
                }
                listBtns.Add(User.IsUserVELVATIX ? CyvibexController.ButtonTypes.Shop : CyvibexController.ButtonTypes.Teacher);
                listBtns.Add(CyvibexController.ButtonTypes.Settings);
                btnsCount = listBtns.Count;
                bottombarGroupedButtons = new ButtonS_UI[btnsCount];
                // Panel height is one button plus one padding per entry, plus topPaddingX. The
                // show position leaves the lower topPaddingX of the panel below the bar origin,
                // and the hide position puts its top half a padding below that origin. With
                // padding 10 (button 50) and 3 buttons: height 230, shown y 65, hidden y -120.
                float topPaddingX = 5.0f*CyvibexController.padding;
                float posGroupBtnX = bottombarButtons[bottombarButtons.Length - 1].transform.localPosition.x;
                
                Vector2 btnPanelSize = new Vector2(btnSize.x + 1.0f * CyvibexController.padding, (btnSize.y + CyvibexController.padding) * btnsCount + topPaddingX);
                groupBtnPanelShowPos = new Vector3(posGroupBtnX, btnPanelSize.y / 2 - topPaddingX, 2.0f);
                groupBtnPanelHidePos = new Vector3(posGroupBtnX, -btnPanelSize.y / 2 - CyvibexController.padding / 2, 2.0f);
                if (groupBtnPanel == null)
                {
                    groupBtnPanel = Cyvibex.Utils.SunSprite.CreateSpriteFromCollection("GroupPanel", bottomBarObj.transform,
                       btnPanelSize, "FrameCollection", "circleR40",
                       false, false, 0.5f, 0.5f, TaskUtils.Anchor.MiddleCenter);
                    groupBtnPanel.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.ShadeWhite];
                }
                groupBtnPanel.transform.localPosition = groupBtnPanelHidePos;

                #region Create Bottom Bar Grouped Buttons
                // Buttons start near the panel top and step down by the panel height minus
                // topPaddingX, divided by the count. In the example above that is 180 / 3 = 60,
                // with the first button at 230/2 - 5 - 25 = 85.
                buttonPos = new Vector3(0.0f, btnPanelSize.y / 2 - 0.5f * CyvibexController.padding - btnSize.x / 2, -0.1f);
                indent = (btnPanelSize.y-topPaddingX)/btnsCount;
                for (int i = 0; i < btnsCount; i++)
                {
                    bottombarGroupedButtons[i] = ButtonS_UI.CreateButtonS(groupBtnPanel.transform,
                        buttonPos,
                        listBtns[i], btnSize, CyvibexController.ButtonColors.Red);
                    bottombarGroupedButtons[i].SubscribeOnButtonClick(OnBottomBarButton);

                    buttonPos.y -= indent;
                    #region Music Circle progress indicator
                    if (listBtns[i] == CyvibexController.ButtonTypes.Shop)
                    {
                        musicCircleTimer = bottombarGroupedButtons[i].gameObject.AddComponent<CircleTimerScript>();
                        musicCircleTimer.SetShowMode(false, false, 1.0f, 12.0f, ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Yellow],
                            28.0f);
                    }
                    #endregion
                }
                #endregion
            }
        }

        /// <summary>
        /// Shows a small dot on the Chat button when a public room the user belongs to has messages
        /// newer than the user's stored timestamp for that group. The dot is hidden by scaling it
        /// to nearly zero, then updated from an asynchronous room query and a per-room new-message
        /// subscription.
        /// </summary>
        public void CheckNewChatMessages()
        {
            if (CyvibexController.enableChat)
            {
                if (DBUtils.currentUser != null)
                {
                    if (newMessageMark == null)
                    {
                        // The dot is created once, on the first Chat button found in the main row,
                        // and reused on later calls.
                        foreach (var btn in bottombarButtons)
                        {
                            if (btn.ButtonType == CyvibexController.ButtonTypes.Chat)
                            {
                                if(newMessageMark == null)
                                {
                                    var markSize = new Vector2(15.0f, 15.0f);
                                    newMessageMark = Cyvibex.Utils.SunSprite.CreateSpriteFromCollection("mark", btn.transform, markSize,
                                           "FrameCollection", "circleR40",
                                           false, false, 0.0f, 1.0f, TaskUtils.Anchor.MiddleCenter);
                                    newMessageMark.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Yellow];
                                    newMessageMark.transform.localPosition = new Vector3((btn.Size.x - markSize.x * 1.2f) / 2, (btn.Size.y - markSize.y * 1.2f) / 2, -2.0f);

                                    Cyvibex.Utils.SunSprite markBorder = Cyvibex.Utils.SunSprite.CreateSpriteFromCollection("markBorder", newMessageMark.transform,
                                        new Vector2(markSize.x + 4.0f, markSize.y + 4.0f),
                                           "FrameCollection", "circleR40",
                                           false, false, 0.0f, 1.0f, TaskUtils.Anchor.MiddleCenter);
                                    markBorder.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Red];
                                    markBorder.transform.localPosition = new Vector3(0.0f, 0.0f, 0.2f);
                                }
                                break;
                            }
                        }
                    }

                    if (newMessageMark != null)
                    {
                        newMessageMark.transform.localScale = CyvibexController.nearZeroVector;
                    }
                    // Each qualifying room in the result sets the dot's scale in turn, so the last
                    // such room decides the initial state. The subscription can show the dot
                    // later, when a newer message from someone else arrives.
                    DBUtils.GetRoomsForUser(DBUtils.currentUser, (DBChatRoom[] rooms) =>
                    {
                        foreach (DBChatRoom room in rooms)
                        {
                            if (room.type == DBChatRoom.ChatRoomType.Public && DBUtils.currentUser.groups.ContainsKey(room.Id) && newMessageMark != null)
                            {
                                DBUtils.OnNewMessage(room, 1, long.MaxValue, (DBMessage obj) =>
                                          {
                                              if (DBUtils.currentUser != null && obj.from != DBUtils.currentUser.Id)
                                              {
                                                  // groups maps a room id to the user's last-seen
                                                  // time, which is compared as a long against the
                                                  // message creation time.
                                                  if (obj.created_at > (long)DBUtils.currentUser.groups[room.Id] && newMessageMark != null)
                                                  {
                                                      newMessageMark.transform.localScale = Vector3.one;
                                                  }
                                              }
                                          });

                                if (room.last_update > 0 && DBUtils.currentUser != null &&
                                    (long)DBUtils.currentUser.groups[room.Id] < room.last_update)
                                {
                                    newMessageMark.transform.localScale = Vector3.one;
                                }
                                else
                                {
                                    newMessageMark.transform.localScale = CyvibexController.nearZeroVector;
                                }
                            }
                        }
                    }, true);
                }
            }

        }

        /// <summary>
        /// Applies review markers to icons for VELVATIX students. It first builds a MarkerFlag set
        /// per lesson from User.LessonStates, then updates each icon's marker, label, status and
        /// verify particles. Teachers and other users are skipped.
        /// </summary>
        public void UpdateLessonIconMarkers()
        {
            if (DBUtils.currentUser != null && User.IsUserVELVATIX && !User.IsTeacher)
            {
                Dictionary<int, MarkerFlag> markers = new Dictionary<int, MarkerFlag>();
                foreach (KeyValuePair<int, User.LessonState> lsp in User.LessonStates)
                {
                    int lessNum = lsp.Key;
                    // None has a bit of its own, so OR-ing in any other flag makes the value
                    // differ from None; only lessons with at least one further flag get an entry.
                    MarkerFlag lessMFlag = MarkerFlag.None;
                    if (lsp.Value.taskStates != null)
                    {
                        foreach (KeyValuePair<int, User.TaskState> tsp in lsp.Value.taskStates)
                        {
                            // A lesson gets NewMessage as soon as one of its tasks has a teacher
                            // update newer than the student's last view.
                            if (tsp.Value.teacherUpdated > tsp.Value.studentViewed)
                            {
                                lessMFlag |= MarkerFlag.NewMessage;
                                break;
                            }
                        }
                    }
                    if (lsp.Value.isSubmitted)
                    {
                        lessMFlag |= MarkerFlag.Submitted;
                    }
                    if (lsp.Value.isVerified)
                    {
                        lessMFlag |= MarkerFlag.Verified;
                        if (lsp.Value.showVerifyEffect)
                        {
                            lessMFlag |= MarkerFlag.VerifyEffect;
                        }
                    }
                    if (lessMFlag != MarkerFlag.None)
                    {
                        markers.Add(lessNum, lessMFlag);
                    }
                }

                // apply markers to UC
                foreach (LessonIconController ic in iconCtrls)
                {
                    MarkerFlag mflag = markers.ContainsKey(ic.Lesson.number) ? markers[ic.Lesson.number] : MarkerFlag.None;
                    if (mflag != MarkerFlag.None)
                    {
                        // Marker index 0 shows the new-message marker; -1 is passed when there is
                        // no new message.
                        ic.ShowMarker(mflag.HasFlag(MarkerFlag.NewMessage) ? 0 : -1, CyvibexController.CyvibexColors.Red);
                        ic.submitted = mflag.HasFlag(MarkerFlag.Submitted);
                        ic.verified = mflag.HasFlag(MarkerFlag.Verified);
                        var spr = ic.LabelSpr;
                        if (spr != null)
                        {
                            spr.transform.localPosition = new Vector3(spr.transform.localPosition.x, spr.transform.localPosition.y, -0.95f);
                            if (ic.verified)
                            {
                                // The verify effect plays for 15 seconds. Its callback then writes
                                // the lesson's submitted and verified timestamps back through
                                // DBUtils, with the final argument false.
                                if (mflag.HasFlag(MarkerFlag.VerifyEffect))
                                {
                                    if (!Features.HasFlag("DisableIconVerifyEffect"))
                                    {
                                        // The particle object is created once per icon and reused
                                        // on later calls.
                                        if (ic.IconUI.particleEffect == null)
                                        {
                                            ic.IconUI.particleEffect = CustomParticles.CreateInstance(ic.transform, "Textures/star");
                                            ic.IconUI.particleEffect.transform.localPosition = new Vector3(0, 0, 1);
                                            ic.IconUI.particleEffect.PresetIconVerifyEffect(ic.IconUI._frameSpr.Size);
                                        }
                                        ic.IconUI.RunParticleEffect(15.0f, () =>
                                        {
                                            string chatRoomId = DBUtils.ChatRoomId(ic.Lesson.number, User.UserID);
                                            long submittedAtTs = 0;
                                            long verifiedAtTs = 0;
                                            if (User.LessonStates.ContainsKey(ic.Lesson.number))
                                            {
                                                submittedAtTs = User.LessonStates[ic.Lesson.number].submittedAt;
                                                verifiedAtTs = User.LessonStates[ic.Lesson.number].verifiedAt;
                                            }
                                            DBUtils.UpdateStudentLessonFlags(chatRoomId, DBUtils.CurrentLocale, submittedAtTs, verifiedAtTs, false);
                                        });
                                    }

                                }
                                ic.SetStatus(LessonIconController.Status.Verified);
                            }
                            else if (ic.submitted)
                            {
                                ic.SetStatus(LessonIconController.Status.Submitted);
                            }
                            else
                            {
                                // Neither verified nor submitted: the label goes back to the
                                // default frame sprite, size and colours.
                                spr.SetSprite("frameIcon_label");
                                spr.Size = new Vector2(41.05f, 39.00f);
                                spr.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White];
                                ic.LabelTextColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
                                ic.LabelText = ic.GetLabelText();
                            }
                            if (!ic.verified && ic.IconUI.particleEffect != null)
                            {
                                ic.IconUI.particleEffect.Stop();
                            }
                        }
                    }
                    else
                    {
                        // Icons without markers lose both flags, and their label colours and text
                        // are reset.
                        ic.submitted = false;
                        ic.verified = false;
                        if (ic.LabelSpr != null)
                        {
                            ic.LabelSpr.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White];
                            ic.LabelTextColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
                            ic.LabelText = ic.GetLabelText();
                        }
                    }
                }
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Dispatches bottom bar and grouped panel clicks by button type. Any button other than
        /// GroupV also closes the grouped panel afterwards.
        /// </summary>
        void OnBottomBarButton(string name, CyvibexController.ButtonTypes btnType)
        {
            switch (btnType)
            {
                case CyvibexController.ButtonTypes.Info:
                    {
                        CyvibexController.LoadInfoScene();
                        break;
                    }
                case CyvibexController.ButtonTypes.Gift:
                    {
                        break;
                    }
                case CyvibexController.ButtonTypes.Chat:
                    {
                        CyvibexController.LoadChatScene();
                        break;
                    }
                case CyvibexController.ButtonTypes.UserBoy:
                case CyvibexController.ButtonTypes.Teacher:
                    {
                        // UserBoy and Teacher share one route: VELVATIX users go to the users
                        // scene, others to the avatars scene or the age scene, depending on
                        // AppConfig.
                        if (User.IsUserVELVATIX)
                        {
                            CyvibexController.LoadUsersScene(User.ActivCode);
                        }
                        else if (AppConfig.isAvatarsScene)
                        {
                            CyvibexController.LoadAvatarsScene();
                        }
                        else
                        {
                            CyvibexController.LoadAgeScene();
                        }
                        break;
                    }
                case CyvibexController.ButtonTypes.Settings:
                    {
                        CyvibexController.LoadSettings(false);
                        break;
                    }
                case CyvibexController.ButtonTypes.GroupV:
                    {
                        ShowGroupPanel(groupHidden);
                        break;
                    }
                case CyvibexController.ButtonTypes.Shop:
                    {
                        CyvibexController.LoadShopScene();
                        break;
                    }
                case CyvibexController.ButtonTypes.Achievement:
                    {
                        HandHelper.AnimHelperStop(true);
                        // Only a button that is a direct child of the bottom bar is found by name
                        // here. A very long press on it in developer mode predownloads all
                        // available lessons instead of opening achievements.
                        var target = bottomBarObj.transform.Find(name);
                        if (Settings.DeveloperMode && target != null &&
                        target.GetComponent<Cyvibex.Handlers.ButtonS>().isVeryLongPress)
                        {
                            StartCoroutine(Lesson.PredownloadAllAvailableLessonsIe());
                        }
                        else
                        {
                            CyvibexController.achievementHandler.ShowAchievements();
                            Resources.UnloadUnusedAssets();
                        }

                        break;
                    }
                case CyvibexController.ButtonTypes.ListSearch:
                    OnClickBtnFindLesson(String.Empty);
                    break;
                default:
                    break;
            }
            if (btnType != CyvibexController.ButtonTypes.GroupV)
            {
                ShowGroupPanel(false);
            }
        }
        #endregion

        #region Elements on the scene
        /// <summary>
        /// Slides the grouped panel over 0.3 s with DOTween and records the new state;
        /// OnBottomBarButton passes groupHidden, so GroupV toggles the panel.
        /// </summary>
        private void ShowGroupPanel(bool show = true)
        {
            if (groupBtnPanel != null)
            {
                groupBtnPanel.transform.DOLocalMove(show ? groupBtnPanelShowPos : groupBtnPanelHidePos, 0.3f)
                    .SetEase(Ease.OutSine);
                groupHidden = !show;
            }
        }

        /// <summary>
        /// Searches the main row first, then the grouped panel. isInGrouped becomes true once the
        /// search reaches the panel, even when the button is not found there and null is returned.
        /// </summary>
        public ButtonS_UI GetBottomBarButton(CyvibexController.ButtonTypes btnType, out bool isInGrouped)
        {
            isInGrouped = false;
            foreach (ButtonS_UI btn in bottombarButtons)
            {
                if (btn.ButtonType == btnType)
                {
                    return btn;
                }
            }
            if ((bottombarGroupedButtons != null) && (bottombarGroupedButtons.Length > 0))
            {
                isInGrouped = true;
                foreach (ButtonS_UI btn in bottombarGroupedButtons)
                {
                    if (btn.ButtonType == btnType)
                    {
                        return btn;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Places the difficulty selector above the top bar origin when AppConfig enables it;
        /// SetLevelOfDifficultySize later sets its width and x.
        /// </summary>
        private void ShowDifficultySelector()
        {
            if (AppConfig.EnableDifficultySelector)
            {
                Vector2 panelSize = new Vector2(130, CyvibexController.padding * 5.2f);

                // Here we define top position of the difficulty selector panel
                float posPanelY = panelSize.y / 2 + CyvibexController.padding * 0.5f;
                DifficultySelector.Instance.Init(topbarObj.transform, new Vector3(0.0f, posPanelY, -10), panelSize);
            }
        }

        /// <summary>
        /// Hides the selector by moving it far along z instead of destroying it.
        /// </summary>
        private void HideDifficultySelector()
        {
            if (DifficultySelector.IsInstance)
            {
                var position = Handlers.DifficultySelector.Instance.transform.localPosition;
                position.z = 1000;
                DifficultySelector.Instance.transform.localPosition = position;
            }
        }

        //set xPos and width of Level of Difficulty between left edge of star-score and right edge of diamond-score
        private void SetLevelOfDifficultySize()
        {
            // Fits the selector between the two score panels. Its width is what remains after both
            // panels and three paddings, capped at 20 paddings: ScreenWidth 640, padding 10 and
            // panels 120 and 140 wide give 350, capped to 200.
            float diamondPanelWidth = DiamondScorePanel.Instance.Size.x;
            float starPanelWidth = StarScorePanel.Instance.Size.x;
            float diffSelectorWidth = CyvibexController.ScreenWidth - CyvibexController.padding * 3 - (diamondPanelWidth + starPanelWidth);
            diffSelectorWidth = (diffSelectorWidth > CyvibexController.padding * 20) ? CyvibexController.padding * 20 : diffSelectorWidth; // limit for ipad
            float panelsWidthDiff = DiamondScorePanel.Instance.LeftSidePosX - StarScorePanel.Instance.RightSidePosX;
            float panelXPos = 0.0f; // center if diffSelectorWidth small to ScoreScore's right < DiamonScore's left 
            //if no place then align right to StarScorePanel
            if ((diffSelectorWidth / 2 + 3*CyvibexController.padding / 2 > DiamondScorePanel.Instance.LeftSidePosX) ||
                (-diffSelectorWidth / 2 - 3*CyvibexController.padding / 2 < StarScorePanel.Instance.RightSidePosX))
            {
                panelXPos = StarScorePanel.Instance.RightSidePosX + panelsWidthDiff / 2.0f; // align right to StarScorePanel
            }
            if (DifficultySelector.IsInstance)
            {
                Handlers.DifficultySelector.Instance.PanelXPos = panelXPos;
                Handlers.DifficultySelector.Instance.Width = diffSelectorWidth;
            }
            bool isInGrouped;
            // Also recolours the Settings button: green in developer mode, red otherwise.
            ButtonS_UI settingsBtnScript = GetBottomBarButton(CyvibexController.ButtonTypes.Settings, out isInGrouped);
            if (settingsBtnScript != null)
            {
                CyvibexController.ButtonColors cl = Settings.DeveloperMode
                ? CyvibexController.ButtonColors.GreenLight
                : CyvibexController.ButtonColors.Red;
                settingsBtnScript.FadeButtonColor(cl, 0.5f);
            }
        }

        #endregion

        #region Interface

        #region Visibility Methods
        /// Shows/Hides the scene
        public static void HideScene(bool value)
        {
            // Hiding a scene that does not exist does nothing; showing goes through Instance and
            // so creates the scene.
            if (value && instance == null)
            {
                return;
            }

            Instance.HideSceneInternal(value);
        }

        /// Hides score panels
        public static void HideScoresPanel()
        {
            // Both score panels get visibility mode 1 and the star panel goes to full-hidden mode;
            // HideSceneInternal sets mode 0 when showing.
            DiamondScorePanel.Instance.SetVisibilityMode(1);
            StarScorePanel.Instance.SetVisibilityMode(1);

            StarScorePanel.Instance.SetFullHiddenMode(true);
            StarScorePanel.Instance.SetTopBarPosition(true);
        }

        /// <summary>
        /// Hiding moves the scene to z 2000, pauses score panel clicks and saves the scroll
        /// position. Showing moves it back to z 0 and rebuilds the top UI, background and music.
        /// Both idle timers restart on show, so the hand hint waits its full delay.
        /// </summary>
        public void HideSceneInternal(bool value)
        {
            Vector3 pos = transform.localPosition;

            if (value)
            {
                // Download analytics are sent only on a visible-to-hidden change, detected by z
                // still being 0.
                if (pos.z == 0)
                {
                    DownloadLessonAssetsController.SendDnldAnalytics();
                }

                pos.z = 2000;
                transform.localPosition = pos;
                HideDifficultySelector();
                HideScoresPanel();
                DiamondScorePanel.ButtonScript.IsPaused = true;
                StarScorePanel.ButtonScript.IsPaused = true;
                
                _isCurrenStateHidden = true;
                StoreScrollerPosition();
                return;
            }

            pos.z = 0;
            transform.localPosition = pos;
            timeSinceLastHelper = timeSinceLastTouch = Time.time;

            DiamondScorePanel.Instance.SetVisibilityMode(0);
            StarScorePanel.Instance.SetVisibilityMode(0);
            DiamondScorePanel.ButtonScript.IsPaused = false;
            StarScorePanel.ButtonScript.IsPaused = false;

            // Score panels are placed at the top screen edge, leaving room for the difficulty
            // selector when it is enabled.
            float posPanelsY = CyvibexController.ScreenHeight / 2.0f;
            StarScorePanel.Instance.SetBarShownPosition(posPanelsY, AppConfig.EnableDifficultySelector);
            DiamondScorePanel.Instance.SetBarShownPosition(posPanelsY, AppConfig.EnableDifficultySelector);
            StarScorePanel.Instance.SetTopBarPosition(false);

            ShowDifficultySelector();
            SetLevelOfDifficultySize();

            if (DifficultySelector.IsInstance)
            {
                DifficultySelector.Instance.Refresh();
            }


            CyvibexController.LoadHomeBackground();
            _isCurrenStateHidden = false;

            //Here we begin to play music
            ProfileEndAndStartBlock("playMusic");
            if (CyvibexController.voiceOverAudio.audioSource != null)
            {
                CyvibexController.voiceOverAudio.audioSource.outputGroup = CyvibexController.soundControl.voiceGroup;
            }
            if (musicCircleTimer != null)
            {
                musicCircleTimer.UpdateProgress(-1);
            }
            CyvibexController.backgrdMusicController.PlayBackgrdMusic();

            //Here we send the analytics event
            string logEvent = "BackgroundMusic";

            // The analytics event records whether music is audible (music setting on and device
            // volume not too low) and whether the default track is playing.
            Dictionary<string, object> logInfo = new Dictionary<string, object>();
            logInfo.Add("isMusicPlaying", Settings.MusicOn && !PlatformAPIs.isOutputVolumeTooLow());
            logInfo.Add("isMusicDefault",
                CyvibexController.backgrdMusicController.backgrdAudioPath == BackgrdMusicController.DEFAULT_MUSIC_PATH);
            Main.SendEvent(logEvent, logInfo);

            // Here we indicate circle progress
            isShowMusicProgress = !string.IsNullOrEmpty(CyvibexController.backgrdMusicController.backgrdAudioPath);
            if (!isShowMusicProgress && musicCircleTimer != null)
            {
                musicCircleTimer.UpdateProgress(-1);
            }
        }

        /// <summary>
        /// Reports hidden when no instance exists, so callers can test visibility without creating
        /// the scene.
        /// </summary>
        public static bool IsHidden
        {
            get
            {
                if (instance == null)
                {
                    return true;
                }

                return _isCurrenStateHidden;
            }
        }

        /// <summary>
        /// Returns the instance's GameObject or null; used as an existence check that does not
        /// create the scene through Instance.
        /// </summary>
        public static GameObject isGameObject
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
        #endregion

        /// Refreshes the scene. 
        /// Creates scene if it doesn't exists
        public void RefreshScene(bool isHidden = false, bool force = false)
        {
            // Sizes the bottom bar, loads the lessons JSON for the current language and level,
            // builds icons, and unhides the scene when it was hidden but isHidden is false. If the
            // JSON file is missing, it unpacks the preloaded copy when neither web loading nor a
            // web platform is in use. If the file is empty or initialisation fails, it asks the
            // main script to download the JSON.
            Debug.LogDebug("*** HomeScene - RefreshScene is called!", Color.white);

            // start of scene prepare:
            ProfileStartLoadingScene("HomeScene");
            ProfileStartBlock("posElem");

            topbarHeight = ScorePanel.topbarHeight;

            btmbarHightBase = CyvibexController.GetNaviBarHeight();
            Vector2 bottombarSize = Vector2.zero;
            // The bar height includes the unsafe area at the bottom, and the sprite is drawn a
            // sixth of a padding taller than its collider.
            bottombarSize.y = btmbarHightBase + CyvibexController.unsafeAreaBotHeight;
            bottombarSize.x = CyvibexController.ScreenWidth;
            bottomBarObj.Size = new Vector2(bottombarSize.x, bottombarSize.y + CyvibexController.padding/6.0f);
            bottomBarObj.GetComponent<BoxCollider>().size = bottombarSize;

            botbarHeight = bottombarSize.y;

            PositionElements();

            CheckSettings();

            iconWidth = LessonIconUI.LessonIconWidth;
            iconHeight = iconWidth * LessonIconUI.IconAspect;

            // end of scene prepare

            ProfileEndAndStartBlock("loadBg");

            bool forceLessonRefresh;
            // Evaluated as (previous language set and different) or no lessons loaded or force;
            // any of these makes Lesson reinitialise from the JSON.
            if ((!string.IsNullOrEmpty(currentLessonsLanguage) && 
                 currentLessonsLanguage != language || Lesson.Count < 1 || force))
            {
                forceLessonRefresh = true;
            }
            else
            {
                forceLessonRefresh = false;
            }
            // Recorded before loading, so that MaybeRefreshLessons compares pending JSON against
            // this language.
            currentLessonsLanguage = language;
            string path = Storage.GetLessonsJsonPath(language, level);
            if (!Storage.FileExists(path) && !Settings.LoadAllFromWeb && !CommonUtils.IsWebPlatform())
            {
                Debug.LogWarning("Lessons JSON missing - unpacking preloaded json & icons");
                CyvibexController.mainScript.isLessonsJsonUpdated = false;
                if (!Storage.UnpackPreloadedJsonAndIcons())
                {
                    // If unpacking fails, the next CreateIcons requests a JSON update.
                    shouldTryToUpdateLessonsJson = true;
                }
            }
            string jsonString = Storage.ReadString(path);
            bool isNeedTryDownload = true;

            ProfileEndBlock();

            // An empty file skips initialisation and goes straight to a download request; a
            // non-empty file leads to a download only if InitLessonsAndIcons reports failure.
            if (!string.IsNullOrEmpty(jsonString))
            {
                isNeedTryDownload = !InitLessonsAndIcons(jsonString, forceLessonRefresh);
            }
            if (isNeedTryDownload)
            {
                CyvibexController.mainScript.TryToUpdateLessonsJson();
            }
            if (!CyvibexController.unloadUnusedAssetsNewMode)
            {
                Resources.UnloadUnusedAssets();
            }

            if (Settings.IsOffline)
            {
                // In offline mode a red OFFLINE label is added under the child named TopBar on
                // each refresh.
                ISunText txtoff = UTextCreate.CreateUiTextGO(transform.Find("TopBar").gameObject, "Offline", true);
                txtoff.FontSize(25);
                txtoff.TextContainerSize = new Vector2(100, 20);
                txtoff.color = Color.red;
                txtoff.text = "OFFLINE";
                txtoff.rectTransform.localPosition = new Vector3(0.0f, 0.0f, -2);
            }

            ProfileStartBlock("unhideScene");

            // check HomeScene visibility == show if "be" hidden
            if (_isCurrenStateHidden && !isHidden)
            {
                // This only unhides; an already visible scene, or an explicit hidden request, is
                // left as it is.
                HideScene(false);
            }

            ProfileEndBlock();

            ProfileFinishLoadingScene(); // profiling: end of scene prepare

            DialogM.DestroyObj();

            // Anonymous database users who are not VELVATIX users are asked to register after each
            // refresh.
            if (!User.IsUserVELVATIX && DBUtils.currentUser != null &&
                DBUtils.currentUser.type == DBUser.UserType.Anonymous)
            {
                DBUtils.AskToRegiser();
            }
        }

        /// <summary>
        /// Applies a newly downloaded lessons JSON. Settings are checked again, the next
        /// CreateIcons is told not to request another update, and lessons are reinitialised with a
        /// forced refresh. Returns whether initialisation succeeded.
        /// </summary>
        public bool RefreshLessons(string json, JSONNode jsonObj = null)
        {
            CheckSettings();

            shouldTryToUpdateLessonsJson = false;
            ProfileStartLoadingScene("HomeSceneRefresh");
            return InitLessonsAndIcons(json, true, jsonObj);
        }

        public static void ClearNewLessonsJson()
        {
            newLessonsJsonString = "";
        }

        public static void StoreNewLessonsJson(string json, string language, JSONNode obj = null)
        {
            // Empty JSON is ignored, which keeps any earlier pending copy.
            if (!string.IsNullOrEmpty(json))
            {
                newLessonsJsonString = json;
                newLessonsLanguage = language;
                newLessonsJsonObj = obj;
            }
        }

        public static void MaybeRefreshLessons(bool isOnlyInHome = false)
        {
            bool isRefreshed = false;
            // Applies pending lessons JSON when allowed and the language still matches, then may
            // scroll to a newly added lesson. With isOnlyInHome true, the JSON is applied only
            // while home is visible, no lesson scene exists, or the lesson scene has not created a
            // regular lesson.
            if (!string.IsNullOrEmpty(newLessonsJsonString))
            {
                if (!isOnlyInHome || !IsHidden || CyvibexController._LessonScene == null ||
                    CyvibexController._LessonScene != null && !CyvibexController._LessonScene.isRegularLessonCreated)
                {
                    if (newLessonsLanguage.Equals(Settings.Language) && newLessonsLanguage.Equals(currentLessonsLanguage))
                    {
                        Debug.Log("MaybeRefreshLessons: isOnlyHome=" + isOnlyInHome + " HomeScene.IsHidden=" + IsHidden +
                            " _LessonScene=" + (CyvibexController._LessonScene != null ? "obj  _LessonScene.isRegularLessonCreated = " + 
                                CyvibexController._LessonScene.isRegularLessonCreated : "NULL") + "  isGameObject=" + (isGameObject != null ? "obj" : "NULL"));
                        bool isSuccessfull = false;
                        Debug.Log("Applying refreshed " + newLessonsLanguage + "/Level1.json via " + (isGameObject != null ? "HomeScene" : " direct Lessons init"));
                        // With a live scene the icons are rebuilt too; otherwise only the Lesson
                        // data is reinitialised.
                        if (isGameObject != null)
                        {
                            isSuccessfull = Instance.RefreshLessons(newLessonsJsonString, newLessonsJsonObj);
                        }
                        else
                        {
                            isSuccessfull = Lesson.InitializeLessonsFromJson(newLessonsJsonString, true, newLessonsJsonObj);
                        }

                        // The pending JSON is dropped after one attempt, whether or not it
                        // succeeded.
                        newLessonsJsonString = "";
                        if (isSuccessfull)
                        {
                            Lesson.DownloadFirstAvailableLesson();
                        }
                        isRefreshed = true;
                    }
                }
            }
            // When no JSON was applied but the scene is kept alive between screens, only the icon
            // statuses are refreshed.
            if (!isRefreshed && isGameObject != null && Settings.HasFlag(Settings.KeepHomeScene))
            {
                Instance.RefreshLessonsIconsStatus(); // refresh lesson status in home scene with appTo store
            }

            // scroll to new icon in HomeScene:
            if (!isOnlyInHome && lessonsIdxForScroll.Count > 0 && lessonsIdxForScroll.Count != Lesson.lessonsIdx.Count
                && Features.HasFlag("scrollToNewLesson"))
            {
                // Fewer lessons than remembered: the key list is rebuilt from the current index.
                // More: new keys are added, and the list scrolls to the first new lesson that is
                // visible at the current level, published and not a system lesson.
                bool isDel = lessonsIdxForScroll.Count > Lesson.lessonsIdx.Count; // deleting some lessons -> copy actual to keys
                bool isNewLessAdded = false;
                if (isDel) { lessonsIdxForScroll.Clear(); }
                foreach (DictionaryEntry lessonKeyPair in Lesson.lessonsIdx)
                {
                    if (isDel)
                    {
                        lessonsIdxForScroll.Add(((int)lessonKeyPair.Key));
                    }
                    else
                    {
                        if (!lessonsIdxForScroll.Contains((int)lessonKeyPair.Key))
                        {
                            Lesson l = (Lesson)lessonKeyPair.Value;
                            if (!isNewLessAdded && l.IsVisibleByLevel( Settings.LevelOfDifficulty ) 
                                && l.published && !l.isSystem)
                            {
                                Instance.ScrollToLessonIconByLessId( l.number );
                                isNewLessAdded = true;
                            }
                            lessonsIdxForScroll.Add(((int)lessonKeyPair.Key));
                        }
                    }
                }
            }
        }

        public static void InitLessonsIdxForScroll()
        {
            // Seeds the seen-lessons list so the first MaybeRefreshLessons has something to
            // compare against; without the feature flag nothing is tracked.
            if (Features.HasFlag("scrollToNewLesson"))
            {
                foreach (int key in Lesson.lessonsIdx.Keys)
                {
                    lessonsIdxForScroll.Add( key );
                }
            }
        }

        private void SetButtonsPause(bool enable)
        {
            // Records the pause state and applies it to icon buttons once icons exist. Before
            // isLoaded only the flag changes, and CreateIcons later clears it.
            isPaused = enable;

            if (!isLoaded)
            {
                return;
            }

            if (iconCtrls != null)
            {
                for (int i = 0; i < iconCtrls.Length; i++)
                {
                    if (iconCtrls[i].ButtonScrt != null)
                    {
                        iconCtrls[i].ButtonScrt.IsPaused = enable;
                    }
                }
            }
        }
        #endregion

        #region Life
        private void Update()
        {
            // Per-frame driver while visible. It updates scroll state and asset unloading, then,
            // once icons are loaded, runs the helper, lazy loader, download priorities, update
            // prompt, Shop button enabling, music ring and selector resizing.
            if (_isCurrenStateHidden)
            {
                return;
            }

            #region Scrolling Actions

            // Scrolling is not processed while a LessonsGroup instance exists.
            if (scroller != null && !LessonsGroup.IsInstance)
            {
                scroller.ScrollController();
                bool didScroll = scroller.didScrolling || scroller.isAnimating;
                scrolling = didScroll || prevScrolling || scrollingHelper.isSliding;
                prevScrolling = didScroll;

                if (scrolling)
                {
                    ShowGroupPanel(false);
                }
            }

            //try unloading icons:
            if (scroller != null && countDelay <= 0 &&
                (scroller.Position.y < scroller.contentAreaY_top - CyvibexController.padding ||
                 scroller.Position.y > scroller.contentAreaY_top + scroller.contentHeight +
                 scrollingHelper.GetBottomPosY + CyvibexController.padding))
            {
                // Assets are unloaded when the scroll position is more than one padding above the
                // content top or more than one padding below its bottom (content height plus the
                // helper's bottom offset), at most once per countdown.
                Resources.UnloadUnusedAssets();
                countDelay = 1000;
            }
            else if (countDelay > 0)
            {
                countDelay--;
            }
            #endregion

            ButtonCollider();

            if (isLoaded)
            {
                AnimHelperUpdate();
                // The lazy loader keeps running until it reports done; after that it runs only
                // while scrolling with unloading enabled.
                if (!iconsLazyLoaderDone || (scrolling && unloadIcons))
                {
                    IconsLazyLoaderUpdate();
                }

                CheckIconsForDnld();
                TestForMustUpdate_Update();

                // Once the music system scene is downloaded, the treble clef is refreshed and a
                // disabled Shop button is enabled if the story scene is downloaded or does not
                // exist.
                var btn = GetBottomBarButton(CyvibexController.ButtonTypes.Shop, out bool isInGrouped);
                if (btn != null && !btn.Enabled && Lesson.IsSystemSceneDownloaded(CyvibexController.SystemLesson.MusicScene))
                {
                    DiamondScorePanel.Instance.RefreshTrebleClef();
                    if ((Lesson.IsSystemSceneDownloaded(CyvibexController.SystemLesson.StoryScene)) ||
                        !Lesson.IsSystemSceneExist(CyvibexController.SystemLesson.StoryScene))
                    {
                        btn.EnableButtonUI(true);
                    }
                }

                UpdatePlayProgress();


                // A change in score panel width makes the selector fit itself again; the flags are
                // cleared so this runs once per change.
                if (StarScorePanel.Instance.scoreWidthChanged || DiamondScorePanel.Instance.scoreWidthChanged)
                {
                    SetLevelOfDifficultySize();
                    StarScorePanel.Instance.scoreWidthChanged = false;
                    DiamondScorePanel.Instance.scoreWidthChanged = false;
                }

                //Demo show things at first run
                if (AppConfig.isAdventureMode && CyvibexController.mainScript.isFreshAppInstall && !StickersScene.isShownStickersScene && !string.IsNullOrEmpty(CyvibexController.avatarStr))
                {
                    StickersScene.isShownStickersScene = true;
                }
            }

            // for showing icons label at realtime after change settings
            if (CyvibexController.NeedIconsLabelUpdate)
            {
                // Settings screens request a label refresh through this controller flag, which is
                // consumed here once.
                CyvibexController.NeedIconsLabelUpdate = false;
                RefreshIconsBTLabels();
            }

        }

        private void RefreshDwnlStatus()
        {
            // Marks icons whose lesson is queued for download as BeingDownloaded and, unless the
            // app is in preloaded mode, starts their progress display.
            for (int i = 0; i < iconCtrls.Length; ++i)
            {
                if (iconCtrls[i].Lesson != null && Cyvibex.Controllers.DownloadLessonAssetsController.lessonsForDnld.Contains(iconCtrls[i].Lesson.number))
                {
                    iconCtrls[i].SetStatus(LessonIconController.Status.BeingDownloaded);
                    if (!AppConfig.AppPreloadedMode)
                    {
                        iconCtrls[i].SetStartProgress();
                    }
                }
            }
        }

        void IconsLazyLoaderInit()
        {
            // Resets the lazy loader before a rebuild. The delay comes from a feature value
            // (default 1); when it reaches a fixed threshold the loader counts as done at once,
            // and Update then calls it only while scrolling.
            iconsLazyDelay = Features.GetInt("iconsLazyLoaderDelay", 1);
            startVisibleIconIdx = endVisibleIconIdx = 0;
            iconsLazyLoaderDone = iconsLazyDelay >= 0x4D;
            iconsLazyIdxs.Clear();
        }

        void IconsLazyLoaderUpdate(int minAmount = 0, bool force = false)
        {
            // Delegates to IconsLazyLoaderUpdateN.
            IconsLazyLoaderUpdateN();
            return;
        }

        void IconsLazyLoaderUpdateN( int minAmount = 0, bool force = false)
        {
            // Does nothing before icons and scroller exist or when lazy loading is disabled.
            // Otherwise it walks every icon: hidden icons (inside collapsed tags) drop their
            // texture; icons inside the direction-biased view window start loading once and join
            // iconsLazyIdxs; icons outside it that have started loading and are not updating drop
            // their texture.
            if (iconCtrls == null || CyvibexController.disableIconLazyLoad || scroller == null)
            {
                return;
            }

            int lastDirection = scroller.lastDirection;

            for (int idx = 0; idx < iconCtrls.Length; idx++)
            {
                if (iconCtrls[idx].isHidden)
                {
                    if (iconCtrls[idx].IsTexture)
                    {
                        iconCtrls[idx].RemoveTexture();
                        iconsLazyIdxs.Remove( idx );
                    }
                }
                else if (CheckIsIconVisibleN(idx, lastDirection))
                {
                    if (!iconCtrls[idx].loadingStarted)
                    {
                        iconCtrls[idx].SetPrefab();
                        iconCtrls[idx].TryRenderOrDnldOptimalLessonIcon();
                    }
                    if (!iconsLazyIdxs.Contains( idx ))
                    {
                        iconsLazyIdxs.Add( idx );
                    }
                }
                else if (iconCtrls[idx].loadingStarted && !iconCtrls[idx].updating)
                {
                    iconCtrls[idx].RemoveTexture();
                    iconsLazyIdxs.Remove( idx );
                }
            }
        }

        public static void ResetDnldAnalyticsProp()
        {
            // Zeroes the download and visibility counters and clears the icon queues for a new
            // measurement period.
            icons_dn = 0;
            icons_failed = false;
            iconsQueueList.Clear();
            good_icons_dnList.Clear();

            gray2tex_b0_5 = 0;
            gray2tex_b1_5 = 0;
            gray2tex_b5 = 0;
            gray2tex_b5plus = 0;
            stayedGrayOnScroll = 0;
            stayedGrayOnExit = 0;
            scroll_in_icons = 0;

            stayedGrayOnExit_maxVisibleTime = 0f;
            stayedGrayOnScroll_maxVisibleTime = 0f;

            icon_low_dn_b0_5 = 0;
            icon_low_dn_b1_5 = 0;
            icon_low_dn_b5 = 0;
            icon_low_dn_b5plus = 0;
            icon_good_dn_b0_5 = 0;
            icon_good_dn_b1_5 = 0;
            icon_good_dn_b5 = 0;
            icon_good_dn_b5plus = 0;
        }

        private void CheckIconsForDnld()
        {
            // Running downloads are counted as DownloadScript components under the controller's
            // temporary object. With the scene hidden and none running, the whole check is
            // skipped.
            int curDnld = CyvibexController.tempObj.GetComponentsInChildren<Cyvibex.IO.DownloadScript>().Length;
            if (IsHidden && curDnld == 0)
            {
                return;
            }

            List<int> visIconsNumbers;
            Dictionary<int, bool> iconsVisIdxs;
            // With collapsing, the lazy loader's index list defines what is near the view;
            // otherwise a fixed index range around the visible icons is used. Both calls also
            // restore removed textures.
            if (isCollapseIconsByTag)
            { 
                visIconsNumbers =  GetVisIconTexAndSetIfNeedN( 1, out iconsVisIdxs); 
            }
            else
            {
                visIconsNumbers = GetVisIconTexAndSetIfNeed(1, out iconsVisIdxs);
            }
            if (curDnld > 0)
            {
                // Download keys are paths; the lesson number is parsed from each one and matched
                // against visible icons. Off-screen priority-1 downloads drop to 0, off-screen
                // forced full-resolution downloads drop to -1, and on-screen forced ones go to 0;
                // forced ones also restart their wait counter.
                foreach (string urlid in Cyvibex.IO.DownloadScript.instHash.Keys)
                {
                    Cyvibex.IO.DownloadScript d = (Cyvibex.IO.DownloadScript)Cyvibex.IO.DownloadScript.instHash[urlid];
                    int lesNum = LessonIconController.GetLessonNumFromPath(urlid);
                    if (!visIconsNumbers.Contains(lesNum))
                    {
                        if (d.Priority == 1)
                        {
                            d.SetPriority(0);
                        }
                        else if (d.forceOptResIcon)
                        {
                            d.SetPriority(-1);
                            d.ReInitWaitCounter = true;
                        }
                    }
                    else if (d.forceOptResIcon)
                    {
                        d.SetPriority(0);
                        d.ReInitWaitCounter = true;
                    }
                }
            }

            UpdateForAnalytics(iconsVisIdxs);
        }

        void UpdateForAnalytics( Dictionary<int, bool> iconsVisIdxs )
        {
            // Compares this frame's visibility map with the previous one. An icon that was gray
            // (no texture) and now has one is bucketed by how long it stayed gray: a
            // noTextureTimer of 1.2 s increments gray2tex_b1_5. Gray icons that stay gray
            // accumulate time, and gray icons that leave the map count as stayedGrayOnScroll.
            if (iconsVisIdxsPrev != null)
            {
                // Counters change only when the set of icons or their texture states changed;
                // stayedGrayOnExit is counted again from zero on each such change.
                if (!iconsVisIdxsPrev.Keys.SequenceEqual(iconsVisIdxs.Keys) ||
                    !iconsVisIdxsPrev.Values.SequenceEqual(iconsVisIdxs.Values))
                {
                    stayedGrayOnExit = 0;
                    stayedGrayOnExit_maxVisibleTime = 0f;
                    foreach (int idx in iconsVisIdxs.Keys)
                    {
                        if (iconsVisIdxsPrev.ContainsKey(idx))
                        {
                            if (!iconsVisIdxsPrev[idx])
                            {
                                float stabTime = iconCtrls[idx].noTextureTimer;
                                if (iconsVisIdxs[idx])
                                {
                                    if (stabTime > 0f)
                                    {
                                        if (stabTime <= 0.5f)
                                        {
                                            gray2tex_b0_5++;
                                        }
                                        else if (stabTime <= 1.5f)
                                        {
                                            gray2tex_b1_5++;
                                        }
                                        else if (stabTime <= 5f)
                                        {
                                            gray2tex_b5++;
                                        }
                                        else
                                        {
                                            gray2tex_b5plus++;
                                        }
                                    }
                                    iconCtrls[idx].noTextureTimer = 0f;
                                }
                                else
                                {
                                    // A zero timer means the icon has just started being tracked
                                    // as gray, so it is counted once; time then accumulates by the
                                    // frame delta.
                                    if (stabTime == 0f)
                                    {
                                        stayedGrayOnExit++;
                                    }
                                    stabTime += Time.deltaTime;
                                    if (stabTime > stayedGrayOnExit_maxVisibleTime)
                                    {
                                        stayedGrayOnExit_maxVisibleTime = stabTime;
                                    }
                                    iconCtrls[idx].noTextureTimer = stabTime;
                                }
                            }
                        }
                        else
                        {
                            if (!iconsVisIdxs[idx])
                            {
                                iconCtrls[idx].noTextureTimer = 0f;
                            }
                        }
                    }
                    foreach (int idx in iconsVisIdxsPrev.Keys)
                    {
                        if (!iconsVisIdxs.ContainsKey(idx) && !iconsVisIdxsPrev[idx])
                        {
                            stayedGrayOnScroll++;
                            float stabTime = idx < iconCtrls.Length ? iconCtrls[idx].noTextureTimer : 0f;
                            if (stabTime > stayedGrayOnScroll_maxVisibleTime)
                            {
                                stayedGrayOnScroll_maxVisibleTime = stabTime;
                            }
                        }
                    }

                }
                // dn_stable_period_last grows while the same icons stay in view and restarts at
                // zero when the set changes.
                if (iconsVisIdxsPrev.Keys.SequenceEqual(iconsVisIdxs.Keys))
                {
                    dn_stable_period_last += Time.deltaTime;
                }
                else
                {
                    dn_stable_period_last = 0f;
                }
            }
            iconsVisIdxsPrev = iconsVisIdxs;
        }

        #region ButtonsBehaviors

        private void ButtonCollider()
        {
            // Any raycast hit other than the star score object calls SwitchScoreLangPanel with
            // true on the star panel.
            if (Input.GetMouseButtonDown(0) && Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(InputS.mousePosition), out var hit, CyvibexController.RayDistance))
            {
                if (hit.collider.name != "star_score")
                    StarScorePanel.Instance.SwitchScoreLangPanel(true);
            }

            // Icon buttons are paused on the first scrolling frame and resumed on the first still
            // frame; icons process their click state only while the list is still.
            if (scrolling)
            {
                if (!isPaused)
                {
                    SetButtonsPause(true);
                }
            }
            else
            {
                if (isPaused)
                {
                    SetButtonsPause(false);
                }

                for (int i = 0; iconCtrls != null && i < iconCtrls.Length; i++)
                {
                    iconCtrls[i].UpdateClickIcon();
                }
            }
        }
        #endregion

        private void OnDestroy()
        {
            // Saves the scroll position so that the next scene instance can restore it.
            StoreScrollerPosition(); //for write in PlayerPrefs along with android save to xml
        }
        #endregion

        #region Methods

        #region Recources
        void PositionElements()
        {
            // Places the bottom bar at the screen bottom and recolours the Settings button by
            // developer mode; a missing Settings button only logs a warning.
            bottomBarObj.transform.localPosition = new Vector3(0.0f, 
                -CyvibexController.ScreenHeight / 2 + btmbarHightBase - CyvibexController.padding/6.0f, bottomBarObj.transform.localPosition.z);
            bool isInGrouped;
            ButtonS_UI settingsBtnScript = GetBottomBarButton(CyvibexController.ButtonTypes.Settings, out isInGrouped);
            if (settingsBtnScript == null)
            {
                UnityEngine.Debug.LogWarning("Settings button script not found.");
            }
            else
            {
                CyvibexController.ButtonColors cl = Settings.DeveloperMode
                    ? CyvibexController.ButtonColors.GreenLight
                    : CyvibexController.ButtonColors.Red;
                settingsBtnScript.FadeButtonColor(cl, 0.5f);
            }
        }

        private bool InitLessonsAndIcons(string json, bool forceLessonRefresh = false, JSONNode jsonObj = null)
        {
            // Initialises lessons from the JSON. On success with at least one lesson, it enables
            // Shop when the system scenes allow, builds icons and applies markers. Returns false
            // for empty JSON or failed initialisation; in developer mode outside auto-test, a
            // failure opens the console one frame later. On the paths that build nothing the
            // loading indicator is stopped here; otherwise CreateIcons stops it.
            bool isSuccessfull = false;
            if (!string.IsNullOrEmpty(json))
            {
                ProfileStartBlock("initLessJson");
                var isLessonsEmpty = Lesson.Count == 0;
                isSuccessfull = Lesson.InitializeLessonsFromJson(json, forceLessonRefresh, jsonObj);
                // The platform is told that Unity has loaded when lessons go from none to
                // initialised.
                if (isLessonsEmpty)
                {
                    PlatformAPIs.OnUnityLoaded();
                }
                ProfileEndBlock();
                
                if (isSuccessfull && Lesson.Count != 0)
                {
                    bool isInGrouped;
                    var btn = GetBottomBarButton(CyvibexController.ButtonTypes.Shop, out isInGrouped);
                    if (btn != null)
                    {
                        btn.EnableButtonUI(Lesson.IsSystemSceneDownloaded(CyvibexController.SystemLesson.MusicScene) && (Lesson.IsSystemSceneDownloaded(CyvibexController.SystemLesson.StoryScene) ||
                        !Lesson.IsSystemSceneExist(CyvibexController.SystemLesson.StoryScene)));
                    }
                    CreateIcons();
                    UpdateLessonIconMarkers();
                }
                else
                {
                    // A forced refresh that parsed but produced no lessons means this language has
                    // none, so the user is told to choose another.
                    if (forceLessonRefresh & isSuccessfull)
                    {
                        UnityEngine.Debug.LogWarning("No lessons created, Lesson.Count = " + Lesson.Count);
                        MessageBox.Show("No lessons are available in this language, please choose another one");
                    }
                    else if (!isSuccessfull && Settings.DeveloperMode && !Settings.AutoTest)
                    {
                        StartCoroutine(ShowConsoleSceneOnInitIe());
                    }
                    CyvibexController.StopLoadingProcess();
                }
            }
            return isSuccessfull;
        }

        IEnumerator ShowConsoleSceneOnInitIe()
        {
            // Waits one frame before opening the console.
            yield return null;
            Consolation.Console.ShowConsole(false, false);
        }

        public void OnClickBtnFindLesson( string id )
        {
            // Opens the lessons list scene with the titles gathered in RecreateIcons. Picking an
            // item restores the previous highlight, scrolls quickly to that icon and then
            // highlights it, and returns to home after 0.2 s. The item id is the icon's visual
            // index.
            TextScene tscene = CyvibexController.LoadTextScene(ScenesCtrl.SceneEnum.LessonsListScene,
                Localization.Translate("LessonsListScene"), lessonsTitles, 22, 60, true);

            tscene.SubscribeOnTextItemClick(itemId =>
            {
                Dbg.Log($"Click id = {itemId}", Color.green);
                if (selectedIconIdx > -1)
                {
                    iconCtrls[selectedIconIdx].IconFrameColor = selectedIconColorDef;
                }
                AnimHelperScrollTo( itemId, true, 
                    () => { StartCoroutine( SetIconFrameHighlighting(itemId) ); } );
                selectedIconIdx = itemId;
                tscene.ReturnToPreviousScene(0.2f);
            });

            Resources.UnloadUnusedAssets();
        }

        IEnumerator SetIconFrameHighlighting(int itemId)
        {
            // Waits up to 300 frames for the icon frame to exist, then remembers its colour and
            // paints it highlight yellow.
            int i = 0;
            while (!iconCtrls[itemId].isFrameInit && i++ < 300 ) { yield return null; }
            selectedIconColorDef = iconCtrls[itemId].IconFrameColor;
            iconCtrls[itemId].IconFrameColor =  ColorUtils.HexToColor("#F7F722");
        }

        private int GetIconIdxByLessNum(int lessonNum)
        {
            // Linear search for the first icon showing the lesson; returns -1 when there is none.
            int iconIdx = -1;
            for (int i = 0; iconCtrls != null && i < iconCtrls.Length; i++)
            {
                if (iconCtrls[i].Lesson != null && iconCtrls[i].Lesson.number == lessonNum)
                {
                    iconIdx = i;
                    break;
                }
            }
            return iconIdx;
        }

        private int GetLessNumByScrollPos(float scrollPosY)
        {
            // Returns the lesson number of the first icon whose y, widened by the first-row
            // offset, lies inside the view at scrollPosY, or -1 when there is none.
            int foundIdx = -1;
            for (int i = 0; iconCtrls != null && i < iconCtrls.Length; i++)
            {
                if (iconCtrls[i].Lesson != null)
                {
                    float iconPosY = iconCtrls[i].transform.localPosition.y;
                    float offset = -firstIconShiftPosY;
                    if (iconPosY - offset < -scrollPosY && iconPosY + offset > -scrollPosY - viewHeight)
                    {
                        foundIdx = iconCtrls[i].Lesson.number;
                        break;
                    }
                }
            }
            return foundIdx;
        }

        public void ScrollToLessonIconByLessId(int lessonNum, bool isAnimated = true, bool isLevelChange = false)
        {
            StartCoroutine( ScrollToLessonIconByLessIdIe(lessonNum, isAnimated, isLevelChange));
        }

        IEnumerator ScrollToLessonIconByLessIdIe(int lessonNum, bool isAnimated, bool isLevelChange)
        {
            // Scrolls to a lesson's icon. A lesson number of zero or less means the next available
            // lesson, which is also remembered as lessonNumberLast. Without an icon it falls back
            // to the stored scroll position. Animated scrolls wait one frame and then refresh the
            // lazy loader.
            if (isAnimated)
            {
                yield return null;// wait end of level changing animation
            }
            float posY = 0;
            int iconIdx = -1;
            if (lessonNum <= 0)
            {
                Lesson less = Lesson.GetNextAvailableLesson(-1, false, true);
                if (less != null)
                {
                    lessonNum = less.number;
                    lessonNumberLast = lessonNum; // store for avatars progress
                }
            }
            iconIdx = GetIconIdxByLessNum(lessonNum); 
            posY = iconIdx >= 0 ? IconToScrollPosition(iconIdx) // scroll to icon
                : Settings.LessonIconScrollPosY; // current-stored position
            // Nothing is stored or moved when the target equals the current position.
            if (posY != scroller.Position.y)
            {
                StoreScrollerPosition(posY);
                ScrollToPosition(posY, isAnimated);
                if (isAnimated)
                {
                    IconsLazyLoaderUpdate(14, true);
                }
            }
        }

        float GetTagAreaHeight( bool isTagBodyHidden, int visLessCount )
        { 
            // Height of a tag area: the header alone when collapsed, otherwise the header plus
            // rows of icons plus top and bottom padding. 7 lessons in 3 columns give 3 rows, so
            // the body is 3 * (iconHeight + iconsPaddingY) plus both paddings.
            int iconsColumnCount = IconsColumnCount;
            int rows = Mathf.CeilToInt((float)visLessCount / (float)iconsColumnCount);
            return (tagHeaderHeight + (isTagBodyHidden ? 0 : rows * (iconHeight + iconsPaddingY) + topPaddingForIcons + bottomPaddingForIcons));
        }

        void FillLessonsTitles(Lesson lesson, int visualIdx)
        {
            // Adds a list entry for published lessons, or for every lesson in developer mode. The
            // label joins course and lesson with a hyphen, Bible references are joined by
            // semicolons, and the group title gets the subtitle after an en dash when there is
            // one.
            if (lesson.published || Settings.DeveloperMode)
            {
                LessonInfo lessonInfo = new LessonInfo();
                lessonInfo.title = lesson.title;
                lessonInfo.btLabel = lesson.btCourse + (string.IsNullOrEmpty(lesson.btLesson) ? ""
                    : TextUtils.hyphen + lesson.btLesson 
                    );
                lessonInfo.idx = visualIdx;
                lessonInfo.bibleRefs = string.Empty;
                if (lesson.bibleRefs != null && lesson.bibleRefs.Length > 0)
                {
                    for ( int i = 0; i < lesson.bibleRefs.Length - 1;  i++)
                    {
                        lessonInfo.bibleRefs += lesson.bibleRefs[i] + "; ";
                    }
                    lessonInfo.bibleRefs += lesson.bibleRefs[lesson.bibleRefs.Length - 1];
                }

                lessonInfo.groupTitle = groupTitle + (string.IsNullOrEmpty(groupSubtitle) ? "" : " " + TextUtils.dashEn + " " + groupSubtitle);
                lessonsTitles.Add(lessonInfo);
            }
        }

        Vector3 CalculateIconsPos(int visualIdx, bool isNewGroup, ref float icPosY, float posZ = -2.0f)
        {
            // Returns an icon's local position in its tag body and advances the row cursor;
            // colShift jumps to column 0 when a new group starts mid-row. With 3 columns,
            // visualIdx 4 and colShift 0: column 1, row 1. As the first icon of a new group,
            // colShift becomes 2, giving column 0, row 2.
            int colCount = IconsColumnCount;
            float indent = IconsPaddingX;
            
            int iColIdex = (visualIdx + colShift) % colCount;
            int iRowIndex = (visualIdx + colShift) / colCount;

            if (isNewGroup)
            {
                if (iColIdex != 0)
                {
                    colShift += (colCount - iColIdex);
                    iColIdex = (visualIdx + colShift) % colCount;
                    iRowIndex = (visualIdx + colShift) / colCount;
                }
                // Inside this branch the expression reduces to whether the group's first row index
                // is even; it decides which rows run right to left in serpentine layouts.
                isRev = !isNewGroup || (iRowIndex % 2) == 0;
                rowLast = iRowIndex;
            }

            // Adventure mode without zig-zag mirrors the column on alternate rows, producing a
            // snake path; other modes use the column unchanged.
            var iCorrIdex = AppConfig.isAdventureMode && !AppConfig.isZigZagPath && ((isRev ? (iRowIndex % 2) != 0: (iRowIndex % 2) == 0)) ? (colCount - 1 - iColIdex) : iColIdex;

            // Columns are laid out left to right with IconsPaddingX gaps, starting from the left
            // screen edge, or centred when lessons sit in a single column.
            float posX = AppConfig.lessIconsInOneColumn ? 0.0f : indent + iCorrIdex * (iconWidth + indent) + iconWidth * 0.5f -
                          CyvibexController.ScreenWidth / 2;
            // y steps down one icon height plus padding whenever the row changes; icPosY is
            // relative to the group's body.
            if (iRowIndex != rowLast)
            {
                icPosY -= (iconHeight + iconsPaddingY);
            }
            rowLast = iRowIndex;
            if (AppConfig.isAdventureMode)
            {
                if (AppConfig.isZigZagPath)
                {
                    // Zig-zag alternates a sideways shift of iconShiftXforZigZag, scaled by the
                    // safe aspect, according to row parity.
                    posX += iconShiftXforZigZag * CyvibexController.safeAspect * ((isRev ? (iRowIndex%2) != 0 : (iRowIndex % 2) == 0) ? 1 : -1);
                }
                else
                {
                    if (!isNewGroup)
                    {
                        // Non-zig-zag adventure mode jitters every icon except the first of a
                        // group by plus or minus padding2 in x and y, picked at random, so the
                        // layout differs between rebuilds.
                        float shiftX = UnityEngine.Random.Range(0, 1000) % 2 == 0 ? padding2 : -padding2;
                        float shiftY = UnityEngine.Random.Range(500, 1500) % 2 == 0 ? padding2 : -padding2;
                        posX += shiftX;
                        icPosY += shiftY;
                    }
                }
            }

            return new Vector3(posX, icPosY, posZ);
        }

        public void SetGroupSubmitBtnByCourse(string btCourse, bool enable)
        {
            SetGroupSubmitBtn(btCourse, -1, enable);
        }

        public void SetGroupSubmitBtnByLesson(int lessonId, bool enable)
        {
            SetGroupSubmitBtn(string.Empty, lessonId, enable);
        }

        void SetGroupSubmitBtn(string btCourse, int lessonId, bool value)
        { 
            // Enables or disables a group's submit button. A positive lesson id selects the group
            // containing that lesson; otherwise the group with the given course is selected. Only
            // the first match is changed.
            foreach (KeyValuePair<int, GroupPropEx> group in groupPropsEx)
            {
                if (lessonId > 0 ? group.Value.lessonsIds != null ? group.Value.lessonsIds.Contains(lessonId) : false 
                     : group.Value.btCourse == btCourse)
                {
                    if (group.Value.submitBtn != null)
                    {
                        group.Value.submitBtn.EnableButtonUI(value);
                    }
                    break;
                }
            }
        }

        void SetTagSpr(Cyvibex.Utils.SunSprite imgSpr, string textureUrl, Vector2 bgTexTiling, string tagName = "")
        {
            // Loads a tag image or tiled background onto a sprite. A zero x tiling means a header
            // image, cropped to the sprite aspect when wider; otherwise the texture is tiled. The
            // URL's query part is a timestamp, checked against the stored list to decide whether a
            // fresh download is forced. Without a URL, one AppConfig flavour uses built-in
            // textures.
            bool isWasTagBgrNew = false;
            bool isWasTagImgNew = false;
            bool isImg = bgTexTiling.x == 0;
            string tagTSlist = isImg ? tagImgTSlist : tagBgrTSlist;
            if (!string.IsNullOrEmpty(textureUrl))
            {
                if (isImg)
                {
                    dnldTagImgCountSt++;
                }
                else
                {
                    dnldTagBgrCountSt++;
                }
                // Example: '.../forest.png?123' splits into the path '.../forest.png', the
                // timestamp '123' and the name 'forest.png'. With no '?', or one at index 0, the
                // URL stays whole and the timestamp is empty.
                int idx = textureUrl.LastIndexOf("?");
                string textureUrlWithoutTs = idx > 0 ? textureUrl.Substring(0, idx) : textureUrl;
                string imgTS = idx > 0 ? textureUrl.Substring(textureUrl.LastIndexOf("?") + 1) : string.Empty;
                string textureName = System.IO.Path.GetFileName(textureUrlWithoutTs);
                bool tryDnld = false;
                // A cached file listed with a different timestamp gets its entry rewritten, and
                // one with the same timestamp forces nothing. A file that is not cached, or not
                // listed, gets an entry appended. Either change marks this kind as new, which is
                // passed to GetTexture as the force flag.
                if (Storage.FileExists(textureUrlWithoutTs))
                {
                    int tsIdx = -1;
                    if (string.IsNullOrEmpty(tagTSlist))
                    {
                        tryDnld = true;
                    }
                    else
                    {
                        tsIdx = tagTSlist.IndexOf(textureName);
                    }
                    if (tsIdx > -1)
                    {
                        // The stored timestamp is the text between the comma after the name and
                        // the next semicolon: in 'forest.png,100;' it is '100'.
                        int tsStartPos = tagTSlist.IndexOf(',', tsIdx);
                        int ticksCount = tagTSlist.IndexOf(';', tsStartPos) - tsStartPos - 1;
                        string tsCrc64 = tagTSlist.Substring(tsStartPos + 1, ticksCount);
                        if (imgTS != tsCrc64)
                        {
                            tagTSlist = tagTSlist.Replace(textureName + "," + tsCrc64, textureName + "," + imgTS);
                            if (isImg) { isWasTagImgNew = true; } else { isWasTagBgrNew = true; };
                        }
                    }
                    else
                    {
                        tryDnld = true;
                    }
                }
                else
                {
                    tryDnld = true;
                }
                if (tryDnld)
                {
                    tagTSlist += textureName + "," + imgTS + ";";
                    if (isImg) { isWasTagImgNew = true; } else { isWasTagBgrNew = true; }
                }
                // The timestamp is also passed as a number; a non-numeric one parses to 0.
                ulong.TryParse(imgTS, out ulong tick);
                Storage.GetTexture(textureUrlWithoutTs, (tex) => {
                    // The callback can arrive after the scene object is destroyed; Unity's
                    // overloaded null check catches that case.
                    if (this == null)
                    {
                        return;
                    }
                    imgSpr.Color = Color.white;
                    if (isImg)
                    { // img for header
                        float textureAspect = (float)tex.width / (float)tex.height;
                        float sprAspect = imgSpr.Size.x / imgSpr.Size.y;
                        if (textureAspect > sprAspect)
                        {
                            var size = new Vector2(tex.height * sprAspect, tex.height);
                            tex = TextureUtils.CropTexture(tex, size);
                        }
                        imgSpr.SetTexture(tex);
                    }
                    else
                    { // bgrd texture
                        imgSpr.SetTilingTexture(tex, bgTexTiling);
                    }
                    if (isImg)
                    {
                        dnldTagImgCount++;
                    }
                    else
                    {
                        dnldTagBgrCount++;
                    }
                    // The list is written once every requested texture of this kind has arrived
                    // and the list has changed.
                    if (isImg ? (isWasTagImgNew && dnldTagImgCount == dnldTagImgCountSt) : (isWasTagBgrNew && dnldTagBgrCount == dnldTagBgrCountSt))
                    {
                        Storage.WriteString(pathForTagImgTs(isImg), tagTSlist);
                    }
                }, isImg ? isWasTagImgNew : isWasTagBgrNew, false, tick);
            }
            else if (AppConfig.flavor == AppConfig.Flavor.PBSKIDS)
            {
                Texture2D tex;
                if (tagName.Contains("Christmas"))
                {
                    tex = Cyvibex.IO.Storage.GetTextureFromPath("Textures/regularTextures_Christmas_1");
                    imgSpr.SetTilingTexture(tex, new Vector2(10f, 0f));
                }
                else
                {
                    tex = Cyvibex.IO.Storage.GetTextureFromPath("Textures/regularTextures_StarAndDiamond");
                    imgSpr.SetTilingTexture(tex, new Vector2(5.5f, 0f));
                }
            }
        }

        void CreateTagArea( Transform parentTrf, string btCourse, int groupIdx, List<int> grLessonsIds, float grPosY, Color colorDef, float tagAreaHeight, ref Lesson.TagProp tagProp, bool isHidden)
        {
            // Creates one group: a header via CreateTagHeader and a tinted body that holds the
            // icons, both recorded in groupPropsEx under groupIdx. A collapsed body is pushed up
            // behind the header by its own height and to z 2000; OnClickTagObjIe slides it down
            // when the group is opened.
            Transform tagArTrf = new GameObject("GroupObj_" + groupIdx).transform;
            tagArTrf.SetParent( parentTrf );
            tagArTrf.localPosition = new Vector3(0.0f, grPosY, 0.0f);
            
            //--- create tag container header
            int fontSize = isCollapseIconsByTag ? 30 : 40;
            Cyvibex.Utils.SunSprite unfoldMarkSpr = CreateTagHeader(tagArTrf, groupIdx, grLessonsIds, fontSize, btCourse, tagProp, colorDef, out var submitBtn, -CyvibexController.padding * 1.42f, isHidden);
            
            // The body height excludes the header, which is already part of tagAreaHeight.
            float tagBodyHeight = tagAreaHeight - tagHeaderHeight;
            //--- create tag container body
            var containerSprite = Cyvibex.Utils.SunSprite.CreateSpriteFromTexture("TagBodySpr", tagArTrf, new Vector2(CyvibexController.ScreenWidth + CyvibexController.padding,  
                tagBodyHeight), tagBgrEmptyTex,
                true, false, 0.0f, 0.0f, TaskUtils.Anchor.UpperCenter);
            tagBodyTrf = containerSprite.transform;

            containerSprite.Color = colorDef;
            tagBodyTrf.localPosition = new Vector3(0.0f, 
                isHidden ? -tagHeaderHeight + tagBodyHeight : -tagHeaderHeight, (float)(isHidden ? 2000 : 0));
            SetTagSpr(containerSprite, tagProp.bgTexUrl, tagProp.bgTexTiling, tagProp.name);

            GroupPropEx gp = new GroupPropEx();
            gp.tagIdx = tagProp.idx;
            gp.tagName = tagProp.name;
            gp.tagTrf = tagArTrf;
            gp.unfoldMarkSpr = unfoldMarkSpr;
            gp.tagBodySpr = containerSprite;
            gp.tagHeaderheight = tagHeaderHeight;
            gp.btCourse = btCourse;
            gp.lessonsIds = grLessonsIds;
            gp.submitBtn = submitBtn;
            groupPropsEx.Add(groupIdx, gp);
        }

        void OnClickTagObj(int grTagIdx, string btCourse, int animStepCount = 5)
        {
            // Starts the collapse/expand animation; an animStepCount of 0 or less is treated as a
            // single step with no frame waits.
            StartCoroutine( OnClickTagObjIe(grTagIdx, btCourse, animStepCount));
        }

        IEnumerator OnClickTagObjIe(int grTagIdx, string btCourse, int animStepCount = 5)
        {
            // Toggles a tag group open or closed. The group is found by sorted tag index and
            // course, and groups enumerated after it, plus the bottom extension, slide with the
            // body by its full height. The open state is saved right away. Opening scrolls the tag
            // near the top; closing marks its icons hidden so the lazy loader drops their
            // textures.
            Transform tagArTrf = null;
            Cyvibex.Utils.SunSprite unfoldMarkSpr = null;
            Cyvibex.Utils.SunSprite tagBodySprScript = null;
            string tagName = null;
            List<Transform> areasTrfs = new List<Transform>();
            bool foundTag = false;
            float topHeight = tagHeaderHeight;
            foreach (KeyValuePair<int, GroupPropEx> entry in groupPropsEx)
            {
                GroupPropEx gp = entry.Value;
                // grTagIdx is the sorted tag index stored in tagIdx, not the dictionary key.
                if (grTagIdx >=0 && gp.tagIdx == grTagIdx && gp.btCourse== btCourse)
                {
                    tagArTrf = gp.tagTrf;
                    unfoldMarkSpr = gp.unfoldMarkSpr;
                    tagBodySprScript = gp.tagBodySpr;
                    tagName = gp.tagName;
                    foundTag = true;
                    topHeight = gp.tagHeaderheight;
                }
                else if (foundTag)
                {
                    areasTrfs.Add(gp.tagTrf);
                }
            }
            if (tagArTrf != null)
            { 
                List<int> iconsIdxs = new List<int>();
                for (int i = 0; i < iconCtrls.Length; i++)
                {
                    if (iconCtrls[i].tagName == tagName && iconCtrls[i].btCourse == btCourse)
                    {
                        iconsIdxs.Add(i);
                    }
                }
                bool doShow = false;

                // The key is the tag name plus the course, matching RecreateIcons and
                // IconToScrollPosition.
                if (openedTagList.Contains( tagName + btCourse ))
                {
                    openedTagList.Remove(tagName + btCourse);
                }
                else
                {
                    openedTagList.Add(tagName + btCourse);
                    doShow = true;
                }
                // This writes the tagAreaHeight field with the open height of this group.
                tagAreaHeight = GetTagAreaHeight( false, iconsIdxs.Count );
                float tagBodyHeight = tagAreaHeight - tagHeaderHeight;
                Storage.SaveList<string>(openedTagList, Storage.openedLessGroupFileName);
                float disLen = tagBodyHeight;
                var size = new Vector2(CyvibexController.ScreenWidth, disLen);
                // A temporary mask under the header clips the body while it slides; it is
                // destroyed at the end.
                tk2dUIMask topMask = TaskUtils.CreateTK2DMask("oMaskTk2dTop", tagArTrf, size, new Vector3(0, -topHeight, 7.0f),
                    CyvibexController.padding * 0.5f, tk2dBaseSprite.Anchor.LowerCenter);
                if (unfoldMarkSpr != null)
                { 
                    unfoldMarkSpr.FlipX = doShow;
                }

                Vector3 bodyPos = tagBodySprScript.transform.localPosition;
                bodyPos.z = CyvibexController.padding * 0.5f;
                // Opening starts the body one body height above its final place (y = bodyHeight -
                // header), so the slide ends at -tagHeaderHeight. Icons are unhidden first so they
                // show while moving; the loop assumes a group's icons are contiguous.
                if (doShow)
                {
                    bodyPos.y = tagBodyHeight - tagHeaderHeight;
                    for (int vi = iconsIdxs[0]; vi <= iconsIdxs[iconsIdxs.Count - 1]; vi++)
                    {
                        iconCtrls[vi].isHidden = false;
                    }
                }
                tagBodySprScript.transform.localPosition = bodyPos;
                if (animStepCount <= 0) { animStepCount = 1; }
                // Each step moves by bodyHeight / steps, down when opening and up when closing,
                // and multi-step runs wait two frames per step. A body of 400 with 5 steps moves
                // 80 per step over 10 frames.
                float objStep = (doShow ? -1 : 1) * (tagBodyHeight / animStepCount);
                Vector3 trfPos;
                for ( int i = 0; i < animStepCount; i++)
                {
                    trfPos = tagBodySprScript.transform.localPosition;
                    trfPos.y += objStep;
                    tagBodySprScript.transform.localPosition = trfPos;
                    foreach (Transform tr in areasTrfs)
                    {
                        trfPos = tr.localPosition;
                        trfPos.y += objStep;
                        tr.localPosition = trfPos;
                    }
                    trfPos = bottomExtAreaTrf.localPosition;
                    trfPos.y += objStep;
                    bottomExtAreaTrf.localPosition = trfPos;
                    if (animStepCount > 1)
                    {
                        yield return null;
                        yield return null;
                    }
                }

                bodyPos = tagBodySprScript.transform.localPosition;
                // The closed body is parked at z 2000, as in CreateTagArea.
                bodyPos.z = doShow ? 0 : 2000;
                tagBodySprScript.transform.localPosition = bodyPos;

                if (!doShow)
                {
                    for (int vi = iconsIdxs[0]; vi <= iconsIdxs[iconsIdxs.Count - 1]; vi++)
                    {
                        iconCtrls[vi].isHidden = true;
                    }
                }
                else if (avatarTrf != null)
                {
                    // When the opened group holds the avatar's icon, the avatar is brought just in
                    // front of the body again.
                    int iconIdx = lessonNumberLast > 0 ? GetIconIdxByLessNum(lessonNumberLast) : 0;
                    if (iconsIdxs.Contains(iconIdx))
                    {
                        trfPos = avatarTrf.localPosition;
                        trfPos.z = tagBodySprScript.transform.localPosition.z - CyvibexController.padding * 0.25f;
                        avatarTrf.localPosition = trfPos;
                    }
                }

                Destroy(topMask.gameObject);
                // The content size follows the bottom extension area, which has just moved.
                UpdateScrollerContentSize();

                if (doShow)
                {
                    // The target offset brings the tag's world y to about 0.46 of a screen height,
                    // near the top; this is skipped when the scroll position is 0 or less.
                    float posToScroll = scroller.Position.y - tagArTrf.position.y + CyvibexController.ScreenHeight * 0.46f;
                    if (scroller.Position.y > 0 && posToScroll != scroller.Position.y)
                    {
                        StoreScrollerPosition(posToScroll);
                        ScrollToPosition(posToScroll, true);
                    }
                }
            }
        }

        void UpdateScrollerContentSize()
        {
            // Content height follows the bottom extension area. Its centre lies half a screen
            // height below the end of the last group, so subtracting 0.48 (or 0.49) of the screen
            // height leaves the content ending 2% (or 1%) of a screen height below the last group.
            var size = scrollingHelper.ContentSize;
            size.y = (bottomExtAreaTrf == null ? 0 : -bottomExtAreaTrf.localPosition.y) - CyvibexController.ScreenHeight * (AppConfig.EnableHomeSceneBorder ? 0.48f : 0.49f);
            scrollingHelper.UpdateContentSize(size);
            contentHeight = size.y;
        }

        Transform AddExtensionArea(Transform parentTrf, bool isBottom, float groupPosY, float groupAreaShiftY, Color color)
        {
            // Adds a screen-tall coloured band, one unit taller than the screen, centred half its
            // height beyond the top of the first group or the bottom of the last one, so the group
            // colour continues past that edge when overscrolling.
            float extHeight = CyvibexController.ScreenHeight; // + 1.0f for better seam covering
            var sprite = Cyvibex.Utils.SunSprite.CreateSpriteFromTexture(isBottom ? "BottomExtension" : "TopExtension", parentTrf, new Vector2(
                    CyvibexController.ScreenWidth + CyvibexController.padding, extHeight + 1.0f), tagBgrEmptyTex,
                    false, false, 0.0f, 0.0f, TaskUtils.Anchor.MiddleCenter);
            sprite.Color = color;
            var trfPosY = isBottom ? groupPosY - groupAreaShiftY - extHeight / 2 : groupPosY + extHeight / 2;
            sprite.transform.localPosition = new Vector3(0.0f, trfPosY, 
                -CyvibexController.padding * 1.2f);
            return sprite.transform;
        }

        /// <summary>
        /// Groups are split by course label for VELVATIX users or when AppConfig asks for it.
        /// </summary>
        bool isBreakByBTCourse => AppConfig.isBreakByBTCourse || User.IsUserVELVATIX;
        Cyvibex.Utils.SunSprite CreateTagHeader(Transform pTrfm, int groupIdx, List<int> lessonsIds, int fontSize, string btCourse, Lesson.TagProp tagProp, Color color, out ButtonS_UI submitBtn, 
            float posZ = -1.0f, bool isHidden = false)
        {
            // Builds a tag header: a coloured or image background, a title and optional subtitle
            // aligned by textAligement, spine resources to load later, an optional submit button
            // for VELVATIX students, a separator line and, when collapsing is on, an unfold mark
            // with a click collider. Returns the unfold mark, or null.
            string title = tagProp.title;
            string subTitle = tagProp.subtitle;
            if (btCourse == null) btCourse = string.Empty; 
            // A course label is prefixed to the title. Simple titles drop the subtitle, and
            // course-split groups use ' - ' as a placeholder subtitle.
            if (!string.IsNullOrEmpty(btCourse))
            {
                if (isSimpleTagTitle)
                {
                    title = btCourse + " - " + title;
                    subTitle = string.Empty;
                }
                else if (isBreakByBTCourse)
                {
                    title = btCourse + " - " + title;
                    subTitle = " - ";
                }
            }
            submitBtn = null;
            GameObject go = new GameObject("TagHeader");
            go.transform.SetParent(pTrfm);
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.pivot = new Vector2(0.5f, 1.0f);
            var containerSize = new Vector2(CyvibexController.ScreenWidth - (AppConfig.EnableHomeSceneBorder ? CyvibexController.padding * 3 : 0), tagHeaderHeight * (AppConfig.isTagHeaderRounded ? 0.95f : 1.0f));
            var tagHeadColorSpr = Cyvibex.Utils.SunSprite.CreateSpriteFromTexture("HeaderImg", go.transform, containerSize, tagBgrEmptyTex,
                false, false, 0.0f, AppConfig.isTagHeaderRounded ? 0.2f : 0f, TaskUtils.Anchor.MiddleCenter);
            tagHeadColorSpr.Color = color;
            tagHeadColorSpr.transform.localPosition = new Vector3(0.0f, -tagHeaderHeight * 0.5f, 0.0f);
            
            // A dedicated header image wins; otherwise the body background is reused with its
            // tiling.
            string imgUrl = !string.IsNullOrEmpty(tagProp.headerImgUrl) ? tagProp.headerImgUrl : tagProp.bgTexUrl;
            Vector2 tiling = !string.IsNullOrEmpty(tagProp.headerImgUrl) ?  Vector2.zero : tagProp.bgTexTiling;
            SetTagSpr(tagHeadColorSpr, imgUrl, tiling, tagProp.name);

            if (tagProp.spineData != null)
            {
                // Spine texture paths are rewritten in place on tagProp.spineData by prefixing the
                // tag's spine folder, and storySpinesLst keeps the same arrays.
                string spinesUrl = String.Format("/lessons/lesson_tags/{0}/spine/", tagProp.id);
                prSpine spineRes = new prSpine();
                spineRes.id = tagProp.spineData.id;
                spineRes.jsonPath = spinesUrl + tagProp.spineData.jsonPath;
                spineRes.dataPath = spinesUrl + tagProp.spineData.dataPath;
                for (int i = 0; i < tagProp.spineData.texturePaths.Length; i++)
                {
                    tagProp.spineData.texturePaths[i] = spinesUrl + tagProp.spineData.texturePaths[i];
                }

                spineRes.texturePaths = tagProp.spineData.texturePaths;
                spineRes.animationNames = tagProp.spineData.animationNames;
                storySpinesLst.Add(spineRes);
            }
            var txtIconSize = new Vector2(35.0f, 15.0f);
            float xPos = tagProp.textAligement.x;
            float yPos = tagProp.textAligement.y;
            ISunText txtGroupTitle = UTextCreate.CreateUiTextGO(go, "title");
            txtGroupTitle.TextContainerSize = new Vector2(CyvibexController.ScreenWidth - 2*CyvibexController.padding - (isCollapseIconsByTag ? txtIconSize.x + 2*CyvibexController.padding : 0), 60);
            txtGroupTitle.verticalOverflow = VerticalWrapMode.Overflow;
            txtGroupTitle.horizontalOverflow = HorizontalWrapMode.Wrap;
            txtGroupTitle.FontSize(fontSize, fontSize * 0.5f);
            txtGroupTitle.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White];
            txtGroupTitle.text = title;
            txtGroupTitle.TextContainerSize = new Vector2(txtGroupTitle.TextContainerSize.x, txtGroupTitle.preferredHeight);
            // A textAligement x below, above or equal to zero aligns text left, right or centre; y
            // below, above or equal to zero places it at the bottom, top or middle of the header.
            txtGroupTitle.Pivot = new Vector2(xPos < 0 ? 0.0f : xPos > 0 ? 1 : 0.5f, 1);
            txtGroupTitle.alignment = xPos < 0 ? TextAnchor.UpperLeft : (xPos > 0 ? TextAnchor.UpperRight : TextAnchor.UpperCenter);
            txtGroupTitle.transf.localPosition = new Vector3(xPos < 0 ? -containerSize.x / 2 + CyvibexController.padding : (xPos > 0 ? containerSize.x / 2 - CyvibexController.padding : 0.0f),
                yPos < 0 ? -containerSize.y + CyvibexController.padding / 2 + txtGroupTitle.TextContainerSize.y : (yPos > 0 ? -CyvibexController.padding / 2 : -containerSize.y * 0.5f + txtGroupTitle.TextContainerSize.y * 0.8f), -1.0f);
            if (!String.IsNullOrEmpty(subTitle))
            {
                ISunText txtGroupSubTitle = UTextCreate.CreateUiTextGO(go, "subTitle");
                txtGroupSubTitle.TextContainerSize = new Vector2(txtGroupTitle.TextContainerSize.x, 40);
                txtGroupSubTitle.fontStyle = FontStyle.Normal;
                // The subtitle uses 0.75 of the requested font size, or 0.8 of the title's actual
                // size if the title shrank below that: 40 gives 30, but a title reduced to 24
                // gives 19.2.
                var subFontSize = txtGroupTitle.fontSize < 0.75f * fontSize ? txtGroupTitle.fontSize * 0.8f : 0.75f * fontSize;
                txtGroupSubTitle.FontSize(subFontSize, subFontSize * 0.3f);
                txtGroupSubTitle.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White];
                txtGroupSubTitle.text = subTitle;
                txtGroupSubTitle.TextContainerSize = new Vector2(txtGroupSubTitle.TextContainerSize.x, txtGroupSubTitle.preferredHeight);
                txtGroupSubTitle.Pivot = new Vector2(xPos < 0 ? 0.0f : xPos > 0 ? 1 : 0.5f, 1);
                txtGroupSubTitle.alignment = xPos < 0 ? TextAnchor.UpperLeft : (xPos > 0 ? TextAnchor.UpperRight : TextAnchor.UpperCenter);
                txtGroupSubTitle.transf.localPosition = new Vector3(xPos < 0 ? -containerSize.x / 2 + CyvibexController.padding : (xPos > 0 ? containerSize.x / 2 - CyvibexController.padding : 0.0f),
                    yPos >= 0 ? (txtGroupTitle.transf.localPosition.y - txtGroupTitle.TextContainerSize.y) : (-containerSize.y + CyvibexController.padding / 2 + txtGroupSubTitle.TextContainerSize.y), -1.0f);
                // Bottom-aligned text: the subtitle sits at the bottom and the title is moved to
                // sit directly above it.
                if (yPos < 0)
                {
                    var tr = txtGroupTitle.transf.localPosition;
                    tr.y = txtGroupSubTitle.transf.localPosition.y + txtGroupTitle.TextContainerSize.y;
                    txtGroupTitle.transf.localPosition = tr;
                }


                //Submit button
                if (User.IsUserVELVATIX && lessonsIds != null)
                {
                    // Submit appears for a student whose group lessons all have a positive score;
                    // it starts disabled until SetGroupSubmitBtn enables it. Otherwise the
                    // placeholder subtitle is replaced by the real one. lessonsIds is non-null
                    // only for course-split groups.
                    bool allDown = true;
                    foreach (int id in lessonsIds)
                    {
                        int score = Scores.currLangScores.GetScoreByLessonNum(id);
                        allDown &= score > 0;
                    }
                    if (!User.IsTeacher & allDown)
                    {
                        Vector2 btnSize = new Vector2(CyvibexController.padding * 26, CyvibexController.padding * 4.5f);
                        Vector3 pos = new Vector3(0, txtGroupSubTitle.transf.localPosition.y - btnSize.y/2 - CyvibexController.padding*0.1f, -CyvibexController.padding * 0.5f);
                        submitBtn = ButtonS_UI.CreateButtonS(go.transform, pos,
                            CyvibexController.ButtonTypes.CheckMark, btnSize, CyvibexController.ButtonColors.Yellow,
                            Localization.Translate("Submit"));
                        submitBtn.Id = groupIdx;
                        submitBtn.SubscribeOnButtonClick(new Action<int>(OnClickBtnSubmit));
                        submitBtn.EnableButtonUI(false);
                    }
                    else
                    {
                        txtGroupSubTitle.text = tagProp.subtitle;
                    }
                }
            }
            if (AppConfig.addLineForIconsTag)
            {
                CreateHeaderLine(go.transform);
            }
            Cyvibex.Utils.SunSprite unfoldSpr = null;
            if (isCollapseIconsByTag)
            {
                // The mark points down after a -90 degree rotation and flips when open; its
                // renderer can be disabled while the header still works as a button.
                unfoldSpr = Cyvibex.Utils.SunSprite.CreateSpriteFromCollection("UnfoldMark", go.transform, new Vector2(15.0f, 35.0f),
                    "FrameCollection", "angleBracketIcon",
                    false, false, 0.0f, 1.0f, TaskUtils.Anchor.MiddleCenter, false);
                unfoldSpr.SprRenderer.enabled = AppConfig.isTagHaveUnfoldMark;
                unfoldSpr.transform.eulerAngles = new Vector3(0.0f, 0.0f, -90.0f);
                unfoldSpr.transform.localPosition = new Vector3(CyvibexController.ScreenWidth / 2 - unfoldSpr.Size.y / 2 - CyvibexController.padding, -tagHeaderHeight + CyvibexController.padding * 2.0f, -1.0f);
                unfoldSpr.FlipX = !isHidden;

                BoxCollider bc = go.AddComponent<BoxCollider>();
                bc.size = new Vector3(CyvibexController.ScreenWidth, tagHeaderHeight);
                bc.center = new Vector3(0.0f, - tagHeaderHeight * 0.5f, -2.0f);

                Cyvibex.Handlers.ButtonS header_btn = go.AddComponent<Cyvibex.Handlers.ButtonS>();
                // The button name carries 'tagIdx;course' and is split on click, so a course label
                // containing ';' would be cut short.
                header_btn.name = tagProp.idx + ";" + btCourse;
                header_btn.SetNotScaleOnClick = true;
                // One AppConfig flavour animates in 15 steps, others in 5.
                int animStepCount = AppConfig.flavor == AppConfig.Flavor.ElriRa ? 15 : 5;
                header_btn.SubscribeOnButtonClick((string btnName) => //splitted id;btnCourse
                {
                    string[] parts = btnName.Split(';');
                    int.TryParse(parts[0], out int tagIdx);
                    OnClickTagObj(tagIdx, parts[1], animStepCount);
                });
            }
            go.transform.localPosition = new Vector3(0, 0, posZ);
            return unfoldSpr;
        }

        private void OnClickBtnSubmit(int groupIdx)
        {
            // Asks for confirmation. On the second button (Ok) it sends submitted flags for the
            // group's lessons that are not yet submitted, keeping their verification time; lessons
            // without local state are sent as submitted with no verification time.
            string[] btns = { Localization.Translate("Cancel"), Localization.Translate("Ok") };
            DialogM.Show("info", Localization.Translate("Submit"), Localization.Translate("SubmitQuestion"), btns);
            DialogM.SubscribeToButtonClick((int btnIdx) =>
            {
                if (btnIdx == 1)
                {
                    List<(int, string, object, object, bool)> lessonsFlags = new List<(int, string, object, object, bool)>();
                    foreach (int lessonId in groupPropsEx[groupIdx].lessonsIds)
                    {
                        object submitted;
                        object verifiedAt = null;
                        if (User.LessonStates.ContainsKey(lessonId))
                        {
                            if (User.LessonStates[lessonId].submittedAt > 0)
                            {
                                continue;
                            }
                            submitted = true;
                            verifiedAt = User.LessonStates[lessonId].verifiedAt;
                        }
                        else
                        {
                            submitted = true;
                        }
                        lessonsFlags.Add((lessonId, DBUtils.CurrentLocale, submitted, verifiedAt, false));
                    }
                    DBUtils.UpdateStudentLessonsFlags(User.UserID, lessonsFlags, null);
                }
                DialogM.UnSubscribeToButtonClick();
            });
        }

        private void CreateHeaderLine(Transform parentTrf, bool isTop = false)
        {
            GameObject line = new GameObject("HeaderLine");
            line.transform.SetParent(parentTrf);
            line.transform.localPosition = new Vector3(0, isTop ? 0.0f : -tagHeaderHeight, -3.0f);
            Vector3 start = new Vector3(-CyvibexController.ScreenWidth * 0.5f, 0, 0);
            Vector3 end = new Vector3(CyvibexController.ScreenWidth * 0.5f, 0, 0);
            List<Vector3> lsPos = new List<Vector3>();
            lsPos.Add(start);
            lsPos.Add(end);
            DrawingUtils.DrawLine(line, lsPos, ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White], 1.5f, -1 );
        }

        private void CreateSpineInHeader()
        {
            // Loads the spine skeletons collected from headers onto this object in one request;
            // the result callback is empty.
            if (storySpinesLst != null && storySpinesLst.Count > 0) // call spines (if exists)
            {
                SpineLoader.LoadSpineSkeletons(gameObject, storySpinesLst.ToArray(), (skACtrls) =>
                {
                });
            }
        }
        #endregion
        private void UpdateTotalScore()
        {
            // Pushes the total star and diamond scores to the panels; negative totals are not
            // shown.
            int starsCount = Scores.TotalScores;
            if (starsCount >= 0)
            {
                if (StarScorePanel.Instance != null)
                {
                    StarScorePanel.Instance.SetScoreText(starsCount);
                }
                else
                {
                    UnityEngine.Debug.Log("scoreFrame null");
                }
            }

            int diamondsCount = Scores.TotalAdditionalScores;
            if (diamondsCount >= 0)
            {
                if (DiamondScorePanel.Instance != null)
                {
                    DiamondScorePanel.Instance.SetScoreText(diamondsCount);
                }
                else
                {
                    UnityEngine.Debug.Log("scoreFrame null");
                }
            }
        }

        static string pathForTagImgTs(bool isImg)
        {
            // Storage path of a timestamp list in the lesson tags folder: 'tslist.csv' for
            // backgrounds, 'ts_img_list.csv' for header images.
            return "/lessons/lesson_tags/ts" + ( isImg ? "_img_" : string.Empty ) + "list.csv";
        }
        public static void ClearPathForTagTs()
        {
            // Deleting both lists makes the next SetTagSpr calls treat every tag texture as new.
            Storage.DeleteFile(pathForTagImgTs(false));
            Storage.DeleteFile(pathForTagImgTs(true));
        }
        /// <summary>
        /// Recreates all icons
        /// </summary>
        void RecreateIcons(bool isLevelChange = false)
        {
            // Rebuilds the whole icon area: destroys the previous scroll view, counts visible
            // lessons per tag, creates group headers, bodies, icons and path lines, sets up the
            // scroller and scrolls to the last lesson. The highlight index is reset because icon
            // indexes change.
            selectedIconIdx = -1; // for scroll to from list

            ProfileStartBlock("initLessScore");
            Scores.InitLessonsScores();
            ProfileEndBlock(); // profiling: icon scores RE-init

            if (scrollerViewArea != null)
            {
                // Icons, tag areas and the scroller live under this object, so destroying it
                // removes them together.
                TaskUtils.DestroyTrf( scrollerViewArea.transform );
                scrollerViewArea = null;
            }
            if (scrollerViewArea == null)
            {
                scrollerViewArea = new GameObject("ScrollerViewArea");
                RectTransform rectTr = scrollerViewArea.AddComponent<RectTransform>();
                // The view area spans the unsafe screen height minus the top and bottom bars; it
                // is pivoted at its top edge, which is placed under the top bar.
                Vector3 size = new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeightUnSafe - (topbarHeight + botbarHeight));
                viewHeight = size.y;
                rectTr.sizeDelta = size; //const for our case
                rectTr.pivot = new Vector2(0.5f, 1);
                scrollerViewArea.transform.SetParent(transform);
                scrollerViewArea.transform.localPosition = new Vector3(0, size.y / 2.0f + CyvibexController.objectsPosYoffset, -CyvibexController.padding * 0.8f);
                scrollerViewArea.transform.SetAsFirstSibling();


                int publishedLessonsCountInCurrentLanguage = Lesson.PublishedLessonsForLanguageCount();

                // Layout cursors restart for the new pass.
                isRev = false;
                colShift = 0;
                rowLast = 0;
                tagPosY = 0.0f;

                int iconCreateIdx = 0;
                activeIconsCount = Lesson.PublishedCount;
                firstIconShiftPosY = iconHeight * 0.5f + iconsPaddingY;
                colShift = 0;

                int tagIdx = 0;

                if (lessonNumberLast == 0)
                {
                    lessonNumberLast = Settings.LessonNumScrollLast;
                }
                // The last lesson's tag names are kept so that, if the lesson has no icon after
                // the rebuild, the scroll can fall back to another lesson with the same tag.
                Lesson lastPubLess = lessonNumberLast > 0 ? Lesson.GetLessonByNumber(lessonNumberLast) : null;
                string tagsLastPubLess = lastPubLess != null ? lastPubLess.tagNamesList : string.Empty;

                var sortedTags = Lesson.GetSortedTagsProp();

                int totalIconsCount = 0;
                // The total icon count sizes iconCtrls, and the last tag with visible lessons
                // receives the bottom extension area.
                int lastVisIdxWASC = 0; // idx of last visible group (tag) whith activ content (not 0, not all system)
                var visWALessonCountInTags = Lesson.VisibleWithAllTagsCount(sortedTags);
                for (int t = 0; t < visWALessonCountInTags.Length; t++)
                {
                    int lessAmount = visWALessonCountInTags[t];
                    totalIconsCount += lessAmount;
                    if (lessAmount > 0)
                    {
                        lastVisIdxWASC = t;
                    }
                }
                totalIcons = totalIconsCount;
                iconCtrls = new LessonIconController[totalIconsCount];

                IconsLazyLoaderInit();

                groupPropsEx.Clear();
                visIdxLast = -1;
                bool isNewGroup = false;
                bool hasAnyBTCourse = false;
                dnldTagBgrCountSt = 0;
                dnldTagImgCountSt = 0;

                tagBgrTSlist = Storage.ReadString(pathForTagImgTs(false));
                tagImgTSlist = Storage.ReadString(pathForTagImgTs(true));
                
                // Header height is a quarter of the screen left after the navigation bar and five
                // paddings when headers have images, otherwise 8 or 5 paddings. ScreenHeight 1136,
                // NaviBarHeight 100 and padding 10 give (1136 - 100 - 50) / 4 = 246.5.
                if (AppConfig.isTagHeaderHaveImage) // if imageUrl exists
                {
                    tagHeaderHeight = (CyvibexController.ScreenHeight - CyvibexController.NaviBarHeight - CyvibexController.padding * 5.0f) / 4.0f;
                }
                else
                {
                    tagHeaderHeight = CyvibexController.padding * (AppConfig.isTagHeaderHaveSubTitle ? 8 : 5);
                }
                
                ProfileStartBlock("createIcons");
                for (int gri = 0; gri < sortedTags.Length; ++gri)
                {
                    //--- collect group's lessons info and create "Lesson" button: groupLessonsCount
                    // create lessons according to tag's prop
                    Lesson.TagProp tp = sortedTags[gri];
                    // Tags without a lesson list are skipped, and tags with no visible lessons
                    // create nothing.
                    if (tp.lessonIds == null)
                    {
                        continue;
                    }
                    string tagName = tp.name;
                    if (visWALessonCountInTags[gri] != 0)
                    {
                        isNewGroup = true;
                        
                        //--- CREATE GROUP
                        List<Vector3> lsPos = new List<Vector3>();
                        bool isLessVis = gri == lastVisIdxWASC;
                        float posYshift = 0.0f;

                        padding2 = CyvibexController.padding * 1.5f;
                        iconShiftXforZigZag = CyvibexController.padding * 15f;
                        string btCourse = string.Empty;

                        List<Lesson> visLessList = new List<Lesson>();
                        List<List<int>> groupsByBTCourseLesslds = new List<List<int>>();
                        List<int> oneGroupByBTCourseLesslds = new List<int>();
                        // First pass: mark each lesson with this tag name (once, as 'name;'),
                        // collect the always-visible lessons and, when splitting by course, start
                        // a new id list whenever the course changes.
                        for (int iLessId = 0; iLessId < tp.lessonIds.Length; ++iLessId)
                        {
                            var lessNum = tp.lessonIds[iLessId];
                            Lesson lesson = Lesson.GetLessonByNumber(lessNum);
                            if (lesson != null)
                            {
                                // When no lesson is published in this language yet, published
                                // lessons lose their newly-published mark.
                                if (publishedLessonsCountInCurrentLanguage == 0 && lesson.published)
                                {
                                    lesson.IsNewlyPublished = false;
                                }
                                if (String.IsNullOrEmpty(lesson.tagNamesList) || lesson.tagNamesList.IndexOf(tagName + ";") == -1)
                                {
                                    lesson.tagNamesList += tagName + ";";
                                }
                                if (lesson.IsVisibleAlways)
                                {
                                    visLessList.Add(lesson);
                                    if (isBreakByBTCourse)
                                    {
                                        if (lesson.btCourse != btCourse && !string.IsNullOrEmpty(btCourse)) // separate group by course
                                        {
                                            groupsByBTCourseLesslds.Add(oneGroupByBTCourseLesslds); 
                                            oneGroupByBTCourseLesslds = new List<int>();
                                        }
                                        oneGroupByBTCourseLesslds.Add(lesson.number);
                                    }
                                    btCourse = lesson.btCourse;
                                }
                            }
                            // At the last id the open course list is closed, provided a course was
                            // seen.
                            if (iLessId >= tp.lessonIds.Length - 1 && isBreakByBTCourse && !string.IsNullOrEmpty(btCourse) 
                                && oneGroupByBTCourseLesslds.Count > 0)
                            {
                                groupsByBTCourseLesslds.Add(oneGroupByBTCourseLesslds);
                            }
                        }

                        btCourse = string.Empty;
                        int j = 0;
                        
                        // Second pass: create headers and icons. A new group starts at each tag
                        // and, when splitting by course, at each course change; grLesIds then
                        // takes the next list from the first pass.
                        for (int iLess = 0; iLess < visLessList.Count; ++iLess)
                        {
                            //--- collect "Lesson" info: id, name
                            Lesson lesson = visLessList[iLess];
                            hasAnyBTCourse = !string.IsNullOrEmpty(lesson.btCourse);

                            // isLessVisuallyLast marks this group as the last one shown, which
                            // decides where the bottom extension goes.
                            bool isLessVisuallyLast = false;
                            if (isBreakByBTCourse & hasAnyBTCourse && lesson.btCourse != btCourse)
                            {
                                isNewGroup = true;
                                posYshift = 0.0f;
                                if (isLessVis && lesson.btCourse == visLessList[visLessList.Count - 1].btCourse)
                                {
                                    isLessVisuallyLast = true;
                                }
                            }
                            else
                            {
                                isLessVisuallyLast = isLessVis;
                            }

                            // The first icon of a rebuild also resets the list titles and places
                            // the optional lessons list button above the first group.
                            if (iconCreateIdx == 0) // lessons list btn
                            {
                                lessonsTitles.Clear();
                                CreateLessonsListBtn(ref tagPosY);
                            }
                            //--- all lesson visual objects container
                            bool tagUnfolded = !(isCollapseIconsByTag) || openedTagList.Contains( tagName + lesson.btCourse );
                            if (isNewGroup)
                            {
                                List<int> grLesIds = null;
                                // Without a course split the whole tag is one group, and its
                                // visible count sizes the area.
                                int grLessCount = visWALessonCountInTags[gri];
                                if (isBreakByBTCourse & hasAnyBTCourse && lesson.btCourse != btCourse && j < groupsByBTCourseLesslds.Count)
                                {
                                    grLesIds = groupsByBTCourseLesslds[j];
                                    grLessCount = grLesIds.Count;
                                    j++;
                                }
                                btCourse = lesson.btCourse;
                                tagAreaHeight = GetTagAreaHeight(false, grLessCount);
                                // Titles prefer the translated key, then the JSON title, then the
                                // tag name. A subtitle whose translation comes back equal to its
                                // key is treated as missing.
                                groupTitle = tp.title = !string.IsNullOrEmpty(tp.titleKey) ? Localization.Translate(tp.titleKey) : 
                                                   (!string.IsNullOrEmpty(tp.title) ? tp.title : tp.name);
                                groupSubtitle = tp.subtitle = !string.IsNullOrEmpty(tp.subtitleKey) ? Localization.Translate(tp.subtitleKey) : string.Empty;
                                if (!string.IsNullOrEmpty(tp.subtitleKey) && groupSubtitle == tp.subtitleKey)
                                {
                                    groupSubtitle = tp.subtitle = string.Empty;
                                }
                                // Without a colour in the tag, groups alternate between faint
                                // green and faint red by group counter.
                                Color groupColor = !string.IsNullOrEmpty(tp.bgColorHex) ? ColorUtils.HexToColor(tp.bgColorHex) :
                                    (tagIdx % 2 != 0) ? new Color(0.0f, 1.0f, 0.0f, 0.1f) : new Color(1.0f, 0.0f, 0.0f, 0.1f);

                                tp.idx = gri;
                                CreateTagArea(scrollerViewArea.transform, lesson.btCourse, tagIdx, grLesIds, 
                                    tagPosY, groupColor, tagAreaHeight, ref tp, !tagUnfolded);

                                // A collapsed group takes only its header height.
                                var tagLengthByIsturned = !tagUnfolded ? tagHeaderHeight : tagAreaHeight;
                                // The first group gets an extension above and the last visible
                                // group one below; a single group gets both. bottomExtAreaTrf
                                // receives whichever extension is created here, so after the loop
                                // it holds the bottom one once the last group is reached.
                                if (tagIdx == 0 | isLessVisuallyLast)  // AddExtensionArea for first && last item
                                {
                                    Color extAreaColor = AppConfig.disableExtScrollAreaInHome ? CyvibexController.MainCameraDefColor : groupColor;
                                    if (isLessVisuallyLast && tagIdx == 0)
                                    {
                                        AddExtensionArea(scrollerViewArea.transform, false, tagPosY, tagLengthByIsturned, extAreaColor);
                                    }
                                    bottomExtAreaTrf = AddExtensionArea(scrollerViewArea.transform, isLessVisuallyLast, tagPosY, tagLengthByIsturned, extAreaColor);
                                }

                                tagPosY -= tagLengthByIsturned;

                                tagIdx++;

                                // posYshift is the y inside the new body; the first row starts one
                                // first-row offset plus top padding below the body top.
                                posYshift -= firstIconShiftPosY + topPaddingForIcons;
                            }

                            //--- create icon Controller
                            Vector3 uiVis = CalculateIconsPos(iconCreateIdx, isNewGroup, ref posYshift);
                            isNewGroup = false;

                            // Icons are parented to the latest body and loaded lazily unless lazy
                            // loading is disabled.
                            var lCtrl = LessonIconController.CreateInstance(tagBodyTrf, lesson, iconCreateIdx, 
                                uiVis, !CyvibexController.disableIconLazyLoad, false, true, _showLessonIconLabel, _longLessonIconLabel);
                            lCtrl.tagIdx = gri;
                            lCtrl.tagName = tagName;
                            lCtrl.btCourse = lesson.btCourse;
                            // Icons of collapsed groups start hidden, so the lazy loader skips
                            // their textures.
                            lCtrl.isHidden = !tagUnfolded;
                            lCtrl.visualIdx = iconCreateIdx;
                            FillLessonsTitles( lesson, iconCreateIdx );

                            // Adventure mode collects icon positions at z 0 for the path line and
                            // flags the tag's last icon.
                            if (AppConfig.isAdventureMode)
                            {
                                Vector3 pathPoint = lCtrl.transform.localPosition;
                                pathPoint.z = 0;
                                if (iLess <= visWALessonCountInTags[gri] - 1)
                                {
                                    lsPos.Add(pathPoint);
                                }
                                if (iLess == visWALessonCountInTags[gri] - 1)
                                {
                                    lCtrl.isLastIconInTag = true;
                                }
                            }

                            // Each icon records the previous icon's tag name and done state; the
                            // first icon gets an empty name and false.
                            lCtrl.tagNamePrev = iconCreateIdx > 0 ? iconCtrls[iconCreateIdx - 1].tagName : String.Empty;
                            lCtrl.isDonePrev = iconCreateIdx > 0 ? iconCtrls[iconCreateIdx - 1].isDone : false;
                            lCtrl.isDone = Scores.currLangScores.GetLessonScoresAndIsDoneForCurrLevel(lesson.number).isDone; //lessonNum
                            iconCtrls[iconCreateIdx] = lCtrl;

                            // Done lessons leave the VELVATIX unlock queue.
                            if (User.IsUserVELVATIX && iconCtrls[iconCreateIdx].isDone && User.forUnlockLessons.Contains(lesson.number))
                            {
                                User.forUnlockLessons.Remove(lesson.number);
                            }

                            iconCreateIdx++;
                        }
                        // The path line is drawn on the body of the group just created. The first
                        // four sorted tags use a footprint texture named from the first letter of
                        // the tag's first word, each with its own texture length; later tags get a
                        // plain blue line.
                        if (lsPos.Count > 0)
                        {
                            GameObject line = new GameObject("PathLine");
                            Transform tagBodySprTrf = groupPropsEx[tagIdx - 1].tagBodySpr.transform;
                            line.transform.SetParent(tagBodySprTrf);
                            line.transform.localPosition = new Vector3(0.0f, 0.0f, -CyvibexController.padding * 0.05f);
                            
                            int idx = tagName.IndexOf(' ');
                            int len = (idx > -1 ? idx : tagName.Length);
                            string texName = (gri < 4 ? "foot_step_" + tagName.Substring(0, len)[0].ToString() : string.Empty).ToLower();
                            float texLen = 0.55f; // manual piece for seams covering
                            if (gri == 1) { texLen = 0.33f; }
                            else if (gri == 2) { texLen = 0.5f; }
                            else if (gri == 3) { texLen = 0.28f; }
                            if (!string.IsNullOrEmpty(texName))
                            {
                                Texture2D footTex = Resources.Load<Texture2D>("Textures/" + texName);
                                lineRenderer = DrawingUtils.DrawLine(line, lsPos, footTex, texLen, CyvibexController.padding * 2.5f);
                            }
                            else
                            {
                                lineRenderer = DrawingUtils.DrawLine(line, lsPos, ColorUtils.HexToColor("2da0dc"), CyvibexController.padding * 2.0f,
                                -1 );
                            }
                        }
                    }
                }
                ProfileEndAndStartBlock("preloadVisibleIcons");
                // Saved for the home page; it reflects whether the last processed lesson had a
                // course label.
                PlayerPrefs.SetInt("HaveBTLesson", hasAnyBTCourse ? 1 : 0); // for Home page

                Lesson.SavePreviouslyPublishedList(); // extracted from the cycle

                // The scroller is created after all icons, so its content size can be taken from
                // the bottom extension area.
                scrollingHelper = scrollerViewArea.AddComponent<ScrollingHelper>();
                scroller = scrollingHelper.SetScrollController(CyvibexController.DirectionMode.Vertical,
                    size, false, true, CyvibexController.padding * 4);
                scrolling = prevScrolling = false;
                UpdateScrollerContentSize();

                // first scroll
                int lastPubLessVisIdx = lessonNumberLast > 0 ? GetIconIdxByLessNum(lessonNumberLast) : 0;
                // If the last lesson has no icon now, the first lesson sharing one of its tags is
                // used instead, or 0 (meaning the next available lesson) when none is found.
                if (lastPubLessVisIdx < 0 || lastPubLessVisIdx >= iconCtrls.Length)
                {
                    if (!String.IsNullOrEmpty(tagsLastPubLess))
                    {
                        string[] sTags = tagsLastPubLess.Split(';', StringSplitOptions.RemoveEmptyEntries);
                        List<Lesson> iCtrlsFoundTag = null;
                        foreach (string t in sTags)
                        {
                            iCtrlsFoundTag = Lesson.GetLessonsByTag(string.Empty, t);
                            if (iCtrlsFoundTag.Count > 0)
                            {
                                break;
                            }
                        }
                        if (iCtrlsFoundTag != null && iCtrlsFoundTag.Count > 0)
                        {
                            lessonNumberLast = iCtrlsFoundTag[0].number;
                        }
                        else
                        {
                            lessonNumberLast = 0;
                        }
                    }
                }
                // The initial scroll is immediate, and the resulting lesson number is saved for
                // the next start.
                ScrollToLessonIconByLessId(lessonNumberLast, false, isLevelChange);
                if (lessonNumberLast != 0)
                {
                    Settings.LessonNumScrollLast = lessonNumberLast; // store for next time
                }
                // The avatar is placed using the index found before the fallback;
                // AvatarBehaviorAnim uses the first icon when that index is out of range.
                if (AppConfig.isAvatarsScene && !string.IsNullOrEmpty(Settings.Avatar) && iconCtrls.Length > 0)
                {
                    AvatarBehaviorAnim( lastPubLessVisIdx, AppConfig.isZigZagPath );
                }
                ProfileEndBlock(); // profiling: icon creation
            }

            ProfileStartBlock("UpdateTotalScore");
            UpdateTotalScore();
            ProfileEndBlock();

            // A full garbage collection follows the rebuild.
            GC.Collect(); // for stable avatar's position & redraw
            GC.WaitForPendingFinalizers();
        }

        void CreateLessonsListBtn(ref float posY)
        {
            // Adds a button that opens the lessons list above the first group and advances posY
            // past it. Without it, posY moves down by one padding, or up by two paddings when the
            // scene border is enabled.
            if (AppConfig.EnableLessonsListBtn)
            {
                Vector3 yhPos = new Vector3(0f, -2 * CyvibexController.padding - btnSize.y / 2, -CyvibexController.padding * 1.4f);
                ButtonS_UI yhBtn = ButtonS_UI.CreateButtonS(scrollerViewArea.transform, yhPos,
                    CyvibexController.ButtonTypes.NoIcon, btnSize, CyvibexController.ButtonColors.Gray, Localization.Translate("OpenLessonsList"));
                yhBtn.name = "btnOpenLessonsList";
                if (yhBtn.shadow != null)
                {
                    Destroy(yhBtn.shadow); //remove shadow
                }
                yhBtn.ButtonColor = new Color(0, 0, 0, 0.2f);
                yhBtn.SubscribeOnButtonClick(OnClickBtnFindLesson);
                posY = posY - (btnSize.y + CyvibexController.padding * 3 );
            }
            else
            {
                posY = posY - (AppConfig.EnableHomeSceneBorder ? -CyvibexController.padding * 2 : CyvibexController.padding);
            }
        }

        private void AvatarBehaviorAnim(int iconIdx, bool isZigZag)
        {
            // Loads the selected avatar's spine skeleton onto the body of the icon's group,
            // preferring the group with the same course, and once loaded places it beside the
            // icon, facing along the path. When that lesson is finished and the next is untouched,
            // the avatar walks to the next icon in 1.5 s and lessonNumberLast moves on to it.
            if (iconIdx < 0 || iconIdx >= iconCtrls.Length)
            {
                iconIdx = 0;
            }
            GameObject avatarUCont;
            string avatarPrefabPath = "Avatars/" + Settings.Avatar + "_spine/skeleton";
            avatarUCont = new GameObject("avatarObj");
            avatarTrf = avatarUCont.transform;
            int avTagIdx = iconCtrls[iconIdx].tagIdx;
            string avBtCourse = iconCtrls[iconIdx].btCourse;
            Transform tagBodySprTrf = groupPropsEx.Values.Where(gp => gp.tagIdx == avTagIdx)
                .OrderBy(gp => gp.btCourse == avBtCourse ? 0 : 1).First().tagBodySpr.transform;
            avatarTrf.SetParent(tagBodySprTrf);
            avatarTrf.localPosition = Vector3.zero;
            SpineLoader.CreateSkeletonObjFromLocal(avatarPrefabPath, avatarTrf.gameObject, 0.07f, 0f, "", (Bounds bound) =>
            {
                var prev = iconIdx > 0 ? iconCtrls[iconIdx - 1].transform.localPosition : default;
                var last = iconIdx + 1 < iconCtrls.Length ? iconCtrls[iconIdx + 1].transform.localPosition : default;
                Vector3 pos = iconCtrls[iconIdx].transform.localPosition;
                Vector3 scale = Vector3.one;
                pos.z = -CyvibexController.padding*1.05f;
                // Neighbour tests use one padding as the threshold for left, right and below; a
                // missing neighbour is represented by the default vector.
                bool prevLess = prev != default && prev.x - pos.x > CyvibexController.padding;
                bool prevMore = prev != default && pos.x - prev.x > CyvibexController.padding;
                bool prevLessY = prev != default && prev.y - pos.y > CyvibexController.padding;

                bool rightLess = last != default && pos.x - last.x > CyvibexController.padding;
                bool rightMore = last != default && last.x - pos.x > CyvibexController.padding;
                bool rightLessY = last != default && pos.y - last.y > CyvibexController.padding;
                // Zig-zag flips x when the next icon is to the right; otherwise facing depends on
                // where the previous and next icons lie.
                if (isZigZag)
                {
                    scale.x = rightMore ? -1 : 1;
                    rightLess = rightLessY = false;
                }
                else
                {
                    scale.x = prevMore || (prevLess && !rightMore) || (prevLessY && rightLess) ? 1 : -1;
                }

                pos.x += iconWidth * 0.4f;
                pos.y -= iconWidth * 0.3f;
                avatarTrf.SetParent(tagBodySprTrf);
                avatarTrf.localPosition = pos;
                Vector3 trfPos = avatarTrf.localPosition;
                trfPos.z = tagBodySprTrf.localPosition.z - CyvibexController.padding * 0.25f;
                avatarTrf.localPosition = trfPos;
                avatarTrf.localScale = scale;
                // The walk starts only when this lesson's progress is at least 100 and the next
                // one's is exactly 0; a wobble rotation runs while walking and is stopped on
                // arrival.
                if (iconIdx < iconCtrls.Length - 1 && iconCtrls[iconIdx].Lesson.LessonProgress() >= 100.0f && iconCtrls[iconIdx + 1].Lesson.LessonProgress() == 0.0f)
                {
                    Tweener rot = null;
                    if (rightMore || rightLess || rightLessY)
                    {
                        rot = avatarTrf.DOLocalRotate(new Vector3(0, 0, 10), 0.3f).SetEase(Ease.InOutQuad).SetLoops(-1, LoopType.Yoyo);
                    }
                    Vector3 iconPos = iconCtrls[iconIdx + 1].transform.localPosition;
                    if (rightMore && !isZigZag)
                    {
                        avatarTrf.DOLocalMoveX(iconPos.x + iconWidth * 0.4f, 1.5f, true).SetEase(Ease.InSine).OnComplete(() => {
                            rot.Kill();
                            avatarTrf.rotation = new Quaternion();
                        });
                    }
                    else if (rightLess || isZigZag)
                    {
                        if (rightLessY || isZigZag)
                        {
                            var target = iconPos * 1.0f;
                            target.x += iconWidth * 0.3f;
                            target.y -= iconWidth * 0.4f;
                            target.z = tagBodySprTrf.localPosition.z - CyvibexController.padding * 0.25f;
                            avatarTrf.DOLocalMove(target, 1.5f, true).SetEase(Ease.InSine).OnComplete(() => {
                                rot.Kill();
                                avatarTrf.rotation = new Quaternion();
                            });
                        }
                        else
                        {
                            avatarTrf.DOLocalMoveX(iconPos.x + iconWidth * 0.4f, 1.5f, true).SetEase(Ease.InSine).OnComplete(() => {
                                rot.Kill();
                                avatarTrf.rotation = new Quaternion();
                            });
                        }
                    }
                    else if (rightLessY)
                    {
                        avatarTrf.DOLocalMoveY(iconPos.y - iconWidth * 0.3f, 1.5f, true).SetEase(Ease.InSine).OnComplete(() => {
                            rot.Kill();
                            avatarTrf.rotation = new Quaternion();
                        });
                    }
                    lessonNumberLast = iconCtrls[iconIdx + 1].Lesson.number;
                }
            });
        }

        public static LessonIconController[] GetIdenticalIconControllers(int lessonNumber, string lessonLang)
        {
            // Returns the current instance's icons for a lesson number and language, skipping
            // grouped lessons; the result is empty when no instance or icons exist.
            List<LessonIconController> list_icons_controllers = new List<LessonIconController>();

            if (instance != null && instance.iconCtrls != null)
            {
                for (int i = 0; i < instance.iconCtrls.Length; ++i)
                {
                    if ((instance.iconCtrls[i] != null) && (instance.iconCtrls[i].Lesson != null) && (lessonNumber == instance.iconCtrls[i].Lesson.number)
                        && (lessonLang == instance.iconCtrls[i].Lesson.language) && instance.iconCtrls[i].Lesson.groupedLessons == null)
                    {
                        list_icons_controllers.Add(instance.iconCtrls[i]);
                    }
                }
            }

            return list_icons_controllers.ToArray();
        }

        void CreateIcons()
        {
            // Builds icons, then decides on a lessons JSON update: none when loading everything
            // from the web, none once right after RefreshLessons, otherwise a request whose
            // callback downloads the first available lesson on failure. Then starts the helper
            // when visible and refreshes download states.
            RecreateIcons();
            isLoaded = true;
            isPaused = false;

            CyvibexController.StopLoadingProcess();

            if (Settings.LoadAllFromWeb)
            {
                if (!CommonUtils.IsWebPlatform())
                {
                    UnityEngine.Debug.Log("Loading all assets from web for some testing purposes.");
                }
            }
            else
            {
                if (shouldTryToUpdateLessonsJson)
                {
                    CyvibexController.mainScript.TryToUpdateLessonsJson(false, false, 0, (s) =>
                    { // then need to call it again:
                        if (!s)
                        {
                            Lesson.DownloadFirstAvailableLesson();
                        }
                    });
                }
                else if (User.IsUserVELVATIX)
                {
                    Lesson.DownloadFirstAvailableLesson();
                }

                shouldTryToUpdateLessonsJson = true;
            }

            if (!IsHidden)
            { 
                AnimHelperInit();
            }
            RefreshDwnlStatus();
        }

        /// <summary>
        /// Saves ScrollPosition & stores icons Count
        /// </summary>
        void StoreScrollerPosition(float position = -7777f)
        {
            // -7777 is the default meaning 'use the current scroller position'; with no scroller
            // nothing is stored.
            if (position < -7773f)
            {
                if (scroller != null)
                {
                    position = scroller.Position.y;
                }
                else
                {
                    return;
                }
            }
            PlayerPrefs.SetInt("icons_active", activeIconsCount);
            Settings.LessonIconScrollPosY = position;
        }

        float IconToScrollPosition(int iconIdx)
        {
            // Converts an icon index into the scroller offset that brings the icon to the view
            // top. Collapsed tags are opened at once in the avatars scene, and with image headers
            // the position is left unchanged. The result is clamped near the largest offset: with
            // contentHeight 3000 and viewHeight 800, a wanted 2500 becomes 2200 plus 0.1 padding.
            bool showTagHeader = true;
            if (isCollapseIconsByTag)
            {
                int tagIdx = iconCtrls[iconIdx].tagIdx;
                string btCourse = iconCtrls[iconIdx].btCourse;
                if (!openedTagList.Contains(iconCtrls[iconIdx].tagName + btCourse))
                {
                    if (AppConfig.isAvatarsScene)
                    {
                        OnClickTagObj(tagIdx, btCourse, 0);
                    }
                    else if (AppConfig.isTagHeaderHaveImage)
                    {
                        showTagHeader = false;
                    }
                }
            }
            var posY = iconCtrls[iconIdx].transform.position.y;
            var posScroll = scroller.Position.y;
            
            var scrollPos = showTagHeader ? posScroll - posY : posScroll;
            var scrollMax = contentHeight - viewHeight;
            if (scrollPos > scrollMax)
            {
                scrollPos -= (scrollPos - scrollMax) - CyvibexController.padding * 0.1f;
            }
            return scrollPos;
        }

        /// <summary>
        /// Sets scroller position
        /// </summary>
        /// <param name="posToScroll"></param>
        void ScrollToPosition(float posToScroll, bool animated = false)
        {
            // Negative targets are ignored; animated moves take 0.5 s with OutQuad easing.
            if (scroller != null && posToScroll >= 0)
            {
                var pos = new Vector2(0, posToScroll);
                if (animated)
                {
                    scroller.AnimToPos(pos, 0.5f, true, Ease.OutQuad); 
                }
                else
                {
                    scroller.Position = pos;
                }
            }
        }
        #endregion

        #region For lazy icon loader
        void GetVisibleIconsIdxs(out int startIdx, out int endIdx, int extend = 0)
        {
            // Finds the visible icon range by a halving search from the middle: each miss moves
            // half the previous step toward the view, using the sign of the distance from
            // CheckIsIconVisible, then the range grows backward and forward while neighbours stay
            // visible. An exception leaves the range at 0..0.
            startIdx = 0;
            endIdx = 0;
            try
            {
                int foundIdx = -1;
                float dirFind = 0;
                int curIdx = 0;
                int shiftStep = (iconCtrls.Length) / 2;
                curIdx += shiftStep;
                for (int idx = 0; idx < iconCtrls.Length; ++idx)
                {
                    if (!iconCtrls[idx].isHidden)
                    {
                        if (CheckIsIconVisible(curIdx, out dirFind))
                        {
                            foundIdx = curIdx;
                            break;
                        }
                        shiftStep = Math.Max(1, shiftStep / 2);
                        curIdx = dirFind < 0 ? curIdx + shiftStep : curIdx - shiftStep;
                        if (curIdx < 0 || curIdx >= iconCtrls.Length)
                        {
                            break;
                        }
                    }
                }
                if (foundIdx < 0)
                {
                    if (dirFind < 0)
                    {
                        startIdx = endIdx;
                    }
                    else
                    {
                        endIdx = startIdx;
                    }
                }
                else
                {
                    for (int idx = 0; idx < iconCtrls.Length / 2; ++idx)
                    {
                        if (!iconCtrls[idx].isHidden )
                        {
                            startIdx = curIdx;
                            if (curIdx <= 0 || !CheckIsIconVisible(--curIdx))
                            {
                                break;
                            }
                        }
                    }

                    curIdx = foundIdx;
                    for (int idx = 0; idx < iconCtrls.Length / 2; ++idx)
                    {
                        if (!iconCtrls[idx].isHidden)
                        {
                            endIdx = curIdx;
                            if (curIdx >= iconCtrls.Length - 1 || !CheckIsIconVisible(++curIdx))
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            { }
        }
        
        List<int> GetVisIconTexAndSetIfNeed(int priority, out Dictionary<int, bool> iconsIdxs)
        {
            // Restores textures for icons from two before the visible start to two after the end,
            // clamped to the array, and returns their lesson numbers plus a map from index to
            // whether a texture is present.
            List<int> retVal = new List<int>();
            iconsIdxs = new Dictionary<int, bool>();
            int preloadShift = 2;
            int startIdx = (startVisibleIconIdx - preloadShift < 0) ? 0 : (startVisibleIconIdx - preloadShift);
            int endIdx = (endVisibleIconIdx + preloadShift > iconCtrls.Length - 1) ? iconCtrls.Length - 1 : (endVisibleIconIdx + preloadShift);
            for (int idx = startIdx; idx <= endIdx; ++idx)
            {
                iconCtrls[idx].RestoreTexIfRemoved(priority);
                retVal.Add(iconCtrls[idx].Lesson.number);
                iconsIdxs.Add( idx, iconCtrls[idx].IsTexture );
            }
            return retVal;
        }
        
        List<int> GetVisIconTexAndSetIfNeedN( int priority, out Dictionary<int, bool> iconsIdxs )
        {
            // Same as GetVisIconTexAndSetIfNeed, but over the lazy loader's index list, which
            // excludes hidden icons.
            List<int> retVal = new List<int>();
            iconsIdxs = new Dictionary<int, bool>();
            foreach (int idx in iconsLazyIdxs)
            {
                iconCtrls[idx].RestoreTexIfRemoved(priority);
                retVal.Add(iconCtrls[idx].Lesson.number);
                iconsIdxs.Add(idx, iconCtrls[idx].IsTexture);
            }
            return retVal;
        }

        public void SetIconTextureByLesson(int lessonNum, Texture2D tex)
        {
            // Applies a downloaded icon texture to the lesson's icons; the first gets the texture
            // itself and later ones a copy. An icon is updated only if some icon from 14 positions
            // before it to 13 after it is visible.
            LessonIconController[] ctrls = GetIdenticalIconControllers(lessonNum, Settings.Language);
            if (ctrls != null)
            {
                int ctrlNum = 0;
                foreach (LessonIconController ctrl in ctrls)
                {
                    int startIdx = (ctrl.visualIdx - 14 < 0) ? 0 : (ctrl.visualIdx - 14);
                    int endIdx = (ctrl.visualIdx + 14 >= iconCtrls.Length) ? iconCtrls.Length - 1 : (ctrl.visualIdx + 14);
                    Texture2D curTex = new Texture2D(tex.width, tex.height);
                    if (ctrlNum == 0)
                    {
                        curTex = tex;
                    }
                    else
                    {
                        Graphics.CopyTexture(tex, curTex);
                    }
                    for (int idx = startIdx; idx < endIdx; ++idx)
                    {
                        if (CheckIsIconVisible(idx))
                        {
                            ctrl.ApplyTexture(curTex);
                            break;
                        }
                    }
                    ctrlNum++;
                }
            }
        }

        bool CheckIsIconVisible(int id)
        {
            // Visibility test using the current scroll direction.
            return CheckIsIconVisibleN(id, 0);
        }

        bool CheckIsIconVisible(int id, out float dir)
        {
            // Visibility from the icon's local y and the scroll offset: posIconY = |y +
            // firstIconShiftPosY| - scroll + iconHeight/2 must fall within 0..viewHeight. dir is
            // how far outside the view the icon lies, in units of 1.2 icon heights: negative
            // before the view start, positive past its end, zero inside.
            Handlers.ButtonS btn = iconCtrls[id].ButtonScrt;
            float posIconY = btn != null ? btn.transform.localPosition.y : iconCtrls[id].transform.localPosition.y;
            posIconY = Mathf.Abs(posIconY + firstIconShiftPosY);
            float scrollPosY = scroller == null ? Settings.LessonIconScrollPosY : scroller.Position.y;
            posIconY = posIconY - scrollPosY + iconHeight * 0.5f; // if partially visible
            dir = (posIconY < 0 ? posIconY : posIconY > viewHeight ? posIconY - viewHeight : 0) / (iconHeight * 1.2f); // normalized distance from view edge
            return posIconY >= 0 && posIconY <= viewHeight;
        }

        bool CheckIsIconVisibleN(int idx, int dir = 0)
        {
            // Tests the icon's world y against a view centred at 0, extended by one icon height on
            // each side and by three on the side chosen by the scroll direction. With viewHeight
            // 800 and iconHeight 100: direction -1 accepts -500..700, direction 1 accepts
            // -700..500, and no direction accepts -500..500.
            if (dir == 0)
            {
                dir = scroller.lastDirection;
            }

            bool leftEdgeVis;
            bool rightEdgeVis;
            float posIconY = iconCtrls[idx].transform.position.y;
            if (dir == -1)
            {
                leftEdgeVis = posIconY <= viewHeight * 0.5f + iconHeight * 3;
                rightEdgeVis = posIconY >= -viewHeight * 0.5f - iconHeight;
            }
            else if (dir == 1)
            {
                leftEdgeVis = posIconY <= viewHeight * 0.5f + iconHeight;
                rightEdgeVis = posIconY >= -viewHeight * 0.5f - iconHeight * 3;
            }
            else
            {
                leftEdgeVis = posIconY <= viewHeight * 0.5f + iconHeight;
                rightEdgeVis = posIconY >= -viewHeight * 0.5f - iconHeight;
            }
            return (leftEdgeVis) && rightEdgeVis;
        }
        #region //---------- helper animation
        bool AnimHelperScrollTo( int iconIdx, bool isFast = false, Action callback = null )
        {
            // Animates the scroller to an icon when it is not visible and not already at the
            // target; otherwise it calls the callback at once. Returns whether a scroll started;
            // fast scrolls take a tenth of the 2.3 s helper time.
            bool res = false;
            float scrPosToChange = IconToScrollPosition(iconIdx);
            if (scrPosToChange != scroller.Position.y && !CheckIsIconVisible(iconIdx))
            {
                scroller.AnimToPos(new Vector2(0, scrPosToChange), AnimHelperScrollTime * (isFast ? 0.1f : 1f), false, Ease.InExpo, callback);
                res = true;
            }
            else
            {
                callback?.Invoke();
            }
            return res;
        }

        int suggestedLessonVisibleIdx()
        {
            // Picks the icon the helper should point at: the tutorial lesson for this language if
            // it is published and downloaded, else the first published unfinished lesson that was
            // downloaded or has a score. In auto-test, lessons finished on retry leave the failure
            // lists, and done, unpublished, synthetic, undownloaded or too-often-failed lessons
            // are skipped.
            int foundIdx = -1;
            int lessonWithOpenedTutorialForCurLang = Lesson.firstLessonIndex;
            if (lessonWithOpenedTutorialForCurLang > 0 && !Settings.AutoTest)
            {
                for (int i = 0; i < iconCtrls.Length; i++)
                {
                    Lesson l = iconCtrls[i].Lesson;
                    if (l.Index == lessonWithOpenedTutorialForCurLang && l.published && l.WasDownloaded)
                    {
                        foundIdx = i;
                        break;
                    }
                }
            }

            if (foundIdx == -1)
            {
                for (int i = 0; i < iconCtrls.Length; i++)
                {
                    Lesson l = iconCtrls[i].Lesson;
                    Scores.ScoreAndIsDone scores = Scores.currLangScores.GetLessonScoresAndIsDoneForCurrLevel(l.number);
                    bool isDone = scores.isDone;
                    if (Settings.AutoTest) // auto test:
                    {
                        bool isLessAlreadyOnAutoTestFailList = AutoTest.notDoneLessonAutoTestList.Contains(l.number);
                        if (isLessAlreadyOnAutoTestFailList & isDone) // remove done by retry lesons from fail list 
                        {
                            AutoTest.notDoneLessonAutoTestList.Remove(l.number);
                            if (AutoTest.tryCountListOfAutoTest.Contains(l.number))
                            {
                                AutoTest.tryCountListOfAutoTest.Remove(l.number);
                            }

                            isLessAlreadyOnAutoTestFailList = false;
                        }
                        if (isDone || !l.published || l.isSynthetic || !l.WasDownloaded || 
                            ( isLessAlreadyOnAutoTestFailList && ( !isLessAlreadyOnAutoTestFailList || (int)AutoTest.tryCountListOfAutoTest[l.number]>=AutoTest.tryCount)) )
                        {
                            continue;
                        }
                        foundIdx = i;
                        break;
                    }
                    else
                    {
                        if (l.published && !isDone)
                        {
                            if (l.WasDownloaded || scores.score > 0)
                            {
                                foundIdx = i;
                                break;
                            }
                        }
                    }
                }
            }
            return foundIdx;
        }

        private void RefreshLessonsIconsStatus()
        {
            // Recomputes every icon's status from scratch, logs the time taken, and sets up the
            // helper again when the scene is hidden.
            if (iconCtrls == null)
            {
                return;
            }
            float oldTime = Time.realtimeSinceStartup;
            for (int i = 0; i < iconCtrls.Length; i++)
            {
                iconCtrls[i].isStatusSetted = false;
                iconCtrls[i].SetStatusForThisLesson(false, _showLessonIconLabel, _longLessonIconLabel);
            }
            Debug.Log("Lesson#  icon status setting duration: " + (Time.realtimeSinceStartup - oldTime), Color.cyan);

            if (IsHidden)
            {
                AnimHelperInit();
            }
        }

        int LessonVisibleIdxForAnimHelper()
        {
            // Returns the suggested icon index or -1; the cache is cleared after a hit, so each
            // call recomputes it.
            int iconIdx = -1;
            if (visIdxLast == -1)
            {
                visIdxLast = suggestedLessonVisibleIdx();
            }
            if (visIdxLast >= 0 && iconCtrls[visIdxLast] != null)
            {
                if (iconCtrls[visIdxLast].Lesson != null)
                {
                    iconIdx = visIdxLast;
                }
                visIdxLast = -1;
            }
            return iconIdx;
        }

        void AnimHelperInit()
        {
            // Hides any helper and picks the delay: a new suggested icon starts again from the
            // shortest delay, while the same icon continues from helperShowDelaysMinIdx.
            AnimHelperHide();
            int curLessId = LessonVisibleIdxForAnimHelper();
            helperShowDelaysIdx = curLessId != helperLastLessonId ? 0 : helperShowDelaysMinIdx;
            helperLastLessonId = curLessId;
            helperScrolled = false;
        }

        void AnimHelperHide()
        {
            // Restarts both idle timers and stops the hand animation, passing the demo-mode flag
            // to the stop call.
            helperShown = false;
            timeSinceLastHelper = timeSinceLastTouch = Time.time;
            HandHelper.AnimHelperStop(CyvibexController.IsDemoMode);
        }

        void AnimHelperUpdate()
        {
            // Idle hand hint. Input, scrolling or running downloads (except on a fresh install)
            // reset the idle timer and hide a shown helper, raising the minimum delay index to 1.
            // After the initial idle wait and the current gap since the last helper, it shows
            // either the shop hint or the lesson hint; demo mode and fresh installs use 0.5 s
            // waits. A shown helper is hidden again after 4 s.
            if (CyvibexController.IsDisableHandHelper)
            {
                return;
            }

            float curTime = Time.time;
            if ( Input.touchCount > 0 || Input.anyKey || scrolling 
                || (DownloadLessonAssetsController.TotalConcurrentDownloads() > 0 && !CyvibexController.mainScript.isFreshAppInstall))
            {
                timeSinceLastTouch = curTime;
                if (scrolling)
                {
                    timeSinceLastScroll = curTime;
                }
                helperScrolled = false;

                if (helperShown)
                {
                    AnimHelperHide();
                    helperShowDelaysMinIdx = 1; // reset delays
                }
            }

            if (!helperShown && !IsHidden && Input.touchCount == 0)
            {
                if (curTime > timeSinceLastTouch + (CyvibexController.IsDemoMode 
                    || CyvibexController.mainScript.isFreshAppInstall ? 0.5f : helperShowDelays[0]) ||
                    CyvibexController.IsDemoMode)
                {
                    if (curTime > timeSinceLastHelper + (CyvibexController.IsDemoMode ||
                        CyvibexController.mainScript.isFreshAppInstall ? 0.5f : helperShowDelays[helperShowDelaysIdx]))
                    {
                        // The shop hint needs 200 or more diamonds, an odd opportunity count below
                        // 6, no helper scroll in progress, and an enabled Shop button in the main
                        // row.
                        bool isShowShopHelper = Scores.TotalAdditionalScores >= 200;
                        if (isShowShopHelper)
                        {
                            helperShownStore++;
                        }
                        var btn = GetBottomBarButton(CyvibexController.ButtonTypes.Shop, out bool isInGrouped);
                        if (!CyvibexController.IsDemoMode && !Settings.AutoTest & isShowShopHelper && helperShownStore < 6 && ((helperShownStore & 1) == 1) && !helperScrolled && btn != null && !isInGrouped && btn.Enabled)
                        {
                            helperShown = true;
                            timeSinceLastHelper = curTime;
                            AnimHelperShow(-1);
                        }
                        else
                        {
                            int iconIdx = LessonVisibleIdxForAnimHelper();
                            // Lesson hints run for one AppConfig flavour and non-VELVATIX users.
                            // The helper scrolls once to an off-screen icon after 20 s without
                            // scrolling (the shortest delay in auto-test), then points at the icon
                            // once it is visible, or 2.6 s after the scroll started.
                            if (iconIdx >= 0 && AppConfig.flavor == AppConfig.Flavor.PBSKIDS && !User.IsUserVELVATIX)
                            {
                                if (!helperScrolled && (!helperDidScrollOnce || Settings.AutoTest))
                                {
                                    if (!CheckIsIconVisible(iconIdx) && curTime > timeSinceLastScroll + helperShowDelays[Settings.AutoTest ? 0 : 4])
                                    {
                                        helperScrolled = AnimHelperScrollTo(iconIdx);
                                        if (helperScrolled)
                                        {
                                            helperDidScrollOnce = true;
                                            timeSinceLastHelperScroll = curTime;
                                        }
                                    }
                                }
                                if ((!helperScrolled || curTime > timeSinceLastHelperScroll + AnimHelperScrollTime + 0.3f) && CheckIsIconVisible(iconIdx))
                                {
                                    helperLastLessonId = iconIdx;
                                    helperShown = true;
                                    helperScrolled = false;
                                    timeSinceLastHelper = curTime;
                                    AnimHelperShow(iconIdx);
                                    // Each lesson hint lengthens the next gap, up to 20 s.
                                    if (helperShowDelaysIdx < helperShowDelays.Length - 1)
                                    {
                                        helperShowDelaysIdx++;
                                    }
                                }
                            }
                            else if ( Settings.AutoTest && !Lesson.DownloadNextAvailableLesson() )
                            {
                                // In auto-test with no next lesson to download, unfinished lessons
                                // are retried first; otherwise a language change is signalled with
                                // helper index -2.
                                if (AutoTest.Instance.CheckNotDoneLessons())
                                {
                                    return;
                                }

                                if (AutoTest.СheckToChangeLanguage())
                                {
                                    Dbg.Log(" ------ AutoTest changes language", Color.magenta);
                                    helperShown = true;
                                    helperScrolled = false;
                                    AnimHelperShow(-2);
                                }
                                timeSinceLastHelper = curTime;
                            }
                        }
                    }
                }
            }
            else if (curTime > timeSinceLastHelper + 4)
            {
                AnimHelperHide();
                helperShowDelaysMinIdx = 1; // reset delays
                CyvibexController.mainScript.isFreshAppInstall = false;
            }
        }

        bool AnimHelperShow(int idx)
        {
            // Moves the hand to a target and plays a short script: idx of 0 or more is a lesson
            // icon, -1 the Shop button, -2 the Teacher button. Returns false when another overlay
            // is showing or the index is past the icons, and true otherwise, including when the
            // button is missing.
            if (DifficultySelector.IsInstance && DifficultySelector.Instance.IsShowBubble || (CyvibexController.achievementHandler.IsShown
                || DevPanel.IsShown || CustomDialog.isInstance || CyvibexController.IsDisableHandHelper))
            {
                return false;
            }

            HandHelper.Instance.Show( new Vector3(100.0f, 100.0f, CyvibexController.handPosZ), Quaternion.identity);
            if (CyvibexController.IsDemoMode)
            {
                HandHelper.Instance.OnceSetAutoTest();
            }
            if (iconCtrls == null || iconCtrls.Length == 0 || idx >= iconCtrls.Length)
            {
                return false;
            }
            bool isLesson = idx >= 0;
            Cyvibex.Handlers.ButtonS button = iconCtrls[isLesson ? idx : 0].ButtonScrt;
            if (!isLesson)
            {
                bool isInGrouped = false;
                button = GetBottomBarButton(idx == -1 ? CyvibexController.ButtonTypes.Shop : CyvibexController.ButtonTypes.Teacher, out isInGrouped);
            }
            if (button == null)
            {
                return true;
            }
            Vector3 btnPos = button.transform.position;
            Vector3 position = new Vector3(btnPos.x, btnPos.y, 0);
            Vector3 endPosition = position;
            // The hand ends half its height below a lesson icon, or a fifth of its height above a
            // bar button; the 'ping' callback makes the button pulse twice for lessons and seven
            // times for bar buttons.
            endPosition.y += isLesson ? -HandHelper.size.y / 2 : HandHelper.size.y / 5;
            string script = "move1(1.0);"+ (isLesson ? "clreal(0.1);call(ping);pause(0.5);move2(0.5);call(pong)" : ( idx == -1 ? "call(ping);pause(0.5);move2(0.5);call(pong)" : "clreal(0.1)") );
            HandHelper.Instance.AnimHelper(position, endPosition, Vector3.zero, script, false, (s) =>
            {
                if (s == "ping")
                {
                    button.DoPingPong( 0.5f, isLesson ? 2 : 7 ); // white dot
                }
            });
            return true;
        }
        #endregion

        void UpdatePlayProgress()  // audio play indicator
        {
            // Updates the Shop ring from background music progress while music plays; the first
            // playing frame only clears it.
            if (isShowMusicProgress && musicCircleTimer != null && CyvibexController.backgroundAudio.audioSource != null && CyvibexController.backgroundAudio.IsPlaying())
            {
                if (!isInitProgress)
                {
                    isInitProgress = true;
                    musicCircleTimer.UpdateProgress(-1);
                }
                else
                {
                    musicCircleTimer.UpdateProgress(CyvibexController.backgroundAudio.playProgress);
                }
            }
        }

        public static void TestForAppUpdate(string lessonMinAppVer = "")
        {
            // Queues one update check for the next Update; ignored while a prompt is open or a
            // check is already queued. A non-empty minimum version makes it a lesson-specific
            // check.
            if ((!showUpdateMessage) && !shouldTestForAppUpdate)
            {
                shouldTestForAppUpdate = true;
                testForAppUpdateMessage = !string.IsNullOrEmpty(lessonMinAppVer);
                lessonMinAppVersion = lessonMinAppVer;
            }
        }

        private static void TestForAppUpdate_Sync(bool isUpdateToOpen = false, string lessonMinAppVer = "")
        {
            // Shows the update dialog when an update is required, available, or needed for a
            // lesson, once per run unless isUpdateToOpen is set. Required updates offer only
            // Update, lesson notices only Ok, and optional updates Cancel and Update, where index
            // 1 goes to the store. If the dialog cannot be shown, nothing is recorded as shown.
            if(showUpdateMessage)
            {
                return ;
            }

            if (!updateMessageWasShown || isUpdateToOpen)
            {
                bool mustUpdate = Settings.isMustUpdate();
                bool mayUpdate = Settings.isMayUpdate();
                bool notifyAboutLesson = Settings.isVerLessonNotify(lessonMinAppVer);
                if (mustUpdate || mayUpdate || notifyAboutLesson)
                {
                    isMustUpdate = mustUpdate;
                    isNeedNotify = notifyAboutLesson;
                    string[] btn = isMustUpdate ? ( new string[] { Localization.Translate("UpdateButton") }) : 
                        (isNeedNotify ? ( new string[] { Localization.Translate("Ok") } ) : ( new string[] { Localization.Translate("Cancel"), Localization.Translate("UpdateButton") }));
                    string title = Localization.Translate( isNeedNotify ? "soon" : "UpdateButton");
                    string text = isUpdateToOpen ? Localization.Translate(isNeedNotify ? "WillAvailableInNewVersion" : "UpdateToOpen")
                        : Localization.Translate(isMustUpdate ? "ForceUpdate" : "UpdateAvailable");

                    if (DialogM.Show(mustUpdate ? "alert" : "info", title, text, btn))
                    {
                        showUpdateMessage = true;
                        updateMessageWasShown = true;
                        UnityEngine.Debug.Log("Showing " + (mustUpdate ? "must update" : "update available") + " message");
                        DialogM.SubscribeToButtonClick((btnIdx) => {
                            bool goToUpdate = false;
                            if (isMustUpdate)
                            {
                                goToUpdate = true;
                            }
                            else if (!isNeedNotify  && btnIdx == 1)
                            {
                                goToUpdate = true;
                            }
                            if (!showUpdateMessage)
                            {
                                string logEvent = "updateShown";
                                Dictionary<string, object> logInfo = new Dictionary<string, object>();
                                logInfo.Add("mustUpdate", isMustUpdate ? "true" : "false");
                                logInfo.Add("goingToUpdate", goToUpdate ? "true" : "false");
                                logInfo.Add("appVersion", Settings.APP_VERSION);
                                Main.SendEvent(logEvent, logInfo);
                            }

                            if (goToUpdate)
                            {
                                PlatformAPIs.GoToAppUpdate();
                            }
                            showUpdateMessage = false;
                            DialogM.UnSubscribeToButtonClick();
                            DialogM.DestroyObj();
                        });
                    }
                    else
                    {
                        showUpdateMessage = false;
                        UnityEngine.Debug.LogWarning("Showing " + (mustUpdate ? "must update" : "update available") + 
                            " message failed! Some other dialog may be open");
                    }
                }
            }
        }

        public static void TestForMustUpdate_Update()
        {
            // Runs a queued update check when AppConfig enables it and clears the queue, so each
            // TestForAppUpdate call leads to at most one dialog attempt.
            if(AppConfig.isCheckForUpdateVersion && !showUpdateMessage && shouldTestForAppUpdate)
            {
                TestForAppUpdate_Sync(testForAppUpdateMessage, lessonMinAppVersion);
                shouldTestForAppUpdate = false;
                testForAppUpdateMessage = false;
                lessonMinAppVersion = "";
            }
        }

        private void OnLowMemory()
        {
            // Low memory forces icon unloading on, runs the lazy loader, logs the event when the
            // scene is visible, and unloads unused assets.
            if(instance)
            {
                unloadIcons = true;
                IconsLazyLoaderUpdate(0, true);
                if (!_isCurrenStateHidden)
                {
                    CyvibexController.LogLowMemoryEvent("HOMESCENE");
                }
            }
            Resources.UnloadUnusedAssets();
        }

        private void SignUpToLowMemoryCallback()
        { 
            // Subscribes OnLowMemory to Unity's Application.lowMemory event.
            Application.lowMemory += OnLowMemory;
        }
        #endregion

        /// <summary>
        /// Per-group data captured in CreateTagArea; as a struct, reading it from groupPropsEx
        /// yields a copy.
        /// </summary>
        private struct GroupPropEx
        {
            public int tagIdx;
            public string tagName;
            public Transform tagTrf;
            public Cyvibex.Utils.SunSprite tagBodySpr;
            public float tagHeaderheight;
            public Cyvibex.Utils.SunSprite unfoldMarkSpr;
            public string btCourse;
            public List<int> lessonsIds;
            public ButtonS_UI submitBtn;
        }

        /// <summary>
        /// Entry shown in the lessons list; idx is the icon's visual index, used to scroll back to
        /// it.
        /// </summary>
        public struct LessonInfo
        {
            public int idx;
            public string title;
            public string groupTitle;
            public string btLabel;
            public string bibleRefs;
        }

        /// <summary>
        /// Marker bits combined per lesson in UpdateLessonIconMarkers; combinations built there
        /// start from None and keep its bit.
        /// </summary>
        [Flags]
        private enum MarkerFlag
        {
            None = 1,
            NewMessage = 16,
            Submitted = 256,
            Verified = 4096,
            VerifyEffect = 65536,
        }
    }
}
