/*
 * Defines the state vocabulary shared by lesson icons: Status lists an icon's lesson states and
 * IconType lists the graphics a subclass can show for them. The class also holds protected status
 * and price-label fields for subclasses.
 */
using Handlers;
using UnityEngine;

namespace Cyvibex.Controllers
{
    public class LessonIconBase : CyvibexController
    {
        public enum Status
        {
            Done,
            Available,
            Locked,
            LockedNeedDownload,
            Soon,
            NeedDownload,
            BeingDownloaded,
            Grouped,
            Bell,
            PurchaseLocked,
            Submitted,
            Verified,
        }

        public enum IconType
        {
            GoldStar,
            GrayStar,
            BlueStarScook,
            Lock,
            LockDownload,
            Soon,
            Download,
            StopDownload,
            Grouped,
            Bell,
            Submitted,
            Verified,
        }

        protected Status status;

        protected PriceLabel priceLabel = null;

        /// <summary>
        /// Public flag, false by default, which the shown classes never read or set.
        /// </summary>
        public bool isLastIconInTag = false;
    }
}
