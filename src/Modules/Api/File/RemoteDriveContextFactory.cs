/*
 * Creates remote drive contexts from the shared API, web socket, file system and sync option
 * dependencies. Each Create returns a new context with its own snapshot, socket and locks. The
 * options are passed through unread, and the context reads the drive id when it is constructed, so
 * Create must run after that id has been written into the sync options.
 */
using Microsoft.Extensions.Options;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.WebSocket;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File
{
    public class RemoteDriveContextFactory : IRemoteDriveContextFactory
    {
        private readonly IFileApiModule _fileApiModule;
        private readonly IFileApiWebSocketFactory _fileApiWebSocketFactory;
        private readonly IFileSystemModule _fileSystemModule;
        private readonly IOptions<SyncOptions> _syncOptions;

        public RemoteDriveContextFactory(IFileApiModule fileApiModule, IFileApiWebSocketFactory fileApiWebSocketFactory,
            IFileSystemModule fileSystemModule, IOptions<SyncOptions> syncOptions)
        {
            _fileApiModule = fileApiModule;
            _fileApiWebSocketFactory = fileApiWebSocketFactory;
            _fileSystemModule = fileSystemModule;
            _syncOptions = syncOptions;
        }

        public IRemoteDriveContext Create()
        {
            return new RemoteDriveContext(_fileApiModule, _fileApiWebSocketFactory, _fileSystemModule, _syncOptions);
        }
    }
}
