/*
 * Shows a slide-in panel of Bible verse text for the current lesson or task, with highlighted hint
 * words, per-verse voiceover playback, adjustable font size and a compact or extended height.
 * CreateObj must run first to build the sprite, buttons and colliders. SetBibleTexts then builds
 * marked-up text from key verses and story verses, records one BiblePart per non-empty verse, and
 * passes the text to UpdateText, which rebuilds a TextViewer and highlights the hint words. The
 * DraggablePanel base moves the panel between hidden and shown positions and reports each state
 * change to OnStatePanel, which pauses or resumes the panel, moves the tab icon and sends at most
 * one analytics event per showing. Update runs dragging, text scrolling and voiceover timing every
 * frame, and the voiceover methods share the global voiceOverAudio4BibleHint player and the
 * biblePartIdx cursor into bibleParts.
 */
using DG.Tweening;
using Cyvibex.Common;
using Cyvibex.Controllers;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.TaskScripts.Common;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

using static Cyvibex.TaskScripts.Common.TaskUtils;
using static CyvibexController;
using static UnityEngine.Debug;


namespace Cyvibex.Utils
{
  /// <summary>
  /// Draggable panel with one live instance at a time: Awake destroys any later copy, and Instance
  /// creates one on demand. In the ElriRa flavor it is hidden below the screen; in other flavors it
  /// is hidden to the right.
  /// </summary>
  public class BibleHintPanel : DraggablePanel
  {
    /// <summary>
    /// Bit flags combined with OR and tested with HasFlag. LessonTitle affects layout in CreateObj,
    /// SetSize and UpdateText. ScrollToPart is read in OnStatePanel, PlayAllParts by the voiceover
    /// navigation, and HideBibleLabel in CreateObj.
    /// </summary>
    [Flags]
    public enum Flag
    {
      None = 0,
      LessonTitle = 1,
      ShowImages = 4,
      ScrollToPart = 8,
      PlayAllParts = 16,
      HideBibleLabel = 32
    }

    /// <summary>
    /// imagePath is the texture loaded by AddImagesToText; key becomes the name of the sprite
    /// created from that texture.
    /// </summary>
    public struct ImageItem
    {
      public string imagePath;
      public string key;
    }

    private Flag _flags = Flag.None;
    public Flag Flags { get => _flags; set => _flags = value; }
    /// <summary>
    /// Reported as "openReason" by SendStat. It is set to "pullTab" when the tab icon is clicked
    /// and cleared when the panel reaches Hidden.
    /// </summary>
    public string openReasonTag = "";
    /// <summary>
    /// Path of the clip last passed to the loader; LoadVoicoverForBiblePart compares against it so
    /// the same clip is not reloaded.
    /// </summary>
    private string audioPathLast = string.Empty;
    /// <summary>
    /// True from Shown until the first close, swipe-out or navigation click, so each showing sends
    /// at most one SendStat event.
    /// </summary>
    private bool _sendStat = false;
    /// <summary>
    /// realtimeSinceStartup when the panel last reached Shown; 0 means never shown, and then
    /// displayTime is left out of the event.
    /// </summary>
    private float _showTime = 0f;

    /// <summary>
    /// Sends a "biblePanel" event only when a lesson scene with a lesson exists. The word count is
    /// summed over Text paragraphs of the current viewer, and optional keys are added only when
    /// they have a value. Example: shown at 10.0 s and closed at 25.5 s gives displayTime 15.5.
    /// </summary>
    private void SendStat( string exitReason )
    {
      if ( CyvibexController._LessonScene != null && CyvibexController._LessonScene.lesson != null )
      {
        Lesson l = CyvibexController._LessonScene.lesson;
        // Reset before summing so that repeated calls report the current text, not a running
        // total.
        _wordsCount = 0;
        foreach ( TextViewer.Paragraph par in textViewer.ParagraphsList )
          if ( par.type == TextViewer.ParagraphType.Text )
            _wordsCount += par.words.Count;
        Dictionary<string, object> values = new Dictionary<string, object>
        {
          { "lessonID", l.number.ToString() },
          { "themeTag", l.CurrentTag },
          { "wordsCount", _wordsCount }
        };
        if ( !string.IsNullOrEmpty( l.GetBTIdString ) ) values.Add( "btLessonID", l.GetBTIdString );
        if ( !string.IsNullOrEmpty( openReasonTag ) ) values.Add( "openReason", openReasonTag );
        if ( !string.IsNullOrEmpty( exitReason ) ) values.Add( "exitReason", exitReason );
        if ( l.ForceShowBibleTextId >= 0 ) values.Add( "biblePartID", l.ForceShowBibleTextId );
        if ( _showTime > 0f ) values.Add( "displayTime", Time.realtimeSinceStartup - _showTime );
        // If the voiceover is still playing at exit, the stretch since startTime is added first,
        // because listen time is otherwise added only when playback pauses or a part ends.
        if ( _hasVoiceover )
        {
          if ( CyvibexController.voiceOverAudio4BibleHint.audioSource != null && CyvibexController.voiceOverAudio4BibleHint.audioSource.isPlaying )
          {
            values.Add( "voPlaying", true );
            _voListenTime += Time.time - startTime;
          }
          // Sent as a string with one decimal, e.g. 12.34 seconds becomes "12.3".
          values.Add( "voListenTime", _voListenTime.ToString( "F1" ) );
        }
        Main.SendEvent( "biblePanel", values );
      }
    }

    private int _wordsCount = 0;
    /// <summary>
    /// Set once an audio source loads in LoadVoiceoverBv. It controls whether the voiceover keys
    /// appear in the event.
    /// </summary>
    private bool _hasVoiceover = false;
    /// <summary>
    /// Seconds of voiceover heard, added in PlayVoiceoverBv, PlayNextVoiceover and SendStat.
    /// </summary>
    private float _voListenTime = 0f;

    /// <summary>
    /// Sprites made by AddImagesToText. Each UpdateText passes them to the new TextViewer, so
    /// images that load after a rebuild show only at the next rebuild.
    /// </summary>
    private List<GameObject> imageItems = new List<GameObject>();

    private SizeState sizeState = SizeState.Compact;
    private ButtonS_UI playBtn;
    private ButtonS_UI prevBtn;
    private ButtonS_UI nextBtn;
    private GameObject buttonsPanel;

    private ButtonS_UI closeBtn;

    public enum SizeState { Compact = 0, Extend = 1 }
    /// <summary>
    /// Square tab icon with a side of 4.5 paddings.
    /// </summary>
    private Vector2 bibleIconSize = new Vector2( CyvibexController.padding * 4.5f, CyvibexController.padding * 4.5f );
    /// <summary>
    /// Fraction of the icon width that the icon shifts between its hidden and shown x positions.
    /// </summary>
    private float bibleIconShiftXpos = 0.21f;
    /// <summary>
    /// Height of the bottom strip kept for the resize handle. It is subtracted from the panel
    /// collider and from the text view height.
    /// </summary>
    private float resizeBtnHeight = 22f;
    private ButtonS resizeBtn;
    private ButtonS_UI fontInBtn;
    private ButtonS_UI fontOutBtn;
    private GameObject fontSizePanel;
    private ButtonS bibleIconBtn;

    /// <summary>
    /// Index into bibleParts of the part whose voiceover is loaded; -1 means none selected.
    /// </summary>
    private int biblePartIdx = -1;
    /// <summary>
    /// One entry per non-empty verse in text order, plus an optional trailing entry for hint text
    /// that the verses do not contain.
    /// </summary>
    private List<BiblePart> bibleParts = new List<BiblePart>();
    /// <summary>
    /// True while this panel's own playback is running. Update resets the play icon once the player
    /// stops.
    /// </summary>
    private bool isPlayingBv = false;
    private string audioPath;
    private tk2dSlicedSprite bibleIconSpr;
    private SunSprite panelSpr = null;
    private BoxCollider clickProtect3d;
    private BoxCollider2D panelCollider2d;

    /// <summary>
    /// Task whose hints SetBibleTexts searches for a matching reference; null means the panel
    /// serves the lesson.
    /// </summary>
    public Cyvibex.Models.Tasks.Task currTask = null;

    /// <summary>
    /// Loads all textures in one request and makes a sprite per texture in the callback, pairing
    /// textures[i] with keys[i] by index. Near-square images (aspect 0.98–1.04) are capped at half
    /// the panel width, others at the width minus 3 paddings, and images are only scaled down.
    /// Example: 1000×1000 in a 600-wide panel gives maxWidth 300, scale 0.3, sprite 300×300.
    /// </summary>
    public void AddImagesToText( ImageItem[] images )
    {
      int count = images.Length;
      string[] paths = new string[count];
      string[] keys = new string[count];
      for ( int i = 0; i < count; i++ )
      {
        paths[i] = images[i].imagePath;
        keys[i] = images[i].key;
      }
      Storage.GetTextures( paths, ( textures ) =>
      {
        for ( int i = 0; i < textures.Length; i++ )
        {
          // Height over width; above 1 means a portrait image.
          float aspect = textures[i].height / ( float ) textures[i].width;
          float maxWidth = aspect > 0.98f && aspect < 1.04f ? 0.5f * _size.x : _size.x - 3 * CyvibexController.padding;
          float scale = textures[i].width > maxWidth ? maxWidth / textures[i].width : 1f;
          imageItems.Add( SunSprite.CreateSpriteFromTexture( keys[i], transform, new Vector2( textures[i].width, textures[i].height ) * scale, textures[i], false, true, 0f, 0f ).gameObject );
        }
      } );
    }

