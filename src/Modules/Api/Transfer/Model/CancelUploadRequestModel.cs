/*
 * Request body for cancelling an upload; the drive ID travels as TeamId, and ToString formats both
 * IDs for logs.
 */
using System;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.Transfer.Model
{
    public class CancelUploadRequestModel
    {
        public Guid UploadId { get; set; }
        public Guid TeamId { get; set; }

        public override string ToString()
        {
            return $"{nameof(UploadId)}: {UploadId}, {nameof(TeamId)}: {TeamId}";
        }
    }
}
