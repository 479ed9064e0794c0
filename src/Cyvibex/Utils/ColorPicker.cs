/*
 * Shows a modal HSV color picker built from a prefab. A color wheel sets hue by angle and
 * saturation by distance from its centre, a gradient line sets value, and four sample swatches
 * offer neighbouring colors. All picker state lives in static fields, so only one picker exists at
 * a time, and SelectedColor stays readable after the picker closes. Show instantiates the prefab,
 * InitInstance places the handles from saved or given HSV and animates the picker in, Update turns
 * pointer drags into HSV changes, and Colorize repaints from them. OK, an overlay tap and Back all
 * save HSV to PlayerPrefs on closing; only Back skips the callback set by SubscribeToColorSelect.
 */
using System;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Handlers;
using UnityEngine;
using DG.Tweening;

namespace Cyvibex.Utils
{
    public class ColorPicker : CyvibexController
    {
        /// <summary>
        /// The live picker instance; while it is null, Show opens a new one.
        /// </summary>
        private static GameObject pickerObject;
        private static Transform pickerParentTrfm;
        private static Color selectedColor;

        /// <summary>
        /// Becomes true only when the opening animation completes and false when the closing one
        /// ends, so input and DestroyPanel are ignored during the opening animation and after a
        /// picker has closed.
        /// </summary>
        private static bool shown = false;

        /// <summary>
        /// World position the picker grows from and shrinks back to; Show overwrites it on every
        /// call, even while a picker is open.
        /// </summary>
        private static Vector3 initPos;

        private static SunSprite _srOverlay;

        private static Cyvibex.Handlers.ButtonS buttonBack;
        private static Cyvibex.Handlers.ButtonS buttonOk;

        private static Transform colorWheel;
        private static Transform gradientLine;
        private static Transform colorWheelPicker;
        private static Transform gradientLinePicker;

        private static tk2dSprite wheelColor;
        private static tk2dSprite wheelPickerColor;
        private static tk2dSprite gradientLineColor;
        private static tk2dSprite gradientPickerColor;

        /// <summary>
        /// Index 0 shows the current color; indexes 1 to 4 are tappable variants recomputed by
        /// Colorize.
        /// </summary>
        private static tk2dSprite[] samples = new tk2dSprite[5];

        /// <summary>
        /// Read from the prefab colliders in InitInstance; they convert between handle positions
        /// and value or saturation.
        /// </summary>
        private float gradientLineWidth;
        private float colorWheelRadius;

        private static float zPos = dialogPosZ + 100;

        /// <summary>
        /// Current HSV components, each 0 to 1, shared by the handles, Colorize and SelectedColor.
        /// </summary>
        private static float hue;
        private static float sature;
        private static float value;

        /// <summary>
        /// Set once closing starts, so repeated taps cannot start a second close animation.
        /// </summary>
        private bool goingToDestroy;

        /// <summary>
        /// Record which control the press began on, so dragging keeps adjusting it until release
        /// even after the pointer leaves its collider.
        /// </summary>
        bool hitToColorWheel, hitToGradientLine;

        /// <summary>
        /// Single callback slot; SubscribeToColorSelect replaces any earlier one.
        /// </summary>
        private static System.Action callbackColorSelect;

        /// <summary>
        /// Saves HSV so the next picker opened without an initial color restores it, then shrinks
        /// the panel back to initPos while fading the overlay. The callback runs only after the
        /// move finishes and only when doInvoke is true.
        /// </summary>
        private void DestroyPanel(bool doInvoke = true)
        {
            if (!goingToDestroy && pickerObject != null && shown)
            {
                goingToDestroy = true;

                PlayerPrefs.SetFloat("SelectedColorHue", hue);
                PlayerPrefs.SetFloat("SelectedColorSature", sature);
                PlayerPrefs.SetFloat("SelectedColorValue", value);

                pickerObject.transform.DOMove(initPos, 0.41f)
                            .OnComplete(() =>
                            {
                                shown = false;
                                Destroy(pickerObject);
                                if (callbackColorSelect != null && doInvoke)
                                    callbackColorSelect();
                            });
                pickerObject.transform.DOScale(Vector3.zero, 0.4f);

                _srOverlay.DoFade(0, 0.4f, () => { Destroy(_srOverlay.gameObject); });
            }
        }

