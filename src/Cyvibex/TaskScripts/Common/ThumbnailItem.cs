/*
 * Routes the base item's effect hooks to a TaskThumbnailControllerBase on the same GameObject, and
 * at Awake copies that controller's dimensions into the item's size.
 */
using UnityEngine;
using UnityEngine.UI;
using Cyvibex.Controllers;

namespace Cyvibex.TaskScripts.Common
{
    public class ThumbnailItem : SunItemBase
    {
        // --------------------------------------------------
        /// <summary>
        /// Properties & Fields
        /// </summary>
        private TaskThumbnailControllerBase tmbCtrl;

        // --------------------------------------------------
        /// <summary>
        /// Functions
        /// </summary>
        protected override void Init()
        {
            // Requires the controller on this GameObject; the overrides below call it with no null
            // check.
            tmbCtrl = GetComponent<TaskThumbnailControllerBase>();

            _size = tmbCtrl.dimensions;
        }

        public override void SetColorEffect(Color color)
        {
            tmbCtrl.SetColorEffect(color);
        }

        public override void EffectOnSelect(bool isSelect)
        {
            // Inverted: a selected item is not darkened, an unselected one is.
            tmbCtrl.SetDarkenedEffect(!isSelect);
        }

        public override void EffectOnPosition(float value)
        {
            tmbCtrl.ZoomOnSelect(value);
        }
    }
}
