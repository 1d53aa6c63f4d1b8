/*
 * Holds one path in three forms, as the path sanitizer builds it: the path relative to the sync
 * root, the full local path, and the relative path split into its segments.
 */
namespace Lorvotia.Client.DesktopSync.Core.Modules.PathSanitizer.Model
{
    public class PathModel
    {
        #region Properties

        public string RelativePath { get; set; }

        public string LocalFullName { get; set; }

        public string[] PathSegments { get; set; }
        #endregion

        #region Constructors

        public PathModel(string relativePath, string localFullName, string[] pathSegments)
        {
            this.RelativePath = relativePath;
            this.LocalFullName = localFullName;
            this.PathSegments = pathSegments;
        }
        #endregion
    }
}
