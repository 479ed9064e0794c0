/*
 * Builds a music-player overlay whose round panel expands from a single play button into a row of
 * playback controls and collapses again. A factory creates the panel, title, buttons and their
 * click routing, and every button press goes through one handler before it reaches the caller's
 * callback. SetMode picks a collapsed, compact or full layout, and GetPanelSize recalculates the
 * panel's size and keeps it on screen each time the layout changes. Update runs the idle timer
 * that collapses the panel, the seek slider in full mode, and a timed move away and back.
 */
using System;
using Cyvibex.Utils;
using Cyvibex.Handlers;
using DG.Tweening;
using Cyvibex.TaskScripts.Common;
using UnityEngine;

namespace Handlers
{
    public class MediaPlayer : CyvibexController
    {
        public enum ViewMode
        {
            Collapsed,
            Compact,
            Full
        }
        
        private SunSprite _panel;
        private SunSprite _slider;
        private ISunText _title;
        private SunSprite _mediaCover;

        private ButtonS_UI playStopBtn;
        private ButtonS_UI nextBtn;
        private ButtonS_UI prevBtn;
        private ButtonS_UI loopModeBtn;
        private ButtonS_UI shuffleBtn;
        
        /// <summary>
        /// Receives the type each button had when pressed, so for the loop button it gets the mode
        /// before it was toggled.
        /// </summary>
        private Action<ButtonTypes> onClick;

        /// <summary>
        /// Position the panel returns to when collapsed; CollapseButtons saves the current position
        /// here each time the panel expands.
        /// </summary>
        private Vector2 collapsedPos;
        private bool isShuffle;

        /// <summary>
        /// The requested layout, while isCollapsed is the current visual state; the Collapsed mode
        /// can still be expanded for a while by a tap.
        /// </summary>
        private ViewMode _viewMode = ViewMode.Collapsed;
        
        private Vector2 _startPos;
        private Vector2 _endPos;
        /// <summary>
        /// Set by MoveWithAutoBack, then cleared in Update once the move-away tween starts.
        /// </summary>
        private bool doMoveToAutoHide;
        /// <summary>
        /// True while the panel waits at the moved-to position; Update then counts time even when
        /// collapsed and moves back after the timeout.
        /// </summary>
        private bool doMoveFromAutoHide;
        private Action _onBack;
        
        /// <summary>
        /// Title scale saved while expanded and idle, restored when the buttons expand because
        /// collapsing shrinks the title to near zero.
        /// </summary>
        private float _titleScale = 1f;
        private bool isCollapsed = true;
        /// <summary>
        /// Set during the 0.3 s collapse/expand tween; clicks and new collapse requests are ignored
        /// while it is true.
        /// </summary>
        private bool _animating;
        /// <summary>
        /// Seconds since the last interaction; reset by clicks, slider drags, mode changes and the
        /// auto-move steps.
        /// </summary>
        private float _timer;
        private bool hitToSlider;
        private static readonly Vector2 _btnSize = new Vector2(60, 60);
        private static readonly Vector2 _coverSize = new Vector2(padding * 10.5f, padding * 10.5f);
        private string titleText = string.Empty;
        private static readonly float _autoHideTimeout = 3.5f;
        public Vector2 Size => _panel.Size;

        /// <summary>
        /// Empty or null titles are ignored and keep the previous text.
        /// </summary>
        public string Title
        {
            set
            {
                if (_title != null && !string.IsNullOrEmpty(value))
                {
                    // Widening the container before assigning the text lets preferredWidth measure
                    // the full single line, after which the container shrinks to fit it.
                    _title.TextContainerSize = new Vector2(ScreenWidth, 40);
                    _title.text = value;
                    _title.TextContainerSize = new Vector2(_title.preferredWidth, 40);
                    if (!isCollapsed && !_animating)
                    {
                        _titleScale = _title.transf.localScale.x;
                    }
                    if (isCollapsed)
                    {
                        _title.transf.localScale = nearZeroVector;
                    }
                    
                    // The panel width follows the title width in compact layout, so it is
                    // recalculated after every text change.
                    _panel.Size = GetPanelSize();
                    titleText = value;
                    if (!isCollapsed)
                    {
                        AnimTitle();
                    }
                }
            }
        }

