/*
 * Fades this renderer's material to transparent over duration, then destroys the GameObject.
 */
using UnityEngine;
using DG.Tweening;

namespace Cyvibex.Utils
{
public class WizardFadeOut : MonoBehaviour
{
  public void FadeOut(float duration){
    GetComponent<Renderer>().material.DOFade(0f, duration)
      .OnComplete(() => Destroy(gameObject));
  }
}
}
