using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using DG.Tweening;
using UnityEngine;

namespace Cyvibex.Utils
{
    /// <summary>
    /// The hint hand that shows where to tap or drag. One instance is made on first use; its
    /// fingertip (the sprite's top-left corner) sits at the object's position. AnimHelper plays a
    /// script of steps separated by ';', each name(seconds):
    /// move1/move2/move3 go to the first/second/third point, pause waits, down presses, click
    /// presses and releases, upfake releases; doreal is down; upreal, clreal and clr are their "real" forms, which
    /// in auto tests (or once after OnceSetAutoTest) also press the object under the fingertip (and the
    /// app's input there, held and dragged with the hand until released) and raise isClickUp; call(name) passes name to the callback. The hand keeps its own z.
    /// </summary>
    public class HandHelper : CyvibexController
    {
        public delegate void StringCallback(string name);

        private static HandHelper instance;
        public static Vector2 size = new Vector2(100f, 100f);

        public static bool isAnimation = false;
        public static bool isInAutoTest = false;
        public static bool IsTaskHelper = false;
        public static bool isClickUp = false;
        /// <summary>In auto tests, steps take 30% of their time.</summary>
        public static bool speedUpInTest = false;
        private static Action onAnimFinish;

        public bool isHintHelper = false;
        private bool onceAutoTest, inputHeld;
        private Coroutine animCo;
        private SunSprite handSprite;
        private List<MonoBehaviourS> pressed = new List<MonoBehaviourS>();

        public static HandHelper Instance
        {
            get
            {
                if (instance == null)
                {
                    var go = new GameObject("HandHelper");
                    instance = go.AddComponent<HandHelper>();
                    instance.handSprite = SunSprite.CreateSpriteFromAtlas("hand", go.transform, size, "ButtonIconsAtlas", "handIcon");
                    instance.handSprite.transform.localPosition = new Vector3(size.x / 2f, -size.y / 2f, 0f);
                    go.SetActive(false);
                }
                return instance;
            }
        }

        public static bool isGameObject { get { return instance != null; } }

        public static void SubscribeOnAnimFinishEvent(Action callback) { onAnimFinish = callback; }
        public static void UnsubscribeOnAnimFinishEvent() { onAnimFinish = null; }

        public void Init(Vector3 position, Quaternion rotation)
        {
            transform.DOKill();
            transform.position = position;
            transform.rotation = rotation;
            transform.localScale = Vector3.one;
        }

        public void Show(Vector3 position)
        {
            Show(position, Quaternion.identity);
        }

        public void Show(Vector3 position, Quaternion rotation)
        {
            Init(position, rotation);
            gameObject.SetActive(true);
        }

        /// <summary>The next animation clicks for real, as in an auto test.</summary>
        public void OnceSetAutoTest()
        {
            onceAutoTest = true;
        }

        public void AnimHelper(Vector3 animPos, Vector3 hotPos, Vector3 langPos, string animhlp, bool loop = false, StringCallback callback = null)
        {
            Run(new[] { animPos, hotPos, langPos }, animhlp, loop, callback);
        }

        /// <summary>Moves through the points in turn, each step taking stepDuration.</summary>
        public void AnimHelperPath(Vector3[] points, bool loop, float stepDuration = 0.3f, StringCallback callback = null)
        {
            var steps = new List<string>();
            for (int i = 0; i < points.Length; i++)
                steps.Add("move" + (i + 1) + "(" + stepDuration.ToString(CultureInfo.InvariantCulture) + ")");
            Run(points, string.Join(";", steps), loop, callback);
        }

        void Run(Vector3[] points, string script, bool loop, StringCallback callback)
        {
            StopAnim();
            gameObject.SetActive(true);
            bool real = isInAutoTest || onceAutoTest;
            onceAutoTest = false;
            isAnimation = true;
            animCo = StartCoroutine(Play(points, script ?? "", loop, callback, real));
        }

