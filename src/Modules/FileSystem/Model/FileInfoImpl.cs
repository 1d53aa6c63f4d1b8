/*
 * Adapts a System.IO.FileInfo to IFileInfo by forwarding each property to the wrapped object.
 */
using System;
using System.IO;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model
{
    public class FileInfoImpl : IFileInfo
    {
        private readonly FileInfo _fileInfo;

        public FileInfoImpl(FileInfo fileInfo)
        {
            _fileInfo = fileInfo;
        }

        public string FullName => _fileInfo.FullName;
        public string Name => _fileInfo.Name;
        public bool Exists => _fileInfo.Exists;
        public FileAttributes Attributes => _fileInfo.Attributes;
        public long Length => _fileInfo.Length;
        public DateTime CreationTimeUtc => _fileInfo.CreationTimeUtc;
        public DateTime LastWriteTimeUtc => _fileInfo.LastWriteTimeUtc;
        /// <summary>
        /// The containing directory is wrapped in a new DirectoryInfoImpl on each read. The result
        /// is null when FileInfo reports no directory.
        /// </summary>
        public IDirectoryInfo Directory => _fileInfo.Directory == null ? null : new DirectoryInfoImpl(_fileInfo.Directory);
    }
}
