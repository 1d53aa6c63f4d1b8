using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.WebSocket.ServerMessage
{
    /// <summary>
    /// Sent by the server after a file or folder of the drive was changed or removed.
    /// </summary>
    public class EntityEventMessage : IEntityEventMessage
    {
        public const string FileType = "file";
        public const string FolderType = "folder";

        public string Type { get; set; }

        /// <summary>
        /// "changed" or "removed".
        /// </summary>
        public string Event { get; set; }

        public Guid Id { get; set; }

        /// <summary>
        /// Why the entity was removed; unknown for a change.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public RemoveAction RemoveAction { get; set; }

        public override string ToString()
            => $"{nameof(Type)}: {Type}, {nameof(Event)}: {Event}, {nameof(Id)}: {Id}, {nameof(RemoveAction)}: {RemoveAction}";
    }
}
