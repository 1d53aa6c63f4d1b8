using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Text;
using System;
using System.Threading.Tasks;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Microsoft.Extensions.Options;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem
{
    /// <summary>
    /// Windows module: IDs are the NTFS file index, and long paths get a short-name alias.
    /// </summary>
    public class NtfsFileSystemModule : BaseFileSystemModule
    {
        public NtfsFileSystemModule(IOptions<SyncOptions> syncOptions) : base(syncOptions) {}

        public override string GetFileId(FileInfo file)
        {
            // A file that is busy is tried up to 40 more times, 20 ms apart, which is about 0.8 s
            // at most.
            return GetFileId(file.FullName, 40);
        }

        public override string GetFileId(IFileInfo file)
        {
            return GetFileId(file.FullName, 40);
        }

        public override string GetDirectoryId(DirectoryInfo directory)
        {
            return GetDirectoryId(directory, 40);
        }

        public override string GetAlias(string path)
        {
            var buffer = new StringBuilder(33000);
            // The \\?\ prefix lets the call take paths longer than MAX_PATH; the buffer allows
            // about 33,000 characters, which covers the longest extended path.
            Interop.GetShortPathName(@"\\?\" + path, buffer, buffer.Capacity);
            if (buffer.Length == 0)
            {
                return null;
            }

            // Removes the four-character \\?\ prefix that the call echoes back.
            return buffer.Remove(0, 4).ToString();
        }

        #region Helpers

        private string GetFileId(string fileName, int retries)
        {
            try
            {
                // Sharing read, write and delete lets the ID be read while other programs still
                // have the file open.
                using (var fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    Interop.BY_HANDLE_FILE_INFORMATION fi = new Interop.BY_HANDLE_FILE_INFORMATION();
                    Interop.GetFileInformationByHandle(fileStream.SafeFileHandle, out fi);
                    // The 64-bit index is built from two 32-bit halves, e.g. high 1 and low 5 give
                    // 4294967301.
                    return ((((ulong)fi.FileIndexHigh) << 32) + fi.FileIndexLow).ToString();
                }
            }
            catch (DirectoryNotFoundException)
            {
                throw;
            }
            catch (EndOfStreamException)
            {
                throw;
            }
            catch (FileLoadException)
            {
                throw;
            }
            catch (PathTooLongException)
            {
                throw;
            }
            catch (FileNotFoundException) // File Has been deleted
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (IOException)
            {
                if (retries <= 0)
                {
                    return null;
                }

                Task.Delay(20).Wait();
                return GetFileId(fileName, retries - 1);
            }
        }

        private string GetDirectoryId(DirectoryInfo directory, int retries)
        {
            // The flags ask for backup semantics, which a directory handle needs, together with
            // normal attributes.
            var handle = Interop.CreateFile(@"\\?\" + directory.FullName, FileAccess.Read, FileShare.Read, IntPtr.Zero, FileMode.Open, 0x02000080u, IntPtr.Zero);
            string fileIndex;
            using (var safeHandle = new SafeFileHandle(handle, true))
            {
                var fi = new Interop.BY_HANDLE_FILE_INFORMATION();
                Interop.GetFileInformationByHandle(safeHandle, out fi);
                fileIndex = ((((ulong)fi.FileIndexHigh) << 32) + fi.FileIndexLow).ToString();
            }

            // An index of 0 is taken as a failed read and retried; once retries run out an
            // IOException is thrown.
            if (string.IsNullOrWhiteSpace(fileIndex) || (fileIndex == "0"))
            {
                if (retries <= 0)
                {
                    throw new IOException();
                }

                Task.Delay(20).Wait();
                fileIndex = GetDirectoryId(directory, retries - 1);
            }

            return fileIndex;
        }

        #endregion 

        #region Interop

        /// <summary>
        /// https://blogs.msdn.microsoft.com/vancem/2006/09/20/dynamically-growing-a-stringbuilder/
        /// https://stackoverflow.com/questions/3012097/how-to-refresh-mapped-network-drives-programmatically
        /// https://docs.microsoft.com/en-us/windows/desktop/api/fileapi/nf-fileapi-getfileinformationbyhandle
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/aa364952(v=vs.85).aspx
        /// http://pinvoke.net/default.aspx/kernel32.GetShortPathName
        /// </summary>
        private static class Interop
        {
            /// <summary>
            /// Retrieves file information for the specified file.
            /// </summary>
            /// <param name="hFile">A handle to the file that contains the information to be retrieved.
            /// This handle should not be a pipe handle.</param>
            /// <param name="lpFileInformation">A pointer to a structure that receives the file information.</param>
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern bool GetFileInformationByHandle(
                SafeFileHandle hFile,
                out BY_HANDLE_FILE_INFORMATION lpFileInformation);

            /// <summary>
            /// Creates or opens a file, pipe, drive, etc.
            /// </summary>
            /// <param name="lpFileName">The path to the file. This can be a UNC path, 
            /// a path to a particular drive, NT Device paths (the full name for a
            /// device and not its drive letter: \\?\GLOBALROOT\Device\...). If the path
            /// is more than MAX_PATH characters, it must be in wide form and prefixed with \\?\.
            /// \\?\C:\Very\Long\Path</param>
            /// <param name="dwDesiredAccess">The requested access to the file.</param>
            /// <param name="dwShareMode">Compatibility with file locking.</param>
            /// <param name="lpSecurityAttributes">The security descriptor.</param>
            /// <param name="dwCreationDisposition">How to create or truncate the result.</param>
            /// <param name="dwFlagsAndAttributes">Sepcial attributes requested to the created
            /// file handle.</param>
            /// <param name="hTemplateFile">Handle with GENERIC_READ access to a file. When
            /// specified, it makes the newly created hFile have equivalent attributes and
            /// file state.</param>
            /// <returns>An accessible opened file handle if success, an invalid handle if failed. Call
            /// GetLastError for more information</returns>
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr CreateFile(
                string lpFileName,
                [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess,
                [MarshalAs(UnmanagedType.U4)] FileShare dwShareMode,
                IntPtr lpSecurityAttributes,
                [MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition,
                uint dwFlagsAndAttributes,
                IntPtr hTemplateFile);

            /// <summary>
            /// Contains information that the GetFileInformationByHandle function retrieves.
            /// </summary>
            public struct BY_HANDLE_FILE_INFORMATION
            {
                public uint FileAttributes;
                public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
                public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
                public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
                public uint VolumeSerialNumber;
                public uint FileSizeHigh;
                public uint FileSizeLow;
                public uint NumberOfLinks;
                public uint FileIndexHigh;
                public uint FileIndexLow;
            }

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern int GetShortPathName(
                string pathName,
                StringBuilder shortName,
                int cbShortName);
        }

        #endregion
    }
}
