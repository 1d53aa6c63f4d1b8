/*
 * Applies a local file's path to the remote drive. ProcessAsync gets the path from the local model
 * and asks the file API to move the remote file to those path segments in the configured drive.
 * The Browse data in the response is wrapped in an ImmutableRemoteFileModel and pushed into the
 * remote drive context. Finally, the sync state's Name is set in place to the new relative path.
 */
using System.Threading.Tasks;
using System.Threading;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using NLog;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Microsoft.Extensions.Options;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions.File
{
    public class MoveRemoteFileSyncAction : ISyncAction
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly IFileApiModule _fileApiModule;
        private readonly IPathSanitizerModule _pathSanitizerModule;
        private readonly IOptions<SyncOptions> _syncOptions;

        #region Input

        /// <summary>
        /// The local file whose sanitized path is the destination of the remote move.
        /// </summary>
        private ILocalFileModel _localFile;
        /// <summary>
        /// The remote file to move. Only its Id is sent to the API.
        /// </summary>
        private IRemoteFileModel _remoteFile;

        private FileSyncStateModel _syncState;

        #endregion

        #region ISyncAction
        public SyncActionPriority Priority => SyncActionPriority.MoveFile;

        public int TargetDepth => 0;
        #endregion

        public MoveRemoteFileSyncAction(IFileApiModule fileApiModule, IPathSanitizerModule pathSanitizerModule, IOptions<SyncOptions> syncOptions, ILocalFileModel localFile, IRemoteFileModel remoteFile, FileSyncStateModel syncState)
        {
            _fileApiModule = fileApiModule;
            _syncOptions = syncOptions;

            _pathSanitizerModule = pathSanitizerModule;

            _localFile = localFile;
            _remoteFile = remoteFile;

            _syncState = syncState;
        }

        public async Task ProcessAsync(ISyncStateContext syncStateContext, IRemoteDriveContext remoteDriveContext, IFileSystemContext fileSystemContext, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _logger.Info($"Begin {this}");

            // The path is taken from the local model, the reverse of the local move, so the remote
            // file follows the local layout.
            PathModel path = _pathSanitizerModule.GetPath(_localFile);
            MoveFileResponseModel moveFileResponse = await _fileApiModule.MoveFile(_syncOptions.Value.DriveId, _remoteFile.Id, path.PathSegments);

            // The remote context is updated from the server's response rather than from the
            // request, so it holds the moved file as the API returned it.
            await remoteDriveContext.Update(new ImmutableRemoteFileModel(moveFileResponse.Browse, true));
            // This runs only when the API call and the context update succeed. If either throws,
            // the sync state keeps its old Name.
            _syncState.Name = path.RelativePath;

            _logger.Debug($"End {this}");
        }

        public override string ToString()
        {
            return $"{nameof(MoveRemoteFileSyncAction)}\n" +
                   $"    Local: {{{_localFile}}},\n" +
                   $"    Remote: {{{_remoteFile}}},\n" +
                   $"    SyncState: {{{_syncState}}}";
        }
    }
}
