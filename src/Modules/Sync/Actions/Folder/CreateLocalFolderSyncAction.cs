/*
 * Creates a local directory for a remote folder that has no local counterpart, then records the
 * new pairing. ProcessAsync resolves the local path through the path sanitizer and creates the
 * directory. It then reports the directory to the file system context, reads its local id and adds
 * a new FolderSyncStateModel linking that id to the remote id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using NLog;

using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions.Folder
{
    public class CreateLocalFolderSyncAction : ISyncAction
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IFileSystemModule _fileSystemModule;
        private readonly IPathSanitizerModule _pathSanitizerModule;

        private IRemoteFolderModel _remoteFolder;

        public SyncActionPriority Priority { get { return SyncActionPriority.CreateFolder; } }
        /// <summary>
        /// Depth comes from the length of the remote folder's Path, not from the local path.
        /// </summary>
        public int TargetDepth { get { return _remoteFolder.Path.Length; } }

        public CreateLocalFolderSyncAction(IFileSystemModule fileSystemModule,
            IPathSanitizerModule pathSanitizerModule, IRemoteFolderModel remoteFolder)
        {
            _fileSystemModule = fileSystemModule;
            _pathSanitizerModule = pathSanitizerModule;

            _remoteFolder = remoteFolder;
        }

        public async Task ProcessAsync(ISyncStateContext syncStateContext,
            IRemoteDriveContext remoteDriveContext, IFileSystemContext fileSystemContext,
            CancellationToken cancellationToken)
        {
            // Cancellation is checked only here; once started, the directory creation and record
            // steps run without further checks.
            if(cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException();

            _logger.Info($"Begin {this}");

            PathModel path = _pathSanitizerModule.GetPath(_remoteFolder);

            var directory = _fileSystemModule.CreateDirectory(path.LocalFullName, false);

            // The directory must exist before its id is read below, and the context learns of it
            // before the record is added.
            await fileSystemContext.Update(directory.FullName);

            var localFolderId = _fileSystemModule.GetDirectoryId(directory);

            // A fresh Guid identifies the record, and Name holds the relative path from the
            // sanitizer rather than the remote folder's own name.
            var syncStateModel = new FolderSyncStateModel
            {
                Id = Guid.NewGuid(),
                Local_Id = localFolderId,
                Name = path.RelativePath,
                Remote_Id = _remoteFolder.Id,
            };

            syncStateContext.Add(syncStateModel);

            _logger.Debug($"End {this}");
        }

        public override string ToString() => $"{nameof(CreateLocalFolderSyncAction)}\n    Remote: {{{_remoteFolder}}}";
    }
}
