/*
 * Holds one DriveOptions value, fixed at construction, and exposes a settable static Instance that
 * stays null until a caller assigns it.
 */
using Lorvotia.Client.DesktopSync.Core.Configuration;

namespace Lorvotia.Client.DesktopSync.Core
{
    public class GlobalConfiguration
    {
        public static GlobalConfiguration Instance { get; set; }

        public DriveOptions DriveOptions { get; }

        public GlobalConfiguration(DriveOptions driveOptions)
        {
            DriveOptions = driveOptions;

        }
    }
}
