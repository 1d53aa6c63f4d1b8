/*
 * Creates a new, unstarted event socket for each caller; RemoteDriveContext asks for one each time
 * it rebuilds its snapshot.
 */
namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.WebSocket
{
    public class FileApiWebSocketFactory : IFileApiWebSocketFactory
    {
        private readonly IFileApiModule _fileApiModule;

        public FileApiWebSocketFactory(IFileApiModule fileApiModule)
        {
            _fileApiModule = fileApiModule;
        }

        public IFileApiWebSocket Create()
        {
            return new FileApiWebSocket(_fileApiModule);
        }
    }
}
