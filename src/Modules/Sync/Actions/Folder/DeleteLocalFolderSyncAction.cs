/*
 * Deletes a local folder and removes its sync state. TargetDepth gives the folder's nesting level,
 * found by splitting its full path on the module's separator characters. ProcessAsync stops
 * quietly when TryDeleteDirectory fails, which leaves the state in place. After a successful
 * delete, it refreshes the file system context for the path and then removes the sync state.
 */
using System.Threading.Tasks;
using System.Threading;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;

using NLog;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions.Folder
{
    public class DeleteLocalFolderSyncAction : ISyncAction
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private IFileSystemModule _fileSystemModule;

        #region Input

        private ILocalFolderModel _localFolder;
        private FolderSyncStateModel _syncState;

        #endregion

        #region ISyncAction
        public SyncActionPriority Priority => SyncActionPriority.DeleteFolder;

        /// <summary>
        /// This counts path segments, including the drive part. With '\' as the separator,
        /// C:\Sync\Docs splits into C:, Sync and Docs, giving 3. A trailing separator adds an empty
        /// segment, so C:\Sync\Docs\ gives 4.
        /// </summary>
        public int TargetDepth => _localFolder.FullName.Split(_fileSystemModule.DirectorySeparatorChars).Length;
        #endregion

        public DeleteLocalFolderSyncAction(IFileSystemModule fileSystemModule, ILocalFolderModel localFolder, FolderSyncStateModel syncState)
        {
            _fileSystemModule = fileSystemModule;

            _localFolder = localFolder;
            _syncState = syncState;
        }

        public async Task ProcessAsync(ISyncStateContext syncStateContext, IRemoteDriveContext remoteDriveContext, IFileSystemContext fileSystemContext, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _logger.Info($"Begin {this}");

            // A false result returns without logging an end message and without removing the sync
            // state.
            if (!_fileSystemModule.TryDeleteDirectory(_localFolder.FullName, false))
            {
                return;
            }

            // The context is refreshed and the record removed only after the directory is gone.
            await fileSystemContext.Update(_localFolder.FullName);
            syncStateContext.Remove(_syncState);

            _logger.Debug($"End {this}");
        }

        public override string ToString()
        {
            return $"{nameof(DeleteLocalFolderSyncAction)}\n" +
                   $"    Local: {{{_localFolder}}},\n" +
                   $"    SyncState: {{{_syncState}}}";
        }
    }
}
