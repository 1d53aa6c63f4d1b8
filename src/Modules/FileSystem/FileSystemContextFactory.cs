/*
 * Creates contexts that share the file system module, watcher factory and options held by the
 * factory. Each Create call returns a new context with its own snapshot, watcher and lock, so
 * contexts from one factory share no snapshot state.
 */
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Watcher;
using Microsoft.Extensions.Options;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem
{
    public class FileSystemContextFactory : IFileSystemContextFactory
    {
        private readonly IFileSystemModule _fileSystemModule;
        private readonly ILocalFileSystemWatcherFactory _localFileSystemWatcherFactory;
        private readonly IOptions<SyncOptions> _syncOptions;

        public FileSystemContextFactory(IFileSystemModule fileSystemModule, 
            ILocalFileSystemWatcherFactory localFileSystemWatcherFactory, 
            IOptions<SyncOptions> syncOptions)
        {
            _fileSystemModule = fileSystemModule;
            _localFileSystemWatcherFactory = localFileSystemWatcherFactory;
            _syncOptions = syncOptions;
        }

        public IFileSystemContext Create()
        {
            // The factory keeps no reference to the context, so disposing it is the caller's job.
            return new FileSystemContext(_fileSystemModule, _localFileSystemWatcherFactory, _syncOptions);
        }
    }
}
