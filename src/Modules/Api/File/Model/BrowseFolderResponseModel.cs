using System;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    /// <summary>
    /// A folder with its direct child folders and files. Breadcrumbs hold its ancestors, from the
    /// drive root at depth 0 down to its parent; the root itself has none.
    /// </summary>
    public class BrowseFolderResponseModel
    {
        public Guid DriveId { get; set; }

        public BrowseFolderModel Folder { get; set; }

        public BreadcrumbModel[] Breadcrumbs { get; set; }

        public BrowseFolderModel[] Folders { get; set; }

        public BrowseFileModel[] Files { get; set; }
    }
}
