using System;

namespace Lorvotia.Client.DesktopSync.Core.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The Unix epoch in UTC, used by both conversions below.
        /// </summary>
        private static DateTime _unixStart
            = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Convert date time to unix time
        /// which is represented as seconds since January 1, 1970.
        /// </summary>
        /// <param name="dateTime">
        /// <para>A DateTime value.</para>
        /// <para>The value is converted to universal time (<see cref="DateTime.ToUniversalTime"/>) internally.</para>
        /// </param>
        public static uint ToUnixTimestamp(this DateTime dateTime)
            => (uint)dateTime.ToUniversalTime()
            .Subtract(_unixStart)
            .TotalSeconds;

        /// <summary>
        /// The result has DateTimeKind.Utc because the epoch does.
        /// </summary>
        public static DateTime ToDateTimeUtc(this uint unixTimestamp)
            => _unixStart.AddSeconds(unixTimestamp);
    }
}
