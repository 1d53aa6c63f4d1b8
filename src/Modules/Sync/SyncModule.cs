/*
 * Runs a repeating two-way reconciliation between a remote drive and a local root folder. Each
 * pass snapshots both sides and opens a sync-state context. It then fills one action-source
 * collection in six passes: remote folders, remote files, local files, local folders, then any
 * stored file and folder states not yet covered. The collection is split into priority groups,
 * which run in a fixed order, with state saved after each group that did any work. Actions within
 * a group run concurrently in batches of processor count, and most per-action failures are logged
 * instead of ending the pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using NLog;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Exceptions;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Aws;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync.Actions;
using Lorvotia.Client.DesktopSync.Core.Modules.Sync.ActionSource;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState;
using Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Transfer;
using System.Net;
using System.IO;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Sync
{


    /// <summary>
    /// Coordinates one sync pass end to end; the actual work for each item is done by the
    /// ISyncAction objects that the action source factory builds.
    /// </summary>
    public class SyncModule : ISyncModule
    {
        private readonly IS3Module _s3Module;
        private readonly ISyncStateContextFactory _syncStateContextFactory;
        private readonly ISyncActionSourceFactory _syncActionSourceFactory;
        private readonly IFileSystemModule _fileSystemModule;
        private readonly IPathSanitizerModule _pathSanitizerModule;
        private readonly ITransferModule _transferModule;
        /// <summary>
        /// RootFolder, DriveId and TempPath are read through Value on every pass rather than cached
        /// here.
        /// </summary>
        private readonly IOptions<SyncOptions> _syncOptions;

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Only stores the dependencies; nothing is checked for null, so a missing one fails later
        /// on first use.
        /// </summary>
        public SyncModule(IFileApiModule fileApiModule,
            IS3Module s3Module,
            ISyncStateContextFactory syncStateContextFactory,
            ISyncActionSourceFactory syncActionSourceFactory,
            IFileSystemModule fileSystemModule,
            IPathSanitizerModule pathSanitizerModule,
            ITransferModule transferModule,
            IOptions<SyncOptions> syncOptions)
        {
            _syncActionSourceFactory = syncActionSourceFactory;
            _s3Module = s3Module;
            _syncOptions = syncOptions;
            _pathSanitizerModule = pathSanitizerModule;

            _fileSystemModule = fileSystemModule;

            _transferModule = transferModule;
            _syncStateContextFactory = syncStateContextFactory;
        }

        /// <summary>
        /// The delay starts after a pass finishes, so passes begin roughly pass duration plus
        /// frequency apart. Cancellation during the delay makes Task.Delay throw, so the method can
        /// end by throwing as well as by returning. An exception from a pass also ends the loop.
        /// </summary>
        public async Task Sync(IRemoteDriveContext remoteDriveContext, IFileSystemContext fileSystemContext, TimeSpan frequency, CancellationToken cancellationToken)
        {
            while (true)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                await Sync(remoteDriveContext, fileSystemContext, cancellationToken);
                await Task.Delay(frequency, cancellationToken);
            }
        }

        /// <summary>
        /// One full pass: snapshot both sides, build every action, execute them, and dispose the
        /// state context even if something throws.
        /// </summary>
        private async Task Sync(IRemoteDriveContext remoteContext, IFileSystemContext fileSystemContext, CancellationToken cancellationToken)
        {
            _logger.Trace($"Begin {nameof(Sync)} {_syncOptions?.Value}");

            // The root folder is created before the state context is opened, because the context
            // is given the folder's full path.
            var rootFolder = new DirectoryInfo(_syncOptions.Value.RootFolder);
            if(!rootFolder.Exists)
            {
                _logger.Debug("Creating root folder");
                rootFolder.Create();
            }

            using (var syncStateContext = _syncStateContextFactory.Create(rootFolder.FullName, _syncOptions.Value.DriveId))
            {
                RemoteDriveSnapshot remoteSnapshot = await remoteContext.Snapshot(cancellationToken);
                FileSystemSnapshot localSnapshot = await fileSystemContext.Snapshot(cancellationToken);

                SyncActionSourceCollection syncActions = new SyncActionSourceCollection();

                // Order matters. The remote passes run first and pair each item with stored state
                // and a local item. The later passes only add items that the collection does not
                // already contain, so remote-driven pairings take precedence.
                syncActions = PrepareSyncByRemoteFolders(remoteSnapshot, localSnapshot, syncStateContext, syncActions, cancellationToken);
                syncActions = PrepareSyncByRemoteFiles(remoteSnapshot, localSnapshot, syncStateContext, syncActions, cancellationToken);

                syncActions = PrepareSyncByLocalFiles(syncStateContext, localSnapshot, syncActions, cancellationToken);
                syncActions = PrepareSyncByLocalFolders(syncStateContext, localSnapshot, syncActions, cancellationToken);

                // Stored states with no remote or local counterpart are added last, so their
                // actions get null for both sides.
                syncActions = PrepareSyncByFileSyncState(syncStateContext, syncActions, cancellationToken);
                syncActions = PrepareSyncByFolderSyncState(syncStateContext, syncActions, cancellationToken);

                // Count is the number of action sources, folders included, not only files.
                _logger.Trace($"Syncing {syncActions?.Count} files");

                await ProcessSyncActions(syncActions, syncStateContext, remoteContext, fileSystemContext, cancellationToken);
            }
            _logger.Trace($"End {nameof(Sync)}");
        }

        /// <summary>
        /// Each remote file is paired with a stored state by remote id, falling back to its
        /// sanitized relative path. For example, a file whose id has no state but whose path
        /// resolves to "docs/a.txt" picks up a state named "docs/a.txt". A missing key in a lookup
        /// yields an empty sequence, so FirstOrDefault gives null rather than throwing.
        /// </summary>
        private SyncActionSourceCollection PrepareSyncByRemoteFiles(RemoteDriveSnapshot remoteSnapshot, FileSystemSnapshot localSnapshot, ISyncStateContext syncStateContext, SyncActionSourceCollection syncActions, CancellationToken cancellationToken)
        {
            var syncStateFiles_byRemoteId = syncStateContext.Files.ToLookup(f => f.Remote_FileId, f => f);
            var syncStateFiles_byName = syncStateContext.Files.ToLookup(f => f.Name, f => f);

            var pathDuplicates = remoteSnapshot.GetPathDuplicates();
            foreach (var remoteFile in remoteSnapshot.Files)
            {
                if (cancellationToken.IsCancellationRequested)
                    throw new OperationCanceledException();

                // Remote items that share a sanitized path with another item are skipped entirely,
                // so neither of them gets an action in this pass.
                if (pathDuplicates.Contains(remoteFile.Id))
                    continue;

                var remotePath = _pathSanitizerModule.GetPath(remoteFile);

                var syncState = syncStateFiles_byRemoteId[remoteFile.Id].FirstOrDefault();
                if (syncState == null)
                    syncState = syncStateFiles_byName[remotePath.RelativePath].FirstOrDefault();

                // If the matched state is already claimed by an earlier action, this remote file
                // is skipped. As a result, two remote files resolving to the same state produce
                // only one action.
                if (syncState == null || !syncActions.Contains(syncState))
                {
                    ILocalFileModel localFile = null;
                    // The local file is found by the state's recorded local id first, then by the
                    // sanitized local full name, so a renamed local file can still pair through
                    // its id.
                    if (syncState != null)
                        localSnapshot.TryGetById(syncState.Local_Id, out localFile);
                    if (localFile == null)
                        localSnapshot.TryGetByName(remotePath.LocalFullName, out localFile);
                    syncActions.Add(_syncActionSourceFactory.CreateFileSyncAction(localFile, remoteFile, syncState));
                }
            }
            return syncActions;
        }

        /// <summary>
        /// Folders are matched to stored state and to the local side only by sanitized path; there
        /// is no id lookup.
        /// </summary>
        private SyncActionSourceCollection PrepareSyncByRemoteFolders(RemoteDriveSnapshot remoteSnapshot, FileSystemSnapshot localSnapshot, ISyncStateContext syncStateContext, SyncActionSourceCollection syncActions, CancellationToken cancellationToken)
        {
            var syncStateFolders_byName = syncStateContext.Folders.ToLookup(f => f.Name, f => f);

            var pathDuplicates = remoteSnapshot.GetPathDuplicates();
            foreach (var remoteFolder in remoteSnapshot.Folders)
            {
                if (cancellationToken.IsCancellationRequested)
                    throw new OperationCanceledException();

                if (pathDuplicates.Contains(remoteFolder.Id))
                    continue;

                var remotePath = _pathSanitizerModule.GetPath(remoteFolder);

                // Unlike the file pass, there is no Contains check here, so every remote folder
                // that is not a path duplicate adds an action.
                var syncState = syncStateFolders_byName[remotePath.RelativePath].FirstOrDefault();
                localSnapshot.TryGetByName(remotePath.LocalFullName, out ImmutableLocalFolderModel localFolder);

                syncActions.Add(_syncActionSourceFactory.CreateFolderSyncAction(localFolder, remoteFolder, syncState));
            }
            return syncActions;
        }

        /// <summary>
        /// Local files not already paired by the remote pass get an action with no remote side. Any
        /// stored state is found through the local id.
        /// </summary>
        private SyncActionSourceCollection PrepareSyncByLocalFiles(ISyncStateContext syncStateContext, FileSystemSnapshot localSnapshot, SyncActionSourceCollection syncActions, CancellationToken cancellationToken)
        {
            var syncStateFiles_byLocalId = syncStateContext.Files.ToLookup(f => f.Local_Id, f => f);
            
            foreach (var localFile in localSnapshot.Files)
            {
                if (cancellationToken.IsCancellationRequested)
                    throw new OperationCanceledException();

                // Contains on a local file answers whether an earlier pass already attached this
                // local item to an action.
                if (!syncActions.Contains(localFile))
                {
                    var syncState = syncStateFiles_byLocalId[localFile.Id].FirstOrDefault();
                    syncActions.Add(_syncActionSourceFactory.CreateFileSyncAction(localFile, null, syncState));
                }
            }
            return syncActions;
        }

        private SyncActionSourceCollection PrepareSyncByLocalFolders(ISyncStateContext syncStateContext, FileSystemSnapshot localSnapshot, SyncActionSourceCollection syncActions, CancellationToken cancellationToken)
        {
            var syncStateFolders_byRelativePath = syncStateContext.Folders.ToLookup(f => f.Name, f => f);

            foreach (var localFolder in localSnapshot.Folders)
            {
                if (cancellationToken.IsCancellationRequested)
                    throw new OperationCanceledException();

                if (!syncActions.Contains(localFolder))
                {
                    // The relative path comes from the path sanitizer so that it matches the Name
                    // keys that remote folder states were looked up by.
                    var localPath = _pathSanitizerModule.GetPath(localFolder);

                    var syncState = syncStateFolders_byRelativePath[localPath.RelativePath]?.FirstOrDefault();
                    syncActions.Add(_syncActionSourceFactory.CreateFolderSyncAction(localFolder, null, syncState));
                }
            }
            return syncActions;
        }

        /// <summary>
        /// Picks up stored file states that neither snapshot produced, giving an action with only
        /// the state.
        /// </summary>
        private SyncActionSourceCollection PrepareSyncByFileSyncState(ISyncStateContext syncStateContext, SyncActionSourceCollection syncActions, CancellationToken cancellationToken)
        {
            foreach (var fileSyncState in syncStateContext.Files)
            {
                if (cancellationToken.IsCancellationRequested)
                    throw new OperationCanceledException();

                if (!syncActions.Contains(fileSyncState))
                {
                    syncActions.Add(_syncActionSourceFactory.CreateFileSyncAction(null, null, fileSyncState));
                }
            }
            return syncActions;
        }

        /// <summary>
        /// Same as the file-state pass, but for folder states; it runs last so all snapshot-driven
        /// pairings are already present.
        /// </summary>
        private SyncActionSourceCollection PrepareSyncByFolderSyncState(ISyncStateContext syncStateContext, SyncActionSourceCollection syncActions, CancellationToken cancellationToken)
        {
            foreach (var folderSyncState in syncStateContext.Folders)
            {
                if (cancellationToken.IsCancellationRequested)
                    throw new OperationCanceledException();

                if (!syncActions.Contains(folderSyncState))
                {
                    syncActions.Add(_syncActionSourceFactory.CreateFolderSyncAction(null, null, folderSyncState));
                }
            }
            return syncActions;
        }

        private async Task ProcessSyncActions(SyncActionSourceCollection syncActionSourceCollection, ISyncStateContext syncStateContext, IRemoteDriveContext remoteDriveContext, IFileSystemContext fileSystemContext, CancellationToken cancellationToken)
        {
            try
            {
                // Actions come back grouped by priority, and each group is executed and saved
                // before the next begins.
                var syncActions = syncActionSourceCollection.GetSyncActions();

                var maintenanceActionCount = await ProcessSyncActions(syncStateContext, remoteDriveContext, fileSystemContext, syncActions[SyncActionPriority.Maintenance], cancellationToken);
                if (maintenanceActionCount > 0)
                    syncStateContext.SaveChanges();

                var deleteFileActionCount = await ProcessSyncActions(syncStateContext, remoteDriveContext, fileSystemContext, syncActions[SyncActionPriority.DeleteFile], cancellationToken);
                if (deleteFileActionCount > 0)
                    syncStateContext.SaveChanges();

                // Folders are created shallowest first so a parent exists before its children are
                // created.
                var createFolderActionCount = await ProcessSyncActions(syncStateContext, remoteDriveContext, fileSystemContext, syncActions[SyncActionPriority.CreateFolder].OrderBy(f => f.TargetDepth), cancellationToken);
                if (createFolderActionCount > 0)
                    syncStateContext.SaveChanges();

                // Folders are deleted deepest first so children are gone before their parent is
                // removed.
                var deleteFolderActionCount = await ProcessSyncActions(syncStateContext, remoteDriveContext, fileSystemContext, syncActions[SyncActionPriority.DeleteFolder].OrderByDescending(f => f.TargetDepth), cancellationToken);
                if (deleteFolderActionCount > 0)
                    syncStateContext.SaveChanges();

                var moveFileActionCount = await ProcessSyncActions(syncStateContext, remoteDriveContext, fileSystemContext, syncActions[SyncActionPriority.MoveFile], cancellationToken);
                if (moveFileActionCount > 0)
                    syncStateContext.SaveChanges();

                var transferActionCount = await ProcessSyncActions(syncStateContext, remoteDriveContext, fileSystemContext, syncActions[SyncActionPriority.Transfer], cancellationToken);
                if (transferActionCount > 0)
                {
                    syncStateContext.SaveChanges();
                    // When any transfer ran, the method returns early and the transfer module and
                    // temp directory are left as they are. The finally block still saves.
                    return;
                }

                // Only a pass with no transfer actions clears the transfer module and recursively
                // deletes the temp directory.
                _transferModule.Clear();
                _fileSystemModule.TryDeleteDirectory(_syncOptions.Value.TempPath, true);
            }
            finally
            {
                // The context is saved even when a group throws or the method returns early, so
                // state from completed actions is kept. In normal runs this repeats the last save.
                syncStateContext.SaveChanges();
            }
        }

        /// <summary>
        /// Starts actions concurrently, at most Environment.ProcessorCount at a time. When a batch
        /// fills, the whole batch is awaited before the next action starts. The return value counts
        /// every action started, whether or not it succeeded.
        /// </summary>
        private async Task<int> ProcessSyncActions(ISyncStateContext syncStateContext, IRemoteDriveContext remoteDriveContext, IFileSystemContext fileSystemContext, IEnumerable<ISyncAction> syncActions, CancellationToken cancellationToken)
        {
            int totalActionCounter = 0;
            var saveRotationCounter = 0;

            var taskList = new List<Task>();

            foreach (var syncAction in syncActions)
            {
                if (cancellationToken.IsCancellationRequested)
                    throw new OperationCanceledException();

                if (taskList.Count >= Environment.ProcessorCount)
                {
                    // If an action rethrows, WhenAll throws here after the whole batch has
                    // finished, which stops this group and the rest of the pass.
                    await Task.WhenAll(taskList);
                    taskList.Clear();
                }

                // Saving is deferred until no tasks are in flight. With 8 processors, the counter
                // passes 100 while actions 97 to 100 are still running. The save therefore happens
                // at action 105, once the batch of 97 to 104 has been awaited, and the counter
                // then resets.
                if (saveRotationCounter >= 100 && taskList.Count == 0)
                {
                    syncStateContext.SaveChanges();
                    saveRotationCounter = 0;
                }

                taskList.Add(ProcessSyncAction(syncStateContext, remoteDriveContext, fileSystemContext, syncAction, cancellationToken));
                saveRotationCounter++;
                totalActionCounter++;
            }

            if (taskList.Count > 0)
            {
                await Task.WhenAll(taskList);
            }

            return totalActionCounter;
        }

        /// <summary>
        /// Runs one action and decides which failures end the pass. Listed failures are logged at
        /// Info with the message and at Trace with the full exception, then swallowed so the other
        /// actions continue.
        /// </summary>
        private async Task ProcessSyncAction(ISyncStateContext syncStateContext, IRemoteDriveContext remoteDriveContext, IFileSystemContext fileSystemContext, ISyncAction syncAction, CancellationToken cancellationToken)
        {
            try
            {
                await syncAction.ProcessAsync(syncStateContext, remoteDriveContext, fileSystemContext, cancellationToken);
            }
            catch (InvalidFileStateException e)
            {
                _logger.Info(nameof(InvalidFileStateException) + " " + e.Message);
                _logger.Trace(e);
            }
            catch (NotImplementedException e)
            {
                _logger.Info(nameof(NotImplementedException) + " " + e.Message);
                _logger.Trace(e);
            }
            catch (OperationCanceledException e)
            {
                _logger.Info(nameof(OperationCanceledException) + " " + e.Message);
                _logger.Trace(e);
            }
            catch (RequestFailedException e) when (e.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw;
            }
            catch (RequestFailedException e) when (e.StatusCode == HttpStatusCode.Forbidden)
            {
                throw;
            }

            catch (RequestFailedException e)
            {
                _logger.Info(nameof(RequestFailedException) + " " + e.Message);
                _logger.Trace(e);
            }
            catch (IOException e)
            {
                _logger.Info(nameof(IOException) + " " + e.Message);
                _logger.Trace(e);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
