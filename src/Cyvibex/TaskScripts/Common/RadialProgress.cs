/*
 * Draws a radial fill with a shader material on a rounded quad sized from the parent's
 * BoxCollider. SetSize, SetColor and SetRadius can adjust the quad before it is built.
 * SetStartProgress or the first valid UpdateProgress builds the quad and material through
 * InitProgress. After that, Update creeps the fill upward at a slowing rate up to 0.95, while
 * UpdateProgress jumps it to given percentages. A value outside 0 to 100 stops the timer and hides
 * the object.
 */
using DG.Tweening;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.TaskScripts.Common
{
    public class RadialProgress : MonoBehaviour
    {
        /// <summary>
        /// Fill added per second. It starts at 1/timeToComplete, so 1/50 = 0.02, and Update lowers
        /// it by 0.001 per frame.
        /// </summary>
        private float rate;

        private bool timerEnable;

        private bool bStarted;

        [SerializeField]
        private Vector2 _size = default(Vector2);

        [SerializeField]
        private float _radius;

        private Color _color = default(Color);

        private float timeToComplete = 50f;

        /// <summary>
        /// Fraction of the timed run. Update advances the fill only while this is below 1.
        /// </summary>
        private float i = 1f;

        /// <summary>
        /// Starts at -1, so the first UpdateProgress call in range always differs and is applied.
        /// </summary>
        private float currentProgress = -1f;

        private bool timerIsUsed = true;

        private Material mat;

        private float FillAmount
        {
            // Returns -1 while no material exists.
            get
            {
                if (mat != null)
                {
                    return mat.GetFloat("_Fillpercentage");
                }
                return -1f;
            }
            set
            {
                // Writes are dropped unless timerEnable is true. Accepted values are clamped to 0
                // to 1.
                if (timerEnable)
                {
                    float val = Mathf.Clamp(value, 0f, 1f);
                    if (mat != null)
                    {
                        mat.SetFloat("_Fillpercentage", val);
                    }
                }
            }
        }

        public float SetRadius
        {
            set
            {
                _radius = Mathf.Clamp01(value);
            }
        }

        private void Awake()
        {
            // With no parent, the collider lookup is skipped and treated as missing.
            BoxCollider boxCollider = (!(base.transform.parent != null)) ? null : base.transform.parent.GetComponent<BoxCollider>();
            if (boxCollider != null)
            {
                _size = boxCollider.size;
            }
            else
            {
                Dbg.Log("Can't get parent size, parent BoxCollider = null");
            }
        }

        public Vector2 SetSize
        {
            set
            {
                // A zero size is ignored, so the size from Awake is kept.
                if (value != Vector2.zero)
                {
                    _size = value;
                }
            }
        }

        public Color SetColor
        {
            set
            {
                _color = value;
            }
        }

        private void InitProgress()
        {
            // Returns before setting bStarted, so a later call tries to start again.
            if (_size == Vector2.zero)
            {
                Dbg.LogWarning("Can't Init progress, setteing size = 0");
                return;
            }
            if (mat == null)
            {
                CreateRadialProgress(_size);
            }
            bStarted = true;
            rate = 1f / timeToComplete;
            if (mat != null)
            {
                FillAmount = 0f;
            }
            i = 0f;
            timerEnable = true;
        }

        private void Update()
        {
            if (timerEnable && i < 1f && timerIsUsed)
            {
                i += Time.deltaTime * rate;
                // The rate drops by a fixed step each frame, not each second, so after about 18
                // frames it settles near 0.002 and the fill slows sharply.
                if (i > 0.01f && rate > 0.002f)
                {
                    rate -= 0.001f;
                }
                // The automatic creep stops at 0.95. A full bar comes only from an explicit
                // progress value or TimerStop.
                if (FillAmount < 0.95f)
                {
                    FillAmount += Time.deltaTime * rate;
                }
            }
        }

        private void TimerStop()
        {
            timerEnable = false;
            rate = 1f / timeToComplete;
            FillAmount = 1f;
            base.gameObject.SetActive(value: false);
            // Clearing bStarted makes the next start or update call run InitProgress again.
            bStarted = false;
        }

        public void SetStartProgress()
        {
            if (!base.gameObject.activeSelf)
            {
                base.gameObject.SetActive(value: true);
            }
            if (!bStarted && timerIsUsed)
            {
                // InitProgress turns the timer on, so it is turned off again after the 0.02 fill
                // to hold the bar still until UpdateProgress arrives.
                InitProgress();
                FillAmount = 0.02f;
                timerEnable = false;
            }
        }

        public void UpdateProgress(float progress)
        {
            // Written as negations so that NaN also fails and stops the timer. The accepted range
            // is 0 up to but not including 100.
            if (!(progress >= 0f) || !(progress < 100f))
            {
                TimerStop();
                return;
            }
            if (!base.gameObject.activeSelf)
            {
                base.gameObject.SetActive(value: true);
            }
            if (!bStarted && timerIsUsed)
            {
                InitProgress();
            }
            timerEnable = true;
            if (currentProgress != progress)
            {
                currentProgress = progress;
                // A progress of 40 gives a fill of 0.4.
                FillAmount = progress / 100f;
                // At 10 or more the timed fraction resets, so the creep starts again from the new
                // fill.
                if (progress >= 10f)
                {
                    i = 0f;
                    timerEnable = true;
                }
            }
        }

        private void CreateRadialProgress(Vector2 size)
        {
            // The padding is subtracted from each dimension of the quad.
            size = new Vector2(size.x - CyvibexController.padding, size.y - CyvibexController.padding);
            TaskUtils.CreateSpriteQuadRounded(null, size, base.gameObject, "Custom/SimpleRadialProgress", _radius, TaskUtils.Anchor.MiddleCenter).transform.transform.localScale = Vector3.one;
            // Renderer.material gives this renderer its own material instance, so shader values
            // set here affect only this bar.
            mat = base.GetComponent<MeshRenderer>().material;
            mat.SetFloat("_Rotation", 270f);
            mat.SetFloat("_IsQuadFill", 1f);
            mat.SetFloat("_IsClockwise", 0f);
            // The colors are written only when none was set. A color passed to SetColor is stored
            // but not applied here.
            if (_color == default(Color))
            {
                _color = new Color(0f, 0f, 0f, 0.5f);
                mat.SetColor("_Barmincolor", _color);
                mat.SetColor("_Barmaxcolor", _color);
            }
        }
    }
}
