/*
 * Drive file system formats; Unknown is the zero default value.
 */
namespace Lorvotia.Client.DesktopSync.Core.Configuration
{
    public enum DriveFormat
    {
        Unknown = 0,
        NTFS,
        APFS,
        HFS_Plus
    }
}
