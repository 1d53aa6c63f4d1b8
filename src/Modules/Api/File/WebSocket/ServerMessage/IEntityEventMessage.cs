/*
 * Server message tied to a single entity, identified by its GUID.
 */
using System;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.WebSocket.ServerMessage
{
    public interface IEntityEventMessage : IServerMessage
    {
        Guid Id { get; }
    }
}
