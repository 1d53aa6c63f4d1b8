/*
 * Plain bag of startup values; DriveId and Frequency are nullable, so a missing value differs from
 * a zero one.
 */
using System;

namespace Lorvotia.Client.DesktopSync.Core.Configuration
{
    public class StartupOptions
    {
        public string Name { get; set; }

        public string Token { get; set; }

        public Guid? DriveId { get; set; }

        public string UserAgent { get; set; }

        public string Directory { get; set; }

        public int? Frequency { get; set; }
    }
}