    public static BibleHintPanel instance = null;
    /// <summary>
    /// A second component destroys its own GameObject and keeps the first instance.
    /// </summary>
    private void Awake() // when object is created
    {
      if ( instance )
      {
        Destroy( gameObject );
        return;
      }
      instance = this;
    }

    /// <summary>
    /// Destroys the current panel object and clears the static reference so Instance builds a new
    /// one next time.
    /// </summary>
    public static void DestroyInstance()
    {
      if ( instance != null )
      {
        Destroy( instance.gameObject );
        instance = null;
      }
    }

    public static bool IsInstance { get { return instance != null; } }
    /// <summary>
    /// Creates a GameObject with the component when none exists. AddComponent runs Awake, which
    /// already sets instance, so the assignment stores the same object.
    /// </summary>
    public static BibleHintPanel Instance
    {
      get // return a reference to our current instance
      {
        if ( instance == null )
        {
          GameObject go = new GameObject( "BibleHintPanel" );
          instance = go.AddComponent<BibleHintPanel>();
        }
        return instance;
      }
    }

    /// <summary>
    /// World position of the tab icon, or zero before CreateObj has built it.
    /// </summary>
    public Vector3 BibleIconPos
    {
      get
      {
        if ( bibleIconSpr != null )
          return bibleIconSpr.transform.position;
        else
          return Vector3.zero;
      }
    }

