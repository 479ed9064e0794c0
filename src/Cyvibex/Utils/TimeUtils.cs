using System;

namespace Cyvibex.Utils
{
    /// <summary>Unix time in seconds.</summary>
    public static class TimeUtils
    {
        public static long EpochSeconds { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        /// <summary>A local (or unspecified) time is taken as local; a UTC one as UTC.</summary>
        public static long EpochSecondsFromTime(DateTime time)
        {
            return new DateTimeOffset(time.Kind == DateTimeKind.Utc ? time : time.ToUniversalTime()).ToUnixTimeSeconds();
        }
    }
}