        /// <summary>
        /// Scrolls the title as a looping marquee when it is wider than the panel, otherwise leaves
        /// it centred.
        /// </summary>
        private void AnimTitle()
        {
            // Stops any running marquee first so a new title or layout does not stack two movement
            // tweens.
            if (DOTween.IsTweening(_title.transf))
            {
                DOTween.Kill(_title.transf);
            }

            var titlePos = _title.transf.localPosition;
            titlePos.x = 0;
            _title.transf.localPosition = titlePos;
            
            if (_panel.Size.x < _title.TextContainerSize.x)
            {
                // The text is doubled so that moving it by half its width replaces one copy with
                // the next, making each restart of the loop invisible.
                _title.text = titleText + " | " + titleText + " | ";
                _title.TextContainerSize = new Vector2(_title.preferredWidth, 40);
                // The tween runs from (w - P)/2 to -P/2, a distance of w/2, for a duration of
                // w/90, so it always scrolls at 45 units per second. Example: w = 900, P = 400
                // moves from 250 to -200 over 10 s.
                titlePos.x = (_title.preferredWidth - _panel.Size.x) / 2;
                _title.transf.localPosition = titlePos;
                var speed = _title.preferredWidth / 90;
                _title.transf.DOLocalMoveX(-_panel.Size.x / 2, speed).SetLoops(-1).SetEase(Ease.Linear);
            }
        }

        public Texture2D CoverTexture
        {
            set
            {
                if (_mediaCover != null)
                {
                    Destroy(_mediaCover.gameObject);
                }
                if (value != null)
                {
                    // Height over width keeps the cover's aspect ratio at a fixed width; a 200×100
                    // texture gives 0.5 and a cover half as tall as wide.
                    float scale = (float)value.height / value.width;
                    _mediaCover = SunSprite.CreateSpriteFromTexture("Cover", transform,
                        new Vector2(_coverSize.x, _coverSize.x * scale), value, false, false, 0f, 0f,
                        TaskUtils.Anchor.MiddleCenter, "");

                    // Places the cover above the title row so it does not overlap the controls.
                    _mediaCover.transform.localPosition = new Vector3(0, _mediaCover.Size.y / 2 + _title.TextContainerSize.y + _btnSize.y / 2, -1f);
                }
            }
        }

        public ButtonTypes PlayButtonType
        {
            set => playStopBtn.ButtonType = value;
        }

        public ButtonTypes LoopButtonType
        {
            set => loopModeBtn.ButtonType = value;
            get => loopModeBtn.ButtonType;
        }

        public bool IsShuffle => isShuffle;

        public ViewMode Mode => _viewMode;

        /// <summary>
        /// The only setup path: onClick must be assigned and CreateObjects must run before any
        /// property or SetMode is used, since these read the created objects.
        /// </summary>
        public static MediaPlayer Init(Action<ButtonTypes> onButtonClick)
        {
            var go = new GameObject("MediaPlayer");
            var player = go.AddComponent<MediaPlayer>();
            player.onClick = onButtonClick;
            player.CreateObjects();
            return player;
        }

