/*
 * Provides the layout math and view references shared by lesson icons. Static properties derive
 * icon size, column count, paddings and column width from AppConfig's shape, adventure and zigzag
 * flags and from the screen's safeAspect, so a grid can be laid out before any icon exists.
 * Instance members wrap the icon's sprites, texts and texture renderer. Most setters are empty
 * virtual hooks for subclasses. A coroutine plays a particle effect for a span of counted time.
 */
using System;
using System.Collections;
using UnityEngine;
using Cyvibex.Handlers;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using Cyvibex.Common;

namespace Cyvibex.Controllers
{
    public class LessonIconUI : LessonIconBase
    {
        public ButtonS iconButtonScrt;

        public ButtonS statusButtonScrt;

        public BoxCollider statusCollider;

        public SunSprite _frameSpr;

        public SunSprite _statusSpr;

        public SunSprite _badgeSpr;

        public SunSprite _labelSpr;

        private Status _status;

        public SunSprite _starSpr;

        public SunSprite _titleSpr;

        public ISunText _titleSText;

        public ISunText _labelSText;

        public ISunText _progressSText;

        public RadialProgress _radialProgress;

        public Renderer _iconRenderer;

        public CustomParticles particleEffect;

        private Coroutine pEffectCo;

        public float pEffectShowTime = 0f;

        public bool lessonIconTitle = false;

        public Vector2 _iconSprSize;

        public Vector2 sizeTitleText;

        protected ISunText statusText;

        /// <summary>
        /// Only one effect timer runs at a time: starting a new one stops the previous coroutine,
        /// so the earlier callback never runs.
        /// </summary>
        public void RunParticleEffect(float duration, Action callback = null)
        {
            if (pEffectCo != null)
            {
                StopCoroutine(pEffectCo);
            }
            pEffectCo = StartCoroutine(RunParticleEffectCo(duration, callback));
        }

        private IEnumerator RunParticleEffectCo(float duration, Action callback)
        {
            if (particleEffect != null)
            {
                particleEffect.Play();
            }
            // Time counts only while transform.position.y lies strictly between -ScreenHeight/2
            // and ScreenHeight/2. With duration 2 and the icon outside that band for 1 s, the
            // effect takes 3 s of real time. A duration of 0 or less skips the loop, so the
            // particles stop and the callback runs in the same frame.
            pEffectShowTime = 0f;
            while (pEffectShowTime < duration)
            {
                if (transform.position.y < ScreenHeight / 2f && transform.position.y > -ScreenHeight / 2f)
                {
                    pEffectShowTime += Time.deltaTime;
                }
                yield return null;
            }
            if (particleEffect != null)
            {
                particleEffect.Stop();
            }
            if (callback != null)
            {
                callback();
            }
            yield return null;
        }

