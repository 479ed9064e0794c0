/*
 * Builds and drives one round navigation button for a task: a sprite background with a drawn
 * circle border, an optional icon, a click handler that reports the task index, and an optional
 * counter badge. Both constructors store the task data, shrink the item size by the border width
 * and call CreateObj. CreateObj makes the sprite if none was passed, adds the border and the
 * ButtonS, then applies State.New. SetStatus rebuilds the icon and picks colors from the state;
 * the Highlighted setter overrides those colors and restores them through SetStatus when cleared.
 * SetAnimation pulses the scale last given to SetScale.
 */
using UnityEngine;
using DG.Tweening;
using Cyvibex.Utils;
using Cyvibex.TaskScripts.Common;

namespace Cyvibex.Handlers
{
    public class TaskNaviStar
    {
        /// <summary>
        /// New and Visible get the same colors in SetStatus; only FullyViewed and Done get colors
        /// of their own.
        /// </summary>
        public enum State
        {
            New,
            Visible, // unlocked, not viewed yet
            FullyViewed,
            Done
        }
        /// <summary>
        /// Picks the icon: Animation and Chat always get their own icon, Default gets one only when
        /// Done, and MaxPoints shows the star icon until it switches to the done icon at Done.
        /// </summary>
        public enum Type
        {
            Default,
            Animation,
            MaxPoints,
            Chat
        }

        State _status = State.New;
        public State Status => _status;
        readonly Type _type = Type.Default;
        public Type TaskType => _type;
        bool _highlighted = false;
        /// <summary>
        /// Write-only. True paints the highlight colors directly; false reapplies the current
        /// status, which also rebuilds the icon.
        /// </summary>
        public bool Highlighted
        {
            set
            {
                _highlighted = value;

                if ( _highlighted )
                {
                    Color iconC = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.LSS_icon];
                    Color borderC = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.LSS_border];
                    Color backC = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.LSS_selected];

