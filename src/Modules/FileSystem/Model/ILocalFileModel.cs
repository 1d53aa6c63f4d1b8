using System;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model
{
    public interface ILocalFileModel
    {
        string FullName { get; }
        /// <summary>
        /// Unique ID of the file on the host's file system.
        /// <see cref="IFileSystemModule.GetFileId(System.IO.FileInfo)"/>
        /// </summary>
        string Id { get; }

        /// <summary>
        /// UTC Unix timestamp of the <see cref="FileSystemInfo.LastWriteTimeUtc"/>.
        /// </summary>
        uint LastUpdatedUTC { get; }
        /// <summary>
        /// File length in bytes.
        /// </summary>
        long Size { get; }
        /// <summary>
        /// The file's creation time.
        /// </summary>
        DateTime Created { get; }
        /// <summary>
        /// Check if file name and attributes are in valid format.
        /// </summary>
        bool SyncValid { get; }
    }
}
