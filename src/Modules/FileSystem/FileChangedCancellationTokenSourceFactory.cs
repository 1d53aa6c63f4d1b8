/*
 * Creates file-watching cancellation token sources, giving each one the module and sync options
 * injected here; each source watches under the root folder set in those options.
 */
using Microsoft.Extensions.Options;
using Lorvotia.Client.DesktopSync.Core.Configuration;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem {
    public class FileChangedCancellationTokenSourceFactory : IFileChangedCancellationTokenSourceFactory {

        readonly IFileSystemModule _fileSystemModule;
        readonly IOptions<SyncOptions> _syncOptions;

        public FileChangedCancellationTokenSourceFactory(IFileSystemModule fileSystemModule, IOptions<SyncOptions> syncOptions) {
            _fileSystemModule = fileSystemModule;
            _syncOptions = syncOptions;
        }

        /// <summary>
        /// Each call builds a new source with its own watcher, and disposing that source stops its
        /// watcher.
        /// </summary>
        public IFileChangedCancellationTokenSource Create(string fileFullName) {
            return new FileChangedCancellationTokenSource(_fileSystemModule, _syncOptions, fileFullName);
        }
    }
}
