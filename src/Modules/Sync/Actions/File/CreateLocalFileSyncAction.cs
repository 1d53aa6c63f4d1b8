/*
 * Creates a remote file on the local disk and records it as synced. ProcessAsync gets the local
 * path from the remote model, creates the parent directory and the file, and sets the file's times
 * from the remote LastUpdatedUTC. It then refreshes the file system context, adds a new file sync
 * state and passes both file models to the transfer module. If any step after the file exists
 * fails, the file is deleted again and the exception is rethrown.
 */
using System.Threading.Tasks;
using System.Threading;
using Lorvotia.Client.DesktopSync.Core.Extensions;
using System;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using NLog;
using System.IO;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;
using Lorvotia.Client.DesktopSync.Core.Modules.Transfer;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions.File
{
    public class CreateLocalFileSyncAction : ISyncAction
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IFileSystemModule _fileSystemModule;

        private readonly IPathSanitizerModule _pathSanitizerModule;

        private readonly ITransferModule _transferModule;

        #region Input

        /// <summary>
        /// The remote file to reproduce locally. Its Id and LastUpdatedUTC feed both the local
        /// timestamps and the new sync state.
        /// </summary>
        private IRemoteFileModel _remoteFile;

        #endregion

        #region ISyncAction
        public SyncActionPriority Priority => SyncActionPriority.Transfer;

        public int TargetDepth => 0;
        #endregion

        public CreateLocalFileSyncAction(IFileSystemModule fileSystemModule, IPathSanitizerModule pathSanitizerModule, ITransferModule transferModule, IRemoteFileModel remoteFile)
        {
            _fileSystemModule = fileSystemModule;

            _pathSanitizerModule = pathSanitizerModule;

            _transferModule = transferModule;

            _remoteFile = remoteFile;
        }

        public async Task ProcessAsync(ISyncStateContext syncStateContext, IRemoteDriveContext remoteDriveContext, IFileSystemContext fileSystemContext, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _logger.Info($"Begin {this}");

            PathModel path = _pathSanitizerModule.GetPath(_remoteFile);

            // The parent folders are created first so CreateFile has a directory to write into.
            // Both calls sit outside the try, so a failure here leaves nothing for the catch to
            // delete.
            _fileSystemModule.CreateDirectoryFromFileName(path.LocalFullName, false);
            _fileSystemModule.CreateFile(path.LocalFullName);

            try
            {
                // Both timestamps come from the remote LastUpdatedUTC after ToDateTimeUtc converts
                // it.
                await _fileSystemModule.SetLastWriteTimeUtc(path.LocalFullName, _remoteFile.LastUpdatedUTC.ToDateTimeUtc());
                await _fileSystemModule.SetCreationTimeUtc(path.LocalFullName, _remoteFile.LastUpdatedUTC.ToDateTimeUtc());
                ILocalFileModel localFile = _fileSystemModule.GetFileModel(path.LocalFullName);

                await fileSystemContext.Update(localFile.FullName);

                // Local_SyncTimeUtc keeps the raw LastUpdatedUTC, while Remote_SyncTimeUtc keeps
                // that value minus one: for 1000 they hold 1000 and 999. Remote_FileVersionId is a
                // new Guid, not a value read from the remote file.
                var syncState = new FileSyncStateModel
                {
                    Id = Guid.NewGuid(),
                    Name = path.RelativePath,
                    Local_Id = localFile.Id,
                    Local_SyncTimeUtc = _remoteFile.LastUpdatedUTC,
                    Remote_FileId = _remoteFile.Id,
                    Remote_SyncTimeUtc = _remoteFile.LastUpdatedUTC - 1,
                    Remote_FileVersionId = Guid.NewGuid(),
                };

                syncStateContext.Add(syncState);

                // This runs only after the sync state has been added, so an exception in any
                // earlier step reaches the catch before a download is registered.
                _transferModule.AddDownload(_remoteFile, localFile);

                _logger.Debug($"End {this}");
            }
            catch (Exception)
            {
                _fileSystemModule.TryDeleteFile(path.LocalFullName);

                throw;
            }
        }

        public override string ToString()
        {
            return $"{nameof(CreateLocalFileSyncAction)} \n" +
                   $"    Remote: {{{_remoteFile}}}";
        }
    }
}
