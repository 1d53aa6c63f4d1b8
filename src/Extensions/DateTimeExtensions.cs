using System;

namespace Lorvotia.Client.DesktopSync.Core.Extensions
{
    public static class DateTimeExtensions
    {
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
            .Subtract(DateTime.UnixEpoch)
            .TotalSeconds;

        /// <summary>
        /// The result has DateTimeKind.Utc because DateTime.UnixEpoch does.
        /// </summary>
        public static DateTime ToDateTimeUtc(this uint unixTimestamp)
            => DateTime.UnixEpoch.AddSeconds(unixTimestamp);
    }
}
