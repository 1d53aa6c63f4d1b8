/*
 * Creates on the remote drive a folder that so far exists only locally, then records the pairing.
 * ProcessAsync sends the sanitized path segments to the file API under the configured DriveId and
 * feeds the returned browse data into the remote drive context. It then reads the local directory
 * id and adds a FolderSyncStateModel that links it with the FolderId from the response.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Options;

using NLog;

using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions.Folder
{
    public class CreateRemoteFolderSyncAction : ISyncAction
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IFileApiModule _fileApiModule;
        private readonly IFileSystemModule _fileSystemModule;
        private readonly IPathSanitizerModule _pathSanitizerModule;
        private readonly IOptions<SyncOptions> _syncOptions;

        private ILocalFolderModel _localFolder;

        public SyncActionPriority Priority { get { return SyncActionPriority.CreateFolder; } }
        /// <summary>
        /// Counts path parts by splitting FullName on every separator the file system module
        /// reports. A full name made of a drive root and two folder names gives 3, and a trailing
        /// separator adds an empty part that raises the count by one.
        /// </summary>
        public int TargetDepth { get { return _localFolder.FullName.Split(_fileSystemModule.DirectorySeparatorChars).Length; } }

        public CreateRemoteFolderSyncAction(IFileApiModule fileApiModule, IFileSystemModule fileSystemModule,
            IPathSanitizerModule pathSanitizerModule, IOptions<SyncOptions> syncOptions, ILocalFolderModel localFolder)
        {
            _fileApiModule = fileApiModule;
            _fileSystemModule = fileSystemModule;
            _pathSanitizerModule = pathSanitizerModule;
            _syncOptions = syncOptions;

            _localFolder = localFolder;
        }

        public async Task ProcessAsync(ISyncStateContext syncStateContext,
            IRemoteDriveContext remoteDriveContext, IFileSystemContext fileSystemContext,
            CancellationToken cancellationToken)
        {
            // Cancellation is checked only before the API call; once the remote folder exists, the
            // record is written unless a later step throws.
            if(cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException();

            _logger.Info($"Begin {this}");

            PathModel path = _pathSanitizerModule.GetPath(_localFolder);
            var response = await _fileApiModule.CreateFolder(_syncOptions.Value.DriveId, path.PathSegments);
            // The remote context is updated before the record is added, so the new remote folder
            // is already known there when the pairing appears.
            await remoteDriveContext.Update(new ImmutableRemoteFolderModel(response.Browse, true));

            // The local id is read from a DirectoryInfo built from the sanitized local path rather
            // than from the local model.
            var localFolderId = _fileSystemModule.GetDirectoryId(new DirectoryInfo(path.LocalFullName));

            var syncStateModel = new FolderSyncStateModel
            {
                Id = Guid.NewGuid(),
                Local_Id = localFolderId,
                Name = path.RelativePath,
                Remote_Id = response.FolderId,
            };

            lock(this)
            {
                syncStateContext.Add(syncStateModel);
            }

            _logger.Debug($"End {this}");
        }

        public override string ToString() => $"{nameof(CreateRemoteFolderSyncAction)}\n    Local: {{{_localFolder}}}";
    }
}
