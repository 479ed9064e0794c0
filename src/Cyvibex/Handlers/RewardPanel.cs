/*
 * Keeps one reward panel as a lazily created singleton and builds it as a top-of-screen panel that
 * is dragged vertically. It can hold an animated boy or girl character with an encouragement text.
 * CreatePanelObj builds the base sprite, loads the character, computes hidden and shown positions,
 * registers them for dragging, and leaves the panel at the hidden position.
 */
using DG.Tweening;
using Cyvibex.TaskScripts.Common;
using UnityEngine;
using Utils = Cyvibex.Utils;

namespace Cyvibex.Handlers
{
    // добавляет к основной панели (наследуемой от DraggablePanel) прорисовку мальчика или девочки в анимации
    // при завершении упражнения 
    public class RewardPanel : DraggablePanel
    {
        private static RewardPanel instance;
        private ItemAnim rewardSpriteScript;
        private GameObject rewardObj;
        private bool isShowScore;
        private bool isGirlSpine;
        private bool isOverlay = true;

        private void Awake()
        {
            // A second instance removes its own object immediately, so only the first panel
            // survives.
            if (instance)
            {
                DestroyImmediate(gameObject);
                return;
            }

            instance = this;
        }

        

        /// <summary>
        /// Checks both the component and its GameObject, so a destroyed instance reads as absent.
        /// </summary>
        public static bool IsInstance => instance && instance.gameObject;

        public static RewardPanel Instance
        {
            get
            {
                // AddComponent runs Awake, which already stores the new component as instance.
                if (instance == null)
                {
                    var go = new GameObject("RewardPanel");
                    instance = go.AddComponent<RewardPanel>();
                }

                return instance;
            }
        }

        public static void DestroyInstance()
        {
            if (instance != null)
            {
                TaskUtils.DestroyTrf(instance.gameObject.transform, false);
                instance = null;
            }
        }

        private void OnChangeStatePanel(StateOfShow state)
        {
            if (state == StateOfShow.Hiding
                || state == StateOfShow.Hidden
                || state == StateOfShow.Showing)
            {
            }
        }

        private System.Collections.Generic.List<string> keys = new System.Collections.Generic.List<string>();
        public void CreatePanelObj(Transform parentTrf, bool _isGirlSpine,
            Vector2 size = default,
            bool _isShowScore = false,
            bool isOnlyScoreStars = false,
            Color color = default)
        {
            // Overlay is turned off first, so the default colour below is fully transparent black.
            isOverlay = false;
            color = color == default ? new Color(0f, 0f, 0f, isOverlay ? .7f : 0f) : color;
            // A zero size falls back to the screen width plus padding, by 45% of the screen
            // height.
            size = size == Vector2.zero ? new Vector2(ScreenWidth + padding, ScreenHeight * 0.45f) : size;
            CreateBaseObj(size, color, parentTrf);
            SetAnimProp(0.5f, Ease.OutQuart);
            SubscribeOnChangeStatePanelEvent(OnChangeStatePanel);
            isShowScore = _isShowScore;
            isGirlSpine = _isGirlSpine;

            if (!isOnlyScoreStars)
            {
                // isGirlSpine is passed by reference, so the encouragement source can change which
                // character is shown.
                var text = EncourageData.GetNextEncouragement(!isShowScore, ref isGirlSpine,
                    _LessonScene.GetCurrentTaskScript(), out keys);

                var person = isGirlSpine ? "Girl" : "Boy";
                var emotion = isShowScore ? "glad" : "sad";

                // A shown score selects the glad character, otherwise the sad one. For example, a
                // girl with a score loads "Prefabs/Spine/Girl_glad/Girl_glad".
                var pers = $"Prefabs/Spine/{person}_{emotion}/{person}_{emotion}";
                rewardObj = new GameObject("RewardObj");
                rewardObj.transform.SetParent(transform);
                rewardObj.transform.localPosition = Vector3.zero;
                SpineLoader.CreateSkeletonObjFromLocal(pers, rewardObj, 0.29f * ScreenHeight / ScreenHeightUnSafe,
                    -padding * 4, text);

            }

            // Hidden sits above the top edge: for screen height 10, panel height 4.5 and padding
            // p, hidden y is 5 + 2.25 + p and shown y is 5 - 4.5 = 0.5.
            hiddenPos = new Vector3(0, ScreenHeight / 2f + _size.y / 2f + padding, donePanelPosZ);
            shownPos = new Vector3(0, ScreenHeight / 2f - _size.y, donePanelPosZ);
            SetDragProperties(
                shownPos,
                hiddenPos,
                DirectionMode.Vertical);

            // Placed at the hidden end to match the initial Hidden state, so the first show tweens
            // down from above the screen.
            transform.localPosition = hiddenPos;


            if (rewardObj != null)
            {
                rewardSpriteScript = rewardObj.GetComponent<ItemAnim>();
                if (rewardSpriteScript == null)
                    rewardSpriteScript = rewardObj.AddComponent<ItemAnim>();
            }
        }
    }
}
