/*
 * Adapts a System.IO.DirectoryInfo to IDirectoryInfo by forwarding each property and both
 * enumerations to the wrapped object.
 */
using System.Collections.Generic;
using System.IO;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model
{
    public class DirectoryInfoImpl : IDirectoryInfo
    {
        private readonly DirectoryInfo _directoryInfo;

        public DirectoryInfoImpl(DirectoryInfo directoryInfo)
        {
            _directoryInfo = directoryInfo;
        }

        public string FullName => _directoryInfo.FullName;
        public string Name => _directoryInfo.Name;
        public bool Exists => _directoryInfo.Exists;
        public FileAttributes Attributes => _directoryInfo.Attributes;
        /// <summary>
        /// A root directory has no parent, so null passes through. Otherwise a new wrapper is built
        /// on every read, so two reads give two distinct objects.
        /// </summary>
        public IDirectoryInfo Parent => _directoryInfo.Parent == null ? null : new DirectoryInfoImpl(_directoryInfo.Parent);

        /// <summary>
        /// Uses the wrapped directory's full path with the static Directory API and yields path
        /// strings, not wrapped objects.
        /// </summary>
        public IEnumerable<string> EnumerateFiles(string searchPattern, SearchOption searchOption)
            => Directory.EnumerateFiles(_directoryInfo.FullName, searchPattern, searchOption);

        public IEnumerable<string> EnumerateDirectories(string searchPattern, SearchOption searchOption)
            => Directory.EnumerateDirectories(_directoryInfo.FullName, searchPattern, searchOption);
    }
}
