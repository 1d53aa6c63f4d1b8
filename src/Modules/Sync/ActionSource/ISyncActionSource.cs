/*
 * Declares sources that each produce a sequence of sync actions; the folder and file variants also
 * expose the local model, remote model and stored sync state they work from.
 */
using System.Collections.Generic;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.ActionSource
{
    public interface ISyncActionSource
    {
        IEnumerable<ISyncAction> GetSyncActions();
    }

    /// <summary>
    /// The folder and file variants differ only in the model and state types they expose.
    /// </summary>
    public interface IFolderSyncActionSource : ISyncActionSource
    {
        ILocalFolderModel Local { get; }
        IRemoteFolderModel Remote { get; }
        FolderSyncStateModel SyncState { get; }
    }

    public interface IFileSyncActionSource : ISyncActionSource
    {
        ILocalFileModel Local { get; }
        IRemoteFileModel Remote { get; }
        FileSyncStateModel SyncState { get; }
    }
}
