using System;

namespace Lorvotia.Client.DesktopSync.Core.Modules.SyncState.Model
{
    /// <summary>
    /// The stored link between a local folder and a remote folder.
    /// </summary>
    public class FolderSyncStateModel
    {
        public Guid Id { get; set; }

        /// <summary>
        /// Path relative to the sync root.
        /// </summary>
        public string Name { get; set; }

        public string Local_Id { get; set; }

        public Guid Remote_Id { get; set; }

        public override string ToString()
            => $"{nameof(Id)}: {Id}, {nameof(Name)}: {Name}, {nameof(Local_Id)}: {Local_Id}, {nameof(Remote_Id)}: {Remote_Id}";
    }
}