    /// <summary>
    /// Builds the panel once; later calls return at the first check because panelSpr is set. Must
    /// run before SetBibleTexts, SetSize or ResizePanel, which all use the objects made here.
    /// </summary>
    public void CreateObj( Transform parentTrf, float posY, float panelHeight, Color backgrdColor, Flag flags = Flag.None )
    {
      if ( panelSpr != null ) return;
      _flags = flags;
      defaultPanelPosY = posY;
      // Panel width is the screen width minus one padding on each side; defaultSize is restored by
      // ResizePanel(Compact).
      _size = defaultSize = new Vector2( CyvibexController.ScreenWidth - CyvibexController.padding * 2, panelHeight );

      transform.SetParent( parentTrf );
      // 3D collider the size of the panel, placed one unit behind it; SetSize keeps its size
      // matched.
      clickProtect3d = gameObject.AddComponent<BoxCollider>();
      clickProtect3d.size = _size;
      clickProtect3d.center = new Vector3( 0, 0, 1 );

      if ( AppConfig.flavor == AppConfig.Flavor.ElriRa )
      {
        hiddenPos = new Vector3( 0, -CyvibexController.ScreenHeight / 2 - _size.y / 2, CyvibexController.borderFramePosZ + resizeBtnHeight );
        shownPos = new Vector3( 0, posY, CyvibexController.borderFramePosZ + 10 );
      }
      else
      {
        hiddenPos = new Vector3( CyvibexController.ScreenWidth / 2 + _size.x / 2, posY, CyvibexController.biblePanelPosZ );
        shownPos = new Vector3( 0, posY, CyvibexController.biblePanelPosZ );
      }
      // The last margin term is clamped to 15–20 % of the screen width, e.g. safeAspect 0.5 gives
      // 1 - 0.75 = 0.25, clamped to 0.2. SetSize repeats this call after it changes shownPos.
      SetDragProperties( shownPos, hiddenPos, DirectionMode.Horizontal, CyvibexController.padding * 8, CyvibexController.padding / 2, new Vector4( CyvibexController.padding * 12, 0, Mathf.Clamp( 1f - 1.5f * CyvibexController.safeAspect, 0.15f, 0.2f ) * CyvibexController.ScreenWidth, 0 ) );
      SetAnimProp( 0.5f, Ease.OutQuart );

      panelSpr = SunSprite.CreateSpriteFromCollection( "biblePanelSpr", transform, _size, "FrameCollection", "circleR40", false, true, 0.5f, 0.3f, Anchor.MiddleCenter );
      panelSpr.transform.localPosition = Vector3.zero;
      panelSpr.Color = backgrdColor;

      panelCollider2d = panelSpr.GetComponent<BoxCollider2D>();

      // Makes the background clickable so that a double-click toggles the size in OnClickPanel.
      panelAsButton = panelSpr.gameObject.AddComponent<ButtonS>();
      panelAsButton.SetNotScaleOnClick = true;
      panelAsButton.SubscribeOnButtonClick( OnClickPanel );
      transform.localPosition = hiddenPos;

      // Falls back to 200 when there is no scene or task script. The extended height fills the
      // screen below the answer area, e.g. 1920 - 120 navi bar - 20 padding - 600 = 1180.
      float topGamePanelHeight = CyvibexController._LessonScene?.GetCurrentTaskScript()?.AnswerAreaSize.y ?? 200f;
      extendedSize = panelSpr.Size;
      extendedSize.y = CyvibexController.ScreenHeight - CyvibexController.GetNaviBarHeight() - CyvibexController.padding - topGamePanelHeight;
      extendPanelPosY = CyvibexController.GetNaviBarHeight() * 0.5f;

      // The tab icon is an instance of the FrameCollection prefab, reshaped below into the tilted
      // bible_hint sprite.
      GameObject bibleMark = (GameObject) Instantiate( Resources.Load( "Prefabs/Collections/FrameCollection" ) );
      bibleIconSpr = bibleMark.GetComponent<tk2dSlicedSprite>();
      bibleIconSpr.name = "buttonBibleSpr";
      bibleIconSpr.transform.SetParent( transform );
      // Hidden x puts the icon centre left of the panel's left edge by 0.21 of its width; shown x
      // is exactly at the edge. Example: width 1000 and icon 90 give hidden -518.9 and shown -500.
      bibleIconHiddenPos = -_size.x / 2 - bibleIconShiftXpos * bibleIconSize.x;
      bibleIconShownPos = bibleIconHiddenPos + bibleIconShiftXpos * bibleIconSize.x;
      bibleIconSpr.transform.localPosition = new Vector3( bibleIconHiddenPos, 0, -5 );
      bibleIconSpr.transform.eulerAngles = new Vector3( 0f, 0f, 24f );
      bibleIconSpr.SetSprite( "bible_hint" );
      bibleIconSpr.anchor = tk2dBaseSprite.Anchor.MiddleCenter;
      bibleIconSpr.dimensions = bibleIconSize;
      bibleIconSpr.borderRight = 0f;
      bibleIconSpr.borderTop = 0f;
      bibleIconSpr.borderLeft = 0f;
      bibleIconSpr.borderBottom = 0f;
      bibleIconSpr.gameObject.AddComponent<BoxCollider2D>();
      // Child holding the icon's 3D collider and button, one unit behind the sprite; clicks open
      // the panel through OnClickBibleIcon.
      GameObject bibleProt = new GameObject( "bibleIconProt" );
      bibleProt.transform.SetParent( bibleIconSpr.transform );
      bibleProt.transform.localPosition = new Vector3( 0, 0, 1 );
      bibleProt.AddComponent<BoxCollider>().size = new Vector3( bibleIconSize.x, bibleIconSize.y, 0.5f );
      bibleIconBtn = bibleProt.AddComponent<ButtonS>();
      bibleIconBtn.SetNotScaleOnClick = true;
      bibleIconBtn.SubscribeOnButtonClick( OnClickBibleIcon );
      bibleIconBtn.muteClickSound = true;

      bibleIconSpr.Build();
      // Only the renderer is turned off; the icon's colliders and button stay in place.
      if ( Flags.HasFlag( Flag.HideBibleLabel ) )
        bibleIconSpr.GetComponent<Renderer>().enabled = false;

      float sz = CyvibexController.padding * 2.5f;
      closeButtonSize = new Vector2( sz, sz );

      // Close button sits on the top-right corner and overhangs the edge. Its handler sends the
      // close event if one is pending, then hides the panel over 0.5 s.
      closeBtn = ButtonS_UI.CreateButtonS( panelSpr.transform, new Vector3( _size.x / 2 - closeButtonSize.x / 3, _size.y / 2 - 0.33f * closeButtonSize.y, -CyvibexController.padding ), ButtonTypes.Close, closeButtonSize * 1.16f, ButtonColors.Blue );
      closeBtn.SubscribeOnButtonClick( (idx) =>
      {
        if ( _sendStat )
          SendStat( "panelClose" );
        _sendStat = false;
        HidePanel( 0.5f );
      } );
      ClickProtection2d.Set2DProtection( closeBtn.transform, closeButtonSize * 1.5f );

      // Bottom bar holds the playback, font and resize controls so SetSize can move them together.
      bottomBar = new GameObject( "BottomBar" );
      bottomBar.transform.SetParent( panelSpr.transform );
      bottomBar.transform.localPosition = new Vector3( 0, -_size.y / 2 + 0.45f * closeButtonSize.y, 0 );

      buttonsPanel = new GameObject( "ButtonsPanel" );
      buttonsPanel.transform.SetParent( bottomBar.transform );
      buttonsPanel.transform.localPosition = new Vector3( _size.x / 2 - closeButtonSize.x / 3, 0, -CyvibexController.padding - 1f );

      // Ids tell the shared OnClickPlayBtn handler what to do: 0 is play/pause, -1 previous part,
      // 1 next part.
      playBtn = ButtonS_UI.CreateButtonS( buttonsPanel.transform, new Vector3( 0, 0, -1 ), ButtonTypes.Play, closeButtonSize * 1.16f, ButtonColors.Yellow );
      playBtn.Id = 0;
      playBtn.SubscribeOnButtonClick( OnClickPlayBtn );

      prevBtn = ButtonS_UI.CreateButtonS( buttonsPanel.transform, new Vector3( -closeButtonSize.x - CyvibexController.padding, 0, 0 ), ButtonTypes.RewindBack, closeButtonSize * 1.16f, ButtonColors.Yellow );
      prevBtn.Id = -1;
      prevBtn.SubscribeOnButtonClick( OnClickPlayBtn );

      nextBtn = ButtonS_UI.CreateButtonS( buttonsPanel.transform, new Vector3( 0, 0, 0 ), ButtonTypes.Rewind, closeButtonSize * 1.16f, ButtonColors.Yellow );
      nextBtn.Id = 1;
      nextBtn.SubscribeOnButtonClick( OnClickPlayBtn );

      ClickProtection2d.Set2DProtection( playBtn.transform, closeButtonSize * 1.5f );
      ClickProtection2d.Set2DProtection( prevBtn.transform, closeButtonSize * 1.5f );
      ClickProtection2d.Set2DProtection( nextBtn.transform, closeButtonSize * 1.5f );
      // Previous and next start shrunk to near zero; ShowPlayerButtons grows them only in
      // PlayAllParts mode.
      prevBtn.transform.localScale = CyvibexController.nearZeroVector;
      nextBtn.transform.localScale = CyvibexController.nearZeroVector;

      fontSizePanel = new GameObject( "FontSizePanel" );
      fontSizePanel.transform.SetParent( bottomBar.transform );
      fontSizePanel.transform.localPosition = new Vector3( -_size.x / 2 + closeButtonSize.x / 3, 0, -CyvibexController.padding - 1f );

      // With id 0 the first click only opens the zoom controls; ShowZoomButtons then turns this
      // button into a plus with id 1, and the minus button keeps id -1.
      fontInBtn = ButtonS_UI.CreateButtonS( fontSizePanel.transform, new Vector3( 0, 0, -2 ), ButtonTypes.FontSize, closeButtonSize * 1.16f, ButtonColors.Brown );
      fontInBtn.Id = 0;
      fontInBtn.SubscribeOnButtonClick( OnFontSizeBtn );

      fontOutBtn = ButtonS_UI.CreateButtonS( fontSizePanel.transform, new Vector3( 0, 0, 0 ), ButtonTypes.Minus, closeButtonSize * 1.16f, ButtonColors.Yellow );
      fontOutBtn.Id = -1;
      fontOutBtn.SubscribeOnButtonClick( OnFontSizeBtn );

      ClickProtection2d.Set2DProtection( fontInBtn.transform, closeButtonSize * 1.5f );
      ClickProtection2d.Set2DProtection( fontOutBtn.transform, closeButtonSize * 1.5f );
      fontOutBtn.transform.localScale = CyvibexController.nearZeroVector;

      // Resize handle arrow, rotated -90 degrees while compact; ResizePanel turns it to 90 when
      // extended.
      SunSprite sunResizeDr = SunSprite.CreateSpriteFromCollection( "ResizeButton", bottomBar.transform, new Vector2( 18, 40 ), "FrameCollection", "angleBracketIcon", true, false, 0f, 1f, Anchor.MiddleCenter, false );
      sunResizeDr.Color = ColorUtils.cyvibexColors[CyvibexColors.DragHandle];
      sunResizeDr.transform.localPosition = new Vector3( 0, 0, -CyvibexController.padding );
      sunResizeDr.transform.eulerAngles = new Vector3( 0f, 0f, -90f );

      var c3d = sunResizeDr.gameObject.GetComponent<BoxCollider>();
      // Because the sprite is turned a quarter turn, the collider's x extent (resizeBtnHeight)
      // lies vertically and its y extent covers the panel width minus 4 paddings.
      Vector3 resizeBtnSize = new Vector3( resizeBtnHeight, _size.x - 4 * CyvibexController.padding, 1f );
      c3d.size = resizeBtnSize;
      resizeBtn = sunResizeDr.gameObject.AddComponent<ButtonS>();
      resizeBtn.SubscribeOnButtonClick( ( idx ) => { ResizePanel( sizeState == SizeState.Extend ? SizeState.Compact : SizeState.Extend ); } );
      // Only mostly vertical swipes count: upward compacts the panel, downward extends it.
      resizeBtn.SubscribeOnSwipe( ( swipe ) =>
      {
        if ( Mathf.Abs( swipe.y ) > Mathf.Abs( swipe.x ) )
          ResizePanel( swipe.y > 0 ? SizeState.Compact : SizeState.Extend );
      } );

      // The panel collider leaves out the bottom strip, and the offset of half the strip height
      // moves it up. Example: height 400 gives a collider from -178 to 200, leaving -200 to -178
      // to the resize handle.
      panelCollider2d.size = new Vector2( _size.x, _size.y - resizeBtnHeight );
      panelCollider2d.offset = new Vector2( 0f, 11f );

      // Names of the panel sprite and icon object go to the drag base as one semicolon-separated
      // string.
      SetDragTransfNames( panelSpr.name + ";" + bibleMark.name );

      SubscribeOnChangeStatePanelEvent( OnStatePanel );
      SubscribeOnDragBeganEvent( OnDragBegan );

      // Play stays disabled until LoadVoiceoverBv receives an audio source.
      playBtn.Enabled = false;
      // Top separator; it sits in front (z -1) when a title is shown, otherwise behind (z 1).
      // line2 is a copy placed just above the resize strip.
      line1 = TaskUtils.CreatePanel( panelSpr.transform, new Vector3( 0, ( _size.y - CyvibexController.padding ) / 2, Flags.HasFlag( Flag.LessonTitle ) ? -1 : 1 ), new Vector2( _size.x - 2 * CyvibexController.padding, CyvibexController.padding * 0.1f ), 0f, CyvibexColors.DragHandle, 0, CyvibexColors.Red, Anchor.MiddleCenter, 0.5f ).gameObject;
      line2 = Instantiate( line1, panelSpr.transform );
      line2.transform.localPosition = new Vector3( 0, ( -_size.y + CyvibexController.padding ) / 2 + resizeBtnHeight - CyvibexController.padding / 24, -1 );
      if ( Flags.HasFlag( Flag.LessonTitle ) && CyvibexController._LessonScene != null && CyvibexController._LessonScene.lesson != null )
        titleObj = CreateTitle( CyvibexController._LessonScene.lesson.title );
    }

    /// <summary>
    /// showZoom is true while a zoom animation runs, and ShowZoomButtons ignores calls during that
    /// time. fontZoom marks the zoom controls as open, and fontZoomTime counts seconds since they
    /// were last used.
    /// </summary>
    bool showZoom = false;
    bool fontZoom = false;
    private float fontZoomTime;
    /// <summary>
    /// Opening turns the font button into a plus (id 1) and slides it right one button step while
    /// the minus grows in. Closing reverses this and restores id 0. The tween callbacks clear
    /// showZoom.
    /// </summary>
    private void ShowZoomButtons( bool show )
    {
      if ( showZoom )
        return;
      var btnDist = closeButtonSize.x + CyvibexController.padding;
      showZoom = true;
      if ( show )
      {
        fontInBtn.ButtonType = ButtonTypes.PlusBold;
        fontInBtn.FadeButtonColor( ButtonColors.Yellow, 0.3f );
        fontInBtn.Id = 1;
        fontInBtn.transform.DOLocalMoveX( btnDist, 0.3f );
        fontOutBtn.transform.DOScale( Vector3.one, 0.3f ).OnComplete( () => { showZoom = false; } );
      }
      else
      {
        fontInBtn.ButtonType = ButtonTypes.FontSize;
        fontInBtn.FadeButtonColor( ButtonColors.Brown, 0.3f );
        fontInBtn.Id = 0;
        fontOutBtn.transform.DOScale( CyvibexController.nearZeroVector, 0.15f );
        fontInBtn.transform.DOLocalMoveX( 0f, 0.3f ).OnComplete( () => { showZoom = false; } );
      }
    }