        /// <summary>
        /// When a picker already exists, only initPos is updated.
        /// </summary>
        public static void Show(Transform parent, Vector2 startPos, Color initColor = default(Color))
        {
            initPos = new Vector3(startPos.x, startPos.y, zPos);

            if (!IsShown && pickerObject == null)
            {
                shown = false;

                pickerParentTrfm = parent;

                InitPicker(initColor);
            }
        }

        public static bool IsShown
        {
            get
            {
                return (shown && pickerObject != null);
            }
        }

        /// <summary>
        /// The prefab loaded from Resources must carry a ColorPicker component and the named
        /// children that InitInstance looks up.
        /// </summary>
        private static void InitPicker(Color initColor = default(Color))
        {
            pickerObject = Instantiate(Resources.Load("Prefabs/tk2d_1/ColorPicker") as GameObject);

            pickerObject.GetComponent<ColorPicker>().InitInstance(initColor);
            pickerObject.name = "ColorPicker";
            pickerObject.transform.SetParent(pickerParentTrfm);
        }

        private void InitInstance(Color initColor = default(Color))
        {

            // A default Color, transparent black, means no initial color was given, so the last
            // saved HSV or the built-in defaults are used; any other color is converted to HSV.
            if (initColor == default(Color))
            {
                hue = PlayerPrefs.GetFloat("SelectedColorHue", 0.9540483f);
                sature = PlayerPrefs.GetFloat("SelectedColorSature", 0.6715336f);
                value = PlayerPrefs.GetFloat("SelectedColorValue", 0.883868f);
            }
            else
            {
                Color.RGBToHSV(initColor, out hue, out sature, out value);

            }

            // Starts at zero scale at initPos, so the picker grows out of the spot it was opened
            // from.
            pickerObject.transform.localScale = Vector3.zero;
            pickerObject.transform.position = initPos;

            Vector2 overlaySize = new Vector2(ScreenWidth, ScreenHeight);
            // A full-screen clear overlay behind the picker catches taps outside it; Update closes
            // the picker when a press hits it.
            _srOverlay = TaskUtils.CreateOverlay(pickerParentTrfm, overlaySize, Color.clear, "PickerOverlay", true, false);
            _srOverlay.transform.position = new Vector3(0, 0, zPos + 1);

            colorWheel = pickerObject.transform.Find("ColorWheel");
            wheelColor = colorWheel.GetComponent<tk2dSprite>();
            colorWheelPicker = colorWheel.Find("WheelPicker");
            wheelPickerColor = colorWheelPicker.Find("Color").GetComponent<tk2dSprite>();

            gradientLine = pickerObject.transform.Find("GradientLine");
            gradientLineColor = gradientLine.GetComponent<tk2dSprite>();
            gradientLinePicker = gradientLine.Find("GradientPicker");
            gradientPickerColor = gradientLinePicker.Find("Color").GetComponent<tk2dSprite>();

            // The value handle's colliders are removed so raycasts reach the gradient line beneath
            // it.
            Destroy(gradientLinePicker.Find("Color").GetComponent<BoxCollider>());
            Destroy(gradientLinePicker.GetComponent<BoxCollider>());

            buttonBack = transform.Find("closeBtn").GetComponent<Cyvibex.Handlers.ButtonS>();
            Vector3 btnScale = buttonBack.transform.localScale;
            // Both buttons start hidden and grow back to their prefab scale one after the other
            // once the picker is open.
            buttonBack.transform.localScale = Vector3.zero;

            buttonOk = transform.Find("okBtn").GetComponent<Cyvibex.Handlers.ButtonS>();
            buttonOk.transform.localScale = Vector3.zero;

            for (int i = 0; i < 5; i++)
                samples[i] = pickerObject.transform.Find("Sample" + (i + 1).ToString()).GetComponent<tk2dSprite>();

            gradientLineWidth = gradientLine.GetComponent<BoxCollider>().size.x;
            colorWheelRadius = colorWheel.GetComponent<SphereCollider>().radius;

            // Value runs right to left: value 1 puts the handle at the left end and value 0 at the
            // right; e.g. width 200 and value 0.75 gives x = -50.
            gradientLinePicker.localPosition = new Vector3(-gradientLineWidth / 2 + gradientLineWidth * (1 - value), 0, -1);
            // Hue is an angle clockwise from straight up (sine for x, cosine for y), and
            // saturation is the fraction of the radius; e.g. hue 0.25 with saturation 1 puts the
            // handle on the right edge of the wheel.
            colorWheelPicker.localPosition = new Vector3(colorWheelRadius * sature * Mathf.Sin(Mathf.Deg2Rad * hue * 360f), colorWheelRadius * sature * Mathf.Cos(Mathf.Deg2Rad * hue * 360f), -1);

            Colorize();

            Vector2 dims = (Vector2)pickerObject.GetComponent<tk2dSlicedSprite>().dimensions;

            pickerObject.transform.DOMove(new Vector3(0, 45, zPos), 0.5f).SetEase(Ease.OutSine);
            pickerObject.transform.DOScale(Vector3.one, 0.5f).SetEase(Ease.OutSine).OnComplete(()=> {
                buttonOk.transform.DOScale(btnScale, 0.3f).OnComplete(() => { buttonBack.transform.DOScale(btnScale, 0.3f); });
                shown = true;
            });
            _srOverlay.DoFade(0.5f, 0.4f);
        }

