/*
 * Deletes a folder on the remote drive and removes its sync state. TargetDepth is the number of
 * elements in the remote folder's Path. ProcessAsync gets the sanitized path from the remote
 * folder and sends the folder id and path segments, with the configured drive id, to the file API.
 * After that call completes, it removes the sync state and then removes the folder from the remote
 * drive context, stamped with the current UTC time.
 */
using System.Threading.Tasks;
using System.Threading;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Microsoft.Extensions.Options;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;
using NLog;
using System.Linq;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer;
using System;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions.Folder
{
    public class DeleteRemoteFolderSyncAction : ISyncAction
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private IFileApiModule _fileApiModule;
        private IPathSanitizerModule _pathSanitizerModule;
        private IOptions<SyncOptions> _syncOptions;

        #region Input

        /// <summary>
        /// The remote folder to delete. Its Id and its sanitized path segments identify it to the
        /// API.
        /// </summary>
        private IRemoteFolderModel _remoteFolder;
        private FolderSyncStateModel _syncState;

        #endregion

        #region ISyncAction
        public SyncActionPriority Priority => SyncActionPriority.DeleteFolder;

        /// <summary>
        /// This counts the elements of Path, so a folder whose Path holds Projects and 2024 has
        /// depth 2. Unlike the local delete, no string splitting is involved.
        /// </summary>
        public int TargetDepth => _remoteFolder.Path.Count();
        #endregion

        public DeleteRemoteFolderSyncAction(
            IFileApiModule fileApiModule,
            IPathSanitizerModule pathSanitizerModule,
            IOptions<SyncOptions> syncOptions,
            IRemoteFolderModel remoteFolder,
            FolderSyncStateModel syncState)
        {
            _fileApiModule = fileApiModule;
            _pathSanitizerModule = pathSanitizerModule;
            _syncOptions = syncOptions;

            _remoteFolder = remoteFolder;
            _syncState = syncState;
        }

        public async Task ProcessAsync(ISyncStateContext syncStateContext, IRemoteDriveContext remoteDriveContext, IFileSystemContext fileSystemContext, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _logger.Info($"Begin {this}");

            PathModel path = _pathSanitizerModule.GetPath(_remoteFolder);
            // If the API throws, the method leaves before either the sync state or the remote
            // context is changed.
            await _fileApiModule.DeleteFolder(_syncOptions.Value.DriveId, _remoteFolder.Id, path.PathSegments);
            syncStateContext.Remove(_syncState);
            // The sync state is removed before this update. If this call fails, the state is
            // already gone while the remote context still lists the folder.
            await remoteDriveContext.Remove(_remoteFolder, DateTime.UtcNow);

            _logger.Debug($"End {this}");
        }

        public override string ToString()
        {
            return $"{nameof(DeleteRemoteFolderSyncAction)}\n" +
                   $"    Remote: {{{_remoteFolder}}},\n" +
                   $"    SyncState: {{{_syncState}}}";
        }
    }
}
