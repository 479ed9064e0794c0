/*
 * A tk2d thumbnail for a task that shows a lock or a gold or gray star badge, a shadow layer and
 * colour effects. SetExtenObjs must run first, because it finds the "status" and "shadow" children
 * that the other methods use. The badge's sprite name also serves as the stored status, so
 * GetStatus reads back what SetStatus wrote.
 */
using UnityEngine;
using DG.Tweening;
using Cyvibex.Utils;

namespace Cyvibex.Controllers
{
    public class TaskThumbnailController : TaskThumbnailControllerBase
    {

        protected tk2dSlicedSprite slSprs, statusSpr, shadowSpr;
        Transform shadowTrf, statusTrf;
        /// <summary>
        /// The badge is placed one full image height below the centre. When the thumbnail is not
        /// visible, the renderer is turned off and the sprite is still set to the gold star.
        /// </summary>
        public override void SetItem(Vector2 sizeImg, bool isVisible = true)
        {
            var sprSize = statusTrf.GetComponent<tk2dSlicedSprite>().dimensions;

            statusTrf.localPosition = new Vector3(0, -sizeImg.y , -3);

            shadowSpr.dimensions = sizeImg;

            if(!isVisible){
                statusTrf.GetComponent<UnityEngine.Renderer>().enabled = false;
                statusSpr.SetSprite("icon-star-gold");
            }else{

                statusSpr.SetSprite("icon-lock");
            }
        }

        protected override void SetActiveObjs(bool value)
        {
            if (statusTrf != null)
                statusTrf.gameObject.SetActive(value);
        }

        protected override void SetExtenObjs() {
            slSprs = GetComponent<tk2dSlicedSprite>();
            statusTrf = transform.Find("status");
            statusSpr = statusTrf.GetComponent<tk2dSlicedSprite>();

            shadowTrf = transform.Find("shadow");
            shadowSpr = shadowTrf.GetComponent<tk2dSlicedSprite>();

            // The base sprite starts with a fixed blue tint; SetColorEffect can replace it later.
            slSprs.color = ColorUtils.HexToColor("#7ac3d5");
        }

		public override void LockEffect(){
            // Any running punch is completed first, so repeated taps don't leave the badge at a
            // growing scale.
            statusTrf.DOComplete();
            statusTrf.DOPunchScale(new Vector3(0.5f, 0.5f, 0.5f), 0.5f, 10, 1f);
		}

        public override void SetColorEffect(Color color) {
            slSprs.color = color;
            if (statusSpr != null) {
                statusSpr.color = color;
            }
            if (titleTextMesh != null) {
                // Only the alpha is taken from the colour, so the title fades with the thumbnail
                // but keeps its own hue.
                var c = titleTextMesh.color;
                c.a = color.a;
                titleTextMesh.color = c;
            }

            if (iconTrf != null) {
                iconTrf.GetComponent<UnityEngine.Renderer>().material.color = color;
            }
        }


        public override void SetDarkenedEffect(bool enable) {
            if (enable) {
                // Darkening uses half-grey at 0.6 alpha. Clearing makes the shadow fully
                // transparent and returns the badge to plain white.
                shadowSpr.color = new Color(0.5f, 0.5f, 0.5f, 0.6f);
                statusSpr.color = new Color(0.5f, 0.5f, 0.5f, 0.6f);
            } else {
                shadowSpr.color = new Color(1f, 1f, 1f, 0f);
                statusSpr.color = new Color(1f, 1f, 1f, 1f);
            }
        }

        /// <summary>
        /// Non-locked statuses hide the object but still set its sprite, because GetStatus reads
        /// the status back from the sprite name. Open is shown as Viewed, as the callers pass it.
        /// </summary>
        public override void SetStatus(DoneStatus doneStatus) {

            if (DoneStatus.Locked == doneStatus) {
                statusTrf.gameObject.SetActive(true);
                statusSpr.SetSprite("icon-lock");
            } else {
                statusTrf.gameObject.SetActive(false);
                statusSpr.SetSprite(doneStatus == DoneStatus.Done ? "icon-star-gold" : "icon-star-gray");
            }
        }

        public override DoneStatus GetStatus() {
            string spriteName = statusTrf.GetComponent<tk2dSlicedSprite>().CurrentSprite.name;
            if (spriteName == "icon-lock") {
                return DoneStatus.Locked;
            } else if (spriteName == "icon-star-gray") {
                return DoneStatus.Viewed;
            } else if (spriteName == "icon-star-gold") {
                return DoneStatus.Done;
            }
            // Any sprite name other than the three known ones reads back as Open.
            return DoneStatus.Open;
        }

    }
}
