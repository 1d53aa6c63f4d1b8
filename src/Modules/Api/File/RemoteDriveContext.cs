/*
 * Holds an immutable picture of the files and folders of one drive and keeps it current. Snapshot
 * opens the drive's event socket, walks the folder tree from the drive root into a builder, then
 * starts a background loop that takes each event, browses the entity again and patches the picture
 * through Update or Remove. Each patch copies the current snapshot into a builder and swaps the
 * result in under a lock, so a snapshot already returned is replaced rather than edited. Each
 * folder also carries a count of its direct children, adjusted as entries arrive, move or go. When
 * the socket closes, the loop ends or the context is disposed, the snapshot is dropped and the
 * next Snapshot call reads the whole drive again.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using NLog;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Extensions;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.WebSocket;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.WebSocket.ServerMessage;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File
{
    /// <summary>
    /// Keeps one snapshot of the remote drive, built lazily and then patched from the web socket's
    /// events until the socket closes or an error resets it.
    /// </summary>
    public class RemoteDriveContext : IRemoteDriveContext
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IFileApiModule _fileApiModule;
        private readonly IFileApiWebSocketFactory _fileApiWebSocketFactory;
        private readonly IFileSystemModule _fileSystemModule;
        /// <summary>
        /// Null until the first build and again after a reset; Change does nothing while it is
        /// null.
        /// </summary>
        private RemoteDriveSnapshot _snapshot;
        /// <summary>
        /// Besides holding the socket, a null here ends the event loop in HandleEvents.
        /// </summary>
        private IFileApiWebSocket _webSocket;
        /// <summary>
        /// Its token is given to Start, and through it to the socket's receive loop, and is linked
        /// into the event loop; cancelling it stops both.
        /// </summary>
        private CancellationTokenSource _webSocketCTS;
        /// <summary>
        /// Guards building and dropping the snapshot; it is not reentrant, so code that holds it
        /// must not call ResetSnapshot.
        /// </summary>
        private SemaphoreSlim _snapshotSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serializes patches, so two events never copy the same snapshot and overwrite each
        /// other's result.
        /// </summary>
        private SemaphoreSlim _updateSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Also used as the root folder's id when the tree walk starts.
        /// </summary>
        public Guid DriveId { get; }

        public RemoteDriveContext(IFileApiModule fileApiModule, IFileApiWebSocketFactory fileApiWebSocketFactory,
            IFileSystemModule fileSystemModule, IOptions<SyncOptions> syncOptions)
        {
            _fileApiModule = fileApiModule;
            _fileApiWebSocketFactory = fileApiWebSocketFactory;
            _fileSystemModule = fileSystemModule;
            // Read once here, so the drive id must be in the options before the context is
            // created.
            DriveId = syncOptions.Value.DriveId;
        }

        public async Task<RemoteDriveSnapshot> Snapshot(CancellationToken cancellationToken)
        {
            // Only one caller builds at a time; a caller that waits here finds the finished
            // snapshot and returns it without another walk.
            await _snapshotSemaphore.WaitAsync();

            try
            {
                // Either being null means the picture may have missed events, so a missing socket
                // alone also forces a full rebuild.
                if (_snapshot == null || _webSocket == null)
                {
                    _logger.Debug("Building new remote drive snapshot");

                    // The socket opens before the drive is read, so changes made during the walk
                    // are queued and applied afterwards.
                    _webSocketCTS = new CancellationTokenSource();
                    _webSocket = _fileApiWebSocketFactory.Create();
                    // Subscribed before Start, so a socket that closes even during the walk leads
                    // to a reset.
                    _webSocket.OnWebSocketClose += ResetSnapshot;
                    await _webSocket.Start(DriveId, _webSocketCTS.Token);

                    var builder = RemoteDriveSnapshot.EmptyBuilder();
                    // The root starts with an empty path and no ancestors; its children get the
                    // drive id as their only ancestor.
                    await AddFolderEntries(DriveId, ImmutableArray<string>.Empty, ImmutableHashSet<Guid>.Empty, builder, cancellationToken);
                    _snapshot = builder.ToImmutable();

                    // Not awaited; the loop starts only after _snapshot is set, so events queued
                    // during the walk patch a complete picture instead of being skipped by Change.
                    HandleEvents(cancellationToken, _webSocketCTS.Token);
                }

                return _snapshot;
            }
            catch (Exception)
            {
                // Calls CloseWebSocket directly because this thread holds _snapshotSemaphore and
                // ResetSnapshot would wait on it forever; with the socket null, the next call
                // rebuilds.
                CloseWebSocket();
                throw;
            }
            finally
            {
                _snapshotSemaphore.Release();
            }
        }

        public Task Update(IRemoteFolderModel folder)
        {
            return Change(builder =>
            {
                // For example, cached folder F under A with 3 children, now reported under B: A
                // loses one, B gains one, and F keeps its count of 3.
                builder.FoldersById.TryGetValue(folder.Id, out IRemoteFolderModel cached);
                UpdateEntityCount(cached?.ParentFolderId, folder.ParentFolderId, builder);
                // The count is kept by the child updates, so a folder new to the snapshot starts at 0.
                var folderBuilder = folder.ToBuilder();
                folderBuilder.EntityCount = cached?.EntityCount ?? 0;
                builder.FoldersById[folder.Id] = folderBuilder.ToImmutable();
            });
        }

        public Task Update(IRemoteFileModel newItem)
        {
            return Change(builder =>
            {
                // A file new to the snapshot has no cached entry, so only its new parent gains
                // one.
                builder.FilesById.TryGetValue(newItem.Id, out IRemoteFileModel cached);
                UpdateEntityCount(cached?.ParentFolderId, newItem.ParentFolderId, builder);
                builder.FilesById[newItem.Id] = newItem;
            });
        }

        public Task Remove(IRemoteFolderModel folder, DateTime created)
        {
            // The time is checked against the cached entry's Created in RemoveFolder.
            return RemoveFolder(folder.Id, created);
        }

        public Task Remove(IRemoteFileModel item, DateTime created)
        {
            return RemoveFile(item.Id, created);
        }

        public void Dispose()
        {
            // Drops the snapshot and closes the socket under the same semaphore a build uses.
            ResetSnapshot();
        }

        #region Event Handling

        /// <summary>
        /// Runs on the thread pool and is not awaited; it ends only when the socket is cleared, a
        /// token is cancelled or handling throws.
        /// </summary>
        private void HandleEvents(CancellationToken outsideCancellationToken, CancellationToken receiveCancellationToken)
        {
            Task.Run(async () =>
            {
                try
                {
                    // Cancelling the caller's token from Snapshot, even after Snapshot has
                    // returned, stops the loop just as a closing socket does.
                    using (var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(outsideCancellationToken, receiveCancellationToken))
                    {
                        // CloseWebSocket sets the field to null, which ends the loop once the
                        // current message is handled.
                        while (_webSocket != null)
                        {
                            // Blocks this thread until a message is queued or the linked token is
                            // cancelled, which throws OperationCanceledException.
                            var message = _webSocket.Take(cancellationTokenSource.Token);
                            // The time the message was dequeued serves as the removal time; an
                            // entry whose Created is later, for example 12:00:05 against 12:00:03,
                            // is kept.
                            await HandleMessage(message, DateTime.UtcNow, cancellationTokenSource.Token);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger.Info($"{nameof(HandleEvents)} was cancelled");
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
                finally
                {
                    // Every end of the loop drops the snapshot, so the next Snapshot call reads
                    // the drive in full instead of returning a picture that no longer gets events.
                    ResetSnapshot();
                }
            });
        }

        /// <summary>
        /// Reads the entity again from the server: a reply updates the snapshot, none removes it.
        /// </summary>
        private async Task HandleMessage(IEntityEventMessage message, DateTime received, CancellationToken cancellationToken)
        {
            _logger.Debug(message);
            // The Event field is not read: a change and a removal are both handled by reading the
            // entity again. Types other than file and folder are ignored.
            if (message.Type == EntityEventMessage.FileType)
            {
                // A null reply is taken to mean the file no longer exists on the drive.
                var response = await _fileApiModule.BrowseFile(DriveId, message.Id, cancellationToken);
                if (response == null)
                {
                    await RemoveFile(message.Id, received);
                    return;
                }
                var path = response.Breadcrumbs.GetPath(response.File.Name);
                // The entry is marked valid for sync only when its name chain forms a valid local
                // relative path.
                await Update(new ImmutableRemoteFileModel(response, _fileSystemModule.IsValidRelativePath(path)));
            }
            else if (message.Type == EntityEventMessage.FolderType)
            {
                var response = await _fileApiModule.BrowseFolder(DriveId, message.Id, cancellationToken);
                if (response == null)
                {
                    await RemoveFolder(message.Id, received);
                    return;
                }
                var path = response.Breadcrumbs.GetPath(response.Folder.Name);
                // Update keeps the cached child count, since a browse reply's folder model does
                // not carry it.
                await Update(new ImmutableRemoteFolderModel(response, _fileSystemModule.IsValidRelativePath(path)));
            }
        }

        /// <summary>
        /// Drops the snapshot and closes the socket; the snapshot is rebuilt when
        /// <see cref="Snapshot"/> is called.
        /// </summary>
        private void ResetSnapshot()
        {
            _logger.Debug("Resetting remote drive snapshot");

            // A null source gives null, which is not false, so nothing happens when no socket was
            // opened. Cancelling before the wait stops the receive and event loops even while
            // another thread holds the semaphore.
            if (_webSocketCTS?.IsCancellationRequested == false)
            {
                _webSocketCTS.Cancel();
            }

            // Blocks the calling thread, which may be the socket's receive task or the event loop,
            // until any build in progress has finished.
            _snapshotSemaphore.Wait();

            try
            {
                CloseWebSocket();
                _snapshot = null;
            }
            finally
            {
                _snapshotSemaphore.Release();
            }
        }

        private void CloseWebSocket()
        {
            try
            {
                // Unsubscribes first, so the close event that disposing the socket raises does not
                // call back into ResetSnapshot.
                if (_webSocket != null)
                {
                    _webSocket.OnWebSocketClose -= ResetSnapshot;
                }
                // Cancelling ends the socket's receive loop before the socket is disposed; errors
                // from disposing are swallowed.
                _webSocketCTS?.Cancel();
                _webSocketCTS?.Dispose();
                _webSocket?.Dispose();
            }
            catch (Exception)
            {
            }

            // Cleared even when disposal threw, so a later Snapshot call always builds a fresh
            // socket.
            _webSocket = null;
            _webSocketCTS = null;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Reads one folder and, depth first, every folder below it into the builder.
        /// </summary>
        private async Task AddFolderEntries(Guid folderId, ImmutableArray<string> path, ImmutableHashSet<Guid> folderIds, RemoteDriveSnapshot.Builder builder, CancellationToken cancellationToken)
        {
            // A null reply means the folder is gone; its subtree is skipped and no count is
            // applied.
            var response = await _fileApiModule.BrowseFolder(DriveId, folderId, cancellationToken);
            if (response == null)
            {
                return;
            }

            // Children get an ancestor set that includes this folder, and each branch extends its
            // own immutable copy.
            var childFolderIds = folderIds.Add(folderId);
            foreach (var folder in response.Folders ?? new BrowseFolderModel[0])
            {
                var folderPath = path.Add(folder.Name);
                // The entry is stored before recursing, so the recursive call's count update at
                // its end finds this folder.
                builder.FoldersById[folder.Id] = new ImmutableRemoteFolderModel(folder, folderPath.ToArray(), childFolderIds, folderId, _fileSystemModule.IsValidRelativePath(folderPath));
                await AddFolderEntries(folder.Id, folderPath, childFolderIds, builder, cancellationToken);
            }

            foreach (var file in response.Files ?? new BrowseFileModel[0])
            {
                var filePath = path.Add(file.Name);
                builder.FilesById[file.Id] = new ImmutableRemoteFileModel(file, filePath, childFolderIds, folderId, _fileSystemModule.IsValidRelativePath(filePath));
            }

            // Counts direct children only. For example, 2 folders and 3 files add 5 to this
            // folder's count; for the root, which has no entry, nothing changes.
            UpdateEntityCount(folderId, (response.Folders?.Length ?? 0) + (response.Files?.Length ?? 0), builder);
        }

        private async Task Change(Action<RemoteDriveSnapshot.Builder> change)
        {
            await _updateSemaphore.WaitAsync();
            try
            {
                // Without a snapshot there is nothing to patch; the next one is read in full.
                if (_snapshot == null)
                {
                    return;
                }
                // Patches a copy, so a snapshot already returned to a caller does not change.
                var builder = _snapshot.ToBuilder();
                change(builder);
                _snapshot = builder.ToImmutable();
            }
            finally
            {
                _updateSemaphore.Release();
            }
        }

        /// <summary>
        /// An entry created after the given time is a newer one under the same id and stays.
        /// </summary>
        private Task RemoveFile(Guid id, DateTime created)
        {
            return Change(builder =>
            {
                // An entry already gone is ignored, so a repeated removal event changes no count.
                if (builder.FilesById.TryGetValue(id, out IRemoteFileModel cached) && cached.Created <= created)
                {
                    builder.FilesById.Remove(id);
                    UpdateEntityCount(cached.ParentFolderId, -1, builder);
                }
            });
        }

        private Task RemoveFolder(Guid id, DateTime created)
        {
            return Change(builder =>
            {
                if (builder.FoldersById.TryGetValue(id, out IRemoteFolderModel cached) && cached.Created <= created)
                {
                    // Removes only this folder's own entry and decrements its parent.
                    builder.FoldersById.Remove(id);
                    UpdateEntityCount(cached.ParentFolderId, -1, builder);
                }
            });
        }

        private void UpdateEntityCount(Guid? oldParentFolderId, Guid newParentFolderId, RemoteDriveSnapshot.Builder builder)
        {
            // No move means no count change; for example, a file updated within folder A leaves
            // A's count as it is.
            if (oldParentFolderId == newParentFolderId)
            {
                return;
            }
            // Null means the entry is new to the snapshot, so only the new parent gains one.
            if (oldParentFolderId != null)
            {
                UpdateEntityCount(oldParentFolderId.Value, -1, builder);
            }
            UpdateEntityCount(newParentFolderId, 1, builder);
        }

        /// <summary>
        /// The drive root has no entry, so its count is not kept.
        /// </summary>
        private void UpdateEntityCount(Guid folderId, int countUpdate, RemoteDriveSnapshot.Builder builder)
        {
            if (!builder.FoldersById.TryGetValue(folderId, out IRemoteFolderModel folder))
            {
                return;
            }
            var folderBuilder = folder.ToBuilder();
            // Clamped at 0: a count of 0 updated by -1 stays 0.
            folderBuilder.EntityCount = Math.Max(0, folderBuilder.EntityCount + countUpdate);
            builder.FoldersById[folderId] = folderBuilder.ToImmutable();
        }

        #endregion
    }
}
