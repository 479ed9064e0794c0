/*
 * Wraps a base sprite and a highlight sprite as one carousel item. The constructor adds an
 * ItemAnim carrying the id to the base sprite's object and renames it "CarouselItem_" plus the id;
 * it adds a title only when the sprite has a name. SetAnglePos turns an angle into a unit-ellipse
 * position with depth, scale and brightness, and the owning carousel scales that position by its
 * radii. Highlight keeps the overlay colour, the title colour and ItemAnim.isSelected in step.
 */
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using System;
using UnityEngine;

namespace Cyvibex.Controllers
{
    public class CarouselItemNew
    {
        private readonly GameObject _obj;
        private ItemAnim _ia;
        private int _id;
        private readonly Tuple<SunSprite, SunSprite> _sprites;
        private readonly ISunText _title;
        Color _titleColorDef = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
        Color _titleColorSel = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White];
        
        private float _angle;
        private bool _selected;
        private string _name;
        private bool _highlighted;
        private float scaleCoef = 0.5f;

        public GameObject Obj
        {
            get { return _obj; }
        }

        public int Id
        {
            get { return _id; }
        }

        public void SetTitleColor(Color def, Color sel)
        {
            // A default (all-zero) colour keeps the current one.
            _titleColorDef = def != default ? def : _titleColorDef;
            _titleColorSel = sel != default ? sel : _titleColorSel;
            if (_title != null) _title.color = _highlighted ? _titleColorSel : _titleColorDef;
        }
        public string Title
        {
            get { return _title == null ? "" : _title.text; }
            set { if (_title != null) _title.text = value; }
        }

        public float Angle
        {
            // Reports the stored angle in the range -180..180: 270 reads as -90, and -200 as 160.
            get { return _angle > 180 ? _angle - 360: _angle < -180 ? _angle + 360 : _angle; }
            set { SetAnglePos(value); }
        }
        
        public Vector2 Size
        {
            get { return _sprites == null ? Vector2.zero : _sprites.Item1.Size; }
        }

        public Color Color
        {
            get { return _sprites == null ? default : _sprites.Item1.Color; }
            set { if (_sprites != null) _sprites.Item1.Color = value; }
        }
        public bool Highlight
        {
            get { return _highlighted; }
            set
            {
                // Also written to ItemAnim.isSelected, which the selection code reads.
                _ia.isSelected = (_highlighted = value);
                // The overlay shows white when highlighted and is cleared to the default colour
                // otherwise.
                if (_sprites != null) _sprites.Item2.Color = _highlighted ? Color.white : default;
                if (_title != null) _title.color = _highlighted ? _titleColorSel : _titleColorDef;
            }
        }

        public CarouselItemNew(Tuple<SunSprite, SunSprite> tuple, int id)
        {
            _id = id;
            _sprites = tuple;
            _obj = _sprites.Item1.gameObject;
            _ia = _obj.AddComponent<ItemAnim>();
            _ia.itemId = _ia.idMark = id;
            _name = _sprites.Item1.name;
            // The carousel's raycast test recognises items by this name.
            _obj.name = "CarouselItem_" + id;
            if (!string.IsNullOrEmpty(_name))
            {
                _title = _title = UTextCreate.CreateUiTextGO(_obj, "Title", true);
                // Title width is the sprite's unscaled width, clamped between 50 and 48% of the
                // screen width.
                _title.TextContainerSize = new Vector2(Mathf.Clamp(_sprites.Item1.Size.x / _sprites.Item1.transform.localScale.x, 50f, 0.48f * CyvibexController.ScreenWidth), 120);
                _title.FontSize(20, 65f);
                _title.color = _titleColorDef;
                _title.text = _name;
                // Placed above the sprite's top edge by half the title's own preferred height.
                _title.transf.localPosition = new Vector3(0f, _sprites.Item1.Size.y / 2 + _title.preferredHeight/2, -0.1f);
            }
        }

        public Vector3 SetAnglePos(float angle)
        {
            // Stored modulo 360, so it stays inside -360..360; the getter normalises it.
            _angle = angle % 360;
            // Scale runs from 1 at angle 0 to scaleCoef at 180; at 90 it is 0.75.
            var coef = 1 - (1 - scaleCoef) * (1 - Mathf.Cos(angle * Mathf.Deg2Rad)) / 2;
            _obj.transform.localScale = new Vector3(coef, coef, 1);
            // Unit position: 0 degrees gives (0, -1, -1) and 180 gives (0, 1, 1); the caller must
            // rescale it.
            var newPos = new Vector3(Mathf.Sin(angle * Mathf.Deg2Rad), -Mathf.Cos(angle * Mathf.Deg2Rad), -Mathf.Cos(angle * Mathf.Deg2Rad));
            _obj.transform.localPosition = newPos;
            // Brightness follows the same factor, so items at the back are dimmed.
            Color = new Color(coef, coef, coef, 1);
            return newPos;
        }

        
        
        
    }
}
