/*
 * Mutable counterpart of a remote folder model, exposing its collections as immutable-collection
 * builders. It has no PathHash; ToImmutable produces a new read-only model.
 */
using System;
using System.Collections.Immutable;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    public interface IRemoteFolderModelBuilder
    {
        Guid Id { get; set; }
        ImmutableHashSet<Guid>.Builder FolderIds { get; set; }
        Guid ParentFolderId { get; set; }
        DateTime Created { get; set; }
        ImmutableArray<string>.Builder Path { get; set; }
        int EntityCount { get; set; }
        bool SyncValid { get; set; }
        IRemoteFolderModel ToImmutable();
    }
}
