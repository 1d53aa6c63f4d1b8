/*
 * Keeps an in-memory snapshot of the files and folders under the configured root folder and keeps
 * it current from file system events. Snapshot builds it on demand by walking the tree from the
 * root, starting a watcher first, then starts a background loop that takes queued events and
 * patches the snapshot through Update. Reads and replacements of the snapshot, watcher and token
 * source all happen under one semaphore. A watcher error, a failing or cancelled event loop, or
 * Dispose clears all three to null, and the next Snapshot call rebuilds from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Extensions;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Watcher;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Watcher.Events;
using Microsoft.Extensions.Options;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem
{
    /// <summary>
    /// Every change builds a new snapshot from a builder and swaps the field, rather than editing
    /// the snapshot object held by the field.
    /// </summary>
    public class FileSystemContext : IFileSystemContext
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IFileSystemModule _fileSystemModule;
        private readonly ILocalFileSystemWatcherFactory _localFileSystemWatcherFactory;
        /// <summary>
        /// Null means there is no snapshot; Snapshot rebuilds it on its next call.
        /// </summary>
        private FileSystemSnapshot _snapshot;
        private ILocalFileSystemWatcher _watcher;
        /// <summary>
        /// Cancelled by ResetSnapshot to end the loop started by HandleEvents; that loop reads its
        /// token to tell whether a reset ended it.
        /// </summary>
        private CancellationTokenSource _watcherCTS;
        private string _rootPath;
        /// <summary>
        /// Starts true; when false no watcher is ever set, so the check in Snapshot finds _watcher
        /// null and every call walks the whole tree again.
        /// </summary>
        private bool _watcherEnabled = true;
        /// <summary>
        /// Initial and maximum count of one make this a lock with a single holder; it is not
        /// reentrant, so code holding it must not call ResetSnapshot or Update.
        /// </summary>
        private SemaphoreSlim _snapshotSemaphore = new SemaphoreSlim(1, 1);

        public FileSystemContext(IFileSystemModule fileSystemModule, ILocalFileSystemWatcherFactory localFileSystemWatcherFactory, IOptions<SyncOptions> syncOptions)
        {
            _fileSystemModule = fileSystemModule;
            _localFileSystemWatcherFactory = localFileSystemWatcherFactory;
            // The root folder is read once here; Snapshot walks and watches this path.
            _rootPath = syncOptions.Value.RootFolder;
        }

        public async Task<FileSystemSnapshot> Snapshot(CancellationToken cancellationToken)
        {
            // The wait ignores the cancellation token; the token only stops the walk, the watcher
            // and the event loop.
            await _snapshotSemaphore.WaitAsync();

            try
            {
                // ResetSnapshot clears both fields together, so either being null means the
                // current state cannot be trusted.
                if (_snapshot == null || _watcher == null)
                {
                    _logger.Debug("Building new filesytem snapshot");

                    if (_watcherEnabled)
                    {
                        // A walk that threw left its watcher and token source behind; they are
                        // disposed before new ones replace them.
                        _watcher?.Dispose();
                        _watcherCTS?.Dispose();
                        _watcherCTS = new CancellationTokenSource();
                        // The watcher starts before the walk so changes made during the walk are
                        // queued; HandleEvents replays them afterwards, and a replayed event only
                        // re-reads that path's current state from disk.
                        SetupWatcher(cancellationToken);
                    }

                    var builder = FileSystemSnapshot.EmptyBuilder();
                    // If the walk throws, _snapshot is not assigned and the exception leaves this
                    // method after the semaphore is released, so the next call tries again.
                    AddDirectoryEntry(_rootPath, builder, cancellationToken);
                    _snapshot = builder.ToImmutable();

                    if (_watcherEnabled)
                    {
                        // Cancelling the token passed to Snapshot also ends the loop, and because
                        // the receive token is then not cancelled, the loop's finally resets the
                        // snapshot.
                        HandleEvents(cancellationToken, _watcherCTS.Token);
                    }
                }

                return _snapshot;
            }
            finally
            {
                _snapshotSemaphore.Release();
            }
        }

        public void Dispose()
        {
            // ResetSnapshot takes the semaphore synchronously, so Dispose blocks while a Snapshot
            // or Update call holds it.
            ResetSnapshot();
        }

        #region Event Handling

        /// <summary>
        /// Catches errors thrown by the file system watcher and resets the snapshot.
        /// </summary>
        /// <param name="obj"></param>
        private void Watcher_OnError(ErrorEventArgs obj)
        {
            _logger.Error(obj?.GetException(), nameof(Watcher_OnError));
            ResetSnapshot();
        }

        /// <summary>
        /// Nulls out the snapshot and tells the watcher to stop.
        /// The snapshot will be rebuilt when <see cref="Snapshot"/> is called.
        /// </summary>
        private void ResetSnapshot()
        {
            _logger.Debug("Resetting filesystem snapshot");

            // Cancelled before the semaphore is taken so a loop blocked in Take wakes at once and
            // its finally sees the receive token cancelled.
            if (_watcherCTS?.IsCancellationRequested == false)
            {
                _watcherCTS.Cancel();
            }

            _snapshotSemaphore.Wait();

            try
            {
                // Disposal failures are ignored so the fields below are still cleared.
                try
                {
                    _watcherCTS?.Dispose();
                }
                catch (Exception)
                {
                }

                try
                {
                    _watcher?.Dispose();
                }
                catch (Exception)
                {
                }

                // Clearing all three together is what makes the next Snapshot call rebuild.
                _watcher = null;
                _watcherCTS = null;
                _snapshot = null;
            }
            finally
            {
                _snapshotSemaphore.Release();
            }
        }

        /// <summary>
        /// Runs on a background task until either token is cancelled or an error occurs; every exit
        /// path not caused by a reset resets the snapshot so the next Snapshot call rebuilds it.
        /// </summary>
        private void HandleEvents(CancellationToken outsideCancellationToken, CancellationToken receiveCancellationToken)
        {
            // The task is not awaited; every exception is handled inside it.
            Task.Run(() =>
            {
                try
                {
                    // The linked source is cancelled when either the caller's token or the watcher
                    // token is.
                    using (var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(outsideCancellationToken, receiveCancellationToken))
                    {
                        while (true)
                        {
                            // Read without the semaphore; once a reset nulls the field, the loop
                            // ends at its next pass.
                            if (_watcher == null)
                            {
                                return;
                            }

                            // Blocks until an event is queued; cancellation of the linked token
                            // makes Take throw OperationCanceledException.
                            var fsEvent = _watcher.Take(cancellationTokenSource.Token);
                            // Collapses consecutive queued events for the same path into one.
                            fsEvent = PeekAhead(fsEvent, true);
                            // Blocks this thread until the update finishes, so events are applied
                            // one at a time in queue order.
                            HandleMessage(fsEvent, cancellationTokenSource.Token);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger.Info($"{nameof(HandleEvents)} was cancelled");
                    return;
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                    return;
                }
                finally
                {
                    // A cancelled receive token means a reset already ended this loop, and a
                    // snapshot built since must not be reset again.
                    if (!receiveCancellationToken.IsCancellationRequested)
                    {
                        ResetSnapshot();
                    }
                }
            });
        }

        /// <summary>
        /// Example: current event for a.txt with a.txt then b.txt queued: the second a.txt is
        /// taken, the recursive call peeks b.txt, sees a different name and returns the second
        /// a.txt event, so a.txt is updated once. Names are compared case-sensitively.
        /// </summary>
        private IFileSystemEvent PeekAhead(IFileSystemEvent fsEvent, bool retry)
        {
            if (!_watcher.TryPeek(out IFileSystemEvent peek)) // Peek some time ahead because .NET Core may distribute FileSystemEvents in the wrong order 
            {
                if (retry)
                {
                    Task.Delay(20).Wait();
                    PeekAhead(fsEvent, false);
                }
                return fsEvent;
            }

            if (peek.FullName.Equals(fsEvent.FullName))
            {
                // Returns the current event when the peeked one can no longer be taken.
                if (!_watcher.TryTake(out peek))
                {
                    return fsEvent;
                }

                return PeekAhead(peek, true);
            }

            return fsEvent;
        }

        private void HandleMessage(IFileSystemEvent fileSystemEvent, CancellationToken cancellationToken)
        {
            _logger.Debug(fileSystemEvent);
            if (fileSystemEvent == null)
            {
                return;
            }

            // Wait wraps a failure in AggregateException; the loop's general catch then ends the
            // loop and its finally resets the snapshot.
            Update(fileSystemEvent.FullName, cancellationToken).Wait();
        }

        public async Task Update(string fullName, CancellationToken cancellationToken = default (CancellationToken))
        {
            // Shares the lock of Snapshot and ResetSnapshot, so two builders never start from the
            // same snapshot and no update patches a snapshot that is being reset or rebuilt.
            await _snapshotSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // After a reset there is nothing to patch; the next Snapshot call rebuilds from disk.
                if (_snapshot == null)
                {
                    return;
                }

                // The builder is swapped in only after UpdateFileSystemEntry returns; if it
                // throws, _snapshot keeps its previous value.
                var builder = _snapshot.ToBuilder();
                UpdateFileSystemEntry(fullName, builder, cancellationToken);
                _snapshot = builder.ToImmutable();
            }
            finally
            {
                _snapshotSemaphore.Release();
            }
        }

        #endregion

        /// <summary>
        /// In LocalFileSystemWatcher, Start throws DirectoryNotFoundException when the root is
        /// missing; _watcher is then set, _snapshot stays null and the exception leaves Snapshot.
        /// </summary>
        private void SetupWatcher(CancellationToken cancellationToken)
        {
            _watcher = _localFileSystemWatcherFactory.Create();
            _watcher.OnError += Watcher_OnError;
            _watcher.Start(_rootPath, cancellationToken);
        }

        #region Helpers

        /// <summary>
        /// Compares disk state with the cached kind of the path. Example: a path cached as a file
        /// that is now a directory has the file entry and anything under it removed, then the
        /// directory is walked; a path cached as a directory that still is one is left alone; a
        /// path that no longer exists is removed with its descendants.
        /// </summary>
        private void UpdateFileSystemEntry(string fullName, FileSystemSnapshot.Builder builder, CancellationToken cancellationToken)
        {
            // An event can carry a short alias; it is mapped back to the long name used as the
            // key.
            fullName = GetNameFromAlias(fullName, builder);

            var fileExists = _fileSystemModule.FileExists(fullName);
            var directoryExists = _fileSystemModule.DirectoryExists(fullName);

            var cachedFileWasFile = builder.FilesByName.ContainsKey(fullName);
            var cachedFileWasDirectory = builder.FoldersByName.ContainsKey(fullName);

            if (directoryExists && cachedFileWasDirectory)
            {
                return;
            }

            if ((fileExists && cachedFileWasDirectory)
                || (directoryExists && cachedFileWasFile) 
                || (!fileExists && !directoryExists))
            {
                RemoveCachedFileSystemEntry(fullName, builder); // When a directory is moved from the parent directory this event is fired instead of a Directory event
            }

            if (fileExists)
            {
                AddFileEntry(fullName, builder);
            }

            if (directoryExists)
            {
                AddDirectoryEntry(fullName, builder, cancellationToken);
            }
        }

        /// <summary>
        /// A missing or ignored file has its cached entry removed; a file whose id comes back null
        /// is neither added nor removed.
        /// </summary>
        private void AddFileEntry(string fullName, FileSystemSnapshot.Builder builder)
        {
            var fileInfo = _fileSystemModule.GetFileInfo(fullName);
            if (!fileInfo.Exists || _fileSystemModule.IsIgnoredFile(fileInfo.FullName))
            {
                RemoveCachedFileSystemEntry(fullName, builder);
                return;
            }

            var fileId = _fileSystemModule.GetFileId(fileInfo);
            if (fileId == null)
            {
                return;
            }

            // The last argument is true only when the relative path is valid and the file is not
            // hidden or temporary.
            var localFileModel = new ImmutableLocalFileModel(fileInfo, fileId, _fileSystemModule.IsValidRelativePath(fileInfo.FullName) && !_fileSystemModule.IsHiddenOrTemporary(fileInfo));

            // Removing by name and by id first keeps counts balanced. Example: a.txt renamed to
            // b.txt in a folder with count 3: removing the old entry by id makes it 2, and the add
            // below makes it 3 again.
            RemoveCachedFileEntry(localFileModel, builder);
            UpdateAlias(fileInfo.FullName, builder);
            UpdateEntityCount(fileInfo.Directory.FullName, 1, builder);
            builder.Add(localFileModel);
        }

        /// <summary>
        /// Walks depth first: the files of a directory are added before its subdirectories are
        /// walked.
        /// </summary>
        private void AddDirectoryEntry(string fullName, FileSystemSnapshot.Builder builder, CancellationToken cancellationToken)
        {
            var directoryInfo = _fileSystemModule.GetDirectoryInfo(fullName);
            if (!directoryInfo.Exists)
            {
                return;
            }

            if (!directoryInfo.FullName.Equals(_rootPath)) // don't add the RootDirectory. Add its children Files/Directories because the RootDirectory cannot be renamed
            {
                // The old folder entry is replaced, and its parent is decremented here and
                // incremented again below, so the parent count is unchanged on a re-add.
                builder.RemoveFolder(directoryInfo.FullName, out ImmutableLocalFolderModel cachedFolderInfo);
                if (cachedFolderInfo != null)
                {
                    UpdateEntityCount(_fileSystemModule.GetDirectoryName(cachedFolderInfo.FullName), -1, builder);
                }
                
                if (!directoryInfo.Exists)
                {
                    RemoveCachedFileSystemEntry(directoryInfo.FullName, builder);
                    return;
                }

                UpdateAlias(directoryInfo.FullName, builder);
                builder.Add(new ImmutableLocalFolderModel(directoryInfo.FullName, _fileSystemModule.IsValidRelativePath(directoryInfo) && !_fileSystemModule.IsHiddenOrTemporary(directoryInfo)));
                UpdateEntityCount(directoryInfo.Parent.FullName, 1, builder);

            }

            foreach (var file in directoryInfo.EnumerateFiles("*", SearchOption.TopDirectoryOnly))
            {
                // Cancellation is checked before each entry; the partly filled builder is
                // discarded by the caller.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException();
                }

                AddFileEntry(file, builder);
            }

            foreach (var directory in directoryInfo.EnumerateDirectories("*", SearchOption.TopDirectoryOnly))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException();
                }

                AddDirectoryEntry(directory, builder, cancellationToken);
            }
        }

        /// <summary>
        /// Removes by name and by id because a rename keeps the id under a new name while a
        /// replaced file keeps the name under a new id. Each distinct entry removed decrements its
        /// parent's count once; when name and id find the same entry, the id lookup finds nothing
        /// and the count drops once. With two entries, the one created later is returned.
        /// </summary>
        private ILocalFileModel RemoveCachedFileEntry(ILocalFileModel file, FileSystemSnapshot.Builder builder)
        {
            RemoveAlias(file.FullName, builder);

            builder.FilesByName.Remove(file.FullName, out ILocalFileModel byNameResult);
            if (byNameResult != null)
            {
                builder.FilesById.Remove(byNameResult.Id);
                builder.Files.Remove(byNameResult);
                UpdateEntityCount(_fileSystemModule.GetDirectoryName(byNameResult.FullName), -1, builder);
            }

            builder.FilesById.Remove(file.Id, out ILocalFileModel byIdResult);
            if (byIdResult != null)
            {
                builder.FilesByName.Remove(byIdResult.FullName);
                builder.Files.Remove(byIdResult);
                UpdateEntityCount(_fileSystemModule.GetDirectoryName(byIdResult.FullName), -1, builder);
            }

            if (byNameResult == null && byIdResult == null)
            {
                return null;
            }

            if (byNameResult != null && byIdResult == null)
            {
                return byNameResult;
            }

            if (byNameResult == null && byIdResult != null)
            {
                return byIdResult;
            }

            return byNameResult.Created > byIdResult.Created ? byNameResult : byIdResult;
        }

        /// <summary>
        /// Removes the entry and everything beneath it. Example: removing C:\a also removes
        /// C:\a\b.txt and C:\a\c, but not C:\ab.txt, since matches must equal the name or start
        /// with the name plus a separator, ignoring case.
        /// </summary>
        private void RemoveCachedFileSystemEntry(string fullName, FileSystemSnapshot.Builder builder)
        {
            // Trailing separators are trimmed so C:\a\ and C:\a match the same entries.
            fullName = GetNameFromAlias(fullName, builder).TrimEnd(_fileSystemModule.DirectorySeparatorChars);
            RemoveAlias(fullName, builder);
            
            var splitChars = _fileSystemModule.DirectorySeparatorChars
                .Select(c => fullName + c)
                .ToArray();
            // The keys are copied because the loop removes from the dictionary.
            var childFiles = builder.FilesByName.Keys.ToArray();
            foreach (var childEntry in childFiles)
            {
                if (childEntry.Equals(fullName, StringComparison.OrdinalIgnoreCase)
                    || splitChars.Any(p => childEntry.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                {
                    // This also drops the file's id entry and alias and decrements its folder's
                    // count.
                    RemoveCachedFileEntry(builder.FilesByName[childEntry], builder);
                }
            }

            var childDirectories = builder.FoldersByName.Keys.ToArray();
            foreach (var childEntry in childDirectories)
            {
                if (childEntry.Equals(fullName, StringComparison.OrdinalIgnoreCase)
                    || splitChars.Any(p => childEntry.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                {
                    RemoveAlias(childEntry, builder);
                    UpdateEntityCount(_fileSystemModule.GetDirectoryName(childEntry), -1, builder);
                    builder.FoldersByName.Remove(childEntry, out ImmutableLocalFolderModel folderInfo);
                    builder.Folders.Remove(folderInfo);
                }
            }
        }

        /// <summary>
        /// Paths of 247 characters or fewer get no alias; a null or blank alias, which the POSIX
        /// module always returns, records nothing.
        /// </summary>
        private void UpdateAlias(string name, FileSystemSnapshot.Builder builder)
        {
            if (name.Length <= 247)
            {
                return;
            }

            var alias = _fileSystemModule.GetAlias(name);
            if (string.IsNullOrWhiteSpace(alias))
            {
                return;
            }

            builder.UpdateAlias(alias.TrimEnd(_fileSystemModule.DirectorySeparatorChars), name.TrimEnd(_fileSystemModule.DirectorySeparatorChars));
        }

        private string GetNameFromAlias(string alias, FileSystemSnapshot.Builder builder)
        {
            // Trimming separators matches the trimmed keys stored by UpdateAlias.
            return builder.GetNameFromAlias(alias.TrimEnd(_fileSystemModule.DirectorySeparatorChars));
        }

        private void RemoveAlias(string name, FileSystemSnapshot.Builder builder)
        {
            builder.RemoveAlias(name.TrimEnd(_fileSystemModule.DirectorySeparatorChars));
        }

        /// <summary>
        /// Folder models are replaced rather than edited; the count never goes below zero, so 0
        /// with -1 stays 0.
        /// </summary>
        private void UpdateEntityCount(string directoryFullName, int countUpdate,FileSystemSnapshot.Builder builder)
        {
            // The root has no folder entry; the comparison is exact and case-sensitive.
            if (directoryFullName.Equals(_rootPath))
            {
                return;
            }

            if (!builder.FoldersByName.TryGetValue(directoryFullName, out ImmutableLocalFolderModel folderInfo))
            {
                return;
            }

            var folderInfoBuilder = folderInfo.ToBuilder();
            folderInfoBuilder.EntityCount += countUpdate;
            if (folderInfoBuilder.EntityCount < 0)
            {
                folderInfoBuilder.EntityCount = 0;
            }

            builder.RemoveFolder(directoryFullName, out _);
            builder.Add(folderInfoBuilder.ToImmutable());
        }

        #endregion
    }
}
