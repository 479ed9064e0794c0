using System;
using DG.Tweening;
using UnityEngine;

namespace Cyvibex.TaskScripts.Common
{
    /// <summary>
    /// State and motion of one exercise item. Unlike SunItemBase, whose fields are protected, the
    /// task scripts read and write this state directly. Setting a motion flag starts the motion in
    /// Update; the flag clears on arrival. animToStart and animToTarget ease the local position to
    /// startPosition / targetPosition; the Line variants move the local position there at
    /// anim_speedLine units a second; animToRotation turns the local rotation to targetRotation.
    /// </summary>
    public class ItemAnim : MonoBehaviour
    {
        public enum ScoreObjType { Bubble }

        public int itemId;
        public bool isSelected;
        public string text = "";
        public string tag1 = "";
        public int idMark = -1;
        public bool isMarked;
        public bool unknownState;
        public bool freeze;
        public bool isPreventSelect;
        public Vector2Int itemCoord;
        public Collider2D collider2d;

        public Vector3 startPosition;
        public Vector3 targetPosition;
        public Quaternion targetRotation = Quaternion.identity;

        public bool animToStart, animToTarget, animToStartLine, animToTargetLine, animToRotation;
        public float anim_speedLine = 1000f;
        private const float easeSpeed = 10f, rotationSpeed = 360f;

        /// <summary>True while no Line motion is running.</summary>
        public bool IsYoYoComplete { get { return !animToStartLine && !animToTargetLine; } }

        private Vector3 defaultScale = -Vector3.one;
        private Action onEndEffect;

        private Vector3 DefaultScale
        {
            get
            {
                if (defaultScale.x < 0f) defaultScale = transform.localScale;
                return defaultScale;
            }
        }

        void Update()
        {
            if (freeze) return;
            Transform tr = transform;
            if (animToStart) animToStart = EaseStep(tr, startPosition);
            else if (animToTarget) animToTarget = EaseStep(tr, targetPosition);
            if (animToStartLine)
            {
                animToTargetLine = false;
                animToStartLine = Line(tr, startPosition);
            }
            else if (animToTargetLine) animToTargetLine = Line(tr, targetPosition);
            if (animToRotation)
            {
                tr.localRotation = Quaternion.RotateTowards(tr.localRotation, targetRotation, rotationSpeed * Time.deltaTime);
                animToRotation = Quaternion.Angle(tr.localRotation, targetRotation) > 0.01f;
            }
        }

        /// <summary>One eased step of the local position; false once there.</summary>
        static bool EaseStep(Transform tr, Vector3 to)
        {
            tr.localPosition = Vector3.Lerp(tr.localPosition, to, Mathf.Clamp01(easeSpeed * Time.deltaTime));
            if ((tr.localPosition - to).magnitude > 0.5f) return true;
            tr.localPosition = to;
            return false;
        }

        /// <summary>One straight step of the local position; false once there.</summary>
        bool Line(Transform tr, Vector3 to)
        {
            tr.localPosition = Vector3.MoveTowards(tr.localPosition, to, anim_speedLine * Time.deltaTime);
            return tr.localPosition != to;
        }

        /// <summary>Jumps back to startPosition (local), ending any motion to it.</summary>
        public void setToStartPos()
        {
            animToStart = animToStartLine = false;
            transform.DOKill();
            transform.localPosition = startPosition;
        }

        /// <summary>
        /// Moves to a local position over duration: mode 0 straight (ease out), mode 1 with an
        /// overshoot, any other mode straight while growing from half size. doEffect adds a short
        /// pulse on arrival. OnEndEffect sets what runs at the end.
        /// </summary>
        public ItemAnim DoTweenEffect(Vector3 position, int effectMode, float duration, bool doEffect = true)
        {
            onEndEffect = null;
            transform.DOKill();
            if (effectMode > 1)
            {
                transform.localScale = DefaultScale * 0.5f;
                transform.DOScale(DefaultScale, duration);
            }
            transform.DOLocalMove(position, duration).SetEase(effectMode == 1 ? Ease.OutBack : Ease.OutQuad).OnComplete(() =>
            {
                if (doEffect)
                    transform.DOScale(DefaultScale * 1.1f, 0.1f).SetLoops(2, LoopType.Yoyo);
                if (onEndEffect != null) onEndEffect();
            });
            return this;
        }

        public ItemAnim OnEndEffect(Action callback)
        {
            onEndEffect = callback;
            return this;
        }

        /// <summary>Scales to the given uniform local scale (1 is natural size).</summary>
        public void DoEffScale(float scale, float duration)
        {
            transform.DOKill();
            if (duration <= 0f) transform.localScale = Vector3.one * scale;
            else transform.DOScale(Vector3.one * scale, duration);
        }

        /// <summary>Scales to scale times the rest scale; speed divides the 0.3 s duration (0 is instant).</summary>
        public void ScaleObjDefaultTo(float scale, int speed = 1)
        {
            transform.DOKill();
            if (speed <= 0) transform.localScale = DefaultScale * scale;
            else transform.DOScale(DefaultScale * scale, 0.3f / speed);
        }

        public void ScaleObjToDefault(int speed = 1)
        {
            ScaleObjDefaultTo(1f, speed);
        }

        /// <summary>Shows colour idx (0..7) of the 8-colour sprite set of the type ("8primitiv_N" for bubbles).</summary>
        public void SetColorScore_8(int colorIdx, ScoreObjType type)
        {
            var sprite = GetComponent<tk2dBaseSprite>();
            if (sprite == null) return;
            int idx = ((colorIdx % 8) + 8) % 8;
            switch (type)
            {
                case ScoreObjType.Bubble:
                    sprite.SetSprite("8primitiv_" + idx);
                    break;
            }
        }

        /// <summary>
        /// For a drag area holding slides (children with ItemAnim): slides the area so the next
        /// (previous) slide is centred, and returns its itemId, or -1 if there is none.
        /// </summary>
        public int animToNextItemDrag() { return AnimToItemDrag(1); }
        public int animToPrevItemDrag() { return AnimToItemDrag(-1); }

        int AnimToItemDrag(int step)
        {
            Transform tr = transform;
            var slides = new System.Collections.Generic.List<Transform>();
            for (int i = 0; i < tr.childCount; i++)
                if (tr.GetChild(i).GetComponent<ItemAnim>() != null) slides.Add(tr.GetChild(i));
            if (slides.Count == 0) return -1;
            slides.Sort((a, b) => a.localPosition.x.CompareTo(b.localPosition.x));
            int current = 0;
            for (int i = 1; i < slides.Count; i++)
                if (Mathf.Abs(slides[i].localPosition.x + tr.localPosition.x) < Mathf.Abs(slides[current].localPosition.x + tr.localPosition.x))
                    current = i;
            int next = current + step;
            if (next < 0 || next >= slides.Count) return -1;
            tr.DOKill();
            tr.DOLocalMoveX(-slides[next].localPosition.x * tr.localScale.x, 0.4f);
            return slides[next].GetComponent<ItemAnim>().itemId;
        }
    }
}
