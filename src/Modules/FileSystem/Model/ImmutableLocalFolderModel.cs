/*
 * Records a local folder's name, creation time, sync flag and entity count. The public constructor
 * reads the creation time from disk and starts the count at zero. The nested Builder yields a new
 * model that differs only in EntityCount.
 */
using System;
using System.IO;

namespace Lorvotia.Client.DesktopSync.Core.Modules.FileSystem.Model
{
    public class ImmutableLocalFolderModel : ILocalFolderModel
    {
        public string FullName { get; }
        public DateTime Created { get; }
        public bool SyncValid { get; }
        public int EntityCount { get; }

        /// <summary>
        /// The creation time is read from disk once, here. A folder made through the builder reuses
        /// the stored value.
        /// </summary>
        public ImmutableLocalFolderModel(string fullName, bool syncValid)
            : this(fullName, Directory.GetCreationTimeUtc(fullName), syncValid, 0)
        { }

        private ImmutableLocalFolderModel(string fullName, DateTime created, bool syncValid, int entityCount)
        {
            FullName = fullName;
            Created = created;
            SyncValid = syncValid;
            EntityCount = entityCount;
        }

        public Builder ToBuilder() => new Builder(this);

        public override string ToString()
            => $"{nameof(FullName)}: {FullName}, {nameof(SyncValid)}: {SyncValid}, {nameof(EntityCount)}: {EntityCount}";

        /// <summary>
        /// Only EntityCount can be changed. ToImmutable builds a new model each time, so the source
        /// model stays untouched.
        /// </summary>
        public class Builder
        {
            private readonly ImmutableLocalFolderModel _immutable;

            public int EntityCount { get; set; }

            public Builder(ImmutableLocalFolderModel immutable)
            {
                _immutable = immutable;
                EntityCount = immutable.EntityCount;
            }

            public ImmutableLocalFolderModel ToImmutable() =>
                new ImmutableLocalFolderModel(_immutable.FullName, _immutable.Created, _immutable.SyncValid, EntityCount);
        }
    }
}
