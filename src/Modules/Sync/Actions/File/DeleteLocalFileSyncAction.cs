/*
 * Deletes a local file and removes its sync state. ProcessAsync first checks the file through the
 * file system module's Compare and throws InvalidFileStateException when the check fails. If
 * TryDeleteFile reports failure, it returns early and the sync state stays in place. After a
 * successful delete, the sync state is removed and the file system context is updated for the
 * deleted path.
 */
using System.Threading.Tasks;
using System.Threading;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;
using Lorvotia.Client.DesktopSync.Core.Exceptions;
using Microsoft.Extensions.Options;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using System.Collections.Generic;
using NLog;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions.File
{
    public class DeleteLocalFileSyncAction : ISyncAction
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IFileSystemModule _fileSystemModule;

        private readonly IOptions<SyncOptions> _syncOptions;

        #region Input

        /// <summary>
        /// The local file to delete. It is passed to Compare before deletion, and its FullName is
        /// the path that gets deleted and refreshed.
        /// </summary>
        private ILocalFileModel _localFile;
        private FileSyncStateModel _syncState;

        #endregion

        #region ISyncAction

        public SyncActionPriority Priority => SyncActionPriority.DeleteFile;

        public int TargetDepth => 0;
        #endregion

        public DeleteLocalFileSyncAction(IFileSystemModule fileSystemModule, IOptions<SyncOptions> syncOptions, ILocalFileModel localFile, FileSyncStateModel syncState)
        {
            _fileSystemModule = fileSystemModule;

            _syncOptions = syncOptions;

            _localFile = localFile;
            _syncState = syncState;
        }

        public async Task ProcessAsync(ISyncStateContext syncStateContext, IRemoteDriveContext remoteDriveContext, IFileSystemContext fileSystemContext, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _logger.Info($"Begin {this}");

            // When Compare returns false, the method throws before touching the disk, so no file
            // is deleted and no state changes.
            if (!ValidateFileState())
            {
                throw new InvalidFileStateException();
            }

            // A false result ends the action quietly. The sync state is kept, and the end message
            // is logged at Info rather than Debug.
            if (!_fileSystemModule.TryDeleteFile(_localFile.FullName))
            {
                _logger.Info($"End {this}");
                return;
            }

            // The record is removed only after the delete succeeds, so the state never drops a
            // file that is still on disk.
            syncStateContext.Remove(_syncState);
            await fileSystemContext.Update(_localFile.FullName);

            _logger.Debug($"End {this}");
        }

        public override string ToString()
        {
            return $"{nameof(DeleteLocalFileSyncAction)}\n" +
                   $"    Local: {{{_localFile}}},\n" +
                   $"    SyncState: {{{_syncState}}}";
        }

        /// <summary>
        /// True when the file system module's Compare accepts the stored local model. ProcessAsync
        /// treats false as a reason to abort.
        /// </summary>
        private bool ValidateFileState()
        {
            return _fileSystemModule.Compare(_localFile);
        }
    }
}
