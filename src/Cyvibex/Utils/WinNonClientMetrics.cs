/*
 * Reads the Windows window-frame sizes (border, scroll bar, caption and menu sizes, plus the
 * caption, menu, status and message font records) by calling into user32 with a struct laid out
 * for marshalling. GetMetrics returns that struct filled in, or all zeros when not on Windows or
 * when the call fails.
 */
using System;
using System.Runtime.InteropServices;

namespace Cyvibex.Utils
{
    /// <summary>
    /// The sizes of window frames and captions from Windows (SystemParametersInfo). On other systems
    /// no such metrics exist and all sizes read 0.
    /// </summary>
    public static class WinNonClientMetrics
    {
        /// <summary>
        /// Sequential layout keeps the fields in the declared order for marshalling, so the fields
        /// must not be reordered; the font records stay as raw bytes and are not parsed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct NonClientMetrics
        {
            public int cbSize;
            public int iBorderWidth, iScrollWidth, iScrollHeight, iCaptionWidth, iCaptionHeight;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = LogFontSize)] public byte[] lfCaptionFont;
            public int iSmCaptionWidth, iSmCaptionHeight;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = LogFontSize)] public byte[] lfSmCaptionFont;
            public int iMenuWidth, iMenuHeight;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = LogFontSize)] public byte[] lfMenuFont;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = LogFontSize)] public byte[] lfStatusFont;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = LogFontSize)] public byte[] lfMessageFont;
            public int iPaddedBorderWidth;
        }

        const int LogFontSize = 92; // LOGFONTW
        const uint SPI_GETNONCLIENTMETRICS = 0x0029;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SystemParametersInfo(uint action, uint param, ref NonClientMetrics metrics, uint winIni);

        public static NonClientMetrics GetMetrics()
        {
            var metrics = new NonClientMetrics();
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return metrics;
            // Windows reads cbSize to learn how big a structure it may fill, so it is set before
            // the call; Marshal.SizeOf counts each font array as LogFontSize bytes.
            metrics.cbSize = Marshal.SizeOf(typeof(NonClientMetrics));
            // On failure a fresh zeroed struct is returned, so callers get the same result as off
            // Windows.
            if (!SystemParametersInfo(SPI_GETNONCLIENTMETRICS, (uint)metrics.cbSize, ref metrics, 0))
                return new NonClientMetrics();
            return metrics;
        }
    }
}
