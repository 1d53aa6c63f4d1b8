/*
 * Central constructor for every sync action. It holds the services the actions need, and each
 * method returns a new action instance given only the subset that action uses plus the models
 * passed in. Action sources call these methods while deciding. Nothing here runs an action or
 * keeps the created instances, so callers own them and decide when ProcessAsync is called.
 */
using Microsoft.Extensions.Options;

using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.Transfer;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions.File;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions.Folder;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Transfer;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions
{
    public class SyncActionFactory : ISyncActionFactory
    {
        /// <summary>
        /// Injected once and shared by every action this factory creates.
        /// </summary>
        private readonly IFileSystemModule _fileSystemModule;
        private readonly IPathSanitizerModule _pathSanitizerModule;
        private readonly IFileChangedCancellationTokenSourceFactory _fileChangedCancellationTokenSourceFactory;
        private readonly IFileApiModule _fileApiModule;
        private readonly ITransferModule _transferModule;
        private readonly ITransferApiModule _transferApiModule;
        private readonly IOptions<SyncOptions> _syncOptions;

        public SyncActionFactory(IFileSystemModule fileSystemModule, IPathSanitizerModule pathSanitizerModule,
            IFileChangedCancellationTokenSourceFactory fileChangedCancellationTokenSourceFactory,
            IFileApiModule fileApiModule,
            ITransferModule transferModule,
            ITransferApiModule transferApiModule, IOptions<SyncOptions> syncOptions)
        {
            _fileSystemModule = fileSystemModule;
            _pathSanitizerModule = pathSanitizerModule;
            _fileChangedCancellationTokenSourceFactory = fileChangedCancellationTokenSourceFactory;
            _fileApiModule = fileApiModule;
            _transferModule = transferModule;
            _transferApiModule = transferApiModule;
            _syncOptions = syncOptions;
        }

        public ISyncAction DeleteLocalFileSyncAction(ILocalFileModel localFile, FileSyncStateModel syncState)
        {
            // Local file deletion needs only the file system module and options; no API module is
            // passed.
            return new DeleteLocalFileSyncAction(_fileSystemModule, _syncOptions, localFile, syncState);
        }

        public ISyncAction DeleteRemoteFileSyncAction(IRemoteFileModel remoteFile, FileSyncStateModel syncState)
        {
            return new DeleteRemoteFileSyncAction(_fileApiModule, _syncOptions, remoteFile, syncState);
        }

        /// <summary>
        /// Both move actions get the local model, the remote model and the record; only the remote
        /// move also gets the API module and options.
        /// </summary>
        public ISyncAction MoveLocalFileSyncAction(ILocalFileModel localFile, IRemoteFileModel remoteFile, FileSyncStateModel syncState)
        {
            return new MoveLocalFileSyncAction(_fileSystemModule, _pathSanitizerModule, localFile, remoteFile, syncState);
        }

        public ISyncAction MoveRemoteFileSyncAction(ILocalFileModel localFile, IRemoteFileModel remoteFile, FileSyncStateModel syncState)
        {
            return new MoveRemoteFileSyncAction(_fileApiModule, _pathSanitizerModule, _syncOptions, localFile, remoteFile, syncState);
        }

        /// <summary>
        /// No record is passed; the file source picks this action when no record exists or right
        /// after a reset in the same batch.
        /// </summary>
        public ISyncAction CreateLocalFileSyncAction(IRemoteFileModel remoteFile)
        {
            return new CreateLocalFileSyncAction(_fileSystemModule, _pathSanitizerModule, _transferModule, remoteFile);
        }

        public ISyncAction UpdateLocalFileSyncAction(ILocalFileModel localFile, IRemoteFileModel remoteFile,
            FileSyncStateModel syncState)
        {
            // The action's constructor receives remoteFile before localFile, the reverse of this
            // method's parameter order.
            return new UpdateLocalFileSyncAction(_pathSanitizerModule, _transferModule, _fileSystemModule, remoteFile, localFile, syncState);
        }

        /// <summary>
        /// syncState may be null, because FileSyncActionSource passes null for a first upload and
        /// after a reset.
        /// </summary>
        public ISyncAction UpdateRemoteFileSyncAction(ILocalFileModel localFile, FileSyncStateModel syncState)
        {
            return new UpdateRemoteFileSyncAction(_transferApiModule, _pathSanitizerModule, _transferModule, _syncOptions, localFile, syncState);
        }

        public ISyncAction UpdateSyncStateFileSyncAction(ILocalFileModel localFile, IRemoteFileModel remoteFile)
        {
            // Takes both models but no record; the file source picks it only when no record
            // exists.
            return new UpdateSyncStateFileSyncAction(_pathSanitizerModule, localFile, remoteFile);
        }

        public ISyncAction ResetSyncStateFileSyncAction(FileSyncStateModel syncState)
        {
            // Reset actions get only the record they act on and no services.
            return new ResetSyncStateFileSyncAction(syncState);
        }

        public ISyncAction CreateLocalFolderSyncAction(IRemoteFolderModel remoteFolder)
        {
            return new CreateLocalFolderSyncAction(_fileSystemModule, _pathSanitizerModule, remoteFolder);
        }

        public ISyncAction CreateRemoteFolderSyncAction(ILocalFolderModel localFolder)
        {
            // Remote folder creation is the only folder action that needs the API module, file
            // system module and options together, since it calls the file API and then reads the
            // local directory id.
            return new CreateRemoteFolderSyncAction(_fileApiModule, _fileSystemModule, _pathSanitizerModule, _syncOptions, localFolder);
        }

        public ISyncAction DeleteLocalFolderSyncAction(ILocalFolderModel local, FolderSyncStateModel syncState)
        {
            // Local folder deletion gets only the file system module.
            return new DeleteLocalFolderSyncAction(_fileSystemModule, local, syncState);
        }

        public ISyncAction DeleteRemoteFolderSyncAction(IRemoteFolderModel remote, FolderSyncStateModel syncState)
        {
            return new DeleteRemoteFolderSyncAction(_fileApiModule, _pathSanitizerModule, _syncOptions, remote, syncState);
        }

        public ISyncAction UpdateSyncStateFolderSyncAction(ILocalFolderModel local, IRemoteFolderModel remote)
        {
            // Pairing a folder also gets the file system module, unlike the file variant, which
            // gets only the sanitizer.
            return new UpdateSyncStateFolderSyncAction(_fileSystemModule, _pathSanitizerModule, local, remote);
        }

        public ISyncAction ResetSyncStateFolderSyncAction(FolderSyncStateModel syncState)
        {
            return new ResetSyncStateFolderSyncAction(syncState);
        }
    }
}
