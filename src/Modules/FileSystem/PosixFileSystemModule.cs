/*
 * Supplies file and directory ids on POSIX systems by reading inode numbers through Mono.Unix, so
 * an entry keeps its id across a rename within one file system. It never produces an alias, so
 * FileSystemContext records no short names on these systems.
 */
using System;
using System.IO;
using Microsoft.Extensions.Options;
using Mono.Unix;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem
{
    public class PosixFileSystemModule : BaseFileSystemModule
    {
        public PosixFileSystemModule(IOptions<SyncOptions> syncOptions) : base(syncOptions) {}

        public override string GetFileId(FileInfo file)
        {
            try
            {
                // A null entry gives a null id through the null-conditional, and
                // InvalidOperationException is mapped to null as well; FileSystemContext leaves
                // files with a null id out of its snapshot.
                return UnixFileSystemInfo.GetFileSystemEntry(file.FullName)?.Inode.ToString();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        public override string GetFileId(IFileInfo file)
        {
            try
            {
                return UnixFileSystemInfo.GetFileSystemEntry(file.FullName)?.Inode.ToString();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        public override string GetDirectoryId(DirectoryInfo directory)
        {
            try
            {
                return UnixFileSystemInfo.GetFileSystemEntry(directory.FullName)?.Inode.ToString();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        public override string GetAlias(string path)
        {
            // No short-name form exists here, so null tells callers there is no alias.
            return null;
        }
    }
}
