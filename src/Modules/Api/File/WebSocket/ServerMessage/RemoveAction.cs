namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.WebSocket.ServerMessage
{
    /// <summary>
    /// Reason for removal of the entity.
    /// </summary>
    public enum RemoveAction
    {
        /// <summary>
        /// Unknown operation.
        /// </summary>
        unknown = 0,

        /// <summary>
        /// The file or folder has been deleted.
        /// </summary>
        delete = 2,

        /// <summary>
        /// The file or folder has been moved within a drive.
        /// </summary>
        move_in_drive = 3,

        /// <summary>
        /// The file or folder has been moved to a different drive.
        /// The event is emitted only for the destination drive as there's no guarantee
        /// that the source drive belongs to the same account.
        /// </summary>
        move_between_drives = 4
    }
}