                    _border.startColor = _border.endColor = borderC;
                    _obj.Color = backC;
                    if ( _icon != null )
                        _icon.Color = iconC;
                }
                else
                {
                    SetStatus( _status );
                }
            }
        }

        SunSprite _obj;
        public GameObject Obj => _obj.gameObject;
        public void SetScale( Vector3 localScale )
        {
            // Stored as the base scale that the pulse animation grows from and returns to when it
            // is killed.
            _localScale = localScale;
            _obj.transform.localScale = _localScale;
        }
        /// <summary>
        /// Adds one border width on each axis, so a 40×40 sprite with border width 2 reports 42×42;
        /// reports zero when no sprite exists.
        /// </summary>
        public Vector2 Size => _obj != null ? _obj.Size + _borderWidth * Vector2.one : Vector2.zero;

        LineRenderer _border;
        public LineRenderer Border => _border;
        readonly float _borderWidth;

        SunSprite _icon;
        readonly Vector2 _itemSize = new Vector2( 30f, 30f );

        readonly int _points;
        public int Points => _points;
        readonly int _taskId;
        public int TaskId => _taskId;
        readonly int _taskIdx;
        public int TaskIdx => _taskIdx;

        /// <summary>
        /// Reads true once set explicitly or as soon as the status has moved past New.
        /// </summary>
        public bool Unlocked
        {
            get => _unlocked || _status != State.New;
            set => _unlocked = value;
        }

        bool _unlocked = false;
        ButtonS _bs;
        /// <summary>
        /// Does nothing until CreateObj has attached the ButtonS.
        /// </summary>
        public bool Paused
        {
            set
            {
                if ( _bs != null )
                    _bs.IsPaused = value;
            }
        }


        public TaskNaviStar( 
            Type type, 
            float borderWidth,
            Vector2 itemSize,
            int taskId,
            int taskIdx,
            int points,
            System.Action<int> callback
        )
        {
            _type = type;
            _taskId = taskId;
            _taskIdx = taskIdx;
            _points = points;
            _borderWidth = borderWidth;
            // A zero size keeps the 30×30 default unreduced; otherwise the border width is
            // subtracted, so 40×40 with width 4 becomes 36×36.
            if ( itemSize != Vector2.zero )
                _itemSize = itemSize - Vector2.one * _borderWidth;

            CreateObj( callback );


        }
        public TaskNaviStar(
            SunSprite obj,
            Type type,
            float borderWidth,
            Vector2 itemSize,
            int taskId,
            int taskIdx,
            int points,
            System.Action<int> callback
        )
        {
            // The passed sprite is reused; CreateObj builds a new one only when it is null or its
            // GameObject is gone.
            _obj = obj;
            _type = type;
            _taskId = taskId;
            _taskIdx = taskIdx;
            _points = points;
            _borderWidth = borderWidth;
            if ( itemSize != Vector2.zero )
                _itemSize = itemSize - Vector2.one * _borderWidth;

            CreateObj( callback );
        }
        void CreateObj( System.Action<int> callback )
        {
            if ( _obj == null || _obj.gameObject == null )
            {
                _obj = SunSprite.CreateSpriteFromCollection (
                    ( "TaskNaviStar_" + _taskIdx.ToString() ),
                    CyvibexController.objectsTrf, _itemSize,
                    "FrameCollection", "circleR40", true, false,
                    0f, _itemSize.x / 40f, TaskUtils.Anchor.MiddleCenter, false );
            }

            // The radius is half the sprite width, drawn in the uncovered color until SetStatus
            // overrides it.
            _border = DrawingUtils.DrawCircle( _obj.gameObject, _obj.Size.x / 2f, ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.LSS_uncovered], _borderWidth, 0f );
            ButtonS bs = _obj.gameObject.AddComponent<ButtonS>();
            _bs = bs;
            bs.SetNotScaleOnClick = true;
            bs.Id = _taskIdx;
            // Clicks pass the task index, stored as the button Id, to the callback.
            bs.SubscribeOnButtonClick( callback );
            // Applying New here creates the icon, if the type has one, and sets the starting
            // colors.
            SetStatus( State.New );
        }
        void SetIcon()
        {
            // The old icon is destroyed first, so repeated status changes never stack icons.
            if ( _icon != null && _icon.gameObject != null )
                Object.Destroy( _icon.gameObject );

            if ( _type == Type.Default && _status != State.Done )
                return;

            // Icon height is half the item height times the current x scale, and the width then
            // follows the texture aspect. For example, item 36 at scale 1 gives height 18, and a
            // 2:1 texture gives width 36.
            Vector2 iconS = _itemSize * _obj.transform.localScale.x / 2f;
            string res = (_type == Type.Animation) ? "Textures/taskNaviPlay"
                : ( (_type == Type.Chat) ? "Textures/taskNaviChat"
                : ( _status == State.Done ? "Textures/taskNaviDone" : "Textures/taskNaviStar" ) );
            Texture2D texture = Resources.Load( res ) as Texture2D;
            float aspect = (float)texture.width / (float)texture.height;
            iconS.x = iconS.y * aspect;

            _icon = SunSprite.CreateSpriteFromTexture( "icon", _obj.transform, iconS, texture, false, false,
                0f, 0f, TaskUtils.Anchor.MiddleCenter, "" );
            // Offset -0.05 on z from the background sprite.
            _icon.transform.localPosition = new Vector3( 0f, 0f, -0.05f );
            _icon.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.LSS_uncovered];
        }
        public void SetStatus( State status )
        {
            // Before a sprite exists the call is ignored, and the status is not stored either.
            if ( _obj == null || _obj.gameObject == null )
                return;

            _status = status;
            SetIcon();

            Color iconC = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.LSS_uncovered];
            Color borderC = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.LSS_uncovered];
            Color backC = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.LSS_back];
            // Any other state keeps the uncovered icon and border colors with the back background.
            switch ( _status )
            {
                case State.FullyViewed:
                    iconC = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.LSS_icon];
                    borderC = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.LSS_border];
                    break;
                case State.Done:
                    // The done icon color depends on the app flavor.
                    iconC = ColorUtils.cyvibexColors[ AppConfig.flavor == AppConfig.Flavor.ElriRa ? CyvibexController.CyvibexColors.LSS_doneStar4Kids : CyvibexController.CyvibexColors.LSS_doneStar ];
                    borderC = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.LSS_border];
                    backC = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.LSS_done];
                    break;
            }

            _border.startColor = _border.endColor = borderC;
            _obj.Color = backC;
            if ( _icon != null )
                _icon.Color = iconC;
        }

        global::Handlers.CircleCounter marker = null;
        public void ShowCounter( int value, bool show )
        {
            if ( _obj == null || _obj.gameObject == null )
                return;

            // A badge is created only when none exists, the value is non-negative and show is
            // true. A later call with a new value does not change an existing badge.
            if ( marker == null && value >= 0 && show )
            {
                marker = global::Handlers.CircleCounter.Create( value );

                marker.transform.SetParent( _obj.transform );
                marker.Size = 0.4f * _obj.Size;
                // Places the badge near the top-right corner at z -1. With a 40×40 sprite the
                // badge is 16×16 and sits at (18.4, 16).
                marker.transform.localPosition = new Vector3( _obj.Size.x / 2f - 0.1f * marker.Size.x, _obj.Size.y / 2f - 0.25f * marker.Size.y, -1f );
                marker.CounterColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Red];
                // Copies the border color at creation; later status changes do not update it.
                marker.BorderColor = _border.startColor;
            }

            // Hiding destroys the badge, so the next show builds a fresh one with the new value.
            if ( marker != null && !show )
            {
                Object.Destroy( marker.gameObject );
                marker = null;
            }
        }

        Vector3 _localScale = Vector3.one;
        bool isAnimating = false;
        /// <summary>
        /// Disabling kills any tween on the transform; the OnKill handler then restores the stored
        /// base scale.
        /// </summary>
        public void SetAnimation( bool enable )
        {
            if ( !enable )
            {
                if ( DOTween.IsTweening( _obj.transform ) )
                    DOTween.Kill( _obj.transform );
                isAnimating = false;
            }
            else if ( enable && !isAnimating && !DOTween.IsTweening( _obj.transform ) )
            {
                // Starts only when no tween is running, so pulses never stack. The scale swings
                // between the base and 1.25 times it every 0.2 seconds, without end.
                _obj.transform
                    .DOScale( _localScale * 1.25f, 0.2f )
                    .SetLoops( -1, LoopType.Yoyo )
                    .OnKill( () => {
                        if ( _obj != null )
                            _obj.transform.localScale = _localScale;
                    } );
                isAnimating = true;
            }
        }
    }
}
