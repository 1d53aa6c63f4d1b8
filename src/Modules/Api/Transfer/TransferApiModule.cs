/*
 * Wraps the upload and download endpoints under /transfer/v2/ on top of the shared API module, and
 * logs the start and end of each call at trace level. PrepareUpload returns an upload ID along
 * with storage credentials, and FinishUpload and CancelUpload each take an upload ID. FileDownload
 * fetches credentials and an object key for one file version. Only FileDownload accepts a
 * cancellation token; the upload calls pass none. No status is caught here, so any non-200 reply
 * surfaces as RequestFailedException.
 */
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.Transfer.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.Transfer
{
    public class TransferApiModule : ITransferApiModule
    {
        private readonly IApiModule _apiModule;
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public TransferApiModule(IApiModule apiModule)
        {
            _apiModule = apiModule;
        }

        public async Task<PrepareUploadResponseModel> PrepareUpload(Guid driveId, string[] path, string fileName)
        {
            _logger.Trace($"Begin {nameof(TransferApiModule)}.{nameof(PrepareUpload)} {nameof(driveId)}:{driveId}, {nameof(path)}:{path}, {nameof(fileName)}:{fileName}");
            // The drive ID is also sent as the destination folder ID. The location comes from path
            // and the name from fileName, and the model's converter normalizes both to the remote
            // form.
            var requestModel = new PrepareUploadRequestModel
            {
                DriveId = driveId,
                DestinationFolderId = driveId,
                Path = path,
                Name = fileName,
            };
            var response = await _apiModule.Post<PrepareUploadResponseModel>(GetPath("/prepareupload"), requestModel);
            _logger.Trace($"End {nameof(TransferApiModule)}.{nameof(PrepareUpload)}");
            return response;
        }

        public async Task<FinishUploadResponseModel> FinishUpload(Guid driveId, Guid uploadId)
        {
            _logger.Trace($"Begin {nameof(TransferApiModule)}.{nameof(FinishUpload)} {nameof(driveId)}:{driveId}, {nameof(uploadId)}:{uploadId}");
            // This body names the drive DriveId, whereas the cancel body names it TeamId.
            var requestModel = new FinishUploadRequestModel
            {
                DriveId = driveId,
                UploadId = uploadId
            };
            var response = await _apiModule.Post<FinishUploadResponseModel>(GetPath("/finishupload"), requestModel);
            _logger.Trace($"End {nameof(TransferApiModule)}.{nameof(FinishUpload)}");
            return response;
        }

        public async Task CancelUpload(Guid driveId, Guid uploadId)
        {
            _logger.Trace($"Begin {nameof(TransferApiModule)}.{nameof(CancelUpload)} {nameof(driveId)}:{driveId}, {nameof(uploadId)}:{uploadId}");
            var requestModel = new CancelUploadRequestModel
            {
                TeamId = driveId,
                UploadId = uploadId
            };
            await _apiModule.Post(GetPath("/cancelupload"), requestModel);
            _logger.Trace($"End {nameof(TransferApiModule)}.{nameof(CancelUpload)}");
        }

        public async Task<FileDownloadResponseModel> FileDownload(Guid driveId, Guid fileVersionId, CancellationToken cancellationToken)
        {
            _logger.Trace($"Begin {nameof(TransferApiModule)}.{nameof(FileDownload)} {nameof(driveId)}:{driveId}, {nameof(fileVersionId)}:{fileVersionId}");
            var response = await _apiModule.Get<FileDownloadResponseModel>(GetPath($"/filedownload/{driveId}/{fileVersionId}"), cancellationToken);
            _logger.Trace($"End {nameof(TransferApiModule)}.{nameof(FileDownload)}");
            return response;
        }

        private string GetPath(string path)
        {
            // Example: "/prepareupload" and "prepareupload" both become
            // "/transfer/v2/prepareupload".
            return $"/transfer/v2/{path.TrimStart('/')}";
        }
    }
}
