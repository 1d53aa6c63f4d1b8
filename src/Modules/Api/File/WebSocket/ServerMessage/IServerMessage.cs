namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.WebSocket.ServerMessage
{
    public interface IServerMessage
    {
        /// <summary>
        /// The kind of entity the message is about: "file" or "folder".
        /// </summary>
        string Type { get; }
    }
}