    /// <summary>
    /// Id 0 opens the zoom controls. A plus or minus id changes the multiplier by 0.05 (e.g. 0.83
    /// becomes 0.88), rebuilds the text, stores the value, and restarts the 2-second auto-close
    /// timer.
    /// </summary>
    private void OnFontSizeBtn( int id )
    {
      if ( id == 0 )
      {
        fontZoom = true;
        ShowZoomButtons( true );
      }
      else
      {
        fontZoomTime = 0;
        // Not clamped here; UpdateText clamps the multiplier to 0.62–1.5 before it builds the
        // viewer.
        fontSizeMultiplyer += id / 20f;
        UpdateText( txt, txtForHighlight );
        PlayerPrefs.SetFloat( "bibleFontSizeMul", fontSizeMultiplyer );
      }
    }

    /// <summary>
    /// A single click does nothing; only a double-click toggles between compact and extended.
    /// </summary>
    private void OnClickPanel( int idx )
    {
      if ( panelAsButton.IsDoubleClick )
        ResizePanel( sizeState == SizeState.Extend ? SizeState.Compact : SizeState.Extend );
    }

    Coroutine dofadeCo = null;
    /// <summary>
    /// Stops a running fade first so two fades never act on the icon at once. Showing fades in over
    /// 0.5 s; hiding is instant.
    /// </summary>
    public void EnableBibleIcon( bool enable )
    {
      if ( dofadeCo != null )
      {
        StopCoroutine( dofadeCo );
        dofadeCo = null;
      }
      dofadeCo = StartCoroutine( TaskUtils.DoFadeIe( bibleIconSpr, enable ? 1f : 0f, enable ? 0.5f : 0f, 0f, () =>
        {
          dofadeCo = null;
        } ) );
    }

    /// <summary>
    /// Height reserved at the top of the panel for the lesson title when LessonTitle is set.
    /// </summary>
    private const float titleHeight = 70f;
    /// <summary>
    /// Invoked each time the panel reaches Shown, if set.
    /// </summary>
    private System.Action onPanelShownCallback;
    private GameObject titleObj;
    private SunSprite lessonIcon;
    private GameObject line1;
    private GameObject line2;
    private GameObject bottomBar;
    /// <summary>
    /// Builds the lesson title row and moves line1 below it. When the lesson has an icon path, the
    /// text shrinks and aligns left, and the icon loads asynchronously. The callback checks that
    /// the title object still exists before adding the icon.
    /// </summary>
    private GameObject CreateTitle( string caption )
    {
      GameObject title = new GameObject( "Title" );
      title.transform.SetParent( panelSpr.transform );
      title.transform.localPosition = new Vector3( 0, ( _size.y - titleHeight ) / 2, -10 );
      line1.transform.localPosition = new Vector3( 0, ( _size.y - CyvibexController.padding ) / 2 - titleHeight, -1 );
      Lesson lesson = CyvibexController._LessonScene != null ? CyvibexController._LessonScene.lesson : null;
      string path = ( lesson != null ) ? LessonIconController.GetIconPathForLesson( lesson ) : string.Empty;
      bool hasIcon = !string.IsNullOrEmpty( path );

      float titleWidth = _size.x - 2 * CyvibexController.padding;
      Vector2 iconSize = new Vector2( titleHeight, titleHeight ) * 0.9f;
      ISunText tt = UTextCreate.CreateUiTextGO( title, "TitleText" );
      // Example: title width 1000, icon 63 and padding 20 leave 1000 - 63 - 80 = 857 for the text.
      tt.TextContainerSize = new Vector2( hasIcon ? titleWidth - iconSize.x - 4 * CyvibexController.padding : titleWidth, titleHeight );
      tt.FontSize( 35, 26 );
      tt.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
      tt.alignment = hasIcon ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter;
      tt.text = caption;
      tt.transf.localPosition = new Vector3( hasIcon ? iconSize.x / 2 + 2 * CyvibexController.padding : 0, -CyvibexController.padding / 4, -1 );
      if ( hasIcon )
        Storage.GetTexture( path, ( texture ) =>
         {
           if ( title != null )
           {
             lessonIcon = SunSprite.CreateSpriteFromTexture( "icon", title.transform, iconSize, texture, false, true, 0.0f, 0.27f );
             lessonIcon.transform.localPosition = new Vector3( ( -titleWidth + iconSize.x ) / 2 + 2 * CyvibexController.padding, -CyvibexController.padding / 4, -2 );
           }
         } );

      return title;
    }

    public bool Extended { get { return sizeState == SizeState.Extend; } }
    /// <summary>
    /// Disabling also shrinks the handle to near zero so it is not seen.
    /// </summary>
    public bool EnableResizeBtn { set { resizeBtn.Enabled = value; resizeBtn.transform.localScale = value ? Vector3.one : CyvibexController.nearZeroVector; } }

    /// <summary>
    /// Does nothing when the state is unchanged; otherwise it applies the stored extended or
    /// default size and turns the handle arrow.
    /// </summary>
    public void ResizePanel( SizeState newState )
    {
      if ( newState == sizeState )
        return;

      sizeState = newState;
      bool extend = sizeState == SizeState.Extend;
      SetSize( extend ? extendedSize : defaultSize );
      resizeBtn.transform.eulerAngles = new Vector3( 0, 0, extend ? 90 : -90 );
    }

    /// <summary>
    /// Applies a new size and lays out again every part that depends on it: colliders, vertical
    /// position, close button, icon, bottom bar, separators, title and text viewer. The top edge
    /// stays just under the task's answer area.
    /// </summary>
    public void SetSize( Vector2 size )
    {
      _size = size;
      panelSpr.Size = _size;
      panelCollider2d.size = new Vector2( _size.x, _size.y - resizeBtnHeight );
      clickProtect3d.size = _size;

      Vector3 pos = transform.localPosition;

      float topGamePanelHeight = CyvibexController._LessonScene?.GetCurrentTaskScript()?.AnswerAreaSize.y ?? 200f;
      // Example: screen height 1920, answer area 600, padding 20 and height 400 give 960 - 602 -
      // 200 = 158. With no answer area, only half a padding is left at the top.
      float posY = CyvibexController.ScreenHeight / 2 - ( topGamePanelHeight > 0f ? topGamePanelHeight + 0.1f * CyvibexController.padding : 0.5f * CyvibexController.padding ) - _size.y / 2;

      // Updates shownPos as well as the current y, then sends the drag limits again so the drag
      // keeps to the new shown height.
      pos.y = shownPos.y = posY;
      SetDragProperties( shownPos, hiddenPos, DirectionMode.Horizontal, CyvibexController.padding * 8, CyvibexController.padding / 2, new Vector4( CyvibexController.padding * 12, 0, Mathf.Clamp( 1f - 1.5f * CyvibexController.safeAspect, 0.15f, 0.2f ) * CyvibexController.ScreenWidth, 0 ) );
      transform.localPosition = pos;

      pos = closeBtn.transform.localPosition;
      pos.y = _size.y / 2 - 0.33f * closeButtonSize.y;
      closeBtn.transform.localPosition = pos;

      pos = bibleIconSpr.transform.localPosition;
      // Only y changes, so the icon keeps its hidden or shown x.
      pos.y = _size.y / 2 - bibleIconSize.y / 2 - CyvibexController.padding;
      bibleIconSpr.transform.localPosition = pos;

      pos = bottomBar.transform.localPosition;
      pos.y = -_size.y / 2 + 0.45f * closeButtonSize.y;
      bottomBar.transform.localPosition = pos;

      bool showTitle = Flags.HasFlag( Flag.LessonTitle );
      line1.transform.localPosition = new Vector3( 0, ( _size.y - CyvibexController.padding ) / 2 - ( showTitle ? titleHeight : 0 ), showTitle ? -1 : 1 );
      line2.transform.localPosition = new Vector3( 0, ( -_size.y + CyvibexController.padding ) / 2 + resizeBtnHeight - CyvibexController.padding / 24, -1 );

      if ( titleObj != null )
        titleObj.transform.localPosition = new Vector3( 0, ( _size.y - titleHeight ) / 2, -10 );

      if ( textViewer != null )
      {
        // The text area loses one padding, the resize strip and, with LessonTitle, the title
        // height.
        Vector2 viewSize = new Vector2( _size.x, _size.y - 1 * CyvibexController.padding - resizeBtnHeight - ( Flags.HasFlag( Flag.LessonTitle ) ? titleHeight : 0 ) );
        textViewer.Resize( viewSize );
      }
    }

