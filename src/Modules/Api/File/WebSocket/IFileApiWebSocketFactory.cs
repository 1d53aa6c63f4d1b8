/*
 * Factory interface whose single method returns a file API web socket.
 */
namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.WebSocket
{
    public interface IFileApiWebSocketFactory
    {
        IFileApiWebSocket Create();
    }
}
