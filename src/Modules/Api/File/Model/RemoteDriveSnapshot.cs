/*
 * Point-in-time set of remote files and folders, keyed by ID in immutable dictionaries. New
 * snapshots come from the nested Builder, either empty or seeded from an existing snapshot through
 * ToBuilder, and are then frozen with ToImmutable. GetPathDuplicates finds entries whose path hash
 * repeats an earlier one and caches that set on the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Lorvotia.Client.DesktopSync.Core.Extensions;

namespace Lorvotia.Client.DesktopSync.Core.Modules.Api.File.Model
{
    public class RemoteDriveSnapshot
    {
        /// <summary>
        /// Null until GetPathDuplicates first runs; the dictionaries are immutable, so the cached
        /// result matches them for the snapshot's whole life.
        /// </summary>
        private HashSet<Guid> _pathDuplicates;
        private readonly ImmutableDictionary<Guid, IRemoteFileModel> _filesById;
        private readonly ImmutableDictionary<Guid, IRemoteFolderModel> _foldersById;

        public IEnumerable<IRemoteFileModel> Files => _filesById?.Values;
        public IEnumerable<IRemoteFolderModel> Folders => _foldersById?.Values;
        /// <summary>
        /// Null-safe total of both collections, e.g. 3 files and 2 folders give 5.
        /// </summary>
        public int Count => (_filesById?.Count ?? 0) + (_foldersById?.Count ?? 0);

        private RemoteDriveSnapshot(ImmutableDictionary<Guid, IRemoteFileModel> filesById,
            ImmutableDictionary<Guid, IRemoteFolderModel> foldersById)
        {
            _filesById = filesById;
            _foldersById = foldersById;
        }

        public HashSet<Guid> GetPathDuplicates()
        {
            // Later calls return this same set instance without rescanning.
            if (_pathDuplicates != null)
                return _pathDuplicates;

            _pathDuplicates = new HashSet<Guid>();
            // One set holds hashes from both files and folders, so a folder whose path hash equals
            // a file's is reported too.
            var pathHashes = new HashSet<int>();

            foreach (var remoteFile in _filesById.Values)
            {
                // Add returns false for a hash already seen, so the first entry with a hash is not
                // reported and only later ones are. Example: three files sharing a hash yield two
                // IDs. Which one counts as first follows dictionary enumeration order.
                if (!pathHashes.Add(remoteFile.PathHash))
                {
                    _pathDuplicates.Add(remoteFile.Id);
                }
            }

            // Folders are scanned after files, so when a file and a folder share a hash, the
            // folder's ID is the one recorded.
            foreach (var remoteFolder in _foldersById.Values)
            {
                if (!pathHashes.Add(remoteFolder.PathHash))
                {
                    _pathDuplicates.Add(remoteFolder.Id);
                }
            }

            return _pathDuplicates;
        }

        /// <summary>
        /// Builder with no files or folders, for building a snapshot from scratch.
        /// </summary>
        public static Builder EmptyBuilder()
            => new Builder(
                ImmutableDictionary<Guid, IRemoteFileModel>.Empty.ToBuilder(),
                ImmutableDictionary<Guid, IRemoteFolderModel>.Empty.ToBuilder());
        /// <summary>
        /// Seeds a builder with this snapshot's entries; a null dictionary starts empty. Editing
        /// the builder leaves this snapshot unchanged.
        /// </summary>
        public Builder ToBuilder() => new Builder(
                _filesById?.ToBuilder() ?? ImmutableDictionary<Guid, IRemoteFileModel>.Empty.ToBuilder(),
                _foldersById?.ToBuilder() ?? ImmutableDictionary<Guid, IRemoteFolderModel>.Empty.ToBuilder());

        /// <summary>
        /// Mutable staging area: callers add, replace or remove entries in the public dictionary
        /// builders, then call ToImmutable.
        /// </summary>
        public class Builder
        {
            public readonly ImmutableDictionary<Guid, IRemoteFileModel>.Builder FilesById;
            public readonly ImmutableDictionary<Guid, IRemoteFolderModel>.Builder FoldersById;

            public Builder(ImmutableDictionary<Guid, IRemoteFileModel>.Builder filesById,
                ImmutableDictionary<Guid, IRemoteFolderModel>.Builder foldersById)
            {
                FilesById = filesById;
                FoldersById = foldersById;
            }

            /// <summary>
            /// Freezes both dictionaries into a new snapshot whose duplicate cache starts empty.
            /// </summary>
            public RemoteDriveSnapshot ToImmutable() => new RemoteDriveSnapshot(
                FilesById.ToImmutable(),
                FoldersById.ToImmutable());
        }
    }
}
