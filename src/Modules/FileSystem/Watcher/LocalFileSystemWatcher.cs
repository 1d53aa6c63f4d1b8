/*
 * Wraps a FileSystemWatcher over a directory tree and turns its notifications into a queue of path
 * events for one consumer. Start subscribes handlers that add one event per created, changed or
 * deleted path and two per rename, new path first and old path second. Take blocks for the next
 * event, while TryTake and TryPeek return at once. The blocking collection sits over a
 * ConcurrentQueue held in a field, so TryPeek sees the same head that Take would return. Errors
 * from the watcher are passed on through OnError.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using NLog;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Watcher.Events;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Watcher
{
    public class LocalFileSystemWatcher : ILocalFileSystemWatcher
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private FileSystemWatcher _fileSystemWatcher;
        /// <summary>
        /// Disposed in Dispose so the cancellation callback no longer runs afterwards.
        /// </summary>
        private CancellationTokenRegistration _cancellationRegistration;
        private readonly BlockingCollection<IFileSystemEvent> _eventBlockingCollection;
        private readonly ConcurrentQueue<IFileSystemEvent> _eventQueue;
        public event Action<ErrorEventArgs> OnError;

        public LocalFileSystemWatcher()
        {
            _eventQueue = new ConcurrentQueue<IFileSystemEvent>();
            // Built with no capacity bound, so Add never blocks and events pile up until taken.
            _eventBlockingCollection = new BlockingCollection<IFileSystemEvent>(_eventQueue);
        }

        public void Dispose()
        {
            try
            {
                // Any exception during disposal is ignored.
                _cancellationRegistration.Dispose();
                _fileSystemWatcher?.Dispose();
                _eventBlockingCollection?.Dispose();
            }
            catch (Exception)
            {
            }
        }

        public void Start(string directoryPath, CancellationToken cancellationToken)
        {
            var directory = new DirectoryInfo(directoryPath);
            if (!directory.Exists)
            {
                throw new DirectoryNotFoundException($"{directory.FullName} does not exit");
            }

            _fileSystemWatcher = new FileSystemWatcher(directory.FullName)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite
            };

            _fileSystemWatcher.Created += On_Created;
            _fileSystemWatcher.Deleted += On_Deleted;
            _fileSystemWatcher.Changed += On_Changed;
            _fileSystemWatcher.Renamed += On_Renamed;
            _fileSystemWatcher.Error += On_Error;
            // A 256 KB buffer; when it overflows, the watcher raises Error, which reaches OnError.
            _fileSystemWatcher.InternalBufferSize = 262144;
            _fileSystemWatcher.IncludeSubdirectories = true;
            _fileSystemWatcher.EnableRaisingEvents = true;
            // The token ends watching: once it is cancelled, the watcher raises no more events.
            _cancellationRegistration = cancellationToken.Register(() => _fileSystemWatcher.EnableRaisingEvents = false);
        }

        public IFileSystemEvent Take(CancellationToken cancellationToken)
        {
            return _eventBlockingCollection.Take(cancellationToken);
        }

        public bool TryTake(out IFileSystemEvent fileSystemEvent)
        {
            // A timeout of zero returns false at once when the queue is empty.
            return _eventBlockingCollection.TryTake(out fileSystemEvent, 0);
        }

        public bool TryPeek(out IFileSystemEvent fileSystemEvent)
        {
            // Reads the queue under the blocking collection directly, since the collection has no
            // peek.
            return _eventQueue.TryPeek(out fileSystemEvent);
        }

        private void On_Error(object sender, ErrorEventArgs e)
        {
            OnError?.Invoke(e);
        }

        private void On_Renamed(object sender, RenamedEventArgs e)
        {
            _logger.Trace($"{e?.ChangeType} {e?.OldName} to {e?.Name}");
            if (!string.IsNullOrWhiteSpace(e?.FullPath))
            {
                // A rename queues both paths so the consumer updates the new entry and removes the
                // old one.
                _eventBlockingCollection.Add(new FileSystemEvent(e.FullPath, e.ChangeType.ToString()));
            }

            if (!string.IsNullOrWhiteSpace(e?.OldFullPath))
            {
                _eventBlockingCollection.Add(new FileSystemEvent(e.OldFullPath, e.ChangeType.ToString()));
            }
        }

        private void On_Changed(object sender, FileSystemEventArgs e)
        {
            _logger.Trace($"{e.ChangeType} {e.Name}");
            _eventBlockingCollection.Add(new FileSystemEvent(e.FullPath, e.ChangeType.ToString()));
        }

        private void On_Deleted(object sender, FileSystemEventArgs e)
        {
            _logger.Trace($"{e.ChangeType} {e.Name}");
            _eventBlockingCollection.Add(new FileSystemEvent(e.FullPath, e.ChangeType.ToString()));
        }

        private void On_Created(object sender, FileSystemEventArgs e)
        {
            _logger.Trace($"{e.ChangeType} {e.Name}");
            _eventBlockingCollection.Add(new FileSystemEvent(e.FullPath, e.ChangeType.ToString()));
        }
    }
}
