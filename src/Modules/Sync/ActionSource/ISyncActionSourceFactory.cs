/*
 * Builds file and folder action sources from a local model, a remote model and a sync state model.
 */
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.ActionSource
{
    public interface ISyncActionSourceFactory
    {
        /// <summary>
        /// Every parameter defaults to null, so callers may pass any subset, for example only a
        /// remote file model.
        /// </summary>
        IFileSyncActionSource CreateFileSyncAction(ILocalFileModel local = null, IRemoteFileModel remote = null, FileSyncStateModel syncState = null);
        IFolderSyncActionSource CreateFolderSyncAction(ILocalFolderModel local = null, IRemoteFolderModel remote = null, FolderSyncStateModel syncState = null);
    }
}
