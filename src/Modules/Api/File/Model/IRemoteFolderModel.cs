/*
 * Read-only view of a remote folder with path, path hash, folder IDs, entity count and sync flag;
 * ToBuilder gives a mutable copy for deriving a changed folder.
 */
using System;
using System.Collections.Immutable;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    public interface IRemoteFolderModel
    {
        Guid Id { get; }
        ImmutableHashSet<Guid> FolderIds { get; }
        Guid ParentFolderId { get; }
        DateTime Created { get; }
        ImmutableArray<string> Path { get; }
        int PathHash { get; }
        int EntityCount { get; }
        bool SyncValid { get; }
        IRemoteFolderModelBuilder ToBuilder();
    }
}
