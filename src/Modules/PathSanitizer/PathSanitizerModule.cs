/*
 * Converts between full local paths, relative paths and segment arrays under the configured sync
 * root, so that local and remote items can be matched by one relative path. Local names are
 * normalized with the drive's normalization form, stripped of the root folder text and split on
 * the file system's separator characters. Segment arrays, from remote items or from split relative
 * strings, are joined with the first separator character and placed under the root. The IsEqual
 * overloads build a PathModel and compare its relative path with the given string.
 */
using Microsoft.Extensions.Options;
using System.IO;
using Lorvotia.Client.DesktopSync.Core.Configuration;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem;
using Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model;
using Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer.Model;
using System.Linq;
using System.Text;
using System;
using Lorvotia.Client.DesktopSync.Core.Extensions;

namespace Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer
{
    public class PathSanitizerModule : IPathSanitizerModule
    {
        #region Fields

        private readonly IFileSystemModule _fileSystemModule;

        private readonly IOptions<SyncOptions> _syncOptions;

        private readonly IOptions<DriveOptions> _driveOptions;
        #endregion

        #region Constructors

        public PathSanitizerModule(
            IFileSystemModule fileSystemModule,
            IOptions<SyncOptions> syncOptions,
            IOptions<DriveOptions> driveOptions
        )
        {
            this._fileSystemModule = fileSystemModule;
            this._syncOptions = syncOptions;
            this._driveOptions = driveOptions;
        }
        #endregion

        #region Methods

        public PathModel GetPath(string localFullName)
        {
            // FileInfo turns the normalized name into an absolute path, so the root text is
            // removed from the full form of the path.
            var file = new FileInfo(localFullName.Normalize(this._driveOptions.Value?.LocalPathNormalizationForm));
            // Example with root C:\Sync: C:\Sync\Docs\a.txt loses the root text to give
            // \Docs\a.txt, and the trim drops the leading separator to give Docs\a.txt, which
            // splits into Docs and a.txt.
            var relativeFullPath = file.FullName.Replace(this._syncOptions.Value.RootFolder, "").Trim(this._fileSystemModule.DirectorySeparatorChars);
            var segments = GetPathSegments(relativeFullPath);
            if (segments.Length < 1)
            {
                return null;
            }

            return new PathModel(
                    Path.Combine(segments.ToArray()),
                    file.FullName,
                    segments.ToArray()
                );
        }

        public PathModel GetPath(ILocalFileModel localFile)
        {
            return GetPath(localFile.FullName);
        }

        public PathModel GetPath(ILocalFolderModel localFolder)
        {
            return GetPath(localFolder.FullName);
        }

        public PathModel GetPath(IRemoteFileModel remoteFile)
        {
            return GetPath(remoteFile.Path.ToArray());
        }

        public PathModel GetPath(IRemoteFolderModel remoteFolder)
        {
            return GetPath(remoteFolder.Path.ToArray());
        }

        /// <summary>
        /// The string is split on every separator character, so mixed separators in relativePath
        /// all count as segment boundaries.
        /// </summary>
        public PathModel GetPathFromRelative(string relativePath)
        {
            return this.GetPath(relativePath.Split(this._fileSystemModule.DirectorySeparatorChars));
        }

        /// <summary>
        /// Joins the normalized segments with the first separator character and places the result
        /// under the root folder. With segments Docs and a.txt, separator \ and root C:\Sync, this
        /// gives Docs\a.txt and C:\Sync\Docs\a.txt.
        /// </summary>
        public PathModel GetPath(string[] relativePathSegments)
        {
            char separator = this._fileSystemModule.DirectorySeparatorChars.First();


            var pathSegments = relativePathSegments.Normalize(this._driveOptions.Value?.LocalPathNormalizationForm);
            var relativeFullPathBuilder = new StringBuilder();

            for (int i = 0; i < pathSegments.Length; i++)
            {
                relativeFullPathBuilder.Append(pathSegments[i]);
                relativeFullPathBuilder.Append(separator);
            }

            // Removes the separator appended after the last segment. An empty array leaves the
            // builder empty, which gives an empty relative path and a full path of the root
            // followed by one separator.
            if (relativeFullPathBuilder.Length > 0)
            {
                relativeFullPathBuilder.Remove(relativeFullPathBuilder.Length - 1, 1);
            }

            string relativeFullPath = relativeFullPathBuilder.ToString();

            return new PathModel(
                    relativeFullPath,
                    $@"{this._syncOptions.Value.RootFolder}{separator}{relativeFullPathBuilder}",
                    pathSegments
                );
        }

        /// <summary>
        /// Builds a path under the .temp folder of the root with a new GUID as its name; only the
        /// string is built, and nothing is created on disk.
        /// </summary>
        public string GetNewTempPath()
        {
            return Path.Combine(this._syncOptions.Value.RootFolder, ".temp", Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Local comparisons use ordinal rules and ignore case, so Docs\A.txt matches docs\a.txt.
        /// </summary>
        public bool IsEqual(ILocalFileModel localFile, string relativePath)
        {
            var local = this.GetPath(localFile);

            return local.RelativePath.Equals(relativePath, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsEqual(ILocalFolderModel localFolder, string relativePath)
        {
            var local = this.GetPath(localFolder);

            return local.RelativePath.Equals(relativePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Remote comparisons use default string equality, which is ordinal and case-sensitive,
        /// unlike the local overloads.
        /// </summary>
        public bool IsEqual(IRemoteFileModel remoteFile, string relativePath)
        {
            var remote = this.GetPath(remoteFile);

            return relativePath.Equals(remote.RelativePath);
        }

        public bool IsEqual(IRemoteFolderModel remoteFolder, string relativePath)
        {
            var remote = this.GetPath(remoteFolder);

            return relativePath.Equals(remote.RelativePath);
        }

        /// <summary>
        /// Empty entries are kept, so a doubled separator yields an empty segment between its
        /// neighbours.
        /// </summary>
        private string[] GetPathSegments(string path)
        {
            return path.Split(this._fileSystemModule.DirectorySeparatorChars);
        }
        #endregion
    }
}
