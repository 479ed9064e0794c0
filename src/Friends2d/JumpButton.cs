/*
 * Publishes a static jump flag that is set while Space or the on-screen button is held. At start
 * the button pulses through four yoyo fade loops, then settles at 0.2 alpha, and it brightens to
 * full while pressed.
 */
using UnityEngine;
using DG.Tweening;

namespace Friends2d
{
    public class JumpButton : MonoBehaviour
    {
        private Transform jumpButton;
        private Material jumpMat;
        /// <summary>
        /// Static, so keyboard and mouse events overwrite each other and every reader sees the
        /// latest one.
        /// </summary>
        public static bool isJump;
      
        private void Start ()
        {
            jumpButton = transform.Find("JumpButton");
            jumpMat = jumpButton.GetComponent<Renderer>().material;
			
			jumpMat.DOFade(0.2f,1f).SetEase(Ease.InCirc).SetLoops(4, LoopType.Yoyo).OnComplete(()=>{
			jumpMat.DOFade(0.2f,0.5f);
			});
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Space))
            {
                isJump = true;
            }
            else if (Input.GetKeyUp(KeyCode.Space))
            {
                isJump = false;
            }
        }

        void OnMouseDown()
        {
            jumpMat.DOFade(1, 0.2f);
            isJump = true;
        }

        void OnMouseUp()
        {
            jumpMat.DOFade(0.2f, 0.2f);
            isJump = false;
        }
    }
}
