/*
 * File abstraction: name, existence, attributes, length, UTC creation and last write times, and
 * the containing directory.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model
{
    public interface IFileInfo : IFileSystemInfo
    {
        string Name { get; }
        bool Exists { get; }
        FileAttributes Attributes { get; }
        long Length { get; }
        DateTime CreationTimeUtc { get; }
        DateTime LastWriteTimeUtc { get; }

        IDirectoryInfo Directory { get; }
    }
}
