/*
 * Downloads a remote file's active version into a fresh temporary path. It resolves the local
 * path, then links cancellation from three sources: the caller, the download item and a source
 * built for the local file. It checks the local file state and asks the transfer API where the
 * object is stored and for temporary credentials. Then it streams the object to the temp file
 * through the S3 module. On success the temp path and a Completed result are written to the
 * download's status. On any exception the temp file is deleted, the status is set to Failed and an
 * exception is thrown again, so callers get both the status and the error.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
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

    public class DownloadModule : IDownloadModule
    {
        /// <summary>
        /// Static, so one logger is shared by every instance of this class.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IFileSystemModule _fileSystemModule;
        private readonly IPathSanitizerModule _pathSanitizerModule;
        private readonly ITransferApiModule _transferApiModule;
        private readonly IS3Module _s3Module;
        private readonly IFileChangedCancellationTokenSourceFactory _fileChangedCancellationTokenSourceFactory;

        private readonly IOptions<SyncOptions> _syncOptions;
        
        public DownloadModule(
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

        public async Task Download(DownloadQueueModel download, CancellationToken cancellationToken)
        {
            // The temp path is taken before the try block so that every catch block can delete the
            // same file.
            string tempPath = _pathSanitizerModule.GetNewTempPath();
            _logger.Info($"Begin {nameof(Download)} {download}");

            try
            {
                PathModel path = _pathSanitizerModule.GetPath(download.Remote);

                // Cancelling any of the three tokens cancels cts: the caller's token,
                // download.CTS, or the source the factory builds for the local file. Both sources
                // are disposed when the block exits, including when it exits by exception.
                using (IFileChangedCancellationTokenSource fileChangedCancellationTokenSource = _fileChangedCancellationTokenSourceFactory.Create(path.LocalFullName))
                using (CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, download.CTS.Token, fileChangedCancellationTokenSource.Token))
                {
                    // Validation runs before the temp directory is created or the API is called. A
                    // failed check returns quietly with a Failed status and throws nothing.
                    if (!ValidateFileState(download))
                    {
                        download.Status.Result = DownloadStatusModel.ResultEnum.Failed;
                        _logger.Info($"End {nameof(Download)} {download}");
                        return;
                    }

                    _fileSystemModule.CreateDirectoryFromFileName(tempPath, true);

                    // The request uses the configured drive id and the remote's active version id.
                    // The response carries the bucket, the object key, temporary credentials and
                    // the region that the S3 call below needs.
                    FileDownloadResponseModel fileDownload = await _transferApiModule.FileDownload(_syncOptions.Value.DriveId, download.Remote.ActiveVersionId, cts.Token);

                    // The progress callback only writes debug log lines. It does not change the
                    // status.
                    await _s3Module.Download(tempPath, fileDownload.Bucket, fileDownload.ObjectKey, fileDownload.AccessKeyId, fileDownload.SecretAccessKey, fileDownload.SessionToken, fileDownload.AWSRegion, (e) =>
                    {
                        _logger.Debug($"download {download.Remote} {e.TransferredBytes}/{e.TotalBytes}");
                    }, cts.Token);
                    
                    // TempPath is recorded only after the S3 download finishes, so a Completed
                    // status always comes with a filled temp file.
                    download.Status.TempPath = tempPath;
                    download.Status.Result = DownloadStatusModel.ResultEnum.Completed;
                    _logger.Info($"End {nameof(Download)} {download}");
                }
            }
            catch (AmazonServiceException e) when (e.InnerException is OperationCanceledException)
            {
                _fileSystemModule.TryDeleteFile(tempPath);
                download.Status.Result = DownloadStatusModel.ResultEnum.Failed;
                _logger.Info($"End {nameof(Download)} {download}");
                throw e.InnerException;
            }
            catch (ArgumentException e) when (e.Source.Equals("System.IO.FileSystem.Watcher"))
            {
                _fileSystemModule.TryDeleteFile(tempPath);
                download.Status.Result = DownloadStatusModel.ResultEnum.Failed;
                _logger.Info($"End {nameof(Download)} {download}");
                throw new IOException(e.Message, e);
            }
            catch (Exception)
            {
                _fileSystemModule.TryDeleteFile(tempPath);
                download.Status.Result = DownloadStatusModel.ResultEnum.Failed;
                _logger.Info($"End {nameof(Download)} {download}");
                throw;
            }
        }

        /// <summary>
        /// The check passes the local side of the queue item to the file system module's Compare. A
        /// false result makes Download mark the item Failed without touching the network.
        /// </summary>
        private bool ValidateFileState(DownloadQueueModel download)
        {
            return _fileSystemModule.Compare(download.Local);
        }
    }
}
