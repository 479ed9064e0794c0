/*
 * Drives one score counter on a top bar that all instances share; the first instance to wake
 * builds the bar, its background and a lesson progress indicator. Score calls set actualScore, and
 * Update eases the displayed value toward it, rebuilding text and layout through RefreshScore and
 * ConstructScorePanel. A static 0..1 fraction controls how far the bar is shown: it rises while
 * the score changes, falls after idle time, and is overridden by the visibility mode. Update moves
 * the bar only in instances with isStars set, and only after SetBarShownPosition has replaced the
 * -1 in yShownPosition.
 */
using System;
using UnityEngine;
using Assets.Scripts.Handlers;
using Cyvibex;
using Cyvibex.Handlers;
using Cyvibex.Utils;

namespace Cyvibex.TaskScripts.Common
{
public class ScorePanel : CyvibexController
{

    /// <summary>
    /// Only instances with this set apply topbarVisiblePosY to the bar in Update, but every
    /// instance changes that shared fraction.
    /// </summary>
    protected bool isStars;
    /// <summary>
    /// Holds one of the three constants below; with NEVER_VISIBLE, Update still runs one frame
    /// after a mode change and then returns early.
    /// </summary>
    public int CurrentVisibilityMode = NEVER_VISIBLE;

    public const int ALWAYS_VISIBLE = 0;
    public const int NEVER_VISIBLE  = 1;
    public const int VISIBLE_ON_NEW_SCORE = 2;
    protected float panelZposDef = -padding * 0.5f;

    /// <summary>
    /// -1 means unset, and Update does nothing while it holds that value, so a real position of
    /// exactly -1 would also stop Update.
    /// </summary>
    public static float yShownPosition = -1f;

    public static GameObject topbarObj;
    protected float actualScore;
    private float ScoreShownInScorePanel;
    protected string spineName;
    public static ProgressIndicator lessonProgressInd;
    /// <summary>
    /// SetFullHiddenMode switches this between yHiddenPosition and yHalfHiddenPosition;
    /// UpdateTopBarPosY uses it as the p = 0 end.
    /// </summary>
    public static float currentHiddenPosY = -1f;
    public static float yHiddenPosition = -1;
    public static float yHalfHiddenPosition = -1;

    /// <summary>
    /// Kept in a field so OnDestroy can unsubscribe the same delegate that InitProgressInd
    /// subscribed.
    /// </summary>
    private Action<int> onLevelChange = (int n) => {
        if (lessonProgressInd != null)
            lessonProgressInd.IndicatorColor = ColorUtils.cyvibexColors[CyvibexColors.ProgressIndicator];
    };

    /// <summary>
    /// Multiplier in SetXposition: 1 puts the panel at the left edge, -1 at the right edge, and 0
    /// centres it.
    /// </summary>
    protected int DirectionToShiftScoreBoard;

    ISunText scoreTextMesh;
    protected tk2dSlicedSprite rightSprite;
    tk2dSlicedSprite ScoreFrameBackgroundObject;
    protected BoxCollider _panelCollider;
    Spine.Unity.SkeletonAnimation scoreAnimation;
    protected static float timeIdleSt = 0f;
    protected static bool ForceStayShown = false;
    /// <summary>
    /// Reads _panelCollider, which must be assigned before OnAwake, since OnAwake resizes it.
    /// </summary>
    public Vector2 Size { get { return (Vector2)_panelCollider.size; } }
    float rightObjWidth;
    /// <summary>
    /// Width reserved for the Spine animation; ConstructScorePanel replaces it with the bounds of
    /// the "canvas" child's polygon collider when there is one.
    /// </summary>
    float aminSprWidth;

    public float LeftSidePosX {
        get {
            return transform.localPosition.x - Size.x / 2f;
        }
    }

    public float RightSidePosX {
        get {
            return transform.localPosition.x + Size.x / 2f;
        }
    }

    private SunSprite topbarBgObj;
    public static float topbarHeight;
    static float topbarHightBase;
    const float animScoreFullTime = 1.1f; /*время отображения текущих значений в панели со звездами и алмазами с учетом анимации*/


