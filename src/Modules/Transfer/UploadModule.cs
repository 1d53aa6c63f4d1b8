/*
 * Performs one queued upload. It resolves the file's sanitized path and checks that the file still
 * matches the queued model, then reads the file into memory. Next it asks the transfer API to
 * prepare an upload for that path and sends the bytes to S3 with the temporary credentials
 * returned. A mismatch marks the status Failed and returns without throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using NLog;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.Transfer;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.Transfer.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Aws;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Transfer.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Transfer
{
    public class UploadModule : IUploadModule
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IFileSystemModule _fileSystemModule;
        private readonly IPathSanitizerModule _pathSanitizerModule;
        private readonly ITransferApiModule _transferApiModule;
        private readonly IS3Module _s3Module;
        private readonly IFileChangedCancellationTokenSourceFactory _fileChangedCancellationTokenSourceFactory;
        private readonly IOptions<SyncOptions> _syncOptions;

        public UploadModule(
            IFileSystemModule fileSystemModule,
            IPathSanitizerModule pathSanitizerModule,
            IFileChangedCancellationTokenSourceFactory fileChangedCancellationTokenSourceFactory,
            ITransferApiModule transferApiModule,
            IS3Module s3Module,
            IOptions<SyncOptions> syncOptions
        )
        {
            _transferApiModule = transferApiModule;
            _s3Module = s3Module;
            _fileSystemModule = fileSystemModule;
            _pathSanitizerModule = pathSanitizerModule;
            _fileChangedCancellationTokenSourceFactory = fileChangedCancellationTokenSourceFactory;
            _syncOptions = syncOptions;
        }

        /// <summary>
        /// Stores the file's content for a prepared upload and records its id; the caller finishes
        /// the upload. On any failure a prepared upload is cancelled and the status marked Failed.
        /// </summary>
        public async Task Upload(UploadQueueModel upload, CancellationToken cancellationToken)
        {
            _logger.Info($"Begin {nameof(Upload)} {upload}");
            PrepareUploadResponseModel prepareUpload = null;

            try
            {
                // The sanitizer's LocalFullName is what the change watcher is given, while the
                // file is opened by upload.Local.FullName.
                PathModel path = _pathSanitizerModule.GetPath(upload.Local);

                // The file watcher token cancels the transfer when the local file changes during
                // the upload.
                using (IFileChangedCancellationTokenSource fileChangedCancellationTokenSource = _fileChangedCancellationTokenSourceFactory.Create(path.LocalFullName))
                using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, upload.CTS.Token, fileChangedCancellationTokenSource.Token))
                {
                    // Compare decides whether the file on disk still matches the queued model.
                    // When it does not, no upload has been prepared yet, so there is nothing to
                    // cancel.
                    if (!_fileSystemModule.Compare(upload.Local))
                    {
                        upload.Status.Result = UploadStatusModel.ResultEnum.Failed;
                        _logger.Info($"End {nameof(Upload)} {upload}");
                        return;
                    }

                    byte[] content;
                    // FileShare.ReadWrite lets other writers keep the file open while it is
                    // copied.
                    using (var stream = _fileSystemModule.Open(upload.Local.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var memoryStream = new MemoryStream())
                    {
                        await stream.CopyToAsync(memoryStream, cts.Token);
                        // The whole file is held as one array in memory, so memory use grows with
                        // file size.
                        content = memoryStream.ToArray();
                    }

                    // The path segments are split into folders and a file name. For example,
                    // [Docs, Reports, a.txt] gives folders [Docs, Reports] and the name a.txt.
                    prepareUpload = await _transferApiModule.PrepareUpload(_syncOptions.Value.DriveId, path.PathSegments.SkipLast(1).ToArray(), path.PathSegments.Last());

                    // ArraySegment wraps the whole array; the bucket, key and session credentials
                    // all come from the prepare response.
                    await _s3Module.Upload(new ArraySegment<byte>(content), prepareUpload.Bucket, prepareUpload.ObjectKey, prepareUpload.AccessKeyId, prepareUpload.SecretAccessKey, prepareUpload.SessionToken, prepareUpload.AWSRegion, cts.Token);

                    upload.Status.UploadId = prepareUpload.UploadId;
                    upload.Status.Result = UploadStatusModel.ResultEnum.Completed;
                    _logger.Info($"End {nameof(Upload)} {upload}");
                }
            }
            catch (Exception)
            {
                // Exceptions of any kind, cancellations included, end up here.
                upload.Status.Result = UploadStatusModel.ResultEnum.Failed;
                _logger.Info($"End {nameof(Upload)} {upload}");
                // Only an upload that was prepared has something on the server to cancel; failures
                // before PrepareUpload returned skip this call.
                if (prepareUpload != null)
                {
                    await _transferApiModule.CancelUpload(_syncOptions.Value.DriveId, prepareUpload.UploadId);
                }
                // Rethrown after the cleanup, so the worker loop in TransferModule logs the
                // failure.
                throw;
            }
        }
    }
}
