using System;

namespace Models.Extensions
{
    public static class DateTimeExtensions
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Whole seconds since 1970-01-01T00:00:00Z; local and unspecified values are converted to
        /// UTC first.
        /// </summary>
        public static long GetUnixEpoch(this DateTime dateTime)
        {
            return (long)(dateTime.ToUniversalTime() - Epoch).TotalSeconds;
        }

        /// <summary>
        /// The UTC time that lies the given number of seconds after 1970-01-01T00:00:00Z.
        /// </summary>
        public static DateTime FromUnixEpoch(this long seconds)
        {
            return Epoch.AddSeconds(seconds);
        }
    }
}
