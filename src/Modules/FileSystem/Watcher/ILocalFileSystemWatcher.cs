/*
 * Watcher contract: Start watches a directory with a cancellation token, events are read with
 * blocking Take or with non-blocking TryPeek and TryTake, and OnError reports failures.
 */
using System;
using System.IO;
using System.Threading;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Watcher.Events;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Watcher
{
    public interface ILocalFileSystemWatcher : IDisposable
    {
        /// <summary>
        /// Event raised when the internal buffer overflows.
        /// </summary>
        event Action<ErrorEventArgs> OnError;

        void Start(string directoryPath, CancellationToken cancellationToken);

        IFileSystemEvent Take(CancellationToken cancellationToken);

        bool TryPeek(out IFileSystemEvent fileSystemEvent);

        bool TryTake(out IFileSystemEvent fileSystemEvent);
    }
}
