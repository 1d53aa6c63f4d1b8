/*
 * Request body that completes an upload, naming the drive and upload IDs; ToString formats both
 * for logs.
 */
using System;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.Transfer.Model
{
    public class FinishUploadRequestModel
    {
        public Guid DriveId { get; set; }
        public Guid UploadId { get; set; }

        public override string ToString()
        {
            return $"{nameof(DriveId)}: {DriveId}, {nameof(UploadId)}: {UploadId}";
        }
    }
}
