/*
 * Records that a local file and a remote file are already in sync by adding a sync state record,
 * without transferring any content. ProcessAsync builds a new record from both file models, names
 * it by the remote file's relative path and adds it to the sync state context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions.File
{
    public class UpdateSyncStateFileSyncAction : ISyncAction
    {
        #region Fields

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IPathSanitizerModule _pathSanitizerModule;

        private ILocalFileModel _localFile;

        private IRemoteFileModel _remoteFile;
        #endregion

        #region Properties

        /// <summary>
        /// Runs with maintenance priority, unlike the two update actions, which use transfer
        /// priority.
        /// </summary>
        public SyncActionPriority Priority => SyncActionPriority.Maintenance;

        public int TargetDepth { get; }
        #endregion

        #region Constructors

        public UpdateSyncStateFileSyncAction(
            IPathSanitizerModule pathSanitizerModule,
            ILocalFileModel localFile, 
            IRemoteFileModel remoteFile
        )
        {
            this._pathSanitizerModule = pathSanitizerModule;
            this._localFile = localFile;
            this._remoteFile = remoteFile;

            // TargetDepth is fixed at 0 and cannot change after construction.
            this.TargetDepth = 0;
        }
        #endregion

        #region Methods
        // No need to be async as the method has no await statements
        public Task ProcessAsync(
            ISyncStateContext syncStateContext,
            IRemoteDriveContext remoteDriveContext,
            IFileSystemContext fileSystemContext,
            CancellationToken cancellationToken
        )
        {
            // Because the method is not async, this exception reaches the caller directly at the
            // call instead of coming back as a faulted or cancelled task.
            if (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }

            _logger.Info($"Begin {this}");

            // The Name comes from the remote file's path segments, joined with the first separator
            // character.
            var relativePath = this._pathSanitizerModule.GetPath(this._remoteFile);

            // A new record with a fresh Id is always added here; no existing record for the same
            // file is looked up or changed.
            var syncState = new FileSyncStateModel
            {
                Id = Guid.NewGuid(),
                Name = relativePath.RelativePath,
                Local_Id = this._localFile.Id,
                Local_SyncTimeUtc = this._localFile.LastUpdatedUTC,
                Remote_FileId = this._remoteFile.Id,
                Remote_SyncTimeUtc = this._remoteFile.LastUpdatedUTC,
                Remote_FileVersionId = this._remoteFile.ActiveVersionId
            };
            syncStateContext.Add(syncState);

            _logger.Debug($"End {this}");

            return Task.CompletedTask;
        }

        public override string ToString()
        {
            return $"{nameof(UpdateSyncStateFileSyncAction)} \n    Local: {{{this._localFile}}}, \n    Remote: {{{this._remoteFile}}}";
        }
        #endregion
    }
}
