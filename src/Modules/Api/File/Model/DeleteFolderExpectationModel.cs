using System.Collections.Generic;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    /// <summary>
    /// The files the client expects in the folder; the server refuses the delete when it holds
    /// others.
    /// </summary>
    public class DeleteFolderExpectationModel
    {
        public List<DeleteFileExpectationModel> Files { get; set; }
    }
}