    private Vector2 closeButtonSize;
    private Vector2 extendedSize;
    private Vector2 defaultSize;
    private float defaultPanelPosY;
    private float extendPanelPosY;
    private float bibleIconHiddenPos;
    private float bibleIconShownPos;
    /// <summary>
    /// Rect whose x is half the screen width minus half the icon and its shift, e.g. 540 - (45 +
    /// 18.9) = 476.1 on a 1080-wide screen with a 90 icon. The y is the icon's world y.
    /// </summary>
    public Rect GetBibleIconLeftEdgePos()//Out info about bible icon
    {
      float y = transform.TransformPoint( bibleIconSpr.transform.localPosition ).y;
      return new Rect( new Vector2( CyvibexController.ScreenWidth*0.5f - (bibleIconSize.x*0.5f + bibleIconShiftXpos*bibleIconSize.x), y ), bibleIconSize );
    }

    private void OnClickBibleIcon( string name )//Show
    {
      // Needs a lesson scene with a task script.
      CyvibexController._LessonScene.GetCurrentTaskScript().bibleHintHelpsCount = 10; // show Bible hint in every scene. After interaction with Bible panel we can use standard policy again
      openReasonTag = "pullTab";
      AnimToShowPanel();
      // Pauses the icon button so it cannot fire again; OnStatePanel unpauses it at Hidden.
      bibleIconBtn.IsPaused = true;
    }

    /// <summary>
    /// SetPause deactivates the sprite while hidden, so it is made active again when a drag starts.
    /// </summary>
    private void OnDragBegan() // to show a thouch
    {
      if ( !panelSpr.gameObject.activeSelf )
        panelSpr.gameObject.SetActive( true );
    }

    /// <summary>
    /// Keeps the hint text before its first '{', dropping a newline just before the brace, and
    /// trims. Example: "In the beginning\n{Gen 1:1}" gives "In the beginning"; a brace at index 0
    /// gives an empty string, and with no brace the whole preprocessed text is kept.
    /// </summary>
    private string GetTextForSeach( string searchText )
    {
      if ( string.IsNullOrEmpty( searchText ) ) return string.Empty;
      searchText = TextUtils.PreprocessText( searchText, "" );
      int idx = searchText.IndexOf( '{' );
      if ( idx > 0 && searchText[idx - 1] == '\n' ) idx--;
      searchText = idx < 0 ? searchText : searchText.Substring( 0, idx ).Trim();
      return searchText;
    }

    /// <summary>
    /// Takes the text of the first BibleHint hint of the task script's current task. The text
    /// inside its first braces becomes the reference, e.g. "... {John 3:16}" gives "John 3:16";
    /// with no braces the reference is empty.
    /// </summary>
    public void SetBibleTexts( Models.Bible.BibleVerse[] bibleTexts )
    {
      string searchText = string.Empty;
      if ( string.IsNullOrEmpty( searchText ) )
      {
        Models.Tasks.Task t = CyvibexController._LessonScene.GetCurrentTaskScript().CurrentTask;
        if ( t != null )
        foreach ( var p in t.hintsProp.ToArray() )
          if ( p.name == HintsPanel.HintButtonName.BibleHint )
          { searchText = p.text; break; }
      }

      string refForText = string.IsNullOrEmpty( searchText ) ? string.Empty : Regex.Match( searchText, @"(?<=\{).*?(?=\})" ).Groups[0].Value;

      SetBibleTexts( bibleTexts, searchText, refForText );
    }

    /// <summary>
    /// Appends each non-empty verse as an optional "&gt;##reference" line followed by the text, and
    /// records a BiblePart with the paragraph index where it starts. The counter then grows by the
    /// number of non-empty pieces of the verse text split at TextUtils.spaceNewLine.
    /// ScrollToBiblePart uses that index in the viewer's ParagraphsList.
    /// </summary>
    private string ProcessVerses( Models.Bible.BibleVerse[] verses, ref int paragraphIdx, ref int notEmptyCount )
    {
      int verseNumber = 0;
      string txt = string.Empty;

      foreach ( Models.Bible.BibleVerse verse in verses )
      {
        // Blank or whitespace-only verses add no text and no BiblePart, and they are not counted
        // in notEmptyCount.
        if ( string.IsNullOrEmpty( verse.text ) || string.IsNullOrEmpty( verse.text.Trim() ) )//Skip empty verses
        {
          verseNumber++;
          continue;
        }
        verseNumber++;
        notEmptyCount++;
        if ( !string.IsNullOrEmpty( verse.reference ) )
          txt += ">##" + verse.reference + "\n";
        txt += verse.text + "\n";
        BiblePart bp;
        bp.id = verse.id;
        bp.paragraphIdx = paragraphIdx;
        bp.voiceoverPath = verse.audioPath;
        bp.reference = verse.reference;
        bibleParts.Add( bp );
        paragraphIdx += verse.text.Split( new char[] { TextUtils.spaceNewLine }, System.StringSplitOptions.RemoveEmptyEntries ).Length;
      }
      return txt;
    }

