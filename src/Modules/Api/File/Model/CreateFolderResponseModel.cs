/*
 * Reply to a create-folder request: the new folder's id and a browse reply.
 */
using System;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    public class CreateFolderResponseModel
    {
        public Guid FolderId { get; set; }

        public BrowseFolderResponseModel Browse { get; set; }
    }
}