        /// <summary>
        /// The wheel is tinted grey by value and the gradient line by the full-brightness color, so
        /// each control previews what the other leaves fixed.
        /// </summary>
        private static void Colorize()
        {
            Color selectedColor = Color.HSVToRGB(hue, sature, value);
            Color selectedColorGrey = Color.HSVToRGB(0, 0, value);
            wheelPickerColor.color = selectedColor;
            gradientPickerColor.color = selectedColor;
            gradientLineColor.color = Color.HSVToRGB(hue, sature, 1);
            wheelColor.color = selectedColorGrey;

            samples[0].color = selectedColor;
            // Samples 1 and 3 step hue forward by 0.07 and 0.14, wrapping past 1 (hue 0.95 becomes
            // 0.02), and lower saturation and value slightly, clamping at 0.
            samples[1].color = Color.HSVToRGB((hue < 0.93f) ? hue + 0.07f : hue - 0.93f,
                (sature > 0.05) ? sature - 0.05f : 0,
                (value > 0.01f) ? value - 0.01f : 0);
            samples[3].color = Color.HSVToRGB((hue < 0.86f) ? hue + 0.14f : hue - 0.86f,
                (sature > 0.1) ? sature - 0.01f : 0,
                (value > 0.02f) ? value - 0.02f : 0);

            // Samples 2 and 4 step hue backward by the same amounts, wrapping below 0, and raise
            // saturation and value, clamping at 1.
            samples[2].color = Color.HSVToRGB((hue > 0.07f) ? hue - 0.07f : hue + 0.93f,
                (sature < 0.95) ? sature + 0.05f : 1,
                (value < 0.99f) ? value + 0.01f : 1);
            samples[4].color = Color.HSVToRGB((hue > 0.14f) ? hue - 0.14f : hue + 0.86f,
                (sature < 0.9) ? sature + 0.1f : 1,
                (value < 0.98f) ? value + 0.02f : 1);
        }

        /// <summary>
        /// Computed from the static HSV, so it still returns the last choice after the picker is
        /// destroyed, including after Back.
        /// </summary>
        public static Color SelectedColor
        {
            get { return Color.HSVToRGB(hue, sature, value); }
        }