        private void CreateObjects()
        {
            // Starts at the collapsed size, a square one button plus padding wide.
            _panel = SunSprite.CreateSpriteFromCollection("Panel", transform, new Vector2(_btnSize.x + padding, _btnSize.y + padding),
                "FrameCollection", "circleR40", true, false, 0.5f, 0.6f, TaskUtils.Anchor.LowerCenter, false);
            
            _panel.Color = ColorUtils.cyvibexColors[AppConfig.flavor == AppConfig.Flavor.ElriRa
                ? CyvibexColors.DarkOrange
                : CyvibexColors.DarkGreen];

            _title = UTextCreate.CreateUiTextGO(_panel.gameObject, "text");
            _title.fontStyle = FontStyle.Normal;
            _title.FontSize(20);
            _title.TextContainerSize = new Vector2((_btnSize.x + padding) * 5, 0);
            _title.transf.localPosition = new Vector3(0, _title.TextContainerSize.y / 2 + _btnSize.y + 2 * padding, -1);
            _title.horizontalOverflow = HorizontalWrapMode.Overflow;
            _title.color = ColorUtils.cyvibexColors[AppConfig.flavor == AppConfig.Flavor.ElriRa
                ? CyvibexColors.Yellow
                : CyvibexColors.DarkOrange];

            // All buttons are created at the play button's spot; the four secondary ones are
            // shrunk to near zero so only the play button shows until CollapseButtons spreads them
            // out.
            playStopBtn = ButtonS_UI.CreateButtonS(_panel.transform, new Vector3(0, (_btnSize.y + padding) / 2, -1), ButtonTypes.Music,
                _btnSize, ButtonColors.Yellow);
            playStopBtn.SubscribeOnButtonClick(OnButtonClick);

            prevBtn = ButtonS_UI.CreateButtonS(_panel.transform, new Vector3(0, (_btnSize.y + padding) / 2, -0.1f), ButtonTypes.RewindBack,
                _btnSize, ButtonColors.Yellow);
            prevBtn.SubscribeOnButtonClick(OnButtonClick);
            prevBtn.transform.localScale = nearZeroVector;

            nextBtn = ButtonS_UI.CreateButtonS(_panel.transform, new Vector3(0, (_btnSize.y + padding) / 2, -0.1f), ButtonTypes.Rewind,
                _btnSize, ButtonColors.Yellow);
            nextBtn.SubscribeOnButtonClick(OnButtonClick);
            nextBtn.transform.localScale = nearZeroVector;

            loopModeBtn = ButtonS_UI.CreateButtonS(_panel.transform, new Vector3(0, (_btnSize.y + padding) / 2, -0.1f), ButtonTypes.Loop,
                _btnSize, ButtonColors.Yellow);
            loopModeBtn.SubscribeOnButtonClick(OnButtonClick);
            loopModeBtn.transform.localScale = nearZeroVector;
            
            shuffleBtn = ButtonS_UI.CreateButtonS(_panel.transform, new Vector3(0, (_btnSize.y + padding) / 2, -0.1f), ButtonTypes.Shuffle,
                _btnSize, ButtonColors.Yellow);
            shuffleBtn.SubscribeOnButtonClick(OnButtonClick);
            shuffleBtn.transform.localScale = nearZeroVector;
            
            // isShuffle is still false here, so the shuffle button always starts in its off state.
            if (!isShuffle)
            {
                shuffleBtn.SetButtonOff();
            }
        }

