/*
 * Tints an answer tile and its child text by how close the tile is to its target, darkening both
 * as they approach. Start caches the sprite, its collider size and the text. It takes the base
 * hue, saturation, value and alpha from their current colours unless BaseColor or TextBaseColor
 * was set first. Update then rescales only the HSV value each frame and keeps the stored alpha.
 */
using UnityEngine;

namespace Cyvibex.TaskScripts.FillBlanksWithImages {
    /// <summary>
    /// Answer tile
    /// </summary>
    public class AnswerItem : MonoBehaviour {
        public int idx;
        public int targetId;
        public Transform targetTrfm;
        /// <summary>
        /// The setters store HSV and set a flag so Start keeps the given colour; later sets also
        /// take effect, since Update reads the stored parts.
        /// </summary>
        public Color BaseColor { set { Color.RGBToHSV(value, out _h, out _s, out _v); _a = value.a; _baseColorSet = true; } }
        public Color TextBaseColor { set { Color.RGBToHSV(value, out _th, out _ts, out _tv); _ta = value.a; _textBaseColorSet = true; } }
        /// <summary>
        /// When false, Update stops recolouring and the tile keeps its last tint.
        /// </summary>
        public bool Enable { get { return _enable; } set { _enable = value; } }

        private tk2dBaseSprite sprite;
        private bool _enable = true;
        private ISunText text;

        public string word;
        public string[] wordForms;

        private Color _spriteColor;
        private Color _textColor;

        private float _h;
        private float _s;
        private float _v;
        private float _a;

        private float _th;
        private float _ts;
        private float _tv;
        private float _ta;

        private Vector2 _dimentions;

        private bool _baseColorSet;
        private bool _textBaseColorSet;

        void Start() {
            sprite = GetComponent<tk2dBaseSprite>();
            _spriteColor = sprite.color;
            if (!_baseColorSet) {
                Color.RGBToHSV(_spriteColor, out _h, out _s, out _v);
                _a = _spriteColor.a;
            }
            // The collider size normalises distance, so the sprite's object needs a BoxCollider.
            _dimentions = (Vector2)sprite.GetComponent<BoxCollider>().size;
            text = GetComponentInChildren<ISunText>();
            if (text != null) {
                _textColor = text.color;
                if (!_textBaseColorSet) {
                    Color.RGBToHSV(_textColor, out _th, out _ts, out _tv);
                    _ta = _textColor.a;
                }
            }
        }

        void Update() {
            if (targetTrfm == null || !_enable)
                return;

            // Mathf.Epsilon is added to each axis, so neither distance is exactly zero.
            Vector2 distacce = new Vector2(Mathf.Abs(transform.position.x - targetTrfm.position.x) + Mathf.Epsilon, Mathf.Abs(transform.position.y - targetTrfm.position.y) + Mathf.Epsilon);

            const float basicMul = 1.15f;
            const float calcMul = 0.46f;
            // Distance is measured in tile sizes, e.g. half a width sideways and none vertically
            // gives 1.15 * 0.5 = 0.575.
            float light = basicMul * (distacce.x / _dimentions.x + distacce.y / _dimentions.y);

            if (light > 0.0f) { 
                // The value factor is 0.54 + 0.46 * light, clamped to 0..1: 0.575 gives about
                // 0.80, a tile on its target gives 0.54, and full brightness returns once light
                // reaches 1, about 0.87 tile sizes away.
                Color newColor = Color.HSVToRGB(_h, _s, _v * Mathf.Clamp01(1f - calcMul + calcMul * light));
                newColor.a = _a;
                sprite.color = newColor;

                if (text != null) {
                    newColor = Color.HSVToRGB(_th, _ts, _tv * Mathf.Clamp01(1f - calcMul + calcMul * light));
                    newColor.a = _ta;
                    text.color = newColor;
                }
            }
            else {
                // Restores the colours captured in Start.
                sprite.color = _spriteColor;
                if (text != null) {
                    text.color = _textColor;
                }
            }
        }
    }
}