    /// <summary>
    /// Shared fraction of the bar shown, where 0 is hidden and 1 is shown; all panels write it.
    /// </summary>
    private static float topbarVisiblePosY = 0f;
    /// <summary>
    /// Last fraction applied to the bar; setting it to -1 makes the next isStars Update reposition
    /// the bar even if the fraction did not change.
    /// </summary>
    private static float prevTopbarVisiblePosY = -1f;
    private float lastTimeActualScoreChanged=0f;
    bool isHidden = false;
    public bool scoreWidthChanged = false;
    bool isFullHideMode = false;
    float backgrdWidthPrev = 0f;
    int prevVisibilityMode = -1;
    int prevScoreShownInScorePanel = -1;

    /// <summary>
    /// The collider height is scaled by 0.8 * 0.7 = 0.56, so a height of 100 becomes 56.
    /// </summary>
    protected void OnAwake()
    {
        if (topbarObj == null)
            InitTopBarPanel();
        transform.SetParent(topbarObj.transform);
        transform.localPosition = new Vector3(0f, 0f, panelZposDef);
        float textSizeMult = 0.8f;
        scoreTextMesh = UTextCreate.CreateUiTextGO(gameObject,"Text", true);
        scoreTextMesh.TextContainerSize = new Vector2(ScreenWidth / 2f, 50f* textSizeMult);
        scoreTextMesh.FontSize((int)(36f * textSizeMult));
        scoreTextMesh.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
        Vector2 sz = (Vector2)_panelCollider.size;
        sz.y *= textSizeMult*0.7f;
        _panelCollider.size = sz;
        aminSprWidth = 3 * padding;
    }

    /// <summary>
    /// topbarBgObj is an instance field, so only the instance that builds the bar has a background
    /// to move in SetBgFill. The TopBarHelper callback also calls ShowPanel and HidePanel on that
    /// instance only.
    /// </summary>
    private void InitTopBarPanel()
    {
        Vector2 sizeBar = new Vector2(ScreenWidth + padding, GetNaviBarHeight());
        topbarObj = new GameObject("TopBar", new Type[1] { typeof(BoxCollider) });
        topbarObj.transform.SetParent(objectsTrf);
        topbarBgObj = SunSprite.CreateSpriteFromAtlas("BgSprite", topbarObj.transform, sizeBar, "ButtonIconsAtlas", "64naviBar", tk: TaskUtils.Anchor.UpperCenter,orientationFixOff:false);
        topbarBgObj.transform.localPosition = new Vector3(0, 0, -1);
        Color cl = AppConfig.naviBarTransparent ? Color.clear : Color.white;
        topbarBgObj.Color = cl;
        topbarObj.AddComponent<TopBarHelper>().SubscribeOnEvent((bool show) => {
            if (show)
                ShowPanel();
            else
                HidePanel();
        });
        // The background is first created at ScreenWidth + padding by the full nav bar height,
        // then resized here to ScreenWidth by 0.9 of that height.
        topbarHightBase = GetNaviBarHeight()*0.9f;
        Vector2 topBarSize = Vector2.zero;
        topBarSize.y = topbarHightBase;
        topBarSize.x = ScreenWidth;
        topbarBgObj.Size = topBarSize;
        topbarBgObj.FlipY = true;
        BoxCollider topbarCollider = topbarObj.GetComponent<BoxCollider>();
        topbarCollider.size = topBarSize;
        Vector3 center = topbarCollider.center;
        // These two steps together raise the centre by half the height: a bar 90 high moves its
        // collider centre up by 45.
        center.y -= topBarSize.y * 0.5f;
        center.y += topbarHightBase;
        topbarCollider.center = center;
        topbarHeight = topBarSize.y;

        yHiddenPosition = ScreenHeight / 2 + padding * 0.5f;
        topbarObj.transform.localPosition = new Vector3(0, ScreenHeight / 2 - topbarHightBase + padding * 0.1f, topBarPosZ);
        Vector2 indicatorSize;
        indicatorSize.y = padding * 2;
        indicatorSize.x = sizeBar.x * 0.45f;        
        // Puts the indicator 2 padding high, with its top 0.1 padding below the original bar
        // height.
        Vector3 indLocalPos = new Vector3(0, sizeBar.y - indicatorSize.y - padding * 0.1f);
        InitProgressInd(indicatorSize, indLocalPos);
    }

