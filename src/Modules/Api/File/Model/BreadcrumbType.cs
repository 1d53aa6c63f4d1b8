/*
 * Kinds of breadcrumb entry, with explicit values from Unknown (zero) to Comment (four).
 */
namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    public enum BreadcrumbType
    {
        Unknown = 0,

        Folder = 1,

        File = 2,

        FileVersion = 3,

        Comment = 4
    }
}
