using System;
using System.Linq;
using Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model;

namespace Lorvotia.Client.DesktopSync.Core.Extensions
{
    /// <summary>
    /// Breadcrumbs list an entity's ancestors from the drive root at depth 0 down to its parent.
    /// </summary>
    public static class BreadcrumbExtensions
    {
        /// <summary>
        /// Names below the drive root followed by the entity's own name.
        /// </summary>
        public static string[] GetPath(this BreadcrumbModel[] breadcrumbs, string name)
            => breadcrumbs.Where(b => b.Depth > 0).OrderBy(b => b.Depth).Select(b => b.Name).Append(name).ToArray();

        public static Guid GetParentId(this BreadcrumbModel[] breadcrumbs)
            => breadcrumbs.OrderBy(b => b.Depth).Last().Id;
    }
}