    public void SetBgFill(bool isFull)
    {
        if (topbarBgObj != null)
        {
            // Full fill puts the background at y 0; otherwise it is raised by 2.4 padding.
            topbarBgObj.transform.localPosition = new Vector3(0, isFull ? 0 : padding * 2.4f, -padding * 0.05f);
        }
    }

    void InitProgressInd(Vector2 indSize, Vector3 lpos) {
        lessonProgressInd = ProgressIndicator.CreateNewObj(topbarObj.transform, indSize, lpos, ColorUtils.cyvibexColors[CyvibexColors.ProgressIndicator], ColorUtils.cyvibexColors[CyvibexColors.ProgressBack]);
        lessonProgressInd.SetProgressInPart(0, false);
        DifficultySelector.OnLevelChange += onLevelChange;
    }

    private void OnDestroy()
    {
         DifficultySelector.OnLevelChange -= onLevelChange;
    }

    /// <summary>
    /// Uses the gap between the diamond panel's left edge and the star panel's right edge as the
    /// indicator width, so both singletons must exist. For example, with star right -100, diamond
    /// left 150 and padding 30, the gap is 250, 125 + 30 &gt; 150 holds, and the indicator is
    /// centred at x 25.
    /// </summary>
    private void UpdateIndicatorWidth() {
        float diff = DiamondScorePanel.Instance.LeftSidePosX - StarScorePanel.Instance.RightSidePosX;
        float withForInd = diff;
        if (withForInd <= padding * 0.1f)
            return; //не хватает места, не рисуем
        Vector3 pos = lessonProgressInd.transform.localPosition;
        if (((withForInd / 2 + padding) > DiamondScorePanel.Instance.LeftSidePosX) ||
            ((-withForInd / 2 - padding) < StarScorePanel.Instance.RightSidePosX)) {
            pos.x = StarScorePanel.Instance.RightSidePosX + diff / 2f;
        }
        lessonProgressInd.transform.localPosition = pos;
        lessonProgressInd.Width = withForInd;
    }

    public static void ShowLessonProgressInd(bool show) {
        if (lessonProgressInd != null) {
            Vector3 p = lessonProgressInd.transform.localPosition;
            // Hiding pushes z out to ScreenHeight instead of disabling the object.
            p.z = show ? -padding * 0.2f : ScreenHeight;
            lessonProgressInd.transform.localPosition = p;
        }
    }


    public virtual void SetVisibilityMode(int mode)
    {
        CurrentVisibilityMode = mode;
        if (mode == ALWAYS_VISIBLE) {
            isHidden = false;
            SetBgFill(true);
            RefreshScore(true, true);
        } else if (mode == NEVER_VISIBLE) {
            SetBgFill(true);
            isHidden = true;
        } else if (mode == ScorePanel.VISIBLE_ON_NEW_SCORE) {
            isHidden = false;
        }
        ForceStayShown = false;
    }

    /// <summary>
    /// Negative scores are clamped to 0. With animate false, the shown value jumps at once;
    /// otherwise Update eases toward the new value.
    /// </summary>
    public virtual void SetScoreText(int score = 0, bool animate = true)
    {
        if (score < 0)
            score = 0;
        actualScore = score;
        RefreshScore(!animate, true);
    }

    /// <summary>
    /// Neither clamps nor redraws; Update notices the gap and animates it. The time stamp keeps the
    /// bar rising for animScoreFullTime.
    /// </summary>
    virtual public void AddAdditionalScore(int scoreToAdd) {
        actualScore += scoreToAdd;
        lastTimeActualScoreChanged = Time.realtimeSinceStartup;
        isHidden = false;
    }

    virtual public void UpdateScore() {
        lastTimeActualScoreChanged = Time.realtimeSinceStartup;
        isHidden = false;
        ForceStayShown = false;
    }