    /// <summary>
    /// -1 means not yet loaded; UpdateText reads the saved value or an age-based default on first
    /// use.
    /// </summary>
    private float fontSizeMultiplyer = -1f;
    /// <summary>
    /// Seconds used to fade the voiceover out before voEnd and to rewind after a pause.
    /// </summary>
    private float pauseFadeDuration = 0.3f;
    /// <summary>
    /// txt is the full marked-up text given to the viewer; txtForHighlight holds the words to
    /// search and highlight.
    /// </summary>
    private string txt;
    private string txtForHighlight;
    /// <summary>
    /// voStart and voEnd mark the voiceover segment, in seconds, of the matching hint; 0 for voEnd
    /// means no end limit. startTime is the Time.time when playback last started.
    /// </summary>
    private float voStart;
    private float voEnd;
    private float startTime;
    /// <summary>
    /// Rebuilds everything from scratch: it clears the parts and stops the old voiceover, then adds
    /// the key verses under a heading and the story verses, with a second heading only when key
    /// verses exist. It then finds the task hint for refForSearch, adds the hint text as its own
    /// part when the verses do not cover it, rebuilds the viewer, chooses and loads a voiceover
    /// part, and pauses if the panel is hidden.
    /// </summary>
    public void SetBibleTexts( Models.Bible.BibleVerse[] bibleTexts, string textForSearch, string refForSearch = "" )
    {
      txt = string.Empty;
      txtForHighlight = string.Empty;
      // The single empty verse put in here is skipped by ProcessVerses, so it adds neither text
      // nor a part.
      if ( bibleTexts == null || bibleTexts.Length == 0 ) // just to prevent next if-s from failing
        bibleTexts = new Models.Bible.BibleVerse[] { new Models.Bible.BibleVerse() { text = "", reference = "" } };

      int verseNumber = 0;
      int paragraphIdx = 0;
      int notEmptyCount = 0;
      bibleParts.Clear();
      // Removing the end-play handler first keeps a clip from the old text from calling
      // PlayNextVoiceover on the new parts.
      if ( CyvibexController.voiceOverAudio4BibleHint != null )
      {
        CyvibexController.voiceOverAudio4BibleHint.UnsubscribeOnEndPlay();
        CyvibexController.voiceOverAudio4BibleHint.StopAudio();
      }

      Color headingColor = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
      headingColor.a = 0.75f;
      // Heading colour is the default text colour at 75 % alpha, written as a "~hex~" marker in
      // front of each "***" heading line.
      string labelColor = "~" +ColorUtils.ColorToHex( headingColor, false ) + "~";
      Models.Bible.BibleVerse[] keyVerses = CyvibexController._LessonScene.lesson.keyVerses;

      if ( keyVerses != null && keyVerses.Length > 0 )
      {
        txt += "***" +labelColor + L10n.Localization.Translate( "KeyVerse" ) + ":\n";
        verseNumber++;
        txt += ProcessVerses( keyVerses, ref paragraphIdx, ref notEmptyCount );
      }

      if ( bibleTexts != null && bibleTexts.Length > 0 )
      {
        string txt1 = ProcessVerses( bibleTexts, ref paragraphIdx, ref notEmptyCount );
        if ( txt1.Trim().Length > 0 )
        {
          if ( keyVerses != null && keyVerses.Length > 0 ) // If key verses exist, we need header "Bible story"
            txt += "***" + labelColor + L10n.Localization.Translate( "BibleStory2" ) + ":\n";
          txt += txt1;
        }
      }

      int taskId = currTask != null ? currTask.taskId : 0;
      int lessonId = CyvibexController._LessonScene != null && CyvibexController._LessonScene.lesson != null ? CyvibexController._LessonScene.lesson.number : 0;
      // The count check runs only for lesson-level panels (no task) of a numbered lesson.
      if ( taskId == 0 && lessonId > 0 && notEmptyCount != CyvibexController._LessonScene.lesson.biblVersesCount )
      {
        Dbg.LogDevWarning( "Bible texts number not match source lang", "Bible texts number not match", lessonId.ToString() );
      }

      txtForHighlight = textForSearch;

      string verse = string.Empty;
      string paramText = string.Empty;
      voStart = 0f;
      voEnd = 0f;
      // Finds the BibleHint hint whose reference equals refForSearch after both are normalized
      // (no-break spaces become spaces, hyphens become hyphen-minus). The loop does not stop, so
      // the last match sets the highlight text and voStart/voEnd.
      if ( currTask != null && !string.IsNullOrEmpty( refForSearch ) )
      {
        // find verse for this refForSearch form bible texts
        string refForSearchCorr = refForSearch.Replace( TextUtils.spaceNoBreake, TextUtils.spaceChar ).Replace( TextUtils.hyphen, TextUtils.hyphenMinus );
        foreach ( var p in currTask.hintsProp )
        {
          string refCorr = !string.IsNullOrEmpty( p.bibleReference ) ? p.bibleReference.Replace( TextUtils.spaceNoBreake, TextUtils.spaceChar ).Replace( TextUtils.hyphen, TextUtils.hyphenMinus ) : "";
          if ( p.name == HintsPanel.HintButtonName.BibleHint && !string.IsNullOrEmpty( p.text ) && refCorr == refForSearchCorr )
          {
            verse = p.bibleReference;
            paramText = p.text;
            txtForHighlight = GetTextForSeach( paramText );
            voStart = p.voStart;
            voEnd = p.voEnd;
          }
        }
      }

      txtForHighlight = txtForHighlight.Trim();

      // may be user will read paragraph that contains search words next
      if ( !string.IsNullOrEmpty( txtForHighlight ) )
      {
        // Keeps letters, separators, apostrophes and accents; digits and punctuation are dropped,
        // e.g. "Love, one another!" becomes "Love one another".
        var ss = string.Empty;
        for ( int i = 0; i < txtForHighlight.Length; i++ )
          if ( char.IsLetter( txtForHighlight[i] ) || char.IsSeparator( txtForHighlight[i] ) || TextUtils.IsApostropheMark( txtForHighlight[i] ) || TextUtils.IsAccent( txtForHighlight[i] ) )
            ss += txtForHighlight[i].ToString();
        string[] words = ss.Split( new char[] { TextUtils.spaceChar, TextUtils.spaceNoBreake, TextUtils.spaceHair }, System.StringSplitOptions.RemoveEmptyEntries );

        // Counts words found in order: each search starts at the previous match, and missing words
        // are skipped without resetting the position.
        int fndWordsDiff = 0;
        int startIdx = 0;
        foreach ( var w in words )
        {
          int idx = txt.IndexOf( w, startIdx );
          if ( idx < 0 )
            continue;
          startIdx = idx;
          fndWordsDiff++;
        }

        // The reference is reduced to letters and spaces, e.g. "John 3:16" becomes "John". Any
        // part whose reference contains it counts as a match; an empty reference matches any part
        // that has a reference.
        bool refMatch = false;
        char[] cc = verse.ToCharArray();
        string versePurified = string.Empty;
        for ( int i = 0; i < cc.Length; i++ )
          if ( char.IsLetter( cc[i] ) || cc[i] == ' ' )
            versePurified += cc[i].ToString();
        foreach ( var p in bibleParts )
          if ( !string.IsNullOrEmpty( p.reference ) && p.reference.Contains( versePurified.Trim() ) )
          {
            refMatch = true;
            break;
          }

        // Adds the hint text when under 70 % of its words were found (e.g. 6 of 10) or the book
        // did not match. If no word survived the filter, 0/0 is NaN, which compares false, so only
        // refMatch decides.
        if ( fndWordsDiff / ( float ) words.Length < 0.7f || !refMatch )
        {
          // add source text
          var searchForityText = GetTextForSeach( paramText );
          txt += "##" + verse + "\n" + searchForityText + "\n";
          // The added part has id 0 and no voiceover, so voiceover navigation passes over it.
          BiblePart bp;
          bp.id = 0;
          bp.paragraphIdx = paragraphIdx;
          bp.voiceoverPath = "";
          bp.reference = verse;
          bibleParts.Add( bp );
          paragraphIdx += paramText.Split( new char[] { TextUtils.spaceNewLine }, System.StringSplitOptions.RemoveEmptyEntries ).Length;
        }
      }

      // The viewer must exist before the part is chosen, because GetBiblePartIdxFromSelection
      // reads the viewer's highlighted paragraphs.
      UpdateText( txt, txtForHighlight );

      // bible voice over
      if ( !string.IsNullOrEmpty( txt ) )
      {
        // Play is hidden until LoadVoiceoverBv enables it for a loaded clip.
        playBtn.EnableButtonUI( false );
        playBtn.transform.DOScale( CyvibexController.nearZeroVector, 0f );
        // PlayAllParts starts at the first part; otherwise the part holding the first highlighted
        // paragraph is used, which may be -1.
        if ( Flags.HasFlag( Flag.PlayAllParts) )
          biblePartIdx = 0;
        else
          biblePartIdx = GetBiblePartIdxFromSelection();

        // Scrolling to the voiced part is requested only when nothing is highlighted.
        LoadVoicoverForBiblePart( biblePartIdx, false, string.IsNullOrEmpty( txtForHighlight ) );
      }

      // When the text arrives while the panel is hidden, the sprite is deactivated and Update
      // stops early.
      if ( IsPanelHidden )
        SetPause( true );
    }

    /// <summary>
    /// Destroys and recreates the TextViewer with the current text and font size, then highlights
    /// the search words or restores a scroll position. The first call loads the multiplier from
    /// PlayerPrefs, with defaults 0.92 under age 7, 0.75 over 12 and 0.83 otherwise.
    /// </summary>
    private void UpdateText( string txt, string txtForHighlight = "" )
    {
      if ( fontSizeMultiplyer < 0 )
        fontSizeMultiplyer = PlayerPrefs.GetFloat( "bibleFontSizeMul", Common.Settings.UserAge < 7 ? 0.92f : Common.Settings.UserAge > 12 ? 0.75f : 0.83f );

      float scrollPos = 0;
      float cntSize = 0;
      if ( textViewer != null )
      {
        // Scroll position and content height are saved before the old viewer is destroyed so the
        // new one can be placed at about the same spot.
        scrollPos = textViewer.ScrollPosition;
        cntSize = textViewer.ContenSize.y;
        Destroy( textViewer.gameObject );
        textViewer = null;
      }

      if ( textViewer == null )
      {
        Vector2 taskDimensions = new Vector2( _size.x, _size.y - 1 * CyvibexController.padding - resizeBtnHeight - ( Flags.HasFlag( Flag.LessonTitle ) ? titleHeight : 0 ) );
        TextViewer.Flag flags = TextViewer.Flag.ConvertToSuperscript | TextViewer.Flag.DisableSelection | TextViewer.Flag.MultiSearch;
        // Chinese text has no spaces between words, so the WithSpaces flag is not set.
        if ( Common.Settings.Language != "zh" ) // Chinese lang not has spaces
          flags |= TextViewer.Flag.WithSpaces;

        fontSizeMultiplyer = Mathf.Clamp( fontSizeMultiplyer, 0.62f, 1.5f );
        // Offset 11 matches the collider offset that leaves the resize strip free, and the title
        // shifts it down by half the title height. The text wraps at 90 % of the panel width on a
        // transparent background.
        textViewer = TextViewer.Create( transform, new Vector3( 0, 11f - ( Flags.HasFlag( Flag.LessonTitle ) ? 35f : 0f ), 50f ),
                                       taskDimensions, txt, 0.9f * _size.x, imageItems.ToArray(), new Vector2( -4 * CyvibexController.padding, 3 * CyvibexController.padding ),
                                       flags, fontSizeMultiplyer, new Color( 1f, 1f, 1f, 0f ) );
        // Reaching the end of the text unlocks the read achievement in Play Games when signed in
        // and in the app's own achievement handler.
        textViewer.SubscribeOnBottomReached( () =>
        {
          if ( CyvibexController.achievementHandler != null )
          {
            if ( PlayGamesScript.signedIn )
              PlayGamesScript.UnlockAchievement( "READ_BIBLE_ACHIEVEMENT_ID" );
            CyvibexController.achievementHandler.UnlockAchievement( AchievementsIds.ReadBible, PlayGamesScript.signedIn );
          }
        } );
      }

      if ( !string.IsNullOrEmpty( txtForHighlight ) )
      {
        // Failures go only to a developer warning naming the missing words and the task.
        bool result = textViewer.Search( txtForHighlight, true );
        if ( !string.IsNullOrEmpty( textViewer.MissingWords ) || !result )
        {
          int taskId = currTask != null ? currTask.taskId : 0;
          string missingWords = !result ? "Not a single word not found!" : "Word not found = '" + textViewer.MissingWords + "'";
          Dbg.LogDevWarning( "Bible hint panel: " + missingWords + " taskId = " + taskId.ToString(), "NoMatchInBibleText", taskId.ToString() );
        }
      }
      else if ( scrollPos == 0 )
      {
        ScrollToBiblePart( 0 );
      }
      else
      {
        float cs = textViewer.ContenSize.y - cntSize;
        textViewer.SetScrollPos = scrollPos + 0.75f * cs;
      }
    }

