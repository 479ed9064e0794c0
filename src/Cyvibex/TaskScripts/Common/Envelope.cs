/*
 * Drives an envelope prefab that shows an image sliding into it in a repeating loop, then flies
 * off toward its parent's right side. CreateInstance loads and parents the prefab and runs Init,
 * which caches the three child sprites and the parent's collider size and opens the envelope.
 * SetImage must then place the image before StartAnimation. StopAnimation ends the loop after its
 * current cycle, while FinishAnimation cuts the loop short and plays the send animation, after
 * which callbacks registered through OnEnd run once.
 */
using DG.Tweening;
using System.Collections;
using UnityEngine;

namespace Cyvibex.TaskScripts.Common {
    public class Envelope : MonoBehaviour {
        public delegate void AnimEnd();

        #region Properties

        public Transform Transf {
            get {
                return transf;
            }
        }

        /// <summary>
        /// Setting Size resizes all three sliced sprites together so the layers stay matched.
        /// </summary>
        public Vector2 Size {
            get {
                return _size;
            }
            set {
                _size = value;

                envBackTrf.GetComponent<tk2dSlicedSprite>().dimensions = _size;
                envFrontTrf.GetComponent<tk2dSlicedSprite>().dimensions = _size;
                envAngTrf.GetComponent<tk2dSlicedSprite>().dimensions = _size;
            }
        }

        public bool IsAnim {
            get {
                return isAnim;
            }
        }
        #endregion

        /// <summary>
        /// Creates an envelope from its prefab
        /// </summary>
        public static Envelope CreateInstance(string Name = "", Transform parentTrf = null) {
            GameObject tempGO = Instantiate((GameObject)Resources.Load("Prefabs/tk2d_1/Envelope")) as GameObject;

            if (Name != null)
                tempGO.name = Name;

            if (parentTrf != null)
                tempGO.transform.SetParent(parentTrf);

            // The prefab must carry an Envelope component and the children env_back, env_front and
            // env_ang that Init looks up.
            Envelope envScript = tempGO.GetComponent<Envelope>();
            envScript.Init();

            return envScript;
        }

        /// <summary>
        /// Reparents the image and scales it to 90% of the envelope width, e.g. a 100-wide image in
        /// a 200-wide envelope gets scale 1.8 and becomes 180 wide; the image stays hidden until
        /// the filling loop reveals it.
        /// </summary>
        public void SetImage(GameObject imageObjForShare, Vector2 size) {
            imageObjForShare.transform.SetParent(transf);

            float scale = _size.x / size.x * 0.9f;

            _imageForShareTrf = imageObjForShare.transform;
            _imageForShareTrf.localScale *= scale;
            size *= scale;

            // The start puts the scaled image's bottom edge at the envelope centre; the end puts
            // its top edge 13% of the envelope height above the centre.
            imageStartPos = new Vector3(0, size.y / 2, -0.5f);
            imageEndPos = new Vector3(0, -size.y / 2 + _size.y * 0.13f, -0.5f);

            envelopeStartPos = transf.localPosition;
            // The send target is the parent's right edge pulled in by 0.4 of the shared padding,
            // using the parent size read in Init.
            envelopeEndPos = new Vector3(parentSize.x / 2 - padding * 0.4f, 0, envelopeStartPos.z);

            _imageForShareTrf.localPosition = imageStartPos;
            _imageForShareTrf.GetComponent<Renderer>().enabled = false;
        }

        private Transform transf;
        private Transform envBackTrf;
        private Transform envFrontTrf;
        private Transform envAngTrf;
        
        private Vector2 _size;
        private Vector2 parentSize;
        private float padding;

        private Transform _imageForShareTrf;
        private Vector3 imageStartPos;
        private Vector3 imageEndPos;
        private Vector3 envelopeStartPos;
        private Vector3 envelopeEndPos;

        private bool isAnim;
        /// <summary>
        /// Kept so FinishAnimation can stop the filling loop.
        /// </summary>
        private Coroutine AnimationOfEnvelopFillingCo;

        private void Init() {
            transf = transform;
            envBackTrf = transf.Find("env_back");
            envFrontTrf = transf.Find("env_front");
            envAngTrf = transf.Find("env_ang");

            _size = envBackTrf.GetComponent<tk2dSlicedSprite>().dimensions;
            // Requires a parent with a BoxCollider; its size fixes the send target computed in
            // SetImage.
            parentSize = transf.parent.GetComponent<BoxCollider>().size;

            padding = CyvibexController.padding;
            Open();
        }

