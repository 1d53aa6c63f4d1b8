using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem
{
    public interface IFileSystemModule
    {
        /// <summary>
        /// Holds every separator accepted when splitting paths.
        /// </summary>
        char[] DirectorySeparatorChars { get; }

        IFileInfo GetFileInfo(string fileName);

        IDirectoryInfo GetDirectoryInfo(string path);

        bool FileExists(string path);

        bool DirectoryExists(string path);

        string GetDirectoryName(string path);

        /// <summary>
        /// When replace is false, an existing destination is not overwritten.
        /// </summary>
        void MoveFile(string sourceFullName, string destinationFullName, bool replace);

        /// <summary>
        /// The hidden flag marks the created directory as hidden.
        /// </summary>
        DirectoryInfo CreateDirectory(string fullName, bool hidden = false);

        void CreateDirectoryFromFileName(string fileFullName, bool hidden = false);

        /// <summary>
        /// Create empty file. Replace existing.
        /// </summary>
        void CreateFile(string fullName);

        /// <summary>
        /// Returns false instead of throwing when the file is not deleted.
        /// </summary>
        bool TryDeleteFile(string fullName);

        /// <summary>
        /// Returns false instead of throwing when the directory is not deleted.
        /// </summary>
        bool TryDeleteDirectory(string fullName, bool recursive);

        Task SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc);

        Task SetCreationTimeUtc(string path, DateTime creationTimeUtc);

        ILocalFileModel GetFileModel(string fullName);

        ILocalFileModel GetFileModel(FileInfo fileInfo);

        /// <summary>
        /// Returns true if existing file and expected file have the same size and modified timestamp.
        /// <see cref="FileInfo.LastWriteTimeUtc"/>
        /// </summary>
        bool Compare(ILocalFileModel expectedFile);

        /// <summary>
        /// Compares two local models directly, rather than one model against the disk.
        /// </summary>
        bool Compare(ILocalFileModel file1, ILocalFileModel file2);

        Stream Open(string path, FileMode mode, FileAccess access, FileShare share);

        /// <summary>
        /// Validates relative path according to invalid path, file and directory names
        /// that are specified by current platform rules.
        /// <see cref="IsValidFileSystemName(string)"/>
        /// </summary>
        bool IsValidRelativePath(IEnumerable<string> path);

        /// <summary>
        /// Applies the same rules as the segment overload to the info's path.
        /// </summary>
        bool IsValidRelativePath(IFileSystemInfo fsInfo);

        bool IsValidRelativePath(string fullName);

        /// <summary>
        /// Validates single segment of file system name
        /// against invalid file and directory names specified
        /// by current platform rules.
        /// <see cref="Path.GetInvalidFileNameChars"/>
        /// </summary>
        bool IsValidFileSystemName(string name);

        bool IsValidFullName(string fullName);

        /// <summary>
        /// Returns an id for the file on the host's file system, matching ILocalFileModel.Id.
        /// </summary>
        string GetFileId(FileInfo file);

        string GetFileId(IFileInfo file);

        string GetDirectoryId(DirectoryInfo directory);

        /// <summary>
        /// Decides by full name whether a file is ignored.
        /// </summary>
        bool IsIgnoredFile(string fullName);

        string GetAlias(string path);

        /// <summary>
        /// The file and directory overloads each report hidden or temporary entries.
        /// </summary>
        bool IsHiddenOrTemporary(IFileInfo file);

        bool IsHiddenOrTemporary(IDirectoryInfo directory);
    }
}