    /// <summary>
    /// Scrolls only when the content is taller than the view by more than about 5 %, and only for a
    /// valid part index. The target is the top of the part's first word minus two paddings.
    /// </summary>
    private void ScrollToBiblePart( int partIdx )
    {
      if ( bibleParts.Count == 0 || partIdx >= bibleParts.Count )
        return;

      if ( textViewer != null && 0.95f * textViewer.ContenSize.y > textViewer.ViewSize.y && partIdx >= 0 )
        textViewer.ScrollPosition = -textViewer.ParagraphsList[bibleParts[partIdx].paragraphIdx].words[0].boundsList[0].max.y - 2 * CyvibexController.padding;
    }

    /// <summary>
    /// Reloads only when the path changed, is empty, or no source exists, and destroys the old
    /// source first. A part with an empty voiceoverPath keeps the previous audioPath. In
    /// PlayAllParts mode, previous is enabled when an earlier voiced part exists, and next when the
    /// forward search does not wrap to index 0.
    /// </summary>
    private void LoadVoicoverForBiblePart( int partIdx, bool playAfterLoad, bool scrollToVoiceover )
    {
      if ( partIdx > -1 && bibleParts.Count > partIdx )
      {
        if ( bibleParts[partIdx].voiceoverPath != "" )
          audioPath = CyvibexController._LessonScene.lesson.audiosPath + bibleParts[partIdx].voiceoverPath;
        if ( audioPath != audioPathLast || string.IsNullOrEmpty( audioPath ) || CyvibexController.voiceOverAudio4BibleHint.audioSource == null )
        {
          audioPathLast = audioPath;
          CyvibexController.voiceOverAudio4BibleHint.StopAudio();
          if ( CyvibexController.voiceOverAudio4BibleHint.audioSource != null )
            CyvibexController.voiceOverAudio4BibleHint.audioSource.Destroy();
          LoadVoiceoverBv( audioPath, playAfterLoad );
          if ( scrollToVoiceover && !string.IsNullOrEmpty( audioPath ) )
            ScrollToBiblePart( partIdx );
        }

        if ( Flags.HasFlag( Flag.PlayAllParts ) )
        {
          prevBtn.EnableButtonUI( GetPrevVoiceoverIdx( partIdx ) >= 0 );
          nextBtn.EnableButtonUI( GetNextVoiceoverIdx( partIdx ) > 0 );
        }
      }
    }

    /// <summary>
    /// Loads asynchronously and stores the result even when it is null. A loaded clip is routed to
    /// the second voice mixer group, enables Play and is started when asked.
    /// </summary>
    private void LoadVoiceoverBv( string audioPath, bool playAfterLoad = false )
    {
      if ( !string.IsNullOrEmpty( audioPath ) )
      {
        Storage.GetAudioSource( audioPath, ( source ) =>
        {
          CyvibexController.voiceOverAudio4BibleHint.audioSource = source;
          if ( source != null )
          {
            CyvibexController.voiceOverAudio4BibleHint.audioSource.outputGroup = CyvibexController.soundControl.voiceGroup2;
            playBtn.EnableButtonUI( true );
            if ( playAfterLoad )
              PlayVoiceoverBv( true );
            _hasVoiceover = true;
          }
        } );
      }
    }

    /// <summary>
    /// Finds the first text paragraph with highlight marks and returns the last part with a
    /// reference that starts at or before it. Example: parts starting at 0, 3 and 7 with a mark in
    /// paragraph 5 give 1. Returns -1 when nothing is marked or there is no viewer.
    /// </summary>
    private int GetBiblePartIdxFromSelection()
    {
      int partIdx = -1;
      if ( textViewer != null )
      {
        foreach ( var par in textViewer.ParagraphsList )
        {
          if ( par.type == TextViewer.ParagraphType.Text && par.markSelections.Count > 0 )
          {
            partIdx = bibleParts.FindLastIndex( p => p.paragraphIdx <= par.id && p.reference != "" );
            break;
          }
        }
      }
      return partIdx;
    }

    /// <summary>
    /// Hides the base Update. The zoom timeout, dragging and the voEnd stop run even while paused;
    /// scrolling, play-icon reset and scroll sync do not.
    /// </summary>
    private new void Update()
    {
      if ( fontZoom )
      {
        // Zoom controls close after 2 seconds with no font button click.
        fontZoomTime += Time.deltaTime;
        if ( fontZoomTime > 2f )
        {
          fontZoomTime = 0;
          fontZoom = false;
          ShowZoomButtons( false );
        }
      }

      DragController( CyvibexController.mainCamera.ScreenToWorldPoint( InputS.mousePosition ) );

      // The fade starts pauseFadeDuration before voEnd so it ends near voEnd, e.g. at 11.7 s for
      // voEnd 12.0.
      if ( voEnd > 0 && CyvibexController.voiceOverAudio4BibleHint.IsPlaying() && CyvibexController.voiceOverAudio4BibleHint.audioSource.time > voEnd - pauseFadeDuration )
        PlayVoiceoverBv( false, pauseFadeDuration );

      if ( isPause )
        return;

      // The text scrolls only when the drag is not mostly horizontal; while the viewer is
      // scrolling, panel dragging is turned off so a vertical scroll does not move the panel.
      if ( Mathf.Abs( MouseDragShift.x ) <= Mathf.Abs( MouseDragShift.y ) && textViewer != null )
      {
        bool panelInScrollMode = textViewer.UpdateTextViewer();
        enableDragController = !panelInScrollMode;
      }

      // Playback ended on its own, so the button shows Play again.
      if ( isPlayingBv && !CyvibexController.voiceOverAudio4BibleHint.IsPlaying() )
      {
        playBtn.ButtonType = ButtonTypes.Play;
        isPlayingBv = false;
      }

      // Scroll position is synced every frame while shown for VELVATIX users.
      if ( textViewer != null && IsPanelShown && User.IsUserVELVATIX )
        textViewer.SyncDBScrollPos();
    }

    /// <summary>
    /// Ignored while paused. Id 0 toggles by the current icon; other ids move to the previous or
    /// next voiced part, then load it, play it and scroll to it.
    /// </summary>
    private void OnClickPlayBtn( int id )
    {
      if ( playBtn == null || isPause )
        return;

      if ( id == 0 )
      {
        PlayVoiceoverBv( playBtn.ButtonType == ButtonTypes.Play );
        return;
      }
      if ( id < 0 )
        biblePartIdx = GetPrevVoiceoverIdx( biblePartIdx );
      else
        biblePartIdx = GetNextVoiceoverIdx( biblePartIdx );
      LoadVoicoverForBiblePart( biblePartIdx, true, true );
    }

    /// <summary>
    /// Starting resumes a paused clip, or starts a loaded idle clip and in PlayAllParts mode
    /// subscribes PlayNextVoiceover to its end; if the clip is already playing it is paused at
    /// once. Bible playback pauses the main voiceover and jumps to voStart when the clip is before
    /// it. Stopping adds listen time, fades out, then rewinds to voStart past voEnd or else steps
    /// back by the fade length (e.g. 8.0 s to 7.7 s).
    /// </summary>
    private void PlayVoiceoverBv( bool play, float fadeDuration = 0.3f )
    {
      if ( play )
      {
        isPlayingBv = false;
        playBtn.ButtonType = ButtonTypes.Pause;

        if ( CyvibexController.voiceOverAudio4BibleHint.IsPausing() ) // music paused
        {
          CyvibexController.voiceOverAudio4BibleHint.UnPauseAudio();
          isPlayingBv = true;
        }
        else if ( CyvibexController.voiceOverAudio4BibleHint.IsPlaying() ) // music is playing
        {
          CyvibexController.voiceOverAudio4BibleHint.PauseAudio( 0f );
        }
        else if ( CyvibexController.voiceOverAudio4BibleHint.audioSource != null )
        {
          CyvibexController.voiceOverAudio4BibleHint.audioSource.Play();
          if ( Flags.HasFlag( Flag.PlayAllParts ) )
            CyvibexController.voiceOverAudio4BibleHint.SubscribeOnEndPlay( PlayNextVoiceover );
          isPlayingBv = true;
        }
        if ( isPlayingBv && CyvibexController.voiceOverAudio.IsPlaying() )
          CyvibexController.voiceOverAudio.PauseAudio( 0f );

        ShowPlayerButtons( true );
        startTime = Time.time;
        // Reads audioSource directly, so a source must have been loaded before play is requested.
        if ( CyvibexController.voiceOverAudio4BibleHint.audioSource.time < voStart && voStart < CyvibexController.voiceOverAudio4BibleHint.audioSource.duration )
          CyvibexController.voiceOverAudio4BibleHint.audioSource.time = voStart;
      }
      else if ( CyvibexController.voiceOverAudio4BibleHint.IsPlaying() )
      {
        _voListenTime += Time.time - startTime;
        playBtn.ButtonType = ButtonTypes.Play;
        CyvibexController.voiceOverAudio4BibleHint.PauseAudio( fadeDuration, () =>
        {
          if ( voEnd > 0 && CyvibexController.voiceOverAudio4BibleHint.audioSource.time > voEnd - pauseFadeDuration && voStart < CyvibexController.voiceOverAudio4BibleHint.audioSource.duration )
          {
            CyvibexController.voiceOverAudio4BibleHint.audioSource.time = voStart;
          }
          else if ( CyvibexController.voiceOverAudio4BibleHint.audioSource.time > pauseFadeDuration )
          {
            CyvibexController.voiceOverAudio4BibleHint.audioSource.time -= pauseFadeDuration;
          }
        } );

        ShowPlayerButtons( false );
      }
    }

