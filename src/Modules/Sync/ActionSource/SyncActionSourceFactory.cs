/*
 * Builds file and folder action sources. Each gets the shared ISyncActionFactory, file sources
 * also get the path sanitizer, and Local, Remote and SyncState are filled from the arguments.
 */
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.ActionSource
{
    public class SyncActionSourceFactory : ISyncActionSourceFactory
    {
        private readonly ISyncActionFactory _syncActionFactory;
        private readonly IPathSanitizerModule _pathSanitizerModule;

        public SyncActionSourceFactory(ISyncActionFactory syncActionFactory,
            IPathSanitizerModule pathSanitizerModule)
        {
            _syncActionFactory = syncActionFactory;
            _pathSanitizerModule = pathSanitizerModule;
        }

        /// <summary>
        /// All inputs default to null, so callers pass only what they have. A call with none of
        /// them still returns a source, but its GetSyncActions then throws ArgumentException.
        /// </summary>
        public IFileSyncActionSource CreateFileSyncAction(ILocalFileModel local = null,
            IRemoteFileModel remote = null, FileSyncStateModel syncState = null)
        {
            return new FileSyncActionSource(_syncActionFactory, _pathSanitizerModule) { Local = local, Remote = remote, SyncState = syncState };
        }

        public IFolderSyncActionSource CreateFolderSyncAction(ILocalFolderModel local = null,
            IRemoteFolderModel remote = null, FolderSyncStateModel syncState = null)
        {
            return new FolderSyncActionSource(_syncActionFactory) { Local = local, Remote = remote, SyncState = syncState };
        }
    }
}