        // Update is called once per frame
        void Update()
        {
            // Input is ignored until the opening animation sets shown, and again once closing
            // begins.
            if (!IsShown)
                return;

            if (goingToDestroy)
                return;

            if (InputS.GetMouseButtonDown(0))
            {
                RaycastHit hit;
                // The press decides which control is being dragged; a tap on the overlay closes
                // the picker and invokes the callback, as OK does.
                Physics.Raycast(mainCamera.ScreenPointToRay(InputS.mousePosition), out hit, RayDistance);
                if (hit.collider != null)
                {
                    if (hit.collider.gameObject.name == "ColorWheel")
                        hitToColorWheel = true;
                    else if (hit.collider.gameObject.name == "GradientLine")
                        hitToGradientLine = true;

                    if (hit.collider.gameObject.name == "PickerOverlay")
                        DestroyPanel();
                }
            }

            if (InputS.GetMouseButton(0))
            {
                if (hitToColorWheel && colorWheelPicker != null)
                {
                    Vector3 hitVec = mainCamera.ScreenToWorldPoint(InputS.mousePosition);
                    // Atan2 with swapped arguments measures from straight up, and the 180-degree
                    // shift reverses the centre-minus-pointer vector, so angle runs from 0 to 360
                    // clockwise from the top, matching the placement in InitInstance.
                    float angle = 180f + Mathf.Rad2Deg * (float)Math.Atan2(colorWheel.transform.position.x - hitVec.x, colorWheel.transform.position.y - hitVec.y);
                    Vector3 prevPos = colorWheelPicker.position;
                    // Outside the wheel the handle is clamped to the rim along the same angle, so
                    // saturation never exceeds 1.
                    if (Vector2.Distance(colorWheel.transform.position, hitVec) >= colorWheelRadius)
                        colorWheelPicker.position = new Vector3(colorWheel.transform.position.x + Mathf.Sin(Mathf.Deg2Rad * angle) * colorWheelRadius,
                                                                colorWheel.transform.position.y + Mathf.Cos(Mathf.Deg2Rad * angle) * colorWheelRadius,
                                                                prevPos.z);
                    else
                        colorWheelPicker.position = new Vector3(hitVec.x, hitVec.y, prevPos.z);

                    hue = angle / 360f;
                    sature = Vector2.Distance(colorWheel.transform.position, colorWheelPicker.position) / colorWheelRadius;

                    Colorize();
                }   
                if (hitToGradientLine && gradientLinePicker != null)
                {
                    Vector3 hitVec = mainCamera.ScreenToWorldPoint(InputS.mousePosition);

                    // The pointer's world x becomes the handle's local x, and only while it lies
                    // within half the line width; e.g. width 200 and x -50 gives value 1 - 50/200
                    // = 0.75.
                    if (Mathf.Abs(hitVec.x) < gradientLineWidth / 2)
                    {
                        gradientLinePicker.localPosition = new Vector3(hitVec.x, 0, -1);
                        value = 1 - (gradientLinePicker.localPosition.x + gradientLineWidth / 2) / gradientLineWidth;

                        Colorize();
                    }
                }
            }

            // Releasing ends the drag; a later press must hit a control again.
            if (InputS.GetMouseButtonUp(0))
            {
                hitToColorWheel = false;
                hitToGradientLine = false;
            }

            // Back closes without the callback and OK closes with it; only one of them is handled
            // per frame.
            if (buttonBack != null && buttonBack.IsUpCheckOnce)
                DestroyPanel(false);
            else
            if (buttonOk != null && buttonOk.IsUpCheckOnce)
                DestroyPanel();

            // Sample 0 is skipped because it is the current color. A tapped variant becomes the
            // new HSV, the handles move to it, and the samples are recomputed around it.
            for (int i = 1; i < 5; i++)
            {
                if (samples[i] != null && samples[i].GetComponent<Cyvibex.Handlers.ButtonS>().IsUpCheckOnce)
                {
                    Color.RGBToHSV(samples[i].color, out hue, out sature, out value);

                    gradientLinePicker.localPosition = new Vector3(-gradientLineWidth / 2 + gradientLineWidth * (1 - value), 0, -1);
                    colorWheelPicker.localPosition = new Vector3(colorWheelRadius * sature * Mathf.Sin(Mathf.Deg2Rad * hue * 360f), colorWheelRadius * sature * Mathf.Cos(Mathf.Deg2Rad * hue * 360f), -1);

                    Colorize();

                    break;
                }
            }
        }

        /// <summary>
        /// Replaces, rather than adds to, the callback that runs after OK or an overlay tap.
        /// </summary>
        public static void SubscribeToColorSelect(System.Action action)
        {
            callbackColorSelect = action;
        }
    }
}
