using System;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    /// <summary>
    /// The version the client expects to be active; the server refuses the delete otherwise.
    /// </summary>
    public class DeleteFileExpectationModel
    {
        public Guid ActiveFileVersionId { get; set; }
    }
}
