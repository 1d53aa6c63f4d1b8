using System;
using System.Threading;
using System.Threading.Tasks;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem
{
    /// <summary>
    /// Encapsulates all the file system elements and exposes
    /// methods which provide a complete context view and can be used in a thread safe fashion. 
    /// </summary>
    public interface IFileSystemContext : IDisposable
    {
        /// <summary>
        /// Get a complete file system snapshot.
        /// </summary>
        Task<FileSystemSnapshot> Snapshot(CancellationToken cancellationToken);

        /// <summary>
        /// Update the file system entry associated with file system entry at specified path.
        /// If the file or folder at provided full name doesn't exist, it is removed from
        /// from the context.
        /// Providing a non-existent path will result in removal of files and folders
        /// which were in given path.
        /// </summary>
        Task Update(string fullName, CancellationToken cancellationToken = default);
    }
}
