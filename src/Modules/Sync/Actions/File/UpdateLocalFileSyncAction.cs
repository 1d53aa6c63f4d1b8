/*
 * Applies a completed download of a remote file to its local copy and records the result in the
 * sync state. ProcessAsync gets the download status from the transfer module and returns without
 * changes unless that status reports Completed. Only then does it check the local file, move the
 * downloaded temporary file into place and copy the remote timestamp onto the file. After that it
 * refreshes the file system context and writes the local and remote identifiers into a new or
 * existing sync state record. A call made before the download has completed does nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Lorvotia.Client.DesktopSync.Core.Exceptions;
using Lorvotia.Client.DesktopSync.Core.Extensions;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Transfer;
using Lorvotia.Client.DesktopSync.Core.Modules.Transfer.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions.File
{
    public class UpdateLocalFileSyncAction : ISyncAction
    {
        #region Fields

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IPathSanitizerModule _pathSanitizerModule;

        private readonly ITransferModule _transferModule;

        private readonly IFileSystemModule _fileSystemModule;

        private ILocalFileModel _localFile;

        private IRemoteFileModel _remoteFile;

        private FileSyncStateModel _syncState;
        #endregion

        #region Properties

        public SyncActionPriority Priority => SyncActionPriority.Transfer;

        public int TargetDepth => 0;
        #endregion

        #region Constructors

        public UpdateLocalFileSyncAction(
            IPathSanitizerModule pathSanitizerModule,
            ITransferModule transferModule,
            IFileSystemModule fileSystemModule,
            IRemoteFileModel remoteFile,
            ILocalFileModel localFile,
            FileSyncStateModel syncState
        )
        {
            this._pathSanitizerModule = pathSanitizerModule;
            this._transferModule = transferModule;
            this._fileSystemModule = fileSystemModule;
            this._remoteFile = remoteFile;
            this._localFile = localFile;
            this._syncState = syncState;
        }
        #endregion

        #region Methods

        public async Task ProcessAsync(
            ISyncStateContext syncStateContext,
            IRemoteDriveContext remoteDriveContext,
            IFileSystemContext fileSystemContext,
            CancellationToken cancellationToken
        )
        {
            if (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }

            // The status is read as AddDownload returns it, without awaiting; its Result decides
            // whether to go on, and its TempPath is the source of the move below.
            var downloadStatus = this._transferModule.AddDownload(this._remoteFile, this._localFile);
            _logger.Trace($"Waiting for download {downloadStatus}");

            // Can only continue if download is already completed
            if(downloadStatus.Result != DownloadStatusModel.ResultEnum.Completed)
            {
                return;
            }

            _logger.Info($"Begin {this}");

            // Validate local file data before continuing
            if (!ValidateFileState())
            {
                // This is thrown before the move, so when Compare rejects the local file, the
                // downloaded content is not moved onto it.
                throw new InvalidFileStateException();
            }

            // Move the temporary file containing the downloaded content to its destination
            this._fileSystemModule.MoveFile(downloadStatus.TempPath, this._localFile.FullName, true);

            // Update file timestamps to match the timestamps of the remote file
            await this._fileSystemModule.SetLastWriteTimeUtc(this._localFile.FullName, this._remoteFile.LastUpdatedUTC.ToDateTimeUtc());
            // Creation time is also set from the remote last-update time, so both timestamps on
            // disk equal the value stored below as the local and remote sync times.
            await this._fileSystemModule.SetCreationTimeUtc(this._localFile.FullName, this._remoteFile.LastUpdatedUTC.ToDateTimeUtc());

            // Retrieve updated file model and add it to the context
            ILocalFileModel localFile = this._fileSystemModule.GetFileModel(this._localFile.FullName);
            // The file model is read again after the move, so its Id, which is stored in Local_Id
            // below, describes the file now on disk rather than the model passed to the
            // constructor.
            await fileSystemContext.Update(localFile.FullName);

            // The relative path comes from the constructor's local file model, whose FullName is
            // the destination of the move above.
            var relativePath = this._pathSanitizerModule.GetPath(this._localFile);

            // When there is no record, a new one with a fresh Id is added to the context first and
            // then filled in by the same assignments that update an existing record in place.
            if(this._syncState == null)
            {
                this._syncState = new FileSyncStateModel {
                        Id = Guid.NewGuid()
                };
                syncStateContext.Add(this._syncState);
            }
            this._syncState.Name = relativePath.RelativePath;
            this._syncState.Local_Id = localFile.Id;
            // Both sync times take the remote last-update time, which matches the timestamps
            // written to the file above.
            this._syncState.Local_SyncTimeUtc = this._remoteFile.LastUpdatedUTC;
            this._syncState.Remote_FileId = this._remoteFile.Id;
            this._syncState.Remote_SyncTimeUtc = this._remoteFile.LastUpdatedUTC;
            this._syncState.Remote_FileVersionId = this._remoteFile.ActiveVersionId;

            _logger.Debug($"End {this}");
        }

        public override string ToString()
        {
            // Multi-line summary used in the Begin and End log messages.
            return $"{nameof(UpdateLocalFileSyncAction)} \n    Local: {{{this._localFile}}}, \n    Remote: {{{this._remoteFile}}},\n    SyncState: {{{this._syncState}}}";
        }

        /// <summary>
        /// Delegates to the file system module's Compare on the local file model; a false result
        /// makes ProcessAsync throw InvalidFileStateException.
        /// </summary>
        private bool ValidateFileState()
        {
            return this._fileSystemModule.Compare(this._localFile);
        }
        #endregion
    }
}
