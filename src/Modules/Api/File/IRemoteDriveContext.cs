using System;
using System.Threading;
using System.Threading.Tasks;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File
{
    /// <summary>
    /// Maintains a drive context in the form of a complete drive snapshot,
    /// which can be updated using the provided methods.
    /// All locking is encapsulated in <see cref="IRemoteDriveContext"/>.
    /// </summary>
    public interface IRemoteDriveContext : IDisposable
    {
        /// <summary>
        /// The drive this context holds a snapshot of.
        /// </summary>
        Guid DriveId { get; }

        /// <summary>
        /// Returns a complete snapshot of the drive. Locking is handled inside the context.
        /// </summary>
        Task<RemoteDriveSnapshot> Snapshot(CancellationToken cancellationToken);

        Task Update(IRemoteFolderModel folder);

        /// <summary>
        /// Takes a creation time along with the folder to remove.
        /// </summary>
        Task Remove(IRemoteFolderModel folder, DateTime created);

        Task Update(IRemoteFileModel newItem);

        Task Remove(IRemoteFileModel item, DateTime created);
    }
}