    /// <summary>
    /// Only in PlayAllParts mode. Showing moves play one step left, previous two steps left and
    /// grows previous and next, leaving next at the right edge. Hiding puts play back at the edge
    /// and shrinks the other two.
    /// </summary>
    private void ShowPlayerButtons( bool show )
    {
      if ( Flags.HasFlag( Flag.PlayAllParts ) && playBtn != null && prevBtn != null && nextBtn != null )
      {
        var btnDist = closeButtonSize.x + CyvibexController.padding;
        if ( show )
        {
          playBtn.transform.DOLocalMoveX( -btnDist, 0.3f );
          prevBtn.transform.DOLocalMoveX( -2 * btnDist, 0.3f );
          prevBtn.transform.DOScale( Vector3.one, 0.3f );
          nextBtn.transform.DOScale( Vector3.one, 0.3f );
        }
        else
        {
          playBtn.transform.DOLocalMoveX( 0, 0.3f );
          prevBtn.transform.DOLocalMoveX( -btnDist, 0.3f );
          prevBtn.transform.DOScale( CyvibexController.nearZeroVector, 0.3f );
          nextBtn.transform.DOScale( CyvibexController.nearZeroVector, 0.3f );
        }
      }
    }

    /// <summary>
    /// End-of-clip handler: adds listen time, moves to the next voiced part, and plays it only when
    /// the index is above 0, so wrapping back to the start ends the chain.
    /// </summary>
    private void PlayNextVoiceover( string s )
    {
      _voListenTime += Time.time - startTime;
      if ( biblePartIdx > -1 )
        biblePartIdx = GetNextVoiceoverIdx( biblePartIdx );
      LoadVoicoverForBiblePart( biblePartIdx, Flags.HasFlag( Flag.PlayAllParts ) && biblePartIdx > 0, true );
    }

    /// <summary>
    /// Walks backward past parts without voiceover, e.g. voiced [yes, no, yes] from 2 gives 0;
    /// returns -1 when there is none.
    /// </summary>
    private int GetPrevVoiceoverIdx( int idx )
    {
      while ( --idx >= 0 && string.IsNullOrEmpty( bibleParts[idx].voiceoverPath ) ) ;
      return idx;
    }

    /// <summary>
    /// Walks forward and wraps to 0, stopping at 0 even when part 0 has no voiceover. Example:
    /// voiced [yes, no, no] from 0 gives 1, 2, then 0. bibleParts must not be empty.
    /// </summary>
    private int GetNextVoiceoverIdx( int idx )
    {
      do
      {
        if ( ++idx >= bibleParts.Count )
          idx = 0;
      } while ( string.IsNullOrEmpty( bibleParts[idx].voiceoverPath ) && idx > 0 );
      return idx;
    }

    public override Vector2 Size
    {
      set { base.Size = value; }
      get { return base.Size; }
    }

    /// <summary>
    /// Teacher sessions for VELVATIX users drop the saved scroll position; the voiceover is stopped
    /// and the navigation subscription is removed.
    /// </summary>
    protected override void OnDestroy()
    {
      if ( User.IsUserVELVATIX && User.IsTeacher )
        DBUtils.RemoveBiblePanelScrollPos( Main.lastActiveLesson );
      base.OnDestroy();
      CyvibexController.voiceOverAudio4BibleHint.StopAudio();
      NaviBar.Instance.UnsubscribeOnNaviButtons();
    }

    /// <summary>
    /// True until the first Shown after a Hidden, so ScrollToPart scrolls only once per showing.
    /// </summary>
    bool wasHidden = true;
    /// <summary>
    /// Sends the navigation event only if this showing has not reported yet.
    /// </summary>
    private void OnNavigationButton( CyvibexController.ButtonTypes bType )
    {
      if ( _sendStat )
        SendStat( "navigation:" + bType.ToString() );
      _sendStat = false;
    }

    /// <summary>
    /// Shown resumes the panel, pops in Play, optionally scrolls to the forced part, starts the
    /// stat window and subscribes to navigation. Hidden pauses, hides the playback controls and
    /// sends a swipe-out event. Showing and Hiding slide the icon and play a page-flip sound;
    /// Hiding also returns the panel to compact size.
    /// </summary>
    private void OnStatePanel( DraggingHandler.StateOfShow state )
    {
      if ( state == DraggingHandler.StateOfShow.Shown )
      {
        SetPause( false );
        onPanelShownCallback?.Invoke();
        if ( playBtn.Enabled )
        {
          // Play pops in only once a clip has loaded; the playback controls spread out if audio is
          // already playing.
          playBtn.transform.DOScale( Vector3.one, 0.3f ).SetEase( Ease.OutBounce, 1.9f );
          if ( CyvibexController.voiceOverAudio4BibleHint.IsPlaying() )
            ShowPlayerButtons( true );
        }

        _showTime = Time.realtimeSinceStartup;

        Lesson l = CyvibexController._LessonScene.lesson;
        if ( l != null && l.ForceShowBibleTextId >= 0 && Flags.HasFlag( Flag.ScrollToPart ) && wasHidden )
        {
          // Looks the forced text id up in the parts; an id that is not found causes no scroll.
          int idx = bibleParts.FindIndex( b => b.id == l.ForceShowBibleTextId );
          if ( idx >= 0 )
            ScrollToBiblePart( idx );
        }

        _sendStat = true;
        wasHidden = false;
        // Navigation clicks while shown send the stat event through OnNavigationButton.
        NaviBar.Instance.SubscribeOnNaviButtons( OnNavigationButton,false );

        if ( textViewer != null && User.IsUserVELVATIX && User.IsTeacher )
          textViewer.SyncDBScrollPos();
      }
      else if ( state == DraggingHandler.StateOfShow.Hidden )
      {
        bibleIconBtn.IsPaused = false;
        SetPause( true );
        playBtn.transform.DOScale( CyvibexController.nearZeroVector, 0f );
        ShowPlayerButtons( false );
        if ( _sendStat )
          SendStat( "panelSwipeOut" );
        _sendStat = false;
        openReasonTag = "";
        wasHidden = true;
      }
      else if ( state == DraggingHandler.StateOfShow.Showing )
      {
        HandHelper.AnimHelperStop(false);
        SetPause( false );
        Vector3 endPos = new Vector3( bibleIconShownPos, _size.y / 2 - bibleIconSize.y / 2 - CyvibexController.padding, bibleIconSpr.transform.localPosition.z );
        bibleIconSpr.transform.DOLocalMove( endPos, 0.3f );
        CyvibexController.soundControl.PlayRandomAudio( CyvibexController.soundControl.pageFlip, "pageFlip_", 0.75f );
      }
      else if ( state == DraggingHandler.StateOfShow.Hiding )
      {
        // Going back to compact here means every showing starts compact.
        ResizePanel( SizeState.Compact );
        Vector3 pos = new Vector3( bibleIconHiddenPos, 0, bibleIconSpr.transform.localPosition.z );
        bibleIconSpr.transform.DOLocalMove( pos, 0.3f );
        CyvibexController.soundControl.PlayRandomAudio( CyvibexController.soundControl.pageFlip, "pageFlip_", 0.75f );
        if ( textViewer != null && User.IsUserVELVATIX && User.IsTeacher )
          DBUtils.RemoveBiblePanelScrollPos( CyvibexController._LessonScene.lesson.number );
      }
    }

    /// <summary>
    /// Changes the sprite's active state only when it differs from the requested one; paused means
    /// inactive.
    /// </summary>
    private void SetPause( bool value )
    {
      isPause = value;
      if ( panelSpr.gameObject.activeSelf && value || !panelSpr.gameObject.activeSelf && !value )
        panelSpr.gameObject.SetActive( !value ); // to prevent drag panel if it is invisible
    }

    private bool isPause = false;
    private ButtonS panelAsButton;
    private TextViewer textViewer;

    /// <summary>
    /// id comes from the verse (0 for added hint text), paragraphIdx is the viewer paragraph where
    /// the part starts, voiceoverPath is relative to the lesson's audiosPath, and reference is the
    /// verse reference.
    /// </summary>
    private struct BiblePart
    {
      public int id;
      public int paragraphIdx;
      public string voiceoverPath;
      public string reference;
    }
  }
}
