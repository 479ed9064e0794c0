using UnityEngine;

namespace Cyvibex.Utils
{
    /// <summary>
    /// The safe area (outside notches and rounded corners) as a fraction of the screen. A desktop
    /// window is safe to its edges; SimDevice lays a phone's insets over it for testing layouts.
    /// </summary>
    public static class SafeAreaHelper
    {
        public enum SimDevice { None, iPhoneX }

        // iPhone X: 1125 x 2436 px; portrait insets 132 px top, 102 px bottom; landscape 132 px each
        // side and 63 px bottom.
        const float XLong = 2436f, XShort = 1125f, XNotch = 132f, XHomePortrait = 102f, XHomeLandscape = 63f;

        public static Rect GetSafeAreaScale(SimDevice device)
        {
            if (device == SimDevice.iPhoneX)
            {
                if (Screen.width > Screen.height)
                    return new Rect(XNotch / XLong, XHomeLandscape / XShort, (XLong - 2 * XNotch) / XLong, (XShort - XHomeLandscape) / XShort);
                return new Rect(0, XHomePortrait / XLong, 1, (XLong - XNotch - XHomePortrait) / XLong);
            }
            return new Rect(0, 0, 1, 1);
        }
    }
}