        /// <summary>
        /// Besides returning the size, it changes the panel sprite for the layout and starts a 0.3
        /// s horizontal move that keeps the resized panel inside the screen.
        /// </summary>
        private Vector2 GetPanelSize()
        {
            if (_viewMode == ViewMode.Full)
            {
                _panel.SetSprite("primitiv_9s");
            }
            else
            {
                _panel.SetSprite("circleR40");
            }
            
            // Collapsed is a button-sized square; Full spans the screen; otherwise the width is
            // the wider of the title plus padding and five button slots, capped at the screen
            // width. Height adds the title row only once its container has a height.
            var panelSize = isCollapsed
                ? new Vector2(_btnSize.x + padding, _btnSize.y + padding)
                : _viewMode == ViewMode.Full
                    ? new Vector2(ScreenWidth, _btnSize.y + (_title.TextContainerSize.y > 0 ? _title.TextContainerSize.y + padding : padding))
                    : new Vector2(
                        Mathf.Min(Mathf.Max(_title.TextContainerSize.x + padding, (_btnSize.x + padding) * 5),
                            ScreenWidth), _btnSize.y + (_title.TextContainerSize.y > 0 ? _title.TextContainerSize.y + padding : padding));

            var pos = isCollapsed ? collapsedPos : (Vector2)transform.localPosition;
            // Clamps to the screen edge on the side the panel sits. Example: x = 300, width 400,
            // ScreenWidth 800 gives 300 + 200 - 400 = 100 over, so the target x becomes 200.
            if (Mathf.Abs(transform.localPosition.x) + panelSize.x / 2 > ScreenWidth / 2)
            {
                var over = Mathf.Abs(transform.localPosition.x) + panelSize.x / 2 - ScreenWidth / 2;
                var x = transform.localPosition.x;
                pos.x = x - Mathf.Sign(transform.localPosition.x) * over;
            }
            transform.DOLocalMoveX(pos.x, 0.3f);

            return panelSize;
        }

        public void SetCollapsedPos(Vector2 pos)
        {
            collapsedPos = pos;
        }

        /// <summary>
        /// Length of the seek track: the panel width minus padding at each end and the knob width,
        /// centred on the panel.
        /// </summary>
        private float ProgressWidth => _panel.Size.x - 2 * padding - _slider.Size.x;
        
        /// <summary>
        /// Collapses only when Collapsed is asked for and the panel is expanded; otherwise it
        /// expands and resets the idle timer. If an animation is already running, CollapseButtons
        /// does nothing and onComplete is not called.
        /// </summary>
        public void SetMode(ViewMode mode, Action onComplete = null)
        {
            _viewMode = mode;
            if (_viewMode == ViewMode.Collapsed && !isCollapsed)
            {
                isCollapsed = true;
                CollapseButtons(isCollapsed, onComplete);
            }
            else
            {
                isCollapsed = false;
                _timer = 0;
                CollapseButtons(isCollapsed, onComplete);
            }
            
            SetMode();
        }

        /// <summary>
        /// Compact and Collapsed remove the slider and cover; Full creates the slider once, resizes
        /// the panel to screen width and pins it to the bottom centre.
        /// </summary>
        private void SetMode()
        {
            if (_viewMode == ViewMode.Compact || _viewMode == ViewMode.Collapsed)
            {
                if (_slider != null)
                {
                    Destroy(_slider.gameObject);
                    _slider = null;
                }
                if (_mediaCover != null)
                {
                    Destroy(_mediaCover.gameObject);
                    _mediaCover = null;
                }
            }
            else if (_viewMode == ViewMode.Full)
            {
                if (_slider == null)
                {
                    _slider = SunSprite.CreateSpriteFromAtlas("Slider", _panel.transform, 0.3f * _btnSize, "ButtonIconsAtlas",
                        "circleR40", true, false, new Vector4(), 1f, TaskUtils.Anchor.MiddleCenter, false);
                    _slider.Color = ColorUtils.cyvibexColors[CyvibexColors.Yellow];
                    // The collapider is larger than the small knob so that it is easier to grab;
                    // Update finds it by the name "Slider".
                    _slider.GetComponent<BoxCollider>().size = _btnSize * 1.5f;
                    _slider.transform.localPosition = new Vector3(-(ScreenWidth - 2 * padding - _slider.Size.x) / 2, _panel.Size.y, -1);
                }

                _panel.Size = GetPanelSize();
                transform.localPosition = new Vector3(0, -ScreenHeight / 2 + padding, transform.localPosition.z);
            }

            AnimTitle();
        }

        /// <summary>
        /// Only records the request; Update starts the move on the next frame and, after the
        /// timeout, calls onBack and returns to the recorded start.
        /// </summary>
        public void MoveWithAutoBack(Vector2 endPos, Action onBack)
        {
            _startPos = transform.localPosition;
            _endPos = endPos;
            doMoveToAutoHide = true;
            doMoveFromAutoHide = false;
            _onBack = onBack;
        }

