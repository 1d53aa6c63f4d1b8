/*
 * Deletes a file on the remote drive and removes its local traces. ProcessAsync calls the file API
 * with the configured drive id, the file id and its active version id. It then removes the file
 * from the remote drive context, stamped with the current UTC time, and removes the sync state.
 * Each step runs only after the one before it completes.
 */
using System.Threading.Tasks;
using System.Threading;
using System;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using System.Collections.Generic;
using NLog;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;
using Microsoft.Extensions.Options;
using Lorvotia.Client.DesktopSync.Core.Configuration;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions.File
{
    public class DeleteRemoteFileSyncAction : ISyncAction
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IFileApiModule _fileApiModule;

        private readonly IOptions<SyncOptions> _syncOptions;

        #region Input

        /// <summary>
        /// The remote file to delete. Its Id and ActiveVersionId go to the API call.
        /// </summary>
        private IRemoteFileModel _remoteFile;
        private FileSyncStateModel _syncState;

        #endregion

        #region ISyncAction
        public SyncActionPriority Priority => SyncActionPriority.DeleteFile;

        public int TargetDepth => 0;
        #endregion

        public DeleteRemoteFileSyncAction(IFileApiModule fileApiModule, IOptions<SyncOptions> syncOptions, IRemoteFileModel remoteFileModel, FileSyncStateModel syncState)
        {
            _fileApiModule = fileApiModule;

            _syncOptions = syncOptions;

            _remoteFile = remoteFileModel;
            _syncState = syncState;
        }

        public async Task ProcessAsync(ISyncStateContext syncStateContext, IRemoteDriveContext remoteDriveContext, IFileSystemContext fileSystemContext, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _logger.Info($"Begin {this}");

            // If the API call throws, neither the remote context nor the sync state changes, so
            // both still describe the file.
            await _fileApiModule.DeleteFile(_syncOptions.Value.DriveId, _remoteFile.Id, _remoteFile.ActiveVersionId);
            // The removal is stamped with DateTime.UtcNow at the moment the action runs, not with
            // a time taken from the remote file.
            await remoteDriveContext.Remove(_remoteFile, DateTime.UtcNow);
            syncStateContext.Remove(_syncState);

            _logger.Debug($"End {this}");
        }

        public override string ToString()
        {
            return $"{nameof(DeleteRemoteFileSyncAction)}\n" +
                   $"    Remote: {{{_remoteFile}}},\n" +
                   $"    SyncState: {{{_syncState}}}";
        }
    }
}
