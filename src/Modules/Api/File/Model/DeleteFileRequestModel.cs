/*
 * Request body for deleting one file of a team, with the expected active version.
 */
using System;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    public class DeleteFileRequestModel
    {
        public Guid FileId { get; set; }

        public Guid TeamId { get; set; }

        public DeleteFileExpectationModel Expectation { get; set; }
    }
}