        protected static Vector2 IconPrefSize
        {
            get
            {
                // Shapes other than the three listed keep the 100 by 100 default.
                Vector2 result = Vector2.one * 100f;
                if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.HRect)
                {
                    // HRect icons span the screen width minus IconPaddingX on each side.
                    result.x = ScreenWidth - IconPaddingX * 2f;
                    result.y = 100f;
                }
                else if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.VRect)
                {
                    result.x = 205f;
                    result.y = 235.75f;
                }
                else if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.MapPin)
                {
                    result.x = 94f;
                    result.y = 128f;
                }
                return result;
            }
        }

        public static float IconPaddingY
        {
            get
            {
                // Each shape scales the base padding. The MapPin zigzag case returns a negative
                // gap.
                if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.HRect)
                {
                    return padding * 0.8f;
                }
                if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.VRect)
                {
                    return padding * 2.5f;
                }
                if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.MapPin)
                {
                    if (AppConfig.isZigZagPath)
                    {
                        return -padding * 1.5f;
                    }
                    return padding * 9f;
                }
                return padding * 7f;
            }
        }

        public static float TopPaddingForIcons
        {
            get
            {
                if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.HRect)
                {
                    return -padding * 0.1f;
                }
                if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.VRect)
                {
                    return -padding * 0.8f;
                }
                if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.MapPin)
                {
                    if (AppConfig.isZigZagPath)
                    {
                        return padding * 5.4f;
                    }
                    return -padding * 1.4f;
                }
                return 0f;
            }
        }

        public static float BottomPaddingForIcons
        {
            get
            {
                if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.HRect)
                {
                    return padding * 1f;
                }
                if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.VRect)
                {
                    return padding * 4f;
                }
                if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.MapPin)
                {
                    if (AppConfig.isZigZagPath)
                    {
                        return padding * 1.5f;
                    }
                    return padding * 1.4f;
                }
                return 0f;
            }
        }

        public static float IconPaddingX
        {
            get
            {
                // The adventure zigzag path centres a strip padding*10 wide. For example,
                // ScreenWidth 720 and padding 10 give (720-100)/2 = 310.
                if (AppConfig.isAdventureMode)
                {
                    if (AppConfig.isZigZagPath)
                    {
                        float value = padding * 10f;
                        return (ScreenWidth - value) / 2f;
                    }
                    if (IconsColumnCount <= 2)
                    {
                        if (safeAspect >= 0.5f)
                        {
                            return padding * 8.4f;
                        }
                        return padding * 7f;
                    }
                    return padding * 8.8f;
                }
                // Outside adventure mode, multi-column grids pick their factor by safeAspect
                // bands. For example, safeAspect 0.6 gives padding*2.5 and 0.7 gives padding*2.8.
                // A single column uses 3 up to and including 0.65, else 9.6.
                if (IconsColumnCount > 1)
                {
                    if (safeAspect >= 0.5f)
                    {
                        if (safeAspect < 0.65f)
                        {
                            return padding * 2.5f;
                        }
                        return padding * 2.8f;
                    }
                    return padding * 1.9f;
                }
                if (safeAspect <= 0.65f)
                {
                    return padding * 3f;
                }
                return padding * 9.6f;
            }
        }

        public static int IconsColumnCount
        {
            get
            {
                // Gives 1 column when lessIconsInOneColumn is set. Otherwise it gives 3 only when
                // Screen.width exceeds 320 pixels and safeAspect exceeds 0.67, and 2 in every
                // other case.
                if (!AppConfig.lessIconsInOneColumn)
                {
                    if (Screen.width > 320 && safeAspect > 0.67f)
                    {
                        return 3;
                    }
                    return 2;
                }
                return 1;
            }
        }

        public static float IconAspect
        {
            get
            {
                // Height over width of the preferred size. For example, MapPin gives 128/94 ≈
                // 1.36, and the default square gives 1.
                return IconPrefSize.y / IconPrefSize.x;
            }
        }

        public Texture2D _iconTexture
        {
            get
            {
                if (_iconRenderer != null && _iconRenderer.material != null)
                {
                    // A direct cast, so a mainTexture that is not a Texture2D throws
                    // InvalidCastException instead of returning null.
                    return (Texture2D)_iconRenderer.material.mainTexture;
                }
                return null;
            }
        }

        public static float LessonIconWidth
        {
            get
            {
                // Splits the screen into IconsColumnCount columns with IconPaddingX gaps at both
                // edges and between columns. For example, width 720, 2 columns and padding 20 give
                // (720-60)/2 = 330.
                return (ScreenWidth - IconPaddingX * (float)(IconsColumnCount + 1)) / (float)IconsColumnCount;
            }
        }

        /// <summary>
        /// Write-only, and it forwards to SetTitleText, which is empty here, so it has no effect
        /// unless a subclass overrides it.
        /// </summary>
        public string Title
        {
            set
            {
                SetTitleText(value);
            }
        }

        public string LabelText
        {
            get
            {
                // The getter reads the text directly while the setter goes through the virtual
                // SetLabelText. In this class a set value is therefore not read back.
                return _labelSText.text;
            }
            set
            {
                SetLabelText(value);
            }
        }

        public Color LabelTextColor
        {
            set
            {
                _labelSText.color = value;
            }
        }

        public string ProgressText
        {
            set
            {
                _progressSText.text = value;
            }
        }

        public Vector2 Size
        {
            get
            {
                if (_frameSpr != null)
                {
                    return _frameSpr.Size;
                }
                // Returns zero when no frame sprite is assigned.
                return Vector2.zero;
            }
        }

        public void RemoveTexture()
        {
            TaskUtils.RemoveTexture(_iconRenderer);
        }

        public bool IsTexture
        {
            get
            {
                bool result = false;
                if (_iconRenderer != null)
                {
                    // Unity's bool conversion treats missing or destroyed objects as false. The
                    // result is true only when material and texture exist and the texture's pixels
                    // are CPU-readable.
                    result = ((bool)_iconRenderer.material && (bool)_iconRenderer.material.mainTexture && _iconRenderer.material.mainTexture.isReadable);
                }
                return result;
            }
        }

        /// <summary>
        /// Empty virtual hooks. Calling them on this class does nothing, and subclasses supply the
        /// behaviour.
        /// </summary>
        public virtual void SetNewBadge(bool set)
        {
        }

        public virtual void SetScore(int score)
        {
        }

        public virtual void InitOnInstantiate()
        {
        }

        public virtual void SetTexture(Texture2D texture, bool grayscale = false)
        {
        }

        public virtual void SetStatusSprite(IconType iconType)
        {
        }

        public virtual void SetTitleText(string text)
        {
        }

        public virtual void SetLabelText(string text)
        {
        }

        public virtual void SetStartProgress()
        {
            // The radial indicator is driven only when colorFillIconProgress is off.
            if (_radialProgress != null && !AppConfig.colorFillIconProgress)
            {
                _radialProgress.SetStartProgress();
            }
        }

        public virtual void UpdateProgress(float value)
        {
            if (_radialProgress != null && !AppConfig.colorFillIconProgress)
            {
                // The float is truncated toward zero, so 99.9 becomes 99.
                _radialProgress.UpdateProgress((int)value);
            }
        }

        public virtual void SetStatusText(string text)
        {
        }
    }
}
