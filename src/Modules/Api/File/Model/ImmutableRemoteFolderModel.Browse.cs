/*
 * Adds two constructors to the folder model. The private one copies each field from a Builder and
 * freezes its path and ancestor-id collections. The public one turns a browse reply into a folder
 * through the breadcrumbs. For example, root R at depth 0 and A at depth 1 with folder B give path
 * ["A","B"], ancestors R and A, and parent A.
 */
using System.Linq;
using Lorvotia.Client.DesktopSync.Core.Extensions;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    public partial class ImmutableRemoteFolderModel
    {
        private ImmutableRemoteFolderModel(Builder builder)
        : this(
            builder.Id,
            builder.Path.ToImmutable(),
            builder.FolderIds.ToImmutable(),
            builder.ParentFolderId,
            builder.Created,
            builder.EntityCount,
            builder.SyncValid)
        { }

        /// <summary>
        /// Builds a folder from a browse reply; its path and ancestors come from the breadcrumbs.
        /// </summary>
        public ImmutableRemoteFolderModel(BrowseFolderResponseModel response, bool syncValid)
        : this(
            response.Folder,
            response.Breadcrumbs.GetPath(response.Folder.Name),
            response.Breadcrumbs.Select(b => b.Id),
            response.Breadcrumbs.GetParentId(),
            syncValid)
        { }
    }
}
