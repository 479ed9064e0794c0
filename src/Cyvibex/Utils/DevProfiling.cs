using System;
using System.Diagnostics;

namespace Cyvibex.Utils
{
    public static class DevProfiling
    {
        static long ramMaxMb, ramMinMb = long.MaxValue;

        /// <summary>
        /// The process's memory now, and the highest and lowest seen at earlier calls, in MB:
        /// "RAM: 123 MB (min 100, max 150)".
        /// </summary>
        public static string GetRamMaxMinShortString()
        {
            long mb;
            using (var p = Process.GetCurrentProcess()) mb = p.WorkingSet64 / (1024 * 1024);
            ramMaxMb = Math.Max(ramMaxMb, mb);
            ramMinMb = Math.Min(ramMinMb, mb);
            return "RAM: " + mb + " MB (min " + ramMinMb + ", max " + ramMaxMb + ")";
        }
    }
}
