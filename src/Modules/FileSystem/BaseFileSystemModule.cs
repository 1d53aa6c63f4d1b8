/*
 * Wraps System.IO file and directory operations behind IFileSystemModule and leaves file ids,
 * directory ids and aliases to subclasses. The constructor picks the platform rules for name
 * checks: on Windows, reserved device names are rejected and names are capped at 255 characters.
 * The relative-path checks first remove the configured root folder, then test each path segment
 * with IsValidFileSystemName. The timestamp setters wait until the file can be opened for read and
 * write before writing. The hidden-or-temporary test walks up from a file through its parent
 * directories and stops at the root folder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using NLog;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem
{
    public abstract class BaseFileSystemModule : IFileSystemModule{

        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly IOptions<SyncOptions> _syncOptions;
        /// <summary>
        /// Stays null outside Windows, and every use goes through ?. with a false fallback, so
        /// there is no reserved-name check there.
        /// </summary>
        private Regex _invalidNameRegex;
        /// <summary>
        /// int.MaxValue means no length limit outside Windows.
        /// </summary>
        private int _filesystemNameMaxLength = int.MaxValue;

        public BaseFileSystemModule(IOptions<SyncOptions> syncOptions)
        {
            _syncOptions = syncOptions;

            // The pattern matches a reserved name alone or followed by dots and anything, e.g.
            // "con", "NUL.txt" and "com1.tar.gz", but not "CONSOLE", because the text after the
            // name must start with a dot.
            if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows)){
                // see https://support.microsoft.com/en-us/help/909799/some-disallowed-file-names-in-windows
                _invalidNameRegex = new Regex("^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\\.+.*)*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                _filesystemNameMaxLength = 255;
            }
        }

        public abstract string GetFileId(FileInfo file);

        public abstract string GetFileId(IFileInfo file);

        public abstract string GetDirectoryId(DirectoryInfo directory);

        public abstract string GetAlias(string path);

        public char[] DirectorySeparatorChars {
            // A new array is built on each call; on Unix both entries are '/', which does no harm
            // to Split, TrimStart or IsPartOfPath.
            get { return new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }; }
        }

        public IFileInfo GetFileInfo(string fileName)
        {
            return new FileInfoImpl(new FileInfo(fileName));
        }

        public IDirectoryInfo GetDirectoryInfo(string path)
        {
            return new DirectoryInfoImpl(new DirectoryInfo(path));
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public string GetDirectoryName(string path){
            return Path.GetDirectoryName(path);
        }

        public void MoveFile(string sourceFileName, string destFileName, bool replace)
        {
            if(replace){
                // A failed delete is only traced, so File.Move then throws if the destination
                // still exists, since this overload does not overwrite.
                TryDeleteFile(destFileName);
            }
            File.Move(sourceFileName, destFileName);
        }

        public DirectoryInfo CreateDirectory(string fullName, bool hidden = false)
        {
            Directory.CreateDirectory(fullName);
            var directory = new DirectoryInfo(fullName);
            if(hidden){
                // Assigning Attributes replaces every existing attribute with exactly Hidden and
                // Archive.
                directory.Attributes = FileAttributes.Hidden | FileAttributes.Archive;
            }
            return directory;
        }

        public void CreateDirectoryFromFileName(string fileFullName, bool hidden = false)
        {
            var directory = new FileInfo(fileFullName).Directory;
            directory.Create();
            if(hidden){
                directory = new DirectoryInfo(directory.FullName);
                directory.Attributes = FileAttributes.Hidden | FileAttributes.Archive;
            }
        }

        public void CreateFile(string fullName)
        {
            // FileMode.CreateNew throws if the file already exists, so this only ever creates a
            // new empty file.
            using(var stream = File.Open(fullName, FileMode.CreateNew)){
                stream.Close();
            }
        }

        public bool TryDeleteFile(string fullName)
        {
            try{
                // File.Delete does not throw for a missing file in an existing directory, so true
                // does not prove that a file was removed.
                File.Delete(fullName);
                return true;
            } catch(Exception ex){
                _logger.Trace(ex.Message);
                return false;
            }
        }

        public bool TryDeleteDirectory(string fullName, bool recursive)
        {
            if(!Directory.Exists(fullName)){
                return false;
            }
            try{
                // Finder's .DS_Store is removed first so that a non-recursive delete of an
                // otherwise empty folder can succeed.
                if(RuntimeInformation.IsOSPlatform(OSPlatform.OSX)){
                    File.Delete($"{fullName}/.DS_Store");    
                }
                Directory.Delete(fullName, recursive);
                return true;
            }   catch (Exception ex) {
                _logger.Trace(ex.Message);
                return false;
            }
        }

        public async Task SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc)
        {
            // With CancellationToken.None the wait never gives up while another process keeps the
            // file locked.
            await WaitForFileLock(path, CancellationToken.None);
            File.SetLastWriteTimeUtc(path, lastWriteTimeUtc);
        }

        public async Task SetCreationTimeUtc(string path, DateTime creationTimeUtc)
        {
            await WaitForFileLock(path, CancellationToken.None);
            File.SetCreationTimeUtc(path, creationTimeUtc);
        }

        public bool Compare(ILocalFileModel expectedFile)
        {
            var actualFile = GetFileModel(expectedFile.FullName);
            // A file that does not exist on disk never matches.
            if (actualFile == null)
            {
                return false;
            }
            return Compare(actualFile, expectedFile);
        }

        /// <summary>
        /// All four fields must agree: the path by exact, case-sensitive string equality, the
        /// timestamp exactly, the size, and the id.
        /// </summary>
        public bool Compare(ILocalFileModel file1, ILocalFileModel file2)
        {
            if(!file1.FullName.Equals(file2.FullName)){
                return false;
            }
            if(file1.LastUpdatedUTC != file2.LastUpdatedUTC){
                return false;
            }
            if(file1.Size != file2.Size){
                return false;
            }
            if (!file1.Id.Equals(file2.Id))
            {
                return false;
            }
            return true;
        }

        public Stream Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return File.Open(path, mode, access, share);
        }

        public bool IsValidRelativePath(IEnumerable<string> path){
            return path.All(p => IsValidFileSystemName(p));
        }

        public bool IsValidRelativePath(IFileSystemInfo fsInfo)
        {
            // Replace removes every occurrence of the root string, not just a prefix. For root
            // "/data/sync", "/data/sync/a/b.txt" becomes "/a/b.txt", then "a/b.txt", then
            // ["a","b.txt"]. The root itself yields [""], which fails because blank names are
            // invalid.
            var relativePath = fsInfo.FullName.Replace(_syncOptions.Value.RootFolder, "")
                                              .TrimStart(DirectorySeparatorChars)
                                              .Split(DirectorySeparatorChars);
            return IsValidRelativePath(relativePath);
        }

        public bool IsValidRelativePath(string fullName)
        {
            // Same steps as the overload above, applied to a plain string.
            var relativePath = fullName.Replace(_syncOptions.Value.RootFolder, "")
                                              .TrimStart(DirectorySeparatorChars)
                                              .Split(DirectorySeparatorChars);
            return IsValidRelativePath(relativePath);
        }

        public bool IsValidFullName(string fullName)
        {
            // Blank input counts as valid here, unlike in IsValidFileSystemName.
            if(string.IsNullOrWhiteSpace(fullName)){
                return true;
            }
            var path = fullName.Split(DirectorySeparatorChars);
            // Segments get the dot, tilde, percent and reserved-name checks but not the
            // invalid-character or length checks; the empty first segment of an absolute path
            // passes these tests.
            if(path.Any(e => e.StartsWith('.') || e.EndsWith('.') || e.StartsWith('~') || e.Contains('%') || (_invalidNameRegex?.IsMatch(e) ?? false))){
                return false;
            }
            try{
                // GetFullPath throws on malformed paths, and any such exception becomes false.
                Path.GetFullPath(fullName);
                return true;
            } catch(Exception){
                return false;
            }
        }
        
        /// <summary>
        /// Determines if the provided string is a valid filesystem name.
        /// </summary>
        /// <param name="name">A file or directory name.</param>
        /// <returns>True if the name is valid</returns>
        public bool IsValidFileSystemName(string name)
        {
            if(string.IsNullOrWhiteSpace(name)){
                return false;
            }
            // For example, ".gitignore" and "notes." are both rejected.
            if(name.StartsWith('.') || name.EndsWith('.')){
                return false;
            }
            if(name.Contains('%')){
                return false;
            }
            // This rejects names such as "~$report.docx", which IsHiddenOrTemporary would also
            // treat as temporary.
            if(name.StartsWith('~')){
                return false;
            }
            if(_invalidNameRegex?.IsMatch(name) ?? false){
                return false;
            }
            // The invalid set depends on the platform: on Windows it includes ':', '*', '?', the
            // separators and control characters; on Unix only '\0' and '/'.
            if(name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0){
                return false;
            }
            // On Windows a 256-character name is rejected; a 255-character name passes.
            if(name.Length > _filesystemNameMaxLength){
                return false;
            }
            return true;
        }

        public ILocalFileModel GetFileModel(string fullName)
        {
            return GetFileModel(new FileInfo(fullName));
        }

        public ILocalFileModel GetFileModel(FileInfo fileInfo)
        {
            // A missing file gives null, which Compare(ILocalFileModel) relies on.
            if(!fileInfo.Exists){
                return null;
            } else {
                var fileId = GetFileId(fileInfo);
                // The flag passed in is true only when neither the file nor any directory above it
                // up to the root is hidden or temporary.
                return new ImmutableLocalFileModel(fileInfo, fileId, !IsHiddenOrTemporary(new FileInfoImpl(fileInfo)));
            }
        }

        public bool IsIgnoredFile(string fullName)
        {
            // Only entries strictly beneath the database and temp paths are ignored, not those
            // paths themselves.
            if(IsPartOfPath(_syncOptions.Value.DbPath, fullName)){
                return true;
            }
            if(IsPartOfPath(_syncOptions.Value.TempPath, fullName)){
                return true;
            }
            if(RuntimeInformation.IsOSPlatform(OSPlatform.OSX)){
                // Any .DS_Store segment counts, so files inside a folder named that way are
                // ignored too.
                if(fullName.Split(DirectorySeparatorChars).Any(s => s.Equals(".DS_Store", StringComparison.OrdinalIgnoreCase))){
                    return true;
                }
            }
            return false;
        }

        private Task WaitForFileLock(string fullName, CancellationToken cancellationToken)
        {
            // The token is checked before each attempt; the callers in this class pass None, so
            // the loop ends only by opening the file or by an exception.
            return Task.Run(() => {
                while(true){
                    if(cancellationToken.IsCancellationRequested){
                        throw new TaskCanceledException();
                    }
                    // Retries every 100 ms until the file opens for read and write under
                    // FileShare.ReadWrite. A missing file ends the wait with its exception, so only
                    // a file that exists but stays locked is waited for.
                    try{
                        using(var stream = File.Open(fullName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)){
                            stream.Close();		
                            break;
                        }
                    } catch(IOException) when(File.Exists(fullName)){
                        Thread.Sleep(100);
                        continue;
                    }
                }
            }, cancellationToken);
        }

        protected bool IsPartOfPath(string path, string fullName)
        {
            // Trailing separators are trimmed so "/tmp/x/" and "/tmp/x" behave the same, and a
            // separator is required after the prefix, so "/tmp/xy/f" is not treated as under
            // "/tmp/x".
            path = path.TrimEnd(DirectorySeparatorChars);
            foreach(var sep in DirectorySeparatorChars){
                if(fullName.StartsWith(path + sep)){
                    return true;
                }
            }
            return false;
        }

        public bool IsHiddenOrTemporary(IFileInfo file)
        {
            // A leading '~' or '.' marks the file itself, whatever its attributes.
            if(file.Name.StartsWith('~') || file.Name.StartsWith('.')){
                return true;
                
            }
            if(file.Attributes.HasFlag(FileAttributes.Hidden) || file.Attributes.HasFlag(FileAttributes.Temporary)){
                return true;
            }
            if(file.Directory == null){
                return false;
            }
            // Otherwise the answer depends on the containing directory chain.
            return IsHiddenOrTemporary(file.Directory);
        }

        public bool IsHiddenOrTemporary(IDirectoryInfo directory)
        {
            // Reaching the root folder ends the walk with false, so attributes on the root and its
            // ancestors are ignored; the match is exact string equality with the configured value.
            if(directory.FullName.Equals(_syncOptions.Value.RootFolder)){
                return false;
            }
            // Directory names starting with '.' or '~' are not tested here, only their attributes.
            if(directory.Attributes.HasFlag(FileAttributes.Hidden) || directory.Attributes.HasFlag(FileAttributes.Temporary)){
                return true;
            }
            if(directory.Parent == null){
                // A directory outside the root is walked all the way up to the filesystem root.
                return false;
            }
            return IsHiddenOrTemporary(directory.Parent);
        }
    }
}