    private void RefreshScore(bool final = false, bool forceUpdateSpr = false)
    {
        // Only a final refresh copies the target; other calls draw the value that Update is
        // easing.
        if (final)
            ScoreShownInScorePanel = actualScore;
        if (AbbreviateScores)
        {
            scoreTextMesh.text = TextUtils.AbbreviateNumber(ScoreShownInScorePanel);
        }
        else
        {
             scoreTextMesh.text = ((int)ScoreShownInScorePanel).ToString();
        }
        RefreshTrebleClef();
        // Passes true when the score is rising or equal, so ConstructScorePanel only lets the
        // background grow.
        ConstructScorePanel((actualScore >= ScoreShownInScorePanel), forceUpdateSpr);
    }

    public void RefreshTrebleClef() {
        if (rightSprite != null) {
            bool musSceneDownloaded = Lesson.IsSystemSceneDownloaded(SystemLesson.MusicScene);
            // Dimmed to 0.3 when the score is under 200 or the music scene is not downloaded.
            rightSprite.color = Color.white * (actualScore < 200 || !musSceneDownloaded ? 0.3f : 1f);
        }
    }

    private void Update()
    {
        if (CurrentVisibilityMode == NEVER_VISIBLE && prevVisibilityMode == CurrentVisibilityMode)
            return;

        prevVisibilityMode = CurrentVisibilityMode;

        if (yShownPosition == -1)
            return; 
        // Caps the step at 0.1 s, so a long frame cannot jump the easing or the bar.
        float sls = Mathf.Min(0.1f, Time.deltaTime);
        float timeSinceActualScoreChanged = Time.realtimeSinceStartup - lastTimeActualScoreChanged;
        bool alowScoreAnimation = ScoreShownInScorePanel != actualScore;
        if (scoreAnimation != null && CurrentVisibilityMode != NEVER_VISIBLE) {
            if (alowScoreAnimation && scoreAnimation.AnimationName != "1_score")
                scoreAnimation.state.SetAnimation(0, "1_score", true);
            if (!alowScoreAnimation)                
            {               
                // Clears track 0 only when "1_score" is playing there, leaving other animations
                // alone.
                if (scoreAnimation.state.GetCurrent(0) is var trackEntry && trackEntry != null && trackEntry.animation.name == "1_score") {
                    scoreAnimation.state.SetEmptyAnimation(0, 0f);
                }
            }          
        }

        if (alowScoreAnimation) 
        {
            float scoreUpDif = actualScore - ScoreShownInScorePanel;
            float spd = (Mathf.Abs(scoreUpDif));
            // Gaps above 20 or below 0.63 use factor 7, and others use 3. At 16 ms, a gap of 100
            // gives msl 0.0784, a step of 7.84, while a gap of 5 gives 0.0336, a step of 0.168.
            // The capped step keeps msl at 0.49 or less, so the value never overshoots.
            float msl = Mathf.Min(1f, 0.7f* sls * (spd > 20 ? 7f : spd < 0.63f ? 7f : 3f));
            ScoreShownInScorePanel += scoreUpDif *msl;
            scoreUpDif = actualScore - ScoreShownInScorePanel;
            // Snaps once within 0.49, so the easing ends.
            if (Math.Abs(scoreUpDif) < 0.49f)
                ScoreShownInScorePanel = actualScore;
            // Redraws text and layout only when the integer part changes; the -1 start forces the
            // first redraw.
            if (prevScoreShownInScorePanel != (int)ScoreShownInScorePanel) {
                prevScoreShownInScorePanel = (int)ScoreShownInScorePanel;
                RefreshScore();
            }
            timeIdleSt = 0f;
        }

        // Rises at 3 per second, so it is fully shown after about 0.33 s. It is not clamped here
        // and can exceed 1 until the isStars clamp.
        if ((alowScoreAnimation || timeSinceActualScoreChanged < animScoreFullTime) && !isHidden) 
        {
            if (topbarVisiblePosY < 1)
                topbarVisiblePosY += sls * 3f;
            timeIdleSt = 0f;
        }
        else
        {
            timeIdleSt += sls;
            // After 1.4 s idle, falls at 2 per second unless ShowPanel has set ForceStayShown.
            if (topbarVisiblePosY > 0 && timeIdleSt > 1.4f && !ForceStayShown) 
                topbarVisiblePosY -= sls * 2;
        }

        // Fixed modes override the easing computed above.
        if (CurrentVisibilityMode == NEVER_VISIBLE)
        {
            topbarVisiblePosY = 0;
        }
        else if (CurrentVisibilityMode == ALWAYS_VISIBLE)
        {
             topbarVisiblePosY = 1;
        }

        if (isStars && prevTopbarVisiblePosY != topbarVisiblePosY)
        {
            prevTopbarVisiblePosY = topbarVisiblePosY;
            topbarVisiblePosY = Mathf.Min(1f, Mathf.Max(0, topbarVisiblePosY));
            UpdateTopBarPosY(topbarVisiblePosY,isHidden);
        }
    }

