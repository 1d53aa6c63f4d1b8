/*
 * Completes the upload of a local file to the remote drive and records the result in the sync
 * state. ProcessAsync asks the transfer module for the file's upload status and returns without
 * changes unless an upload id exists and the upload reports Completed. It then finalizes the
 * upload through the transfer API for the configured drive and puts the resulting remote file into
 * the remote drive context. Finally it fills a new or existing sync state record with the local
 * file's identifiers and with the identifiers and time returned by the API.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using NLog;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Exceptions;
using Lorvotia.Client.DesktopSync.Core.Extensions;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.Transfer;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.Transfer.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Transfer;
using Lorvotia.Client.DesktopSync.Core.Modules.Transfer.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions.File
{
    public class UpdateRemoteFileSyncAction : ISyncAction
    {
        #region Fields

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly ITransferApiModule _transferApiModule;

        private readonly IPathSanitizerModule _pathSanitizerModule;

        private readonly ITransferModule _transferModule;

        private readonly IOptions<SyncOptions> _syncOptions;

        private ILocalFileModel _localFile;

        private FileSyncStateModel _syncState;
        #endregion

        #region Properties
        public SyncActionPriority Priority => SyncActionPriority.Transfer;

        public int TargetDepth => 0;
        #endregion

        #region Constructors

        public UpdateRemoteFileSyncAction(
            ITransferApiModule transferApiModule,
            IPathSanitizerModule pathSanitizerModule,
            ITransferModule transferModule,
            IOptions<SyncOptions> syncOptions,
            ILocalFileModel localFile,
            FileSyncStateModel syncState
        )
        {
            this._transferApiModule = transferApiModule;
            this._pathSanitizerModule = pathSanitizerModule;
            this._transferModule = transferModule;
            this._syncOptions = syncOptions;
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

            // The status is used as AddUpload returns it, without awaiting.
            var uploadStatus = this._transferModule.AddUpload(this._localFile);
            _logger.Trace($"Waiting for upload {uploadStatus}");

            // Can only continue if upload is already completed
            if (uploadStatus ?.UploadId == null || uploadStatus.Result != UploadStatusModel.ResultEnum.Completed)
            {
                // Because of the null-conditional, a null status also takes this branch, so the
                // UploadId cast below only runs on a non-null value.
                return;
            }

            _logger.Info($"Begin {this}");

            // Finish the file upload
            FinishUploadResponseModel response = await this._transferApiModule.FinishUpload(this._syncOptions.Value.DriveId, (Guid)uploadStatus.UploadId);

            // Update the context with the uploaded file
            await remoteDriveContext.Update(new ImmutableRemoteFileModel(response, true));

            // Store the actual action that was performed in the database
            if (this._syncState == null)
            {
                // A missing record is created with a fresh Id and added to the context before its
                // fields are set; an existing record is updated in place.
                this._syncState = new FileSyncStateModel { Id = Guid.NewGuid() };
                syncStateContext.Add(this._syncState);
            }

            // The record's Name is derived from the local file's full name under the sync root.
            var relativePath = this._pathSanitizerModule.GetPath(this._localFile);

            this._syncState.Name = relativePath.RelativePath;
            this._syncState.Local_Id = this._localFile.Id;
            // The local sync time is the local file's own last-update time, while the remote id,
            // version and time all come from the finish-upload response.
            this._syncState.Local_SyncTimeUtc = this._localFile.LastUpdatedUTC;
            this._syncState.Remote_FileId = response.FileId;
            // The response's CreationDate is stored as the remote sync time through a uint cast.
            this._syncState.Remote_SyncTimeUtc = (uint)response.CreationDate;
            this._syncState.Remote_FileVersionId = response.FileVersionId;

            _logger.Debug($"End {this}");
        }

        public override string ToString()
        {
            // Summary used in the Begin and End log messages.
            return $"{nameof(UpdateRemoteFileSyncAction)}\n    Local: {{{this._localFile}}}\n    SyncState: {{{this._syncState}}}";
        }
        #endregion
    }
}
