/*
 * Local folder entry: full path, creation time, sync validity and entity count.
 */
using System;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model
{
    public interface ILocalFolderModel
    {
        string FullName { get; }
        DateTime Created { get; }
        bool SyncValid { get; }
        int EntityCount { get; }
    }
}