        private void OnButtonClick(string s, ButtonTypes type)
        {
            // Clicks during the collapse/expand tween are dropped entirely, including the
            // callback.
            if (_animating)
            {
                return;
            }
            _timer = 0;
            switch (type)
            {
                case ButtonTypes.Music:
                case ButtonTypes.Pause:
                case ButtonTypes.Play:
                    // The first tap on a collapsed panel only expands it; since that sets
                    // _animating, the callback below is skipped for that tap.
                    if (isCollapsed)
                    {
                        isCollapsed = false;
                        CollapseButtons(isCollapsed);
                    }
                    else
                    {
                        playStopBtn.ButtonType = playStopBtn.ButtonType == ButtonTypes.Play
                            ? ButtonTypes.Pause
                            : ButtonTypes.Play;
                    }
                    break;
                case ButtonTypes.Loop:
                    loopModeBtn.ButtonType = ButtonTypes.LoopOne;
                    break;
                case ButtonTypes.LoopOne:
                    loopModeBtn.ButtonType = ButtonTypes.Loop;
                    break;
                case ButtonTypes.Shuffle:
                    isShuffle = !isShuffle;
                    if (isShuffle)
                    {
                        shuffleBtn.SetButtonOn(true);
                    }
                    else
                    {
                        shuffleBtn.SetButtonOff();
                    }
                    break;
            }

            if (onClick != null && !_animating)
            {
                onClick(type);
            }
        }

        /// <summary>
        /// Lays the secondary buttons out by slot width (button plus padding): shuffle at -2,
        /// previous at -1, play at 0, next at +1, loop at +2, or pulls them all back to 0 and
        /// near-zero scale.
        /// </summary>
        private void CollapseButtons(bool collapse, Action onComplete = null)
        {
            if (!_animating)
            {
                _animating = true;
                if (collapse)
                {
                    _title.transf.localScale = nearZeroVector;
                }
                else
                {
                    // Remembers where the collapsed panel sat so that GetPanelSize can send it
                    // back there on the next collapse.
                    collapsedPos = transform.localPosition;
                }
                
                // Only this tween carries the completion handler; all tweens last 0.3 s, so it
                // ends the animation for the whole group.
                prevBtn.transform.DOLocalMoveX(collapse ? 0 : -_btnSize.x - padding, 0.3f).OnComplete(() =>
                {
                    _animating = false;
                    if (!collapse)
                    {
                        _title.transf.localScale = Vector3.one * _titleScale;
                    }

                    if (onComplete != null)
                    {
                        onComplete();
                    }
                });
                nextBtn.transform.DOLocalMoveX(collapse ? 0 : _btnSize.x + padding, 0.3f);
                loopModeBtn.transform.DOLocalMoveX(collapse ? 0 : 2 * (_btnSize.x + padding), 0.3f);
                shuffleBtn.transform.DOLocalMoveX(collapse ? 0 : -2 * (_btnSize.x + padding), 0.3f);

                prevBtn.transform.DOScale(collapse ? nearZeroVector : Vector3.one, 0.3f);
                nextBtn.transform.DOScale(collapse ? nearZeroVector : Vector3.one, 0.3f);
                loopModeBtn.transform.DOScale(collapse ? nearZeroVector : Vector3.one, 0.3f);
                shuffleBtn.transform.DOScale(collapse ? nearZeroVector : Vector3.one, 0.3f);
                
                // The target size is computed once, at the start, from the isCollapsed value the
                // caller has already set.
                DOTween.To(()=> _panel.Size, x=> _panel.Size = x, GetPanelSize(), 0.3f);
                // The expanded play button shows Pause while audio is playing and Play otherwise;
                // collapsed it shows the music icon.
                playStopBtn.ButtonType = collapse ? ButtonTypes.Music : (backgroundAudio.IsPlaying() ? ButtonTypes.Pause : ButtonTypes.Play);
                if (_slider != null)
                {
                    _slider.transform.localScale = collapse ? nearZeroVector : Vector3.one;
                }
            }
        }