        IEnumerator Play(Vector3[] points, string script, bool loop, StringCallback callback, bool real)
        {
            do
            {
                foreach (string step in script.Split(';'))
                {
                    string cmd = step.Trim();
                    if (cmd.Length == 0) continue;
                    int open = cmd.IndexOf('(');
                    string name = open < 0 ? cmd : cmd.Substring(0, open);
                    if (name == "doreal") name = "down"; // a press that is real in auto tests, as down is
                    string arg = open < 0 ? "" : cmd.Substring(open + 1).TrimEnd(')').Trim();
                    float t = 0f;
                    float.TryParse(arg.TrimEnd('f', 'F'), NumberStyles.Float, CultureInfo.InvariantCulture, out t);
                    t *= speedUpInTest && isInAutoTest ? 0.3f : 1f;
                    if (name.StartsWith("move"))
                    {
                        int idx;
                        if (int.TryParse(name.Substring(4), out idx) && idx >= 1 && idx <= points.Length)
                        {
                            Vector3 to = points[idx - 1];
                            to.z = transform.position.z;
                            transform.DOMove(to, t);
                        }
                        yield return new WaitForSeconds(t);
                    }
                    else if (name == "call")
                    {
                        if (callback != null) callback(arg);
                    }
                    else if (name == "pause")
                        yield return new WaitForSeconds(t);
                    else
                    {
                        bool press = name == "down" || name == "click" || name == "clreal" || name == "clr";
                        bool release = name != "down";
                        bool isReal = real && (name == "upreal" || name == "clreal" || name == "clr");
                        if (press)
                        {
                            if (isReal || (real && name == "down")) PressUnderTip();
                            transform.DOScale(0.85f, release ? t / 2f : t);
                            yield return new WaitForSeconds(release ? t / 2f : t);
                        }
                        if (release)
                        {
                            transform.DOScale(1f, press ? t / 2f : t);
                            yield return new WaitForSeconds(press ? t / 2f : t);
                            if (isReal)
                            {
                                ReleasePressed();
                                isClickUp = true;
                            }
                            else pressed.Clear();
                        }
                    }
                }
                if (onAnimFinish != null) onAnimFinish();
            } while (loop);
            animCo = null;
            isAnimation = false;
        }

        void Update()
        {
            if (inputHeld) InputS.SimulateMove(mainCamera.WorldToScreenPoint(transform.position));
        }

        /// <summary>Sends a press to the scripts of the first collider under the fingertip, and presses the app's input there.</summary>
        void PressUnderTip()
        {
            InputS.SimulatePress(mainCamera.WorldToScreenPoint(transform.position));
            inputHeld = true;
            pressed.Clear();
            RaycastHit hit;
            if (Physics.Raycast(new Ray(transform.position, Vector3.forward), out hit, RayDistance))
            {
                pressed.AddRange(hit.collider.GetComponents<MonoBehaviourS>());
                foreach (var mb in pressed) mb.SetMouseDown();
            }
        }

        void ReleasePressed()
        {
            if (inputHeld) InputS.SimulateRelease();
            inputHeld = false;
            foreach (var mb in pressed)
                if (mb != null) mb.SetMouseUp();
            pressed.Clear();
        }

        void StopAnim()
        {
            if (animCo != null) StopCoroutine(animCo);
            animCo = null;
            transform.DOKill();
            transform.localScale = Vector3.one;
            if (inputHeld) InputS.SimulateRelease();
            inputHeld = false;
            pressed.Clear();
            isAnimation = false;
        }

        /// <summary>Stops the animation and hides the hand, unless visiblityStatus keeps it shown.</summary>
        public static void AnimHelperStop(bool visiblityStatus = false)
        {
            isAnimation = false;
            if (instance == null) return;
            instance.StopAnim();
            instance.gameObject.SetActive(visiblityStatus);
        }

        public static void DestroyGO()
        {
            isAnimation = false;
            if (instance == null) return;
            instance.StopAnim();
            Destroy(instance.gameObject);
            instance = null;
        }
    }
}
