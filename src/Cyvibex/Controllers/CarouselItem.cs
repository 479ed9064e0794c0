using Cyvibex.TaskScripts.Common;
using UnityEngine;

namespace Cyvibex.Controllers
{
    /// <summary>
    /// A point on a carousel ring holding one item. Its angle (0..359, 0 at the front) places it on an
    /// ellipse; items shrink, darken or fade towards the back. Selection, colour and text pass on to the item.
    /// </summary>
    public class CarouselItem : SunItemBase
    {
        int angle;
        int targetAngle;
        public int angleSign = 1;
        public bool animToCircle;
        public Vector2 TargetLocalPosition;

        SunItemBase item;
        Vector2 center;
        float radiusX, radiusY, animSpeed, minScale, depthScale;
        int angleShift;
        bool choiceSingle, isColorEffect, isFadeEffect;

        public int Angle => angle;

        public void ItemInit(SunItemBase sunItem)
        {
            item = sunItem;
            ItemColor = Color.white;
        }

        public override bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                if (item != null) item.IsSelected = value;
                EffectOnSelect(value);
            }
        }

        public override string Text
        {
            get { return item != null ? item.Text : base.Text; }
            set { if (item != null) item.Text = value; else base.Text = value; }
        }

        public override void SetColorEffect(Color color)
        {
            if (item != null) item.SetColorEffect(color);
        }

        public override void EffectOnSelect(bool isSelect)
        {
            if (item != null) item.EffectOnSelect(isSelect);
        }

        public void setCircleMotion(int startAngle, Vector2 centre, float radX, float radY, float speed, int pointsAngle, int shiftAngle,
            bool isChoiceSingle, float scaleMin, bool colorEffect, bool fadeEffect, float depth)
        {
            center = centre; radiusX = radX; radiusY = radY; animSpeed = speed;
            angleShift = shiftAngle; choiceSingle = isChoiceSingle;
            minScale = scaleMin; isColorEffect = colorEffect; isFadeEffect = fadeEffect; depthScale = depth;
            SetByAngle(startAngle);
        }

        /// <summary>Turns to the angle over time, in the direction of angleSign (the next frame when already there).</summary>
        public void RunAnimToAngle(int newAngle)
        {
            targetAngle = Clamp(newAngle);
            animToCircle = true;
        }

        /// <summary>Follows a drag: jumps to the angle.</summary>
        public void DragAnimToAngle(int newAngle, int sign)
        {
            angleSign = sign;
            animToCircle = false;
            SetByAngle(newAngle);
        }

        public void SetByAngle(int newAngle)
        {
            angle = Clamp(newAngle);
            // Angle 0 is the front: the bottom of the ellipse, nearest and largest.
            float rad = (angle - angleShift) * Mathf.Deg2Rad;
            float back = (1f + Mathf.Sin(rad)) / 2f;
            float z = depthScale > 0 ? radiusX * depthScale * back : back * 10f;
            transform.localPosition = new Vector3(center.x + radiusX * Mathf.Cos(rad), center.y + radiusY * Mathf.Sin(rad), z);
            transform.localScale = Vector3.one * Mathf.Lerp(1f, minScale, back);
            SetColorEffectByAngle();
        }

        /// <summary>Darkens (colour effect) or fades (fade effect) the item the further back it stands.</summary>
        public void SetColorEffectByAngle()
        {
            if (!isColorEffect && !isFadeEffect) return;
            float front = 1f - (angle > 180 ? 360 - angle : angle) / 180f;
            float c = isColorEffect ? Mathf.Lerp(0.5f, 1f, front) : 1f;
            SetColorEffect(new Color(c, c, c, isFadeEffect ? front : 1f));
        }

        void Update()
        {
            if (!animToCircle) return;
            int stepAngle = Mathf.Max(1, Mathf.RoundToInt(animSpeed * 2f * Time.deltaTime));
            int left = Clamp((targetAngle - angle) * angleSign);
            if (left <= stepAngle)
            {
                SetByAngle(targetAngle);
                animToCircle = false;
                if (choiceSingle && angle == 0) IsSelected = true;
            }
            else
                SetByAngle(angle + stepAngle * angleSign);
        }

        static int Clamp(int a)
        {
            a %= 360;
            return a < 0 ? a + 360 : a;
        }
    }
}
