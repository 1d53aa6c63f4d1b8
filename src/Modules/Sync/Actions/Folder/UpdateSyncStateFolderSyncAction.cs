/*
 * Records that a local folder and a remote folder belong together by adding a new folder sync
 * state. ProcessAsync reads the local directory's identifier through the file system module and
 * gets the relative path from the local folder's full name. It pairs these with the remote
 * folder's Id in a new record that has its own Guid. No files or folders are created, moved or
 * deleted, and no call needs awaiting, so the method returns a completed task.
 */
using System.Threading.Tasks;
using System.Threading;
using System;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using NLog;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer;
using System.IO;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions.Folder
{
    public class UpdateSyncStateFolderSyncAction : ISyncAction
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IFileSystemModule _fileSystemModule;

        private readonly IPathSanitizerModule _pathSanitizerModule;

        #region Input

        /// <summary>
        /// The local folder. Its FullName provides both the directory identifier and the stored
        /// relative name.
        /// </summary>
        private ILocalFolderModel _localFolder;
        /// <summary>
        /// The remote folder. Only its Id is stored, as Remote_Id.
        /// </summary>
        private IRemoteFolderModel _remoteFolder;

        #endregion

        public UpdateSyncStateFolderSyncAction(
            IFileSystemModule fileSystemModule,
            IPathSanitizerModule pathSanitizerModule,
            ILocalFolderModel localFolder,
            IRemoteFolderModel remoteFolder)
        {
            _fileSystemModule = fileSystemModule;

            _pathSanitizerModule = pathSanitizerModule;

            _localFolder = localFolder;
            _remoteFolder = remoteFolder;
        }

        public SyncActionPriority Priority => SyncActionPriority.Maintenance;

        public int TargetDepth => 0;

        public Task ProcessAsync(ISyncStateContext syncStateContext, IRemoteDriveContext remoteDriveContext, IFileSystemContext fileSystemContext, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _logger.Info($"Begin {this}");

            // The local id comes from the directory on disk through a new DirectoryInfo, not from
            // the folder model, so the directory should exist when this runs.
            string localId = _fileSystemModule.GetDirectoryId(new DirectoryInfo(_localFolder.FullName));

            // This overload takes the full path as a string, and RelativePath becomes the record's
            // Name.
            PathModel path = _pathSanitizerModule.GetPath(_localFolder.FullName);

            // The record gets a fresh Guid each time this runs, and the local id, relative name
            // and remote id are written into it exactly as read above.
            var syncState = new FolderSyncStateModel
            {
                Id = Guid.NewGuid(),
                Local_Id = localId,
                Name = path.RelativePath,
                Remote_Id = _remoteFolder.Id,
            };

            // The record is added to the context without first looking for an existing record for
            // the same pair.
            syncStateContext.Add(syncState);

            _logger.Debug($"End {this}");

            return Task.CompletedTask;
        }

        public override string ToString()
        {
            return $"{nameof(UpdateSyncStateFolderSyncAction)} \n" +
                   $"    Local: {{{_localFolder}}}, \n" +
                   $"    Remote: {{{_remoteFolder}}}";
        }
    }
}
