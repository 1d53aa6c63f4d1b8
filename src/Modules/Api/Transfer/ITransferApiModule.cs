/*
 * Transfer contract: prepare an upload for a path and file name, finish or cancel an upload by its
 * ID, and fetch download details for a file version. Only FileDownload accepts a cancellation
 * token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.Transfer.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.Transfer
{
    public interface ITransferApiModule
    {
        Task<FinishUploadResponseModel> FinishUpload(Guid driveId, Guid uploadId);

        Task<PrepareUploadResponseModel> PrepareUpload(Guid driveId, string[] path, string fileName);

        Task<FileDownloadResponseModel> FileDownload(Guid driveId, Guid fileVersionId,
            CancellationToken cancellationToken);

        Task CancelUpload(Guid driveId, Guid uploadId);
    }
}
