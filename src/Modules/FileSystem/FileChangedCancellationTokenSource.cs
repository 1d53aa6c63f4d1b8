using Microsoft.Extensions.Options;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Lorvotia.Client.DesktopSync.Core.Configuration;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem {
    /// <summary>
    /// Cancels itself when the watched file, or any folder that contains it, is created, changed,
    /// deleted or renamed anywhere under the sync root.
    /// </summary>
    public class FileChangedCancellationTokenSource : CancellationTokenSource, IFileChangedCancellationTokenSource {

        static NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The connected file system module
        /// </summary>
        readonly IFileSystemModule _fileSystemModule;

        /// <summary>
        /// Used to watch changes of open files
        /// </summary>
        FileSystemWatcher _fileSystemWatcher;

        /// <summary>
        /// When a token has been disposed, the File Changed
        /// cancellation token source is disposed as well.
        /// </summary>
        bool _isDisposed = false;

        /// <summary>
        /// The file that's watched
        /// </summary>
        string _watchedFile;

        public FileChangedCancellationTokenSource(IFileSystemModule fileSystemModule, IOptions<SyncOptions> syncOptions, string fullName) {
            _fileSystemModule = fileSystemModule;
            // FileInfo makes the path absolute, so the comparisons in TryCancel run against a full
            // path.
            var file = new FileInfo(fullName);
            _watchedFile = file.FullName;

            _fileSystemWatcher = new FileSystemWatcher(syncOptions.Value.RootFolder) {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.CreationTime
            };

            _fileSystemWatcher.Created += FileChanged;
            _fileSystemWatcher.Changed += FileChanged;
            _fileSystemWatcher.Deleted += FileChanged;
            _fileSystemWatcher.Renamed += FileRenamed;           
            // Subdirectories must be included, since the watched file can sit at any depth below
            // the root.
            _fileSystemWatcher.IncludeSubdirectories = true;
            _fileSystemWatcher.EnableRaisingEvents = true;
        }

        void FileRenamed(object sender, RenamedEventArgs e) {
            _logger.Trace($"{e?.OldName} renamed to {e?.Name}");
            // The old path is checked, so renaming the file or a parent folder cancels, while
            // renaming something onto that name does not.
            TryCancel(e.OldFullPath, e.ChangeType);
        }

        void FileChanged(object sender, FileSystemEventArgs e) {
            _logger.Trace($"{e?.Name} changed ({e?.ChangeType})");
            TryCancel(e.FullPath, e.ChangeType);
        }

        protected void TryCancel(string fullPath, WatcherChangeTypes changeType) {
            if (_isDisposed) {
                return;
            }

            // A Changed event on a folder is ignored, so a file written next to the watched one
            // does not cancel it.
            if (changeType == WatcherChangeTypes.Changed &&
                !_watchedFile.Equals(fullPath, StringComparison.OrdinalIgnoreCase)) {
                return;
            }

            // Only cancel if the changed file is equal to the watched one.
            // Changes to a file or its parent will be included as well.
            if (!_watchedFile.Equals(fullPath) &&
                !_watchedFile.StartsWith(fullPath + Path.DirectorySeparatorChar)) {
                return;
            }

            // Events arrive on a watcher thread and can race with Dispose, so the flag is checked
            // again and a late disposal is swallowed.
            try {
                if (!_isDisposed) {
                    Cancel();
                }
            }
            catch (ObjectDisposedException) {
            }
        }

        protected override void Dispose(bool disposing) {
            try {
                // Raising stops before disposal so no new events start while the source is being
                // torn down.
                _fileSystemWatcher.EnableRaisingEvents = false;
                _fileSystemWatcher.Dispose();
                _fileSystemWatcher = null;
            }
            catch (Exception) {
                // No worries.
            }

            base.Dispose(disposing);
            _isDisposed = true;
        }
    }
}
