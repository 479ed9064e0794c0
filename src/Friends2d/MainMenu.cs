using UnityEngine;

namespace Friends2d
{
    /// <summary>
    /// The game's own menu (used when the game runs by itself, MCtrl.useMainMenu): a screen-wide
    /// panel under the mini-game camera with the buttons PlayButton (back to the game) and
    /// ExitButton (leave the game). While it is shown the game waits.
    /// </summary>
    public class MainMenu : MCtrl
    {
        private Transform playBtnTrf;
        private Transform exitBtnTrf;

        public bool IsShown
        {
            get { return gameObject.activeSelf; }
        }

        private void Awake()
        {
            playBtnTrf = transform.Find("PlayButton");
            exitBtnTrf = transform.Find("ExitButton");
            playBtnTrf.gameObject.AddComponent<ClickHelper>().SubscribeOnClick(() =>
            {
                gameObject.SetActive(false);
            });
            exitBtnTrf.gameObject.AddComponent<ClickHelper>().SubscribeOnClick(() =>
            {
                gameObject.SetActive(false);
                mainController.ExitFromGame();
            });
        }

        public void Show()
        {
            gameObject.SetActive(true);
        }

        /// <summary>Covers the screen; the buttons stand one above the other in portrait, side by side in landscape.</summary>
        public void ResizeScene(bool isPortrait)
        {
            transform.localPosition = new Vector3(0, 0, transform.localPosition.z);
            GetComponent<BoxCollider>().size = new Vector3(ScreenWidth, ScreenHeight, 1);
            var shift = isPortrait ? new Vector3(0, ScreenHeight * 0.1f, 0) : new Vector3(ScreenWidth * 0.15f, 0, 0);
            playBtnTrf.localPosition = new Vector3(-shift.x, shift.y, playBtnTrf.localPosition.z);
            exitBtnTrf.localPosition = new Vector3(shift.x, -shift.y, exitBtnTrf.localPosition.z);
        }
    }
}
