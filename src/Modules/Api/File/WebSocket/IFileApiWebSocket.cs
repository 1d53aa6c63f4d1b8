/*
 * Contract for a drive event stream. Start binds it to a drive. Messages are read with blocking
 * Take or with non-blocking TryPeek and TryTake, and OnWebSocketClose signals that the connection
 * closed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.WebSocket.ServerMessage;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.WebSocket
{
    public interface IFileApiWebSocket : IDisposable
    {
        event Action OnWebSocketClose;

        bool TryPeek(out IEntityEventMessage message);

        Task Start(Guid driveId, CancellationToken cancellationToken);

        IEntityEventMessage Take(CancellationToken cancellationToken);

        bool TryTake(out IEntityEventMessage message);
    }
}
