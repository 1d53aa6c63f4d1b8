/*
 * Request body for deleting one folder of a team, with the files expected inside.
 */
using System;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    public class DeleteFolderRequestModel
    {
        public Guid TeamId { get; set; }

        public Guid FolderId { get; set; }

        public DeleteFolderExpectationModel Expectation { get; set; }
    }
}
