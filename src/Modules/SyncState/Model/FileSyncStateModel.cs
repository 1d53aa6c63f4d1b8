using System;

namespace Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model
{
    /// <summary>
    /// The stored link between a local file and a remote file as of their last sync.
    /// </summary>
    public class FileSyncStateModel
    {
        public Guid Id { get; set; }

        /// <summary>
        /// Path relative to the sync root.
        /// </summary>
        public string Name { get; set; }

        public string Local_Id { get; set; }
        public uint Local_SyncTimeUtc { get; set; }

        public Guid Remote_FileId { get; set; }
        public uint Remote_SyncTimeUtc { get; set; }
        public Guid Remote_FileVersionId { get; set; }

        public override string ToString()
            => $"{nameof(Id)}: {Id}, {nameof(Name)}: {Name}, {nameof(Local_Id)}: {Local_Id}, " +
                $"{nameof(Local_SyncTimeUtc)}: {Local_SyncTimeUtc}, {nameof(Remote_FileId)}: {Remote_FileId}, " +
                $"{nameof(Remote_SyncTimeUtc)}: {Remote_SyncTimeUtc}, {nameof(Remote_FileVersionId)}: {Remote_FileVersionId}";
    }
}