    /// <summary>
    /// ForceStayShown stops the idle drop until HidePanel, SetVisibilityMode, UpdateScore or
    /// SetFullHiddenMode clears it.
    /// </summary>
    public void ShowPanel(bool isNaviMode = false) {
        isHidden = false;
        prevTopbarVisiblePosY = -1f;
        lastTimeActualScoreChanged = Time.realtimeSinceStartup;
        ForceStayShown = true;
        if (isNaviMode) {
            var tn = topbarObj.transform.localPosition;
            tn.z = naviBarPosZ;
            topbarObj.transform.localPosition = tn;
        }
    }

    public void HidePanel() {
        isHidden = true;
        ForceStayShown = false;
        // 1.5 is already past the 1.4 idle limit, so the bar starts dropping on the next frame.
        timeIdleSt = 1.5f;
        prevTopbarVisiblePosY = -1;
        lastTimeActualScoreChanged = Time.realtimeSinceStartup;
        var tn = topbarObj.transform.localPosition;
        tn.z = topBarPosZ;
        topbarObj.transform.localPosition = tn;
    }

    /// <summary>
    /// Also moves the bar straight to currentHiddenPosY instead of waiting for Update.
    /// </summary>
    public void ForceHidePanel() {
        HidePanel();
        topbarVisiblePosY = 0f;
        Vector3 vType = topbarObj.transform.localPosition;
        vType.y = currentHiddenPosY;
        topbarObj.transform.localPosition = vType;
    }

    public bool SetFullHiddenMode(bool value) {
        var wasFullHideMode = isFullHideMode;
        isFullHideMode = value;
        currentHiddenPosY = value? yHiddenPosition : yHalfHiddenPosition;
        prevTopbarVisiblePosY = -1f;
        ForceStayShown = false;
        // Returns the previous mode so the caller can restore it.
        return wasFullHideMode;
    }

    private static void UpdateTopBarPosY(float p, bool isHidden)
    {
        float yTo = yShownPosition;
        float yFrom = currentHiddenPosY;

        Vector3 val = topbarObj.transform.localPosition;
        // Linear blend: with shown 400, hidden 560 and p 0.5, y is 480.
        val.y = yTo * p + yFrom * (1f - p);
        topbarObj.transform.localPosition = val;
    }

    private void UpdatePanelPosY(float p)
    {
        float yTo = yShownPosition;
        float yFrom = ScreenHeight - yShownPosition + padding;
        Vector3 val = new Vector3(transform.localPosition.x,yTo * p + yFrom * (1f - p),transform.localPosition.z);
        transform.localPosition = val;
    }

    public void SetBarShownPosition(float yShownPos, bool centering = false)
    {
        // With yShownPos 500, bar height 90 and padding 20, the stored position is 500 - 88 = 412.
        yShownPos -= (topbarHightBase-padding*0.1f);
        yShownPosition = yShownPos;
        prevVisibilityMode = -1;
        // Resets to full hiding whatever isFullHideMode holds, until SetFullHiddenMode runs again.
        currentHiddenPosY = yHiddenPosition;
        yHalfHiddenPosition = ScreenHeight / 2 - topbarHightBase / 2;
        prevTopbarVisiblePosY = -1f;
        float yPos = (centering) ? topbarHightBase/2 : topbarHightBase - Size.y / 2 + padding * 0.2f;
        transform.localPosition = new Vector3(0, yPos, panelZposDef);
        SetXposition();
    }

