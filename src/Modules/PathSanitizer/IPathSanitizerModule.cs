/*
 * Turns local full names, relative paths, segment arrays and local or remote file and folder
 * models into one PathModel form, so paths from the file system and the remote drive can be
 * compared. The IsEqual overloads compare a model's path with a relative path string, and
 * GetNewTempPath supplies a fresh temporary path.
 */
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer.Model;

namespace Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer
{
    /// <summary>
    /// Ensure paths from different sources are normalized against the <see cref="Path.DirectorySeparatorChar"/>.
    /// </summary>
    public interface IPathSanitizerModule
    {
        /// <summary>
        /// Takes a path relative to the sync root, unlike GetPath(string), which takes a full local
        /// name.
        /// </summary>
        PathModel GetPathFromRelative(string relativePath);
        PathModel GetPath(string localFullName);
        PathModel GetPath(ILocalFileModel localFile);
        PathModel GetPath(ILocalFolderModel localFolder);
        PathModel GetPath(IRemoteFileModel remoteFile);
        PathModel GetPath(IRemoteFolderModel remoteFolder);
        /// <summary>
        /// Accepts segments already split, the form in which remote models store their paths.
        /// </summary>
        PathModel GetPath(string[] relativePathSegments);
        bool IsEqual(ILocalFileModel localFile, string relativePath);
        bool IsEqual(ILocalFolderModel localFolder, string relativePath);
        bool IsEqual(IRemoteFileModel remoteFile, string relativePath);
        bool IsEqual(IRemoteFolderModel remoteFolder, string relativePath);
        string GetNewTempPath();
    }
}
