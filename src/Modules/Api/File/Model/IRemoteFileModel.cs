/*
 * Read-only view of a remote file: IDs, path segments with a precomputed hash, a uint update
 * timestamp, the IDs of its folders and a sync validity flag.
 */
using System;
using System.Collections.Immutable;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    public interface IRemoteFileModel
    {
        Guid ActiveVersionId { get; }
        Guid Id { get; }
        ImmutableArray<string> Path { get; }
        int PathHash { get; }
        uint LastUpdatedUTC { get; }
        ImmutableHashSet<Guid> FolderIds { get; }
        Guid ParentFolderId { get; }
        DateTime Created { get; }
        bool SyncValid { get; }
    }
}