    public void SetTopBarPosition(bool isHide) {
        if (topbarObj != null) {
            topbarObj.transform.localPosition = new Vector3(0, 
                                isHide ? (isFullHideMode ? yHiddenPosition : yHalfHiddenPosition) : yShownPosition, 
                                topBarPosZ);
            // Keeps the shared fraction in step with the bar so Update does not move it back.
            topbarVisiblePosY = isHide ? 0 : 1;
        }
    }

    private float SetXposition()
    {
        // With ScreenWidth 1000, Size.x 200, padding 20 and safeAspect above 0.6, this gives -400
        // + 16 = -384 for direction 1.
        float scoreBoardPositionX = DirectionToShiftScoreBoard * ((-ScreenWidth + Size.x) / 2f + ((safeAspect > 0.6f)? 0.8f * padding:0f));
        Vector3 val2 = transform.localPosition;
        val2.x = scoreBoardPositionX;
        transform.localPosition = val2;
        return scoreBoardPositionX;
    }

    private void ConstructScorePanel(bool isIncreaseScore, bool forceUpdateSpr = false)
    {
        // The Spine object is loaded once; later calls reuse it and keep this default width unless
        // the canvas collider gives another.
        aminSprWidth = 3 * padding;
        if (scoreAnimation == null)
        {
            SpineLoader.CreateSkeletonObjFromLocal("Prefabs/Spine/scores_newNavi/" + spineName, gameObject, 1);
            scoreAnimation = gameObject.GetComponentInChildren<Spine.Unity.SkeletonAnimation>();
            scoreAnimation.gameObject.transform.localScale *= 0.45f;
            Transform lightCalc = scoreAnimation.transform.Find("canvas");
            if (lightCalc != null)
            {
                var collider = lightCalc.GetComponent<PolygonCollider2D>();
                if (collider != null)
                    aminSprWidth = collider.bounds.size.x;
            }

        }
        // Lays out, from left to right: padding, animation, half padding, text width in panel
        // scale, padding and right object. With padding 20, animation 60, text 80 and right object
        // 0, the width is 20 + 60 + 10 + 80 + 20 = 190.
        float backgrdWidthNew = padding + aminSprWidth + padding / 2f + scoreTextMesh.preferredWidth / transform.localScale.x + padding + rightObjWidth;
        // While the score rises the background only grows, and while it falls it only shrinks,
        // unless forceUpdateSpr is set.
        if ((isIncreaseScore ? backgrdWidthNew > backgrdWidthPrev : backgrdWidthNew < backgrdWidthPrev) || forceUpdateSpr)
        {
            _panelCollider.size = new Vector2(backgrdWidthNew, _panelCollider.size.y);
            backgrdWidthPrev = backgrdWidthNew;
            scoreWidthChanged = true;
            if (lessonProgressInd != null)
                UpdateIndicatorWidth();
        }
        if (scoreAnimation != null)
            scoreAnimation.transform.localPosition = new Vector3(-backgrdWidthNew / 2 + padding + aminSprWidth / 2f, 0, -1);

        if (rightSprite != null)
        {
             rightSprite.transform.localPosition = new Vector3(backgrdWidthNew / 2f - padding* 0.7f - rightObjWidth/2, 0, -1);
        }
        scoreTextMesh.TextContainerSize = new Vector2(scoreTextMesh.preferredWidth, scoreTextMesh.TextContainerSize.y);
        // Right-aligns the text against the right object, one padding in from it.
        scoreTextMesh.rectTransform.localPosition = new Vector3(backgrdWidthNew/2 - padding-rightObjWidth- scoreTextMesh.preferredWidth/2, 0, scoreTextMesh.rectTransform.localPosition.z);
        SetXposition();
    }



}
}