        private void Update()
        {
            // The timer runs only while expanded or while waiting away after MoveWithAutoBack.
            if (!isCollapsed || doMoveFromAutoHide)
            {
                _timer += Time.deltaTime;
            }
            if (_viewMode == ViewMode.Collapsed && !isCollapsed)
            {
                // In Collapsed mode an expanded panel folds back after 3.5 s without interaction.
                if (_timer >= _autoHideTimeout && !_animating)
                {
                    isCollapsed = true;
                    CollapseButtons(isCollapsed);
                }
            }
            else if (_viewMode == ViewMode.Full || _viewMode == ViewMode.Compact && _slider != null)
            {
                if (backgroundAudio.audioSource != null && backgroundAudio.IsPlaying())
                {
                    if (!hitToSlider)
                    {
                        // Moves the knob along the track by playback fraction. Example: 30 s of
                        // 120 s on a 400-wide track gives -200 + 100 = -100.
                        var time = backgroundAudio.audioSource.time / backgroundAudio.audioSource.duration;
                        _slider.transform.localPosition = new Vector3(-ProgressWidth / 2 + ProgressWidth * time, _panel.Size.y, -1);
                    }
                    if (InputS.GetMouseButtonDown(0))
                    {
                        RaycastHit hit;
                        // A drag starts only when the press hits the object named "Slider"; the
                        // knob is updated only while audio is playing.
                        Physics.Raycast(mainCamera.ScreenPointToRay(InputS.mousePosition), out hit, RayDistance);

                        if (hit.collider != null && hit.collider.gameObject.name == "Slider")
                        {
                            hitToSlider = true;
                        }
                    }
                    else if (InputS.GetMouseButton(0) && hitToSlider)
                    {
                        _timer = 0;
                        var mPos = _slider.transform.localPosition;
                        // While held, the knob follows the pointer's world x, clamped to the track
                        // ends; resetting the timer keeps the panel open.
                        mPos.x = Mathf.Clamp(mainCamera.ScreenToWorldPoint(InputS.mousePosition).x, -ProgressWidth / 2, ProgressWidth / 2);
                        _slider.transform.localPosition = mPos;
                    }
                    else if (InputS.GetMouseButtonUp(0) && hitToSlider)
                    {
                        hitToSlider = false;
                        // Release converts the knob position back to a fraction and seeks.
                        // Example: x = 100 on a 400-wide track gives 300/400 = 0.75, which is 90 s
                        // of a 120 s clip.
                        var time = (ProgressWidth / 2 + _slider.transform.localPosition.x) / ProgressWidth;
                        backgroundAudio.audioSource.time = backgroundAudio.audioSource.duration * time;
                    }
                }
            }

            if (doMoveToAutoHide && !doMoveFromAutoHide)
            {
                _timer = 0;
                doMoveToAutoHide = false;

                // The timer is reset again when the move ends, so the 3.5 s wait is counted from
                // arrival, not from the start of the move.
                transform.DOLocalMove(_endPos, 0.3f).SetEase(Ease.InQuad).OnComplete(() =>
                {
                    _timer = 0;
                    doMoveFromAutoHide = true;
                });
            }
            else if (doMoveFromAutoHide && !doMoveToAutoHide && _timer >= _autoHideTimeout)
            {
                doMoveFromAutoHide = false;
                // onBack runs once, before the return tween starts, and is cleared so that a later
                // return does not repeat it.
                if (_onBack != null)
                {
                    _onBack();
                }

                _onBack = null;
                transform.DOLocalMove(_startPos, 0.3f).SetEase(Ease.InQuad);
            }


        }
    }
}
