/*
 * Directory abstraction: name, existence, attributes and parent, plus enumeration of contained
 * files and directories as path strings, filtered by a search pattern and a depth option.
 */
using System.Collections.Generic;
using System.IO;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model
{
    public interface IDirectoryInfo : IFileSystemInfo
    {
        string Name { get; }
        bool Exists { get; }
        FileAttributes Attributes { get; }
        IDirectoryInfo Parent { get; }
        IEnumerable<string> EnumerateFiles(string searchPattern, SearchOption searchOption);
        IEnumerable<string> EnumerateDirectories(string searchPattern, SearchOption searchOption);
    }
}
