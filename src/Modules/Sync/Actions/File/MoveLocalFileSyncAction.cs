/*
 * Moves a local file to the place that matches its remote file's path, and renames the stored sync
 * state to that path. ProcessAsync gets the target path from the remote model, creates any missing
 * parent folders, moves the file and refreshes the file system context at the new path. A missing
 * source file is tolerated. The sync state's Name is then changed in place, without going through
 * the sync state context.
 */
using System.Threading.Tasks;
using System.Threading;
using System;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using NLog;
using System.IO;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions.File
{
    public class MoveLocalFileSyncAction : ISyncAction
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IFileSystemModule _fileSystemModule;
        private readonly IPathSanitizerModule _pathSanitizerModule;

        #region Input

        /// <summary>
        /// The file at its current local location. Its FullName is the source of the move.
        /// </summary>
        private ILocalFileModel _localFile;
        /// <summary>
        /// The remote file whose sanitized path sets where the local file should end up.
        /// </summary>
        private IRemoteFileModel _remoteFile;

        private FileSyncStateModel _syncState;

        #endregion

        #region ISyncAction
        public SyncActionPriority Priority => SyncActionPriority.MoveFile;

        public int TargetDepth => 0;
        #endregion

        public MoveLocalFileSyncAction(IFileSystemModule fileSystemModule, IPathSanitizerModule pathSanitizerModule, ILocalFileModel localFile, IRemoteFileModel remoteFile, FileSyncStateModel syncState)
        {
            _fileSystemModule = fileSystemModule;
            _pathSanitizerModule = pathSanitizerModule;

            _localFile = localFile;
            _remoteFile = remoteFile;

            _syncState = syncState;
        }

        public async Task ProcessAsync(ISyncStateContext syncStateContext, IRemoteDriveContext remoteDriveContext, IFileSystemContext fileSystemContext, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _logger.Info($"Begin {this}");

            // The target path comes from the remote model, so a local file such as Docs/a.txt ends
            // at the local form of the remote path, for example Archive/a.txt.
            PathModel path = _pathSanitizerModule.GetPath(_remoteFile);

            try
            {
                // The target's parent folders must exist before MoveFile can place the file there.
                _fileSystemModule.CreateDirectoryFromFileName(path.LocalFullName, false);
                _fileSystemModule.MoveFile(_localFile.FullName, path.LocalFullName, false);
                await fileSystemContext.Update(path.LocalFullName);
            }
            catch (FileNotFoundException)
            {
                // certainly not critical, continue updating the state below
            }

            // This is set even when the source file was missing. Exceptions other than
            // FileNotFoundException skip it, because they leave the method before this line.
            _syncState.Name = path.RelativePath;

            _logger.Debug($"End {this}");
        }

        public override string ToString()
        {
            return $"{nameof(MoveLocalFileSyncAction)}\n" +
                   $"    Local: {{{_localFile}}},\n" +
                   $"    Remote: {{{_remoteFile}}},\n" +
                   $"    SyncState: {{{_syncState}}}";
        }
    }
}
