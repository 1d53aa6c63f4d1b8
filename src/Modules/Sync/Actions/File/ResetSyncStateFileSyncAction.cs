/*
 * Discards a single file sync state record without touching the local disk or the remote drive.
 * ProcessAsync removes the record from the sync state context and returns an already completed
 * task, since no step needs to be awaited. Its Maintenance priority places it in a different group
 * from transfer, move and delete actions.
 */
using System.Threading.Tasks;
using System.Threading;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using NLog;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions.File
{
    public class ResetSyncStateFileSyncAction : ISyncAction
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        #region Input

        /// <summary>
        /// The record to remove. It is passed to the context's Remove method exactly as it was
        /// supplied.
        /// </summary>
        private FileSyncStateModel _syncState;

        #endregion

        #region ISyncAction
        public SyncActionPriority Priority => SyncActionPriority.Maintenance;

        public int TargetDepth => 0;
        #endregion

        public ResetSyncStateFileSyncAction(FileSyncStateModel syncState)
        {
            _syncState = syncState;
        }

        public Task ProcessAsync(ISyncStateContext syncStateContext, IRemoteDriveContext remoteDriveContext, IFileSystemContext fileSystemContext, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _logger.Info($"Begin {this}");

            // Only the state record goes. The file it describes stays on disk and remotely.
            syncStateContext.Remove(_syncState);

            _logger.Debug($"End {this}");

            return Task.CompletedTask;
        }

        public override string ToString()
        {
            return $"{nameof(ResetSyncStateFileSyncAction)}\n" +
                   $"    SyncState: {{{_syncState}}}";
        }
    }
}