        /// <summary>
        /// Open and Close only toggle renderers: open shows back and front, closed shows front and
        /// env_ang.
        /// </summary>
        private void Open() {
            envBackTrf.GetComponent<Renderer>().enabled = true;
            envFrontTrf.GetComponent<Renderer>().enabled = true;
            envAngTrf.GetComponent<Renderer>().enabled = false;
        }

        private void Close() {
            envBackTrf.GetComponent<Renderer>().enabled = false;
            envFrontTrf.GetComponent<Renderer>().enabled = true;
            envAngTrf.GetComponent<Renderer>().enabled = true;
        }

        /// <summary>
        /// SetImage must have run first, since the loop animates the image transform.
        /// </summary>
        public void StartAnimation() {
            isAnim = true;
            AnimationOfEnvelopFillingCo = StartCoroutine(AnimationOfEnvelopFilling());
        }

        /// <summary>
        /// Only clears the flag; the running cycle finishes before the loop checks it again.
        /// </summary>
        public void StopAnimation() {
            isAnim = false;
        }

        /// <summary>
        /// The event is static, so callbacks registered on any envelope fire when any envelope
        /// finishes sending.
        /// </summary>
        public static event AnimEnd _OnAnimEnd;
        public void OnEnd(AnimEnd callback) {
            _OnAnimEnd += callback;
        }

        public Envelope FinishAnimation() {
            // A destroyed component compares equal to null in Unity, so a call on a destroyed
            // envelope returns null.
            if (this == null || transf == null)
                return null;

            // isAnim stays true during sending so IsAnim reports the envelope as busy.
            isAnim = true;
            if (AnimationOfEnvelopFillingCo != null)
                StopCoroutine(AnimationOfEnvelopFillingCo);
            // Kills tweens on the transform, such as a running punch rotation, before the send
            // tweens start.
            transf.DOKill();
            StartCoroutine(AnimationOfEnvelopSend());

            return this;
        }

        private void OnDestroy() {
            isAnim = false;
        }

        private IEnumerator AnimationOfEnvelopFilling() {
            // The image fades out before its renderer turns on, so it can fade back in rather than
            // pop.
            _imageForShareTrf.GetComponent<MeshRenderer>().materials[0].DOFade(0, 0.1f);
            yield return new WaitForSeconds(0.3f);
            _imageForShareTrf.GetComponent<Renderer>().enabled = true;

            // Each cycle waits about 4.4 seconds: fade in, slide down, close, fade out, shake,
            // then reopen and reset positions.
            while (isAnim) {
                _imageForShareTrf.GetComponent<MeshRenderer>().materials[0].DOFade(1, 0.3f);
                yield return new WaitForSeconds(0.3f);
                yield return new WaitForSeconds(0.5f);
                _imageForShareTrf.DOLocalMove(imageEndPos, 1f);
                yield return new WaitForSeconds(1.5f);
                Close();
                yield return new WaitForSeconds(0.5f);
                _imageForShareTrf.GetComponent<MeshRenderer>().materials[0].DOFade(0, 0.1f);
                yield return new WaitForSeconds(0.25f);
                transf.DOPunchRotation(new Vector3(0, 0, 15), 1f, 10, 1f);
                yield return new WaitForSeconds(1.25f);
                Open();
                _imageForShareTrf.localPosition = imageStartPos;
                transf.localRotation = Quaternion.identity;
                transf.DOScale(1f, 0.05f);
                transf.localPosition = envelopeStartPos;
                yield return new WaitForSeconds(0.1f);
            }
        }

        private IEnumerator AnimationOfEnvelopSend() {
            // Resets rotation, scale and position left by an interrupted filling cycle before the
            // move.
            _imageForShareTrf.GetComponent<Renderer>().enabled = false;
            Close();
            
            transf.localRotation = Quaternion.identity;
            transf.DOScale(1f, 0.05f);
            transf.localPosition = envelopeStartPos;

            yield return new WaitForSeconds(0.3f);
            transf.DOLocalMove(envelopeEndPos, 0.6f);
            transf.DOScale(0.02f, 0.6f);
            transf.DOLocalRotate(new Vector3(0, 0, 90), 0.6f);
            // Waits past the 0.6-second tweens, then clears the subscribers so each callback runs
            // once.
            yield return new WaitForSeconds(2f);

            if (_OnAnimEnd != null) {
                _OnAnimEnd();
                _OnAnimEnd = null;
            }
        }
    }
}
