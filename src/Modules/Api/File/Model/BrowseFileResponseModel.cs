namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    /// <summary>
    /// A file with its ancestors, from the drive root at depth 0 down to its parent folder.
    /// </summary>
    public class BrowseFileResponseModel
    {
        public BrowseFileModel File { get; set; }

        public BreadcrumbModel[] Breadcrumbs { get; set; }
    }
}
