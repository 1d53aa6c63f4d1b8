using System;
using System.IO;
using System.Text;

namespace Lorvotia.Client.DesktopSync.Core.Configuration
{
    public class DriveOptions
    {
        public DriveFormat DriveFormat { get; set; }

        /// <summary>
        /// Normalization form applied to local file system paths when comparing with remote paths.
        /// </summary>
        public NormalizationForm? LocalPathNormalizationForm { get; set; }

        /// <summary>
        /// Normalization form applied to remote paths when comparing with local file system paths.
        /// </summary>
        public NormalizationForm? RemotePathNormalizationForm { get; set; }

        /// <summary>
        /// Only APFS and HFS_Plus set normalisation forms. For NTFS, both forms keep whatever value
        /// they already had.
        /// </summary>
        public void Update(DriveInfo drive)
        {
            DriveFormat = GetDriveFormat(drive);

            switch (DriveFormat)
            {
                // Observed that APFS has strange UTF-8 filesystem encoding
                // which we normalize to NFD before comparing to NFC paths.
                case DriveFormat.APFS:
                case DriveFormat.HFS_Plus:
                    // Local paths become NFD and remote paths NFC before comparison.
                    LocalPathNormalizationForm = NormalizationForm.FormD;
                    RemotePathNormalizationForm = NormalizationForm.FormC;
                    break;
            }

        }

        private static DriveFormat GetDriveFormat(DriveInfo drive)
        {
            // A null drive gives a null switch value, falls to default and throws below.
            switch (drive?.DriveFormat.ToLower())
            {
                case "ntfs":
                    return DriveFormat.NTFS;

                case "apfs":
                    return DriveFormat.APFS;

                default:
                    // Matched by prefix, so any format name starting with "hfs" counts as
                    // HFS_Plus.
                    if (drive?.DriveFormat.StartsWith("hfs", StringComparison.OrdinalIgnoreCase) == true)
                        return DriveFormat.HFS_Plus;

                    break;
            }

            // Any format other than NTFS, APFS or HFS throws, so Update never completes for it.
            throw new Exception($"Unsupported drive format {drive?.DriveFormat}");
        }
    }
}
