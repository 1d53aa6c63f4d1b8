/*
 * Immutable remote folder model built from a browse response or from its nested Builder. The
 * public constructor takes the ID and creation time from the browse model, converts the path and
 * folder IDs into immutable collections, and starts EntityCount at zero. The private constructor
 * stores the values and computes PathHash from the path contents. To change a folder, call
 * ToBuilder, edit the builder, then call ToImmutable to get a new instance; edits to the builder
 * do not touch the original.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Lorvotia.Client.DesktopSync.Core.Extensions;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    public partial class ImmutableRemoteFolderModel : IRemoteFolderModel
    {
        public Guid Id { get; }
        public ImmutableArray<string> Path { get; }
        public int PathHash { get; }
        public ImmutableHashSet<Guid> FolderIds { get; }
        public Guid ParentFolderId { get; set; }
        public DateTime Created { get; }
        public int EntityCount { get; }
        public bool SyncValid { get; }

        private ImmutableRemoteFolderModel(Guid id,
             ImmutableArray<string> path,
             ImmutableHashSet<Guid> folderIds,
            Guid parentFolderId, DateTime created,
            int entityCount, bool syncValid)
        {
            Id = id;
            Path = path;
            // Hashes segment values, so folders with equal paths share a hash;
            // RemoteDriveSnapshot.GetPathDuplicates relies on this.
            PathHash = path.GetValuesHash();
            FolderIds = folderIds;
            Created = created;
            EntityCount = entityCount;
            SyncValid = syncValid;
            ParentFolderId = parentFolderId;
        }

        /// <summary>
        /// EntityCount is fixed at zero here; any other count has to go through the builder.
        /// </summary>
        public ImmutableRemoteFolderModel(BrowseFolderModel browseFolderModel,
            string[] path, IEnumerable<Guid> folderIds,
            Guid parentFolderId, bool syncValid)
        : this(
            browseFolderModel.Id,
            path.ToImmutableArray(),
            folderIds.ToImmutableHashSet(),
            parentFolderId,
            browseFolderModel.Created,
            0,
            syncValid)
        { }

        /// <summary>
        /// Returns a Builder that copies this instance's values, so edits to it leave this model
        /// unchanged.
        /// </summary>
        public IRemoteFolderModelBuilder ToBuilder() => new Builder(this);

        /// <summary>
        /// Joins segments with '/' whatever the platform separator, e.g. path [a, b] prints as a/b.
        /// </summary>
        public override string ToString()
            => $"{nameof(Id)}: {Id}, " +
                $"{nameof(Path)}: {string.Join('/', Path)}, " +
                $"{nameof(SyncValid)}: {SyncValid}, " +
                $"{nameof(EntityCount)}: {EntityCount}";

        public class Builder : IRemoteFolderModelBuilder
        {
            public Guid Id { get; set; }
            public ImmutableHashSet<Guid>.Builder FolderIds { get; set; }
            public Guid ParentFolderId { get; set; }
            public DateTime Created { get; set; }
            public ImmutableArray<string>.Builder Path { get; set; }
            public int EntityCount { get; set; }
            public bool SyncValid { get; set; }

            /// <summary>
            /// Copies every stored value except PathHash; FolderIds and Path become builders seeded
            /// from the immutable collections, which later edits do not alter.
            /// </summary>
            public Builder(ImmutableRemoteFolderModel immutable)
            {
                Id = immutable.Id;
                FolderIds = immutable.FolderIds.ToBuilder();
                Created = immutable.Created;
                Path = immutable.Path.ToBuilder();
                EntityCount = immutable.EntityCount;
                SyncValid = immutable.SyncValid;
                ParentFolderId = immutable.ParentFolderId;
            }

            /// <summary>
            /// Passes the builder's current values to a constructor overload that takes the
            /// builder.
            /// </summary>
            public IRemoteFolderModel ToImmutable() =>
                new ImmutableRemoteFolderModel(this);
        }
    }
}
