/*
 * Creates each kind of sync action from the models it acts on. Every method returns an
 * ISyncAction, and its parameters show which of local model, remote model and sync state that
 * action needs.
 */
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions
{
    public interface ISyncActionFactory
    {
        /// <summary>
        /// Delete actions take the item to delete plus its sync state, on either the local or the
        /// remote side.
        /// </summary>
        ISyncAction DeleteLocalFileSyncAction(ILocalFileModel localFile, FileSyncStateModel syncState);
        ISyncAction DeleteLocalFolderSyncAction(ILocalFolderModel local, FolderSyncStateModel syncState);
        ISyncAction DeleteRemoteFileSyncAction(IRemoteFileModel remoteFile, FileSyncStateModel syncState);
        ISyncAction DeleteRemoteFolderSyncAction(IRemoteFolderModel remote, FolderSyncStateModel syncState);
        /// <summary>
        /// CreateLocal methods take a remote model and CreateRemoteFolder takes a local one, none
        /// of them with a sync state.
        /// </summary>
        ISyncAction CreateLocalFileSyncAction(IRemoteFileModel remoteFile);
        ISyncAction CreateLocalFolderSyncAction(IRemoteFolderModel remoteFolder);
        ISyncAction CreateRemoteFolderSyncAction(ILocalFolderModel localFolder);
        /// <summary>
        /// Move actions take both file models and the sync state.
        /// </summary>
        ISyncAction MoveLocalFileSyncAction(ILocalFileModel localFile, IRemoteFileModel remoteFile, FileSyncStateModel syncState);
        ISyncAction MoveRemoteFileSyncAction(ILocalFileModel localFile, IRemoteFileModel remoteFile, FileSyncStateModel syncState);
        /// <summary>
        /// Reset actions take only the stored sync state.
        /// </summary>
        ISyncAction ResetSyncStateFileSyncAction(FileSyncStateModel syncState);
        ISyncAction ResetSyncStateFolderSyncAction(FolderSyncStateModel syncState);
        /// <summary>
        /// UpdateLocalFile takes both file models and the state, whereas UpdateRemoteFile takes
        /// only the local file and the state.
        /// </summary>
        ISyncAction UpdateLocalFileSyncAction(ILocalFileModel localFile, IRemoteFileModel remoteFile, FileSyncStateModel syncState);
        ISyncAction UpdateRemoteFileSyncAction(ILocalFileModel localFile, FileSyncStateModel syncState);
        /// <summary>
        /// Sync-state updates take the local and remote models but no existing state.
        /// </summary>
        ISyncAction UpdateSyncStateFileSyncAction(ILocalFileModel localFile, IRemoteFileModel remoteFile);
        ISyncAction UpdateSyncStateFolderSyncAction(ILocalFolderModel local, IRemoteFolderModel remote);
    }
}
