/*
 * Shows one floating circular lens with a text label, used as a magnifier for a letter, with all
 * state held in static fields so only one lens exists at a time. CreateGObj builds the lens sprite
 * and its text, replacing any earlier lens, and leaves it hidden. Activate and Deactivate show or
 * hide it. The text and Position properties forward to the lens and fall back to empty values when
 * it is absent. AttachCounter moves a counter into the lens below the letter, and setBgdColor
 * tints the lens with a brightened colour.
 */
using DG.Tweening;
using Cyvibex.L10n;
using Cyvibex.TaskScripts.Common;
using UnityEngine;

namespace Cyvibex.Utils
{
public class LetterZoom : MonoBehaviour
{
  /// <summary>
  /// Scale given to a counter when AttachCounter moves it under the lens.
  /// </summary>
  private static float counterScale = .5f;
  /// <summary>
  /// Side length of the square lens, set by CreateGObj from the screen height.
  /// </summary>
  static Vector2 size;
  static SunSprite lensSpr;
  static GameObject oZoomLens;
  static ISunText sunText;
  public static Vector2 Size { get { return size; } }

  /// <summary>
  /// Reads and writes go through sunText only while the lens exists. With no lens, the getter
  /// returns an empty string and the setter does nothing.
  /// </summary>
  public static string text { 
      get { return (oZoomLens != null)? sunText.text : string.Empty; }
      set { if (oZoomLens != null) sunText.text = value; }
  }
  public static void DestroyInstance()
  {
    // Clearing oZoomLens makes every guarded member treat the lens as absent. lensSpr and sunText
    // keep their references.
    if (oZoomLens != null) {
        TaskUtils.DestroyTrf(oZoomLens.transform);
        oZoomLens = null;
    }
  }

  public static Vector3 Position { 
      get { return (oZoomLens != null)? oZoomLens.transform.position : Vector3.zero; }
      set { if (oZoomLens != null) oZoomLens.transform.position = value; }
  }

  public static void CreateGObj (Transform parentTrf)
  {
    if (oZoomLens != null) Destroy(oZoomLens);
    // For example, a screen height of 1000 gives a 97 × 97 lens.
    size = Vector2.one * (CyvibexController.ScreenHeight * .097f);

    lensSpr = SunSprite.CreateSpriteFromAtlas("LetterZoom", parentTrf, size, 
                                              "ButtonIconsAtlas", "circleR40", 
                                              false, false, new Vector4(), 1f, 
                                              TaskUtils.Anchor.MiddleCenter);
    oZoomLens = lensSpr.gameObject;
    oZoomLens.transform.position = new Vector3 (CyvibexController.ScreenWidth / 2 - size.x, -size.y - 50, 
                                                -400f);
    // Puts the lens on Unity's built-in Ignore Raycast layer, so default physics raycasts pass
    // through it.
    oZoomLens.layer = LayerMask.NameToLayer("Ignore Raycast");
    sunText = UTextCreate.CreateUiTextGO(oZoomLens, "letterText"); 
    sunText.color = CyvibexController.defaultBlackColor;
    sunText.TextContainerSize = size;
    sunText.FontSize(50);
    sunText.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Black];
    // The lens starts hidden until Activate is called.
    if (oZoomLens.activeSelf) oZoomLens.SetActive(false);
  }

  public static void AttachCounter(Handlers.BestResult counter)
  {
    // Shrinks the letter to font size 45 and lifts it to y 13 so the half-scale counter fits below
    // it at y -17. The counter's collider is disabled so it stops taking hits inside the lens.
    if (oZoomLens != null) {
      if (sunText != null) {
        sunText.FontSize(45);
        sunText.transf.localPosition = new Vector3(0,13, -1);
      }
      counter.BackColor = Color.clear;
      counter.CounterColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Black];
      counter.transform.SetParent(oZoomLens.transform);
      counter.transform.localScale = Vector3.one * counterScale;
      counter.transform.localPosition = new Vector3(0,-17, -1);
      BoxCollider boxCo = counter.GetComponent<BoxCollider>();
      if (boxCo != null) boxCo.enabled = false;
    }
  }

  public static void setBgdColor(Color color)
  {
    if (lensSpr != null) {
      // Doubles each RGB channel and clamps it at 1. For example, (0.3, 0.6, 0.1) becomes (0.6, 1,
      // 0.2), with alpha fixed at 0.9.
      float f = color.r * 2;
      color.r = (f > 1)? 1 : f;
      f = color.g * 2;
      color.g = (f > 1)? 1 : f;
      f = color.b * 2;
      color.b = (f > 1)? 1 : f;
      color.a = .9f;
      lensSpr.Color = color;
    }
    if (oZoomLens != null)
        sunText.color = new Color(0, 0, 0, 1);
  }
  public static void Deactivate()
  {
    // SetActive is called only when the state actually changes, and nothing happens when there is
    // no lens.
    if (oZoomLens != null && oZoomLens.activeSelf) oZoomLens.SetActive(false);
  }
  public static void Activate()
  {
    if (oZoomLens != null && !oZoomLens.activeSelf) oZoomLens.SetActive(true);
  }
}
} // namespace
